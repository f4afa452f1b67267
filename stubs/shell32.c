/* Stand-in for Windows' shell32.dll off Windows (libshell32.so beside hubtools.exe): the recycle
   bin is the desktop trash of Linux, $XDG_DATA_HOME/Trash, else $HOME/.local/share/Trash, with
   the trashed entries in files/ and their records in info/. The root argument is not used. */
#define _XOPEN_SOURCE 500
#include <dirent.h>
#include <errno.h>
#include <ftw.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int32_t cbSize; int64_t size; int64_t items; } SHQUERYRBINFO;

#define S_OK 0
#define E_FAIL ((int32_t)0x80004005)
#define E_ACCESSDENIED ((int32_t)0x80070005)
#define E_UNEXPECTED ((int32_t)0x8000FFFF)

static void trash_dir(char *out, size_t n, const char *sub) {
    const char *xdg = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    if (xdg && *xdg) snprintf(out, n, "%s/Trash/%s", xdg, sub);
    else snprintf(out, n, "%s/.local/share/Trash/%s", home ? home : "", sub);
}

static int64_t bytes;
static int add_bytes(const char *path, const struct stat *st, int type, struct FTW *ftw) {
    if (type == FTW_F) bytes += st->st_size;
    return 0;
}

int32_t SHQueryRecycleBin(const uint16_t *root, SHQUERYRBINFO *info) {
    char dir[4096];
    struct dirent *e;
    trash_dir(dir, sizeof dir, "files");
    info->size = info->items = 0;
    DIR *d = opendir(dir);
    if (!d) return S_OK;
    while ((e = readdir(d)))
        if (strcmp(e->d_name, ".") && strcmp(e->d_name, "..")) info->items++;
    closedir(d);
    bytes = 0;
    nftw(dir, add_bytes, 16, FTW_PHYS);
    info->size = bytes;
    return S_OK;
}

static int removed, failed;
static int remove_entry(const char *path, const struct stat *st, int type, struct FTW *ftw) {
    if (ftw->level == 0) return 0; /* files/ and info/ themselves stay */
    if (remove(path) == 0) removed++;
    else if (!failed) failed = errno;
    return 0;
}

int32_t SHEmptyRecycleBin(void *hwnd, const uint16_t *root, uint32_t flags) {
    static const char *subs[] = { "files", "info" };
    char dir[4096];
    removed = failed = 0;
    for (int i = 0; i < 2; i++) {
        trash_dir(dir, sizeof dir, subs[i]);
        nftw(dir, remove_entry, 16, FTW_DEPTH | FTW_PHYS);
    }
    if (failed) return failed == EACCES || failed == EPERM || failed == EROFS ? E_ACCESSDENIED : E_FAIL;
    return removed ? S_OK : E_UNEXPECTED; /* Windows answers E_UNEXPECTED for an empty bin */
}
