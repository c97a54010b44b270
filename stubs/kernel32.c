/* Stand-in for the two kernel32.dll calls the launcher makes (MoveFileExW and
   GetFileInformationByHandle), which Mono's own kernel32 mapping lacks. Built into a
   shared library and loaded with LD_PRELOAD; see the README. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>

struct file_details {
    uint32_t attributes;
    uint32_t created[2], accessed[2], modified[2];
    uint32_t volume, sizeHigh, sizeLow, links, idHigh, idLow;
};

/* Turns a NUL-terminated UTF-16 string into a newly allocated UTF-8 one. */
static char *utf8(const uint16_t *text)
{
    size_t length = 0, n = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1);
    if (!out) return NULL;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
    return out;
}

/* rename replaces an existing target, as MOVEFILE_REPLACE_EXISTING asks. */
int MoveFileExW(const uint16_t *source, const uint16_t *destination, int flags)
{
    (void)flags;
    char *from = utf8(source), *to = utf8(destination);
    int ok = from && to && rename(from, to) == 0;
    free(from);
    free(to);
    return ok;
}

/* Under Mono a FileStream's SafeFileHandle holds the file descriptor. */
int GetFileInformationByHandle(intptr_t handle, struct file_details *details)
{
    struct stat s;
    if (fstat((int)handle, &s) != 0) return 0;
    *details = (struct file_details){0};
    details->attributes = S_ISDIR(s.st_mode) ? 0x10 : 0x80;
    details->volume = (uint32_t)s.st_dev;
    details->sizeHigh = (uint32_t)((uint64_t)s.st_size >> 32);
    details->sizeLow = (uint32_t)s.st_size;
    details->links = (uint32_t)s.st_nlink;
    details->idHigh = (uint32_t)((uint64_t)s.st_ino >> 32);
    details->idLow = (uint32_t)s.st_ino;
    return 1;
}
