/*
 * Stand-in for the Windows calls that Mono lacks, for running the Illustrator setup on Linux.
 * Loaded with LD_PRELOAD into mono:
 * - MoveFileEx (kernel32): Mono finds it among the process's own symbols. It records each request
 *   (path and flags, e.g. 4 = MOVEFILE_DELAY_UNTIL_REBOOT) as a line "path<TAB>flags" in the file
 *   named by CYVERIA_MOVEFILE_LOG (default: movefileex.log in the working folder) and returns TRUE.
 * - open/open64: a file created under a name ending ".exe" or ".exe.new" gets the exec bit, as
 *   Windows runs any .exe.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <fcntl.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

static void write_utf8(FILE *file, const uint16_t *text)
{
    for (; text && *text; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c <= 0xDBFF && text[1] >= 0xDC00 && text[1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c < 0x80) fputc((int)c, file);
        else if (c < 0x800) fprintf(file, "%c%c", 0xC0 | (c >> 6), 0x80 | (c & 0x3F));
        else if (c < 0x10000) fprintf(file, "%c%c%c", 0xE0 | (c >> 12), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
        else fprintf(file, "%c%c%c%c", 0xF0 | (c >> 18), 0x80 | ((c >> 12) & 0x3F), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
    }
}

int MoveFileEx(const uint16_t *existing, const uint16_t *replacement, int flags)
{
    const char *name = getenv("CYVERIA_MOVEFILE_LOG");
    FILE *log = fopen(name && *name ? name : "movefileex.log", "a");
    if (!log) return 0;
    write_utf8(log, existing);
    if (replacement) {
        fputs(" -> ", log);
        write_utf8(log, replacement);
    }
    fprintf(log, "\t%d\n", flags);
    fclose(log);
    return 1;
}

static mode_t executable_mode(const char *path, int flags, mode_t mode)
{
    size_t length = strlen(path);
    int exe = (length >= 4 && strcmp(path + length - 4, ".exe") == 0)
        || (length >= 8 && strcmp(path + length - 8, ".exe.new") == 0);
    return (flags & O_CREAT) && exe ? mode | 0111 : mode;
}

#define WRAP_OPEN(name)                                                          \
    int name(const char *path, int flags, ...)                                   \
    {                                                                            \
        static int (*next)(const char *, int, ...);                              \
        mode_t mode = 0;                                                         \
        if (!next) next = (int (*)(const char *, int, ...))dlsym(RTLD_NEXT, #name); \
        if (flags & O_CREAT) {                                                   \
            va_list args;                                                        \
            va_start(args, flags);                                               \
            mode = (mode_t)va_arg(args, int);                                    \
            va_end(args);                                                        \
        }                                                                        \
        return next(path, flags, executable_mode(path, flags, mode));            \
    }

WRAP_OPEN(open)
WRAP_OPEN(open64)
