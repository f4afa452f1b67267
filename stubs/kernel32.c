/* Stand-in for Windows' kernel32.dll off Windows (libkernel32.so beside hubtools.exe). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

/* The OS thread id, as user32.c's message queues know the thread. */
uint32_t GetCurrentThreadId(void) { return (uint32_t)gettid(); }

/* A module already loaded; null: the program itself. */
void *GetModuleHandle(const char *name) { return dlopen(name, RTLD_LAZY | (name ? RTLD_NOLOAD : 0)); }

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

/* Physical memory from /proc/meminfo: MemTotal and MemAvailable; the load is the used percent. */
int GlobalMemoryStatusEx(MEMORYSTATUSEX *m) {
    char line[256];
    unsigned long long kb;
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f)) {
        if (sscanf(line, "MemTotal: %llu", &kb) == 1) m->ullTotalPhys = kb * 1024;
        else if (sscanf(line, "MemAvailable: %llu", &kb) == 1) m->ullAvailPhys = kb * 1024;
    }
    fclose(f);
    m->dwMemoryLoad = m->ullTotalPhys ? (uint32_t)((m->ullTotalPhys - m->ullAvailPhys) * 100 / m->ullTotalPhys) : 0;
    return 1;
}
