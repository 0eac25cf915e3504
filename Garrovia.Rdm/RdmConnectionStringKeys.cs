/*
 * Lists the connection string keys as enum members, from host and port to date format.
 */
namespace Garrovia.Rdm
{
    /// <summary>
    /// Members take implicit values 0 through 10 in order, so reordering renumbers them.
    /// </summary>
    enum RdmConnectionStringKeys
    {
        Host,
        Port,
        Database,
        OpenMode,
        LockTimeout,
        AutoCommit,
        ReadOnlyTransactions,
        DateSeparator,
        DateFormat,
        DocumentRoot,
        TfsType
    }
}
