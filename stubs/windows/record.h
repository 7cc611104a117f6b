/*
 * Windows shutdown stand-in, shared part: appends one line per call to the file that
 * WINDOWS_STANDIN_LOG names (standard error when unset). Nothing is restarted.
 */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>

static void record(const char *format, ...)
{
    const char *path = getenv("WINDOWS_STANDIN_LOG");
    FILE *out = path ? fopen(path, "a") : stderr;
    va_list args;
    if (!out)
        return;
    va_start(args, format);
    vfprintf(out, format, args);
    va_end(args);
    fputc('\n', out);
    if (out != stderr)
        fclose(out);
}
