/*
 * Maps each RsqlErrorCode to one shared RsqlError object and hands those objects out through
 * GetError and two connection-error properties. The objects are built once in the static
 * constructor from a fixed list, each made of a name, a five-character state string and a message.
 * Lookups go through findError against a Hashtable keyed by the enum value. When the
 * single-argument GetError misses, it falls back to the errSQLERROR entry. The overloads that take
 * an Rsql connection or an RsqlStatement ask that object instead, and if it returns an error they
 * store it with addError, so later lookups of the same code hit the table through any overload.
 * Because the stored reference is what every lookup returns, all callers asking for one code share
 * one object.
 */
namespace Garrovia.Rdm.Sql
{
  /// <summary>
  /// Maintains the list of RSQL ADO.NET errors and provides access
  /// to those errors through the <c>GetError</c> methods.
  /// </summary>

  public static class RsqlErrors
  {
    /// <summary>
    /// Returns the error object registered for the specified RSQL error
    /// code, or null if the error code is not registered.
    /// </summary>
    /// <param name="err"> The RSQL error code for which the RSQL ADO.NET
    ///                     error is desired.
    /// </param>
    /// <returns>
    /// The registered RSQL ADO.NET error object, or null.
    /// </returns>

    static RsqlError findError(RsqlErrorCode err) {
      // The Hashtable indexer yields null for an absent key, and casting null to RsqlError stays
      // null, so a miss comes back as null rather than as an exception, and every caller tests for
      // that null. The key is the boxed enum value, so two lookups with the same code match by
      // value even though each call boxes its own copy. This read takes no lock; it can run while
      // addError, the only method that writes after the static constructor has finished, is
      // inserting under the lock.
      return (RsqlError)errorTable[err];
    }

    /// <summary>
    /// Hashtable.Add throws ArgumentException if the key is already present, and Hashtable allows
    /// only one writer at a time. Two callers that both missed a code may both add it, so adding
    /// runs under a lock and keeps the first entry.
    /// </summary>
    static void addError(RsqlErrorCode err, RsqlError error) {
      // The lock object is errorTable itself, which the static constructor assigns once and
      // nothing reassigns, so every call to addError contends on the same monitor.
      lock (errorTable) {
        // Because of this re-check inside the lock, the second of two callers that missed the same
        // code finds the first caller's entry and skips Add, so Add never sees a duplicate key.
        // That second caller still returns the object it fetched itself, so for that one call it
        // can hold a different instance from the one cached for everyone after it.
        if (!errorTable.ContainsKey(err))
          errorTable.Add(err, error);
      }
    }

    /// <summary>
    /// Keyed by RsqlErrorCode and valued by RsqlError; filled by the static constructor and
    /// afterwards extended only through addError, when a connection or statement supplies an error
    /// for a code the table lacks. Entries are never removed or replaced, so once a code is present
    /// every later lookup of it returns the same object for the rest of the process.
    /// </summary>
    static System.Collections.Hashtable errorTable;

    /// <summary>
    /// Holds the errNOTOPEN entry, captured at the end of the static constructor; it is the very
    /// instance GetError returns for that code, not a separate copy.
    /// </summary>
    static RsqlError notConnectedError;
    /// <summary>
    /// Holds the errCONNECT entry, captured the same way and likewise identical to what GetError
    /// returns for errCONNECT.
    /// </summary>
    static RsqlError cannotConnectError;

    /// <summary>
    /// The runtime runs this once, before any static member of the class is first used, so GetError
    /// and the two properties never observe a half-filled table. Every entry below goes through
    /// Hashtable.Add, which throws ArgumentException on a repeated key. An exception here surfaces
    /// as TypeInitializationException and makes every later use of the class throw as well, so each
    /// RsqlErrorCode may appear at most once in the list. The capacity argument only presizes the
    /// table; it places no limit on the number of entries.
    /// </summary>
    static RsqlErrors() {
      // initialize error hashtable.

      errorTable = new System.Collections.Hashtable(254, 1F);

      // initialize error table by registering all known errors

      errorTable.Add(RsqlErrorCode.errINVHANDLE,   new RsqlError("errINVHANDLE",   "02002", "invalid connection or statement handle"));
      // Each Add pairs a code with an RsqlError built from three strings: a name string that
      // repeats the enum member's name, a five-character state string, and a message. State
      // strings repeat freely across entries, with many syntax and schema errors sharing one,
      // because only the code key has to be unique.
      errorTable.Add(RsqlErrorCode.errNEEDDATA,     new RsqlError("errNEEDDATA",     "01000", "need data"));
      errorTable.Add(RsqlErrorCode.errIGNORE,       new RsqlError("errIGNORE",       "RX001", "ignore this error"));
      // All three GetError overloads fall back to this errSQLERROR entry for any code they cannot
      // resolve, so it has to stay registered; without it, those fallback lookups would return
      // null to callers that expect an object.
      errorTable.Add(RsqlErrorCode.errSQLERROR,     new RsqlError("errSQLERROR",     "RX002", "internal SQL error"));
      errorTable.Add(RsqlErrorCode.errNOMOREDATA,   new RsqlError("errNOMOREDATA",   "02000", "no more data"));
      // Even errSUCCESS has an entry, so a success code resolves to its own object with its own
      // message rather than falling through to the errSQLERROR fallback.
      errorTable.Add(RsqlErrorCode.errSUCCESS,      new RsqlError("errSUCCESS",      "00000", "no error was detected"));
      errorTable.Add(RsqlErrorCode.errTRUNCATE,     new RsqlError("errTRUNCATE",     "01004", "data truncation"));
      errorTable.Add(RsqlErrorCode.errPSPFAILURE,   new RsqlError("errPSPFAILURE",   "RX003", "psp subsystem initialization failure"));
      errorTable.Add(RsqlErrorCode.errSYNTAX,       new RsqlError("errSYNTAX",       "42000", "syntax error"));
      errorTable.Add(RsqlErrorCode.errNOCRDB,       new RsqlError("errNOCRDB",       "42000", "no CREATE DATABASE has been issued"));
      errorTable.Add(RsqlErrorCode.errGENDDLFILE,   new RsqlError("errGENDDLFILE",   "RX004", "unable to open RDM core-level DDL file"));
      errorTable.Add(RsqlErrorCode.errBADREFDCOL,   new RsqlError("errBADREFDCOL",   "42000", "column is not declared in referenced table"));
      errorTable.Add(RsqlErrorCode.errPKNOTFOUND,   new RsqlError("errPKNOTFOUND",   "42000", "matching primary key does not exist in referenced table"));
      errorTable.Add(RsqlErrorCode.errFKPKMISMATCH, new RsqlError("errFKPKMISMATCH", "42000", "foreign/primary key columns do not match"));
      errorTable.Add(RsqlErrorCode.errBADFORKEYCOL, new RsqlError("errBADFORKEYCOL", "42000", "foreign key column is not declared in table"));
      errorTable.Add(RsqlErrorCode.errDUPCOLNAME,   new RsqlError("errDUPCOLNAME",   "42S21", "column already declared in table"));
      errorTable.Add(RsqlErrorCode.errDUPTABNAME,   new RsqlError("errDUPTABNAME",   "42S21", "table with the same name already been created"));
      errorTable.Add(RsqlErrorCode.errDUPCURSOR,    new RsqlError("errDUPCURSOR",    "3C000", "duplicate cursor name"));
      errorTable.Add(RsqlErrorCode.errNODOMAIN,     new RsqlError("errNODOMAIN",     "42000", "specified domain name not found"));
      errorTable.Add(RsqlErrorCode.errTABNOTFOUND,  new RsqlError("errTABNOTFOUND",  "42S02", "table not found"));
      errorTable.Add(RsqlErrorCode.errDATETIMEOVF,  new RsqlError("errDATETIMEOVF",  "22008", "date/time value overflow"));
      errorTable.Add(RsqlErrorCode.errBADKEYCOL,    new RsqlError("errBADKEYCOL",    "42000", "key column not found"));
      errorTable.Add(RsqlErrorCode.errGENFILE,      new RsqlError("errGENFILE",      "RX005", "unable to open file"));
      errorTable.Add(RsqlErrorCode.errNOMEMORY,     new RsqlError("errNOMEMORY",     "HY013", "insufficent memory available for operation"));
      errorTable.Add(RsqlErrorCode.errBADFORMAT,    new RsqlError("errBADFORMAT",    "42000", "bad formatting specification"));
      errorTable.Add(RsqlErrorCode.errBADBINLITERAL,new RsqlError("errBADBINLITERAL","22005", "bad binary literal specification"));
      errorTable.Add(RsqlErrorCode.errBADLITERAL,   new RsqlError("errBADLITERAL",   "22005", "bad literal specification"));
      errorTable.Add(RsqlErrorCode.errTOOLONG,      new RsqlError("errTOOLONG",      "22001", "string literal too long"));
      errorTable.Add(RsqlErrorCode.errNODB,         new RsqlError("errNODB",         "42000", "database does not exist"));
      errorTable.Add(RsqlErrorCode.errCATNOTFOUND,  new RsqlError("errCATNOTFOUND",  "42000", "unable to open catalog file"));
      errorTable.Add(RsqlErrorCode.errINITDB,       new RsqlError("errINITDB",       "42000", "unable to initialize database"));
      errorTable.Add(RsqlErrorCode.errFILEIO,       new RsqlError("errFILEIO",       "RX006", "file I/O error"));
      // This errNOTOPEN entry is the one the constructor later reads into notConnectedError, so
      // removing it here would leave NotConnectedError returning null.
      errorTable.Add(RsqlErrorCode.errNOTOPEN,      new RsqlError("errNOTOPEN",      "08003", "connection is not open"));
      errorTable.Add(RsqlErrorCode.errINVARG,       new RsqlError("errINVARG",       "HY009", "invalid argument value"));
      errorTable.Add(RsqlErrorCode.errINVNULL,      new RsqlError("errINVNULL",      "HY009", "invalid use of null pointer"));
      errorTable.Add(RsqlErrorCode.errOPENHDBCS,    new RsqlError("errOPENHDBCS",    "HY010", "must free all connection handles first"));
      errorTable.Add(RsqlErrorCode.errBADDATALEN,   new RsqlError("errBADDATALEN",   "HY090", "invalid string or buffer length"));
      errorTable.Add(RsqlErrorCode.errTYPEATTR,     new RsqlError("errTYPEATTR",     "07006", "data type attribute violation"));
      errorTable.Add(RsqlErrorCode.errCOLNUMBER,    new RsqlError("errCOLNUMBER",    "07009", "invalid descriptor index (column number)"));
      errorTable.Add(RsqlErrorCode.errPARNUMBER,    new RsqlError("errPARNUMBER",    "07009", "invalid descriptor index (parameter number)"));
      errorTable.Add(RsqlErrorCode.errFCNSEQ,       new RsqlError("errFCNSEQ",       "HY010", "function sequence error"));
      errorTable.Add(RsqlErrorCode.errTRACTIVE,     new RsqlError("errTRACTIVE",     "25000", "transaction is active"));
      errorTable.Add(RsqlErrorCode.errTRNOTACT,     new RsqlError("errTRNOTACT",     "25000", "transaction not active"));
      errorTable.Add(RsqlErrorCode.errRDMERROR,     new RsqlError("errRDMERROR",     "RX007", "RDM runtime error"));
      errorTable.Add(RsqlErrorCode.errCONNECTED,    new RsqlError("errCONNECTED",    "08000", "must call before connect"));
      errorTable.Add(RsqlErrorCode.errDBTBO,        new RsqlError("errDBTBO",        "42000", "databases to be opened already specified"));
      errorTable.Add(RsqlErrorCode.errDBNOTOPEN,    new RsqlError("errDBNOTOPEN",    "42000", "database not open"));
      errorTable.Add(RsqlErrorCode.errINSERTVALS,   new RsqlError("errINSERTVALS",   "21S01", "insert value list does not match column list"));
      errorTable.Add(RsqlErrorCode.errSELECTCOLS,   new RsqlError("errSELECTCOLS",   "21S02", "SELECT result columns do not match column list"));
      errorTable.Add(RsqlErrorCode.errNOCOLUMN,     new RsqlError("errNOCOLUMN",     "42S22", "column not found"));
      errorTable.Add(RsqlErrorCode.errNUMPAR,       new RsqlError("errNUMPAR",       "07002", "insufficient number of parameters specified"));
      errorTable.Add(RsqlErrorCode.errNOTNULL,      new RsqlError("errNOTNULL",      "42000", "must specify value for column"));
      errorTable.Add(RsqlErrorCode.errTABNOTLISTED, new RsqlError("errTABNOTLISTED", "42000", "table name not in FROM clause"));
      errorTable.Add(RsqlErrorCode.errCOLNOTFOUND,  new RsqlError("errCOLNOTFOUND",  "42S22", "column name not found"));
      errorTable.Add(RsqlErrorCode.errFETCHTYPE,    new RsqlError("errFETCHTYPE",    "HY106", "fetch type out of range"));
      errorTable.Add(RsqlErrorCode.errROWVALUE,     new RsqlError("errROWVALUE",     "HY107", "row value out of range"));
      errorTable.Add(RsqlErrorCode.errCURPOS,       new RsqlError("errCURPOS",       "HY109", "invalid cursor position"));
      errorTable.Add(RsqlErrorCode.errCURSTATE,     new RsqlError("errCURSTATE",     "24000", "invalid cursor state"));
      errorTable.Add(RsqlErrorCode.errNOTSELECT,    new RsqlError("errNOTSELECT",    "24000", "current/cursor's statement is not SELECT"));
      errorTable.Add(RsqlErrorCode.errRANGE,        new RsqlError("errRANGE",        "22003", "numeric value out of range"));
      errorTable.Add(RsqlErrorCode.errDATALOST,     new RsqlError("errDATALOST",     "22003", "significant data lost due to truncation"));
      errorTable.Add(RsqlErrorCode.errREFINTEGRITY, new RsqlError("errREFINTEGRITY", "23000", "referential integrity error"));
      errorTable.Add(RsqlErrorCode.errCLOSEHDBC,    new RsqlError("errCLOSEHDBC",    "HY010", "connection not closed"));
      errorTable.Add(RsqlErrorCode.errDRVMEMORY,    new RsqlError("errDRVMEMORY",    "HY001", "driver memory allocation error"));
      errorTable.Add(RsqlErrorCode.errATTRVALUE,    new RsqlError("errATTRVALUE",    "HY024", "invalid attribute value"));
      errorTable.Add(RsqlErrorCode.errOPTIONRANGE,  new RsqlError("errOPTIONRANGE",  "HY092", "invalid attribute/option identifier"));
      errorTable.Add(RsqlErrorCode.errROWERROR,     new RsqlError("errROWERROR",     "01S01", "error in row"));
      errorTable.Add(RsqlErrorCode.errOPTCHANGED,   new RsqlError("errOPTCHANGED",   "01S02", "option value changed to default"));
      errorTable.Add(RsqlErrorCode.errTYPEMISMATCH, new RsqlError("errTYPEMISMATCH", "42000", "data type mismatch"));
      errorTable.Add(RsqlErrorCode.errESCAPECHAR,   new RsqlError("errESCAPECHAR",   "22019", "invalid escape character"));
      errorTable.Add(RsqlErrorCode.errINVSTATE,     new RsqlError("errINVSTATE",     "RX008", "invalid statement state"));
      errorTable.Add(RsqlErrorCode.errWHERECALCS,   new RsqlError("errWHERECALCS",   "42000", "aggregate functions not allowed in WHERE"));
      errorTable.Add(RsqlErrorCode.errDIVBY0,       new RsqlError("errDIVBY0",       "22012", "division by zero"));
      errorTable.Add(RsqlErrorCode.errESCAPE,       new RsqlError("errESCAPE",       "42000", "escape clause syntax error"));
      errorTable.Add(RsqlErrorCode.errDDLNOTEXEC,   new RsqlError("errDDLNOTEXEC",   "42000", "prior prepared DDL statement not executed"));
      errorTable.Add(RsqlErrorCode.errINVPARAM,     new RsqlError("errINVPARAM",     "42000", "invalid use of parameter marker"));
      errorTable.Add(RsqlErrorCode.errDUPPROC,      new RsqlError("errDUPPROC",      "42000", "duplicate stored procedure name"));
      errorTable.Add(RsqlErrorCode.errNOPROC,       new RsqlError("errNOPROC",       "RX009", "stored procedure file not found"));
      errorTable.Add(RsqlErrorCode.errNUMARGS,      new RsqlError("errNUMARGS",      "21000", "invalid number of arguments specified"));
      errorTable.Add(RsqlErrorCode.errJOINCOLS,     new RsqlError("errJOINCOLS",     "42000", "joined columns must match exactly"));
      errorTable.Add(RsqlErrorCode.errKEYCOLLIMIT,  new RsqlError("errKEYCOLLIMIT",  "42000", "too many columns declared in foreign/primary key"));
      errorTable.Add(RsqlErrorCode.errBADOUTERJOIN, new RsqlError("errBADOUTERJOIN", "42000", "no access path between outer joined tables"));
      errorTable.Add(RsqlErrorCode.errHDBCINUSE,    new RsqlError("errHDBCINUSE",    "08002", "connection already in use"));
      errorTable.Add(RsqlErrorCode.errREGISTERED,   new RsqlError("errREGISTERED",   "42000", "UDF/UDP/XTF already registered"));
      errorTable.Add(RsqlErrorCode.errVIRTABPOS,    new RsqlError("errVIRTABPOS",    "42000", "all standard tables must be declared before first virtual table"));
      errorTable.Add(RsqlErrorCode.errVIRTABCOLTYPE,new RsqlError("errVIRTABCOLTYPE","42000", "data type not allowed for virtual table columns"));
      errorTable.Add(RsqlErrorCode.errVIRTABERROR,  new RsqlError("errVIRTABERROR",  "RX010", "virtual table function error"));
      errorTable.Add(RsqlErrorCode.errNOTREGISTERED,new RsqlError("errNOTREGISTERED","42000", "reference to unregistered UDF/UDP/Virtual Table"));
      errorTable.Add(RsqlErrorCode.errUDF,          new RsqlError("errUDF",          "RX011", "user-defined function error"));
      errorTable.Add(RsqlErrorCode.errUDFNOVAL,     new RsqlError("errUDFNOVAL",     "RX012", "no result from user-defined function"));
      errorTable.Add(RsqlErrorCode.errUDFDEFN,      new RsqlError("errUDFDEFN",      "RX013", "UDFLOADTABLE entry definition error"));
      errorTable.Add(RsqlErrorCode.errUDFARG,       new RsqlError("errUDFARG",       "21000", "invalid funtion argument type"));
      errorTable.Add(RsqlErrorCode.errUDFNOARGS,    new RsqlError("errUDFNOARGS",    "21000", "incorrect number of funtion arguments"));
      errorTable.Add(RsqlErrorCode.errFKSETNULL,    new RsqlError("errFKSETNULL",    "42000", "SET NULL cannot be specified when nulls are not allowed"));
      errorTable.Add(RsqlErrorCode.errINSERTCOLREF, new RsqlError("errINSERTCOLREF", "42000", "invalid column reference in INSERT expression"));
      errorTable.Add(RsqlErrorCode.errDUPLICATE,    new RsqlError("errDUPLICATE",    "42000", "duplicate primary/unique key value"));
      errorTable.Add(RsqlErrorCode.errNOSETNULL,    new RsqlError("errNOSETNULL",    "42000", "SET NULL not allowed with ON UPDATE"));
      errorTable.Add(RsqlErrorCode.errNOCASCADE,    new RsqlError("errNOCASCADE",    "42000", "ON UPDATE CASCADE not allowed when foreign key column is used in a key"));
      errorTable.Add(RsqlErrorCode.errRESTRICTED,   new RsqlError("errRESTRICTED",   "42000", "changes to referenced restricted primary/unique key not allowed"));
      errorTable.Add(RsqlErrorCode.errDUPJOINCOL,   new RsqlError("errDUPJOINCOL",   "42000", "duplicate join column"));
      errorTable.Add(RsqlErrorCode.errNOJOINCOLMATCH,new RsqlError("errNOJOINCOLMATCH","42000", "no matching join columns"));
      errorTable.Add(RsqlErrorCode.errSORTCOLREF,   new RsqlError("errSORTCOLREF",   "42000", "invalid order/group by column reference"));
      errorTable.Add(RsqlErrorCode.errFCNARG,       new RsqlError("errFCNARG",       "21000", "invalid function argument"));
      errorTable.Add(RsqlErrorCode.errNUMFCNARGS,   new RsqlError("errNUMFCNARGS",   "42000", "invalid number of specified function arguments"));
      errorTable.Add(RsqlErrorCode.errREADONLY,     new RsqlError("errREADONLY",     "RX014", "operation is read only"));
      errorTable.Add(RsqlErrorCode.errINVSTMT,      new RsqlError("errINVSTMT",      "RX015", "invalid statement type"));
      errorTable.Add(RsqlErrorCode.errDISTINCT,     new RsqlError("errDISTINCT",     "42000", "only one DISTINCT aggregate function is allowed"));
      errorTable.Add(RsqlErrorCode.errCANCELED,     new RsqlError("errCANCELED",     "HY008", "statement execution canceled by user"));
      errorTable.Add(RsqlErrorCode.errGROUPBYAGGFN, new RsqlError("errGROUPBYAGGFN", "42000", "aggregate functions not allowed in GROUP BY"));
      errorTable.Add(RsqlErrorCode.errBADCTYPE,     new RsqlError("errBADCTYPE",     "07006", "invalid C data type"));
      errorTable.Add(RsqlErrorCode.errBADSTYPE,     new RsqlError("errBADSTYPE",     "07006", "invalid SQL data type"));
      errorTable.Add(RsqlErrorCode.errNOTCURSOR,    new RsqlError("errNOTCURSOR",    "07005", "prepared statement is not a valid cursor"));
      errorTable.Add(RsqlErrorCode.errINVDESCIDX,   new RsqlError("errINVDESCIDX",   "07009", "invalid descriptor index"));
      errorTable.Add(RsqlErrorCode.errTXUNKNOWN,    new RsqlError("errTXUNKNOWN",    "25S01", "transaction state unknown"));
      errorTable.Add(RsqlErrorCode.errNOTPREPARED,  new RsqlError("errNOTPREPARED",  "HY007", "associated statement is not prepared"));
      errorTable.Add(RsqlErrorCode.errINVOPNOW,     new RsqlError("errINVOPNOW",     "HY011", "invalid operation at this time"));
      errorTable.Add(RsqlErrorCode.errINVTXTYPE,    new RsqlError("errINVTXTYPE",    "HY012", "invalid transaction operation code"));
      errorTable.Add(RsqlErrorCode.errINVIRDMOD,    new RsqlError("errINVIRDMOD",    "HY016", "cannot modify an implementation row descriptor"));
      errorTable.Add(RsqlErrorCode.errAUTODESCR,    new RsqlError("errAUTODESCR",    "HY017", "invalid use of implicit descriptor handle"));
      errorTable.Add(RsqlErrorCode.errBADDESCINFO,  new RsqlError("errBADDESCINFO",  "HY021", "inconsistent descriptor information"));
      errorTable.Add(RsqlErrorCode.errDESCRANGE,    new RsqlError("errDESCRANGE",    "HY091", "invalid descriptor field identifier"));
      errorTable.Add(RsqlErrorCode.errSCALE,        new RsqlError("errSCALE",        "HY094", "invalid scale value"));
      errorTable.Add(RsqlErrorCode.errPARMTYPE,     new RsqlError("errPARMTYPE",     "HY105", "invalid parameter type"));
      errorTable.Add(RsqlErrorCode.errTIMEOUT,      new RsqlError("errTIMEOUT",      "HYT00", "timeout expired"));
      errorTable.Add(RsqlErrorCode.errNOTCAPABLE,   new RsqlError("errNOTCAPABLE",   "HYC00", "driver not capable"));
      errorTable.Add(RsqlErrorCode.errNOTIMPLEMENTED,new RsqlError("errNOTIMPLEMENTED","HYC00", "optional feature not implemented"));
      errorTable.Add(RsqlErrorCode.errINVCONVERT,   new RsqlError("errINVCONVERT",   "HYC00", "invalid conversion"));
      errorTable.Add(RsqlErrorCode.errNOINDVAR,     new RsqlError("errNOINDVAR",     "22002", "indicator variable required but not supplied"));
      errorTable.Add(RsqlErrorCode.errNOTSUPPORTED, new RsqlError("errNOTSUPPORTED", "IM001", "function not supported"));
      // The message contains escaped double quotes, so the stored text holds literal quote
      // characters around each of the two location forms it shows.
      errorTable.Add(RsqlErrorCode.errINVTFSSPEC,   new RsqlError("errINVTFSSPEC",   "42000", "invalid TFS location spec, should be: \"tfs*//*/\" or \"@hostname:port\""));
      errorTable.Add(RsqlErrorCode.errINVTFSTYPE,   new RsqlError("errINVTFSTYPE",   "42000", "invalid TFS type"));
      errorTable.Add(RsqlErrorCode.errIEF,          new RsqlError("errIEF",          "RX016", "import/export error"));
      errorTable.Add(RsqlErrorCode.errTFSERROR,     new RsqlError("errTFSERROR",     "RX017", "TFS system error"));
      errorTable.Add(RsqlErrorCode.errREMOTEERROR,  new RsqlError("errREMOTEERROR",  "RX018", "JNI/ADO.Net system error"));
      errorTable.Add(RsqlErrorCode.errCOMERROR,     new RsqlError("errCOMERROR",     "RX019", "RPC communication error"));
      errorTable.Add(RsqlErrorCode.errROTRACT,      new RsqlError("errROTRACT",      "25000", "read-only transaction is active"));
      errorTable.Add(RsqlErrorCode.errUNLOCKINTRANS,new RsqlError("errUNLOCKINTRANS","25000", "unlock not allowed in a transaction"));
      errorTable.Add(RsqlErrorCode.errNOTLOCKED,    new RsqlError("errNOTLOCKED",    "25000", "table is not locked"));
      errorTable.Add(RsqlErrorCode.errLOCKSACTIVE,  new RsqlError("errLOCKSACTIVE",  "25000", "operation not allowed due to active read locks"));
      errorTable.Add(RsqlErrorCode.errNOPENDBS,     new RsqlError("errNOPENDBS",     "42000", "DDL requires that no databases be open"));
      errorTable.Add(RsqlErrorCode.errMULTIDBTRANS, new RsqlError("errMULTIDBTRANS", "25000", "multiple database transactions are not allowed"));
      errorTable.Add(RsqlErrorCode.errINVDATEFMT,   new RsqlError("errINVDATEFMT",   "42000", "invalid date format"));
      errorTable.Add(RsqlErrorCode.errINVDATESEP,   new RsqlError("errINVDATESEP",   "42000", "invalid date separator"));
      errorTable.Add(RsqlErrorCode.errINVOPENMODE,  new RsqlError("errINVOPENMODE",  "42000", "invalid db open mode"));
      errorTable.Add(RsqlErrorCode.errEXCLUSIVE,    new RsqlError("errEXCLUSIVE",    "RX020", "operation requires exclusive database access"));
      errorTable.Add(RsqlErrorCode.errNOTUPDATEABLE,new RsqlError("errNOTUPDATEABLE","42000", "SELECT or column is not updateable"));
      errorTable.Add(RsqlErrorCode.errBLOBDEFAULT,  new RsqlError("errBLOBDEFAULT",  "42000", "default values not allowed on long var{char|binary} columns"));
      errorTable.Add(RsqlErrorCode.errBLOBEXPR,     new RsqlError("errBLOBEXPR",     "42000", "blobs cannot be referenced in expressions in deferred mode"));
      errorTable.Add(RsqlErrorCode.errDATAATEXEC,   new RsqlError("errDATAATEXEC",   "RX021", "data-at-exec params only allowed with INSERT VALUES/UPDATE"));
      errorTable.Add(RsqlErrorCode.errBLOBPARSONLY, new RsqlError("errBLOBPARSONLY", "RX022", "data-at-exec params only allowed for blob (long var...) columns"));
      errorTable.Add(RsqlErrorCode.errBADBLOBPAR,   new RsqlError("errBADBLOBPAR",   "RX023", "data-at-exec param type not compatible with blob (long var...) column"));
      errorTable.Add(RsqlErrorCode.errCONCATNULL,   new RsqlError("errCONCATNULL",   "HY020", "attempt to concatenate a null value"));
      errorTable.Add(RsqlErrorCode.errFCNRANGE,     new RsqlError("errFCNRANGE",     "HY095", "function type out of range"));
      errorTable.Add(RsqlErrorCode.errCOLRANGE,     new RsqlError("errCOLRANGE",     "HY097", "column type out of range"));
      errorTable.Add(RsqlErrorCode.errSCOPERANGE,   new RsqlError("errSCOPERANGE",   "HY098", "scope out of range"));
      errorTable.Add(RsqlErrorCode.errNULLRANGE,    new RsqlError("errNULLRANGE",    "HY099", "nullable type out of range"));
      errorTable.Add(RsqlErrorCode.errUNIQUERANGE,  new RsqlError("errUNIQUERANGE",  "HY100", "Uniqueness option type out of range"));
      errorTable.Add(RsqlErrorCode.errACCURANGE,    new RsqlError("errACCURANGE",    "HY101", "Accuracy option type out of range"));
      errorTable.Add(RsqlErrorCode.errSQLTYPE,      new RsqlError("errSQLTYPE",      "HY004", "invalid SQL data type"));
      errorTable.Add(RsqlErrorCode.errCIRCTABREF,   new RsqlError("errCIRCTABREF",   "42000", "circular tables cannot be referenced"));
      errorTable.Add(RsqlErrorCode.errTFSFAILURE,   new RsqlError("errTFSFAILURE",   "RX024", "unable to connect to TFS"));
      errorTable.Add(RsqlErrorCode.errVARCHARLEN,   new RsqlError("errVARCHARLEN",   "42000", "must specify '(length)' with variable size columns"));
      errorTable.Add(RsqlErrorCode.errNOPGSANDROWS, new RsqlError("errNOPGSANDROWS", "42000", "cannot specify both MAXPGS and MAXROWS options"));
      errorTable.Add(RsqlErrorCode.errCIRTABDELETE, new RsqlError("errCIRTABDELETE", "42000", "cannot delete rows from a circular table"));
      errorTable.Add(RsqlErrorCode.errMAXROWS,      new RsqlError("errMAXROWS",      "42000", "maxrows can only be specified with CREATE CIRCULAR TABLE"));
      errorTable.Add(RsqlErrorCode.errNOMAXROWS,    new RsqlError("errNOMAXROWS",    "42000", "maxrows must be specified with CREATE CIRCULAR TABLE"));
      errorTable.Add(RsqlErrorCode.errDEFEREDBLOB,  new RsqlError("errDEFEREDBLOB",  "42000", "cannot refer to blob column in WHERE in deferred reading mode"));
      errorTable.Add(RsqlErrorCode.errDBEXISTS,     new RsqlError("errDBEXISTS",     "42000", "database already exists"));
      errorTable.Add(RsqlErrorCode.errTFSINIT,      new RsqlError("errTFSINIT",      "RX025", "TFS already initialized"));
      errorTable.Add(RsqlErrorCode.errLOCKMODE,     new RsqlError("errLOCKMODE",     "RX026", "illegal locking mode"));
      errorTable.Add(RsqlErrorCode.errNOUPDCOLS,    new RsqlError("errNOUPDCOLS",    "42000", "no columns have been updated"));
      errorTable.Add(RsqlErrorCode.errAUTOCOMMIT,   new RsqlError("errAUTOCOMMIT",   "42000", "operation not allowed when autocommit is enabled"));
      errorTable.Add(RsqlErrorCode.errCURSORTABLE,  new RsqlError("errCURSORTABLE",  "42000", "positioned UPDATE/DELETE table does not match cursor's"));
      errorTable.Add(RsqlErrorCode.errNOTINPROC,    new RsqlError("errNOTINPROC",    "42000", "positioned UPDATE/DELETE not allowed in stored procedure"));
      errorTable.Add(RsqlErrorCode.errRDONLYFLAG,   new RsqlError("errRDONLYFLAG",   "25000", "Inconsistent read-only transaction commit/rollback/end call"));
      errorTable.Add(RsqlErrorCode.errTABLEREF,     new RsqlError("errTABLEREF",     "42000", "duplicate table reference in FROM clause"));
      errorTable.Add(RsqlErrorCode.errDBOPENMODE,   new RsqlError("errDBOPENMODE",   "42000", "another database is already open in different mode"));
      errorTable.Add(RsqlErrorCode.errNESTEDAGGS,   new RsqlError("errNESTEDAGGS",   "42000", "cannot call an aggregate function within an aggregate function"));
      errorTable.Add(RsqlErrorCode.errCHARREQD,     new RsqlError("errCHARREQD",     "42000", "char/wchar type is required"));
      // This errCONNECT entry is the one read into cannotConnectError at the end of the
      // constructor; removing it would leave CannotConnectError returning null.
      errorTable.Add(RsqlErrorCode.errCONNECT,      new RsqlError("errCONNECT",      "08001", "unable to connect"));
      errorTable.Add(RsqlErrorCode.errLOCKSFREED,   new RsqlError("errLOCKSFREED",   "25000", "cursor's read locks freed by intervening commit/rollback"));
      errorTable.Add(RsqlErrorCode.errINVTRID,      new RsqlError("errINVTRID",      "RX027", "invalid transaction id"));
      errorTable.Add(RsqlErrorCode.errUNIONOPEN,    new RsqlError("errUNIONOPEN",    "42000", "db union open invalid when other database is open"));
      errorTable.Add(RsqlErrorCode.errDBUNAVAIL,    new RsqlError("errDBUNAVAIL",    "42000", "database unavailable due to exclusive access rules"));
      errorTable.Add(RsqlErrorCode.errDBOPEN,       new RsqlError("errDBOPEN",       "42000", "database has already been opened"));
      errorTable.Add(RsqlErrorCode.errRDONLYDB,     new RsqlError("errRDONLYDB",     "42000", "database is opened for read only"));
      errorTable.Add(RsqlErrorCode.errNOBLOBSORT,   new RsqlError("errNOBLOBSORT",   "42000", "sorting on a blob column is not allowed"));
      errorTable.Add(RsqlErrorCode.errNOBLOBGROUP,  new RsqlError("errNOBLOBGROUP",  "42000", "blob columns cannot be referenced in a SELECT with GROUP BY"));
      errorTable.Add(RsqlErrorCode.errINVARGTYPE,   new RsqlError("errINVARGTYPE",   "HY009", "invalid argument type"));
      errorTable.Add(RsqlErrorCode.errDIFFCONNS,    new RsqlError("errDIFFCONNS",    "42000", "statements from different connections"));
      errorTable.Add(RsqlErrorCode.errOUTERJOIN,    new RsqlError("errOUTERJOIN",    "42000", "unable to process outer join specification"));
      errorTable.Add(RsqlErrorCode.errSHOWPLAN,     new RsqlError("errSHOWPLAN",     "42000", "invalid access--use rsqlShowPlan/SQLShowPlan function"));
      errorTable.Add(RsqlErrorCode.errQUERYUDF,     new RsqlError("errQUERYUDF",     "42000", "query() cannot be used in SELECT result column"));
      errorTable.Add(RsqlErrorCode.errVTACCESS,     new RsqlError("errVTACCESS",     "42000", "virtual table access restricted to INSERT or SELECT"));
      errorTable.Add(RsqlErrorCode.errVTSPACE,      new RsqlError("errVTSPACE",      "42000", "out of space in virtual table"));
      errorTable.Add(RsqlErrorCode.errNOWHEREBLOB,  new RsqlError("errNOWHEREBLOB",  "42000", "blob columns cannot be used in WHERE clause of a SELECT with ORDER BY"));
      errorTable.Add(RsqlErrorCode.errINVTYPEMAP,   new RsqlError("errINVTYPEMAP",   "42000", "invalid data type mapping"));
      errorTable.Add(RsqlErrorCode.errNAMEDPARAM,   new RsqlError("errNAMEDPARAM",   "07009", "named parameter not found"));
      // errUNUSED000 and errSYSTEM share the same state string; that is allowed because the table
      // is keyed by code, and nothing here looks errors up by state string.
      errorTable.Add(RsqlErrorCode.errUNUSED000,    new RsqlError("errUNUSED000",    "RX999", "unused error code"));
      errorTable.Add(RsqlErrorCode.errDBACTIVE,     new RsqlError("errDBACTIVE",     "RX029", "database is currently in use"));
      errorTable.Add(RsqlErrorCode.errDBINUSE,      new RsqlError("errDBINUSE",      "RX030", "database is being used by other task(s)/user(s)"));
      errorTable.Add(RsqlErrorCode.errNOTINUDF,     new RsqlError("errNOTINUDF",     "42000", "function cannot be called from a UDF"));
      errorTable.Add(RsqlErrorCode.errCOREDBOPEN,   new RsqlError("errCOREDBOPEN",   "42000", "database not opened - use read-only mode to open core databases"));
      errorTable.Add(RsqlErrorCode.errCATVERSION,   new RsqlError("errCATVERSION",   "RX031", "incompatible catalog version"));
      errorTable.Add(RsqlErrorCode.errONCLAUSE,     new RsqlError("errONCLAUSE",     "42000", "ON condition only allows equi-join predicates"));
      errorTable.Add(RsqlErrorCode.errGROUPRESULT,  new RsqlError("errGROUPRESULT",  "42000", "result column must have aggregate function call"));
      errorTable.Add(RsqlErrorCode.errDOCROOTUSED,  new RsqlError("errDOCROOTUSED",  "08001", "the specified DOCROOT is already in use"));
      errorTable.Add(RsqlErrorCode.errNOVTENTRY,    new RsqlError("errNOVTENTRY",    "42000", "no registered function interface for virtual table"));
      errorTable.Add(RsqlErrorCode.errNOVTSINDB,    new RsqlError("errNOVTSINDB",    "42000", "database does not contain any virtual tables"));
      errorTable.Add(RsqlErrorCode.errINVCURSOR,    new RsqlError("errINVCURSOR",    "34000", "invalid cursor name"));
      errorTable.Add(RsqlErrorCode.errCURSORTAB,    new RsqlError("errCURSORTAB",    "0T000", "target table does not match cursor specification"));
      errorTable.Add(RsqlErrorCode.errFORUPDCOL,    new RsqlError("errFORUPDCOL",    "42000", "FOR UPDATE column not in SELECT list"));
      errorTable.Add(RsqlErrorCode.errINVPROC,      new RsqlError("errINVPROC",      "RX032", "stored procedure has an invalid version"));
      errorTable.Add(RsqlErrorCode.errNOTUDFAGG,    new RsqlError("errNOTUDFAGG",    "42000", "distinct can only be specified with aggregate UDF"));
      errorTable.Add(RsqlErrorCode.errNODBTABLES,   new RsqlError("errNODBTABLES",   "42000", "database does not contain any tables"));
      errorTable.Add(RsqlErrorCode.errDDLKEYWORD,   new RsqlError("errDDLKEYWORD",   "42000", "core DDL keyword cannot be used in SQL DDL"));
      errorTable.Add(RsqlErrorCode.errINVFILETYPE,  new RsqlError("errINVFILETYPE",  "42000", "invalid import/export file type"));
      errorTable.Add(RsqlErrorCode.errSLAVEREADONLY,new RsqlError("errSLAVEREADONLY","42000", "a slave database can only be opened in readonly mode"));
      errorTable.Add(RsqlErrorCode.errBADROWIDCOL,  new RsqlError("errBADROWIDCOL",  "42000", "rowid columns can only be declared as primary or foreign keys"));
      errorTable.Add(RsqlErrorCode.errINVROWIDVAL,  new RsqlError("errINVROWIDVAL",  "42000", "invalid rowid value"));
      errorTable.Add(RsqlErrorCode.errNOINSERTID,   new RsqlError("errNOINSERTID",   "42000", "no last_insert_id is available"));
      errorTable.Add(RsqlErrorCode.errINVSELECT,    new RsqlError("errINVSELECT",    "42000", "SELECT cannot have ORDER/GROUP BY clause"));
      errorTable.Add(RsqlErrorCode.errROWIDCASCADE, new RsqlError("errROWIDCASCADE", "42000", "ON UPDATE CASCADE not allowed on rowid primary key references"));
      errorTable.Add(RsqlErrorCode.errUPDROWIDPK,   new RsqlError("errUPDROWIDPK",   "42000", "UPDATE of rowid primary key column is now allowed"));
      errorTable.Add(RsqlErrorCode.errDUPALIAS,     new RsqlError("errDUPALIAS",     "42S21", "duplicate table aliases"));
      errorTable.Add(RsqlErrorCode.errUPDSTATSACTIVE, new RsqlError("errUPDSTATSACTIVE", "42000", "another update stats is already active"));
      errorTable.Add(RsqlErrorCode.errGROUPBYPARMS, new RsqlError("errGROUPBYPARMS", "42000", "GROUP BY column expressions cannot have parameter markers"));
      errorTable.Add(RsqlErrorCode.errINVARMISMATCH, new RsqlError("errINVARMISMATCH", "42000", "Variant argument value in INVAR aggregate function"));
      errorTable.Add(RsqlErrorCode.errBADFCNARG, new RsqlError("errBADFCNARG", "42000", "bad function argument"));
      errorTable.Add(RsqlErrorCode.errBADWILDALL, new RsqlError("errBADWILDALL", "42000", "bad wild all character (must be '%' or '*')"));
      errorTable.Add(RsqlErrorCode.errBADWILDONE, new RsqlError("errBADWILDONE", "42000", "bad wild one character (must be '_', '.', or '?')"));
      errorTable.Add(RsqlErrorCode.errSORTCOST, new RsqlError("errSORTCOST", "42000", "sort cost factor must be > 0.0 and < 1.0"));
      errorTable.Add(RsqlErrorCode.errCACHESIZE, new RsqlError("errCACHESIZE", "42000", "cache size setting must be >= 100"));
      errorTable.Add(RsqlErrorCode.errDEBUGMODE, new RsqlError("errDEBUGMODE", "42000", "valid debug mode values are 0,1,2,3"));
      errorTable.Add(RsqlErrorCode.errBADPREC, new RsqlError("errBADPREC", "42000", "invalid DECIMAL precision. Must be > 0 and <= 32"));
      errorTable.Add(RsqlErrorCode.errBADSCALE, new RsqlError("errBADSCALE", "42000", "invalid DECIMAL scale. Must be >= 0 and <= prec"));
      errorTable.Add(RsqlErrorCode.errOVERFLOW, new RsqlError("errOVERFLOW", "42000", "DECIMAL value overflow"));
      errorTable.Add(RsqlErrorCode.errDEFAUTO, new RsqlError("errDEFAUTO", "42000", "DEFAULT AUTO is only allowed with guid data types"));
      errorTable.Add(RsqlErrorCode.errBADGUID, new RsqlError("errBADGUID", "42000", "invalid UUID/GUID value"));
      errorTable.Add(RsqlErrorCode.errDEFBINLEN, new RsqlError("errDEFBINLEN", "42000", "binary DEFAULT value not correct length"));
      errorTable.Add(RsqlErrorCode.errINVTASK,     new RsqlError("errINVTASK",    "42000", "invalid task ID"));
      errorTable.Add(RsqlErrorCode.errINVENCTYPE,  new RsqlError("errINVENCTYPE", "42000", "invalid encryption type"));
      errorTable.Add(RsqlErrorCode.errUNSUPENCTYPE,new RsqlError("errUNSUPENCTYPE", "42000", "unsupported encryption type"));
      errorTable.Add(RsqlErrorCode.errNOENCKEY,    new RsqlError("errNOENCKEY", "42000", "encryption key not found"));
      errorTable.Add(RsqlErrorCode.errVTRESTRICTED,new RsqlError("errVTRESTRICTED", "42000", "virtual table access restricted to one active hstmt per hconn"));
      errorTable.Add(RsqlErrorCode.errPRECLOSS,    new RsqlError("errPRECLOSS", "RX034", "loss of precision"));
      errorTable.Add(RsqlErrorCode.errPRECTOOBIG,  new RsqlError("errPRECTOOBIG", "RX035", "precision or scale too big"));
      errorTable.Add(RsqlErrorCode.errTBD,         new RsqlError("errTBD", "RX028", "yet to be implemented feature"));
      // This is the last registration before the two field assignments below. A code registered
      // anywhere in this list is visible to the single-argument GetError too, whereas a code left
      // to the connection or statement overloads resolves there only after one of them has cached
      // it.
      errorTable.Add(RsqlErrorCode.errSYSTEM,         new RsqlError("errSYSTEM", "RX999", "system error"));

      // These reads must come after all the Add calls; run any earlier, findError would return
      // null. Since nothing reassigns these fields, both properties would then expose null for the
      // life of the process.
      notConnectedError = findError(RsqlErrorCode.errNOTOPEN);
      // After these assignments, CannotConnectError is the same instance GetError returns for
      // errCONNECT, and NotConnectedError the same one it returns for errNOTOPEN, so the two
      // routes can be compared by reference.
      cannotConnectError = findError(RsqlErrorCode.errCONNECT);
    }

    /// <summary>
    /// Returns a static error object for not connected error.
    /// </summary>

    public static RsqlError NotConnectedError
    { get { return notConnectedError; } }

    /// <summary>
    /// Returns a static error object for cannot connect error. 
    /// </summary>
    public static RsqlError CannotConnectError
    { get { return cannotConnectError; } }

    /// <summary>
    /// Returns a static error object for a given error code.
    /// </summary>
    /// <param name="err">The RSQL error code</param>
    /// <returns> A static error object for a given error code.</returns>

    public static RsqlError GetError(RsqlErrorCode err) {
      // This overload consults only the static table and never adds to it, unlike the overloads
      // that take a connection or a statement.
      RsqlError e;
      // A code with no entry yields the shared errSQLERROR object instead of null. For example,
      // errSYNTAX returns its own entry, and a code that was cached earlier through a connection
      // or statement overload also resolves here. A code found in neither place returns the
      // errSQLERROR entry.
      if ( (e=findError(err)) == null )
        e = findError(RsqlErrorCode.errSQLERROR);
      // The stored reference is returned directly, so every caller asking for this code receives
      // the same object.
      return e;
    }
    

    /// <summary>
    /// Returns the RSQL ADO.NET error for the specified RSQL error code. If
    /// the error code is unknown, last error [errSQLERROR] is returned.
    /// </summary>
    /// <param name="rsql">
    /// The RSQL ADO.NET database connection object associated with the
    /// error.
    /// </param>
    /// <param name="err">
    /// The RSQL error code for which the RSQL ADO.NET
    /// error is desired.
    /// </param>
    /// <returns>
    /// The RSQL ADO.NET error object for the specified RSQL error code.
    /// </returns>

    public static RsqlError GetError(Rsql rsql, RsqlErrorCode err) {
      // Resolution order is the static table first, then the connection, then the errSQLERROR
      // fallback; only the middle step ever adds to the table.
      RsqlError e;
      // A table hit returns without touching rsql, so a null rsql matters only when the code is
      // missing from the table, where the call on it below throws NullReferenceException.
      if ( (e=findError(err)) == null ) {
        // Rsql.GetRsqlError is asked for an error for this code, and a non-null result is cached
        // through addError. Example: on the first call with an unregistered code, and a connection
        // whose GetRsqlError returns an object, GetRsqlError is called once and its result is
        // stored. A second call for that code, even with a different connection or through another
        // overload, gets the stored object from the table without asking any connection.
        if ( (e=rsql.GetRsqlError(err)) != null )
          addError(err, e);
        else
          e = findError(RsqlErrorCode.errSQLERROR);
      }

      // When the connection returns null, the errSQLERROR object is returned and nothing is
      // stored, so the next call for that code asks a connection again.
      return e;
    }
    

    /// <summary>
    /// Returns the RSQL ADO.NET error for the specified RSQL error code. If
    /// the error code is unknown, last error [errSQLERROR] is returned.
    /// </summary>
    /// <param name="rsqlStmt">
    /// The RSQL ADO.NET statement object associated with the error.
    /// </param>
    /// <param name="err"> The RSQL error code for which the RSQL ADO.NET
    ///                     error is desired.
    /// </param>
    /// <returns>
    /// The RSQL ADO.NET error object for the specified RSQL error code.
    /// </returns>

    public static RsqlError GetError(RsqlStatement rsqlStmt,
                                     RsqlErrorCode err)
    {
      // Follows the same three-step order as the Rsql overload, but asks the statement object
      // rather than a connection on a miss.
      RsqlError e;
      // A table hit, including one cached earlier through the connection overload, returns without
      // calling rsqlStmt, so a null rsqlStmt throws only when the code is missing from the table.
      if ( (e=findError(err)) == null ) {
        // The statement's GetRsqlError result is stored under this code and shared from then on
        // with all overloads. Whichever object a statement or a connection supplies first for a
        // code is the one every later lookup returns.
        if ( (e = rsqlStmt.GetRsqlError(err)) != null )
          addError(err, e);
        else
          e = findError(RsqlErrorCode.errSQLERROR);
      }

      // A null from the statement leaves the table unchanged and yields the errSQLERROR object, so
      // the statement is asked again the next time this code misses.
      return e;
    }
    

  }
}
