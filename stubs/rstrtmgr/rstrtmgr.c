/*
 * Stand-in for the Windows Restart Manager (rstrtmgr.dll) on Linux, for FileUsageFinder.
 * Only the four calls FileUsageFinder makes: RmStartSession, RmRegisterResources, RmGetList,
 * RmEndSession. RmGetList reports the processes that hold a registered file open, found by
 * reading the /proc/<pid>/fd links. Strings arrive as UTF-8 (CharSet.Auto off Windows).
 * Built to librstrtmgr.dll.so, the name .NET probes on Linux for "rstrtmgr.dll" (rstrtmgr.targets).
 */
#include <ctype.h>
#include <dirent.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_OUTOFMEMORY 14
#define ERROR_MORE_DATA 234
#define MAX_SESSIONS 64

typedef struct { unsigned int low, high; } FILETIME;
typedef struct { int dwProcessId; FILETIME ProcessStartTime; } RM_UNIQUE_PROCESS;
typedef struct {
    RM_UNIQUE_PROCESS Process;
    char strAppName[256];
    char strServiceShortName[64];
    int ApplicationType;
    unsigned int AppStatus;
    unsigned int TSSessionId;
    int bRestartable;
} RM_PROCESS_INFO;

typedef struct { int used; char **files; unsigned int count; } SESSION;

static SESSION sessions[MAX_SESSIONS];

static SESSION *get_session(unsigned int handle)
{
    return handle < MAX_SESSIONS && sessions[handle].used ? &sessions[handle] : NULL;
}

int RmStartSession(unsigned int *handle, int flags, const char *key)
{
    (void)flags; (void)key;
    for (unsigned int i = 0; i < MAX_SESSIONS; i++) {
        if (!sessions[i].used) {
            sessions[i].used = 1;
            *handle = i;
            return ERROR_SUCCESS;
        }
    }
    return ERROR_OUTOFMEMORY;
}

int RmEndSession(unsigned int handle)
{
    SESSION *s = get_session(handle);
    if (!s)
        return ERROR_INVALID_HANDLE;
    for (unsigned int i = 0; i < s->count; i++)
        free(s->files[i]);
    free(s->files);
    memset(s, 0, sizeof(*s));
    return ERROR_SUCCESS;
}

int RmRegisterResources(unsigned int handle, unsigned int nFiles, const char **files,
                        unsigned int nApplications, const RM_UNIQUE_PROCESS *applications,
                        unsigned int nServices, const char **services)
{
    (void)nApplications; (void)applications; (void)nServices; (void)services;
    SESSION *s = get_session(handle);
    if (!s)
        return ERROR_INVALID_HANDLE;
    char **grown = realloc(s->files, (s->count + nFiles) * sizeof(char *));
    if (nFiles && !grown)
        return ERROR_OUTOFMEMORY;
    s->files = grown;
    for (unsigned int i = 0; i < nFiles; i++) {
        char resolved[PATH_MAX];
        s->files[s->count++] = strdup(realpath(files[i], resolved) ? resolved : files[i]);
    }
    return ERROR_SUCCESS;
}

static int holds_registered_file(SESSION *s, const char *pid)
{
    char dir_path[64];
    snprintf(dir_path, sizeof(dir_path), "/proc/%s/fd", pid);
    DIR *fds = opendir(dir_path);
    if (!fds)
        return 0;
    int found = 0;
    struct dirent *fd;
    while (!found && (fd = readdir(fds)) != NULL) {
        char link_path[320], target[PATH_MAX];
        snprintf(link_path, sizeof(link_path), "%s/%s", dir_path, fd->d_name);
        ssize_t len = readlink(link_path, target, sizeof(target) - 1);
        if (len <= 0)
            continue;
        target[len] = 0;
        for (unsigned int i = 0; i < s->count && !found; i++)
            found = strcmp(target, s->files[i]) == 0;
    }
    closedir(fds);
    return found;
}

static void fill_info(RM_PROCESS_INFO *info, int pid)
{
    memset(info, 0, sizeof(*info));
    info->Process.dwProcessId = pid;
    char comm_path[64];
    snprintf(comm_path, sizeof(comm_path), "/proc/%d/comm", pid);
    FILE *comm = fopen(comm_path, "r");
    if (comm) {
        if (fgets(info->strAppName, sizeof(info->strAppName), comm))
            info->strAppName[strcspn(info->strAppName, "\n")] = 0;
        fclose(comm);
    }
}

int RmGetList(unsigned int handle, unsigned int *procInfoNeeded, unsigned int *procInfo,
              RM_PROCESS_INFO *affectedApps, unsigned int *rebootReasons)
{
    SESSION *s = get_session(handle);
    if (!s)
        return ERROR_INVALID_HANDLE;
    *rebootReasons = 0;
    DIR *proc = opendir("/proc");
    if (!proc)
        return ERROR_INVALID_HANDLE;
    unsigned int found = 0, capacity = affectedApps ? *procInfo : 0;
    struct dirent *entry;
    while ((entry = readdir(proc)) != NULL) {
        if (!isdigit((unsigned char)entry->d_name[0]) || !holds_registered_file(s, entry->d_name))
            continue;
        if (found < capacity)
            fill_info(&affectedApps[found], atoi(entry->d_name));
        found++;
    }
    closedir(proc);
    *procInfoNeeded = found;
    if (found > capacity) {
        *procInfo = 0;
        return ERROR_MORE_DATA;
    }
    *procInfo = found;
    return ERROR_SUCCESS;
}
