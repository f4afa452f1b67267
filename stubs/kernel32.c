/* Stand-in for Windows' kernel32.dll off Windows (libkernel32.so beside hubtools.exe). */
#include <stdint.h>
#include <stdio.h>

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
