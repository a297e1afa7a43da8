/*
 * Stand-in for the one KERNEL32 function that DocabDbControl calls, for Mono on Linux, where
 * Windows is not there: GetPrivateProfileStringW reads a key of a section of an .ini file.
 * Strings are UTF-16, as Mono passes them for CharSet.Unicode; the file is read as UTF-8.
 * Built into libkernel32.so; src/App.config maps KERNEL32.DLL to it.
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* UTF-16 to a new UTF-8 string; NULL gives NULL. */
static char *to_utf8(const uint16_t *s)
{
    size_t n = 0, i = 0, o = 0;
    char *r;
    if (s == NULL) return NULL;
    while (s[n]) n++;
    r = malloc(n * 3 + 1);
    while (i < n) {
        uint32_t c = s[i++];
        if (c >= 0xD800 && c < 0xDC00 && i < n && s[i] >= 0xDC00 && s[i] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[i++] - 0xDC00);
        if (c < 0x80) r[o++] = (char)c;
        else if (c < 0x800) { r[o++] = 0xC0 | (c >> 6); r[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { r[o++] = 0xE0 | (c >> 12); r[o++] = 0x80 | ((c >> 6) & 0x3F); r[o++] = 0x80 | (c & 0x3F); }
        else { r[o++] = 0xF0 | (c >> 18); r[o++] = 0x80 | ((c >> 12) & 0x3F); r[o++] = 0x80 | ((c >> 6) & 0x3F); r[o++] = 0x80 | (c & 0x3F); }
    }
    r[o] = 0;
    return r;
}

/* Copies UTF-8 text into out as UTF-16, at most size-1 units and a NUL; returns the units copied. */
static uint32_t copy_utf16(const unsigned char *s, uint16_t *out, uint32_t size)
{
    uint32_t o = 0;
    if (size == 0) return 0;
    while (*s && o + 1 < size) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- > 0 && (*s & 0xC0) == 0x80) c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (o + 2 >= size) break;
            c -= 0x10000;
            out[o++] = 0xD800 + (c >> 10);
            c = 0xDC00 + (c & 0x3FF);
        }
        out[o++] = (uint16_t)c;
    }
    out[o] = 0;
    return o;
}

/* Trims blanks at both ends in place. */
static char *trim(char *s)
{
    char *e;
    while (isspace((unsigned char)*s)) s++;
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

uint32_t GetPrivateProfileStringW(const uint16_t *appName, const uint16_t *keyName, const uint16_t *defaultValue,
                                  uint16_t *returned, uint32_t size, const uint16_t *fileName)
{
    char *app = to_utf8(appName), *key = to_utf8(keyName), *file = to_utf8(fileName);
    char *def = to_utf8(defaultValue), *value = NULL, line[4096];
    int inSection = 0;
    uint32_t copied;
    FILE *f = file ? fopen(file, "r") : NULL;

    while (f && app && key && value == NULL && fgets(line, sizeof line, f)) {
        char *t = trim(line), *eq;
        if (*t == '[') {
            char *end = strchr(t, ']');
            if (end) *end = 0;
            inSection = strcasecmp(trim(t + 1), app) == 0;
        } else if (inSection && (eq = strchr(t, '=')) != NULL) {
            *eq = 0;
            if (strcasecmp(trim(t), key) == 0) value = trim(eq + 1);
        }
    }
    copied = copy_utf16((const unsigned char *)(value ? value : def ? def : ""), returned, size);
    if (f) fclose(f);
    free(app); free(key); free(file); free(def);
    return copied;
}
