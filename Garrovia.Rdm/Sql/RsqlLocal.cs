using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Garrovia.Rdm.Sql
{
    public sealed class RsqlLocal : Rsql, IDisposable
    {
        /// <summary>
        /// Before connecting, the constructor settles the TFS type. An unspecified type with a
        /// non-empty name becomes TfsTypeR if the name contains '@' and TfsTypeT otherwise, so
        /// "sales@host" gives R and "sales" gives T. An empty or null name leaves the type
        /// unspecified, which skips TFS initialization entirely. Create then opens the connection.
        /// </summary>
        public RsqlLocal(String databaseName, String openMode, RdmTfsType tfsType, String documentRoot)
        {
            if (tfsType == RdmTfsType.TfsTypeUnspecified && !String.IsNullOrEmpty(databaseName))
            {
                if (databaseName.Contains("@"))
                    tfsType = RdmTfsType.TfsTypeR;
                else
                    tfsType = RdmTfsType.TfsTypeT;
            }

            // Initialize the TFS stuff.
            if (tfsType != RdmTfsType.TfsTypeUnspecified)
            {
                RsqlErrorCode ret;
                lock (this)
                {
                    if (String.IsNullOrEmpty(documentRoot))
                    {
                        // An empty or null document root is passed as a null pointer rather than
                        // as a string, so the native side receives no root at all.
                        ret = NativeMethods.rsqlTFSInitEx(IntPtr.Zero, IntPtr.Zero, (int)tfsType);
                    }
                    else
                    {
                        ret = NativeMethods.rsqlTFSInitEx(documentRoot, IntPtr.Zero, (int)tfsType);
                    }
                }
                // The throw comes before the flag is set, so a failed init never leads _Dispose to
                // call rsqlTFSTerm.
                if (ret != RsqlErrorCode.errSUCCESS)
                    throw new RdmException(ret, "rsqlTFSInitEx");
                // This records that init succeeded, so _Dispose can pair it with exactly one
                // rsqlTFSTerm.
                _calledRsqlTfsInit = true;
            }

            // Create the connection.
            Create(databaseName, openMode);
        }

        /// <summary>
        /// The finalizer runs the same cleanup when Dispose was never called.
        /// </summary>
        ~RsqlLocal()
        {
            _Dispose();
        }

        public void Dispose()
        {
            _Dispose();
            // Cleanup has already run, so the finalizer is suppressed to keep it from repeating
            // the work later.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Repeated calls are harmless. The handle is reset before it is freed and the flag is
        /// cleared after termination, so a second call finds nothing left to do. The connection is
        /// freed before the TFS is terminated.
        /// </summary>
        private void _Dispose()
        {
            // Free the connection if this object isn't already disposed.
            if (Handle != InvalidHandle)
            {
                // Handle is copied and then set to InvalidHandle before the native free, so the
                // handle cannot be freed twice. Unlike RsqlFreeConn, this path ignores the
                // returned error code.
                IntPtr connPtr = new IntPtr((long)Handle);
                Handle = InvalidHandle;
                NativeMethods.rsqlFreeConn(connPtr);
            }

            // Free the TFS.
            if (_calledRsqlTfsInit)
            {
                lock (this)
                {
                    NativeMethods.rsqlTFSTerm();
                }
                _calledRsqlTfsInit = false;
            }
        }

        #region Rsql members

        protected override void RsqlAllocConn()
        {
            // The native call fills in this zero pointer with the new connection.
            IntPtr conn = new IntPtr(0);
            RsqlErrorCode err;

            lock (this)
            {
                err = NativeMethods.rsqlAllocConn(ref conn);
            }

            if (err != RsqlErrorCode.errSUCCESS)
                throw new RdmException(err, "rsqlAllocConn");
            // The pointer is stored in the base Handle by casting IntPtr to long and then to
            // ulong. Every other method reverses this with new IntPtr((long)Handle).
            Handle = (ulong)(long)conn;
        }

        /// <summary>
        /// Unlike _Dispose, this method leaves Handle unchanged and throws when the native free
        /// fails.
        /// </summary>
        protected override void RsqlFreeConn()
        {
            RsqlErrorCode err;
            lock (this)
            {
                err = NativeMethods.rsqlFreeConn(new IntPtr((long)Handle));
            }
            if (err != RsqlErrorCode.errSUCCESS)
                throw new RdmException(err, "rsqlFreeConn");
        }

        /// <summary>
        /// The error code is returned instead of thrown, so the caller decides how to treat a
        /// failed connect. An empty string is passed as the second argument.
        /// </summary>
        protected override RsqlErrorCode RsqlConnect()
        {
            RsqlErrorCode ret;
            lock (this)
            {
                ret = NativeMethods.rsqlConnect(new IntPtr((long)Handle), "");
            }
            return ret;
        }

        protected override void RsqlDisconnect()
        {
            RsqlErrorCode err;
            lock (this)
            {
                err = NativeMethods.rsqlDisconnect(new IntPtr((long)Handle));
            }
            if (err != RsqlErrorCode.errSUCCESS)
                throw new RdmException(err, "rsqlDisconnect");
        }

        public override RsqlStatement CreateStatement()
        {
            return new RsqlLocalStatement(this);
        }

        /// <summary>
        /// Like RsqlConnect, this returns the native code rather than throwing.
        /// </summary>
        protected override RsqlErrorCode RsqlOpenDB(String databaseName, String mode)
        {
            RsqlErrorCode ret;
            lock (this)
            {
                ret = NativeMethods.rsqlOpenDB(new IntPtr((long)Handle), databaseName, mode);
            }
            return ret;
        }

        /// <summary>
        /// The result of rsqlCloseDB is discarded, so this method never throws for a native
        /// failure.
        /// </summary>
        protected override void RsqlCloseDB(String databaseName)
        {
            lock (this)
            {
                NativeMethods.rsqlCloseDB(new IntPtr((long)Handle), databaseName);
            }
        }

        protected override bool RsqlGetAutoCommit()
        {
            short autocommit = 0;
            RsqlErrorCode err;
            lock (this)
            {
                err = NativeMethods.rsqlGetAutoCommit(new IntPtr((long)Handle), ref autocommit);
            }
            if (err != RsqlErrorCode.errSUCCESS)
                throw new RdmException(err, "rsqlGetAutoCommit");
            // Any nonzero short counts as true, not only 1.
            return autocommit == 0 ? false : true;
        }


        protected override void RsqlSetAutoCommit(bool autocommit)
        {
            RsqlErrorCode err;
            lock (this)
            {
                err = NativeMethods.rsqlSetAutoCommit(new IntPtr((long)Handle), (short)(autocommit ? 1 : 0));
            }
            if (err != RsqlErrorCode.errSUCCESS)
                throw new RdmException(err, "rsqlSetAutoCommit");
        }


        protected override RdmDateFormat RsqlGetDateFormat()
        {
            // This is only a placeholder for the native call to overwrite. On failure the method
            // throws, so the placeholder is never returned.
            RdmDateFormat dateFormat = RdmDateFormat.YYYYMMDD;
            RsqlErrorCode err;
            lock (this)
            {
                err = NativeMethods.rsqlGetDateFormat(new IntPtr((long)Handle), ref dateFormat);
            }
            if (err != RsqlErrorCode.errSUCCESS)
                throw new RdmException(err, "rsqlGetDateFormat");
            return dateFormat;
        }

        protected override void RsqlSetDateFormat(RdmDateFormat dateFormat)
        {
            RsqlErrorCode err;
            lock (this)
            {
                err = NativeMethods.rsqlSetDateFormat(new IntPtr((long)Handle), dateFormat);
            }
            if (err != RsqlErrorCode.errSUCCESS)
                throw new RdmException(err, "rsqlSetDateFormat");


        }

        protected override char RsqlGetDateSeparator()
        {
            byte separator = 0;
            RsqlErrorCode err;
            lock (this)
            {
                err = NativeMethods.rsqlGetDateSeparator(new IntPtr((long)Handle), ref separator);
            }
            if (err != RsqlErrorCode.errSUCCESS)
                throw new RdmException(err, "rsqlGetDateSeparator");
            // The native separator is a single byte, so only byte values 0–255 come through as
            // chars.
            return (char)separator;
        }

        protected override void RsqlSetDateSeparator(char separator)
        {
            RsqlErrorCode err;
            lock (this)
            {
                err = NativeMethods.rsqlSetDateSeparator(new IntPtr((long)Handle), (byte)separator);
            }
            if (err != RsqlErrorCode.errSUCCESS)
                throw new RdmException(err, "rsqlSetDateSeparator");
        }

        protected override void RsqlSetTimeout(int timeout)
        {
            RsqlErrorCode err;
            lock (this)
            {
                err = NativeMethods.rsqlSetTimeout(new IntPtr((long)Handle), timeout);
            }
            if (err != RsqlErrorCode.errSUCCESS)
                throw new RdmException(err, "rsqlSetTimeout");
        }

        protected override void RsqlSetReadOnlyTrmode(bool readonlyTrmode)
        {
            RsqlErrorCode err;
            lock (this)
            {
                err = NativeMethods.rsqlSetReadOnlyTrmode(new IntPtr((long)Handle), (short)(readonlyTrmode ? 1 : 0));
            }
            if (err != RsqlErrorCode.errSUCCESS)
                throw new RdmException(err, "rsqlSetReadOnlyTrmode");
        }

        protected override TransactionStatus RsqlTransStatus()
        {
            // This initial value is overwritten on success. A failure throws before it could be
            // returned.
            TransactionStatus status = TransactionStatus.transINACTIVE;
            RsqlErrorCode err;
            lock (this)
            {
                err = NativeMethods.rsqlTransStatus(new IntPtr((long)Handle), ref status);
            }
            if (err != RsqlErrorCode.errSUCCESS)
                throw new RdmException(err, "rsqlTransStatus");
            return status;
        }

        protected override void RsqlTransact(StmtType type, bool rdonly, String id)
        {
            RsqlErrorCode err;
            lock (this)
            {
                err = NativeMethods.rsqlTransact(new IntPtr((long)Handle), type, (short)(rdonly ? 1 : 0), id);
            }
            // errTRNOTACT is tolerated, so ending a transaction that is not active does not throw.
            if (err != RsqlErrorCode.errSUCCESS && err != RsqlErrorCode.errTRNOTACT)
                throw new RdmException(err, "rsqlTransact");
        }

        /// <summary>
        /// The lookup uses only the error code, with no handle and no lock. The array holds the
        /// returned text, the state and the message, in that order. A null pointer becomes a null
        /// string.
        /// </summary>
        protected override String[] RsqlGetErrorMsgEx(RsqlErrorCode err)
        {
            String[] str = new String[3];
            IntPtr state = IntPtr.Zero, message = IntPtr.Zero;
            str[0] = Marshal.PtrToStringAnsi(NativeMethods.rsqlGetErrorMsgEx(err, ref state, ref message));
            str[1] = Marshal.PtrToStringAnsi(state);
            str[2] = Marshal.PtrToStringAnsi(message);
            return str;
        }

        protected override String RsqlGetErrorInfo()
        {
            // The capacity of 1024 matches the length passed to the native call.
            StringBuilder buf = new StringBuilder(1024);
            RsqlErrorCode err;
            lock (this)
            {
                err = NativeMethods.rsqlGetErrorInfo(new IntPtr((long)Handle), buf, 1024);
            }
            // errTRUNCATE is accepted, so error information longer than the buffer comes back cut
            // short instead of throwing.
            if ((err != RsqlErrorCode.errSUCCESS) && (err != RsqlErrorCode.errTRUNCATE))
                throw new RdmException(err, "rsqlGetErrorInfo");
            return buf.ToString();
        }
        #endregion

        #region data members
        /// <summary>
        /// This is true only between a successful rsqlTFSInitEx in the constructor and the matching
        /// rsqlTFSTerm in _Dispose.
        /// </summary>
        bool _calledRsqlTfsInit = false;
        #endregion
    }
}
