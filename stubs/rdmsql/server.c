/* Stand-in for the Cordel database engine's TCP server (rdmsqlserver), which can't be had here:
 * the provider's RPC protocol (Util/RPC.cs, Sql/RsqlTCP*.cs) over the shared engine (engine.c).
 * Written from the Garrovia.Rdm provider's code alone (engine-spec.md Part 1); not the real engine.
 * Usage: rdmsqlserver [port [data-folder]]   (port 21555 and the current folder by default; port 0
 * takes a free one). Listens on 127.0.0.1 and says on stderr where; one thread per socket; a
 * database name is a file in the data folder. */
#include "engine.h"
#include <arpa/inet.h>
#include <netinet/in.h>
#include <pthread.h>
#include <setjmp.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

static const char *root = ".";

typedef struct {
    int fd;
    uint8_t in[16384];
    size_t ip, il;
    uint8_t *out;
    size_t on, oc;
    void *tmp[8];          /* strings read for the current request */
    int ntmp;
    uint64_t *conns;       /* connections opened on this socket, freed at EOF */
    int nconns;
    jmp_buf eof;
} cli;

/* ---- reading (big-endian); EOF or a bad length ends the session ---- */
static void rd(cli *k, void *p, size_t n)
{
    for (uint8_t *d = p; n;) {
        if (k->ip == k->il) {
            ssize_t r = recv(k->fd, k->in, sizeof k->in, 0);
            if (r <= 0) longjmp(k->eof, 1);
            k->ip = 0, k->il = (size_t)r;
        }
        size_t m = k->il - k->ip < n ? k->il - k->ip : n;
        memcpy(d, k->in + k->ip, m);
        k->ip += m, d += m, n -= m;
    }
}

static uint64_t rdn(cli *k, int n)
{
    uint8_t b[8];
    uint64_t v = 0;
    rd(k, b, n);
    for (int i = 0; i < n; i++) v = v << 8 | b[i];
    return v;
}
#define R8() ((int8_t)rdn(k, 1))
#define R16() ((int16_t)rdn(k, 2))
#define R32() ((int32_t)rdn(k, 4))
#define R64() rdn(k, 8)

static char *rbytes(cli *k, uint32_t *len)   /* i32 N, N bytes; NUL-terminated copy */
{
    int32_t n = R32();
    if (n < 0 || n > (1 << 30) || k->ntmp == 8) longjmp(k->eof, 1);
    char *s = malloc((size_t)n + 1);
    if (!s) longjmp(k->eof, 1);
    k->tmp[k->ntmp++] = s;
    rd(k, s, (size_t)n);
    s[n] = 0;
    if (len) *len = (uint32_t)n;
    return s;
}

/* ---- writing: the reply is built whole, then sent with one send ---- */
static void wr(cli *k, const void *p, size_t n)
{
    if (k->on + n > k->oc) {
        uint8_t *o = realloc(k->out, k->oc = (k->on + n) * 2 + 256);
        if (!o) longjmp(k->eof, 1);
        k->out = o;
    }
    memcpy(k->out + k->on, p, n);
    k->on += n;
}

static void wn(cli *k, uint64_t v, int n)
{
    uint8_t b[8];
    for (int i = n - 1; i >= 0; i--, v >>= 8) b[i] = (uint8_t)v;
    wr(k, b, n);
}
#define W8(v) wn(k, (uint64_t)(v), 1)
#define W16(v) wn(k, (uint64_t)(v), 2)
#define W32(v) wn(k, (uint64_t)(int64_t)(v), 4)
#define W64(v) wn(k, (uint64_t)(v), 8)

static void wstr(cli *k, const char *s, uint32_t n)
{
    W32(n);
    wr(k, s, n);
}
#define WSTR(s) wstr(k, (s), (uint32_t)strlen(s))

static void wvalue(cli *k, const rdm_value *v)
{
    uint32_t f;
    uint64_t d;
    W16(v->type);
    switch (v->type) {
    case tCHAR: case tVARCHAR: case tWCHAR: case tWVARCHAR: case tBINARY: case tVARBINARY:
        wstr(k, v->p, v->n); break;
    case tBOOL: case tTINYINT: W8(v->i); break;
    case tSMALLINT: W16(v->i); break;
    case tINTEGER: W32(v->i); break;
    case tBIGINT: case tROWID: W64(v->i); break;
    case tREAL: { float x = (float)v->d; memcpy(&f, &x, 4); W32(f); break; }
    case tFLOAT: case tDOUBLE: memcpy(&d, &v->d, 8); W64(d); break;
    case tDECIMAL: wr(k, v->b, 37); break;
    case tDATE: W32(v->date); break;
    case tTIME: W32(v->time); break;
    case tTIMESTAMP: W32(v->date); W32(v->time); break;
    case tGUID: wr(k, v->b, 16); break;
    }
}

/* ---- the function ids: the connection ones, then the statement ones, then the Assign ones ---- */
static const char *const ids[] = {
    "AllocConn", "Connect", "OpenDB", "CloseDB", "Disconnect", "FreeConn", "SetAutoCommit",
    "GetAutoCommit", "SetDateFormat", "GetDateFormat", "SetDateSeparator", "GetDateSeparator",
    "SetTimeout", "SetReadOnlyTrmode", "TransStatus", "Transact", "GetErrorMsgEx", "GetErrorInfo",
    "AllocStmtEx", "CloseStmt", "FreeStmt", "PrepareJNI", "ExecDirectEx", "Execute", "MoreResults",
    "ParamData", "PutData", "GetRowCount", "GetCursorName", "SetCursorName", "Fetch",
    "GetColumnBlob", "GetColumnClob", "GetColumnWClob", "GetColDescr", "GetTableName",
    "AssignNullParam", "AssignStringParam", "AssignWStringParam", "AssignBinaryParam",
    "AssignInt8Param", "AssignInt16Param", "AssignInt32Param", "AssignInt64Param",
    "AssignFloatParam", "AssignDoubleParam", "AssignDateParam", "AssignTimeParam",
    "AssignTimestampParam", "AssignGuidParam", "AssignDecimalParam", "AssignBlobParam",
    "AssignClobParam",
};
enum { AllocConn, Connect, OpenDB, CloseDB, Disconnect, FreeConn, SetAutoCommit, GetAutoCommit,
       SetDateFormat, GetDateFormat, SetDateSeparator, GetDateSeparator, SetTimeout,
       SetReadOnlyTrmode, TransStatus, Transact, GetErrorMsgEx, GetErrorInfo, AllocStmtEx,
       CloseStmt, FreeStmt, PrepareJNI, ExecDirectEx, Execute, MoreResults, ParamData, PutData,
       GetRowCount, GetCursorName, SetCursorName, Fetch, GetColumnBlob, GetColumnClob,
       GetColumnWClob, GetColDescr, GetTableName, Assign0, NIDS = sizeof ids / sizeof *ids };
static const uint8_t assign_type[] = { tNULL, tVARCHAR, tWVARCHAR, tVARBINARY, tTINYINT,
    tSMALLINT, tINTEGER, tBIGINT, tREAL, tDOUBLE, tDATE, tTIME, tTIMESTAMP, tGUID, tDECIMAL,
    tBLOB, tCLOB };

/* One request: reads its arguments, calls the engine, writes the reply. */
static void serve(cli *k, int f)
{
    uint64_t h = f == GetErrorMsgEx || f == AllocConn ? 0 : R64();
    eng_conn *c = f < AllocStmtEx ? eng_handle(h, H_CONN) : NULL;
    eng_stmt *s = f >= AllocStmtEx ? eng_handle(h, H_STMT) : NULL;
    int e = (f < AllocStmtEx ? (void *)c : (void *)s) ? 0 : errINVHANDLE;
    const char *a, *b;
    short t, w, p, sc, nl;
    uint16_t u;
    uint32_t n, off, len, by, un, tot;
    uint64_t nh;
    rdm_value v = { 0 };

    if (f >= Assign0) {
        char *name = rbytes(k, NULL);
        int parno = (uint16_t)R16();
        switch (v.type = assign_type[f - Assign0]) {
        case tVARCHAR: case tWVARCHAR: case tVARBINARY: v.p = rbytes(k, &v.n); break;
        case tTINYINT: v.i = R8(); break;
        case tSMALLINT: v.i = R16(); break;
        case tINTEGER: v.i = R32(); break;
        case tBIGINT: v.i = (int64_t)R64(); break;
        case tREAL: { uint32_t x = (uint32_t)R32(); float fl; memcpy(&fl, &x, 4); v.d = fl; break; }
        case tDOUBLE: { uint64_t x = R64(); memcpy(&v.d, &x, 8); break; }
        case tDATE: v.date = R32(); break;
        case tTIME: v.time = R32(); break;
        case tTIMESTAMP: v.date = R32(); v.time = R32(); break;
        case tGUID: rd(k, v.b, 16); break;
        case tDECIMAL: rd(k, v.b, 37); break;
        }
        W32(e ? e : eng_bind(s, name, parno, &v));
        return;
    }
    switch (f) {
    case AllocConn:
        e = eng_alloc_conn(root, &nh);
        W32(e);
        if (!e) {
            uint64_t *cs = realloc(k->conns, (k->nconns + 1) * sizeof *cs);
            if (cs) k->conns = cs, k->conns[k->nconns++] = nh;
            W64(nh);
        }
        return;
    case Connect: W32(e); return;
    case OpenDB: a = rbytes(k, NULL), b = rbytes(k, NULL); W32(e ? e : eng_open_db(c, a, b)); return;
    case CloseDB: a = rbytes(k, NULL); W32(e ? e : eng_close_db(c, a)); return;
    case Disconnect: W32(e ? e : eng_close_db(c, NULL)); return;
    case FreeConn: W32(eng_free_conn(h)); return;
    case SetAutoCommit: t = R16(); if (c) c->autocommit = t != 0; W32(e); return;
    case GetAutoCommit: W32(e); if (c) W16(c->autocommit); return;
    case SetDateFormat: t = R16(); if (c) c->datefmt = t; W32(e); return;
    case GetDateFormat: W32(e); if (c) W16(c->datefmt); return;
    case SetDateSeparator: t = R8(); if (c) c->datesep = (char)t; W32(e); return;
    case GetDateSeparator: W32(e); if (c) W8(c->datesep); return;
    case SetTimeout: n = (uint32_t)R32(); if (c) eng_set_timeout(c, (int32_t)n); W32(e); return;
    case SetReadOnlyTrmode: t = R16(); if (c) c->rdonly = t != 0; W32(e); return;
    case TransStatus: W32(e); if (c) W16(eng_trans_status(c)); return;
    case Transact:
        t = R16(), w = R16(), a = rbytes(k, NULL);
        W32(e ? e : eng_transact(c, t, w, a));
        return;
    case GetErrorMsgEx: {
        const char *m;
        eng_error_msg(R32(), &a, &b, &m);
        WSTR(a), WSTR(b), WSTR(m);
        return;
    }
    case GetErrorInfo:
        u = (uint16_t)R16();
        a = eng_error_text(h);
        W32(a ? 0 : errINVHANDLE);
        if (a) wstr(k, a, strlen(a) < u ? (uint32_t)strlen(a) : u);
        return;
    case AllocStmtEx:
        rdn(k, 2);
        c = eng_handle(h, H_CONN);
        e = c ? eng_alloc_stmt(c, &nh) : errINVHANDLE;
        W32(e);
        if (!e) W64(nh);
        return;
    }
    /* statement functions: read the arguments first, whatever the handle */
    switch (f) {
    case PrepareJNI: case ExecDirectEx:
        a = rbytes(k, NULL);
        if (f == ExecDirectEx) rdn(k, 2);
        if (!e) e = eng_prepare(s, a);
        if (!e && f == ExecDirectEx) e = eng_execute(s);
        W32(e);
        if (!e || (f == ExecDirectEx && e == 1)) {
            W32(s->type), W16(s->nparams), W16(s->ncols);
            for (int i = 0; f == PrepareJNI && i < s->nparams; i++) W16(tVARCHAR);
        }
        return;
    case CloseStmt: W32(e ? e : eng_close_stmt(s)); return;
    case FreeStmt: W32(eng_free_stmt(h)); return;
    case Execute: rdn(k, 2); W32(e ? e : eng_execute(s)); return;
    case MoreResults: W32(e ? e : errNOMOREDATA); return;
    case ParamData:
        u = 0;
        W32(e = e ? e : eng_param_data(s, &u));
        if (e == errNEEDDATA) W16(u);
        return;
    case PutData:
        t = R16(), a = rbytes(k, &n);
        W32(e ? e : eng_put_data(s, t, a, n));
        return;
    case GetRowCount: W32(e); if (!e) W64(s->rows); return;
    case GetCursorName: W32(e); if (!e) WSTR(s->cursor); return;
    case SetCursorName: a = rbytes(k, NULL); if (!e) snprintf(s->cursor, sizeof s->cursor, "%s", a); W32(e); return;
    case Fetch:
        W32(e = e ? e : eng_fetch(s));
        if (e) return;
        W16(s->ncols);
        for (int i = 1; i <= s->ncols; i++) eng_column(s, i, &v), wvalue(k, &v);
        return;
    case GetColumnBlob: case GetColumnClob: case GetColumnWClob:
        u = (uint16_t)R16(), off = (uint32_t)R32(), len = (uint32_t)R32();
        /* CLOB: len counts room for a NUL, so at most len - 1 characters go back */
        if (!e) e = eng_lob(s, u, f == GetColumnBlob ? tBLOB : tCLOB, off,
                            f == GetColumnBlob || !len ? len : len - 1, UINT32_MAX, &a, &by, &un, &tot);
        W32(e);
        if (e) return;
        W32(len ? un : tot);
        if (len) wstr(k, a, by);
        return;
    case GetColDescr:
        t = R16();
        W32(e = e ? e : eng_describe(s, t, &a, &w, &p, &sc, &nl));
        if (!e) WSTR(a), W16(w), W16(p), W16(p), W16(sc), W16(nl);
        return;
    case GetTableName:
        t = R16();
        W32(e = e ? e : eng_table_name(s, t, &a, &b));
        if (!e) WSTR(a), WSTR(b);
        return;
    }
}

static void *session(void *arg)
{
    cli *k = arg;
    char id[64];
    if (!setjmp(k->eof))
        for (;;) {
            size_t n = 0;
            for (;;) {   /* "RSQL <name>\r\n" */
                rd(k, id + n, 1);
                if (id[n] == '\n' && n && id[n - 1] == '\r') break;
                if (++n == sizeof id - 1) longjmp(k->eof, 1);
            }
            id[n - 1] = 0;
            int f = 0;
            while (f < NIDS && (strncmp(id, "RSQL ", 5) || strcmp(id + 5, ids[f]))) f++;
            if (f == NIDS) longjmp(k->eof, 1);   /* unknown id: the stream can't be parsed */
            serve(k, f);
            while (k->ntmp) free(k->tmp[--k->ntmp]);
            if (send(k->fd, k->out, k->on, MSG_NOSIGNAL) != (ssize_t)k->on) longjmp(k->eof, 1);
            k->on = 0;
        }
    while (k->ntmp) free(k->tmp[--k->ntmp]);
    for (int i = 0; i < k->nconns; i++) eng_free_conn(k->conns[i]);   /* already freed: ignored */
    close(k->fd);
    free(k->conns), free(k->out), free(k);
    return NULL;
}

int main(int argc, char **argv)
{
    int port = argc > 1 ? atoi(argv[1]) : 21555, one = 1;
    if (argc > 2) root = argv[2];
    struct sockaddr_in sa = { .sin_family = AF_INET, .sin_port = htons((uint16_t)port),
                              .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    int ls = socket(AF_INET, SOCK_STREAM, 0);
    setsockopt(ls, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    if (ls < 0 || bind(ls, (struct sockaddr *)&sa, sizeof sa) || listen(ls, 64)) {
        perror("rdmsqlserver");
        return 1;
    }
    socklen_t sl = sizeof sa;
    getsockname(ls, (struct sockaddr *)&sa, &sl);   /* port 0: the one the system chose */
    signal(SIGPIPE, SIG_IGN);
    fprintf(stderr, "rdmsqlserver: listening on 127.0.0.1:%d, data folder %s\n", ntohs(sa.sin_port), root);
    for (;;) {
        int fd = accept(ls, NULL, NULL);
        cli *k = fd >= 0 ? calloc(1, sizeof *k) : NULL;
        pthread_t th;
        if (!k) { if (fd >= 0) close(fd); continue; }
        k->fd = fd;
        if (pthread_create(&th, NULL, session, k)) { close(fd); free(k); continue; }
        pthread_detach(th);
    }
}
