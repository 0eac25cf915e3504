/* Stand-in for the Cordel database engine's native library (librdmrsql-12.so), which can't be had
 * here: the rsql* API that Garrovia.Rdm declares in Sql/NativeMethods.cs (Host=local), over the
 * shared engine (engine.c). Written from the provider's code alone (engine-spec.md Part 2); not the
 * real engine. Handles are the engine's handle numbers; narrow strings are UTF-8, wide ones UTF-16.
 * A database name is a file in the document root given to rsqlTFSInitEx. */
#include "engine.h"
#include <pthread.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t E;
typedef struct { int32_t date, time; } timestampval_t;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } guid_t;

#define HN(x) ((uint64_t)(uintptr_t)(x))
#define CONN(x) eng_conn *c = eng_handle(HN(x), H_CONN); if (!c) return errINVHANDLE
#define STMT(x) eng_stmt *s = eng_handle(HN(x), H_STMT); if (!s) return errINVHANDLE

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static char *docroot;
static int inits;

/* UTF-8 to UTF-16: units written to out (at most max, never half a pair), or counted if !out. */
static uint32_t to16(const char *p, uint32_t n, uint16_t *out, uint32_t max)
{
    uint32_t u = 0;
    for (uint32_t i = 0; i < n;) {
        uint32_t ch = (uint8_t)p[i], k = ch >= 0xF0 ? 3 : ch >= 0xE0 ? 2 : ch >= 0xC0 ? 1 : 0;
        ch &= k ? 0x3F >> k : 0xFF;
        for (i++; k-- && i < n; i++) ch = ch << 6 | ((uint8_t)p[i] & 0x3F);
        uint32_t w = ch >= 0x10000 ? 2 : 1;
        if (out) {
            if (u + w > max) break;
            if (w == 2) out[u] = 0xD800 | (ch - 0x10000) >> 10, out[u + 1] = 0xDC00 | (ch & 0x3FF);
            else out[u] = (uint16_t)ch;
        }
        u += w;
    }
    return u;
}

/* NUL-terminated UTF-16 to a malloc'd UTF-8 string. */
static char *to8(const uint16_t *w, uint32_t *len)
{
    size_t n = 0, o = 0;
    while (w && w[n]) n++;
    char *r = malloc(n * 3 + 1);
    for (size_t i = 0; r && i < n; i++) {
        uint32_t ch = w[i];
        if (ch >= 0xD800 && ch < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            ch = 0x10000 + ((ch - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (ch < 0x80) r[o++] = (char)ch;
        else if (ch < 0x800) r[o++] = 0xC0 | ch >> 6, r[o++] = 0x80 | (ch & 0x3F);
        else if (ch < 0x10000) r[o++] = 0xE0 | ch >> 12, r[o++] = 0x80 | (ch >> 6 & 0x3F), r[o++] = 0x80 | (ch & 0x3F);
        else r[o++] = 0xF0 | ch >> 18, r[o++] = 0x80 | (ch >> 12 & 0x3F), r[o++] = 0x80 | (ch >> 6 & 0x3F), r[o++] = 0x80 | (ch & 0x3F);
    }
    if (r) r[o] = 0, *len = (uint32_t)o;
    return r;
}

/* Writes min(len, strlen(s)) bytes plus a NUL (len counts no NUL, engine-spec §4 item 6). */
static void putname(char *buf, uint16_t len, uint16_t *actual, const char *s)
{
    size_t n = strlen(s), m = n < len ? n : len;
    if (actual) *actual = (uint16_t)n;
    if (buf) memcpy(buf, s, m), buf[m] = 0;
}

/* ---- environment and connections ---- */
E rsqlTFSInitEx(const char *root, void *tparams, int32_t tfs_type)
{
    (void)tparams, (void)tfs_type;
    pthread_mutex_lock(&mu);
    if (root) free(docroot), docroot = strdup(root);
    inits++;
    pthread_mutex_unlock(&mu);
    return 0;
}

E rsqlTFSTerm(void)   /* counted against rsqlTFSInitEx; may run on the finalizer thread */
{
    pthread_mutex_lock(&mu);
    if (inits && !--inits) free(docroot), docroot = NULL;
    pthread_mutex_unlock(&mu);
    return 0;
}

E rsqlAllocConn(void **h)
{
    uint64_t n = 0;
    pthread_mutex_lock(&mu);
    E r = eng_alloc_conn(docroot, &n);
    pthread_mutex_unlock(&mu);
    *h = (void *)(uintptr_t)n;
    return r;
}

E rsqlFreeConn(void *h) { return eng_free_conn(HN(h)); }
E rsqlConnect(void *h, const char *tfsloc) { (void)tfsloc; CONN(h); (void)c; return 0; }
E rsqlDisconnect(void *h) { CONN(h); return eng_close_db(c, NULL); }
E rsqlOpenDB(void *h, const char *db, const char *mode) { CONN(h); return eng_open_db(c, db, mode); }
E rsqlCloseDB(void *h, const char *db) { CONN(h); return eng_close_db(c, db); }
E rsqlGetAutoCommit(void *h, int16_t *v) { CONN(h); *v = (int16_t)c->autocommit; return 0; }
E rsqlSetAutoCommit(void *h, int16_t v) { CONN(h); c->autocommit = v != 0; return 0; }
E rsqlGetDateFormat(void *h, int32_t *v) { CONN(h); *v = c->datefmt; return 0; }
E rsqlSetDateFormat(void *h, int32_t v) { CONN(h); c->datefmt = v; return 0; }
E rsqlGetDateSeparator(void *h, uint8_t *v) { CONN(h); *v = (uint8_t)c->datesep; return 0; }
E rsqlSetDateSeparator(void *h, uint8_t v) { CONN(h); c->datesep = (char)v; return 0; }
E rsqlSetTimeout(void *h, int32_t v) { CONN(h); eng_set_timeout(c, v); return 0; }
E rsqlSetReadOnlyTrmode(void *h, int16_t v) { CONN(h); c->rdonly = v != 0; return 0; }
E rsqlTransStatus(void *h, int32_t *v) { CONN(h); *v = eng_trans_status(c); return 0; }
E rsqlTransact(void *h, int32_t type, int16_t rdonly, const char *id) { CONN(h); return eng_transact(c, type, rdonly, id); }

char *rsqlGetErrorMsgEx(int32_t err, char **state, char **message)   /* the library keeps the strings */
{
    const char *n, *st, *m;
    eng_error_msg(err, &n, &st, &m);
    *state = (char *)st, *message = (char *)m;
    return (char *)n;
}

E rsqlGetErrorInfo(void *h, char *buf, int16_t len)   /* 0 even when the text is cut */
{
    const char *t = eng_error_text(HN(h));
    if (!t) return errINVHANDLE;
    if (buf && len > 0) putname(buf, (uint16_t)(len - 1), NULL, t);
    return 0;
}

/* ---- statements ---- */
E rsqlAllocStmtEx(void *hc, int16_t deferBlobs, void **hs)
{
    uint64_t n = 0;
    (void)deferBlobs;
    CONN(hc);
    E r = eng_alloc_stmt(c, &n);
    *hs = (void *)(uintptr_t)n;
    return r;
}

E rsqlCloseStmt(void *h) { STMT(h); return eng_close_stmt(s); }
E rsqlFreeStmt(void **h) { return eng_free_stmt(HN(*h)); }

static E prep(void *h, const char *q, int32_t *type, uint16_t *np, uint16_t *nc, int run)
{
    STMT(h);
    E r = eng_prepare(s, q);
    if (!r && run) r = eng_execute(s);
    if (!r) *type = s->type, *np = (uint16_t)s->nparams, *nc = (uint16_t)s->ncols;
    return r;
}
E rsqlPrepareEx(void *h, const char *q, int32_t *t, uint16_t *np, uint16_t *nc) { return prep(h, q, t, np, nc, 0); }
E rsqlExecDirectEx(void *h, const char *q, int32_t *t, uint16_t *np, uint16_t *nc) { return prep(h, q, t, np, nc, 1); }
E rsqlExecute(void *h) { STMT(h); return eng_execute(s); }
E rsqlParamData(void *h, uint16_t *parno, void *value) { (void)value; STMT(h); return eng_param_data(s, parno); }
E rsqlPutData(void *h, const uint8_t *data, uint32_t len) { STMT(h); return eng_put_data(s, 0, data ? (const void *)data : "", len); }
E rsqlMoreResults(void *h) { STMT(h); (void)s; return errNOMOREDATA; }
E rsqlGetRowCount(void *h, uint64_t *total) { STMT(h); *total = s->rows; return 0; }

E rsqlGetCursorName(void *h, char *name, uint16_t strmax, int16_t *len)
{
    STMT(h);
    if (len) *len = (int16_t)strlen(s->cursor);
    if (name && strmax) putname(name, strmax - 1, NULL, s->cursor);
    return 0;
}

E rsqlSetCursorName(void *h, const char *name)
{
    STMT(h);
    strncpy(s->cursor, name ? name : "", sizeof s->cursor - 1);
    return 0;
}

/* ---- parameters (parno 0: by name, or by assignment order) ---- */
static E bind(void *h, const char *name, uint16_t parno, rdm_value *v)
{
    STMT(h);
    return eng_bind(s, name, parno, v);
}
#define ASSIGN(fn, ctype, ty, set) \
    E fn(void *h, const char *name, uint16_t parno, ctype x) \
    { rdm_value v = { .type = ty }; set; return bind(h, name, parno, &v); }
ASSIGN(rsqlAssignInt8Param, int8_t, tTINYINT, v.i = x)
ASSIGN(rsqlAssignInt16Param, int16_t, tSMALLINT, v.i = x)
ASSIGN(rsqlAssignInt32Param, int32_t, tINTEGER, v.i = x)
ASSIGN(rsqlAssignInt64Param, int64_t, tBIGINT, v.i = x)
ASSIGN(rsqlAssignFloatParam, float, tREAL, v.d = x)
ASSIGN(rsqlAssignDoubleParam, double, tDOUBLE, v.d = x)
ASSIGN(rsqlAssignDateParam, int32_t, tDATE, v.date = x)
ASSIGN(rsqlAssignTimeParam, int32_t, tTIME, v.time = x)
ASSIGN(rsqlAssignTimestampParam, timestampval_t, tTIMESTAMP, v.date = x.date; v.time = x.time)
ASSIGN(rsqlAssignGuidParam, guid_t, tGUID, memcpy(v.b, &x, 16))
ASSIGN(rsqlAssignDecimalParam, const uint8_t *, tDECIMAL, if (x) memcpy(v.b, x, 37))

E rsqlAssignNullParam(void *h, const char *name, uint16_t parno) { rdm_value v = { .type = tNULL }; return bind(h, name, parno, &v); }
E rsqlAssignBlobParam(void *h, const char *name, uint16_t parno) { rdm_value v = { .type = tBLOB }; return bind(h, name, parno, &v); }
E rsqlAssignClobParam(void *h, const char *name, uint16_t parno) { rdm_value v = { .type = tCLOB }; return bind(h, name, parno, &v); }

E rsqlAssignStringParam(void *h, const char *name, uint16_t parno, const char *data, int32_t vallen)
{
    rdm_value v = { .type = tVARCHAR, .p = data ? data : "" };
    v.n = vallen > 0 ? (uint32_t)vallen : (uint32_t)strlen(v.p);
    return bind(h, name, parno, &v);
}

E rsqlAssignWStringParam(void *h, const char *name, uint16_t parno, const uint16_t *data, int32_t vallen)
{
    rdm_value v = { .type = tWVARCHAR };
    char *u = to8(data, &v.n);
    (void)vallen;
    if (!u) return errNOMEMORY;
    v.p = u;
    E r = bind(h, name, parno, &v);
    free(u);
    return r;
}

E rsqlAssignBinaryParam(void *h, const char *name, uint16_t parno, const uint8_t *data, int32_t vallen)
{
    rdm_value v = { .type = tVARBINARY, .p = data ? (const char *)data : "", .n = vallen > 0 ? (uint32_t)vallen : 0 };
    return bind(h, name, parno, &v);
}

/* ---- results (columns are 1-based) ---- */
E rsqlFetch(void *h, int32_t *result, uint16_t *nCols)
{
    STMT(h);
    E r = eng_fetch(s);
    if (!r) *nCols = (uint16_t)s->ncols;
    if (result) *result = r;
    return r;
}

static E col(void *h, uint16_t c, rdm_value *v)
{
    STMT(h);
    E r = eng_column(s, c, v);
    if (!v->p) v->p = "", v->n = 0;
    return r;
}
#define GETCOL(fn, ctype, set) \
    E fn(void *h, uint16_t c, ctype *d) \
    { rdm_value v; E r = col(h, c, &v); if (!r) { set; } return r; }
GETCOL(rsqlGetColumnType, int32_t, *d = v.type)
GETCOL(rsqlGetColumnInt8, int8_t, *d = (int8_t)v.i)
GETCOL(rsqlGetColumnInt16, int16_t, *d = (int16_t)v.i)
GETCOL(rsqlGetColumnInt32, int32_t, *d = (int32_t)v.i)
GETCOL(rsqlGetColumnInt64, int64_t, *d = v.i)
GETCOL(rsqlGetColumnFloat, float, *d = (float)v.d)
GETCOL(rsqlGetColumnDouble, double, *d = v.d)
GETCOL(rsqlGetColumnDate, uint32_t, *d = (uint32_t)v.date)
GETCOL(rsqlGetColumnTime, uint32_t, *d = (uint32_t)v.time)
GETCOL(rsqlGetColumnTimestamp, timestampval_t, d->date = v.date; d->time = v.time)
GETCOL(rsqlGetColumnGuid, uint8_t, memcpy(d, v.b, 16))
GETCOL(rsqlGetColumnDecimal, uint8_t, memcpy(d, v.b, 37))

/* Two passes: no buffer gives the length without the NUL, then a buffer of that much + 1. */
E rsqlGetColumnString(void *h, uint16_t c, char *data, uint32_t *length)
{
    rdm_value v;
    E r = col(h, c, &v);
    if (r) return r;
    if (data) {
        uint32_t m = *length ? (*length - 1 < v.n ? *length - 1 : v.n) : 0;
        memcpy(data, v.p, m), data[m] = 0;
    }
    *length = v.n;
    return 0;
}

E rsqlGetColumnWString(void *h, uint16_t c, uint16_t *data, uint32_t *length)
{
    rdm_value v;
    E r = col(h, c, &v);
    if (r) return r;
    if (data) data[*length ? to16(v.p, v.n, data, *length - 1) : 0] = 0;
    *length = to16(v.p, v.n, NULL, 0);
    return 0;
}

E rsqlGetColumnBinary(void *h, uint16_t c, uint8_t *data, uint32_t *length)
{
    rdm_value v;
    E r = col(h, c, &v);
    if (r) return r;
    if (data) memcpy(data, v.p, *length < v.n ? *length : v.n);
    *length = data && *length < v.n ? *length : v.n;
    return 0;
}

/* LOB chunks: *length in is the room (for CLOBs counting the NUL; a narrow CLOB's room is taken as
 * bytes), out what was written; with no buffer, the total length; 0 and errNOMOREDATA at the end. */
static E lob(void *h, uint16_t c, int type, uint32_t off, void *data, uint32_t *length)
{
    const char *p;
    uint32_t by, un, tot, want = !data || !*length ? 0 : type == tBLOB ? *length : *length - 1;
    STMT(h);
    E r = eng_lob(s, c, type, off, want, type == tCLOB ? want : UINT32_MAX, &p, &by, &un, &tot);
    if (r == errNOMOREDATA) by = un = 0;
    else if (r) return r;
    else if (!data) { *length = tot; return 0; }
    if (type == tBLOB) memcpy(data, p, by);
    else if (type == tCLOB) { if (*length) memcpy(data, p, by), ((char *)data)[by] = 0; }
    else if (*length) ((uint16_t *)data)[to16(p, by, data, un)] = 0;
    *length = un;
    return r;
}
E rsqlGetColumnBlob(void *h, uint16_t c, uint32_t off, uint8_t *d, uint32_t *len) { return lob(h, c, tBLOB, off, d, len); }
E rsqlGetColumnClob(void *h, uint16_t c, uint32_t off, char *d, uint32_t *len) { return lob(h, c, tCLOB, off, d, len); }
E rsqlGetColumnWClob(void *h, uint16_t c, uint32_t off, uint16_t *d, uint32_t *len) { return lob(h, c, tWCLOB, off, d, len); }

E rsqlGetColDescr(void *h, int16_t c, char *name, uint16_t len, uint16_t *actualLen, int32_t *type,
                  int16_t *width, int16_t *prec, int16_t *scale, int16_t *nullable)
{
    const char *n;
    short t, p, sc, nl;
    STMT(h);
    E r = eng_describe(s, c, &n, &t, &p, &sc, &nl);
    if (r) return r;
    putname(name, len, actualLen, n);
    if (type) *type = t;
    if (width) *width = p;
    if (prec) *prec = p;
    if (scale) *scale = sc;
    if (nullable) *nullable = nl;
    return 0;
}

E rsqlGetTableName(void *h, int16_t c, char *db, uint16_t lenDb, uint16_t *actDb, char *tab,
                   uint16_t lenTab, uint16_t *actTab)
{
    const char *d, *t;
    STMT(h);
    E r = eng_table_name(s, c, &d, &t);
    if (r) return r;
    putname(db, lenDb, actDb, d);
    putname(tab, lenTab, actTab, t);
    return 0;
}
