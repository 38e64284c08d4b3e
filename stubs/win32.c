/*
 * Stand-in for the Win32 functions that OptiCare PC imports (kernel32, psapi, shell32, wintrust,
 * uxtheme), for running under Mono on Linux. Each function does its work from this machine:
 * /proc for memory, processor times, uptime and processes, the desktop Trash of this user for the
 * Recycle Bin. Built by stubs/env.sh; kernel32 is reached through LD_PRELOAD, the others as
 * libpsapi.so, libshell32.so, libwintrust.so and libuxtheme.so on LD_LIBRARY_PATH.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
    uint64_t ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

typedef struct { int32_t cbSize; int64_t i64Size, i64NumItems; } SHQUERYRBINFO;

/* ---- kernel32 ---- */

static uint64_t meminfo(const char *key)
{
    FILE *f = fopen("/proc/meminfo", "r");
    char name[64]; unsigned long long kb; uint64_t r = 0;
    if (!f) return 0;
    while (fscanf(f, "%63s %llu kB\n", name, &kb) == 2)
        if (strncmp(name, key, strlen(key)) == 0 && name[strlen(key)] == ':') { r = kb * 1024ULL; break; }
    fclose(f);
    return r;
}

int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    uint64_t total = meminfo("MemTotal"), avail = meminfo("MemAvailable");
    uint64_t swap = meminfo("SwapTotal"), swapFree = meminfo("SwapFree");
    if (total == 0) return 0;
    m->ullTotalPhys = total; m->ullAvailPhys = avail;
    m->dwMemoryLoad = (uint32_t)((total - avail) * 100 / total);
    m->ullTotalPageFile = total + swap; m->ullAvailPageFile = avail + swapFree;
    m->ullTotalVirtual = m->ullAvailVirtual = (uint64_t)1 << 47;
    m->ullAvailExtendedVirtual = 0;
    return 1;
}

/* Times in 100 ns units, as FILETIME; the kernel time includes the idle time, as on Windows. */
int GetSystemTimes(int64_t *idle, int64_t *kernel, int64_t *user)
{
    unsigned long long u, n, s, i, w, irq, sirq, steal = 0;
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int got = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", &u, &n, &s, &i, &w, &irq, &sirq, &steal);
    fclose(f);
    if (got < 7) return 0;
    int64_t tick = 10000000 / sysconf(_SC_CLK_TCK);
    *idle = (int64_t)(i + w) * tick;
    *kernel = (int64_t)(s + irq + sirq + i + w) * tick;
    *user = (int64_t)(u + n + steal) * tick;
    return 1;
}

uint64_t GetTickCount64(void)
{
    struct timespec t;
    clock_gettime(CLOCK_BOOTTIME, &t);
    return (uint64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

/* The handle of a process is its id; zero when no such process runs. */
void *OpenProcess(int rights, int inherit, int pid)
{
    char p[64];
    (void)rights; (void)inherit;
    snprintf(p, sizeof p, "/proc/%d", pid);
    return pid > 0 && access(p, F_OK) == 0 ? (void *)(intptr_t)pid : NULL;
}

int CloseHandle(void *h) { return h != NULL; }

int QueryFullProcessImageName(void *h, int flags, uint16_t *name, int *size)
{
    char p[64], target[PATH_MAX];
    (void)flags;
    snprintf(p, sizeof p, "/proc/%d/exe", (int)(intptr_t)h);
    ssize_t n = readlink(p, target, sizeof target - 1);
    if (n < 0 || n >= *size) return 0;
    /* UTF-8 to UTF-16; paths outside the Basic Multilingual Plane are not expected here. */
    int o = 0;
    for (ssize_t i = 0; i < n; ) {
        unsigned char c = target[i];
        uint32_t cp; int len;
        if (c < 0x80) { cp = c; len = 1; }
        else if ((c >> 5) == 6) { cp = c & 0x1F; len = 2; }
        else if ((c >> 4) == 14) { cp = c & 0x0F; len = 3; }
        else { cp = c & 0x07; len = 4; }
        for (int k = 1; k < len && i + k < n; k++) cp = (cp << 6) | (target[i + k] & 0x3F);
        i += len;
        if (o >= *size - 1) return 0;
        name[o++] = (uint16_t)(cp > 0xFFFF ? '?' : cp);
    }
    name[o] = 0;
    *size = o;
    return 1;
}

/* ---- psapi: Linux has no working-set trim ---- */

int EmptyWorkingSet(void *h) { (void)h; return 1; }

/* ---- shell32: the Recycle Bin is the desktop Trash of this user ---- */

static void trash_dir(char *out, size_t len, const char *sub)
{
    const char *data = getenv("XDG_DATA_HOME");
    if (data && *data) snprintf(out, len, "%s/Trash/%s", data, sub);
    else snprintf(out, len, "%s/.local/share/Trash/%s", getenv("HOME") ? getenv("HOME") : "", sub);
}

static int64_t tree_size(const char *path)
{
    struct stat st;
    if (lstat(path, &st) != 0) return 0;
    if (!S_ISDIR(st.st_mode)) return st.st_size;
    int64_t total = 0;
    DIR *d = opendir(path);
    if (!d) return 0;
    struct dirent *e;
    char child[PATH_MAX];
    while ((e = readdir(d)) != NULL) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        snprintf(child, sizeof child, "%s/%s", path, e->d_name);
        total += tree_size(child);
    }
    closedir(d);
    return total;
}

static int remove_tree(const char *path)
{
    struct stat st;
    if (lstat(path, &st) != 0) return 0;
    if (S_ISDIR(st.st_mode)) {
        DIR *d = opendir(path);
        struct dirent *e;
        char child[PATH_MAX];
        if (d) {
            while ((e = readdir(d)) != NULL) {
                if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
                snprintf(child, sizeof child, "%s/%s", path, e->d_name);
                remove_tree(child);
            }
            closedir(d);
        }
        return rmdir(path);
    }
    return unlink(path);
}

int SHQueryRecycleBin(const uint16_t *root, SHQUERYRBINFO *info)
{
    char files[PATH_MAX];
    (void)root;
    trash_dir(files, sizeof files, "files");
    info->i64Size = 0; info->i64NumItems = 0;
    DIR *d = opendir(files);
    if (!d) return 0;
    struct dirent *e;
    char child[PATH_MAX];
    while ((e = readdir(d)) != NULL) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        snprintf(child, sizeof child, "%s/%s", files, e->d_name);
        info->i64Size += tree_size(child);
        info->i64NumItems++;
    }
    closedir(d);
    return 0;
}

int SHEmptyRecycleBin(void *hwnd, const uint16_t *root, uint32_t flags)
{
    const char *subs[] = { "files", "info" };
    char dir[PATH_MAX], child[PATH_MAX];
    int failed = 0;
    (void)hwnd; (void)root; (void)flags;
    for (int k = 0; k < 2; k++) {
        trash_dir(dir, sizeof dir, subs[k]);
        DIR *d = opendir(dir);
        struct dirent *e;
        if (!d) continue;
        while ((e = readdir(d)) != NULL) {
            if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
            snprintf(child, sizeof child, "%s/%s", dir, e->d_name);
            if (remove_tree(child) != 0) failed = 1;
        }
        closedir(d);
    }
    return failed ? (int)0x80004005 /* E_FAIL */ : 0;
}

/* ---- wintrust: no Authenticode here, every file reads as unsigned ---- */

int WinVerifyTrust(void *hwnd, void *action, void *data)
{
    (void)hwnd; (void)action; (void)data;
    return (int)0x800B0100; /* TRUST_E_NOSIGNATURE */
}

/* ---- uxtheme: no window themes under X11 ---- */

int SetWindowTheme(void *hwnd, const uint16_t *app, const uint16_t *list)
{
    (void)hwnd; (void)app; (void)list;
    return 0;
}
