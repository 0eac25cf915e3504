/*
 * Base class for an SQL connection that holds one connection handle and cached session settings,
 * and forwards each operation to abstract primitives that subclasses implement. Create allocates
 * and connects, then opens a database through the Database property, and Free disconnects and
 * releases the handle. Each settings setter checks the handle, calls the matching primitive and
 * only then updates its cached field, so a primitive that throws leaves the old value. Getters
 * return the cached field without calling a primitive. The transaction methods all funnel into
 * RsqlTransact with a statement type and an id.
 */
using System;

namespace Garrovia.Rdm.Sql
{
    public abstract class Rsql
    {
        /// <summary>
        /// Turns a type code into SqlType and throws IOException when the number is not a defined
        /// member of the enum.
        /// </summary>
        public static SqlType ConvertToSqlType(short type)
        {
            if (!Enum.IsDefined(typeof(SqlType), (int) type))
                throw new System.IO.IOException("Invalid enum type: Retrieved value " + type +
                    " is out of range for enum SqlType");
            return (SqlType)type;
        }

            /// <summary>
            /// Cached copies of the session settings. Their getters read these without a handle
            /// check, so they remain readable after Free.
            /// </summary>
            RdmDateFormat myDateFormat = RdmDateFormat.YYYYMMDD;
        char myDateSeparator = '-';
        string myOpenMode = "s";
        int myLockTimeout = 10;
        /// <summary>
        /// Zero marks "no live connection", and CheckHandle refuses every handle-dependent call
        /// while myHandle equals it.
        /// </summary>
        public const ulong InvalidHandle = 0;
        ulong myHandle = InvalidHandle;
        bool myAutoCommit = false;
        string myDatabaseName;
        bool myReadOnlyTransactions = false;

        protected Rsql ()
		{
		}

        /// <summary>
        /// Resets the handle, allocates and connects. If connecting or opening the database fails,
        /// the connection is freed so that no handle leaks. The open mode is set before the database
        /// is opened because the Database setter reads OpenMode.
        /// </summary>
        protected void Create (String databaseName, String openMode)
        {
            // Reset before allocating, so a failed connect, once the connection is freed, leaves
            // the object marked as unconnected.
            myHandle = InvalidHandle;
            RsqlAllocConn ();
            RsqlErrorCode retCode = RsqlConnect ();
            if (retCode != RsqlErrorCode.errSUCCESS) {
                RsqlFreeConn ();
                myHandle = InvalidHandle;
                throw new RdmException(retCode, "rsqlConnect");
            }
            OpenMode = openMode;
            // With a null name the connection stays up with no database open, and Database reads
            // null.
            if (databaseName != null) {
                try {
                    Database = databaseName;
                } catch {
                    Free ();
                    throw;
                }
            }
        }

        protected abstract void RsqlAllocConn ();

        protected abstract void RsqlCloseDB (String databaseName);

        protected abstract RsqlErrorCode RsqlConnect ();

        protected abstract void RsqlDisconnect ();

        protected abstract void RsqlFreeConn ();

        protected abstract RdmDateFormat RsqlGetDateFormat ();

        protected abstract char RsqlGetDateSeparator ();

        protected abstract string RsqlGetErrorInfo ();

        protected abstract String[] RsqlGetErrorMsgEx (RsqlErrorCode err);

        protected abstract RsqlErrorCode RsqlOpenDB (String databaseName,
            String mode);

        protected abstract void RsqlSetAutoCommit (bool autoCommit);

        protected abstract bool RsqlGetAutoCommit ();

        protected abstract void RsqlSetDateFormat (RdmDateFormat dateFormat);

        protected abstract void RsqlSetDateSeparator (char dateSeparator);

        protected abstract void RsqlSetReadOnlyTrmode (bool readOnlyTrmode);

        protected abstract void RsqlSetTimeout (int timeout);

        protected abstract void RsqlTransact (StmtType type,
            bool readOnlyTransaction, string id);

        protected abstract TransactionStatus RsqlTransStatus ();

        public abstract RsqlStatement CreateStatement ();

        public ulong Handle {
            get { return myHandle; }
            protected set { myHandle = value; }
        }

        public String Database {
            get { return myDatabaseName; }
            set
            {
                // The name is cleared before the old database is closed and the new one opened, so
                // if opening fails, Database reads null and the error is thrown.
                String oldDatabaseName = myDatabaseName;
                myDatabaseName = null;
                // Only a non-empty previous name is closed, so the first open, and any open after
                // a failed one, skip RsqlCloseDB.
                if ((oldDatabaseName != null) && (oldDatabaseName.Length > 0))
                    RsqlCloseDB (oldDatabaseName);
                // Uses whatever OpenMode holds right now, which is why Create assigns the mode
                // first.
                RsqlErrorCode retCode = RsqlOpenDB (value, OpenMode);
                if (retCode != RsqlErrorCode.errSUCCESS)
                    throw new RdmException (retCode, "rsqlOpenDB");
                myDatabaseName = value;
            }
        }

        public String ErrorMsgInfo {
            get {
                CheckHandle ();
                return RsqlGetErrorInfo ();
            }
        }

        public RsqlError GetRsqlError (RsqlErrorCode err)
        {
            // Expects the primitive to return at least three strings, which are passed in order to
            // RsqlError.
            CheckHandle ();
            string[] msg = RsqlGetErrorMsgEx (err);
            return new RsqlError (msg[0], msg[1], msg[2]);
        }

        public bool AutoCommit {
            get {
                return myAutoCommit;
            }
            set {
                // Checks the handle first; the cached value changes only after the primitive
                // returns.
                CheckHandle ();
                RsqlSetAutoCommit (value);
                myAutoCommit = value;
            }
        }

        public RdmDateFormat DateFormat {
            get {
                return myDateFormat;
            }
            set {
                CheckHandle ();
                RsqlSetDateFormat (value);
                myDateFormat = value;
            }
        }

        public char DateSeparator {
            get {
                return myDateSeparator;
            }
            set {
                CheckHandle ();
                // The separator is validated here independently of the connection string builder.
                // A failure here raises RdmException with errINVDATESEP rather than
                // ArgumentException.
                switch (value) {
                    case '-':
                    case '/':
                        RsqlSetDateSeparator (value);
                        myDateSeparator = value;
                        break;
                    default:
                        throw new RdmException (RsqlErrorCode.errINVDATESEP);
                }
            }
        }

        public string OpenMode {
            get {
                return myOpenMode;
            }
            // Neither checks the handle nor validates the value. The mode is only stored and takes
            // effect the next time Database is assigned.
            set {
                myOpenMode = value;
            }
        }

        public int LockTimeout {
            set {
                CheckHandle ();
                RsqlSetTimeout (value);
                myLockTimeout = value;
            }
            get
            {
                return myLockTimeout;
            }
        }

        public bool ReadOnlyTransactions {
            get {
                return myReadOnlyTransactions;
            }
            set {
                CheckHandle ();
                RsqlSetReadOnlyTrmode (value);
                myReadOnlyTransactions = value;
            }
        }

        public TransactionStatus TransStatus {
            get {
                CheckHandle ();
                return RsqlTransStatus ();
            }
        }

        public void Begin (String id, bool readOnlyTransaction)
        {
            CheckHandle ();
            // Begin passes the caller's id, while Commit and Rollback pass an empty id.
            RsqlTransact (StmtType.sqlSTART, readOnlyTransaction, id);
        }

        public void Commit (bool readOnlyTransaction)
        {
            CheckHandle ();
            RsqlTransact (StmtType.sqlCOMMIT, readOnlyTransaction, "");
        }

        public void Rollback (bool readOnlyTransaction)
        {
            CheckHandle ();
            RsqlTransact (StmtType.sqlROLLBACK, readOnlyTransaction, "");
        }

        public void CreateSavePoint (String id)
        {
            CheckHandle ();
            RsqlTransact (StmtType.sqlSAVEPOINT, false, id);
        }

        public void RollbackToSavePoint (String id)
        {
            CheckHandle ();
            // Uses the same statement type as Rollback, but passes the savepoint id instead of an
            // empty string, with read-only set to false.
            RsqlTransact (StmtType.sqlROLLBACK, false, id);
        }

        public void ReleaseSavePoint (String id)
        {
            CheckHandle ();
            RsqlTransact (StmtType.sqlRELEASE, false, id);
        }

        /// <summary>
        /// Disconnect and free errors are swallowed, so the handle always ends up invalid and
        /// calling Free twice does nothing. The connection is freed even when disconnecting fails.
        /// </summary>
        public void Free ()
        {
            // Does nothing when no handle is held, so a repeated call has no effect.
            if (myHandle != InvalidHandle)
            {
                try 
                {
                    try
                    {
                        RsqlDisconnect ();
                    }
                    finally
                    {
                        RsqlFreeConn ();
                    }
                } 
                catch (RdmException)
                {
                    // Ignored
                }
                myHandle = InvalidHandle;
            }
        }

        void CheckHandle ()
        {
            // Raises RdmException with errINVHANDLE when no connection is held. The setters,
            // transaction methods and error queries call this before reaching a primitive.
            if (myHandle == InvalidHandle)
                throw new RdmException (RsqlErrorCode.errINVHANDLE);
        }
    }
}
