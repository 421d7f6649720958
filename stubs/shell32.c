/* Stand-in for Windows' shell32.dll (the shell), built as shell32.dll.so off Windows.
 * Only SHParseDisplayName and SHChangeNotify, as ShellNotification declares them.
 * An item-id list here is an allocated UTF-8 copy of the path it stands for. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>

#define HRESULT_FILE_NOT_FOUND ((int)0x80070002)

/* UTF-16 (as [MarshalAs(UnmanagedType.LPWStr)] hands it on) to a new UTF-8 string. */
static char *utf8_from_utf16(const uint16_t *name)
{
    size_t count = 0;
    while (name[count])
        count++;

    char *out = malloc(count * 3 + 1), *p = out;
    for (size_t i = 0; i < count; i++) {
        uint32_t c = name[i];
        if (c >= 0xD800 && c < 0xDC00 && name[i + 1] >= 0xDC00 && name[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (name[++i] - 0xDC00);
        if (c < 0x80) {
            *p++ = (char)c;
        } else if (c < 0x800) {
            *p++ = (char)(0xC0 | c >> 6);
            *p++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *p++ = (char)(0xE0 | c >> 12);
            *p++ = (char)(0x80 | (c >> 6 & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xF0 | c >> 18);
            *p++ = (char)(0x80 | (c >> 12 & 0x3F));
            *p++ = (char)(0x80 | (c >> 6 & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = '\0';
    return out;
}

int SHParseDisplayName(const uint16_t *pszName, void *pbc, char **ppidl, uint32_t sfgaoIn, uint32_t *psfgaoOut)
{
    struct stat st;
    char *path = utf8_from_utf16(pszName);

    (void)pbc;
    (void)sfgaoIn;
    *psfgaoOut = 0;
    if (stat(path, &st) != 0) {
        free(path);
        *ppidl = NULL;
        return HRESULT_FILE_NOT_FOUND;
    }
    *ppidl = path;
    return 0;
}

void SHChangeNotify(uint32_t wEventId, uint32_t uFlags, const char *dwItem1, const char *dwItem2)
{
    (void)uFlags;
    (void)dwItem2;
    fprintf(stderr, "shell32 stand-in: SHChangeNotify 0x%x %s\n", wEventId, dwItem1 ? dwItem1 : "(null)");
}
