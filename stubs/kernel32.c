/* Windows'un kernel32.dll'indeki MoveFileEx yerine geçen küçük kütüphane (Mono, Linux).
   Caltenor.exe.config'teki dllmap kernel32.dll'i buna yönlendirir. Yollar UTF-16 gelir,
   UTF-8'e çevrilip rename(2) ile taşınır; hata olursa errno kalır. */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>

static char *utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *d = malloc(n * 3 + 1), *p = d;
    if (!d) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return d;
}

/* bayrak: REPLACE_EXISTING (1) rename'in kendi davranışı; WRITE_THROUGH (8) için ayrıca bir şey gerekmez */
int MoveFileEx(const uint16_t *eski, const uint16_t *yeni, unsigned bayrak)
{
    (void)bayrak;
    char *e = utf8(eski), *y = utf8(yeni);
    int sonuc = e && y && rename(e, y) == 0;
    free(e);
    free(y);
    return sonuc;
}
