using System;
using System.Runtime.InteropServices;
using System.Text;
using Garrovia.Rdm.Util;

namespace Garrovia.Rdm.Sql
{
    /// <summary>
    /// P/Invoke interop calls into the RDM SQL shared library.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Every import in this class binds to this one library name, so renaming it retargets all
        /// of them. The "12" in the name matches RdmVersion.MajorVersion, so a major version change
        /// needs both updated together. The name has no path, so the Windows loader searches its
        /// usual locations, starting with the application directory. A missing or wrong-bitness
        /// library surfaces as DllNotFoundException or BadImageFormatException on the first call,
        /// not at load time. All imports declare StdCall, which must match how the native exports
        /// are built; a mismatch can corrupt the stack on 32-bit processes.
        /// </summary>
        private const string DllName = "rdmrsql-12.dll";

        // ============================================================
        //  INITIAL SETUP
        // ============================================================

        //CWrap - int rsqlTFSInitEx(char *docroot, RdmConnectionParameters *tparams, int tfs_type)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlTFSInitEx(
            IntPtr docroot, IntPtr tparams, int tfs_type);

        /// <summary>
        /// This overload marshals docroot as a nul-terminated ANSI copy made for the duration of
        /// the call, so the native side must not keep the pointer after returning. Characters
        /// missing from the current ANSI code page are replaced during conversion, so a path
        /// holding them may not match on disk. A null string is passed as a NULL pointer, and a
        /// literal null always binds here because null does not convert to IntPtr. The IntPtr
        /// overload above suits callers that manage the buffer themselves or pass IntPtr.Zero
        /// explicitly.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlTFSInitEx(
            [MarshalAs(UnmanagedType.LPStr)] string docroot, IntPtr tparams, int tfs_type);

        //CWrap - int rsqlTFSTerm()
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlTFSTerm();

        //CWrap - int rsqlAllocConn(void **hConn)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlAllocConn(ref IntPtr hConn);

        //CWrap - int rsqlFreeConn(void *hConn)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlFreeConn(IntPtr hConn);

        //CWrap - int rsqlConnect(void *hConn, char *tfsloc)
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlConnect(IntPtr hConn, string tfsloc);

        //CWrap - int rsqlDisconnect(void *hConn)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlDisconnect(IntPtr hConn);

        //CWrap - int rsqlOpenDB(void *hConn, char *databaseName, char *mode)
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlOpenDB(IntPtr hConn, string databaseName, string mode);

        //CWrap - int rsqlCloseDB(void *hConn, char *databaseName)
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlCloseDB(IntPtr hConn, string databaseName);

        // ============================================================
        //  CONNECTION ATTRIBUTES
        // ============================================================

        //CWrap - int rsqlGetAutoCommit(void *hConn, short *autocommit)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetAutoCommit(IntPtr hConn, ref short autocommit);

        //CWrap - int rsqlSetAutoCommit(void *hConn, short autocommit)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlSetAutoCommit(IntPtr hConn, short autocommit);

        //CWrap - int rsqlGetDateFormat(void *hConn, RdmDateFormat* dateFormat)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetDateFormat(IntPtr hConn, ref RdmDateFormat dateFormat);

        //CWrap - int rsqlSetDateFormat(void *hConn, RdmDateFormat dateFormat)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlSetDateFormat(IntPtr hConn, RdmDateFormat dateFormat);

        //CWrap - int rsqlGetDateSeparator(void *hConn, unsigned char *separator)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetDateSeparator(IntPtr hConn, ref byte separator);

        //CWrap - int rsqlSetDateSeparator(void *hConn, unsigned char separator)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlSetDateSeparator(IntPtr hConn, byte separator);

        //CWrap - int rsqlSetTimeout(void *hConn, int timeout)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlSetTimeout(IntPtr hConn, int timeout);

        //CWrap - int rsqlSetReadOnlyTrmode(void *hConn, short readonlyTrmode)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlSetReadOnlyTrmode(IntPtr hConn, short readonlyTrmode);

        //CWrap - int rsqlTransStatus(void *hConn, int *transStatus)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlTransStatus(IntPtr hConn, ref TransactionStatus transactionStatus);

        //CWrap - int rsqlTransact(void *hConn, int type, short rdonly, char *id)
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlTransact(IntPtr hConn, StmtType type, short rdonly, string id);

        // ============================================================
        //  ERRORS
        // ============================================================

        //CWrap - char *rsqlGetErrorMsgEx(int error, char **state, char **errorMessage)
        // The strings returned are nul-terminated and belong to the library, so they are passed
        // as pointers, copied by the caller and never freed.
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr rsqlGetErrorMsgEx(RsqlErrorCode error, ref IntPtr state, ref IntPtr errorMessage);

        //CWrap - int rsqlGetErrorInfo(void *handle, char *buffer, short len)
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetErrorInfo(IntPtr handle, StringBuilder buffer, short len);

        // ============================================================
        //  STATEMENT HANDLING AND EXECUTION
        // ============================================================

        //CWrap - int rsqlAllocStmtEx(void *hConn, short deferBlobs, void **hStmt)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlAllocStmtEx(IntPtr hConn, short deferBlobs, ref IntPtr hStmt);

        //CWrap - int rsqlCloseStmt(void *stmt)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlCloseStmt(IntPtr hStmt);

        //CWrap - int rsqlFreeStmt(void **hStmt)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlFreeStmt(ref IntPtr hStmt);

        //CWrap - int rsqlPrepareEx(void *hStmt, char *query, int *statementType, unsigned short *parameterCount, unsigned short *columnCount)
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlPrepareEx(IntPtr hStmt, string query,
            ref StmtType statementType, ref UInt16 parameterCount, ref UInt16 columnCount);

        //CWrap - int rsqlExecDirectEx(void *hStmt, char *query, int *statementType, unsigned short *parameterCount, unsigned short *columnCount)
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlExecDirectEx(IntPtr hStmt, string query,
            ref StmtType statementType, ref UInt16 parameterCount, ref UInt16 columnCount);

        //CWrap - int rsqlExecute(void *hStmt)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlExecute(IntPtr hStmt);

        //CWrap - int rsqlParamData(void *hstmt, unsigned short *parno, void *value)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlParamData(IntPtr hstmt, ref UInt16 parno, IntPtr value);

        //CWrap - int rsqlPutData(void *hstmt, void *value, unsigned int len)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlPutData(IntPtr hstmt, byte[] value, UInt32 len);

        //CWrap - int rsqlMoreResults(void *hstmt)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlMoreResults(IntPtr hstmt);

        // ============================================================
        //  ASSIGN HOST VARIABLE VALUES TO STATEMENT PARAMETERS
        // ============================================================

        //CWrap - int rsqlAssignNullParam(void *hstmt, char *name, unsigned short parno)
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlAssignNullParam(IntPtr hstmt, string name, ushort parno);

        //CWrap - int rsqlAssignStringParam(void *hstmt, char *name, unsigned short parno, char *data, int vallen)
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlAssignStringParam(IntPtr hstmt, string name, ushort parno,
            string data, int vallen);

        //CWrap - int rsqlAssignWStringParam(void *hstmt, char *name, unsigned short parno, wchar_t *data, int vallen)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlAssignWStringParam(IntPtr hstmt,
            [MarshalAs(UnmanagedType.LPStr)] string name, ushort parno,
            [MarshalAs(UnmanagedType.LPWStr)] string data, int vallen);

        //CWrap - int rsqlAssignBinaryParam(void *hstmt, char *name, unsigned short parno, unsigned char *data, int vallen)
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlAssignBinaryParam(IntPtr hstmt, string name, ushort parno,
            byte[] data, int vallen);

        //CWrap - int rsqlAssignInt8Param(void *hstmt, char *name, unsigned short parno, char data)
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlAssignInt8Param(IntPtr hstmt, string name, ushort parno, sbyte data);

        //CWrap - int rsqlAssignInt16Param(void *hstmt, char *name, unsigned short parno, short data)
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlAssignInt16Param(IntPtr hstmt, string name, ushort parno, short data);

        //CWrap - int rsqlAssignInt32Param(void *hstmt, char *name, unsigned short parno, int data)
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlAssignInt32Param(IntPtr hstmt, string name, ushort parno, int data);

        //CWrap - int rsqlAssignInt64Param(void *hstmt, char *name, unsigned short parno, long data)
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlAssignInt64Param(IntPtr hstmt, string name, ushort parno, long data);

        //CWrap - int rsqlAssignFloatParam(void *hstmt, char *name, unsigned short parno, float data)
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlAssignFloatParam(IntPtr hstmt, string name, ushort parno, float data);

        //CWrap - int rsqlAssignDoubleParam(void *hstmt, char *name, unsigned short parno, double data)
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlAssignDoubleParam(IntPtr hstmt, string name, ushort parno, double data);

        //CWrap - int rsqlAssignDateParam(void *hstmt, char *name, unsigned short parno, int data)
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlAssignDateParam(IntPtr hstmt, string name, ushort parno, int data);

        //CWrap - int rsqlAssignTimeParam(void *hstmt, char *name, unsigned short parno, int data)
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlAssignTimeParam(IntPtr hstmt, string name, ushort parno, int data);

        //CWrap - int rsqlAssignTimestampParam(void *hstmt, char *name, unsigned short parno, timestampval_t *data)
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlAssignTimestampParam(IntPtr hstmt, string name, ushort parno,
            TimestampVal data);

        //CWrap - int rsqlAssignGuidParam(void *hstmt, char *name, unsigned short parno, GUID data)
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlAssignGuidParam(IntPtr hstmt, string name, ushort parno, Guid data);

        //CWrap - int rsqlAssignDecimalParam(void *hstmt, char *name, unsigned short parno, unsigned char *data)
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlAssignDecimalParam(IntPtr hstmt, string name, ushort parno, byte[] data);

        //CWrap - int rsqlAssignClobParam(void *hstmt, char *name, unsigned short parno)
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlAssignClobParam(IntPtr hstmt, string name, ushort parno);

        //CWrap - int rsqlAssignBlobParam(void *hstmt, char *name, unsigned short parno)
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlAssignBlobParam(IntPtr hstmt, string name, ushort parno);

        // ============================================================
        //  PROCESS STATEMENT RESULTS
        // ============================================================

        //CWrap - int rsqlGetRowCount(void *hstmt, unsigned long *total)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetRowCount(IntPtr hstmt, ref ulong total);

        //CWrap - int rsqlGetCursorName(void *hStmt, char *cursorName, unsigned short strmax, short *len)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetCursorName(IntPtr hstmt, StringBuilder cursorName,
            UInt16 strmax, IntPtr len);

        //CWrap - int rsqlSetCursorName(void *hStmt, char *cursorName)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlSetCursorName(IntPtr hstmt, string cursorName);

        //CWrap - int rsqlGetColumnString(void *hstmt, unsigned short columnNumber, char *data, unsigned int *length)
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetColumnString(IntPtr hstmt, ushort columnNumber, StringBuilder data,
            ref uint length);

        //CWrap - int rsqlGetColumnString(void *hstmt, unsigned short columnNumber, char *data, unsigned int *length)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetColumnString(IntPtr hstmt, ushort columnNumber, IntPtr data,
            out uint length);

        //CWrap - int rsqlGetColumnWString(void *hstmt, unsigned short columnNumber, wchar_t *data, unsigned int *length)
        [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetColumnWString(IntPtr hstmt, ushort columnNumber,
            StringBuilder data, ref uint length);

        //CWrap - int rsqlGetColumnWString(void *hstmt, unsigned short columnNumber, wchar_t *data, unsigned int *length)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetColumnWString(IntPtr hstmt, ushort columnNumber, IntPtr data,
            out uint length);

        //CWrap - int rsqlGetColumnBinary(void *hstmt, unsigned short columnNumber, unsigned char *data, unsigned int *length)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetColumnBinary(IntPtr hstmt, ushort columnNumber, byte[] data,
            ref uint length);

        //CWrap - int rsqlGetColumnInt8(void *hstmt, unsigned short columnNumber, char *data)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetColumnInt8(IntPtr hstmt, ushort columnNumber, out sbyte data);

        //CWrap - int rsqlGetColumnInt16(void *hstmt, unsigned short columnNumber, short *data)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetColumnInt16(IntPtr hstmt, ushort columnNumber, out short data);

        //CWrap - int rsqlGetColumnInt32(void *hstmt, unsigned short columnNumber, int *data)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetColumnInt32(IntPtr hstmt, ushort columnNumber, out int data);

        //CWrap - int rsqlGetColumnInt64(void *hstmt, unsigned short columnNumber, long *data)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetColumnInt64(IntPtr hstmt, ushort columnNumber, out long data);

        //CWrap - int rsqlGetColumnFloat(void *hstmt, unsigned short columnNumber, float *data)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetColumnFloat(IntPtr hstmt, ushort columnNumber, out float data);

        //CWrap - int rsqlGetColumnDouble(void *hstmt, unsigned short columnNumber, double *data)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetColumnDouble(IntPtr hstmt, ushort columnNumber, out double data);

        //CWrap - int rsqlGetColumnDate(void *hstmt, unsigned short columnNumber, unsigned int *data)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetColumnDate(IntPtr hstmt, ushort columnNumber, out uint data);

        //CWrap - int rsqlGetColumnTime(void *hstmt, unsigned short columnNumber, unsigned int *data)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetColumnTime(IntPtr hstmt, ushort columnNumber, out uint data);

        //CWrap - int rsqlGetColumnTimestamp(void *hstmt, unsigned short columnNumber, timestampval_t *data)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetColumnTimestamp(IntPtr hstmt, ushort columnNumber,
            out TimestampVal data);

        //CWrap - int rsqlGetColumnGuid(void *hstmt, unsigned short columnNumber, GUID *data)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetColumnGuid(IntPtr hstmt, ushort columnNumber, byte[] data);

        //CWrap - int rsqlGetColumnDecimal(void *hstmt, unsigned short columnNumber, unsigned char *data)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetColumnDecimal(IntPtr hstmt, ushort columnNumber, byte[] data);

        //CWrap - int rsqlGetColumnBlob(void *hstmt, unsigned short columnNumber, unsigned int offset, unsigned char *data, unsigned long *length)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetColumnBlob(IntPtr hstmt, ushort columnNumber, uint offset,
            byte[] data, ref uint length);

        //CWrap - int rsqlGetColumnClob(void *hstmt, unsigned short columnNumber, unsigned int offset, char *data, unsigned long *length)
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetColumnClob(IntPtr hstmt, ushort columnNumber, uint offset,
            StringBuilder data, ref uint length);

        //CWrap - int rsqlGetColumnWClob(void *hstmt, unsigned short columnNumber, unsigned int offset, wchar_t *data, unsigned long *length)
        [DllImport(DllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetColumnWClob(IntPtr hstmt, ushort columnNumber, uint offset,
            StringBuilder data, ref uint length);

        //CWrap - int rsqlGetColumnType(void *hstmt, unsigned short columnNumber, int *type)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetColumnType(IntPtr hstmt, ushort columnNumber, out SqlType type);

        //CWrap - int rsqlFetch(void *hstmt, int *result, unsigned short *numParams)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlFetch(IntPtr hstmt, IntPtr result, out ushort numParams);

        //CWrap - int rsqlGetColDescr(void *hStmt, short colno, char *name, unsigned short len, short *actualLen, int *type, short *width, short *prec, short *scale, short *nullable)
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetColDescr(IntPtr hStmt, short colno, StringBuilder name,
            ushort len, IntPtr actualLen, out SqlType type, out short width, out short prec, out short scale, out short nullable);

        //CWrap - int rsqlGetColDescr(void *hStmt, short colno, char *name, unsigned short len, short *actualLen, int *type, short *width, short *prec, short *scale, short *nullable)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetColDescr(IntPtr hStmt, short colno, IntPtr name,
            ushort len, out ushort actualLen, IntPtr type, IntPtr width, IntPtr prec, IntPtr scale, IntPtr nullable);

        //CWrap - int rsqlGetTableName(void *hStmt, short colno, char *dbname, unsigned short lenDbname, short *actualLenDbname, char *tabname, unsigned short lenTabname, short *actualLenTabname)
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetTableName(IntPtr hStmt, short colno, StringBuilder dbname,
            ushort lenDbname, IntPtr actualLenDbname, StringBuilder tabname, ushort lenTabname,
            IntPtr actualLenTabname);

        //CWrap - int rsqlGetTableName(void *hStmt, short colno, char *dbname, unsigned short lenDbname, short *actualLenDbname, char *tabname, unsigned short lenTabname, short *actualLenTabname)
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern RsqlErrorCode rsqlGetTableName(IntPtr hStmt, short colno, IntPtr dbname,
            ushort lenDbname, out ushort actualLenDbname, IntPtr tabname, ushort lenTabname,
            out ushort actualLenTabname);
    }
}
