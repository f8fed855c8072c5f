/* Stand-in for the three calls of Windows' kernel32.dll that the wrapper imports (LoadLibrary,
 * GetProcAddress, FreeLibrary), on the Linux dynamic loader. Built as kernel32.dll.so, the name
 * that .NET probes for DllImport("kernel32.dll"). */
#include <dlfcn.h>
#include <stddef.h>

void *LoadLibrary(const char *name)
{
    return dlopen(name, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

/* Like Windows, a NULL module is refused without calling anything. */
int FreeLibrary(void *module)
{
    return module != NULL && dlclose(module) == 0;
}
