/* Stand-in for Windows' pdh.dll off Windows (libpdh.so beside hubtools.exe), with the two
   counters that hubtools reads:
   - \Processor(_Total)\% Processor Time: the busy share of all CPUs between the last two
     collects, from /proc/stat;
   - \GPU Engine(*)\Utilization Percentage: these machines have no GPU, so its instances are read
     at each collect from the file named by GPU_ENGINES, one "<instance name> <percent>" a line.
     Without the variable it fails to add.
   Any other path fails to add with PDH_CSTATUS_NO_OBJECT. Strings are UTF-16, as on Windows. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define PDH_CSTATUS_NO_OBJECT 0xC0000BB8u
#define PDH_CSTATUS_INVALID_DATA 0xC0000BBAu
#define PDH_INVALID_DATA 0xC0000BC6u
#define PDH_MORE_DATA 0x800007D2u

/* Windows aligns the double to 8 bytes in 32-bit processes too: 16 bytes, and 24 an item. */
typedef struct { uint32_t status; double value __attribute__((aligned(8))); } PDH_FMT_COUNTERVALUE;
typedef struct { uint16_t *name; PDH_FMT_COUNTERVALUE value; } PDH_FMT_COUNTERVALUE_ITEM_W;

typedef struct { char name[256]; double value; } Instance;
typedef struct {
    unsigned long long busy[2], total[2];
    int samples;
    char *gpu_file;
    Instance *instances;
    int count;
} Query;
typedef struct { Query *query; int gpu; } Counter;

uint32_t PdhOpenQuery(const uint16_t *source, intptr_t user, Query **query) {
    *query = calloc(1, sizeof(Query));
    return 0;
}

uint32_t PdhAddEnglishCounter(Query *query, const uint16_t *path, intptr_t user, Counter **counter) {
    char p[256];
    int i = 0;
    for (; path[i] && i < 255; i++) p[i] = path[i] < 128 ? (char)path[i] : '?';
    p[i] = 0;
    const char *engines = getenv("GPU_ENGINES");
    int gpu = !strcasecmp(p, "\\GPU Engine(*)\\Utilization Percentage");
    *counter = NULL;
    if (gpu ? !(engines && *engines) : strcasecmp(p, "\\Processor(_Total)\\% Processor Time")) return PDH_CSTATUS_NO_OBJECT;
    if (gpu) query->gpu_file = strdup(engines);
    *counter = calloc(1, sizeof(Counter));
    (*counter)->query = query;
    (*counter)->gpu = gpu;
    return 0;
}

uint32_t PdhCollectQueryData(Query *q) {
    unsigned long long v[8] = { 0 }, total = 0;
    FILE *f = fopen("/proc/stat", "r");
    if (f) {
        /* user nice system idle iowait irq softirq steal; guest time is already in user */
        if (fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", v, v + 1, v + 2, v + 3, v + 4, v + 5, v + 6, v + 7) < 4) memset(v, 0, sizeof v);
        fclose(f);
    }
    for (int i = 0; i < 8; i++) total += v[i];
    q->busy[0] = q->busy[1]; q->total[0] = q->total[1];
    q->busy[1] = total - v[3] - v[4]; q->total[1] = total;
    q->samples++;
    if (q->gpu_file) {
        char line[512];
        Instance in;
        q->count = 0;
        if ((f = fopen(q->gpu_file, "r"))) {
            while (fgets(line, sizeof line, f))
                if (sscanf(line, "%255s %lf", in.name, &in.value) == 2) {
                    q->instances = realloc(q->instances, (q->count + 1) * sizeof(Instance));
                    q->instances[q->count++] = in;
                }
            fclose(f);
        }
    }
    return 0;
}

uint32_t PdhGetFormattedCounterValue(Counter *c, uint32_t format, uint32_t *type, PDH_FMT_COUNTERVALUE *value) {
    Query *q = c->query;
    value->value = 0;
    if (c->gpu || q->samples < 2) { value->status = PDH_CSTATUS_INVALID_DATA; return PDH_INVALID_DATA; }
    unsigned long long dt = q->total[1] - q->total[0];
    value->status = 0;
    value->value = dt ? 100.0 * (q->busy[1] - q->busy[0]) / dt : 0;
    return 0;
}

/* The items, then their UTF-16 names in the same buffer. Without a buffer, or with one too small,
   it answers the size needed in *size and PDH_MORE_DATA. */
uint32_t PdhGetFormattedCounterArray(Counter *c, uint32_t format, uint32_t *size, uint32_t *count, PDH_FMT_COUNTERVALUE_ITEM_W *items) {
    Query *q = c->query;
    int n = c->gpu ? q->count : 0;
    uint32_t need = n * sizeof(PDH_FMT_COUNTERVALUE_ITEM_W);
    for (int i = 0; i < n; i++) need += (strlen(q->instances[i].name) + 1) * sizeof(uint16_t);
    *count = n;
    if (!items || *size < need) { *size = need; return PDH_MORE_DATA; }
    uint16_t *names = (uint16_t *)(items + n);
    for (int i = 0; i < n; i++) {
        items[i].name = names;
        items[i].value.status = 0;
        items[i].value.value = q->instances[i].value;
        for (const char *s = q->instances[i].name; ; s++) { *names++ = (unsigned char)*s; if (!*s) break; }
    }
    *size = need;
    return 0;
}
