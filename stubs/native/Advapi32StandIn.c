/* Stand-in for the advapi32.dll calls the project makes, for Mono on Linux (a dllmap sends advapi32.dll here):
   - the process's access token (Shutdown, Privilege): OpenProcessToken, LookupPrivilegeValueW and
     AdjustTokenPrivileges. The token holds every privilege when the process runs as root, else only
     SeShutdownPrivilege and SeChangeNotifyPrivilege; all start disabled but SeChangeNotifyPrivilege. An adjustment
     enables or disables the named privileges, reports their previous state, and leaves ERROR_NOT_ALL_ASSIGNED as
     the last error when the token lacks one. The kernel32 stand-in asks StandInPrivilegeEnabled for the driver.
   - InitiateSystemShutdownExW: the simulated machine's restart (or power-off). It needs SeShutdownPrivilege
     enabled; it then ends this process a second after the call (or after the timeout asked), saying so on its
     standard output, as Windows ends the service. The next start of the server is the next boot.
   Failures return FALSE with the Windows error code in errno, which Mono hands to Marshal.GetLastWin32Error. */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>
#include "platform.h"

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_SHUTDOWN_IN_PROGRESS 1115
#define ERROR_NOT_ALL_ASSIGNED 1300
#define ERROR_NO_SUCH_PRIVILEGE 1313
#define ERROR_PRIVILEGE_NOT_HELD 1314

#define SE_PRIVILEGE_ENABLED 0x2u
#define SE_PRIVILEGE_REMOVED 0x4u

/* The privilege names by LUID (winnt.h), from LUID 2 on. */
static const char *const names[] = {
    "SeCreateTokenPrivilege", "SeAssignPrimaryTokenPrivilege", "SeLockMemoryPrivilege", "SeIncreaseQuotaPrivilege",
    "SeMachineAccountPrivilege", "SeTcbPrivilege", "SeSecurityPrivilege", "SeTakeOwnershipPrivilege",
    "SeLoadDriverPrivilege", "SeSystemProfilePrivilege", "SeSystemtimePrivilege", "SeProfileSingleProcessPrivilege",
    "SeIncreaseBasePriorityPrivilege", "SeCreatePagefilePrivilege", "SeCreatePermanentPrivilege", "SeBackupPrivilege",
    "SeRestorePrivilege", "SeShutdownPrivilege", "SeDebugPrivilege", "SeAuditPrivilege",
    "SeSystemEnvironmentPrivilege", "SeChangeNotifyPrivilege", "SeRemoteShutdownPrivilege", "SeUndockPrivilege",
    "SeSyncAgentPrivilege", "SeEnableDelegationPrivilege", "SeManageVolumePrivilege", "SeImpersonatePrivilege",
    "SeCreateGlobalPrivilege", "SeTrustedCredManAccessPrivilege", "SeRelabelPrivilege",
    "SeIncreaseWorkingSetPrivilege", "SeTimeZonePrivilege", "SeCreateSymbolicLinkPrivilege",
    "SeDelegateSessionUserImpersonatePrivilege",
};
#define FIRST_LUID 2u
#define COUNT (sizeof names / sizeof names[0])
#define SE_SHUTDOWN_PRIVILEGE 19u
#define SE_CHANGE_NOTIFY_PRIVILEGE 23u

/* TOKEN_PRIVILEGES: a count, then LUID_AND_ATTRIBUTES entries. */
typedef struct { uint32_t LowPart; int32_t HighPart; uint32_t Attributes; } LuidAndAttributes;
typedef struct { uint32_t PrivilegeCount; LuidAndAttributes Privileges[1]; } TokenPrivileges;

static struct {
    int made;
    uint32_t attributes[COUNT];   /* 0 when the token lacks the privilege, else SE_PRIVILEGE_ENABLED or 1 */
} token;
static int shuttingDown, restart;
static unsigned shutdownDelay;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void make_token(void)
{
    uint32_t i;
    for (i = 0; i < COUNT; i++)
        token.attributes[i] = geteuid() == 0 || i + FIRST_LUID == SE_SHUTDOWN_PRIVILEGE
                              || i + FIRST_LUID == SE_CHANGE_NOTIFY_PRIVILEGE ? 1 : 0;
    token.attributes[SE_CHANGE_NOTIFY_PRIVILEGE - FIRST_LUID] = SE_PRIVILEGE_ENABLED;
    token.made = 1;
}

int OpenProcessToken(void *process, uint32_t desiredAccess, void **tokenHandle)
{
    if (tokenHandle == NULL) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    pthread_mutex_lock(&lock);
    if (!token.made)
        make_token();
    pthread_mutex_unlock(&lock);
    *tokenHandle = &token;
    errno = 0;
    return 1;
}

/* Used by the kernel32 stand-in: whether the handle is the token, for CloseHandle. */
int StandInIsToken(void *handle)
{
    return handle == &token;
}

/* Used by the kernel32 stand-in: whether the process token has the privilege of this LUID enabled. */
int StandInPrivilegeEnabled(uint32_t luid)
{
    int enabled;
    pthread_mutex_lock(&lock);
    enabled = token.made && luid >= FIRST_LUID && luid - FIRST_LUID < COUNT
              && token.attributes[luid - FIRST_LUID] == SE_PRIVILEGE_ENABLED;
    pthread_mutex_unlock(&lock);
    return enabled;
}

int LookupPrivilegeValueW(const uint16_t *systemName, const uint16_t *name, uint64_t *luid)
{
    uint32_t i;
    for (i = 0; name != NULL && luid != NULL && i < COUNT; i++) {
        if (platform_name_is(name, names[i])) {
            *luid = i + FIRST_LUID;
            errno = 0;
            return 1;
        }
    }
    errno = ERROR_NO_SUCH_PRIVILEGE;
    return 0;
}

int AdjustTokenPrivileges(void *tokenHandle, int disableAllPrivileges, const TokenPrivileges *newState,
                          uint32_t bufferLength, TokenPrivileges *previousState, uint32_t *returnLength)
{
    uint32_t changed[COUNT], count = 0, wanted[COUNT], i, n, needed;
    int notAll = 0;

    if (tokenHandle != &token) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (!disableAllPrivileges && newState == NULL) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    pthread_mutex_lock(&lock);
    for (i = 0; i < COUNT; i++)
        wanted[i] = token.attributes[i];
    if (disableAllPrivileges) {
        for (i = 0; i < COUNT; i++)
            if (wanted[i] != 0)
                wanted[i] = 1;
    } else {
        for (n = 0; n < newState->PrivilegeCount; n++) {
            const LuidAndAttributes *p = &newState->Privileges[n];
            i = p->LowPart - FIRST_LUID;
            if (p->HighPart != 0 || p->LowPart < FIRST_LUID || i >= COUNT || token.attributes[i] == 0)
                notAll = 1;
            else
                wanted[i] = p->Attributes & SE_PRIVILEGE_REMOVED ? 0
                            : p->Attributes & SE_PRIVILEGE_ENABLED ? SE_PRIVILEGE_ENABLED : 1;
        }
    }
    for (i = 0; i < COUNT; i++)
        if (wanted[i] != token.attributes[i])
            changed[count++] = i;

    needed = (uint32_t)(sizeof(uint32_t) + count * sizeof(LuidAndAttributes));
    if (previousState != NULL && bufferLength < needed) {
        pthread_mutex_unlock(&lock);
        if (returnLength != NULL)
            *returnLength = needed;
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    if (previousState != NULL) {
        previousState->PrivilegeCount = count;
        for (n = 0; n < count; n++) {
            previousState->Privileges[n].LowPart = changed[n] + FIRST_LUID;
            previousState->Privileges[n].HighPart = 0;
            previousState->Privileges[n].Attributes = token.attributes[changed[n]] & SE_PRIVILEGE_ENABLED;
        }
    }
    for (i = 0; i < COUNT; i++)
        token.attributes[i] = wanted[i];
    pthread_mutex_unlock(&lock);
    if (returnLength != NULL)
        *returnLength = needed;
    errno = notAll ? ERROR_NOT_ALL_ASSIGNED : 0;
    return 1;
}

static void *shut_down(void *unused)
{
    char line[96];
    int length;
    ssize_t written;

    sleep(shutdownDelay);
    length = snprintf(line, sizeof line, "The simulated machine %s: the server process ends.\n",
                      restart ? "restarts" : "powers off");
    written = write(STDOUT_FILENO, line, (size_t)length);
    (void)written;
    _exit(0);
    return NULL;
}

int InitiateSystemShutdownExW(const uint16_t *machineName, const uint16_t *message, uint32_t timeout,
                              int forceAppsClosed, int rebootAfterShutdown, uint32_t reason)
{
    pthread_t thread;

    if (!StandInPrivilegeEnabled(SE_SHUTDOWN_PRIVILEGE)) {
        errno = ERROR_PRIVILEGE_NOT_HELD;
        return 0;
    }
    pthread_mutex_lock(&lock);
    if (shuttingDown) {
        pthread_mutex_unlock(&lock);
        errno = ERROR_SHUTDOWN_IN_PROGRESS;
        return 0;
    }
    shuttingDown = 1;
    pthread_mutex_unlock(&lock);
    shutdownDelay = timeout > 0 ? timeout : 1;
    restart = rebootAfterShutdown != 0;
    pthread_create(&thread, NULL, shut_down, NULL);
    pthread_detach(thread);
    errno = 0;
    return 1;
}
