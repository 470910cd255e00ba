/*
 * Stand-in for the Microsoft Access ODBC driver, which exists only on Windows.
 *
 * A small ODBC driver that stubs/setup registers as "Microsoft Access Driver (*.mdb, *.accdb)".
 * It is linked against MDB Tools' ANSI driver libmdbodbc.so, so every call it does not define
 * here reaches that driver unchanged. It mends only what MDB Tools gets wrong for .NET:
 *  - SQLColAttributes copies a column's name or label but leaves its length unset, so the
 *    driver manager hands .NET an empty name;
 *  - SQLTables ignores the table types asked for and returns saved queries as VIEW too; here the
 *    rows of other types are skipped while that result is fetched.
 */
#include <dlfcn.h>
#include <pthread.h>
#include <string.h>
#include <sql.h>
#include <sqlext.h>

#define MAX_FILTERS 16
#define MAX_TYPES 512

/* A statement whose SQLTables result is being fetched, and the table types it asked for. */
struct filter {
	SQLHSTMT stmt;
	char types[MAX_TYPES];
};

static struct filter filters[MAX_FILTERS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void *real(const char *name)
{
	static void *driver;
	if (!driver)
		driver = dlopen(REAL_DRIVER, RTLD_LAZY);
	return driver ? dlsym(driver, name) : NULL;
}

/* The filter of a statement, or NULL; with add set, a new one is taken when it has none. */
static struct filter *find(SQLHSTMT stmt, int add)
{
	int i;
	for (i = 0; i < MAX_FILTERS; i++)
		if (filters[i].stmt == stmt)
			return &filters[i];
	for (i = 0; add && i < MAX_FILTERS; i++)
		if (!filters[i].stmt) {
			filters[i].stmt = stmt;
			return &filters[i];
		}
	return NULL;
}

/* Ends the filter of a statement: its result is done, and the handle may come back for another. */
static void end_filter(SQLHSTMT stmt)
{
	struct filter *f;
	pthread_mutex_lock(&lock);
	if ((f = find(stmt, 0)) != NULL)
		f->stmt = NULL;
	pthread_mutex_unlock(&lock);
}

/* Whether type stands in a list such as 'TABLE','SYSTEM TABLE' (quotes and spaces around names aside). */
static int type_wanted(const char *types, const char *type)
{
	const char *p = types;
	size_t len = strlen(type);
	while (*p) {
		const char *start, *end;
		while (*p == ' ' || *p == '\'' || *p == ',')
			p++;
		start = p;
		while (*p && *p != ',')
			p++;
		end = p;
		while (end > start && (end[-1] == ' ' || end[-1] == '\''))
			end--;
		if ((size_t)(end - start) == len && strncasecmp(start, type, len) == 0)
			return 1;
	}
	return 0;
}

SQLRETURN SQL_API SQLColAttributes(SQLHSTMT hstmt, SQLUSMALLINT icol, SQLUSMALLINT fDescType,
	SQLPOINTER rgbDesc, SQLSMALLINT cbDescMax, SQLSMALLINT *pcbDesc, SQLLEN *pfDesc)
{
	SQLRETURN (*next)(SQLHSTMT, SQLUSMALLINT, SQLUSMALLINT, SQLPOINTER, SQLSMALLINT, SQLSMALLINT *, SQLLEN *)
		= real("SQLColAttributes");
	SQLRETURN ret = next(hstmt, icol, fDescType, rgbDesc, cbDescMax, pcbDesc, pfDesc);
	if (SQL_SUCCEEDED(ret) && rgbDesc && pcbDesc && cbDescMax > 0 &&
		(fDescType == SQL_COLUMN_NAME || fDescType == SQL_DESC_NAME || fDescType == SQL_COLUMN_LABEL))
		*pcbDesc = (SQLSMALLINT)strnlen((char *)rgbDesc, cbDescMax);
	return ret;
}

SQLRETURN SQL_API SQLTables(SQLHSTMT hstmt, SQLCHAR *szCatalogName, SQLSMALLINT cbCatalogName,
	SQLCHAR *szSchemaName, SQLSMALLINT cbSchemaName, SQLCHAR *szTableName, SQLSMALLINT cbTableName,
	SQLCHAR *szTableType, SQLSMALLINT cbTableType)
{
	SQLRETURN (*next)(SQLHSTMT, SQLCHAR *, SQLSMALLINT, SQLCHAR *, SQLSMALLINT, SQLCHAR *, SQLSMALLINT,
		SQLCHAR *, SQLSMALLINT) = real("SQLTables");
	SQLRETURN ret = next(hstmt, szCatalogName, cbCatalogName, szSchemaName, cbSchemaName,
		szTableName, cbTableName, szTableType, cbTableType);
	size_t len;
	struct filter *f;

	end_filter(hstmt);
	if (!SQL_SUCCEEDED(ret) || !szTableType)
		return ret;
	len = cbTableType == SQL_NTS ? strlen((char *)szTableType) : (size_t)cbTableType;
	if (len == 0 || len >= MAX_TYPES || (len == 1 && szTableType[0] == '%'))
		return ret;
	pthread_mutex_lock(&lock);
	if ((f = find(hstmt, 1)) != NULL) {
		memcpy(f->types, szTableType, len);
		f->types[len] = '\0';
	}
	pthread_mutex_unlock(&lock);
	return ret;
}

SQLRETURN SQL_API SQLFetch(SQLHSTMT hstmt)
{
	SQLRETURN (*next)(SQLHSTMT) = real("SQLFetch");
	SQLRETURN (*get_data)(SQLHSTMT, SQLUSMALLINT, SQLSMALLINT, SQLPOINTER, SQLLEN, SQLLEN *) = real("SQLGetData");
	char types[MAX_TYPES], type[129];
	struct filter *f;
	SQLRETURN ret;
	SQLLEN len;

	pthread_mutex_lock(&lock);
	f = find(hstmt, 0);
	if (f)
		strcpy(types, f->types);
	pthread_mutex_unlock(&lock);

	for (;;) {
		ret = next(hstmt);
		if (!f)
			return ret;
		if (!SQL_SUCCEEDED(ret)) {
			end_filter(hstmt);
			return ret;
		}
		/* TABLE_TYPE is the fourth column of an SQLTables result. */
		len = 0;
		if (SQL_SUCCEEDED(get_data(hstmt, 4, SQL_C_CHAR, type, sizeof(type) - 1, &len)) &&
			len >= 0 && len < (SQLLEN)sizeof(type)) {
			type[len] = '\0';
			if (type_wanted(types, type))
				return ret;
		}
	}
}

SQLRETURN SQL_API SQLFreeStmt(SQLHSTMT hstmt, SQLUSMALLINT fOption)
{
	SQLRETURN (*next)(SQLHSTMT, SQLUSMALLINT) = real("SQLFreeStmt");
	if (fOption == SQL_CLOSE || fOption == SQL_DROP)
		end_filter(hstmt);
	return next(hstmt, fOption);
}

SQLRETURN SQL_API SQLFreeHandle(SQLSMALLINT HandleType, SQLHANDLE Handle)
{
	SQLRETURN (*next)(SQLSMALLINT, SQLHANDLE) = real("SQLFreeHandle");
	if (HandleType == SQL_HANDLE_STMT)
		end_filter(Handle);
	return next(HandleType, Handle);
}

SQLRETURN SQL_API SQLMoreResults(SQLHSTMT hstmt)
{
	SQLRETURN (*next)(SQLHSTMT) = real("SQLMoreResults");
	end_filter(hstmt);
	return next(hstmt);
}
