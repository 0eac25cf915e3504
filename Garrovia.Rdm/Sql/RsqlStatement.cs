using System;

namespace Garrovia.Rdm.Sql
{
  /// <summary>
  /// One engine statement handle on an Rsql connection. The public methods check the handle and
  /// call the Rsql* hooks, which RsqlLocalStatement implements through the native library and
  /// RsqlTCPStatement over the connection's RPC channel; the hooks do their own locking and throw
  /// RdmException on failure.
  /// </summary>
  public abstract class RsqlStatement : IDisposable
  {
    private Rsql myRsql;
    private ulong myHandle = Rsql.InvalidHandle;
    private StmtType myStatementType = StmtType.sqlNOSTMT;
    private ushort myParameterCount;
    private ushort myColumnCount;
    private ulong myRowCount;
    private ushort myNextParameter;

    /// <summary>
    /// Stores the connection only. No hook is called here, because a subclass sets up its own
    /// fields (the RPC channel) after this constructor and then calls Create.
    /// </summary>
    /// <param name="sql">The connection the statement belongs to; it is also the lock object of
    /// the native calls.</param>
    protected RsqlStatement(Rsql sql)
    {
      if (sql == null)
        throw new RdmException(RsqlErrorCode.errINVHANDLE);
      myRsql = sql;
    }

    /// <summary>
    /// Allocates the engine statement; the hook stores Handle. Large objects are always deferred:
    /// result LOB columns are read on demand by offset and LOB parameters send their data after
    /// Execute asks for it.
    /// </summary>
    protected void Create()
    {
      RsqlAllocStmtEx(true);
    }

    protected abstract void RsqlAllocStmtEx(bool deferBlobs);

    protected abstract void RsqlCloseStmt();

    protected abstract void RsqlFreeStmt();

    protected abstract void RsqlPrepare(string sqlCommand);

    protected abstract void RsqlExecDirect(string sqlCommand);

    /// <summary>
    /// Returns errSUCCESS, errTRUNCATE or errNEEDDATA; any other code throws.
    /// </summary>
    protected abstract RsqlErrorCode RsqlExecute();

    /// <summary>
    /// Returns errSUCCESS when another result set is current, errNOMOREDATA when none is left.
    /// </summary>
    protected abstract RsqlErrorCode RsqlMoreResults();

    protected abstract void RsqlAssignNullParam(ushort parameterNumber, RsqlParameter parameter);

    protected abstract void RsqlAssignStringParam(ushort parameterNumber, RsqlParameter parameter);

    protected abstract void RsqlAssignWStringParam(ushort parameterNumber, RsqlParameter parameter);

    protected abstract void RsqlAssignBinaryParam(ushort parameterNumber, RsqlParameter parameter);

    protected abstract void RsqlAssignInt8Param(ushort parameterNumber, RsqlParameter parameter);

    protected abstract void RsqlAssignInt16Param(ushort parameterNumber, RsqlParameter parameter);

    protected abstract void RsqlAssignInt32Param(ushort parameterNumber, RsqlParameter parameter);

    protected abstract void RsqlAssignInt64Param(ushort parameterNumber, RsqlParameter parameter);

    protected abstract void RsqlAssignFloatParam(ushort parameterNumber, RsqlParameter parameter);

    protected abstract void RsqlAssignDoubleParam(ushort parameterNumber, RsqlParameter parameter);

    protected abstract void RsqlAssignDateParam(ushort parameterNumber, RsqlParameter parameter);

    protected abstract void RsqlAssignTimeParam(ushort parameterNumber, RsqlParameter parameter);

    protected abstract void RsqlAssignTimestampParam(ushort parameterNumber, RsqlParameter parameter);

    protected abstract void RsqlAssignGuidParam(ushort parameterNumber, RsqlParameter parameter);

    protected abstract void RsqlAssignDecimalParam(ushort parameterNumber, RsqlParameter parameter);

    protected abstract void RsqlAssignBlobParam(ushort parameterNumber, RsqlParameter parameter);

    protected abstract void RsqlAssignClobParam(ushort parameterNumber, RsqlParameter parameter);

    /// <summary>
    /// Returns errNEEDDATA, with NextParameter set to the parameter whose data is wanted, or
    /// errSUCCESS once all deferred data is in and the statement has run.
    /// </summary>
    protected abstract RsqlErrorCode RsqlParamData();

    protected abstract void RsqlPutData(SqlType type, byte[] data);

    /// <summary>
    /// Reads the engine's row count into RowCount.
    /// </summary>
    protected abstract void RsqlGetRowCount();

    protected abstract RsqlRow RsqlFetch();

    protected abstract RsqlDescriptor RsqlDescribeCol(int col);

    protected abstract string RsqlGetCursorName();

    protected abstract void RsqlSetCursorName(string cursorName);

    protected abstract string RsqlGetErrorInfo();

    public ulong Handle {
      get { return myHandle; }
      protected set { myHandle = value; }
    }

    public Rsql Rsql {
      get { return myRsql; }
    }

    /// <summary>
    /// Set by the last prepare; sqlNOSTMT before it.
    /// </summary>
    public StmtType StatementType {
      get { return myStatementType; }
      protected set { myStatementType = value; }
    }

    protected ushort ParameterCount {
      get { return myParameterCount; }
      set { myParameterCount = value; }
    }

    /// <summary>
    /// Result columns reported by the last prepare; it sizes every fetched row.
    /// </summary>
    public ushort ColumnCount {
      get { return myColumnCount; }
      protected set { myColumnCount = value; }
    }

    /// <summary>
    /// Asks the engine each time, so the count belongs to whatever ran last on the statement,
    /// including the result set made current by MoreResults.
    /// </summary>
    public ulong RowCount {
      get {
        CheckHandle();
        RsqlGetRowCount();
        return myRowCount;
      }
      protected set { myRowCount = value; }
    }

    /// <summary>
    /// The 1-based number of the parameter that the last RsqlParamData asked data for.
    /// </summary>
    protected ushort NextParameter {
      get { return myNextParameter; }
      set { myNextParameter = value; }
    }

    /// <summary>
    /// The most characters or bytes a fetched column keeps. Nothing sets a limit, and 0 makes the
    /// column classes keep whole values.
    /// </summary>
    protected int MaxFieldSize {
      get { return 0; }
    }

    public bool IsSelectStatement {
      get { return StatementType == StmtType.sqlSELECT; }
    }

    /// <summary>
    /// Swaps the first three GUID fields (4, 2 and 2 bytes) between the .NET byte layout and the
    /// engine's big-endian one. The read paths do the same swap, so a GUID reads back as written.
    /// </summary>
    protected static Guid RsqlConvertGuid(Guid value)
    {
      byte[] b = value.ToByteArray();
      Array.Reverse(b, 0, 4);
      Array.Reverse(b, 4, 2);
      Array.Reverse(b, 6, 2);
      return new Guid(b);
    }

    /// <summary>
    /// Free errors are swallowed and the handle always ends up invalid, so calling Free twice does
    /// nothing.
    /// </summary>
    public void Free()
    {
      if (myHandle != Rsql.InvalidHandle)
      {
        try
        {
          RsqlFreeStmt();
        }
        catch (RdmException)
        {
          // Ignored
        }
        myHandle = Rsql.InvalidHandle;
      }
    }

    public virtual void Dispose()
    {
      Free();
    }

    /// <summary>
    /// Closes the cursor of the last execution and keeps the prepared statement. It is called
    /// before every execution, also on a statement that never ran.
    /// </summary>
    public void Close()
    {
      CheckHandle();
      RsqlCloseStmt();
    }

    public void Prepare(string sqlCommand)
    {
      CheckHandle();
      RsqlPrepare(sqlCommand);
    }

    /// <summary>
    /// Binds the parameters, numbered from 1 in array order, and runs the prepared statement.
    /// When the engine asks for deferred data (BLOB and CLOB parameters), each parameter it names
    /// streams its data, until the engine has all of it and runs the statement.
    /// </summary>
    /// <param name="parameters">The values, in the order of the statement's parameters.</param>
    public void Execute(RsqlParameter[] parameters)
    {
      CheckHandle();
      for (int i = 0; i < parameters.Length; i++)
        parameters[i].AssignMethod((ushort)(i + 1), parameters[i]);

      if (RsqlExecute() == RsqlErrorCode.errNEEDDATA)
      {
        while (RsqlParamData() == RsqlErrorCode.errNEEDDATA)
        {
          int number = NextParameter;
          if (number < 1 || number > parameters.Length)
            throw new RdmException(RsqlErrorCode.errPARNUMBER, "rsqlParamData");
          parameters[number - 1].SendDataAtExec(this);
        }
      }
    }

    /// <summary>
    /// Returns the next row, or null when the result set has no more rows.
    /// </summary>
    public RsqlRow Fetch()
    {
      CheckHandle();
      try
      {
        return RsqlFetch();
      }
      catch (RdmNoMoreDataException)
      {
        return null;
      }
    }

    /// <param name="col">The 1-based column number.</param>
    public RsqlDescriptor DescribeCol(int col)
    {
      CheckHandle();
      return RsqlDescribeCol(col);
    }

    /// <summary>
    /// Moves to the next result set; false when there is none.
    /// </summary>
    public bool MoreResults()
    {
      CheckHandle();
      return RsqlMoreResults() == RsqlErrorCode.errSUCCESS;
    }

    /// <summary>
    /// Sends one chunk of the data of the parameter that the engine asked for.
    /// </summary>
    public void PutData(SqlType type, byte[] data)
    {
      CheckHandle();
      RsqlPutData(type, data);
    }

    /// <summary>
    /// Error texts are looked up on the connection; no statement handle is involved.
    /// </summary>
    public RsqlError GetRsqlError(RsqlErrorCode err)
    {
      return Rsql.GetRsqlError(err);
    }

    public void AssignNullParam(ushort parameterNumber, RsqlParameter parameter)
    {
      CheckHandle();
      RsqlAssignNullParam(parameterNumber, parameter);
    }

    public void AssignStringParam(ushort parameterNumber, RsqlParameter parameter)
    {
      CheckHandle();
      RsqlAssignStringParam(parameterNumber, parameter);
    }

    public void AssignWStringParam(ushort parameterNumber, RsqlParameter parameter)
    {
      CheckHandle();
      RsqlAssignWStringParam(parameterNumber, parameter);
    }

    public void AssignBinaryParam(ushort parameterNumber, RsqlParameter parameter)
    {
      CheckHandle();
      RsqlAssignBinaryParam(parameterNumber, parameter);
    }

    public void AssignInt8Param(ushort parameterNumber, RsqlParameter parameter)
    {
      CheckHandle();
      RsqlAssignInt8Param(parameterNumber, parameter);
    }

    public void AssignInt16Param(ushort parameterNumber, RsqlParameter parameter)
    {
      CheckHandle();
      RsqlAssignInt16Param(parameterNumber, parameter);
    }

    public void AssignInt64Param(ushort parameterNumber, RsqlParameter parameter)
    {
      CheckHandle();
      RsqlAssignInt64Param(parameterNumber, parameter);
    }

    public void AssignFloatParam(ushort parameterNumber, RsqlParameter parameter)
    {
      CheckHandle();
      RsqlAssignFloatParam(parameterNumber, parameter);
    }

    public void AssignDoubleParam(ushort parameterNumber, RsqlParameter parameter)
    {
      CheckHandle();
      RsqlAssignDoubleParam(parameterNumber, parameter);
    }

    public void AssignDateParam(ushort parameterNumber, RsqlParameter parameter)
    {
      CheckHandle();
      RsqlAssignDateParam(parameterNumber, parameter);
    }

    public void AssignTimeParam(ushort parameterNumber, RsqlParameter parameter)
    {
      CheckHandle();
      RsqlAssignTimeParam(parameterNumber, parameter);
    }

    public void AssignTimestampParam(ushort parameterNumber, RsqlParameter parameter)
    {
      CheckHandle();
      RsqlAssignTimestampParam(parameterNumber, parameter);
    }

    public void AssignGuidParam(ushort parameterNumber, RsqlParameter parameter)
    {
      CheckHandle();
      RsqlAssignGuidParam(parameterNumber, parameter);
    }

    public void AssignDecimalParam(ushort parameterNumber, RsqlParameter parameter)
    {
      CheckHandle();
      RsqlAssignDecimalParam(parameterNumber, parameter);
    }

    public void AssignBlobParam(ushort parameterNumber, RsqlParameter parameter)
    {
      CheckHandle();
      RsqlAssignBlobParam(parameterNumber, parameter);
    }

    public void AssignClobParam(ushort parameterNumber, RsqlParameter parameter)
    {
      CheckHandle();
      RsqlAssignClobParam(parameterNumber, parameter);
    }

    /// <summary>
    /// A freed or never-allocated statement fails with errINVHANDLE.
    /// </summary>
    void CheckHandle()
    {
      if (myHandle == Rsql.InvalidHandle)
        throw new RdmException(RsqlErrorCode.errINVHANDLE);
    }
  }
}
