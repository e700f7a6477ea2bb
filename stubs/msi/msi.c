/*
 * Stand-in for Windows Installer (msi.dll), which this machine lacks: only the calls that
 * src/MSI.cs and src/UpdateTask.cs make. Installed products are kept in $HOME/.msistub/products,
 * a line a product, their cached packages in $HOME/.msistub/cache/. Reading the .msi databases
 * is handed on to msitools' libmsi. No user interface is shown.
 */
#include <stdint.h>
#include <string.h>
#include <unistd.h>
#include <glib.h>
#include <glib/gstdio.h>
#include <libmsi.h>

#define ERROR_SUCCESS 0
#define ERROR_OPEN_FAILED 110
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INSTALL_USEREXIT 1602
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608
#define ERROR_INSTALL_SOURCE_ABSENT 1612
#define ERROR_BAD_QUERY_SYNTAX 1615
#define ERROR_INSTALL_ALREADY_RUNNING 1618
#define ERROR_INSTALL_PACKAGE_OPEN_FAILED 1619
#define ERROR_FUNCTION_FAILED 1627
#define INSTALLMESSAGE_PROGRESS 0x0A000000
#define INSTALLSTATE_ABSENT 2
#define IDCANCEL 2

/* the fields of a product's line */
enum { CODE, UPGRADE, NAME, VERSION, LOCAL, SOURCE, PKGNAME, MACHINE, NFIELDS };

typedef intptr_t (*InstallUIHandler)(void *context, int type, const char *message);

static int ui_level = 1; /* INSTALLUILEVEL_DEFAULT */
static InstallUIHandler ui_handler;
static int ui_filter;
static void *ui_context;
static char *log_path;
static char *saved_products; /* the product list as it was when the transaction began */

static char *stub_path(const char *name)
{
    return g_build_filename(g_getenv("HOME"), ".msistub", name, NULL);
}

static GPtrArray *load_products(void)
{
    GPtrArray *products = g_ptr_array_new_with_free_func((GDestroyNotify)g_strfreev);
    char *path = stub_path("products"), *text = NULL;
    if (g_file_get_contents(path, &text, NULL, NULL)) {
        char **lines = g_strsplit(text, "\n", -1);
        for (char **l = lines; *l; l++) {
            char **fields = g_strsplit(*l, "\t", NFIELDS);
            if (g_strv_length(fields) == NFIELDS)
                g_ptr_array_add(products, fields);
            else
                g_strfreev(fields);
        }
        g_strfreev(lines);
    }
    g_free(text);
    g_free(path);
    return products;
}

static void save_text(const char *text)
{
    char *dir = stub_path(NULL), *path = stub_path("products");
    g_mkdir_with_parents(dir, 0700);
    g_file_set_contents(path, text, -1, NULL);
    g_free(dir);
    g_free(path);
}

static char *products_text(GPtrArray *products)
{
    GString *text = g_string_new("");
    for (guint i = 0; i < products->len; i++) {
        char *line = g_strjoinv("\t", g_ptr_array_index(products, i));
        g_string_append_printf(text, "%s\n", line);
        g_free(line);
    }
    return g_string_free(text, FALSE);
}

static void save_products(GPtrArray *products)
{
    char *text = products_text(products);
    save_text(text);
    g_free(text);
}

static int find_product(GPtrArray *products, const char *code)
{
    for (guint i = 0; i < products->len; i++)
        if (g_strcmp0(((char **)g_ptr_array_index(products, i))[CODE], code) == 0)
            return i;
    return -1;
}

/* deletes the cached packages of products that are no longer listed */
static void prune_cache(void)
{
    GPtrArray *products = load_products();
    char *cache = stub_path("cache");
    GDir *dir = g_dir_open(cache, 0, NULL);
    const char *name;
    while (dir && (name = g_dir_read_name(dir))) {
        char *file = g_build_filename(cache, name, NULL);
        gboolean listed = FALSE;
        for (guint i = 0; i < products->len; i++)
            listed |= g_strcmp0(((char **)g_ptr_array_index(products, i))[LOCAL], file) == 0;
        if (!listed)
            g_unlink(file);
        g_free(file);
    }
    if (dir)
        g_dir_close(dir);
    g_free(cache);
    g_ptr_array_unref(products);
}

/* appends one line to the log that MsiEnableLog named, in UTF-16LE like the updater's own lines */
static void log_line(const char *format, ...)
{
    if (!log_path)
        return;
    va_list args;
    va_start(args, format);
    char *msg = g_strdup_vprintf(format, args);
    va_end(args);
    GDateTime *now = g_date_time_new_now_local();
    char *time = g_date_time_format(now, "%Y%m%d %k:%M:%S");
    char *line = g_strdup_printf("[%s][msi stand-in] %s\n", time, msg);
    g_date_time_unref(now);
    g_free(time);
    glong n = 0;
    gunichar2 *utf16 = g_utf8_to_utf16(line, -1, NULL, &n, NULL);
    FILE *f = fopen(log_path, "ab");
    if (f) {
        for (glong i = 0; i < n; i++) {
            unsigned char le[2] = { utf16[i] & 0xff, utf16[i] >> 8 };
            fwrite(le, 1, 2, f);
        }
        fclose(f);
    }
    g_free(utf16);
    g_free(line);
    g_free(msg);
}

/* sends the external UI handler a progress message; FALSE when it answers cancel */
static gboolean report_progress(void)
{
    if (ui_handler && (ui_filter & (1 << (INSTALLMESSAGE_PROGRESS >> 24))))
        return ui_handler(ui_context, INSTALLMESSAGE_PROGRESS, "1: 0 2: 100 3: 0 4: 0") != IDCANCEL;
    return TRUE;
}

/* copies a value out by the installer's rule for length-taking buffers */
static int copy_out(const char *value, gunichar2 *buf, int *len)
{
    glong n = 0;
    gunichar2 *utf16 = g_utf8_to_utf16(value ? value : "", -1, NULL, &n, NULL);
    int rc = ERROR_MORE_DATA;
    if (buf && n < *len) {
        memcpy(buf, utf16, (n + 1) * sizeof(gunichar2));
        rc = ERROR_SUCCESS;
    }
    *len = n;
    g_free(utf16);
    return rc;
}

static gboolean opens_as_database(const char *path)
{
    LibmsiDatabase *db = libmsi_database_new(path, LIBMSI_DB_FLAGS_READONLY, NULL, NULL);
    if (db)
        g_object_unref(db);
    return db != NULL;
}

unsigned MsiEnumRelatedProducts(const char *upgradeCode, int reserved, int index, char *productCode)
{
    GPtrArray *products = load_products();
    unsigned rc = ERROR_NO_MORE_ITEMS;
    for (guint i = 0; i < products->len; i++) {
        char **p = g_ptr_array_index(products, i);
        if (g_ascii_strcasecmp(p[UPGRADE], upgradeCode) == 0 && index-- == 0) {
            g_strlcpy(productCode, p[CODE], 39);
            rc = ERROR_SUCCESS;
            break;
        }
    }
    g_ptr_array_unref(products);
    return rc;
}

int MsiGetProductInfo(const gunichar2 *product, const gunichar2 *property, gunichar2 *buf, int *len)
{
    static const char *names[] = { "ProductName", "VersionString", "LocalPackage", "InstallSource", "PackageName" };
    static const int fields[] = { NAME, VERSION, LOCAL, SOURCE, PKGNAME };
    char *code = g_utf16_to_utf8(product, -1, NULL, NULL, NULL);
    char *prop = g_utf16_to_utf8(property, -1, NULL, NULL, NULL);
    GPtrArray *products = load_products();
    int i = find_product(products, code), rc = ERROR_UNKNOWN_PRODUCT;
    if (i >= 0) {
        rc = strcmp(prop, "ProductID") == 0 ? copy_out("", buf, len) : ERROR_UNKNOWN_PROPERTY;
        for (int k = 0; k < G_N_ELEMENTS(names); k++)
            if (strcmp(prop, names[k]) == 0)
                rc = copy_out(((char **)g_ptr_array_index(products, i))[fields[k]], buf, len);
    }
    g_ptr_array_unref(products);
    g_free(code);
    g_free(prop);
    return rc;
}

unsigned MsiIsProductElevated(const gunichar2 *product, int *elevated)
{
    char *code = g_utf16_to_utf8(product, -1, NULL, NULL, NULL);
    GPtrArray *products = load_products();
    int i = find_product(products, code);
    if (i >= 0)
        *elevated = strcmp(((char **)g_ptr_array_index(products, i))[MACHINE], "1") == 0;
    g_ptr_array_unref(products);
    g_free(code);
    return i >= 0 ? ERROR_SUCCESS : ERROR_UNKNOWN_PRODUCT;
}

int MsiInstallProduct(const gunichar2 *packagePath, const gunichar2 *commandLine)
{
    char *package = g_utf16_to_utf8(packagePath, -1, NULL, NULL, NULL);
    char *cmd = commandLine ? g_utf16_to_utf8(commandLine, -1, NULL, NULL, NULL) : g_strdup("");
    LibmsiDatabase *db = libmsi_database_new(package, LIBMSI_DB_FLAGS_READONLY, NULL, NULL);
    LibmsiQuery *query = db ? libmsi_query_new(db, "SELECT `Property`, `Value` FROM `Property`", NULL) : NULL;
    if (!query || !libmsi_query_execute(query, NULL, NULL)) {
        log_line("Installation of %s failed: not an installer database", package);
        if (query)
            g_object_unref(query);
        if (db)
            g_object_unref(db);
        g_free(package);
        g_free(cmd);
        return ERROR_INSTALL_PACKAGE_OPEN_FAILED;
    }
    GHashTable *props = g_hash_table_new_full(g_str_hash, g_str_equal, g_free, g_free);
    LibmsiRecord *rec;
    while ((rec = libmsi_query_fetch(query, NULL))) {
        g_hash_table_insert(props, libmsi_record_get_string(rec, 1), libmsi_record_get_string(rec, 2));
        g_object_unref(rec);
    }
    g_object_unref(query);
    g_object_unref(db);
    char **pairs = g_strsplit(cmd, " ", -1);
    for (char **pair = pairs; *pair; pair++) {
        char *eq = strchr(*pair, '=');
        if (eq)
            g_hash_table_insert(props, g_strndup(*pair, eq - *pair), g_strdup(eq + 1));
    }
    g_strfreev(pairs);

    const char *code = g_hash_table_lookup(props, "ProductCode");
    const char *allUsers = g_hash_table_lookup(props, "ALLUSERS");
    gboolean perMachine = g_strcmp0(allUsers, "1") == 0
        || (g_strcmp0(allUsers, "2") == 0 && g_strcmp0(g_hash_table_lookup(props, "MSIINSTALLPERUSER"), "1") != 0);
    GPtrArray *products = load_products();
    int rc = ERROR_SUCCESS;
    if (!report_progress()) {
        rc = ERROR_INSTALL_USEREXIT;
    } else if (find_product(products, code) < 0) {
        char *cache = stub_path("cache");
        char *local = g_strdup_printf("%s/%s.msi", cache, code);
        char *source = g_path_get_dirname(package);
        char *contents = NULL;
        gsize size = 0;
        g_mkdir_with_parents(cache, 0700);
        g_file_get_contents(package, &contents, &size, NULL);
        g_file_set_contents(local, contents, size, NULL);
        char **p = g_new0(char *, NFIELDS + 1);
        p[CODE] = g_strdup(code);
        p[UPGRADE] = g_strdup(g_hash_table_lookup(props, "UpgradeCode"));
        p[NAME] = g_strdup(g_hash_table_lookup(props, "ProductName"));
        p[VERSION] = g_strdup(g_hash_table_lookup(props, "ProductVersion"));
        p[LOCAL] = local;
        p[SOURCE] = g_strconcat(source, "/", NULL);
        p[PKGNAME] = g_path_get_basename(package);
        p[MACHINE] = g_strdup(perMachine ? "1" : "0");
        g_ptr_array_add(products, p);
        save_products(products);
        g_free(contents);
        g_free(source);
        g_free(cache);
    }
    log_line("Installation of %s (%s, %s, UI level %d): %d", code, package,
             perMachine ? "per-machine" : "per-user", ui_level, rc);
    g_ptr_array_unref(products);
    g_hash_table_unref(props);
    g_free(package);
    g_free(cmd);
    return rc;
}

unsigned MsiConfigureProduct(const char *product, int installLevel, int installState)
{
    GPtrArray *products = load_products();
    int i = find_product(products, product);
    unsigned rc = ERROR_UNKNOWN_PRODUCT;
    if (i >= 0 && installState == INSTALLSTATE_ABSENT) {
        char **p = g_ptr_array_index(products, i);
        char *original = g_strconcat(p[SOURCE], p[PKGNAME], NULL);
        if (!report_progress())
            rc = ERROR_INSTALL_USEREXIT;
        else if (!opens_as_database(g_file_test(p[LOCAL], G_FILE_TEST_EXISTS) ? p[LOCAL] : original))
            rc = ERROR_INSTALL_SOURCE_ABSENT;
        else {
            g_ptr_array_remove_index(products, i);
            save_products(products);
            if (!saved_products)
                prune_cache();
            rc = ERROR_SUCCESS;
        }
        g_free(original);
    }
    log_line("Removal of %s: %u%s", product, rc,
             rc == ERROR_INSTALL_SOURCE_ABSENT ? " (no package that opens as an installer database)" : "");
    g_ptr_array_unref(products);
    return rc;
}

int MsiSetInternalUI(int level, void **window)
{
    int previous = ui_level;
    ui_level = level;
    return previous;
}

InstallUIHandler MsiSetExternalUI(InstallUIHandler handler, int filter, void *context)
{
    InstallUIHandler previous = ui_handler;
    ui_handler = handler;
    ui_filter = filter;
    ui_context = context;
    return previous;
}

unsigned MsiEnableLog(int mode, const char *path, int attributes)
{
    g_free(log_path);
    log_path = g_strdup(path);
    return ERROR_SUCCESS;
}

unsigned MsiBeginTransaction(const gunichar2 *name, int attributes, void **transaction, void **changeOfOwner)
{
    if (saved_products)
        return ERROR_INSTALL_ALREADY_RUNNING;
    GPtrArray *products = load_products();
    saved_products = products_text(products);
    g_ptr_array_unref(products);
    *transaction = &saved_products;
    *changeOfOwner = NULL;
    return ERROR_SUCCESS;
}

unsigned MsiEndTransaction(int state)
{
    if (!saved_products)
        return ERROR_FUNCTION_FAILED;
    if (state == 0) /* MSITRANSACTIONSTATE_ROLLBACK */
        save_text(saved_products);
    g_clear_pointer(&saved_products, g_free);
    prune_cache();
    log_line("Transaction %s", state == 0 ? "rolled back" : "committed");
    return ERROR_SUCCESS;
}

unsigned MsiOpenDatabase(const char *path, const char *persist, void **database)
{
    *database = libmsi_database_new(path, LIBMSI_DB_FLAGS_READONLY, NULL, NULL);
    return *database ? ERROR_SUCCESS : ERROR_OPEN_FAILED;
}

int MsiDatabaseOpenView(void *database, const gunichar2 *query, void **view)
{
    char *sql = g_utf16_to_utf8(query, -1, NULL, NULL, NULL);
    *view = libmsi_query_new(database, sql, NULL);
    g_free(sql);
    return *view ? ERROR_SUCCESS : ERROR_BAD_QUERY_SYNTAX;
}

int MsiViewExecute(void *view, void *record)
{
    return libmsi_query_execute(view, record, NULL) ? ERROR_SUCCESS : ERROR_FUNCTION_FAILED;
}

unsigned MsiViewFetch(void *view, void **record)
{
    *record = libmsi_query_fetch(view, NULL);
    return *record ? ERROR_SUCCESS : ERROR_NO_MORE_ITEMS;
}

void *MsiCreateRecord(unsigned count)
{
    return libmsi_record_new(count);
}

int MsiRecordSetString(void *record, int field, const gunichar2 *value)
{
    char *utf8 = g_utf16_to_utf8(value, -1, NULL, NULL, NULL);
    gboolean ok = libmsi_record_set_string(record, field, utf8);
    g_free(utf8);
    return ok ? ERROR_SUCCESS : ERROR_FUNCTION_FAILED;
}

int MsiRecordGetString(void *record, int field, gunichar2 *buf, int *len)
{
    char *value = libmsi_record_get_string(record, field);
    int rc = copy_out(value, buf, len);
    g_free(value);
    return rc;
}

unsigned MsiCloseHandle(void *handle)
{
    if (handle)
        g_object_unref(handle);
    return ERROR_SUCCESS;
}
