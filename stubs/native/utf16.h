/* UTF-16 helpers for the stand-ins of cfapi.dll and advapi32.dll: the program passes strings to them
 * as UTF-16 (CharSet.Unicode), and Linux paths are UTF-8. */
#include <stdint.h>
#include <stdlib.h>
#include <uchar.h>

static size_t utf16_len(const char16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

/* A new UTF-8 copy of s, to be freed; a lone surrogate becomes U+FFFD. */
static char *utf16_to_utf8(const char16_t *s)
{
    char *out = malloc(utf16_len(s) * 3 + 1), *o = out;
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000)
            c = 0xFFFD;
        if (c < 0x80) {
            *o++ = c;
        } else if (c < 0x800) {
            *o++ = 0xC0 | c >> 6;
            *o++ = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            *o++ = 0xE0 | c >> 12;
            *o++ = 0x80 | (c >> 6 & 0x3F);
            *o++ = 0x80 | (c & 0x3F);
        } else {
            *o++ = 0xF0 | c >> 18;
            *o++ = 0x80 | (c >> 12 & 0x3F);
            *o++ = 0x80 | (c >> 6 & 0x3F);
            *o++ = 0x80 | (c & 0x3F);
        }
    }
    *o = 0;
    return out;
}
