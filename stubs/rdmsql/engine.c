/* Stand-in for the Cordel database engine, which can't be had here. The one engine core,
 * over SQLite, shared by the native library (native.c) and the TCP server (server.c). Written from
 * the Garrovia.Rdm provider's code alone (engine-spec.md); not the real engine.
 *
 * A database is the SQLite file <folder>/<name>. Values are kept in SQLite's own classes: integers
 * and bools as INTEGER, reals as REAL, decimals as numbers, dates/times as ISO text
 * ("YYYY-MM-DD", "HH:MM:SS[.ffff]", both joined by a space), GUIDs as canonical text, binaries and
 * BLOBs as BLOB. A column's SqlType comes from its declared type (see tdefs); an expression's from
 * the class of its first non-null value. The provider's catalog views sys$table, sys$column,
 * sys$key, sys$fkey and sys$type_ado are temp tables refreshed from SQLite's catalog before each
 * statement that names them, and convert(x, boolean) is rewritten to (x). */
#define _GNU_SOURCE
#include "engine.h"
#include <ctype.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define VMAX 32767 /* precision reported for strings and LOBs of no declared length */
enum { S_IDLE, S_PENDING, S_ROW, S_DONE }; /* statement states; PENDING: first row stepped */

/* ---- handles: one namespace for connections and statements ---- */
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static struct slot { uint64_t h; int kind; void *p; } *slots;
static int nslots;
static uint64_t next_h = 1;

static uint64_t h_add(int kind, void *p)
{
    pthread_mutex_lock(&mu);
    struct slot *n = realloc(slots, (nslots + 1) * sizeof *slots);
    uint64_t h = 0;
    if (n) { slots = n; h = next_h++; slots[nslots++] = (struct slot){ h, kind, p }; }
    pthread_mutex_unlock(&mu);
    return h;
}

void *eng_handle(uint64_t h, int kind)
{
    void *p = NULL;
    pthread_mutex_lock(&mu);
    for (int i = 0; i < nslots; i++)
        if (slots[i].h == h && (!kind || slots[i].kind == kind)) p = slots[i].p;
    pthread_mutex_unlock(&mu);
    return p;
}

static void h_del(uint64_t h)
{
    pthread_mutex_lock(&mu);
    for (int i = 0; i < nslots; i++)
        if (slots[i].h == h) slots[i] = slots[--nslots];
    pthread_mutex_unlock(&mu);
}

/* Calls fn on each statement of c but skip. */
static void each_stmt(eng_conn *c, eng_stmt *skip, void (*fn)(eng_stmt *))
{
    pthread_mutex_lock(&mu);
    for (eng_stmt *s = c->stmts; s; s = s->next)
        if (s != skip) fn(s);
    pthread_mutex_unlock(&mu);
}

/* ---- types ---- */
static const struct tdef { const char *name; short type, prec; } tdefs[] = {
    { "char", tCHAR, 1 }, { "varchar", tVARCHAR, VMAX }, { "wchar", tWCHAR, 1 },
    { "wvarchar", tWVARCHAR, VMAX }, { "binary", tBINARY, 1 }, { "varbinary", tVARBINARY, VMAX },
    { "boolean", tBOOL, 1 }, { "tinyint", tTINYINT, 3 }, { "smallint", tSMALLINT, 5 },
    { "integer", tINTEGER, 10 }, { "bigint", tBIGINT, 19 }, { "real", tREAL, 7 },
    { "float", tFLOAT, 15 }, { "double", tDOUBLE, 15 }, { "decimal", tDECIMAL, 32 },
    { "date", tDATE, 10 }, { "time", tTIME, 13 }, { "timestamp", tTIMESTAMP, 24 },
    { "guid", tGUID, 16 }, { "rowid", tROWID, 19 }, { "clob", tCLOB, VMAX },
    { "wclob", tWCLOB, VMAX }, { "blob", tBLOB, VMAX },
    /* other spellings (the first entry of each type names it in sys$type_ado) */
    { "character", tCHAR, 1 }, { "character varying", tVARCHAR, VMAX }, { "text", tVARCHAR, VMAX },
    { "nchar", tWCHAR, 1 }, { "nvarchar", tWVARCHAR, VMAX }, { "bool", tBOOL, 1 },
    { "bit", tBOOL, 1 }, { "int", tINTEGER, 10 }, { "double precision", tDOUBLE, 15 },
    { "numeric", tDECIMAL, 32 }, { "datetime", tTIMESTAMP, 24 }, { "uuid", tGUID, 16 },
    { "uniqueidentifier", tGUID, 16 }, { "long varchar", tCLOB, VMAX },
    { "nclob", tWCLOB, VMAX }, { "long wvarchar", tWCLOB, VMAX },
    { "long varbinary", tBLOB, VMAX },
};
#define NTDEFS (int)(sizeof tdefs / sizeof *tdefs)
static const char *const ado[] = { "", "System.String", "System.String", "System.String",
    "System.String", "System.Byte[]", "System.Byte[]", "System.Boolean", "System.SByte",
    "System.Int16", "System.Int32", "System.Int64", "System.Single", "System.Double",
    "System.Double", "System.Decimal", "System.DateTime", "System.DateTime", "System.DateTime",
    "System.Guid", "System.Int64", "System.String", "System.String", "System.Byte[]" };
static int is_text(int t) { return (t >= tCHAR && t <= tWVARCHAR) || t == tCLOB || t == tWCLOB; }
static int is_lob(int t) { return t >= tCLOB && t <= tBLOB; }

/* SqlType of a declared column type; 0 when there is none. */
static int decl_type(const char *decl, short *prec, short *scale)
{
    char b[64];
    int n = 0, t = 0, p = -1, s = 0;
    if (!decl) return 0;
    for (const char *q = decl; *q && *q != '(' && n < 63; q++)
        if (!isspace((unsigned char)*q) || (n && b[n - 1] != ' ')) b[n++] = isspace((unsigned char)*q) ? ' ' : tolower((unsigned char)*q);
    while (n && b[n - 1] == ' ') n--;
    b[n] = 0;
    for (int i = 0; i < NTDEFS && !t; i++)
        if (!strcmp(b, tdefs[i].name)) t = tdefs[i].type, *prec = tdefs[i].prec;
    if (!t) { /* SQLite's affinity rules */
        t = strstr(b, "int") ? tBIGINT : strstr(b, "blob") ? tBLOB
          : (strstr(b, "real") || strstr(b, "floa") || strstr(b, "doub")) ? tDOUBLE : tVARCHAR;
        *prec = t == tBIGINT ? 19 : t == tDOUBLE ? 15 : VMAX;
    }
    const char *par = strchr(decl, '(');
    if (par && sscanf(par + 1, "%d , %d", &p, &s) >= 1 && p > 0) *prec = p > VMAX ? VMAX : p;
    *scale = t == tDECIMAL ? s : 0;
    return t;
}

/* ---- value encodings ---- */
static int32_t days_from_civil(int y, int m, int d)
{
    y -= m <= 2;
    int era = (y >= 0 ? y : y - 399) / 400, yoe = y - era * 400;
    int doy = (153 * (m + (m > 2 ? -3 : 9)) + 2) / 5 + d - 1;
    return era * 146097 + yoe * 365 + yoe / 4 - yoe / 100 + doy - 719468 + 719163;
}

static void civil_from_days(int32_t n, int *y, int *m, int *d)
{
    int z = n - 719163 + 719468, era = (z >= 0 ? z : z - 146096) / 146097, doe = z - era * 146097;
    int yoe = (doe - doe / 1460 + doe / 36524 - doe / 146096) / 365;
    int doy = doe - (365 * yoe + yoe / 4 - yoe / 100), mp = (5 * doy + 2) / 153;
    *d = doy - (153 * mp + 2) / 5 + 1;
    *m = mp < 10 ? mp + 3 : mp - 9;
    *y = yoe + era * 400 + (*m <= 2);
}

static int fmt_date(char *o, int32_t day)
{
    int y, m, d;
    civil_from_days(day, &y, &m, &d);
    return sprintf(o, "%04d-%02d-%02d", y, m, d);
}

static int fmt_time(char *o, int32_t t)
{
    int n = sprintf(o, "%02d:%02d:%02d", t / 36000000, t / 600000 % 60, t / 10000 % 60);
    if (t % 10000) {
        n += sprintf(o + n, ".%04d", t % 10000);
        while (o[n - 1] == '0') o[--n] = 0;
    }
    return n;
}

/* Parses "YYYY-MM-DD", "HH:MM:SS[.f]" or both joined by ' ' or 'T'; what is missing stays 0. */
static int parse_dt(const char *s, int32_t *date, int32_t *time)
{
    int y, m, d, h, mi, se, n = 0, ok = 0;
    *date = *time = 0;
    while (isspace((unsigned char)*s)) s++;
    if (sscanf(s, "%d-%d-%d%n", &y, &m, &d, &n) == 3 && y > 0 && y < 10000 && m >= 1 && m <= 12
        && d >= 1 && d <= 31) {
        *date = days_from_civil(y, m, d);
        s += n, ok = 1;
        if (*s == ' ' || *s == 'T') s++;
    }
    n = 0;
    if (sscanf(s, "%d:%d:%d%n", &h, &mi, &se, &n) == 3 && h >= 0 && h < 24 && mi >= 0 && mi < 60
        && se >= 0 && se < 60) {
        int f = 0, k = 0;
        if (s[n] == '.')
            for (s += n + 1; isdigit((unsigned char)*s); s++, k++)
                if (k < 4) f = f * 10 + *s - '0';
        for (; k < 4; k++) f *= 10;
        *time = ((h * 60 + mi) * 60 + se) * 10000 + f;
        ok |= 2;
    }
    return ok;
}

static void fmt_guid(char *o, const uint8_t *b)
{
    for (int i = 0; i < 16; i++) o += sprintf(o, "%s%02x", i == 4 || i == 6 || i == 8 || i == 10 ? "-" : "", b[i]);
}

static int parse_guid(const char *s, uint8_t *b)
{
    int n = 0;
    for (; *s && n < 33; s++) {
        if (*s == '-' || *s == '{' || *s == '}') continue;
        if (!isxdigit((unsigned char)*s)) return 0;
        int v = isdigit((unsigned char)*s) ? *s - '0' : (tolower((unsigned char)*s) - 'a' + 10);
        if (n % 2) b[n / 2] |= v; else b[n / 2] = v << 4;
        n++;
    }
    return n == 32;
}

/* Decimal text (with an optional exponent, as SQLite prints reals) to the 37-byte BCD. */
static void dec_from_text(const char *s, uint8_t *b)
{
    uint8_t dg[64];
    int nd = 0, scale = 0, dot = 0, neg = 0;
    memset(b, 0, 37);
    b[3] = 1;
    while (isspace((unsigned char)*s)) s++;
    if (*s == '-' || *s == '+') neg = *s++ == '-';
    for (; *s; s++) {
        if (*s == '.' && !dot) { dot = 1; continue; }
        if (!isdigit((unsigned char)*s)) break;
        if (nd == 0 && *s == '0') { scale += dot; continue; }
        if (nd < 40) { dg[nd++] = *s - '0'; scale += dot; } else if (!dot) scale--;
    }
    if (*s == 'e' || *s == 'E') scale -= atoi(s + 1);
    for (; scale < 0 && nd < 40; scale++) dg[nd++] = 0;
    while (nd && scale > 0 && (dg[nd - 1] == 0 || nd > 28 || scale > 28)) nd--, scale--;
    if (!nd || scale < 0 || nd > 32) return;
    b[0] = nd;
    b[1] = (uint8_t)(nd - scale);
    b[3] = neg ? 0xFF : 1;
    memcpy(b + 5, dg, nd);
}

static void dec_to_text(const uint8_t *b, char *o)
{
    int nd = b[0], intd = (int8_t)b[1];
    if (!nd || nd > 32) { strcpy(o, "0"); return; }
    if (b[3] == 0xFF) *o++ = '-';
    if (intd <= 0) { *o++ = '0'; *o++ = '.'; for (; intd < 0; intd++) *o++ = '0'; }
    for (int i = 0; i < nd; i++) {
        if (i == intd && i) *o++ = '.';
        *o++ = '0' + b[5 + i] % 10;
    }
    for (int i = nd; i < intd; i++) *o++ = '0';
    *o = 0;
}

/* ---- errors ---- */
static const struct { int rc; const char *text; int code; } emap[] = {
    { SQLITE_CONSTRAINT_UNIQUE, 0, errDUPLICATE }, { SQLITE_CONSTRAINT_PRIMARYKEY, 0, errDUPLICATE },
    { SQLITE_CONSTRAINT_FOREIGNKEY, 0, errREFINTEGRITY }, { SQLITE_CONSTRAINT_NOTNULL, 0, errNOTNULL },
    { SQLITE_BUSY, 0, errTIMEOUT }, { SQLITE_LOCKED, 0, errTIMEOUT }, { SQLITE_READONLY, 0, errREADONLY },
    { SQLITE_RANGE, 0, errPARNUMBER }, { SQLITE_MISMATCH, 0, errTYPEMISMATCH },
    { SQLITE_NOMEM, 0, errNOMEMORY }, { SQLITE_CANTOPEN, 0, errNODB },
    { SQLITE_ERROR, "syntax error", errSYNTAX }, { SQLITE_ERROR, "incomplete input", errSYNTAX },
    { SQLITE_ERROR, "unrecognized token", errSYNTAX }, { SQLITE_ERROR, "no such table", errTABNOTFOUND },
    { SQLITE_ERROR, "no such column", errCOLNOTFOUND }, { SQLITE_ERROR, "already exists", errDUPTABNAME },
};
/* name, SQLSTATE and message of the codes above, as the provider's table has them (RsqlErrors.cs) */
static const struct { int code; const char *name, *state, *msg; } etext[] = {
    { -2, "errSQLERROR", "RX002", "internal SQL error" },
    { errSYNTAX, "errSYNTAX", "42000", "syntax error" },
    { errDUPTABNAME, "errDUPTABNAME", "42S21", "table with the same name already been created" },
    { errTABNOTFOUND, "errTABNOTFOUND", "42S02", "table not found" },
    { errDATETIMEOVF, "errDATETIMEOVF", "22008", "date/time value overflow" },
    { errNOMEMORY, "errNOMEMORY", "HY013", "insufficent memory available for operation" },
    { errNODB, "errNODB", "42000", "database does not exist" },
    { errCOLNUMBER, "errCOLNUMBER", "07009", "invalid descriptor index (column number)" },
    { errPARNUMBER, "errPARNUMBER", "07009", "invalid descriptor index (parameter number)" },
    { errFCNSEQ, "errFCNSEQ", "HY010", "function sequence error" },
    { errTRACTIVE, "errTRACTIVE", "25000", "transaction is active" },
    { errRDMERROR, "errRDMERROR", "RX007", "RDM runtime error" },
    { errDBNOTOPEN, "errDBNOTOPEN", "42000", "database not open" },
    { errNOTNULL, "errNOTNULL", "42000", "must specify value for column" },
    { errCOLNOTFOUND, "errCOLNOTFOUND", "42S22", "column name not found" },
    { errREFINTEGRITY, "errREFINTEGRITY", "23000", "referential integrity error" },
    { errTYPEMISMATCH, "errTYPEMISMATCH", "42000", "data type mismatch" },
    { errDUPLICATE, "errDUPLICATE", "42000", "duplicate primary/unique key value" },
    { errREADONLY, "errREADONLY", "RX014", "operation is read only" },
    { errINVTXTYPE, "errINVTXTYPE", "HY012", "invalid transaction operation code" },
    { errTIMEOUT, "errTIMEOUT", "HYT00", "timeout expired" },
    { errNAMEDPARAM, "errNAMEDPARAM", "07009", "named parameter not found" },
};

void eng_error_msg(int code, const char **name, const char **state, const char **msg)
{
    int k = 0;   /* an undefined code gets errSQLERROR's text, as in the provider */
    for (size_t i = 0; i < sizeof etext / sizeof *etext; i++)
        if (etext[i].code == code) k = (int)i;
    *name = etext[k].name, *state = etext[k].state, *msg = etext[k].msg;
}

static int fail(char *err, int code, const char *msg)
{
    size_t n = strlen(msg) < 511 ? strlen(msg) : 511;
    while (n && n < strlen(msg) && (msg[n] & 0xC0) == 0x80) n--; /* never cut a UTF-8 character */
    memcpy(err, msg, n), err[n] = 0;
    return code;
}

static int sql_fail(char *err, sqlite3 *db, int rc)
{
    const char *m = db ? sqlite3_errmsg(db) : sqlite3_errstr(rc);
    int x = db ? sqlite3_extended_errcode(db) : rc, code = errRDMERROR;
    for (int i = (int)(sizeof emap / sizeof *emap) - 1; i >= 0; i--)
        if ((emap[i].rc == x || emap[i].rc == (x & 0xFF)) && (!emap[i].text || strstr(m, emap[i].text)))
            code = emap[i].code;
    return fail(err, code, m);
}

const char *eng_error_text(uint64_t h)
{
    void *p = eng_handle(h, H_CONN);
    if (p) return ((eng_conn *)p)->err;
    p = eng_handle(h, H_STMT);
    return p ? ((eng_stmt *)p)->err : NULL;
}

/* ---- catalog ---- */
static const char sys_tables[] =
    "CREATE TEMP TABLE \"sys$table\"(dbname varchar(128), name varchar(128), type varchar(16));"
    "CREATE TEMP TABLE \"sys$column\"(dbname varchar(128), tabname varchar(128), name varchar(128),"
    " colno smallint, ado_type varchar(32), nullable boolean);"
    "CREATE TEMP TABLE \"sys$key\"(dbname varchar(128), tabname varchar(128), name varchar(128),"
    " is_primary boolean, colname varchar(128), colno smallint);"
    "CREATE TEMP TABLE \"sys$fkey\"(fkdbname varchar(128), fktabname varchar(128),"
    " fk_name varchar(128), pktabname varchar(128), pk_name varchar(128), update_rule varchar(16),"
    " delete_rule varchar(16), fkcolname varchar(128), key_seq smallint);"
    "CREATE TEMP TABLE \"sys$type_ado\"(type_name varchar(32), data_type integer,"
    " column_size bigint, create_format varchar(32), create_parameters varchar(32),"
    " ado_type varchar(32), auto_increment boolean, best_match boolean, case_sensitive boolean,"
    " fixed_length boolean, fixed_prec_scale boolean, long_type boolean, nullable boolean,"
    " searchable boolean, searchable_like boolean, unsigned boolean, max_scale smallint,"
    " min_scale smallint, concurrency_type boolean, supports_literals boolean,"
    " literal_prefix varchar(8), literal_suffix varchar(8));";

static const char sys_refresh[] =
    "DELETE FROM temp.\"sys$table\"; DELETE FROM temp.\"sys$column\";"
    "DELETE FROM temp.\"sys$key\"; DELETE FROM temp.\"sys$fkey\";"
    "INSERT INTO temp.\"sys$table\" SELECT %Q, name, upper(type) FROM main.sqlite_master"
    " WHERE type IN ('table','view') AND name NOT LIKE 'sqlite!_%%' ESCAPE '!';"
    "INSERT INTO temp.\"sys$column\" SELECT %Q, t.name, p.name, p.cid + 1, rdm_adotype(p.type),"
    " p.\"notnull\" = 0 AND p.pk = 0 FROM temp.\"sys$table\" t, pragma_table_info(t.name, 'main') p;"
    "INSERT INTO temp.\"sys$key\" SELECT %Q, t.name, 'PK_' || t.name, 1, p.name, p.pk"
    " FROM temp.\"sys$table\" t, pragma_table_info(t.name, 'main') p WHERE p.pk > 0;"
    "INSERT INTO temp.\"sys$key\" SELECT %Q, t.name, i.name, 0, c.name, c.seqno + 1"
    " FROM temp.\"sys$table\" t, pragma_index_list(t.name, 'main') i,"
    " pragma_index_info(i.name, 'main') c WHERE i.origin <> 'pk';"
    "INSERT INTO temp.\"sys$fkey\" SELECT %Q, t.name, 'FK_' || t.name || '_' || f.id, f.\"table\","
    " 'PK_' || f.\"table\", f.on_update, f.on_delete, f.\"from\", f.seq + 1"
    " FROM temp.\"sys$table\" t, pragma_foreign_key_list(t.name, 'main') f;";

static void adotype_fn(sqlite3_context *ctx, int argc, sqlite3_value **argv)
{
    short prec, scale;
    int t = decl_type((const char *)sqlite3_value_text(argv[0]), &prec, &scale);
    (void)argc;
    sqlite3_result_text(ctx, ado[t ? t : tVARCHAR], -1, SQLITE_STATIC);
}

static void sys_setup(sqlite3 *db)
{
    sqlite3_create_function(db, "rdm_adotype", 1, SQLITE_UTF8, NULL, adotype_fn, NULL, NULL);
    sqlite3_exec(db, sys_tables, NULL, NULL, NULL);
    for (int t = tCHAR; t <= tBLOB; t++) {
        int i = 0, sized = t <= tVARBINARY;
        char cf[40];
        while (tdefs[i].type != t) i++;
        snprintf(cf, sizeof cf, sized ? "%s({0})" : t == tDECIMAL ? "%s({0},{1})" : "%s", tdefs[i].name);
        char *q = sqlite3_mprintf("INSERT INTO temp.\"sys$type_ado\" VALUES(%Q, %d, %d, %Q, %Q, %Q,"
            " %d, 1, %d, %d, 0, %d, 1, %d, %d, 0, %s, %s, 0, 1, %Q, %Q)", tdefs[i].name, t,
            tdefs[i].prec, cf, sized ? "length" : t == tDECIMAL
            ? "precision,scale" : NULL, ado[t], t == tROWID, is_text(t),
            !is_lob(t) && t != tVARCHAR && t != tWVARCHAR && t != tVARBINARY, is_lob(t),
            !is_lob(t), is_text(t), t == tDECIMAL ? "28" : "NULL", t == tDECIMAL ? "0" : "NULL",
            is_text(t) ? "'" : NULL, is_text(t) ? "'" : NULL);
        sqlite3_exec(db, q, NULL, NULL, NULL);
        sqlite3_free(q);
    }
}

static void sys_refresh_run(eng_conn *c)
{
    const char *n = c->dbname;
    char *q = sqlite3_mprintf(sys_refresh, n, n, n, n, n);
    sqlite3_exec(c->db, q, NULL, NULL, NULL);
    sqlite3_free(q);
}

/* convert(e, boolean) -> (e), outside quotes; the rest of the text is kept as it is. */
static char *rewrite(const char *q)
{
    size_t n = strlen(q), o = 0;
    char *r = malloc(n + 1);
    for (size_t i = 0; r && i < n;) {
        if (q[i] == '\'' || q[i] == '"') {
            char qc = q[i];
            do r[o++] = q[i++]; while (i < n && q[i] != qc);
            if (i < n) r[o++] = q[i++];
            continue;
        }
        if (!strncasecmp(q + i, "convert", 7) && (!i || !(isalnum((unsigned char)q[i - 1]) || q[i - 1] == '_' || q[i - 1] == '$'))) {
            size_t j = i + 7, k, comma = 0;
            int depth = 0;
            while (j < n && isspace((unsigned char)q[j])) j++;
            for (k = j; j < n && q[j] == '(' && k < n; k++) {
                if (q[k] == '\'' || q[k] == '"') { char qc = q[k]; while (++k < n && q[k] != qc); continue; }
                if (q[k] == '(') depth++;
                else if (q[k] == ')' && !--depth) break;
                else if (q[k] == ',' && depth == 1) comma = k;
            }
            if (comma && k < n) {
                size_t a = comma + 1, b = k;
                while (a < b && isspace((unsigned char)q[a])) a++;
                while (b > a && isspace((unsigned char)q[b - 1])) b--;
                if (b - a == 7 && !strncasecmp(q + a, "boolean", 7)) {
                    char *in = strndup(q + j + 1, comma - j - 1), *rin = in ? rewrite(in) : NULL;
                    if (rin) o += sprintf(r + o, "(%s)", rin);
                    free(in), free(rin);
                    i = k + 1;
                    continue;
                }
            }
        }
        r[o++] = q[i++];
    }
    if (r) r[o] = 0;
    return r;
}

/* ---- connections ---- */
int eng_alloc_conn(const char *root, uint64_t *h)
{
    eng_conn *c = calloc(1, sizeof *c);
    if (!c) return errNOMEMORY;
    c->root = root ? strdup(root) : NULL;
    c->autocommit = 1, c->datefmt = 2, c->datesep = '-', c->timeout = 10;
    if (!(c->h = *h = h_add(H_CONN, c))) { free(c->root), free(c); return errNOMEMORY; }
    return 0;
}

static void drop_stmt(eng_stmt *s)
{
    sqlite3_finalize(s->st);
    s->st = NULL;
    free(s->tail), free(s->dt);
    s->tail = NULL, s->dt = NULL;
    s->ncols = s->nparams = s->nlob = 0, s->state = S_IDLE, s->rows = 0;
}

int eng_close_db(eng_conn *c, const char *name)
{
    if (name && c->dbname && strcmp(name, c->dbname)) return 0;
    each_stmt(c, NULL, drop_stmt);
    sqlite3_close_v2(c->db);
    free(c->dbname);
    c->db = NULL, c->dbname = NULL;
    return 0;
}

int eng_open_db(eng_conn *c, const char *name, const char *mode)
{
    eng_close_db(c, NULL);
    if (!name || !*name) return 0;
    char *base = strndup(name, strcspn(name, "@"));
    char *path = sqlite3_mprintf(c->root && *c->root && *base != '/' ? "%s/%s" : "%.0s%s", c->root ? c->root : "", base);
    int ro = mode && !strcmp(mode, "r");
    int rc = sqlite3_open_v2(path, &c->db, ro ? SQLITE_OPEN_READONLY : SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE, NULL);
    sqlite3_free(path);
    if (rc) {
        rc = sql_fail(c->err, c->db, rc);
        sqlite3_close_v2(c->db);
        c->db = NULL;
        free(base);
        return rc;
    }
    c->dbname = base;
    eng_set_timeout(c, c->timeout);
    sqlite3_exec(c->db, ro ? "PRAGMA foreign_keys=ON" : "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON", NULL, NULL, NULL);
    sys_setup(c->db);
    return 0;
}

int eng_free_conn(uint64_t h)
{
    eng_conn *c = eng_handle(h, H_CONN);
    if (!c) return errINVHANDLE;
    while (c->stmts) eng_free_stmt(c->stmts->h);
    eng_close_db(c, NULL);
    h_del(h);
    free(c->root), free(c);
    return 0;
}

/* Closes a statement's cursor (the next Fetch finds no more rows). */
static void end_cursor(eng_stmt *s)
{
    if (s->st && s->state != S_IDLE) sqlite3_reset(s->st), s->state = S_DONE;
}

void eng_set_timeout(eng_conn *c, int seconds)
{
    c->timeout = seconds;
    if (c->db) sqlite3_busy_timeout(c->db, seconds < 0 ? 0x7fffffff : seconds * 1000);
}

int eng_trans_status(eng_conn *c)
{
    return !c->db || sqlite3_get_autocommit(c->db) ? 0 : c->rdonly ? 2 : 1;
}

int eng_transact(eng_conn *c, int type, int rdonly, const char *id)
{
    char *q = NULL;
    int active = c->db && !sqlite3_get_autocommit(c->db);
    if (!c->db) return fail(c->err, errDBNOTOPEN, "no database is open");
    switch (type) {
    case sqlSTART:
        if (active && c->autocommit) return fail(c->err, errTRACTIVE, "a transaction is already active");
        if (active) return 0;   /* autocommit off: the implicit transaction is the one */
        q = sqlite3_mprintf(rdonly ? "BEGIN" : "BEGIN IMMEDIATE");
        break;
    case sqlCOMMIT:
        if (!active) return errTRNOTACT;
        q = sqlite3_mprintf("COMMIT");
        break;
    case sqlROLLBACK:
        if (!active) return errTRNOTACT;
        q = id && *id ? sqlite3_mprintf("ROLLBACK TO \"%w\"", id) : sqlite3_mprintf("ROLLBACK");
        break;
    case sqlSAVEPOINT: q = sqlite3_mprintf("SAVEPOINT \"%w\"", id ? id : ""); break;
    case sqlRELEASE: q = sqlite3_mprintf("RELEASE \"%w\"", id ? id : ""); break;
    default: return fail(c->err, errINVTXTYPE, "invalid transaction type");
    }
    if (type == sqlCOMMIT || (type == sqlROLLBACK && !(id && *id))) each_stmt(c, NULL, end_cursor);
    int rc = sqlite3_exec(c->db, q, NULL, NULL, NULL);
    sqlite3_free(q);
    return rc ? sql_fail(c->err, c->db, rc) : 0;
}

/* ---- statements ---- */
int eng_alloc_stmt(eng_conn *c, uint64_t *h)
{
    eng_stmt *s = calloc(1, sizeof *s);
    if (!s) return errNOMEMORY;
    s->c = c, s->curlob = -1;
    if (!(s->h = *h = h_add(H_STMT, s))) { free(s); return errNOMEMORY; }
    pthread_mutex_lock(&mu);
    s->next = c->stmts, c->stmts = s;
    pthread_mutex_unlock(&mu);
    snprintf(s->cursor, sizeof s->cursor, "CURSOR%llu", (unsigned long long)s->h);
    return 0;
}

int eng_free_stmt(uint64_t h)
{
    eng_stmt *s = eng_handle(h, H_STMT);
    if (!s) return errINVHANDLE;
    h_del(h);
    pthread_mutex_lock(&mu);
    for (eng_stmt **pp = &s->c->stmts; *pp; pp = &(*pp)->next)
        if (*pp == s) { *pp = s->next; break; }
    pthread_mutex_unlock(&mu);
    drop_stmt(s);
    free(s->lob), free(s->buf), free(s);
    return 0;
}

int eng_close_stmt(eng_stmt *s)
{
    if (s->st) sqlite3_reset(s->st), sqlite3_clear_bindings(s->st);
    s->state = S_IDLE, s->nlob = 0, s->curlob = -1, s->nassign = 0;
    return 0;
}

static const struct { const char *word; int type; } kw[] = {
    { "select", sqlSELECT }, { "with", sqlSELECT }, { "values", sqlSELECT }, { "insert", sqlINSERT },
    { "replace", sqlINSERT }, { "update", sqlUPDATE }, { "delete", sqlDELETE }, { "create", sqlDDL },
    { "drop", sqlDDL }, { "alter", sqlDDL }, { "begin", sqlSTART }, { "commit", sqlCOMMIT },
    { "end", sqlCOMMIT }, { "rollback", sqlROLLBACK }, { "savepoint", sqlSAVEPOINT },
    { "release", sqlRELEASE },
};

int eng_prepare(eng_stmt *s, const char *sql)
{
    eng_conn *c = s->c;
    sqlite3_stmt *st = NULL;
    const char *tail;
    if (!c->db) return fail(s->err, errDBNOTOPEN, "no database is open");
    char *q = rewrite(sql ? sql : "");
    if (!q) return errNOMEMORY;
    int rc = sqlite3_prepare_v2(c->db, q, -1, &st, &tail);
    if (rc || !st) {
        free(q);
        return rc ? sql_fail(s->err, c->db, rc) : fail(s->err, errSYNTAX, "empty statement");
    }
    drop_stmt(s);
    s->st = st;
    s->tail = strspn(tail, " \t\r\n;") < strlen(tail) ? strdup(tail) : NULL;
    s->sys = strcasestr(q, "sys$") != NULL;
    s->ncols = sqlite3_column_count(st);
    s->nparams = sqlite3_bind_parameter_count(st);
    s->named = 0;
    for (int i = 1; i <= s->nparams; i++) {
        const char *n = sqlite3_bind_parameter_name(st, i);
        s->named |= n && *n != '?';
    }
    s->type = s->ncols ? sqlSELECT : sqlNOSTMT;
    const char *w = q + strspn(q, " \t\r\n(");
    for (size_t i = 0; !s->ncols && i < sizeof kw / sizeof *kw; i++)
        if (!strncasecmp(w, kw[i].word, strlen(kw[i].word)) && !isalnum((unsigned char)w[strlen(kw[i].word)]))
            s->type = kw[i].type;
    free(q);
    s->dt = calloc(4 * (s->ncols + 1), sizeof(short));
    if (!s->dt) return errNOMEMORY;
    s->prec = s->dt + s->ncols + 1, s->scale = s->prec + s->ncols + 1, s->null = s->scale + s->ncols + 1;
    for (int i = 0; i < s->ncols; i++) {
        const char *tab = sqlite3_column_table_name(st, i);
        int notnull = 0, pk = 0;
        s->dt[i] = decl_type(sqlite3_column_decltype(st, i), &s->prec[i], &s->scale[i]);
        if (tab) sqlite3_table_column_metadata(c->db, sqlite3_column_database_name(st, i), tab,
                                               sqlite3_column_origin_name(st, i), NULL, NULL, &notnull, &pk, NULL);
        s->null[i] = !notnull && !pk;
    }
    return 0;
}

/* An expression column takes its type from its first non-null value. */
static void learn_types(eng_stmt *s)
{
    static const short cls[][2] = { { 0, 0 }, { tBIGINT, 19 }, { tDOUBLE, 15 }, { tVARCHAR, VMAX },
                                    { tVARBINARY, VMAX }, { 0, 0 } };
    for (int i = 0; i < s->ncols; i++)
        if (!s->dt[i]) {
            int k = sqlite3_column_type(s->st, i);
            s->dt[i] = cls[k][0], s->prec[i] = cls[k][1];
        }
}

static int step(eng_stmt *s)
{
    int rc = sqlite3_step(s->st);
    if ((rc & 0xFF) == SQLITE_LOCKED) { /* e.g. DROP TABLE under an open cursor: close the others */
        sqlite3_reset(s->st);
        each_stmt(s->c, s, end_cursor);
        rc = sqlite3_step(s->st);
    }
    if (rc == SQLITE_ROW) learn_types(s);
    return rc;
}

static int run(eng_stmt *s)
{
    eng_conn *c = s->c;
    if (s->sys) sys_refresh_run(c);
    if (!c->autocommit && sqlite3_get_autocommit(c->db)) sqlite3_exec(c->db, "BEGIN", NULL, NULL, NULL);
    sqlite3_int64 before = sqlite3_total_changes64(c->db);
    s->nassign = 0;
    int rc = step(s);
    if (rc == SQLITE_DONE && s->tail) {
        char *err = NULL;
        if (sqlite3_exec(c->db, s->tail, NULL, NULL, &err)) rc = SQLITE_ERROR;
        sqlite3_free(err);
    }
    if (rc != SQLITE_ROW && rc != SQLITE_DONE) {
        int e = sql_fail(s->err, c->db, rc);
        sqlite3_reset(s->st);
        s->state = S_IDLE;
        return e;
    }
    s->state = rc == SQLITE_ROW ? S_PENDING : S_DONE;
    s->rows = s->ncols ? 0 : (uint64_t)(sqlite3_total_changes64(c->db) - before);
    return 0;
}

int eng_execute(eng_stmt *s)
{
    if (!s->st) return fail(s->err, errFCNSEQ, "statement not prepared");
    if (s->state != S_IDLE) sqlite3_reset(s->st), s->state = S_IDLE;
    if (s->nlob) { s->curlob = -1; return errNEEDDATA; }
    return run(s);
}

int eng_param_data(eng_stmt *s, uint16_t *parno)
{
    *parno = 0;
    if (!s->st || !s->nlob) return fail(s->err, errFCNSEQ, "no data-at-exec parameter pending");
    if (s->curlob >= 0) {
        eng_lobpar *l = &s->lob[s->curlob];
        if (l->kind == tBLOB) sqlite3_bind_blob(s->st, l->idx, s->blen ? s->buf : "", s->blen, SQLITE_TRANSIENT);
        else sqlite3_bind_text(s->st, l->idx, s->blen ? s->buf : "", s->blen, SQLITE_TRANSIENT);
    }
    s->blen = 0;
    if (++s->curlob < s->nlob) { *parno = s->lob[s->curlob].parno; return errNEEDDATA; }
    s->nlob = 0, s->curlob = -1;
    return run(s);
}

/* tag: the SqlType sent with the chunk (tNULL ends a CLOB), or 0 when not known (native). */
int eng_put_data(eng_stmt *s, int tag, const void *p, uint32_t n)
{
    if (s->curlob < 0 || s->curlob >= s->nlob) return fail(s->err, errFCNSEQ, "no data-at-exec parameter pending");
    if (tag == tNULL || (!tag && s->lob[s->curlob].kind == tCLOB && n == 1 && !*(const char *)p)) return 0;
    if (s->blen + n > s->bcap) {
        char *b = realloc(s->buf, (s->blen + n) * 2);
        if (!b) return errNOMEMORY;
        s->buf = b, s->bcap = (s->blen + n) * 2;
    }
    memcpy(s->buf + s->blen, p, n);
    s->blen += n;
    return 0;
}

int eng_bind(eng_stmt *s, const char *name, int parno, const rdm_value *v)
{
    char t[64];
    int idx = 0, rc = 0;
    if (!s->st) return fail(s->err, errFCNSEQ, "statement not prepared");
    if (s->state != S_IDLE) sqlite3_reset(s->st), s->state = S_IDLE;
    s->nassign++;
    if (name && *name) {
        idx = sqlite3_bind_parameter_index(s->st, name);
        for (const char *pre = ":@$"; !idx && *pre && !strchr(":@$?", *name); pre++) {
            snprintf(t, sizeof t, "%c%s", *pre, name);
            idx = sqlite3_bind_parameter_index(s->st, t);
        }
        if (!idx && s->named) return fail(s->err, errNAMEDPARAM, "no parameter of that name");
    }
    if (!idx) idx = parno ? parno : s->nassign;
    if (idx < 1 || idx > s->nparams) return fail(s->err, errPARNUMBER, "invalid parameter number");
    switch (v->type) {
    case tNULL: rc = sqlite3_bind_null(s->st, idx); break;
    case tVARCHAR: case tWVARCHAR: rc = sqlite3_bind_text(s->st, idx, v->p ? v->p : "", v->n, SQLITE_TRANSIENT); break;
    case tVARBINARY: rc = sqlite3_bind_blob(s->st, idx, v->p ? v->p : "", v->n, SQLITE_TRANSIENT); break;
    case tTINYINT: case tSMALLINT: case tINTEGER: case tBIGINT: rc = sqlite3_bind_int64(s->st, idx, v->i); break;
    case tREAL: case tDOUBLE: rc = sqlite3_bind_double(s->st, idx, v->d); break;
    case tDATE: case tTIME: case tTIMESTAMP: case tGUID: case tDECIMAL:
        if ((v->type == tDATE || v->type == tTIMESTAMP) && (v->date < 1 || v->date > 3652059))
            return fail(s->err, errDATETIMEOVF, "date out of range");
        if ((uint32_t)v->time >= 864000000u) return fail(s->err, errDATETIMEOVF, "time out of range");
        if (v->type == tGUID) fmt_guid(t, v->b);
        else if (v->type == tDECIMAL) dec_to_text(v->b, t);
        else if (v->type == tTIME) fmt_time(t, v->time);
        else {
            int n = fmt_date(t, v->date);
            if (v->type == tTIMESTAMP) t[n] = ' ', fmt_time(t + n + 1, v->time);
        }
        rc = sqlite3_bind_text(s->st, idx, t, -1, SQLITE_TRANSIENT);
        break;
    case tBLOB: case tCLOB: {
        eng_lobpar *l = realloc(s->lob, (s->nlob + 1) * sizeof *l);
        if (!l) return errNOMEMORY;
        s->lob = l;
        s->lob[s->nlob++] = (eng_lobpar){ idx, v->type, (uint16_t)parno };
        rc = sqlite3_bind_null(s->st, idx);
        break;
    }
    default: return fail(s->err, errTYPEMISMATCH, "unsupported parameter type");
    }
    return rc ? sql_fail(s->err, s->c->db, rc) : 0;
}

int eng_fetch(eng_stmt *s)
{
    if (s->state == S_PENDING) { s->state = S_ROW; return 0; }
    if (s->state != S_ROW) return errNOMOREDATA;
    int rc = step(s);
    if (rc == SQLITE_ROW) return 0;
    s->state = S_DONE;
    return rc == SQLITE_DONE ? errNOMOREDATA : sql_fail(s->err, s->c->db, rc);
}

/* The current row's value of column col (1-based), converted to the column's SqlType; tNULL for
 * null and for text that does not parse as the column's date, time or GUID. */
int eng_column(eng_stmt *s, int col, rdm_value *v)
{
    memset(v, 0, sizeof *v);
    if (s->state != S_ROW) return fail(s->err, errFCNSEQ, "no current row");
    if (col < 1 || col > s->ncols) return fail(s->err, errCOLNUMBER, "invalid column number");
    sqlite3_stmt *st = s->st;
    int c = col - 1, t = s->dt[c] ? s->dt[c] : tVARCHAR, k = sqlite3_column_type(st, c);
    v->type = k == SQLITE_NULL ? tNULL : t;
    switch (v->type) {
    case tBINARY: case tVARBINARY: case tBLOB:
        v->p = sqlite3_column_blob(st, c);
        v->n = sqlite3_column_bytes(st, c);
        if (!v->p) v->p = "";
        break;
    case tBOOL: case tTINYINT: case tSMALLINT: case tINTEGER: case tBIGINT: case tROWID:
        v->i = sqlite3_column_int64(st, c);
        if (t == tBOOL) v->i = v->i != 0;
        v->d = (double)v->i;
        break;
    case tREAL: case tFLOAT: case tDOUBLE:
        v->d = sqlite3_column_double(st, c);
        v->i = (int64_t)v->d;
        break;
    case tDECIMAL: dec_from_text((const char *)sqlite3_column_text(st, c), v->b); break;
    case tDATE: case tTIME: case tTIMESTAMP: { /* text, or an integer day number / time */
        int ok = 3;
        if (k != SQLITE_INTEGER) ok = parse_dt((const char *)sqlite3_column_text(st, c), &v->date, &v->time);
        else if (t == tTIME) v->time = (int32_t)sqlite3_column_int64(st, c);
        else v->date = (int32_t)sqlite3_column_int64(st, c);
        if (v->time > 863999994) v->time = 863999990; /* would round up to 24:00 in the client */
        if (t == tTIME ? !(ok & 2) || v->time < 0 : !(ok & 1) || v->date < 1 || v->date > 3652059) v->type = tNULL;
        break;
    }
    case tGUID:
        if (k == SQLITE_BLOB && sqlite3_column_bytes(st, c) == 16) memcpy(v->b, sqlite3_column_blob(st, c), 16);
        else if (!parse_guid((const char *)sqlite3_column_text(st, c), v->b)) v->type = tNULL;
        break;
    case tNULL: break;
    default: /* text */
        v->p = (const char *)sqlite3_column_text(st, c);
        v->n = sqlite3_column_bytes(st, c);
        if (!v->p) v->p = "";
    }
    return 0;
}

int eng_describe(eng_stmt *s, int col, const char **name, short *type, short *prec, short *scale,
                 short *nullable)
{
    if (!s->st || col < 1 || col > s->ncols) return fail(s->err, errCOLNUMBER, "invalid column number");
    int c = col - 1;
    *name = sqlite3_column_name(s->st, c);
    if (!*name) *name = "";
    *type = s->dt[c] ? s->dt[c] : tVARCHAR;
    *prec = s->dt[c] ? s->prec[c] : VMAX;
    *scale = s->scale[c], *nullable = s->null[c];
    return 0;
}

int eng_table_name(eng_stmt *s, int col, const char **db, const char **tab)
{
    if (!s->st || col < 1 || col > s->ncols) return fail(s->err, errCOLNUMBER, "invalid column number");
    *tab = sqlite3_column_table_name(s->st, col - 1);
    *db = *tab && s->c->dbname ? s->c->dbname : "";
    if (!*tab) *tab = "";
    return 0;
}

static uint32_t u16len(unsigned char ch) { return (ch & 0xC0) == 0x80 ? 0 : ch >= 0xF0 ? 2 : 1; }

uint32_t eng_utf16_units(const char *p, uint32_t n)
{
    uint32_t u = 0;
    for (uint32_t i = 0; i < n; i++) u += u16len((unsigned char)p[i]);
    return u;
}

/* A chunk of a LOB column of the current row: up to want bytes (BLOB), or up to want UTF-16 units
 * in at most maxbytes bytes (CLOB, never splitting a character), from off. *total gets the whole
 * length; errNOMOREDATA past the end. */
int eng_lob(eng_stmt *s, int col, int type, uint32_t off, uint32_t want, uint32_t maxbytes,
            const char **p, uint32_t *bytes, uint32_t *units, uint32_t *total)
{
    rdm_value v;
    int rc = eng_column(s, col, &v);
    if (rc) return rc;
    if (v.type == tNULL) v.p = "", v.n = 0;
    *total = type == tBLOB ? v.n : eng_utf16_units(v.p, v.n);
    *p = v.p, *bytes = *units = 0;
    if (off >= *total) return want ? errNOMOREDATA : 0;
    if (type == tBLOB) {
        *p = v.p + off, *bytes = *units = want < v.n - off ? want : v.n - off;
        return 0;
    }
    uint32_t i = 0, u = 0, j;
    for (; i < v.n && u + u16len((unsigned char)v.p[i]) <= off; i++) u += u16len((unsigned char)v.p[i]);
    for (j = i, u = 0; j < v.n;) {
        unsigned char ch = (unsigned char)v.p[j];
        uint32_t len = ch >= 0xF0 ? 4 : ch >= 0xE0 ? 3 : ch >= 0xC0 ? 2 : 1, w = len == 4 ? 2 : 1;
        if (len > v.n - j) len = v.n - j;
        if (u + w > want || j - i + len > maxbytes) break;
        u += w, j += len;
    }
    *p = v.p + i, *bytes = j - i, *units = u;
    return 0;
}
