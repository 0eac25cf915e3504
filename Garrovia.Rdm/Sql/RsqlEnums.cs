// WARNING - this file is auto-generated - do not edit

namespace Garrovia.Rdm.Sql
{
  //*****************************************************************
  // Type       :  enum RDM_SQL_TYPE
  // Description:  These are the data types supported by the server that a
  //               parameter or column can have

  public enum SqlType : int
  {
    tZERODIV         = -1,   // divide exception
    tNOVAL           =  0,   // novalue marker used to clear params(not a type)
    tCHAR            =  1,
    tVARCHAR         =  2,
    tWCHAR           =  3,
    tWVARCHAR        =  4,
    tBINARY          =  5,
    tVARBINARY       =  6,
    tBOOL            =  7,
    tTINYINT         =  8,
    tSMALLINT        =  9,
    tINTEGER         = 10,
    tBIGINT          = 11,
    tREAL            = 12,
    tFLOAT           = 13,
    tDOUBLE          = 14,
    tDECIMAL         = 15,
    tDATE            = 16,
    tTIME            = 17,
    tTIMESTAMP       = 18,
    tGUID            = 19,
    tROWID           = 20,   // MaxSql addition, compat with PHP, Perl (was tDBADDR)
    tCLOB            = 21,   // character large object (blob?)
    tWCLOB           = 22,   // ucs-4 character large object (not implemented)
    tBLOB            = 23,   // binary large (character ?) object
    tDBADDR          = 24,   // DEPRECATED
    tDEFAULT         = 25,   // the parameter has its default value (for inserts) (not a type)
    tNULL            = 26,   // the parameter should be set to NULL (not a type)
    tPROCVAR         = 27,   // variable internal to SQL statement (not a type)
    tPARAMREF        = 28,   // reference to a statement '?' parameter (not a type)
    tVALUE           = 29,   // a literal value (not a type)
    tCOLREF          = 30,   // a column in the database (not a type)
    tRESULTCOL       = 31,   // a column in a select statement result set (not a type)
    tAUTO            = 32,   // value supplied by the SQL library for the param (not a type)
    tMAXSQLTYPE      = 33    // total number of SQL types

  }// end SqlType

  //*****************************************************************
  // Type       :  enum RDM_STMT_TYPE
  // Description:  These are the different statement types that a statement
  //               can have

  public enum StmtType : int
  {
    sqlNOSTMT               =  0,   //no statement loaded
    sqlOPEN                 =  1,   //database definition
    sqlDBUNION              =  2,   //database union definition
    sqlCLOSE                =  3,   //close session
    sqlSELECT               =  4,   //select
    sqlINSERT               =  5,   //insert
    sqlUPDATE               =  6,   //update
    sqlDELETE               =  7,   //delete
    sqlSTART                =  8,   //transaction management
    sqlCOMMIT               =  9,   //transaction management
    sqlSAVEPOINT            = 10,   //transaction management
    sqlRELEASE              = 11,   //transaction management
    sqlROLLBACK             = 12,   //transaction management
    sqlPRECOMMIT            = 13,   //transaction management
    sqlCRPROC               = 14,   //procedure manipulation
    sqlDRPROC               = 15,   //procedure manipulation
    sqlEXECUTE              = 16,   //procedure manipulation
    sqlSET                  = 17,   //procedure manipulation
    sqlSETCOLUMN            = 18,   //procedure manipulation
    sqlLOCK                 = 19,   //miscellaneous
    sqlUNLOCK               = 20,   //miscellaneous
    sqlINITDB               = 21,   //miscellaneous
    sqlCRCAT                = 22,   //miscellaneous
    sqlIMPORT               = 23,   //miscellaneous
    sqlEXPORT               = 24,   //miscellaneous
    sqlDROPDB               = 25,   //miscellaneous
    sqlUPDSTATS             = 26,   //miscellaneous
    sqlCRENCKEY             = 27,   //create an encryption key
    sqlDRENCKEY             = 28,   //drop an encryption key
    sqlSETDBENC             = 29,   //change an encrypted database's key
    sqlDDL                  = 30,   //data definition statement
    sqlMAXSTMT              = 31    //total number of statement types

  }// end StmtType

  //*****************************************************************
  // Type       :  enum RDM_TRANS_STATUS
  // Description:  These are the different transaction status that can be
  //               associated with the setting of readonlytrmode for connection

  public enum TransactionStatus : int
  {
    transINACTIVE         = 0,//not currently in a transaction
    transACTIVE           = 1,//we are in an read/write transaction
    transREADONLY         = 2,//we are in an read-only transaction
    transDDL              = 3
  }

  //*****************************************************************
  // Type       :  enum RDM_VAL_STATUS
  // Description:  Return info from a client call

  public enum ValStatus : int
  {
    vsOKAY     = 0,             //no problems, no null val, no truncation.
    vsTRUNCATE = 1,             //maybe data has been truncated.
    vsNOVAL    = 2,             //nothing to return (callers responsibility to free)
    vsNULL     = 3              //return value is null
  }

} //end Rdm.Sql
