/*
 * Stand-in for FlowCore.dll, the native Windows scanner, which is not available here. It scans
 * nothing: Scan(module, root, callback) reads the records a real scan would report from the plain
 * text file <root>/flowcore-<module>.txt, one record a line as level<TAB>name<TAB>detail in UTF-8,
 * with "\n" in the detail standing for a line break and "\\" for a backslash, and hands each to
 * the callback as UTF-16 strings until the callback returns 0. A missing file reports nothing.
 * Built with gcc into FlowCore.dll.so, which .NET on Linux loads for DllImport("FlowCore.dll").
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

typedef int (*Callback)(int level, const char16_t *name, const char16_t *detail);

/* UTF-16 to UTF-8; a surrogate pair becomes one four-byte sequence. */
static char *Narrow(const char16_t *text)
{
    size_t length = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *at = out;
    for (size_t i = 0; i < length; i++) {
        unsigned long c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length) c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *at++ = (char)c;
        else if (c < 0x800) { *at++ = (char)(0xC0 | c >> 6); *at++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *at++ = (char)(0xE0 | c >> 12); *at++ = (char)(0x80 | (c >> 6 & 0x3F)); *at++ = (char)(0x80 | (c & 0x3F)); }
        else { *at++ = (char)(0xF0 | c >> 18); *at++ = (char)(0x80 | (c >> 12 & 0x3F)); *at++ = (char)(0x80 | (c >> 6 & 0x3F)); *at++ = (char)(0x80 | (c & 0x3F)); }
    }
    *at = 0;
    return out;
}

/* UTF-8 to UTF-16; with escapes set, \n becomes a line break and \\ one backslash. */
static char16_t *Widen(const char *text, int escapes)
{
    char16_t *out = malloc((strlen(text) + 1) * sizeof(char16_t)), *at = out;
    const unsigned char *p = (const unsigned char *)text;
    while (*p) {
        unsigned long c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- > 0 && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (escapes && c == '\\' && (*p == 'n' || *p == '\\')) c = *p++ == 'n' ? '\n' : '\\';
        if (c >= 0x10000) { c -= 0x10000; *at++ = (char16_t)(0xD800 | c >> 10); c = 0xDC00 | (c & 0x3FF); }
        *at++ = (char16_t)c;
    }
    *at = 0;
    return out;
}

void Scan(int module, const char16_t *root, Callback callback)
{
    char line[1 << 16], path[4096], *folder = Narrow(root);
    snprintf(path, sizeof path, "%s/flowcore-%d.txt", folder, module);
    free(folder);
    FILE *input = fopen(path, "r");
    if (!input) return;
    while (fgets(line, sizeof line, input)) {
        line[strcspn(line, "\r\n")] = 0;
        char *name = strchr(line, '\t'), *detail = name ? strchr(name + 1, '\t') : NULL;
        if (!detail) continue;
        *name++ = 0;
        *detail++ = 0;
        char16_t *wideName = Widen(name, 0), *wideDetail = Widen(detail, 1);
        int more = callback(atoi(line), wideName, wideDetail);
        free(wideName);
        free(wideDetail);
        if (!more) break;
    }
    fclose(input);
}
