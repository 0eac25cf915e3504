/* Stand-in for the Cordel database engine, which can't be had here: one small engine
 * over SQLite behind both librdmrsql-12.so (native.c) and the TCP server rdmsqlserver (server.c).
 * Written from the Garrovia.Rdm provider's code alone (engine-spec.md); not the real engine. */
#ifndef ENGINE_H
#define ENGINE_H
#include <stdint.h>
#include <sqlite3.h>

/* SqlType codes */
enum { tCHAR = 1, tVARCHAR, tWCHAR, tWVARCHAR, tBINARY, tVARBINARY, tBOOL, tTINYINT, tSMALLINT,
       tINTEGER, tBIGINT, tREAL, tFLOAT, tDOUBLE, tDECIMAL, tDATE, tTIME, tTIMESTAMP, tGUID, tROWID,
       tCLOB, tWCLOB, tBLOB, tNULL = 26 };
/* StmtType codes used here */
enum { sqlNOSTMT = 0, sqlSELECT = 4, sqlINSERT, sqlUPDATE, sqlDELETE, sqlSTART, sqlCOMMIT,
       sqlSAVEPOINT, sqlRELEASE, sqlROLLBACK, sqlDDL = 30 };
/* RsqlErrorCode values the engine returns */
enum { errINVHANDLE = -5, errNEEDDATA = -4, errNOMOREDATA = -1, errSUCCESS = 0, errSYNTAX = 3,
       errDUPTABNAME = 11, errTABNOTFOUND = 14, errDATETIMEOVF = 15, errNOMEMORY = 18, errNODB = 23, errCOLNUMBER = 33,
       errPARNUMBER = 34, errFCNSEQ = 35, errTRACTIVE = 36, errTRNOTACT = 37, errRDMERROR = 38,
       errDBNOTOPEN = 41, errNOTNULL = 46, errCOLNOTFOUND = 48, errREFINTEGRITY = 56,
       errTYPEMISMATCH = 63, errDUPLICATE = 90, errREADONLY = 99, errINVTXTYPE = 111,
       errTIMEOUT = 118, errNAMEDPARAM = 192 };

/* One value going in (Assign*) or coming out (a column of the current row). */
typedef struct {
    int type;              /* SqlType; tNULL for a null */
    int64_t i;             /* integers, bool */
    double d;              /* real, float, double */
    const char *p;         /* text (UTF-8) or bytes */
    uint32_t n;            /* their byte count */
    int32_t date, time;    /* day number (0001-01-01 = 1), 1/10 ms since midnight */
    uint8_t b[37];         /* GUID (16 bytes, RFC order) or DECIMAL (37-byte BCD) */
} rdm_value;

typedef struct eng_conn {
    uint64_t h;
    sqlite3 *db;
    struct eng_stmt *stmts;        /* its statements */
    char *root, *dbname;
    int autocommit, datefmt, timeout, rdonly;
    char datesep;
    char err[512];
} eng_conn;

typedef struct eng_lobpar { int idx, kind; uint16_t parno; } eng_lobpar;

typedef struct eng_stmt {
    uint64_t h;
    eng_conn *c;
    struct eng_stmt *next;
    sqlite3_stmt *st;
    char *tail;                    /* statements after the first, run after it */
    int type, ncols, nparams, named, sys, state, nassign;
    short *dt, *prec, *scale, *null;
    uint64_t rows;
    eng_lobpar *lob;               /* data-at-exec parameters */
    int nlob, curlob;
    char *buf; uint32_t blen, bcap;
    char cursor[128];
    char err[512];
} eng_stmt;

enum { H_CONN = 1, H_STMT = 2 };
void *eng_handle(uint64_t h, int kind);          /* kind 0: either */
const char *eng_error_text(uint64_t h);
void eng_error_msg(int code, const char **name, const char **state, const char **msg);

int eng_alloc_conn(const char *root, uint64_t *h);
int eng_free_conn(uint64_t h);
int eng_open_db(eng_conn *c, const char *name, const char *mode);
int eng_close_db(eng_conn *c, const char *name);
int eng_transact(eng_conn *c, int type, int rdonly, const char *id);
int eng_trans_status(eng_conn *c);
void eng_set_timeout(eng_conn *c, int seconds);

int eng_alloc_stmt(eng_conn *c, uint64_t *h);
int eng_free_stmt(uint64_t h);
int eng_close_stmt(eng_stmt *s);
int eng_prepare(eng_stmt *s, const char *sql);
int eng_execute(eng_stmt *s);
int eng_param_data(eng_stmt *s, uint16_t *parno);
int eng_put_data(eng_stmt *s, int tag, const void *p, uint32_t n);
int eng_bind(eng_stmt *s, const char *name, int parno, const rdm_value *v);
int eng_fetch(eng_stmt *s);
int eng_column(eng_stmt *s, int col, rdm_value *v);
int eng_describe(eng_stmt *s, int col, const char **name, short *type, short *prec, short *scale,
                 short *nullable);
int eng_table_name(eng_stmt *s, int col, const char **db, const char **tab);
int eng_lob(eng_stmt *s, int col, int type, uint32_t off, uint32_t want, uint32_t maxbytes,
            const char **p, uint32_t *bytes, uint32_t *units, uint32_t *total);
uint32_t eng_utf16_units(const char *p, uint32_t n);

#endif
