using System.Data;
using System.Data.Common;

namespace Garrovia.Rdm
{
  /// <summary>
  /// Provides data for the <see cref="RdmDataAdapter.RowUpdating"/> event.
  /// </summary>
  public sealed class RdmRowUpdatingEventArgs : RowUpdatingEventArgs
  {
    public RdmRowUpdatingEventArgs(DataRow row, IDbCommand command, StatementType statementType,
        DataTableMapping tableMapping)
      : base(row, command, statementType, tableMapping)
    {
    }
  }
}
