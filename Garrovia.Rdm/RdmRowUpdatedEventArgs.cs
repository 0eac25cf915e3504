using System.Data;
using System.Data.Common;

namespace Garrovia.Rdm
{
  /// <summary>
  /// Provides data for the <see cref="RdmDataAdapter.RowUpdated"/> event.
  /// </summary>
  public sealed class RdmRowUpdatedEventArgs : RowUpdatedEventArgs
  {
    public RdmRowUpdatedEventArgs(DataRow row, IDbCommand command, StatementType statementType,
        DataTableMapping tableMapping)
      : base(row, command, statementType, tableMapping)
    {
    }
  }
}
