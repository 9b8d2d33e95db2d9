/* Stand-in for kernel32's LoadLibrary and GetProcAddress, reached through Mono's dllmap: the
 * Windows loader is not here, so they map to dlopen and dlsym. A bare file name is looked for in
 * the folder this shim was loaded from, where the program's files are. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

void *LoadLibrary(const char *name)
{
	Dl_info self;
	char path[4096];
	if (strchr(name, '/') == NULL && dladdr((void *)LoadLibrary, &self) && self.dli_fname) {
		const char *slash = strrchr(self.dli_fname, '/');
		int folder = slash ? (int)(slash - self.dli_fname) : 0;
		snprintf(path, sizeof path, "%.*s/%s", folder, self.dli_fname, name);
		void *handle = dlopen(path, RTLD_NOW);
		if (handle)
			return handle;
	}
	return dlopen(name, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name)
{
	return dlsym(module, name);
}
