/*
 * access_odbc_shim.c - a stand-in fix-up layer over Debian's mdbtools ODBC
 * driver (odbc-mdbtools 1.0.0, libmdbodbc.so) so that it accepts what the
 * Windows "Microsoft Access Driver (*.mdb)" accepts from FleetViewClient's
 * Config.mdb reader (System.Data.Odbc under Mono, via unixODBC).
 *
 * Faults of that driver version worked around here (fixed later upstream):
 *  1. SQLDriverConnect only finds the key "DBQ=" in capitals, so "Dbq=..."
 *     fails with "Could not find DSN nor DBQ in connect string".
 *     -> connection string keys are upper-cased before the driver sees them.
 *  2. Its SQL parser rejects a trailing ';' ("Couldn't parse SQL").
 *     -> SQLExecDirect / SQLPrepare drop trailing ';' and white space.
 *  3. SQLColAttributes(SQL_COLUMN_NAME/_LABEL, SQL_DESC_NAME) never sets the
 *     returned name length.  Mono's OdbcDataReader.GetName calls
 *     SQLColAttributeW(SQL_COLUMN_NAME), which unixODBC maps to this ANSI
 *     function, so names come back as "" and reader["Number"] throws.
 *     -> the length is set from the returned NUL-terminated name.
 *
 * Built by register_odbc.sh as a shared library with libmdbodbc.so as a
 * DT_NEEDED dependency: every ODBC function not defined here is found by the
 * driver manager's dlsym() in libmdbodbc.so; the ones defined here forward to
 * the real ones.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

typedef short SQLRETURN;
typedef short SQLSMALLINT;
typedef unsigned short SQLUSMALLINT;
typedef int SQLINTEGER;
typedef long SQLLEN;
typedef unsigned char SQLCHAR;
typedef void *SQLHANDLE;
typedef void *SQLPOINTER;
#define SQL_NTS (-3)
#define SQL_ERROR (-1)
#define SQL_SUCCEEDED(rc) (((rc) & ~1) == 0)

/* the real function, from the already loaded libmdbodbc.so (this file's
 * DT_NEEDED; found by its soname, so never the driver manager's namesake) */
#define REAL(name, ...) \
    static SQLRETURN (*real)(__VA_ARGS__); \
    if (!real) { \
        void *lib = dlopen("libmdbodbc.so", RTLD_LAZY | RTLD_NOLOAD); \
        if (!lib || !(real = (SQLRETURN (*)(__VA_ARGS__))dlsym(lib, name))) return SQL_ERROR; \
    }

/* NUL-terminated copy of an ODBC string argument (length or SQL_NTS) */
static char *copy(const SQLCHAR *s, long len)
{
    if (!s) return NULL;
    if (len < 0) len = (long)strlen((const char *)s);
    char *c = malloc(len + 1);
    if (c) { memcpy(c, s, len); c[len] = '\0'; }
    return c;
}

/* 1: upper-case each key of "key=value;key={va;lue};..." */
SQLRETURN SQLDriverConnect(SQLHANDLE hdbc, SQLHANDLE hwnd, SQLCHAR *in, SQLSMALLINT in_len,
                           SQLCHAR *out, SQLSMALLINT out_max, SQLSMALLINT *out_len,
                           SQLUSMALLINT completion)
{
    REAL("SQLDriverConnect", SQLHANDLE, SQLHANDLE, SQLCHAR *, SQLSMALLINT, SQLCHAR *,
         SQLSMALLINT, SQLSMALLINT *, SQLUSMALLINT)
    char *s = copy(in, in_len), *p;
    int key = 1, brace = 0;
    for (p = s; p && *p; p++) {
        if (key) { if (*p == '=') key = 0; else *p = toupper((unsigned char)*p); }
        else if (*p == '{') brace = 1;
        else if (*p == '}') brace = 0;
        else if (*p == ';' && !brace) key = 1;
    }
    SQLRETURN rc = real(hdbc, hwnd, s ? (SQLCHAR *)s : in, SQL_NTS, out, out_max, out_len, completion);
    free(s);
    return rc;
}

/* 2: drop a trailing ';' (and white space around it) */
static char *trim(const SQLCHAR *sql, SQLINTEGER len)
{
    char *s = copy(sql, len);
    size_t n = s ? strlen(s) : 0;
    while (n && (s[n - 1] == ';' || isspace((unsigned char)s[n - 1]))) s[--n] = '\0';
    return s;
}

SQLRETURN SQLExecDirect(SQLHANDLE hstmt, SQLCHAR *sql, SQLINTEGER len)
{
    REAL("SQLExecDirect", SQLHANDLE, SQLCHAR *, SQLINTEGER)
    char *s = trim(sql, len);
    SQLRETURN rc = s ? real(hstmt, (SQLCHAR *)s, SQL_NTS) : real(hstmt, sql, len);
    free(s);
    return rc;
}

SQLRETURN SQLPrepare(SQLHANDLE hstmt, SQLCHAR *sql, SQLINTEGER len)
{
    REAL("SQLPrepare", SQLHANDLE, SQLCHAR *, SQLINTEGER)
    char *s = trim(sql, len);
    SQLRETURN rc = s ? real(hstmt, (SQLCHAR *)s, SQL_NTS) : real(hstmt, sql, len);
    free(s);
    return rc;
}

/* 3: set the name length the driver leaves unset (SQL_COLUMN_NAME = 1,
 * SQL_COLUMN_LABEL = SQL_DESC_LABEL = 18, SQL_DESC_NAME = 1011) */
SQLRETURN SQLColAttributes(SQLHANDLE hstmt, SQLUSMALLINT col, SQLUSMALLINT field, SQLPOINTER buf,
                           SQLSMALLINT buf_len, SQLSMALLINT *len, SQLLEN *num)
{
    REAL("SQLColAttributes", SQLHANDLE, SQLUSMALLINT, SQLUSMALLINT, SQLPOINTER, SQLSMALLINT,
         SQLSMALLINT *, SQLLEN *)
    SQLRETURN rc = real(hstmt, col, field, buf, buf_len, len, num);
    if (SQL_SUCCEEDED(rc) && (field == 1 || field == 18 || field == 1011) && buf && buf_len > 0 && len)
        *len = (SQLSMALLINT)strnlen((const char *)buf, buf_len);
    return rc;
}
