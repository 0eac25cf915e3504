/*
 * Implements the ADO.NET connection for the Rdm engine. Setting the connection string parses it
 * into per-connection settings, and Open uses them to build either a TCP or a local Rsql session,
 * then sends any non-default settings to it. While the connection is open, mySql is non-null, and
 * the settings properties either forward changes to the session or refuse them. Commands and a
 * single transaction register with the connection, so Close can notify the commands, roll back the
 * transaction and free the session. GetSchema answers metadata requests by building queries
 * against the engine's sys$ catalog tables and loading the results into DataTables.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Globalization;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Transactions;

using Garrovia.Rdm.Sql;

namespace Garrovia.Rdm
{
  public sealed class RdmConnection : DbConnection, IDbConnection
  {
    /// <summary>
    /// Backing field for the private ConnectionState property; change it only through that setter
    /// so StateChange events fire.
    /// </summary>
    private ConnectionState myState;

    private string myConnectionString;

    /// <summary>
    /// The static myDefault* fields seed the instance settings. Open also compares against them to
    /// decide which settings to send to a new session.
    /// </summary>
    private static string myDefaultDatabaseName = ""; 
    private string myDatabaseName = myDefaultDatabaseName;

    // used for TCP connections
    private Garrovia.Rdm.Util.RdmHostInfo myHostinfo;

    /// <summary>
    /// Null while closed; Open sets it and Close frees and nulls it. The setters below use a
    /// non-null value as their test for "open".
    /// </summary>
    private Rsql mySql;

    /// <summary>
    /// Holds at most one active transaction: BeginTransaction refuses a second one, and Commit and
    /// Rollback clear it.
    /// </summary>
    private RdmTransaction myTransaction;
    /// <summary>
    /// Commands bound to this connection. Every access after init locks the list, so Close and
    /// Dispose can walk it while commands add or remove themselves.
    /// </summary>
    private List<RdmCommand> myCommandList;

    private static bool myDefaultAutoCommit = true;
    private bool myAutoCommit = myDefaultAutoCommit;

    private static string myDefaultOpenMode = "s";
    private string myOpenMode = myDefaultOpenMode;

    private static RdmDateFormat myDefaultDateFormat = RdmDateFormat.YYYYMMDD;
    private RdmDateFormat myDateFormat = myDefaultDateFormat;

    private static char myDefaultDateSeparator = '-';
    private char myDateSeparator = myDefaultDateSeparator;

    private static int myDefaultLockTimeout = 10;
    private int myLockTimeout = myDefaultLockTimeout;

    private static bool myDefaultReadOnlyTransactions = false;
    private bool myReadOnlyTransactions = myDefaultReadOnlyTransactions;

    private static RdmTfsType myDefaultTfsType =
        RdmTfsType.TfsTypeUnspecified;
    private RdmTfsType myTfsType = myDefaultTfsType;

    private static string myDefaultDocumentRoot = "";
    private string myDocumentRoot = myDefaultDocumentRoot;


    public RdmConnection()
    {
      init("");
    }

    public RdmConnection(string connectionString)
    {
      init(connectionString);
    }

    /// <summary>
    /// Shared by both constructors. Assigning Closed raises no StateChange, because myState already
    /// starts at Closed, the enum's zero value. Setting ConnectionString here parses it and
    /// overwrites every setting field, so a string the builder rejects makes the constructor throw.
    /// </summary>
    private void init(string connectionString)
    {
      mySql = null;
      ConnectionState = ConnectionState.Closed;
      myHostinfo = null;

      ConnectionString = connectionString;
      Transaction = null;

      myCommandList = new List<RdmCommand>();
    }


    // these properties access the current open connection property values
    // they do not change the ConnectionString values

    internal RdmTransaction Transaction
    {
      get
      {
        return myTransaction;
      }

      set
      {
        myTransaction = value;
      }
    }

    public bool AutoCommit
    {
      get
      {
        return myAutoCommit;
      }

      set
      {
        // The value is pushed to the open session before it is cached, so if the session rejects
        // it the cached value stays as it was.
        if (myAutoCommit != value)
        {
          // if open, set it on the current connection
          if (mySql != null)
          {
            mySql.AutoCommit = value;
          }

          myAutoCommit = value;
        }
      }
    }

    public string OpenMode
    {
      get
      {
        return myOpenMode;
      }

      set
      {
        // Validation runs even while open, so an invalid mode is reported as invalid. Setting the
        // current value again is allowed while open, because the equality check skips it.
        string openMode = ValidateOpenMode(value);

        if (myOpenMode != openMode)
        {
          // if open, cannot set it on the current connection
          if (mySql != null)
          {
            throw new ArgumentException(
                "Cannot change the open mode while the connection is open");
          }

          myOpenMode = openMode;
        }
      }
    }

    public RdmDateFormat DateFormat
    {
      get
      {
        return myDateFormat;
      }

      set
      {
        // Same push-then-cache order as AutoCommit.
        if (myDateFormat != value)
        {
          // if open, set it on the current connection
          if (mySql != null)
          {
            mySql.DateFormat = value;
          }

          myDateFormat = value;
        }
      }
    }

    public char DateSeparator
    {
      get
      {
        return myDateSeparator;
      }

      set
      {
        // Only '-' and '/' pass; any other character throws before any state changes.
        char dateSeparator = ValidateDateSeparator(value);

        if (myDateSeparator != dateSeparator)
        {
          // if open, set it on the current connection
          if (mySql != null)
          {
            mySql.DateSeparator = dateSeparator;
          }

          myDateSeparator = dateSeparator;
        }
      }
    }

    public int LockTimeout
    {
      get
      {
        return myLockTimeout;
      }

      set
      {
        // Same push-then-cache order as AutoCommit.
        if (myLockTimeout != value)
        {
          // if open, set it on the current connection
          if (mySql != null)
          {
            mySql.LockTimeout = value;
          }

          myLockTimeout = value;
        }
      }
    }

    public bool ReadOnlyTransactions
    {
      get
      {
        return myReadOnlyTransactions;
      }

      set
      {
        // Same push-then-cache order as AutoCommit.
        if (myReadOnlyTransactions != value)
        {
          // if open, set it on the current connection
          if (mySql != null)
          {
            mySql.ReadOnlyTransactions = value;
          }

          myReadOnlyTransactions = value;
        }
      }
    }

    public RdmTfsType TfsType
    {
      get
      {
        return myTfsType;
      }

      set
      {
        // Open reads TfsType only when it constructs a local session, so it can be changed only
        // while closed.
        if (myTfsType != value)
        {
          // if open, cannot set it on the current connection
          if (mySql != null)
          {
            throw new ArgumentException(
                "Cannot change the TFS type while the connection is open");
          }

          myTfsType = value;
        }
      }
    }

    public string DocumentRoot
    {
      get
      {
        return myDocumentRoot;
      }

      set
      {
        // Like TfsType, DocumentRoot is passed only to the local session constructor, so it is
        // fixed once open.
        if (myDocumentRoot != value)
        {
          // if open, cannot set it on the current connection
          if (mySql != null)
          {
            throw new ArgumentException(
                "Cannot change the DocumentRoot while the connection is open");
          }

          myDocumentRoot = value;
        }
      }
    }

    /// <summary>
    /// Accepts exactly "s", "x" or "r" (case-sensitive) and returns the value unchanged; anything
    /// else throws ArgumentException.
    /// </summary>
    static string ValidateOpenMode(string mode)
    {
      if (!mode.Equals("s") && !mode.Equals("x") && !mode.Equals("r"))
      {
        throw new ArgumentException("Invalid open mode");
      }

      return mode;
    }

    static char ValidateDateSeparator(char dateSeparator)
    {
      switch (dateSeparator)
      {
        case '-':
        case '/':
          return dateSeparator;
      }
      throw new ArgumentException("Invalid date separator");
    }

    // create a new sql statement object
    internal RsqlStatement NewSQLStatement()
    {
      // Hands out a statement from the live session. A closed connection throws here instead of
      // dereferencing the null mySql.
      if (this.ConnectionState == ConnectionState.Closed)
      {
        throw new InvalidOperationException("Connection is closed");
      }
      return this.mySql.CreateStatement();
    }

    internal void AddCommand(RdmCommand cmd)
    {
      // Locked because Close and Dispose iterate this list under the same lock.
      lock (myCommandList)
      {
        myCommandList.Add(cmd);
      }
    }
    internal void RemoveCommand(RdmCommand cmd)
    {
      lock (myCommandList)
      {
        myCommandList.Remove(cmd);
      }
    }

    // used by RdmTransaction only
    internal void Begin(string id, bool ro)
    {
      // Begin, Commit and Rollback forward straight to the session without checking the state, so
      // they assume the connection is open.
      mySql.Begin(id, ro);
    }
    internal void Commit(bool ro)
    {
      // Cleared before calling the session, so the connection no longer holds the transaction even
      // if the commit throws, and BeginTransaction can start a new one.
      Transaction = null;

      mySql.Commit(ro);
    }
    internal void Rollback(bool ro)
    {
      // Cleared first for the same reason as in Commit.
      Transaction = null;

      mySql.Rollback(ro);
    }

    [ComVisibleAttribute(true)]
    protected override DbTransaction BeginDbTransaction(
        System.Data.IsolationLevel il)
    {
      return BeginTransaction(null, il);
    }

    [ComVisibleAttribute(true)]
    public new RdmTransaction BeginTransaction()
    {
      // Transactions default to Serializable isolation when none is given.
      return BeginTransaction(null, System.Data.IsolationLevel.Serializable);
    }
    [ComVisibleAttribute(true)]
    public new RdmTransaction BeginTransaction(System.Data.IsolationLevel il)
    {
      return BeginTransaction(null, il);
    }
    public RdmTransaction BeginTransaction(string name)
    {
      return BeginTransaction(name, System.Data.IsolationLevel.Serializable);
    }
    public RdmTransaction BeginTransaction(string name, System.Data.IsolationLevel il)
    {
      // Requires an open connection with no active transaction. The new transaction is stored
      // before returning, so a second call fails until this one commits or rolls back.
      if (this.ConnectionState != ConnectionState.Open)
      {
        throw new InvalidOperationException("Connection is closed");
      }

      if (this.Transaction != null)
      {
        throw new InvalidOperationException("Another transaction is already active");
      }

      this.Transaction = new RdmTransaction(this, name, il);

      return Transaction;
    }

    /// <summary>
    /// The explicit interface versions return the typed overloads above, so IDbConnection callers
    /// still receive an RdmTransaction.
    /// </summary>
    IDbTransaction IDbConnection.BeginTransaction()
    {
      return BeginTransaction();
    }
    IDbTransaction IDbConnection.BeginTransaction(System.Data.IsolationLevel il)
    {
      return BeginTransaction(il);
    }

    [ComVisibleAttribute(true)]
    public override string ConnectionString
    {
      get
      {
        return myConnectionString;
      }

      set
      {
        // Refused while a session exists, because the host, database and open mode are only read
        // when Open builds the session.
        if (mySql != null)
        {
          throw new ArgumentException(
              "Cannot change the ConnectionString on a connected Connection");
        }

        // parsing can cause ArgumentException
        RdmConnectionStringBuilder rdmconnstr =
            new RdmConnectionStringBuilder(value);

        // Assigned only after the builder has parsed the value, so a string the builder rejects
        // leaves the previous string and all settings untouched.
        myConnectionString = value;

        // Connection string is valid, now update connection

        if ((rdmconnstr.Host != null) && rdmconnstr.Host.Equals("local"))
        {
          // Host "local" (exact, case-sensitive) selects the in-process engine; Open treats a null
          // myHostinfo as local.
          myHostinfo = null;
        }
        else
        {
          // Any other host, including none at all, means TCP. Host and Port overwrite the
          // RdmHostInfo defaults only when given, with a Port of -1 meaning not specified; for
          // example, a host with no port keeps the default port.
          myHostinfo = new Garrovia.Rdm.Util.RdmHostInfo();

          if (rdmconnstr.Host != null)
          {
            myHostinfo.Host = rdmconnstr.Host;
          }
          if (rdmconnstr.Port != -1)
          {
            myHostinfo.Port = rdmconnstr.Port;
          }
        }
        // Every setting is replaced from the parsed string, discarding values set earlier through
        // the properties while closed.
        myDatabaseName = rdmconnstr.Database;
        myAutoCommit = rdmconnstr.AutoCommit;
        myOpenMode = rdmconnstr.OpenMode;

        myDateFormat = rdmconnstr.DateFormat;
        myDateSeparator = rdmconnstr.DateSeparator;
        myLockTimeout = rdmconnstr.LockTimeout;
        myReadOnlyTransactions = rdmconnstr.ReadOnlyTransactions;

        myTfsType = rdmconnstr.TfsType;
        myDocumentRoot = rdmconnstr.DocumentRoot;
      }
    }

    [ComVisibleAttribute(true)]
    protected override DbCommand CreateDbCommand()
    {
      // The command's constructor registers it with this connection, so Close can notify it and
      // Dispose can close it.
      return new RdmCommand(this);
    }

    [ComVisibleAttribute(true)]
    new public RdmCommand CreateCommand()
    {
      // base.CreateCommand calls CreateDbCommand, which returns an RdmCommand, so this cast always
      // succeeds.
      return (RdmCommand)base.CreateCommand();
    }

    IDbCommand IDbConnection.CreateCommand()
    {
      return CreateCommand();
    }

    [ComVisibleAttribute(true)]
    public override void Open()
    {
      // Opening a connection that is not closed closes it first. That notifies its commands and
      // rolls back any active transaction before a new session is built.
      if (this.ConnectionState != ConnectionState.Closed)
      {
        this.Close();
      }

      // myHostinfo was set by the ConnectionString setter: non-null means a TCP session, null
      // means a local one that also receives TfsType and DocumentRoot.
      if (myHostinfo != null)
      {
        this.mySql = new RsqlTCP(myHostinfo, myDatabaseName, OpenMode);
      }
      else
      {
        this.mySql = new RsqlLocal(myDatabaseName, OpenMode, TfsType,
            DocumentRoot);
      }

      // State becomes Open before settings are pushed, so StateChange handlers run before the
      // session is configured.
      this.ConnectionState = ConnectionState.Open;

      // Only settings that differ from the static defaults are sent, and AutoCommit and
      // ReadOnlyTransactions are sent only when true. OpenMode, TfsType and DocumentRoot need no
      // push because they went to the session constructor.
      if (AutoCommit)
      {
        mySql.AutoCommit = AutoCommit;
      }

      if (DateFormat != myDefaultDateFormat)
      {
        mySql.DateFormat = DateFormat;
      }

      if (DateSeparator != myDefaultDateSeparator)
      {
        mySql.DateSeparator = DateSeparator;
      }

      if (LockTimeout != myDefaultLockTimeout)
      {
        mySql.LockTimeout = myLockTimeout;
      }

      if (ReadOnlyTransactions)
      {
        mySql.ReadOnlyTransactions = ReadOnlyTransactions;
      }
    }

    [ComVisibleAttribute(true)]
    public override void ChangeDatabase(string databaseName)
    {
      if (databaseName == null)
      {
        throw new ArgumentNullException("databaseName");
      }

      // The name is always stored, so the next Open uses it; it is forwarded to the session only
      // when the connection is open.
      myDatabaseName = databaseName;
      if (this.ConnectionState == ConnectionState.Open)
      {
        mySql.Database = myDatabaseName;
      }
    }

    [ComVisibleAttribute(true)]
    public override void Close()
    {
      // Dropping the cached schema command makes the next GetSchema create a fresh command.
      mySchemaCommand = null;

      // Closing an already closed connection does nothing. Otherwise the order is: set the state,
      // which raises StateChange; tell the commands; roll back any transaction; and free and null
      // the session last.
      if (this.ConnectionState != ConnectionState.Closed)
      {
        this.ConnectionState = ConnectionState.Closed;

        lock (myCommandList)
        {
          foreach (RdmCommand cmd in myCommandList)
          {
            cmd.ConnectionClosed(); 
          }
        }

        if (Transaction != null)
        {
          Transaction.Rollback();
        }

        mySql.Free();
        mySql = null;
      }
    }

    public override void EnlistTransaction(Transaction transaction)
    {
      // Enlisting in a System.Transactions transaction is not supported; this always throws.
      throw new NotSupportedException();
    }

    /// <summary>
    /// Builds the MetaDataCollections table in memory. It takes no restrictions, so a non-empty
    /// array throws while null or empty is accepted. Each row gives a collection's name, how many
    /// positional restrictions GetSchema accepts for it and its number of identifier parts. The
    /// restriction counts match the cases in the Get*Query builders; for example, Indexes allows 4
    /// (database, table, index, primary flag).
    /// </summary>
    private static DataTable GetMetaDataCollection(
        string[] restrictionValues)
    {
      if (restrictionValues != null && restrictionValues.Length > 0)
      {
        throw new ArgumentOutOfRangeException("restrictionValues",
            "Too many restriction values");
      }

      DataColumn dc;
      DataRow dr;

      DataTable collectionsTable = new DataTable();
      // An invariant locale keeps string comparison and sorting in the table independent of the
      // current culture.
      collectionsTable.Locale = CultureInfo.InvariantCulture;

      dc = new DataColumn("CollectionName", Type.GetType("System.String"));
      collectionsTable.Columns.Add(dc);
      dc = new DataColumn("NumberOfRestrictions", Type.GetType("System.Int32"));
      collectionsTable.Columns.Add(dc);
      dc = new DataColumn("NumberOfIdentifierParts", Type.GetType("System.Int32"));
      collectionsTable.Columns.Add(dc);

      dr = collectionsTable.NewRow();
      dr[0] = RdmMetaDataCollectionNames.Columns;
      dr[1] = 3;
      dr[2] = 3;
      collectionsTable.Rows.Add(dr);

      dr = collectionsTable.NewRow();
      dr[0] = RdmMetaDataCollectionNames.DataTypes;
      dr[1] = 1;
      dr[2] = 0;
      collectionsTable.Rows.Add(dr);

      dr = collectionsTable.NewRow();
      dr[0] = RdmMetaDataCollectionNames.ForeignKeys;
      dr[1] = 3;
      dr[2] = 3;
      collectionsTable.Rows.Add(dr);

      dr = collectionsTable.NewRow();
      dr[0] = RdmMetaDataCollectionNames.ForeignKeyColumns;
      dr[1] = 4;
      dr[2] = 4;
      collectionsTable.Rows.Add(dr);

      dr = collectionsTable.NewRow();
      dr[0] = RdmMetaDataCollectionNames.IndexColumns;
      dr[1] = 4;
      dr[2] = 4;
      collectionsTable.Rows.Add(dr);

      dr = collectionsTable.NewRow();
      dr[0] = RdmMetaDataCollectionNames.Indexes;
      dr[1] = 4;
      dr[2] = 3;
      collectionsTable.Rows.Add(dr);

      dr = collectionsTable.NewRow();
      dr[0] = RdmMetaDataCollectionNames.MetaDataCollections;
      dr[1] = 0;
      dr[2] = 0;
      collectionsTable.Rows.Add(dr);

      dr = collectionsTable.NewRow();
      dr[0] = RdmMetaDataCollectionNames.Tables;
      dr[1] = 3;
      dr[2] = 2;
      collectionsTable.Rows.Add(dr);

      return collectionsTable;
    }

    /// <summary>
    /// Restrictions are positional: index 0 filters the database and 1 the table name (both as LIKE
    /// patterns), and 2 the table type (exact match). A null entry skips its filter but still
    /// advances the index. The first filter opens with where and later ones with and, and embedded
    /// quotes are doubled. For example, {null, "EMP%"} yields ...from sys$table where name like
    /// 'EMP%' order by TableType, DatabaseName, TableName. A non-null entry past index 2 throws;
    /// trailing nulls are allowed.
    /// </summary>
    private static string GetTablesQuery(string[] restrictionValues)
    {
      StringBuilder builder = new StringBuilder();

      builder.Append("select dbname 'DatabaseName', ");
      builder.Append("name 'TableName', ");
      builder.Append("type 'TableType' ");
      builder.Append("from sys$table");

      if (restrictionValues != null)
      {
        int i = 0;
        string keyword = " where";
        foreach (string restriction in restrictionValues)
        {
          if (restriction != null)
          {
            builder.Append(keyword);
            switch (i)
            {
              case 0:
                builder.Append(" dbname like");
                break;
              case 1:
                builder.Append(" name like");
                break;
              case 2:
                builder.Append(" type =");
                break;
              default:
                throw new ArgumentOutOfRangeException("restrictionValues",
                    "Too many restriction values");
            }
            builder.Append(" '" + restriction.Replace("'", "''") + "'");
            keyword = " and";
          }
          i++;
        }
      }

      builder.Append(" order by TableType, DatabaseName, TableName");

      return builder.ToString();
    }

    /// <summary>
    /// Same positional scheme as GetTablesQuery, but all three filters (database, table, column
    /// name) use LIKE, and results are ordered by column position within each table.
    /// </summary>
    private static string GetColumnsQuery(string[] restrictionValues)
    {
      StringBuilder builder = new StringBuilder();

      builder.Append("select dbname 'DatabaseName', ");
      builder.Append("tabname 'TableName', ");
      builder.Append("name 'ColumnName', ");
      builder.Append("colno 'OrdinalPosition', ");
      builder.Append("ado_type 'DataType', ");
      builder.Append("convert(nullable,boolean) 'Nullable' ");
      builder.Append("from sys$column");

      if (restrictionValues != null)
      {
        int i = 0;
        string keyword = " where";
        foreach (string restriction in restrictionValues)
        {
          if (restriction != null)
          {
            builder.Append(keyword);
            switch (i)
            {
              case 0:
                builder.Append(" dbname");
                break;
              case 1:
                builder.Append(" tabname");
                break;
              case 2:
                builder.Append(" name");
                break;
              default:
                throw new ArgumentOutOfRangeException("restrictionValues",
                    "Too many restriction values");
            }
            builder.Append(" like '" + restriction.Replace("'", "''") + "'");
            keyword = " and";
          }
          i++;
        }
      }

      builder.Append(" order by DatabaseName, TableName, OrdinalPosition");

      return builder.ToString();
    }

    /// <summary>
    /// Same scheme plus a fourth restriction on the primary-key flag, matched exactly against
    /// "True" or "False" and turned into a comparison rather than a LIKE. distinct removes
    /// duplicate rows for the four selected columns, and no order by is added.
    /// </summary>
    private static string GetIndexesQuery(string[] restrictionValues)
    {
      StringBuilder builder = new StringBuilder();

      builder.Append("select distinct ");
      builder.Append("dbname 'DatabaseName', ");
      builder.Append("tabname 'TableName', ");
      builder.Append("name 'IndexName', ");
      builder.Append("convert(is_primary,boolean) 'IsPrimary' ");

      builder.Append("from sys$key");

      if (restrictionValues != null)
      {
        int i = 0;
        string keyword = " where";
        foreach (string restriction in restrictionValues)
        {
          if (restriction != null)
          {
            builder.Append(keyword);
            switch (i)
            {
              case 0:
                builder.Append(" dbname");
                break;
              case 1:
                builder.Append(" tabname");
                break;
              case 2:
                builder.Append(" name");
                break;
              case 3:
                if (restriction.Equals("True"))
                {
                  builder.Append(" is_primary = 1");
                }
                else if (restriction.Equals("False"))
                {
                  builder.Append(" is_primary = 0");
                }
                else // some invalid value, force no rows
                {
                  builder.Append(" is_primary = 2");
                }
                break;
              default:
                throw new ArgumentOutOfRangeException("restrictionValues",
                    "Too many restriction values");
            }
            // The flag case has already written its full condition, so only the name filters take
            // a LIKE pattern.
            if (i != 3)
            {
              builder.Append(" like '" + restriction.Replace("'", "''") + "'");
            }
            keyword = " and";
          }
          i++;
        }
      }

      return builder.ToString();
    }

    /// <summary>
    /// Four LIKE filters (database, table, index, column) over sys$key, ordered so each index's
    /// columns come out by position.
    /// </summary>
    private static string GetIndexColumnsQuery(string[] restrictionValues)
    {
      StringBuilder builder = new StringBuilder();

      builder.Append("select dbname 'DatabaseName', ");
      builder.Append("tabname 'TableName', ");
      builder.Append("name 'IndexName', ");
      builder.Append("colname 'ColumnName', ");
      builder.Append("colno 'OrdinalPosition' ");
      builder.Append("from sys$key ");

      if (restrictionValues != null)
      {
        int i = 0;
        string keyword = " where";
        foreach (string restriction in restrictionValues)
        {
          if (restriction != null)
          {
            builder.Append(keyword);
            switch (i)
            {
              case 0:
                builder.Append(" dbname");
                break;
              case 1:
                builder.Append(" tabname");
                break;
              case 2:
                builder.Append(" name");
                break;
              case 3:
                builder.Append(" colname");
                break;
              default:
                throw new ArgumentOutOfRangeException("restrictionValues",
                    "Too many restriction values");
            }
            builder.Append(" like '" + restriction.Replace("'", "''") + "'");
            keyword = " and";
          }
          i++;
        }
      }

      builder.Append(" order by DatabaseName, TableName, IndexName, OrdinalPosition");

      return builder.ToString();
    }

    /// <summary>
    /// Three LIKE filters on the foreign-key side (database, table, key name), with distinct and no
    /// order by, as in GetIndexesQuery.
    /// </summary>
    private static string GetForeignKeysQuery(string[] restrictionValues)
    {
      StringBuilder builder = new StringBuilder();

      builder.Append("select distinct fkdbname 'DatabaseName', ");
      builder.Append("fktabname 'ForeignKeyTableName', ");
      builder.Append("fk_name 'ForeignKeyName', ");
      builder.Append("pktabname 'PrimaryKeyTableName', ");
      builder.Append("pk_name 'PrimaryKeyName', ");
      builder.Append("update_rule 'UpdateRule', ");
      builder.Append("delete_rule 'DeleteRule' ");
      builder.Append("from sys$fkey");

      if (restrictionValues != null)
      {
        int i = 0;
        string keyword = " where";
        foreach (string restriction in restrictionValues)
        {
          if (restriction != null)
          {
            builder.Append(keyword);
            switch (i)
            {
              case 0:
                builder.Append(" fkdbname");
                break;
              case 1:
                builder.Append(" fktabname");
                break;
              case 2:
                builder.Append(" fk_name");
                break;
              default:
                throw new ArgumentOutOfRangeException("restrictionValues",
                    "Too many restriction values");
            }
            builder.Append(" like '" + restriction.Replace("'", "''") + "'");
            keyword = " and";
          }
          i++;
        }
      }

      return builder.ToString();
    }

    /// <summary>
    /// Adds a fourth LIKE filter on the foreign-key column and orders each key's columns by
    /// key_seq.
    /// </summary>
    private static string GetForeignKeyColumnsQuery(string[] restrictionValues)
    {
      StringBuilder builder = new StringBuilder();

      builder.Append("select fkdbname 'DatabaseName', ");
      builder.Append("fktabname 'TableName', ");
      builder.Append("fk_name 'ForeignKeyName', ");
      builder.Append("fkcolname 'ColumnName', ");
      builder.Append("key_seq 'OrdinalPosition' ");
      builder.Append("from sys$fkey ");

      if (restrictionValues != null)
      {
        int i = 0;
        string keyword = " where";
        foreach (string restriction in restrictionValues)
        {
          if (restriction != null)
          {
            builder.Append(keyword);
            switch (i)
            {
              case 0:
                builder.Append(" fkdbname");
                break;
              case 1:
                builder.Append(" fktabname");
                break;
              case 2:
                builder.Append(" fk_name");
                break;
              case 3:
                builder.Append(" fkcolname");
                break;
              default:
                throw new ArgumentOutOfRangeException("restrictionValues",
                    "Too many restriction values");
            }
            builder.Append(" like '" + restriction.Replace("'", "''") + "'");
            keyword = " and";
          }
          i++;
        }
      }

      builder.Append(" order by DatabaseName, TableName, ForeignKeyName, OrdinalPosition");

      return builder.ToString();
    }

    /// <summary>
    /// Each catalog column is aliased to the matching DbMetaDataColumnNames constant, so the
    /// DataTypes table uses the standard ADO.NET column names. The string is built once and used as
    /// the start of every DataTypes query.
    /// </summary>
    static readonly string getTypesQueryInit =
        "select type_name '" + DbMetaDataColumnNames.TypeName + "', " +
        "data_type '" + DbMetaDataColumnNames.ProviderDbType + "', " +
        "column_size '" + DbMetaDataColumnNames.ColumnSize + "', " +
        "create_format '" + DbMetaDataColumnNames.CreateFormat + "', " +
        "create_parameters '" + DbMetaDataColumnNames.CreateParameters + "', " +
        "ado_type '" + DbMetaDataColumnNames.DataType + "', " +
        "auto_increment '" + DbMetaDataColumnNames.IsAutoIncrementable + "', " +
        "best_match '" + DbMetaDataColumnNames.IsBestMatch + "', " +
        "case_sensitive '" + DbMetaDataColumnNames.IsCaseSensitive + "', " +
        "fixed_length '" + DbMetaDataColumnNames.IsFixedLength + "', " +
        "fixed_prec_scale '" + DbMetaDataColumnNames.IsFixedPrecisionScale + "', " +
        "long_type '" + DbMetaDataColumnNames.IsLong + "', " +
        "nullable '" + DbMetaDataColumnNames.IsNullable + "', " +
        "searchable '" + DbMetaDataColumnNames.IsSearchable + "', " +
        "searchable_like '" + DbMetaDataColumnNames.IsSearchableWithLike + "', " +
        "unsigned '" + DbMetaDataColumnNames.IsUnsigned + "', " +
        "max_scale '" + DbMetaDataColumnNames.MaximumScale + "', " +
        "min_scale '" + DbMetaDataColumnNames.MinimumScale + "', " +
        "concurrency_type '" + DbMetaDataColumnNames.IsConcurrencyType + "', " +
        "supports_literals '" + DbMetaDataColumnNames.IsLiteralSupported + "', " +
        "literal_prefix '" + DbMetaDataColumnNames.LiteralPrefix + "', " +
        "literal_suffix '" + DbMetaDataColumnNames.LiteralSuffix + "' " +
        "from sys$type_ado ";

    /// <summary>
    /// Accepts one restriction, a LIKE pattern on type_name. Any non-null entry after it throws, so
    /// a returned query contains where at most once.
    /// </summary>
    private static string GetDataTypesQuery(string[] restrictionValues)
    {
      StringBuilder builder = new StringBuilder(getTypesQueryInit);

      if (restrictionValues != null)
      {
        int i = 0;
        foreach (string restriction in restrictionValues)
        {
          if (restriction != null)
          {
            builder.Append(" where");
            switch (i)
            {
              case 0:
                builder.Append(" type_name");
                break;
              default:
                throw new ArgumentOutOfRangeException("restrictionValues",
                    "Too many restriction values");
            }
            builder.Append(" like '" + restriction.Replace("'", "''") + "'");
          }
          i++;
        }
      }

      return builder.ToString();
    }

    [ComVisibleAttribute(true)]
    public override DataTable GetSchema()
    {
      return GetSchema(RdmMetaDataCollectionNames.MetaDataCollections, null);
    }

    [ComVisibleAttribute(true)]
    public override DataTable GetSchema(string collectionName)
    {
      return GetSchema(collectionName, null);
    }

    /// <summary>
    /// Created on the first schema query and then reused. Because it is made through CreateCommand,
    /// it is registered in myCommandList like any other command; Close resets it.
    /// </summary>
    private RdmCommand mySchemaCommand = null;

    [ComVisibleAttribute(true)]
    public override DataTable GetSchema(string collectionName,
        string[] restrictionValues)
    {
      // Collection names are compared with ordinal, case-sensitive Equals. MetaDataCollections is
      // answered without the command. Every other known name sets the cached command's text and
      // runs it, and an unknown name throws once the cached command exists.
      if (collectionName == null)
      {
        throw new ArgumentNullException("collectionName", "The collection name must be specified");
      }

      if (collectionName.Equals(RdmMetaDataCollectionNames.MetaDataCollections))
      {
        return GetMetaDataCollection(restrictionValues);
      }

      // cache the command used to make the schema query
      if (mySchemaCommand == null)
      {
        mySchemaCommand = this.CreateCommand();
      }

      if (collectionName.Equals(RdmMetaDataCollectionNames.Tables))
      {
        mySchemaCommand.CommandText = GetTablesQuery(restrictionValues);
      }
      else if (collectionName.Equals(RdmMetaDataCollectionNames.Columns))
      {
        mySchemaCommand.CommandText = GetColumnsQuery(restrictionValues);
      }
      else if (collectionName.Equals(RdmMetaDataCollectionNames.Indexes))
      {
        mySchemaCommand.CommandText = GetIndexesQuery(restrictionValues);
      }
      else if (collectionName.Equals(RdmMetaDataCollectionNames.IndexColumns))
      {
        mySchemaCommand.CommandText = GetIndexColumnsQuery(restrictionValues);
      }
      else if (collectionName.Equals(RdmMetaDataCollectionNames.ForeignKeys))
      {
        mySchemaCommand.CommandText = GetForeignKeysQuery(restrictionValues);
      }
      else if (collectionName.Equals(RdmMetaDataCollectionNames.ForeignKeyColumns))
      {
        mySchemaCommand.CommandText = GetForeignKeyColumnsQuery(restrictionValues);
      }
      else if (collectionName.Equals(RdmMetaDataCollectionNames.DataTypes))
      {
        mySchemaCommand.CommandText = GetDataTypesQuery(restrictionValues);
      }
      else
      {
        throw new ArgumentOutOfRangeException("collectionName",
            "collection name not found");
      }

      // The reader's rows are loaded into a new invariant-culture table whose column names come
      // from the query aliases.
      DbDataReader reader = mySchemaCommand.ExecuteReader();
      DataTable schema = new DataTable();
      schema.Locale = CultureInfo.InvariantCulture;
      schema.Load(reader);
      return schema;
    }

    [ComVisibleAttribute(true)]
    public override string Database
    {
      get
      {
        return myDatabaseName;
      }
    }

    [ComVisibleAttribute(true)]
    public override string DataSource
    {
      get
      {
        // No data source name is reported; this is always empty.
        return "";
      }
    }

    [ComVisibleAttribute(true)]
    protected override DbProviderFactory DbProviderFactory
    {
      get
      {
        return RdmProviderFactory.Instance;
      }
    }

    [ComVisibleAttribute(true)]
    public override string ServerVersion
    {
      get
      {
        // Comes from a static version value, so it is available without opening the connection.
        return Garrovia.Rdm.Util.RdmVersion.Version;
      }
    }

    [ComVisibleAttribute(true)]
    public override ConnectionState State
    {
      get
      {
        return this.ConnectionState;
      }
    }
    /// <summary>
    /// The setter raises StateChange only on a real change, and does so before storing the new
    /// value, so handlers reading State still see the previous value.
    /// </summary>
    private ConnectionState ConnectionState
    {
      set
      {
        if (myState != value)
        {
          OnStateChange(new StateChangeEventArgs(myState, value));

          myState = value;
        }
      }
      get
      {
        return myState;
      }
    }

    /// <summary>
    /// When disposing, closes an open connection, rolls back a transaction if one is still set,
    /// then closes every registered command. Holding the list lock while the commands' Close runs
    /// does not deadlock, because the same thread can re-enter a C# lock.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (this.ConnectionState != ConnectionState.Closed)
        {
          this.Close();
        }

        if (Transaction != null)
        {
          Transaction.Rollback();
        }

        lock (myCommandList)
        {
          while (myCommandList.Count > 0)
          {
            // Close removes from myCommandList, so we can't move to next one
            // in foreach loop
            myCommandList[0].Close();
          }
        }
      }
    }
  }
}
