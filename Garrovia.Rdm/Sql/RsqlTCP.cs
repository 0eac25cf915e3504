/*
 * Implements the protected connection hooks of Rsql by sending requests over the RPC channel held
 * in rpc. Each hook follows one pattern: lock rpc, write a function name, then usually the 64-bit
 * Handle and any arguments, flush, and read an error code and then any result. The lock is held
 * from the first write to the last read, so one thread cannot read the reply meant for another
 * thread sharing the channel. An IOException from the channel becomes an RdmException with
 * errCOMERROR, except in RsqlGetErrorMsgEx, which returns null instead. The constructor opens the
 * channel before Create runs, and Dispose closes it.
 */
using System;
using System.IO;
using System.Net.Sockets;

using Garrovia.Rdm.Util;

namespace Garrovia.Rdm.Sql
{
    /// <summary>
    /// A connection whose hooks all share one RPC channel, so calls from different threads take
    /// turns through the lock on rpc.
    /// </summary>
    public sealed class RsqlTCP : Rsql, IDisposable
    {
        // datasource
        private RPC rpc;

        /// <summary>
        /// Connection or socket failure while building the RPC channel is reported as an
        /// RdmException with errCOMERROR, and the SocketException is kept as the inner exception.
        /// </summary>
        public RsqlTCP(RdmHostInfo hostInfo, string databaseName, String openMode)
        {
            try
            {
                rpc = new RPC(hostInfo);
            }
            catch (SocketException e)
            {
                throw new RdmException(RsqlErrorCode.errCOMERROR, e);
            }
            // This runs only after the channel exists, because creating the connection calls back
            // into the overrides below, and they all use rpc. If it fails, nothing can dispose of
            // this object, so the channel is closed here.
            try
            {
                Create(databaseName, openMode);
            }
            catch
            {
                rpc.Close();
                // A bare rethrow keeps the original exception and its stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Leaves rpc null, so later calls to the overrides, which all lock on rpc, cannot succeed.
        /// </summary>
        public void Dispose()
        {
            rpc.Close();
            rpc = null;
        }

        /// <summary>
        /// The only request sent without a Handle, since its job is to obtain one; Handle is read
        /// from the reply only after errSUCCESS.
        /// </summary>
        override protected void RsqlAllocConn()
        {
            try
            {
                lock (rpc)
                {
                    rpc.WriteFcnId("RSQL AllocConn");
                    rpc.Flush();
                    RsqlErrorCode errCode = rpc.ReadErrorCode();
                    if (errCode != RsqlErrorCode.errSUCCESS)
                    {
                        throw new RdmException(errCode, "rsqlAllocConn");
                    }
                    Handle = rpc.ReadUInt64();
                }
            }
            catch (IOException e)
            {
                throw new RdmException(RsqlErrorCode.errCOMERROR, e);
            }
        }

        /// <summary>
        /// Releases the server-side connection named by Handle; any code other than errSUCCESS
        /// throws.
        /// </summary>
        override protected void RsqlFreeConn()
        {
            try
            {
                lock (rpc)
                {
                    rpc.WriteFcnId("RSQL FreeConn");
                    rpc.WriteUInt64(Handle);
                    rpc.Flush();
                    RsqlErrorCode errCode = rpc.ReadErrorCode();

                    if (errCode != RsqlErrorCode.errSUCCESS)
                    {
                        throw new RdmException(errCode, "rsqlFreeConn");
                    }
                }
            }
            catch (IOException e)
            {
                throw new RdmException(RsqlErrorCode.errCOMERROR, e);
            }
        }

        /// <summary>
        /// Returns the server's code instead of throwing, so the caller decides which codes count
        /// as failure.
        /// </summary>
        override protected RsqlErrorCode RsqlConnect()
        {
            try
            {
                RsqlErrorCode errCode;
                lock (rpc)
                {
                    rpc.WriteFcnId("RSQL Connect");
                    rpc.WriteUInt64(Handle);
                    rpc.Flush();
                    errCode = rpc.ReadErrorCode();
                }
                return errCode;
            }
            catch (IOException e)
            {
                throw new RdmException(RsqlErrorCode.errCOMERROR, e);
            }
        }

        /// <summary>
        /// The code is read inside the lock but checked after it, so the channel is released before
        /// any exception is thrown.
        /// </summary>
        override protected void RsqlDisconnect()
        {
            try
            {
                RsqlErrorCode errCode;

                lock (rpc)
                {
                    rpc.WriteFcnId("RSQL Disconnect");
                    rpc.WriteUInt64(Handle);
                    rpc.Flush();
                    errCode = rpc.ReadErrorCode();
                }
                if (errCode != RsqlErrorCode.errSUCCESS)
                {
                    throw new RdmException(errCode, "rsqlFreeConn");
                }
            }
            catch (IOException e)
            {
                throw new RdmException(RsqlErrorCode.errCOMERROR, e);
            }
        }

        /// <summary>
        /// Returns null after Dispose.
        /// </summary>
        public RPC Rpc
        {
            get { return rpc; }
        }

        /// <summary>
        /// Each statement gets this connection, and with it the same shared channel.
        /// </summary>
        public override RsqlStatement CreateStatement()
        {
            return new RsqlTCPStatement(this);
        }

        /// <summary>
        /// Sends the handle, the database name and the mode string in that order, and returns the
        /// code unchecked.
        /// </summary>
        override protected RsqlErrorCode RsqlOpenDB(string databaseName, string mode)
        {
            try
            {
                RsqlErrorCode errCode;
                lock (rpc)
                {
                    rpc.WriteFcnId("RSQL OpenDB");
                    rpc.WriteUInt64(Handle);
                    rpc.WriteString(databaseName);
                    rpc.WriteString(mode);
                    rpc.Flush();
                    errCode = rpc.ReadErrorCode();
                }
                return errCode;
            }
            catch (IOException e)
            {
                throw new RdmException(RsqlErrorCode.errCOMERROR, e);
            }
        }

        /// <summary>
        /// The error code is read and dropped, so only channel failures raise. The read is still
        /// needed, because it takes the reply off the stream and keeps the next request's reply in
        /// step.
        /// </summary>
        override protected void RsqlCloseDB(string databaseName)
        {
            try
            {
                lock (rpc)
                {
                    rpc.WriteFcnId("RSQL CloseDB");
                    rpc.WriteUInt64(Handle);
                    rpc.WriteString(databaseName);
                    rpc.Flush();
                    rpc.ReadErrorCode();
                }
            }
            catch (IOException e)
            {
                throw new RdmException(RsqlErrorCode.errCOMERROR, e);
            }
        }

        /// <summary>
        /// The flag arrives as an Int16, and any nonzero value means true.
        /// </summary>
        override protected bool RsqlGetAutoCommit()
        {
            try
            {
                lock (rpc)
                {
                    rpc.WriteFcnId("RSQL GetAutoCommit");
                    rpc.WriteUInt64(Handle);
                    rpc.Flush();
                    RsqlErrorCode errCode = rpc.ReadErrorCode();
                    if (errCode != RsqlErrorCode.errSUCCESS)
                    {
                        throw new RdmException(errCode, "rsqlSetAutoCommit");
                    }
                    // The value is read while the lock is still held, because it follows the error
                    // code in the same reply.
                    return (rpc.ReadInt16() == 0) ? false : true;
                }
            }
            catch (IOException e)
            {
                throw new RdmException(RsqlErrorCode.errCOMERROR, e);
            }
        }

        /// <summary>
        /// The flag is sent as an Int16 of 1 or 0, the same encoding RsqlGetAutoCommit reads back.
        /// </summary>
        override protected void RsqlSetAutoCommit(bool autocommit)
        {
            try
            {
                RsqlErrorCode errCode;
                lock (rpc)
                {
                    rpc.WriteFcnId("RSQL SetAutoCommit");
                    rpc.WriteUInt64(Handle);
                    rpc.WriteInt16(autocommit ? (short)1 : (short)0);
                    rpc.Flush();
                    errCode = rpc.ReadErrorCode();
                }
                if (errCode != RsqlErrorCode.errSUCCESS)
                {
                    throw new RdmException(errCode, "rsqlSetAutoCommit");
                }
            }
            catch (IOException e)
            {
                throw new RdmException(RsqlErrorCode.errCOMERROR, e);
            }
        }

        /// <summary>
        /// The Int16 reply is widened to int and checked against the enum before the cast. An
        /// undefined value throws an IOException, which the catch below reports as errCOMERROR, the
        /// same as a broken channel.
        /// </summary>
        override protected RdmDateFormat RsqlGetDateFormat()
        {
            try
            {
                RsqlErrorCode errCode;
                int retVal;
                lock (rpc)
                {
                    rpc.WriteFcnId("RSQL GetDateFormat");
                    rpc.WriteUInt64(Handle);
                    rpc.Flush();

                    errCode = rpc.ReadErrorCode();
                    if (errCode != RsqlErrorCode.errSUCCESS)
                    {
                        throw new RdmException(errCode, "rsqlGetDateFormat");
                    }
                    retVal = rpc.ReadInt16();
                }
                if (!Enum.IsDefined(typeof(RdmDateFormat), retVal))
                {
                    throw new IOException("Invalid enum type: Retrieved value " + retVal + " is out of range for enum RdmDateFormat");
                }

                return (RdmDateFormat)retVal;
            }
            catch (IOException e)
            {
                throw new RdmException(RsqlErrorCode.errCOMERROR, e);
            }
        }

        override protected void RsqlSetDateFormat(RdmDateFormat dateFormat)
        {
            try
            {
                RsqlErrorCode errCode;
                lock (rpc)
                {
                    rpc.WriteFcnId("RSQL SetDateFormat");
                    rpc.WriteUInt64(Handle);
                    // The enum is sent as its numeric value cast to Int16.
                    rpc.WriteInt16((short)dateFormat);
                    rpc.Flush();
                    errCode = rpc.ReadErrorCode();
                }
                if (errCode != RsqlErrorCode.errSUCCESS)
                {
                    throw new RdmException(errCode, "rsqlSetDateFormat");
                }
            }
            catch (IOException e)
            {
                throw new RdmException(RsqlErrorCode.errCOMERROR, e);
            }
        }

        override protected char RsqlGetDateSeparator()
        {
            try
            {
                lock (rpc)
                {
                    rpc.WriteFcnId("RSQL GetDateSeparator");
                    rpc.WriteUInt64(Handle);
                    rpc.Flush();
                    RsqlErrorCode errCode = rpc.ReadErrorCode();
                    if (errCode != RsqlErrorCode.errSUCCESS)
                    {
                        throw new RdmException(errCode, "rsqlGetDateSepartor");
                    }
                    return (char)rpc.ReadSByte();
                }
            }
            catch (IOException e)
            {
                throw new RdmException(RsqlErrorCode.errCOMERROR, e);
            }
        }

        override protected void RsqlSetDateSeparator(char datesep)
        {
            try
            {
                RsqlErrorCode errCode;
                lock (rpc)
                {
                    rpc.WriteFcnId("RSQL SetDateSeparator");
                    rpc.WriteUInt64(Handle);
                    // The cast keeps only the low byte of the char; see RsqlGetDateSeparator.
                    rpc.WriteInt8((sbyte)datesep);
                    rpc.Flush();
                    errCode = rpc.ReadErrorCode();
                }
                if (errCode != RsqlErrorCode.errSUCCESS)
                {
                    throw new RdmException(errCode, "rsqlSetDateSeparator");
                }
            }
            catch (IOException e)
            {
                throw new RdmException(RsqlErrorCode.errCOMERROR, e);
            }
        }

        /// <summary>
        /// The timeout is sent unchanged as an Int32 after the handle.
        /// </summary>
        override protected void RsqlSetTimeout(int timeout)
        {
            try
            {
                RsqlErrorCode errCode;
                lock (rpc)
                {
                    rpc.WriteFcnId("RSQL SetTimeout");
                    rpc.WriteUInt64(Handle); 
                	rpc.WriteInt32(timeout);
                    rpc.Flush();
                    errCode = rpc.ReadErrorCode();
                }
                if (errCode != RsqlErrorCode.errSUCCESS)
                {
                    throw new RdmException(errCode, "rsqlSetTimeout");
                }
            }
            catch (IOException e)
            {
                throw new RdmException(RsqlErrorCode.errCOMERROR, e);
            }
        }

        /// <summary>
        /// Same pattern as RsqlSetAutoCommit: the flag is sent as an Int16 of 1 or 0.
        /// </summary>
        override protected void RsqlSetReadOnlyTrmode(bool readonlyTrmode)
        {
            try
            {
                RsqlErrorCode errCode;
                lock (rpc)
                {
                    rpc.WriteFcnId("RSQL SetReadOnlyTrmode");
                    rpc.WriteUInt64(Handle);
                    rpc.WriteInt16(readonlyTrmode ? (short)1 : (short)0);
                    rpc.Flush();
                    errCode = rpc.ReadErrorCode();
                }
                if (errCode != RsqlErrorCode.errSUCCESS)
                {
                    throw new RdmException(errCode, "rsqlSetReadOnlyTrmode");
                }
            }
            catch (IOException e)
            {
                throw new RdmException(RsqlErrorCode.errCOMERROR, e);
            }
        }

        /// <summary>
        /// Validated the same way as RsqlGetDateFormat: a value outside TransactionStatus becomes
        /// an IOException and then errCOMERROR.
        /// </summary>
        override protected TransactionStatus RsqlTransStatus()
        {
            try
            {
                RsqlErrorCode errCode;
                int retVal;
                lock (rpc)
                {
                    rpc.WriteFcnId("RSQL TransStatus");
                    rpc.WriteUInt64(Handle);
                    rpc.Flush();

                    errCode = rpc.ReadErrorCode();
                    if (errCode != RsqlErrorCode.errSUCCESS)
                    {
                        throw new RdmException(errCode, "rsqlTransStatus");
                    }
                    retVal = rpc.ReadInt16();
                }
                if (!Enum.IsDefined(typeof(TransactionStatus), retVal))
                {
                    throw new IOException("Invalid enum type: Retrieved value " + retVal + " is out of range for enum TransactionStatus");
                }

                return (TransactionStatus)retVal;
            }
            catch (IOException e)
            {
                throw new RdmException(RsqlErrorCode.errCOMERROR, e);
            }
        }

        /// <summary>
        /// Sends the statement type as an Int16, the read-only flag as 1 or 0, and the id string,
        /// in that order.
        /// </summary>
        override protected void RsqlTransact(StmtType type, bool rdonly, string id)
        {
            try
            {
                RsqlErrorCode errCode;
                lock (rpc)
                {
                    rpc.WriteFcnId("RSQL Transact");
                    rpc.WriteUInt64(Handle);
                    rpc.WriteInt16((short)type);
                    rpc.WriteInt16(rdonly ? (short)1 : (short)0);
                    rpc.WriteString(id);
                    rpc.Flush();
                    errCode = rpc.ReadErrorCode();
                }
                // errTRNOTACT is accepted like errSUCCESS, so it returns quietly; any other code
                // throws.
                switch (errCode)
                {
                    case RsqlErrorCode.errSUCCESS:
                    case RsqlErrorCode.errTRNOTACT:
                        break;
                    default:
                        throw new RdmException(errCode, "rsqlTransact");
                }
            }
            catch (IOException e)
            {
                throw new RdmException(RsqlErrorCode.errCOMERROR, e);
            }
        }

        /// <summary>
        /// Unlike the other requests, this one sends only the error code and no Handle. The caller
        /// gets all three strings or null: a null string in the reply, or any IOException, ends the
        /// call with null and never throws for a channel failure.
        /// </summary>
        override protected string[] RsqlGetErrorMsgEx(RsqlErrorCode err)
        {
            string[] strings = new string[3];

            try
            {
                lock (rpc)
                {
                    rpc.WriteFcnId("RSQL GetErrorMsgEx");
                    rpc.WriteErrorCode(err);
                    rpc.Flush();
                    if ((strings[0] = rpc.ReadString()) == null)
                    {
                        return null;
                    }
                    if ((strings[1] = rpc.ReadString()) == null)
                    {
                        return null;
                    }
                    if ((strings[2] = rpc.ReadString()) == null)
                    {
                        return null;
                    }
                }
                return strings;
            }
            catch (IOException)
            {
                return null;
            }
        }
        /// <summary>
        /// Sends 1024 as a UInt16 after the handle. An errTRUNCATE reply is accepted like success,
        /// and the string that follows is still read and returned.
        /// </summary>
        override protected string RsqlGetErrorInfo()
        {
            try
            {
                RsqlErrorCode errCode;
                string errInfo;
                lock (rpc)
                {
                    rpc.WriteFcnId("RSQL GetErrorInfo");
                    rpc.WriteUInt64(Handle);
                    rpc.WriteUInt16(1024);
                    rpc.Flush();
                    errCode = rpc.ReadErrorCode();
                    if (errCode != RsqlErrorCode.errSUCCESS && errCode != RsqlErrorCode.errTRUNCATE)
                    {
                        throw new RdmException(errCode, "rsqlGetErrorInfo");
                    }
                    errInfo = rpc.ReadString();
                }
                return errInfo;
            }
            catch (IOException e)
            {
                throw new RdmException(RsqlErrorCode.errCOMERROR, e);
            }
        }
    }
}
