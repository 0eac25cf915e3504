/*
 * Wraps a natively allocated SQL statement handle and forwards each base-class hook to a matching
 * NativeMethods call: allocating, preparing, executing, assigning parameters, counting rows,
 * naming cursors and reading error text. Every native call runs inside lock (Rsql), so native
 * calls from statements that share one Rsql object never overlap. A return code the method does
 * not accept becomes an RdmException tagged with the native function name. Accepted codes such as
 * errNEEDDATA and errNOMOREDATA are handed back for the caller to act on. The handle lives in the
 * base Handle property, and Dispose, the finalizer and RsqlFreeStmt each leave it set to
 * Rsql.InvalidHandle.
 */
namespace Garrovia.Rdm.Sql
{
  using System;

  #region RsqlLocalStatement

  /// <summary>
  /// Rdm SQL statement class</summary>
  /// <remarks>
  /// This class extends RsqlStatement
  /// </remarks>
  public sealed class RsqlLocalStatement : RsqlStatement
  {
    #region Constructors

    /// <summary>
    /// The RsqlLocalStatement constructor.</summary>
    /// <param name="sql">
    /// The Rsql object that uses this statement</param>
    public RsqlLocalStatement(RsqlLocal sql)
      : base(sql)
    {
      // Create from the base class runs as the last step of construction, after the base
      // constructor has finished.
      Create();
    }

    /// <summary>
    /// Finalizer path: it frees the native handle when Dispose was never called.
    /// </summary>
    ~RsqlLocalStatement()
    {
      _Dispose();
    }

    #endregion

    #region Methods

    /// <summary>
    /// Releases resources associated with the statement.</summary>
    public sealed override void Dispose()
    {
      _Dispose();
      // The handle has already been released, so the finalizer is skipped.
      GC.SuppressFinalize(this);
    }

    private void _Dispose()
    {
      // The handle is copied and marked invalid before the native free. A later Dispose or
      // finalizer run then finds nothing to release. The free's return code is ignored, so this
      // path raises no error, including from the finalizer.
      if (Handle != Rsql.InvalidHandle)
      {
        IntPtr intHandle = (IntPtr)Handle;
        Handle = Rsql.InvalidHandle;
        lock (Rsql)
        {
          NativeMethods.rsqlFreeStmt(ref intHandle);
        }
      }
    }

    /// <summary>
    /// deferBlobs is sent as a short, 1 for true and 0 for false. Handle is stored only after
    /// errSUCCESS, so a failed allocation leaves it unchanged.
    /// </summary>
    protected override void RsqlAllocStmtEx(bool deferBlobs)
    {
      IntPtr intHandle = new IntPtr(0);
      RsqlErrorCode rc;
      lock (Rsql)
      {
        rc = NativeMethods.rsqlAllocStmtEx((IntPtr)Rsql.Handle, (short)(deferBlobs ? 1 : 0), ref intHandle);
      }
      if (rc != RsqlErrorCode.errSUCCESS)
        throw new RdmException(rc, "rsqlAllocStmtEx");

	  Handle = (ulong)intHandle;
    }

    protected override void RsqlCloseStmt()
    {
      RsqlErrorCode rc;
      lock (Rsql)
      {
        rc = NativeMethods.rsqlCloseStmt((IntPtr)Handle);
      }
      if (rc != RsqlErrorCode.errSUCCESS)
        throw new RdmException(rc, "rsqlCloseStmt");
    }

    protected override void RsqlFreeStmt()
    {
      RsqlErrorCode rc;
      IntPtr intHandle = (IntPtr)Handle;
      lock (Rsql)
      {
        rc = NativeMethods.rsqlFreeStmt(ref intHandle);
      }
      // Handle is marked invalid even when the native free fails, before the exception is thrown,
      // so Dispose later does not free it again.
      Handle = Rsql.InvalidHandle;
      if (rc != RsqlErrorCode.errSUCCESS)
        throw new RdmException(rc, "rsqlFreeStmt");
    }

    protected override void RsqlPrepare(string sqlCommand)
    {
      StmtType type = StmtType.sqlNOSTMT;
      ushort paramCount = 0;
      ushort colCount = 0;
      RsqlErrorCode rc;
      lock (Rsql)
      {
        rc = NativeMethods.rsqlPrepareEx((IntPtr)Handle, sqlCommand, ref type, ref paramCount, ref colCount);
      }
      if (rc != RsqlErrorCode.errSUCCESS)
        throw new RdmException(rc, "rsqlPrepare");

      // The native prepare reports the statement type and its parameter and column counts. They
      // are copied into the base properties only on success.
      StatementType = type;
      ParameterCount = paramCount;
      ColumnCount = colCount;
    }

    protected override void RsqlExecDirect(string sqlCommand)
    {
      StmtType type = StmtType.sqlNOSTMT;
      ushort paramCount = 0;
      ushort colCount = 0;
      RsqlErrorCode rc;
      lock (Rsql)
      {
        rc = NativeMethods.rsqlExecDirectEx((IntPtr)Handle, sqlCommand, ref type, ref paramCount, ref colCount);
      }
      // errTRUNCATE counts as success here alongside errSUCCESS, so the statement type and counts
      // are still recorded.
      if (rc != RsqlErrorCode.errTRUNCATE && rc != RsqlErrorCode.errSUCCESS)
        throw new RdmException(rc, "rsqlExecDirect");

      StatementType = type;
      ParameterCount = paramCount;
      ColumnCount = colCount;
    }

    protected override RsqlErrorCode RsqlExecute()
    {
      RsqlErrorCode rc;
      lock (Rsql)
      {
        rc = NativeMethods.rsqlExecute((IntPtr)Handle);
      }
      // errSUCCESS, errTRUNCATE and errNEEDDATA are returned rather than thrown, so the caller can
      // tell them apart. errNEEDDATA is also one of the two codes that RsqlParamData returns.
      if (rc != RsqlErrorCode.errTRUNCATE && rc != RsqlErrorCode.errSUCCESS && rc != RsqlErrorCode.errNEEDDATA)
        throw new RdmException(rc, "rsqlExecute");
      return rc;
    }

    protected override RsqlErrorCode RsqlMoreResults()
    {
      RsqlErrorCode rc;
      lock (Rsql)
      {
        rc = NativeMethods.rsqlMoreResults((IntPtr)Handle);
      }
      // errNOMOREDATA is returned, not thrown, so the caller can stop asking for further results.
      if (rc != RsqlErrorCode.errSUCCESS && rc != RsqlErrorCode.errNOMOREDATA)
        throw new RdmException(rc, "rsqlMoreResults");
      return rc;
    }

    /// <summary>
    /// Each assign method sends both the parameter's name and its number to the native side under
    /// the same lock. It throws RdmException tagged with the native function name on any code other
    /// than errSUCCESS.
    /// </summary>
    protected override void RsqlAssignNullParam(ushort parameterNumber, RsqlParameter parameter)
    {
      RsqlErrorCode rc;
      lock (Rsql)
      {
        rc = NativeMethods.rsqlAssignNullParam((IntPtr)Handle, parameter.ParameterName, parameterNumber);
      }
      if (rc != RsqlErrorCode.errSUCCESS)
        throw new RdmException(rc, "rsqlAssignNullParam");
    }

    protected override void RsqlAssignStringParam(ushort parameterNumber, RsqlParameter parameter)
    {
      // The value is converted before the lock is taken, so the AsString conversion does not hold
      // up other statements' native calls.
      string value = parameter.AsString();
      RsqlErrorCode rc;
      lock (Rsql)
      {
        rc = NativeMethods.rsqlAssignStringParam((IntPtr)Handle, parameter.ParameterName, parameterNumber, value, 0);
      }
      if (rc != RsqlErrorCode.errSUCCESS)
        throw new RdmException(rc, "rsqlAssignStringParam");
    }

    protected override void RsqlAssignWStringParam(ushort parameterNumber, RsqlParameter parameter)
    {
      // The same AsString text as in RsqlAssignStringParam, sent through the wide-string native
      // call instead.
      string value = parameter.AsString();
      RsqlErrorCode rc;
      lock (Rsql)
      {
        rc = NativeMethods.rsqlAssignWStringParam((IntPtr)Handle, parameter.ParameterName, parameterNumber, value, 0);
      }
      if (rc != RsqlErrorCode.errSUCCESS)
        throw new RdmException(rc, "rsqlAssignWStringParam");
    }

    protected override void RsqlAssignBinaryParam(ushort parameterNumber, RsqlParameter parameter)
    {
      byte[] value = parameter.AsBytes();
      RsqlErrorCode rc;
      lock (Rsql)
      {
        // The byte count is passed along with the array, so a zero-length array sends a length of
        // 0.
        rc = NativeMethods.rsqlAssignBinaryParam((IntPtr)Handle, parameter.ParameterName, parameterNumber, value, value.Length);
      }
      if (rc != RsqlErrorCode.errSUCCESS)
        throw new RdmException(rc, "rsqlAssignBinaryParam");
    }

    protected override void RsqlAssignInt8Param(ushort parameterNumber, RsqlParameter parameter)
    {
      RsqlErrorCode rc;
      lock (Rsql)
      {
        // The value comes from AsSByte. For RsqlDoubleParameter that is a plain cast, so 3.9
        // arrives as 3.
        rc = NativeMethods.rsqlAssignInt8Param((IntPtr)Handle, parameter.ParameterName, parameterNumber, parameter.AsSByte());
      }
      if (rc != RsqlErrorCode.errSUCCESS)
        throw new RdmException(rc, "rsqlAssignInt8Param");
    }

    protected override void RsqlAssignInt16Param(ushort parameterNumber, RsqlParameter parameter)
    {
      RsqlErrorCode rc;
      lock (Rsql)
      {
        rc = NativeMethods.rsqlAssignInt16Param((IntPtr)Handle, parameter.ParameterName, parameterNumber, parameter.AsInt16());
      }
      if (rc != RsqlErrorCode.errSUCCESS)
        throw new RdmException(rc, "rsqlAssignInt16Param");
    }

    protected override void RsqlAssignInt32Param(ushort parameterNumber, RsqlParameter parameter)
    {
      RsqlErrorCode rc;
      lock (Rsql)
      {
        rc = NativeMethods.rsqlAssignInt32Param((IntPtr)Handle, parameter.ParameterName, parameterNumber, parameter.AsInt32());
      }
      if (rc != RsqlErrorCode.errSUCCESS)
        throw new RdmException(rc, "rsqlAssignInt32Param");
    }

    protected override void RsqlAssignInt64Param(ushort parameterNumber, RsqlParameter parameter)
    {
      RsqlErrorCode rc;
      lock (Rsql)
      {
        rc = NativeMethods.rsqlAssignInt64Param((IntPtr)Handle, parameter.ParameterName, parameterNumber, parameter.AsInt64());
      }
      if (rc != RsqlErrorCode.errSUCCESS)
        throw new RdmException(rc, "rsqlAssignInt64Param");
    }

    protected override void RsqlAssignFloatParam(ushort parameterNumber, RsqlParameter parameter)
    {
      RsqlErrorCode rc;
      lock (Rsql)
      {
        rc = NativeMethods.rsqlAssignFloatParam((IntPtr)Handle, parameter.ParameterName, parameterNumber, parameter.AsSingle());
      }
      if (rc != RsqlErrorCode.errSUCCESS)
        throw new RdmException(rc, "rsqlAssignFloatParam");
    }
    protected override void RsqlAssignDoubleParam(ushort parameterNumber, RsqlParameter parameter)
    {
      RsqlErrorCode rc;
      lock (Rsql)
      {
        rc = NativeMethods.rsqlAssignDoubleParam((IntPtr)Handle, parameter.ParameterName, parameterNumber, parameter.AsDouble());
      }
      if (rc != RsqlErrorCode.errSUCCESS)
        throw new RdmException(rc, "rsqlAssignDoubleParam");
    }

    protected override void RsqlAssignDateParam(ushort parameterNumber, RsqlParameter parameter)
    {
      RsqlErrorCode rc;
      lock (Rsql)
      {
        rc = NativeMethods.rsqlAssignDateParam((IntPtr)Handle, parameter.ParameterName, parameterNumber, parameter.AsDate());
      }
      if (rc != RsqlErrorCode.errSUCCESS)
        throw new RdmException(rc, "rsqlAssignDateParam");
    }

    protected override void RsqlAssignTimeParam(ushort parameterNumber, RsqlParameter parameter)
    {
      RsqlErrorCode rc;
      lock (Rsql)
      {
        // For RsqlTimeParameter, AsTime returns the int computed by
        // DateTimeConverter.RTimeFromTime in its constructor.
        rc = NativeMethods.rsqlAssignTimeParam((IntPtr)Handle, parameter.ParameterName, parameterNumber, parameter.AsTime());
      }
      if (rc != RsqlErrorCode.errSUCCESS)
        throw new RdmException(rc, "rsqlAssignTimeParam");
    }

    protected override void RsqlAssignTimestampParam(ushort parameterNumber, RsqlParameter parameter)
    {
      RsqlErrorCode rc;
      lock (Rsql)
      {
        // For RsqlTimeParameter this is a TimestampVal with date 0 and its time value.
        rc = NativeMethods.rsqlAssignTimestampParam((IntPtr)Handle, parameter.ParameterName, parameterNumber, parameter.AsTimestamp());
      }
      if (rc != RsqlErrorCode.errSUCCESS)
        throw new RdmException(rc, "rsqlAssignTimestampParam");
    }

    protected override void RsqlAssignGuidParam(ushort parameterNumber, RsqlParameter parameter)
    {
      // The Guid goes through RsqlConvertGuid from the base class before it reaches the native
      // call, and this conversion runs outside the lock.
      Guid value = RsqlConvertGuid(parameter.AsGuid());
      RsqlErrorCode rc;
      lock (Rsql)
      {
        rc = NativeMethods.rsqlAssignGuidParam((IntPtr)Handle, parameter.ParameterName, parameterNumber, value);
      }
      if (rc != RsqlErrorCode.errSUCCESS)
        throw new RdmException(rc, "rsqlAssignGuidParam");
    }

    protected override void RsqlAssignDecimalParam(ushort parameterNumber, RsqlParameter parameter)
    {
      RsqlErrorCode rc;
      lock (Rsql)
      {
        // The decimal is converted by DecimalConverter.DecimalToBcd inside the lock, just before
        // the native call.
        rc = NativeMethods.rsqlAssignDecimalParam((IntPtr)Handle, parameter.ParameterName, parameterNumber, Garrovia.Rdm.Util.DecimalConverter.DecimalToBcd(parameter.AsDecimal()));
      }
      if (rc != RsqlErrorCode.errSUCCESS)
        throw new RdmException(rc, "rsqlAssignDecimalParam");
    }

    protected override void RsqlAssignBlobParam(ushort parameterNumber, RsqlParameter parameter)
    {
      RsqlErrorCode rc;
      lock (Rsql)
      {
        // Only the name and number are sent; unlike the other assign methods, no value goes with
        // this call.
        rc = NativeMethods.rsqlAssignBlobParam((IntPtr)Handle, parameter.ParameterName, parameterNumber);
      }
      if (rc != RsqlErrorCode.errSUCCESS)
        throw new RdmException(rc, "rsqlAssignBlobParam");
    }

    protected override void RsqlAssignClobParam(ushort parameterNumber, RsqlParameter parameter)
    {
      RsqlErrorCode rc;
      lock (Rsql)
      {
        // As in RsqlAssignBlobParam, no value is sent with this call.
        rc = NativeMethods.rsqlAssignClobParam((IntPtr)Handle, parameter.ParameterName, parameterNumber);
      }
      if (rc != RsqlErrorCode.errSUCCESS)
        throw new RdmException(rc, "rsqlAssignClobParam");
    }

    protected override RsqlErrorCode RsqlParamData()
    {
      ushort parameterNum = 0;
      RsqlErrorCode rc;
      lock (Rsql)
      {
        rc = NativeMethods.rsqlParamData((IntPtr)Handle, ref parameterNum, IntPtr.Zero);
      }
      // errNEEDDATA is returned rather than thrown. On both accepted codes, the parameter number
      // reported by the native side is stored in NextParameter.
      if (rc != RsqlErrorCode.errSUCCESS && rc != RsqlErrorCode.errNEEDDATA)
        throw new RdmException(rc, "rsqlParamData");

      NextParameter = parameterNum;
      return rc;
    }

    protected override void RsqlPutData(SqlType type, byte[] data)
    {
      RsqlErrorCode rc;
      lock (Rsql)
      {
        // The whole array is sent in one call, with its length cast to uint.
        rc = NativeMethods.rsqlPutData((IntPtr)Handle, data, (uint)data.Length);
      }
      if (rc != RsqlErrorCode.errSUCCESS)
        throw new RdmException(rc, "rsqlPutData");
    }

    protected override void RsqlGetRowCount()
    {
      ulong numRows = 0;
      RsqlErrorCode rc;
      lock (Rsql)
      {
        rc = NativeMethods.rsqlGetRowCount((IntPtr)Handle, ref numRows);
      }
      if (rc != RsqlErrorCode.errSUCCESS)
        throw new RdmException(rc, "rsqlGetRowCount");

      // RowCount is updated only when the native call succeeds.
      RowCount = numRows;
    }

    protected override RsqlRow RsqlFetch()
    {
      // No native call is made in this method. Each call builds a new RsqlLocalRow from this
      // statement and MaxFieldSize.
      return new RsqlLocalRow(this, MaxFieldSize);
    }

    protected override RsqlDescriptor RsqlDescribeCol(int col)
    {
      // Each call builds a new descriptor for the column index; nothing is cached.
      return new RsqlLocalDescriptor(this, col);
    }

    protected override string RsqlGetCursorName()
    {
      System.Text.StringBuilder s = new System.Text.StringBuilder(256);

      RsqlErrorCode rc;
      lock (Rsql)
      {
        // The buffer's capacity of 256, cast to ushort, is passed as the size the native call may
        // fill.
        rc = NativeMethods.rsqlGetCursorName((IntPtr)Handle, s, (ushort)s.Capacity, IntPtr.Zero);
      }
      if (rc != RsqlErrorCode.errSUCCESS)
        throw new RdmException(rc, "rsqlGetCursorName");

      return s.ToString();
    }

    protected override void RsqlSetCursorName(string cursorName)
    {
      RsqlErrorCode rc;
      lock (Rsql)
      {
        rc = NativeMethods.rsqlSetCursorName((IntPtr)Handle, cursorName);
      }
      if (rc != RsqlErrorCode.errSUCCESS)
        throw new RdmException(rc, "rsqlSetCursorName");
    }

    protected override string RsqlGetErrorInfo()
    {
      System.Text.StringBuilder s = new System.Text.StringBuilder(1024);

      RsqlErrorCode rc;
      lock (Rsql)
      {
        // A 1024-character buffer receives the message, with its capacity cast to short. A failure
        // to read the error text itself raises RdmException.
        rc = NativeMethods.rsqlGetErrorInfo((IntPtr)Handle, s, (short)s.Capacity);
      }
      if (rc != RsqlErrorCode.errSUCCESS)
        throw new RdmException(rc, "rsqlGetErrorInfo");

      return s.ToString();
    }
    #endregion
  }
  #endregion
}
