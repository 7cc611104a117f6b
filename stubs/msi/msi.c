/*
 * A stand-in for the Windows Installer engine (msi.dll), for running the installer shell under
 * Mono on Linux. Built as libmsi.so beside the exe, Mono loads it for "msi.dll". It has only the
 * W entry points src/MsiInterop.cs calls (strings arrive as UTF-16) and fakes the engine:
 *  - a package is a text file of Name=Value lines standing for its Property table
 *    (ProductCode, UpgradeCode, ...);
 *  - installed products are plain-text records in $MSI_STANDIN_DIR (default <tmp>/msi-standin),
 *    one file per ProductCode, lines ProductCode=, UpgradeCode=, Package=, CommandLine=;
 *  - install/uninstall/reinstall send engine-like messages (UTF-8) to the external UI handler
 *    when 1 << (type >> 24) is in its filter, pausing between progress steps, and append them to
 *    the log named by MsiEnableLogW. A handler answer of IDCANCEL (2) ends with 1602.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <limits.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t u16;
typedef int (*ui_fn)(void *ctx, uint32_t type, const char *msg);
enum { OK = 0, BAD_ARG = 87, NO_MORE = 259, USER_EXIT = 1602, FAILED = 1603, UNKNOWN = 1605,
       NO_SOURCE = 1612, OPEN_FAILED = 1619, BAD_PACKAGE = 1620 };
enum { M_INFO = 4, M_RESOLVE = 6, M_START = 8, M_DATA = 9, M_PROGRESS = 10, M_COMMON = 11 };
#define STEP 100        /* progress ticks per step */
#define PER 3           /* steps per action, 120 ms each */

static int ui_level = 1;                /* INSTALLUILEVEL_DEFAULT */
static void *owner;
static ui_fn handler;
static uint32_t filter;
static void *hctx;
static char logpath[PATH_MAX];
static uint32_t logattrs;
static FILE *logf;

static const char *const INSTALL[] = { "InstallFiles", "Copying new files",
    "WriteRegistryValues", "Writing system registry values", "RegisterProduct", "Registering product",
    "PublishProduct", "Publishing product information", 0 };
static const char *const REMOVE[] = { "RemoveFiles", "Removing files",
    "UnpublishProduct", "Unpublishing product information", 0 };
static const char *const REPAIR[] = { "InstallFiles", "Copying new files",
    "RegisterProduct", "Registering product", 0 };

static char *u8(const u16 *s)          /* malloc'd UTF-8 copy of a UTF-16 string; NULL stays NULL */
{
    size_t n = 0;
    char *o, *p;
    if (!s) return 0;
    while (s[n]) n++;
    p = o = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) { *p++ = c; continue; }
        if (c < 0x800) *p++ = 0xC0 | c >> 6;
        else {
            if (c < 0x10000) *p++ = 0xE0 | c >> 12;
            else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); }
            *p++ = 0x80 | (c >> 6 & 63);
        }
        *p++ = 0x80 | (c & 63);
    }
    *p = 0;
    return o;
}

static int guid(const char *s)          /* {XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX} */
{
    if (!s || strlen(s) != 38 || s[0] != '{' || s[37] != '}') return 0;
    for (int i = 1; i < 37; i++)
        if (i == 9 || i == 14 || i == 19 || i == 24 ? s[i] != '-' : !isxdigit((unsigned char)s[i]))
            return 0;
    return 1;
}

static const char *tmpdir(void)         /* what Mono's Path.GetTempPath() uses */
{
    const char *t = getenv("TMPDIR");
    return t && *t ? t : "/tmp";
}

static int rec(char *out, char *code)   /* record path of a product (code upper-cased in place) */
{
    const char *d = getenv("MSI_STANDIN_DIR");
    char dir[PATH_MAX];
    if (d && *d) snprintf(dir, sizeof dir, "%s", d);
    else snprintf(dir, sizeof dir, "%s/msi-standin", tmpdir());
    for (char *p = dir + 1;; p++)       /* mkdir -p */
        if (*p == '/' || !*p) {
            char c = *p;
            *p = 0;
            mkdir(dir, 0755);
            if (!(*p = c)) break;
        }
    if (code && !guid(code)) return 0;
    for (char *p = code; p && *p; p++) *p = toupper((unsigned char)*p);
    snprintf(out, PATH_MAX, "%s/%s", dir, code ? code : "");
    return 1;
}

static char *get(const char *file, const char *key)    /* malloc'd value of a key= line, or NULL */
{
    FILE *f = fopen(file, "r");
    char *l = 0, *v = 0;
    size_t cap = 0, k = strlen(key);
    if (!f) return 0;
    while (!v && getline(&l, &cap, f) > 0) {
        char *s = l + (strncmp(l, "\xEF\xBB\xBF", 3) ? 0 : 3);
        s[strcspn(s, "\r\n")] = 0;
        if (!strncmp(s, key, k) && s[k] == '=') v = strdup(s + k + 1);
    }
    free(l);
    fclose(f);
    return v;
}

static int save(const char *f, const char *code, const char *upg, const char *pkg, char *cmd)
{
    FILE *o = fopen(f, "w");
    for (char *p = cmd; p && *p; p++) if (*p == '\n' || *p == '\r') *p = ' ';
    if (!o) return 0;
    fprintf(o, "ProductCode=%s\nUpgradeCode=%s\nPackage=%s\nCommandLine=%s\n",
            code, upg ? upg : "", pkg ? pkg : "", cmd ? cmd : "");
    return !fclose(o);
}

static const char *now(void)
{
    static char b[16];
    time_t t = time(0);
    strftime(b, sizeof b, "%H:%M:%S", localtime(&t));
    return b;
}

static const char *base(const char *p)
{
    const char *s = p ? strrchr(p, '/') : 0;
    return s ? s + 1 : p ? p : "";
}

static int msg(int kind, const char *fmt, ...)  /* log and send one message; 1 if cancelled */
{
    static const char *const names[] = { "FatalExit", "Error", "Warning", "User", "Info",
        "FilesInUse", "ResolveSource", "OutOfDiskSpace", "ActionStart", "ActionData", "Progress",
        "CommonData" };
    char b[8192];
    va_list a;
    int r = 0;
    va_start(a, fmt);
    vsnprintf(b, sizeof b, fmt, a);
    va_end(a);
    if (logf) fprintf(logf, "MSI (s) %s [%s]: %s\n", now(), names[kind], b);
    if (handler && (filter & 1u << kind)) r = handler(hctx, (uint32_t)kind << 24, b);
    if (logf && r != 0 && r != 1) fprintf(logf, "MSI (s) %s: handler answered %d\n", now(), r);
    return r == 2;
}

static void begin(const char *op, const char *what, const char *cmd)
{
    if (logpath[0] && (logf = fopen(logpath, logattrs & 1 ? "a" : "w"))) {
        setvbuf(logf, 0, _IOLBF, 0);
        fprintf(logf, "=== Logging started: %s %s %s, command line '%s' ===\n", now(), op,
                what ? what : "", cmd ? cmd : "");
    }
}

static uint32_t end(uint32_t r)
{
    if (logf) {
        fprintf(logf, "MSI (s) %s: Return value %u.\n=== Logging stopped: %s ===\n", now(), r, now());
        fclose(logf);
        logf = 0;
    }
    return r;
}

static int script(const char *const *a, const char *code, const char *pkg)   /* 1 if cancelled */
{
    int n = 0, done = 0;
    while (a[n]) n += 2;
    if (msg(M_COMMON, "1: 0 2: 1033 3: 1252 ") || msg(M_PROGRESS, "1: 0 2: %d 3: 0 4: 1 ", n / 2 * PER * STEP))
        return 1;
    for (; *a; a += 2) {
        if (msg(M_INFO, "Action start %s: %s.", now(), a[0]) || msg(M_START, "Action %s: %s. %s", now(), a[0], a[1]))
            return 1;
        for (int i = 0; i < PER; i++) {
            struct timespec t = { 0, 120000000 };
            if (msg(M_DATA, "File: %s, Product: %s, Part: %d", base(pkg), code, ++done)) return 1;
            nanosleep(&t, 0);
            if (msg(M_PROGRESS, "1: 2 2: %d ", STEP)) return 1;
        }
        if (msg(M_INFO, "Action ended %s: %s. Return value 1.", now(), a[0])) return 1;
    }
    return 0;
}

int MsiSetInternalUI(int level, void **hwnd)
{
    int old = ui_level;
    if ((level & 7) > 5) return 0;      /* invalid level: INSTALLUILEVEL_NOCHANGE */
    if (level) ui_level = level;
    if (hwnd) { void *w = *hwnd; *hwnd = owner; owner = w; }
    return old;
}

ui_fn MsiSetExternalUIW(ui_fn fn, uint32_t flt, void *ctx)
{
    ui_fn old = handler;
    handler = fn;
    filter = flt;
    hctx = ctx;
    return old;
}

uint32_t MsiEnableLogW(uint32_t mode, const u16 *file, uint32_t attrs)
{
    char *p = u8(file);
    snprintf(logpath, sizeof logpath, "%s", p && mode ? p : "");
    logattrs = attrs;
    free(p);
    return OK;
}

uint32_t MsiEnumRelatedProductsW(const u16 *upgrade, uint32_t reserved, uint32_t index, u16 *buf)
{
    char *u = u8(upgrade), dir[PATH_MAX], f[PATH_MAX + 64], *v;
    struct dirent **e;
    uint32_t r = NO_MORE;
    int n;
    if (!guid(u) || !buf || reserved) { free(u); return BAD_ARG; }
    rec(dir, 0);
    n = scandir(dir, &e, 0, alphasort);
    for (int i = 0; i < n; i++) {
        snprintf(f, sizeof f, "%s%s", dir, e[i]->d_name);
        if (r == NO_MORE && guid(e[i]->d_name) && (v = get(f, "UpgradeCode"))) {
            if (!strcasecmp(v, u) && !index--) {
                for (int k = 0; k < 39; k++) buf[k] = (unsigned char)e[i]->d_name[k];
                r = OK;
            }
            free(v);
        }
        free(e[i]);
    }
    if (n >= 0) free(e);
    free(u);
    return r;
}

int MsiQueryProductStateW(const u16 *product)
{
    char *c = u8(product), f[PATH_MAX];
    int r = c && rec(f, c) && !access(f, F_OK) ? 5 : -1;
    free(c);
    return r;
}

uint32_t MsiInstallProductW(const u16 *package, const u16 *cmdline)
{
    char *p = u8(package), *cmd = u8(cmdline), full[PATH_MAX], f[PATH_MAX], *code = 0, *upg = 0;
    struct stat st;
    uint32_t r;
    if (!p || !realpath(p, full) || stat(full, &st) || !S_ISREG(st.st_mode) || access(full, R_OK))
        r = OPEN_FAILED;
    else if (!(code = get(full, "ProductCode")) || !rec(f, code))
        r = BAD_PACKAGE;
    else {
        upg = get(full, "UpgradeCode");
        begin("Install", full, cmd);
        msg(M_INFO, "Installing product %s (upgrade code %s) from %s", code, upg ? upg : "", full);
        if (script(INSTALL, code, full)) r = USER_EXIT;
        else if (!save(f, code, upg, full, cmd)) r = FAILED;
        else {
            msg(M_INFO, "Product: %s -- Installation completed successfully.", code);
            r = OK;
        }
        end(r);
    }
    free(p); free(cmd); free(code); free(upg);
    return r;
}

uint32_t MsiConfigureProductExW(const u16 *product, int level, int state, const u16 *cmdline)
{
    char *c = u8(product), *cmd = u8(cmdline), f[PATH_MAX], *pkg;
    uint32_t r = UNKNOWN;
    (void)level;
    if (c && rec(f, c) && !access(f, F_OK)) {
        pkg = get(f, "Package");
        begin(state == 2 ? "Remove" : "Configure", c, cmd);
        if (script(state == 2 ? REMOVE : REPAIR, c, pkg)) r = USER_EXIT;
        else if (state == 2 && unlink(f)) r = FAILED;
        else {
            msg(M_INFO, "Product: %s -- %s completed successfully.", c, state == 2 ? "Removal" : "Configuration");
            r = OK;
        }
        end(r);
        free(pkg);
    }
    free(c); free(cmd);
    return r;
}

uint32_t MsiReinstallProductW(const u16 *product, uint32_t mode)
{
    char *c = u8(product), f[PATH_MAX], alt[PATH_MAX], *pkg, *upg, *cmd;
    uint32_t r = OK;
    if (!c || !rec(f, c) || access(f, F_OK)) { free(c); return UNKNOWN; }
    pkg = get(f, "Package");
    upg = get(f, "UpgradeCode");
    cmd = get(f, "CommandLine");
    begin("Reinstall", c, 0);
    msg(M_INFO, "Reinstalling product %s, mode 0x%x, package %s", c, mode, pkg ? pkg : "");
    if (!pkg || access(pkg, R_OK)) {
        const char *name = base(pkg);
        const char *t = tmpdir();
        snprintf(alt, sizeof alt, "%s%s%s", t, t[strlen(t) - 1] == '/' ? "" : "/", name);
        if (msg(M_RESOLVE, "1: %s 2: %s ", c, name)) r = USER_EXIT;
        else if (!*name || access(alt, R_OK)) r = NO_SOURCE;
        else { free(pkg); pkg = strdup(alt); }
    }
    if (!r) r = script(REPAIR, c, pkg) ? USER_EXIT : save(f, c, upg, pkg, cmd) ? OK : FAILED;
    free(c); free(pkg); free(upg); free(cmd);
    return end(r);
}
