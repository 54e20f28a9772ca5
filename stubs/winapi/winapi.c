/* Stand-in for the few Windows calls the hub makes to tell who is connecting (kernel32 Toolhelp,
 * OpenProcess, QueryFullProcessImageNameW, CloseHandle; iphlpapi GetExtendedTcpTable; user32
 * AllowSetForegroundWindow), answered from /proc on Linux. Built into kernel32.dll.so,
 * iphlpapi.dll.so and user32.dll.so, found through LD_LIBRARY_PATH. Not part of the product. */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct {
    uint32_t dwSize, cntUsage, th32ProcessID;
    uintptr_t th32DefaultHeapID;
    uint32_t th32ModuleID, cntThreads, th32ParentProcessID;
    int32_t pcPriClassBase;
    uint32_t dwFlags;
    uint16_t szExeFile[260];
} PROCESSENTRY32W;

typedef struct { int count, next; int *pids; } Snapshot;

static void to_utf16(const char *s, uint16_t *out, int max) {
    int i = 0;
    for (; s[i] && i < max - 1; i++) out[i] = (unsigned char)s[i];
    out[i] = 0;
}

/* The name a process goes by: its comm, or the executable's file name when comm was cut short. */
static int proc_name(int pid, char *name, size_t size) {
    char path[64], comm[64] = "", exe[4096];
    snprintf(path, sizeof path, "/proc/%d/comm", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    if (!fgets(comm, sizeof comm, f)) comm[0] = 0;
    fclose(f);
    comm[strcspn(comm, "\n")] = 0;
    snprintf(name, size, "%s", comm);
    snprintf(path, sizeof path, "/proc/%d/exe", pid);
    ssize_t n = readlink(path, exe, sizeof exe - 1);
    if (n > 0 && strlen(comm) >= 15) {
        exe[n] = 0;
        const char *base = strrchr(exe, '/');
        base = base ? base + 1 : exe;
        if (strncmp(base, comm, strlen(comm)) == 0) snprintf(name, size, "%s", base);
    }
    return 1;
}

static int parent_of(int pid) {
    char path[64], buf[1024];
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    char *p = strrchr(buf, ')');
    int ppid = 0;
    if (p) sscanf(p + 1, " %*c %d", &ppid);
    return ppid;
}

void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid) {
    (void)flags; (void)pid;
    Snapshot *s = calloc(1, sizeof *s);
    int cap = 256;
    s->pids = malloc(cap * sizeof(int));
    DIR *d = opendir("/proc");
    struct dirent *e;
    while (d && (e = readdir(d))) {
        int id = atoi(e->d_name);
        if (id <= 0) continue;
        if (s->count == cap) s->pids = realloc(s->pids, (cap *= 2) * sizeof(int));
        s->pids[s->count++] = id;
    }
    if (d) closedir(d);
    return s;
}

static int next_entry(Snapshot *s, PROCESSENTRY32W *entry) {
    char name[4096];
    while (s && s->next < s->count) {
        int pid = s->pids[s->next++];
        if (!proc_name(pid, name, sizeof name)) continue;
        entry->th32ProcessID = pid;
        entry->th32ParentProcessID = parent_of(pid);
        to_utf16(name, entry->szExeFile, 260);
        return 1;
    }
    return 0;
}

int Process32FirstW(void *snap, PROCESSENTRY32W *entry) {
    if (!snap) return 0;
    ((Snapshot *)snap)->next = 0;
    return next_entry(snap, entry);
}

int Process32NextW(void *snap, PROCESSENTRY32W *entry) { return next_entry(snap, entry); }

/* A process handle is its pid, tagged so CloseHandle can tell it from a snapshot. */
#define PID_TAG ((uintptr_t)1 << 48)

void *OpenProcess(uint32_t rights, int inherit, int pid) {
    (void)rights; (void)inherit;
    char path[64];
    snprintf(path, sizeof path, "/proc/%d", pid);
    return access(path, F_OK) == 0 ? (void *)(PID_TAG | (uintptr_t)pid) : NULL;
}

int QueryFullProcessImageNameW(void *process, uint32_t flags, uint16_t *name, int *size) {
    (void)flags;
    char path[64], exe[4096];
    snprintf(path, sizeof path, "/proc/%d/exe", (int)((uintptr_t)process & 0xffffffff));
    ssize_t n = readlink(path, exe, sizeof exe - 1);
    if (n <= 0 || n >= *size) return 0;
    exe[n] = 0;
    to_utf16(exe, name, *size);
    *size = (int)n;
    return 1;
}

int CloseHandle(void *handle) {
    if (handle && !((uintptr_t)handle & PID_TAG)) {
        free(((Snapshot *)handle)->pids);
        free(handle);
    }
    return 1;
}

/* Socket inode -> owning pid, from /proc/<pid>/fd, read once per table. */
typedef struct { unsigned long inode; int pid; } Owner;

static int owners(Owner **out) {
    char path[300], link[128];
    int n = 0, cap = 256;
    Owner *list = malloc(cap * sizeof *list);
    DIR *d = opendir("/proc");
    struct dirent *e;
    while (d && (e = readdir(d))) {
        int pid = atoi(e->d_name);
        if (pid <= 0) continue;
        snprintf(path, sizeof path, "/proc/%d/fd", pid);
        DIR *fds = opendir(path);
        struct dirent *fe;
        while (fds && (fe = readdir(fds))) {
            snprintf(path, sizeof path, "/proc/%d/fd/%s", pid, fe->d_name);
            ssize_t len = readlink(path, link, sizeof link - 1);
            unsigned long inode;
            if (len <= 0) continue;
            link[len] = 0;
            if (sscanf(link, "socket:[%lu]", &inode) != 1) continue;
            if (n == cap) list = realloc(list, (cap *= 2) * sizeof *list);
            list[n].inode = inode;
            list[n++].pid = pid;
        }
        if (fds) closedir(fds);
    }
    if (d) closedir(d);
    *out = list;
    return n;
}

static int owner_of(const Owner *list, int n, unsigned long inode) {
    for (int i = 0; inode && i < n; i++)
        if (list[i].inode == inode) return list[i].pid;
    return 0;
}

static void put_u32(uint8_t *p, uint32_t v) { memcpy(p, &v, 4); }

/* Linux TCP states (1 ESTABLISHED ... 10 LISTEN) in Windows' MIB_TCP_STATE numbering. */
static uint32_t win_state(int s) {
    static const uint32_t map[] = {0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9};
    return s >= 0 && s < 12 ? map[s] : 0;
}

uint32_t GetExtendedTcpTable(void *buffer, int *size, int order, int af, int table, uint32_t reserved) {
    (void)order; (void)reserved;
    const int v6 = af == 23;
    const int row = v6 ? 56 : 24;
    FILE *f = fopen(v6 ? "/proc/net/tcp6" : "/proc/net/tcp", "r");
    if (!f) return 87;
    char line[512];
    int count = 0, cap = 64;
    uint8_t *rows = calloc(cap, row);
    Owner *known = NULL;
    int nknown = buffer ? owners(&known) : 0;
    fgets(line, sizeof line, f);
    while (fgets(line, sizeof line, f)) {
        char local[64], remote[64];
        unsigned lport, rport, st;
        unsigned long inode;
        if (sscanf(line, " %*d: %63[0-9A-Fa-f]:%X %63[0-9A-Fa-f]:%X %X %*s %*s %*s %*s %*s %lu",
                   local, &lport, remote, &rport, &st, &inode) != 6) continue;
        if (table == 3 && st != 10) continue;
        if (count == cap) rows = realloc(rows, (size_t)(cap *= 2) * row);
        uint8_t *p = rows + (size_t)count * row;
        memset(p, 0, row);
        /* Ports in network byte order in the low 16 bits; addresses as /proc gives them. */
        uint32_t lp = ((lport & 0xff) << 8) | ((lport >> 8) & 0xff);
        uint32_t rp = ((rport & 0xff) << 8) | ((rport >> 8) & 0xff);
        uint32_t pid = (uint32_t)owner_of(known, nknown, inode);
        if (v6) {
            put_u32(p + 20, lp); put_u32(p + 44, rp); put_u32(p + 48, win_state(st)); put_u32(p + 52, pid);
        } else {
            uint32_t la = (uint32_t)strtoul(local, NULL, 16), ra = (uint32_t)strtoul(remote, NULL, 16);
            put_u32(p, win_state(st)); put_u32(p + 4, la); put_u32(p + 8, lp);
            put_u32(p + 12, ra); put_u32(p + 16, rp); put_u32(p + 20, pid);
        }
        count++;
    }
    fclose(f);
    free(known);
    int need = 4 + count * row;
    /* Room for a few more rows, since the table may grow before the next call. */
    if (!buffer || *size < need) { *size = need + 16 * row; free(rows); return 122; }
    put_u32(buffer, (uint32_t)count);
    memcpy((uint8_t *)buffer + 4, rows, (size_t)count * row);
    free(rows);
    return 0;
}

int AllowSetForegroundWindow(int pid) { (void)pid; return 1; }
