/* Stand-in for the kernel32.dll calls of the game scripts: LoadLibraryW and GetProcAddress over dlopen and dlsym. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

void *LoadLibraryW(const uint16_t *path)
{
    size_t length = 0, at = 0;
    while (path[length]) length++;
    char *name = malloc(length * 3 + 1);
    for (size_t i = 0; i < length; i++) {
        uint32_t c = path[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length) c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
        if (c < 0x80) name[at++] = (char)c;
        else if (c < 0x800) { name[at++] = (char)(0xC0 | c >> 6); name[at++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { name[at++] = (char)(0xE0 | c >> 12); name[at++] = (char)(0x80 | (c >> 6 & 0x3F)); name[at++] = (char)(0x80 | (c & 0x3F)); }
        else { name[at++] = (char)(0xF0 | c >> 18); name[at++] = (char)(0x80 | (c >> 12 & 0x3F)); name[at++] = (char)(0x80 | (c >> 6 & 0x3F)); name[at++] = (char)(0x80 | (c & 0x3F)); }
    }
    name[at] = 0;
    void *module = dlopen(name, RTLD_NOW);
    free(name);
    return module;
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}
