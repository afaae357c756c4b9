/* Stand-in for the kernel32.dll calls of the game scripts: LoadLibraryW and GetProcAddress over dlopen and dlsym. */
#include <dlfcn.h>
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>

void *LoadLibraryW(const uint16_t *path)
{
    size_t length = 0;
    while (path[length]) length++;
    char *name = calloc(length * 3 + 1, 1), *in = (char *)path, *out = name;
    size_t in_left = length * 2, out_left = length * 3;
    iconv_t utf8 = iconv_open("UTF-8", "UTF-16LE");
    iconv(utf8, &in, &in_left, &out, &out_left);
    iconv_close(utf8);
    void *module = dlopen(name, RTLD_NOW);
    free(name);
    return module;
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}
