using System.Data;
using System.Data.Common;

namespace Garrovia.Rdm
{
  /// <summary>
  /// Fills a DataSet from an RdmCommand and sends its changes back. No command builder exists, so
  /// Update needs the InsertCommand, UpdateCommand and DeleteCommand it uses set by hand. Each row
  /// Update sends raises RowUpdating before and RowUpdated after its command.
  /// </summary>
  public sealed class RdmDataAdapter : DbDataAdapter
  {
    public event RdmRowUpdatingEventHandler RowUpdating;

    public event RdmRowUpdatedEventHandler RowUpdated;

    protected override RowUpdatedEventArgs CreateRowUpdatedEvent(DataRow dataRow, IDbCommand command,
        StatementType statementType, DataTableMapping tableMapping)
    {
      return new RdmRowUpdatedEventArgs(dataRow, command, statementType, tableMapping);
    }

    protected override RowUpdatingEventArgs CreateRowUpdatingEvent(DataRow dataRow, IDbCommand command,
        StatementType statementType, DataTableMapping tableMapping)
    {
      return new RdmRowUpdatingEventArgs(dataRow, command, statementType, tableMapping);
    }

    protected override void OnRowUpdating(RowUpdatingEventArgs value)
    {
      RdmRowUpdatingEventHandler handler = RowUpdating;
      RdmRowUpdatingEventArgs args = value as RdmRowUpdatingEventArgs;
      if (handler != null && args != null)
        handler(this, args);
    }

    protected override void OnRowUpdated(RowUpdatedEventArgs value)
    {
      RdmRowUpdatedEventHandler handler = RowUpdated;
      RdmRowUpdatedEventArgs args = value as RdmRowUpdatedEventArgs;
      if (handler != null && args != null)
        handler(this, args);
    }
  }
}
