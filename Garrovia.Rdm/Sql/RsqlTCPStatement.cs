/*
 * Runs SQL statement operations on a remote server over an RPC channel taken from the owning
 * RsqlTCP connection. Almost every method locks that channel, writes a function name string, the
 * statement handle and any arguments, flushes, then reads an error code and any reply fields
 * before releasing the lock. The handle is obtained by RsqlAllocStmtEx and sent back with every
 * later request. IOExceptions from the channel become RdmException with errCOMERROR, and error
 * codes a method does not accept become RdmException tagged with the call's name. Fetching rows
 * and describing columns hand this statement to RsqlTCPRow and RsqlTCPDescriptor instead of
 * talking to the server directly.
 */
using System;
using Garrovia.Rdm;
using Garrovia.Rdm.Util;

namespace Garrovia.Rdm.Sql
{
  /// <summary>
  /// Sealed transport-specific statement: the base class drives the calls, and each override here
  /// is one request/reply exchange on the channel.
  /// </summary>
  public sealed class RsqlTCPStatement : RsqlStatement
  {
    /// <summary>
    /// Channel shared with the connection this statement came from; locking it keeps a request and
    /// its reply together, so another thread locking the same object cannot interleave its own
    /// traffic.
    /// </summary>
    private RPC rpc;
    /// <summary>
    /// Wire type of each parameter, filled by RsqlPrepare from the server reply; null when the
    /// prepared statement has no parameters.
    /// </summary>
    private SqlType [] myParameterTypes;

    public RsqlTCPStatement (RsqlTCP sql)
      : base (sql)
    {
      // rpc is assigned before Create() runs, because every override in this class locks on rpc,
      // and lock on a null reference throws.
      rpc = sql.Rpc;
      Create ();
    }

    // override
    protected override void
    RsqlAllocStmtEx (bool deferBlobs)
    {
      try {
        // The whole exchange, including reading the new handle, stays inside the lock so no other
        // reply can be read in between.
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL AllocStmtEx");
          // The connection's handle is sent, not this statement's, since the statement has no
          // handle until the reply arrives.
          rpc.WriteUInt64 (Rsql.Handle);
          // The flag travels as a 16-bit value, 1 for true and 0 for false.
          rpc.WriteInt16 ((short)(deferBlobs ? 1 : 0));
          rpc.Flush ();
          RsqlErrorCode e = rpc.ReadErrorCode ();
          if (e != RsqlErrorCode.errSUCCESS) {
            // The exception leaves the lock block, which releases the lock; the handle field in
            // the reply is not read.
            throw new RdmException (e, "rsqlAllocStmtEx");
          }
          // Handle is set only after a success code, so on failure it keeps whatever value it had
          // before.
          Handle = rpc.ReadUInt64 ();
        } // lock
      }
      catch (System.IO.IOException e) {
        // Any read or write failure on the channel is reported as a communication error, with the
        // IOException passed along.
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlAllocStmtEx */

    // override
    protected override void
    RsqlCloseStmt ()
    {
      try {
        RsqlErrorCode e;
        // Only the error code comes back, so the check on it can wait until the lock is released.
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL CloseStmt");
          rpc.WriteUInt64 (Handle);
          rpc.Flush ();
          e = rpc.ReadErrorCode ();
        } // lock
        // Any code other than errSUCCESS, with no special cases, is turned into an exception
        // naming rsqlCloseStmt.
        if (e != RsqlErrorCode.errSUCCESS) {
          throw new RdmException (e, "rsqlCloseStmt");
        }
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlCloseStmt */

    // override
    protected override void
    RsqlFreeStmt ()
    {
      try {
        RsqlErrorCode e;
        // Same request shape as close: the function name and handle, with a bare error code in
        // reply.
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL FreeStmt");
          rpc.WriteUInt64 (Handle);
          rpc.Flush ();
          e = rpc.ReadErrorCode ();
        } // lock
        if (e != RsqlErrorCode.errSUCCESS) {
          throw new RdmException (e, "rsqlFreeStmt");
        }
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlFreeStmt */

    // override
    protected override void
    RsqlPrepare (string sqlCommand)
    {
      try {
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL PrepareJNI");
          rpc.WriteUInt64 (Handle);
          // The SQL text goes to the server as a single string after the handle.
          rpc.WriteString (sqlCommand);
          rpc.Flush ();
          RsqlErrorCode e = rpc.ReadErrorCode ();
          // On failure none of the reply fields below are read, so StatementType, ParameterCount,
          // ColumnCount and myParameterTypes keep their earlier values.
          if (e != RsqlErrorCode.errSUCCESS) {
            throw new RdmException (e, "rsqlPrepare");
          }
          // Reply order is fixed: statement type as a 32-bit value, then parameter count and
          // column count as 16-bit values, then one 16-bit type code per parameter.
          StatementType = (StmtType)rpc.ReadUInt32 ();
          ParameterCount = rpc.ReadUInt16 ();
          ColumnCount = rpc.ReadUInt16 ();
          // Zero parameters leave the array null rather than empty, so code reading
          // myParameterTypes must handle null.
          if (ParameterCount == 0) {
            myParameterTypes = null;
          } else {
            myParameterTypes = new SqlType [ParameterCount];
            // For example, with ParameterCount 3 the loop reads exactly three 16-bit codes;
            // reading fewer or more would leave the channel out of step with the server.
            for (int i = 0; i < ParameterCount; i++) {
              // Each raw code is mapped through Rsql.ConvertToSqlType before being stored at index
              // i, in parameter order.
              myParameterTypes [i] = Rsql.ConvertToSqlType (rpc.ReadInt16 ());
            }
          }
        } // lock
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlPrepare */

    // override
    protected override void
    RsqlExecDirect (string sqlCommand)
    {
      try {
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL ExecDirectEx");
          rpc.WriteUInt64 (Handle);
          // Unlike RsqlPrepare, the statement is executed at once, with no separate RsqlExecute
          // call needed.
          rpc.WriteString (sqlCommand);
          // A fixed 16-bit zero follows the SQL text as part of this request.
          rpc.WriteUInt16 (0);
          rpc.Flush ();
          RsqlErrorCode e = rpc.ReadErrorCode ();
          // errTRUNCATE counts as success here: the same three fields follow it, and it is not
          // passed back to the caller.
          if (e == RsqlErrorCode.errTRUNCATE || e == RsqlErrorCode.errSUCCESS) {
            StatementType = (StmtType)rpc.ReadUInt32 ();
            ParameterCount = rpc.ReadUInt16 ();
            // No per-parameter type codes are read after the counts, so myParameterTypes is left
            // as it was.
            ColumnCount = rpc.ReadUInt16 ();
          } else {
            throw new RdmException (e, "rsqlExecDirect");
          }
        } // lock
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlExecDirect */

    // override
    protected override RsqlErrorCode
    RsqlExecute ()
    {
      try
      {
        RsqlErrorCode e;
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL Execute");
          rpc.WriteUInt64 (Handle);
          // As in RsqlExecDirect, a fixed 16-bit zero follows the handle.
          rpc.WriteUInt16 (0);
          rpc.Flush ();
          e = rpc.ReadErrorCode ();
        } // lock
        // These three codes are returned rather than thrown so the caller can tell them apart;
        // errNEEDDATA is the code that RsqlParamData also handles.
        if (e == RsqlErrorCode.errTRUNCATE || e == RsqlErrorCode.errSUCCESS || e == RsqlErrorCode.errNEEDDATA) {
          return e;
        } else {
          throw new RdmException (e, "rsqlExecute");
        }
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlExecute */

    // override
    protected override RsqlErrorCode
    RsqlMoreResults ()
    {
      try
      {
        RsqlErrorCode e;
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL MoreResults");
          rpc.WriteUInt64 (Handle);
          rpc.Flush ();
          e = rpc.ReadErrorCode ();
        } // lock
        // errNOMOREDATA is a normal result here, returned so the caller can stop asking for
        // further result sets.
        if (e == RsqlErrorCode.errSUCCESS || e == RsqlErrorCode.errNOMOREDATA) {
          return e;
        } else {
          throw new RdmException (e, "rsqlMoreResults");
        }
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlMoreResults */

    // override
    protected override void
    RsqlAssignNullParam (ushort parameterNumber, RsqlParameter parameter)
    {
      try
      {
        RsqlErrorCode e;
        lock (rpc)
        {
          // Every Assign request shares one layout: handle, parameter name, 16-bit parameter
          // number, then the value if the type has one; for a null value nothing follows the
          // number.
          rpc.WriteFcnId ("RSQL AssignNullParam");
          rpc.WriteUInt64 (Handle);
          // Both the name and the number are sent, so the server gets whichever form the parameter
          // was bound by.
          rpc.WriteString (parameter.ParameterName);
          rpc.WriteUInt16 (parameterNumber);
          rpc.Flush ();
          e = rpc.ReadErrorCode ();
        } // lock
        if (e != RsqlErrorCode.errSUCCESS) {
          throw new RdmException (e, "rsqlAssignNullParam");
        }
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlAssignNullParam */

    // override
    protected override void
    RsqlAssignStringParam (ushort parameterNumber, RsqlParameter parameter)
    {
      try
      {
        RsqlErrorCode e;
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL AssignStringParam");
          rpc.WriteUInt64 (Handle);
          rpc.WriteString (parameter.ParameterName);
          rpc.WriteUInt16 (parameterNumber);
          // The value is converted with AsString and sent as a string after the parameter number.
          rpc.WriteString (parameter.AsString ());
          rpc.Flush ();
          e = rpc.ReadErrorCode ();
        } // lock
        if (e != RsqlErrorCode.errSUCCESS) {
          throw new RdmException (e, "rsqlAssignStringParam");
        }
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlAssignStringParam */

    // override
    protected override void
    RsqlAssignWStringParam (ushort parameterNumber, RsqlParameter parameter)
    {
      try
      {
        RsqlErrorCode e;
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL AssignWStringParam");
          rpc.WriteUInt64 (Handle);
          rpc.WriteString (parameter.ParameterName);
          rpc.WriteUInt16 (parameterNumber);
          // Same bytes on the wire as the narrow string call; only the function name differs, so
          // the server decides how to treat the text.
          rpc.WriteString (parameter.AsString ());
          rpc.Flush ();
          e = rpc.ReadErrorCode ();
        } // lock
        if (e != RsqlErrorCode.errSUCCESS) {
          throw new RdmException (e, "rsqlAssignWStringParam");
        }
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlAssignWStringParam */

    // override
    protected override void
    RsqlAssignBinaryParam (ushort parameterNumber, RsqlParameter parameter)
    {
      try
      {
        RsqlErrorCode e;
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL AssignBinaryParam");
          rpc.WriteUInt64 (Handle);
          rpc.WriteString (parameter.ParameterName);
          rpc.WriteUInt16 (parameterNumber);
          // The value goes as a byte array from AsBytes, framed by WriteBytes.
          rpc.WriteBytes (parameter.AsBytes ());
          rpc.Flush ();
          e = rpc.ReadErrorCode ();
        } // lock
        if (e != RsqlErrorCode.errSUCCESS) {
          throw new RdmException (e, "rsqlAssignBinaryParam");
        }
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlAssignBinaryParam */

    // override
    protected override void
    RsqlAssignInt8Param (ushort parameterNumber, RsqlParameter parameter)
    {
      try
      {
        RsqlErrorCode e;
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL AssignInt8Param");
          rpc.WriteUInt64 (Handle);
          rpc.WriteString (parameter.ParameterName);
          rpc.WriteUInt16 (parameterNumber);
          // One signed byte from AsSByte.
          rpc.WriteInt8 (parameter.AsSByte ());
          rpc.Flush ();
          e = rpc.ReadErrorCode ();
        } // lock
        if (e != RsqlErrorCode.errSUCCESS) {
          throw new RdmException (e, "rsqlAssignInt8Param");
        }
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlAssignInt8Param */

    // override
    protected override void
    RsqlAssignInt16Param (ushort parameterNumber, RsqlParameter parameter)
    {
      try
      {
        RsqlErrorCode e;
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL AssignInt16Param");
          rpc.WriteUInt64 (Handle);
          rpc.WriteString (parameter.ParameterName);
          rpc.WriteUInt16 (parameterNumber);
          // A 16-bit value from AsInt16.
          rpc.WriteInt16 (parameter.AsInt16 ());
          rpc.Flush ();
          e = rpc.ReadErrorCode ();
        } // lock
        if (e != RsqlErrorCode.errSUCCESS) {
          throw new RdmException (e, "rsqlAssignInt16Param");
        }
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlAssignInt16Param */

    // override
    protected override void
    RsqlAssignInt32Param (ushort parameterNumber, RsqlParameter parameter)
    {
      try
      {
        RsqlErrorCode e;
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL AssignInt32Param");
          rpc.WriteUInt64 (Handle);
          rpc.WriteString (parameter.ParameterName);
          rpc.WriteUInt16 (parameterNumber);
          // A 32-bit value from AsInt32.
          rpc.WriteInt32 (parameter.AsInt32 ());
          rpc.Flush ();
          e = rpc.ReadErrorCode ();
        } // lock
        if (e != RsqlErrorCode.errSUCCESS) {
          throw new RdmException (e, "rsqlAssignInt32Param");
        }
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlAssignInt32Param */

    // override
    protected override void
    RsqlAssignInt64Param (ushort parameterNumber, RsqlParameter parameter)
    {
      try
      {
        RsqlErrorCode e;
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL AssignInt64Param");
          rpc.WriteUInt64 (Handle);
          rpc.WriteString (parameter.ParameterName);
          rpc.WriteUInt16 (parameterNumber);
          // A 64-bit value from AsInt64.
          rpc.WriteInt64 (parameter.AsInt64 ());
          rpc.Flush ();
          e = rpc.ReadErrorCode ();
        } // lock
        if (e != RsqlErrorCode.errSUCCESS) {
          throw new RdmException (e, "rsqlAssignInt64Param");
        }
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlAssignInt64Param */

    // override
    protected override void
    RsqlAssignFloatParam (ushort parameterNumber, RsqlParameter parameter)
    {
      try
      {
        RsqlErrorCode e;
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL AssignFloatParam");
          rpc.WriteUInt64 (Handle);
          rpc.WriteString (parameter.ParameterName);
          rpc.WriteUInt16 (parameterNumber);
          // A single-precision value from AsSingle.
          rpc.WriteSingle (parameter.AsSingle ());
          rpc.Flush ();
          e = rpc.ReadErrorCode ();
        } // lock
        if (e != RsqlErrorCode.errSUCCESS) {
          throw new RdmException (e, "rsqlAssignFloatParam");
        }
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlAssignFloatParam */

    // override
    protected override void
    RsqlAssignDoubleParam (ushort parameterNumber, RsqlParameter parameter)
    {
      try
      {
        RsqlErrorCode e;
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL AssignDoubleParam");
          rpc.WriteUInt64 (Handle);
          rpc.WriteString (parameter.ParameterName);
          rpc.WriteUInt16 (parameterNumber);
          // A double-precision value from AsDouble.
          rpc.WriteDouble (parameter.AsDouble ());
          rpc.Flush ();
          e = rpc.ReadErrorCode ();
        } // lock
        if (e != RsqlErrorCode.errSUCCESS) {
          throw new RdmException (e, "rsqlAssignDoubleParam");
        }
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlAssignDoubleParam */

    // override
    protected override void
    RsqlAssignDateParam (ushort parameterNumber, RsqlParameter parameter)
    {
      try
      {
        RsqlErrorCode e;
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL AssignDateParam");
          rpc.WriteUInt64 (Handle);
          rpc.WriteString (parameter.ParameterName);
          rpc.WriteUInt16 (parameterNumber);
          // The date travels as the 32-bit integer that AsDate returns.
          rpc.WriteInt32 (parameter.AsDate ());
          rpc.Flush ();
          e = rpc.ReadErrorCode ();
        } // lock
        if (e != RsqlErrorCode.errSUCCESS) {
          throw new RdmException (e, "rsqlAssignDateParam");
        }
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlAssignDateParam */

    // override
    protected override void
    RsqlAssignTimeParam (ushort parameterNumber, RsqlParameter parameter)
    {
      try
      {
        RsqlErrorCode e;
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL AssignTimeParam");
          rpc.WriteUInt64 (Handle);
          rpc.WriteString (parameter.ParameterName);
          rpc.WriteUInt16 (parameterNumber);
          // The time travels as the 32-bit integer that AsTime returns.
          rpc.WriteInt32 (parameter.AsTime ());
          rpc.Flush ();
          e = rpc.ReadErrorCode ();
        } // lock
        if (e != RsqlErrorCode.errSUCCESS) {
          throw new RdmException (e, "rsqlAssignTimeParam");
        }
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlAssignTimeParam */

    // override
    protected override void
    RsqlAssignTimestampParam (ushort parameterNumber, RsqlParameter parameter)
    {
      try
      {
        // The value is read before taking the lock, so a failed conversion never leaves a
        // half-written request on the channel.
        TimestampVal ts = parameter.AsTimestamp ();
        RsqlErrorCode e;
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL AssignTimestampParam");
          rpc.WriteUInt64 (Handle);
          rpc.WriteString (parameter.ParameterName);
          rpc.WriteUInt16 (parameterNumber);
          // Date is written before time; the server reads the two 32-bit fields in that order.
          rpc.WriteInt32 (ts.Date);
          rpc.WriteInt32 (ts.Time);
          rpc.Flush ();
          e = rpc.ReadErrorCode ();
        } // lock
        if (e != RsqlErrorCode.errSUCCESS) {
          throw new RdmException (e, "rsqlAssignTimestampParam");
        }
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlAssignTimestampParam */

    // override
    protected override void
    RsqlAssignGuidParam (ushort parameterNumber, RsqlParameter parameter)
    {
      try
      {
        // The Guid is read and passed through RsqlConvertGuid outside the lock, for the same
        // reason as the timestamp.
        Guid guidVal = RsqlConvertGuid (parameter.AsGuid ());
        RsqlErrorCode e;
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL AssignGuidParam");
          rpc.WriteUInt64 (Handle);
          rpc.WriteString (parameter.ParameterName);
          rpc.WriteUInt16 (parameterNumber);
          // The converted Guid, not the raw one from AsGuid, is what the server receives.
          rpc.WriteGuid (guidVal);
          rpc.Flush ();
          e = rpc.ReadErrorCode ();
        } // lock
        if (e != RsqlErrorCode.errSUCCESS) {
          throw new RdmException (e, "rsqlAssignGuidParam");
        }
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlAssignGuidParam */

    // override
    protected override void
    RsqlAssignDecimalParam (ushort parameterNumber, RsqlParameter parameter)
    {
      try
      {
        // The value is read before locking, so a bad value throws without touching the channel.
        decimal decimalVal = parameter.AsDecimal ();
        RsqlErrorCode e;
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL AssignDecimalParam");
          rpc.WriteUInt64 (Handle);
          rpc.WriteString (parameter.ParameterName);
          rpc.WriteUInt16 (parameterNumber);
          // WriteDecimal serializes the whole decimal as one field after the parameter number.
          rpc.WriteDecimal (decimalVal);
          rpc.Flush ();
          e = rpc.ReadErrorCode ();
        } // lock
        if (e != RsqlErrorCode.errSUCCESS) {
          throw new RdmException (e, "rsqlAssignDecimalParam");
        }
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlAssignDecimalParam */

    // override
    protected override void
    RsqlAssignBlobParam (ushort parameterNumber, RsqlParameter parameter)
    {
      try {
        RsqlErrorCode e;
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL AssignBlobParam");
          rpc.WriteUInt64 (Handle);
          rpc.WriteString (parameter.ParameterName);
          // No value follows the parameter number; RsqlPutData is the call in this class that
          // carries data bytes with a type.
          rpc.WriteUInt16 (parameterNumber);
          rpc.Flush ();
          e = rpc.ReadErrorCode ();
        } // lock
        if (e != RsqlErrorCode.errSUCCESS) {
          throw new RdmException (e, "rsqlAssignBlobParam");
        }
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlAssignBlobParam */

    // override
    protected override void
    RsqlAssignClobParam (ushort parameterNumber, RsqlParameter parameter)
    {
      try {
        RsqlErrorCode e;
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL AssignClobParam");
          rpc.WriteUInt64 (Handle);
          rpc.WriteString (parameter.ParameterName);
          // As with blobs, only the name and number are sent, with no data in this request.
          rpc.WriteUInt16 (parameterNumber);
          rpc.Flush ();
          e = rpc.ReadErrorCode ();
        } // lock
        if (e != RsqlErrorCode.errSUCCESS) {
          throw new RdmException (e, "rsqlAssignClobParam");
        }
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlAssignClobParam */

    // override
    protected override RsqlErrorCode
    RsqlParamData ()
    {
      try
      {
        RsqlErrorCode e;
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL ParamData");
          rpc.WriteUInt64 (Handle);
          rpc.Flush ();
          // The parameter number is part of the reply only when errNEEDDATA comes back, so it must
          // be read here, before the lock is released.
          e = rpc.ReadErrorCode ();
          if (e == RsqlErrorCode.errNEEDDATA) {
            // The server names which parameter it wants next; a caller can then send that data
            // with RsqlPutData and call this method again until errSUCCESS.
            NextParameter = rpc.ReadUInt16 ();
          } else if (e != RsqlErrorCode.errSUCCESS) {
            throw new RdmException (e, "rsqlParamData");
          }
        } // lock
        // Only errSUCCESS or errNEEDDATA reach here; every other code has already been thrown.
        return e;
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlParamData */

    // override
    protected override void
    RsqlPutData (SqlType type, byte [] data)
    {
      try {
        RsqlErrorCode e;
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL PutData");
          rpc.WriteUInt64 (Handle);
          // The SqlType is sent as its 16-bit numeric value, followed by the data bytes.
          rpc.WriteUInt16 ((ushort)type);
          rpc.WriteBytes (data);
          rpc.Flush ();
          e = rpc.ReadErrorCode ();
        } // lock
        if (e != RsqlErrorCode.errSUCCESS) {
          throw new RdmException (e, "rsqlPutData");
        }
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlPutData */

    // override
    protected override void
    RsqlGetRowCount ()
    {
      try {
        RsqlErrorCode e;
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL GetRowCount");
          rpc.WriteUInt64 (Handle);
          rpc.Flush ();
          e = rpc.ReadErrorCode ();
          if (e != RsqlErrorCode.errSUCCESS) {
            // On failure the count is not read, so RowCount keeps its previous value.
            throw new RdmException (e, "rsqlGetRowCount");
          }
          // The row count arrives as an unsigned 64-bit value after the success code.
          RowCount = rpc.ReadUInt64 ();
        } // lock
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlGetRowCount */

    // properties

    public RPC
    Rpc
    {
      // Exposes the channel so that code given this statement can lock and use the same object
      // this class uses.
      get { return rpc; }
    }

    // overrides

    protected override RsqlRow
    RsqlFetch ()
    {
      // No request is sent here; a new RsqlTCPRow is built from this statement and MaxFieldSize on
      // every call.
      return new RsqlTCPRow (this, MaxFieldSize);
    }

    protected override RsqlDescriptor
    RsqlDescribeCol (int col)
    {
      // Likewise builds a descriptor for the given column without any request from this method.
      return new RsqlTCPDescriptor (this, col);
    }

    protected override String
    RsqlGetCursorName ()
    {
      try {
        String cursorName;
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL GetCursorName");
          rpc.WriteUInt64 (Handle);
          rpc.Flush ();
          RsqlErrorCode e = rpc.ReadErrorCode ();
          if (e != RsqlErrorCode.errSUCCESS) {
            throw new RdmException (e, "rsqlGetCursorName");
          }
          // The name is read while the lock is still held and returned only after release, since
          // it is part of this same reply.
          cursorName = rpc.ReadString ();
        } // lock
        return cursorName;
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlGetCursorName */

    protected override void
    RsqlSetCursorName (String cursorName)
    {
      try {
        RsqlErrorCode e;
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL SetCursorName");
          rpc.WriteUInt64 (Handle);
          // The new name is sent as a string after the handle, and only a status code comes back.
          rpc.WriteString (cursorName);
          rpc.Flush ();
          e = rpc.ReadErrorCode ();
        } // lock
        if (e != RsqlErrorCode.errSUCCESS) {
          throw new RdmException (e, "rsqlSetCursorName");
        }
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    } /* RsqlSetCursorName */

    protected override string
    RsqlGetErrorInfo ()
    {
      try  {
        lock (rpc)
        {
          rpc.WriteFcnId ("RSQL GetErrorInfo");
          rpc.WriteUInt64 (Handle);
          // A fixed 16-bit value of 1024 follows the handle in this request.
          rpc.WriteUInt16 (1024);
          rpc.Flush ();
          RsqlErrorCode e = rpc.ReadErrorCode ();
          // errTRUNCATE is accepted along with success, and a string still follows it in the
          // reply.
          if (e != RsqlErrorCode.errSUCCESS && e != RsqlErrorCode.errTRUNCATE) {
            throw new RdmException (e, "rsqlGetErrorInfo");
          }
          // Returning from inside the lock block still releases the lock once the string has been
          // read.
          return rpc.ReadString ();
        } // lock
      }
      catch (System.IO.IOException e) {
        throw new RdmException (RsqlErrorCode.errCOMERROR, e);
      }
    }
  }
}
