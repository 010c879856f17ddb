/*
 * Stand-in for the three kernel32.dll functions that FMUController's NativeDlls calls
 * (LoadLibrary, GetProcAddress, FreeLibrary), for Mono on Linux, where kernel32 can't be had.
 * FMUController.dll.config maps kernel32.dll to this library. As Windows looks in the
 * application's folder first, a bare name is tried in the current directory first.
 */
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

void *LoadLibrary(const char *name)
{
    void *handle = NULL;
    if (name == NULL)
        return NULL;
    if (strchr(name, '/') == NULL) {
        char local[4096];
        snprintf(local, sizeof local, "./%s", name);
        handle = dlopen(local, RTLD_NOW | RTLD_LOCAL);
    }
    if (handle == NULL)
        handle = dlopen(name, RTLD_NOW | RTLD_LOCAL);
    return handle;
}

void *LoadLibraryA(const char *name)
{
    return LoadLibrary(name);
}

void *GetProcAddress(void *module, const char *procName)
{
    if (module == NULL || procName == NULL)
        return NULL;
    return dlsym(module, procName);
}

int FreeLibrary(void *module)
{
    if (module == NULL)
        return 0;
    return dlclose(module) == 0;
}
