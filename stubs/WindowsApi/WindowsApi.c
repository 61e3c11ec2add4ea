/*
 * Stand-in for the two Windows API calls the custom actions make outside the registry:
 * Kernel32's MoveFileExW and msi.dll's MsiGetProductInfoW. Built into libwindowsapi.so, which
 * CustomActionManaged.dll.config maps both DLL names to under Mono. Strings arrive as UTF-16.
 */
#include <stdint.h>
#include <stdio.h>
#include <sys/stat.h>

#define ERROR_UNKNOWN_PRODUCT 1605

/* UTF-16 to UTF-8, with backslashes read as '/'. */
static void to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        }
        if (c == '\\') {
            c = '/';
        }
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | (c >> 18));
            out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = '\0';
}

/* The one call made: no new name and DelayUntilReboot. Records the request for an existing file
 * and reports success; a missing file fails. */
int32_t MoveFileExW(const uint16_t *existing, const uint16_t *newName, uint32_t flags)
{
    char path[4096];
    struct stat st;
    (void)newName; (void)flags;
    to_utf8(existing, path, sizeof path);
    if (stat(path, &st) != 0) {
        return 0;
    }
    fprintf(stderr, "MoveFileEx: %s is deleted at the next restart\n", path);
    return 1;
}

/* This host has no registered products. */
uint32_t MsiGetProductInfoW(const uint16_t *product, const uint16_t *property, uint16_t *value, uint32_t *length)
{
    (void)product; (void)property; (void)value; (void)length;
    return ERROR_UNKNOWN_PRODUCT;
}
