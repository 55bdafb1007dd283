/* Stand-in for the few kernel32.dll calls the project makes, for Mono on Linux (a dllmap sends kernel32.dll here):
   - CreateFileW / DeviceIoControl on the ACPI device \\.\ICTDev that DriverAccess opens: the device keeps
     the value of each ACPI device (deviceType, implementationType) from the <acpiDevices> section of platform.xml;
     a write replaces the value the next read returns. Any other path is not found. The driver answers only while
     the process token (the advapi32 stand-in) has SeAuditPrivilege enabled, as AcpiDriver elevates it.
   - CloseHandle: that device's handle and the process token's.
   - GetSystemTimes (MonitoringModel's CPU utilisation): idle, kernel (idle included, as on Windows) and user
     time since boot, from /proc/stat, in 100 ns units.
   - SetThreadExecutionState (SleepInterface, keeping the system awake while the server initializes or
     auto-tunes): keeps each thread's execution state and returns the previous one; this machine never sleeps.
   Failures return FALSE / INVALID_HANDLE_VALUE with the Windows error code in errno, which Mono hands to
   Marshal.GetLastWin32Error. */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>
#include "platform.h"

#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_PRIVILEGE_NOT_HELD 1314
#define SE_AUDIT_PRIVILEGE 21u

#define IOCTL_GET_SAMPLING_PERIOD 0x222000u   /* CTL_CODE(0x22, 0x800, 0, 0) */
#define IOCTL_CONTROL_DEVICE_READ 0x222034u   /* CTL_CODE(0x22, 0x80D, 0, 0) */
#define IOCTL_CONTROL_DEVICE_WRITE 0x222038u  /* CTL_CODE(0x22, 0x80E, 0, 0) */
#define ACPI_NO_SUCH_DEVICE 1u                /* error code the device returns for an unknown ACPI device */

typedef struct { uint32_t type, implementation, value; } AcpiDevice;

/* PTM_ACPI_CDRD, PTM_ACPI_CDWR and PTM_ACPI_CDRD_RET. */
typedef struct { uint32_t DeviceType, ImplementationType; } CdRead;
typedef struct { uint32_t DeviceType, ImplementationType, Value; } CdWrite;
typedef struct { uint32_t ErrorCode, CurrentValue; } CdReadRet;

#define MAX_DEVICES 64

static struct {
    int opened;
    uint32_t samplingPeriod;
    int count;
    AcpiDevice devices[MAX_DEVICES];
} ictDev;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* The advapi32 stand-in's process token. */
int StandInIsToken(void *handle);
int StandInPrivilegeEnabled(uint32_t luid);

static void open_device(void)
{
    char *xml = platform_load((const void *)&open_device);
    const char *cursor = NULL, *tag, *end;

    tag = xml == NULL ? NULL : platform_next(xml, "platform", "acpiDevices", &cursor, &end);
    ictDev.samplingPeriod = tag == NULL ? 0 : (uint32_t)platform_attr(tag, end, "samplingPeriod", 0);
    cursor = NULL;
    while (xml != NULL && ictDev.count < MAX_DEVICES
           && (tag = platform_next(xml, "acpiDevices", "device", &cursor, &end)) != NULL) {
        AcpiDevice *d = &ictDev.devices[ictDev.count++];
        d->type = (uint32_t)platform_attr(tag, end, "type", 0);
        d->implementation = (uint32_t)platform_attr(tag, end, "implementation", 0);
        d->value = (uint32_t)platform_attr(tag, end, "value", 0);
    }
    free(xml);
    ictDev.opened = 1;
}

void *CreateFileW(const uint16_t *fileName, uint32_t desiredAccess, uint32_t shareMode, void *securityAttributes,
                  uint32_t creationDisposition, uint32_t flagsAndAttributes, void *templateFile)
{
    if (fileName == NULL || !platform_name_is(fileName, "\\\\.\\ICTDev")) {
        errno = ERROR_FILE_NOT_FOUND;
        return (void *)(intptr_t)-1;
    }
    pthread_mutex_lock(&lock);
    if (!ictDev.opened)
        open_device();
    pthread_mutex_unlock(&lock);
    return &ictDev;
}

static AcpiDevice *find_device(uint32_t type, uint32_t implementation)
{
    int i;
    for (i = 0; i < ictDev.count; i++)
        if (ictDev.devices[i].type == type && ictDev.devices[i].implementation == implementation)
            return &ictDev.devices[i];
    return NULL;
}

int DeviceIoControl(void *device, uint32_t ioControlCode, void *inBuffer, uint32_t inBufferSize,
                    void *outBuffer, uint32_t outBufferSize, uint32_t *bytesReturned, void *overlapped)
{
    int error = 0;
    uint32_t returned = 0;
    AcpiDevice *d;

    if (device != &ictDev) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (!StandInPrivilegeEnabled(SE_AUDIT_PRIVILEGE)) {
        errno = ERROR_PRIVILEGE_NOT_HELD;
        return 0;
    }
    pthread_mutex_lock(&lock);
    switch (ioControlCode) {
    case IOCTL_GET_SAMPLING_PERIOD:
        if (outBuffer == NULL || outBufferSize < sizeof(uint32_t)) {
            error = ERROR_INVALID_PARAMETER;
            break;
        }
        *(uint32_t *)outBuffer = ictDev.samplingPeriod;
        returned = sizeof(uint32_t);
        break;
    case IOCTL_CONTROL_DEVICE_READ:
        if (inBuffer == NULL || inBufferSize < sizeof(CdRead) || outBuffer == NULL || outBufferSize < sizeof(CdReadRet)) {
            error = ERROR_INVALID_PARAMETER;
            break;
        }
        d = find_device(((CdRead *)inBuffer)->DeviceType, ((CdRead *)inBuffer)->ImplementationType);
        ((CdReadRet *)outBuffer)->ErrorCode = d == NULL ? ACPI_NO_SUCH_DEVICE : 0;
        ((CdReadRet *)outBuffer)->CurrentValue = d == NULL ? 0 : d->value;
        returned = sizeof(CdReadRet);
        break;
    case IOCTL_CONTROL_DEVICE_WRITE:
        if (inBuffer == NULL || inBufferSize < sizeof(CdWrite) || outBuffer == NULL || outBufferSize < sizeof(uint32_t)) {
            error = ERROR_INVALID_PARAMETER;
            break;
        }
        d = find_device(((CdWrite *)inBuffer)->DeviceType, ((CdWrite *)inBuffer)->ImplementationType);
        if (d != NULL)
            d->value = ((CdWrite *)inBuffer)->Value;
        *(uint32_t *)outBuffer = d == NULL ? ACPI_NO_SUCH_DEVICE : 0;
        returned = sizeof(uint32_t);
        break;
    default:
        error = ERROR_INVALID_FUNCTION;
        break;
    }
    pthread_mutex_unlock(&lock);
    if (bytesReturned != NULL)
        *bytesReturned = returned;
    if (error != 0) {
        errno = error;
        return 0;
    }
    return 1;
}

int CloseHandle(void *handle)
{
    if (handle != &ictDev && !StandInIsToken(handle)) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    return 1;
}

int GetSystemTimes(uint64_t *idleTime, uint64_t *kernelTime, uint64_t *userTime)
{
    unsigned long long user, nice, system, idle, iowait, irq, softirq;
    uint64_t unit = 10000000u / (uint64_t)sysconf(_SC_CLK_TCK);
    FILE *stat = fopen("/proc/stat", "r");
    int fields = stat == NULL ? 0
        : fscanf(stat, "cpu %llu %llu %llu %llu %llu %llu %llu", &user, &nice, &system, &idle, &iowait, &irq, &softirq);

    if (stat != NULL)
        fclose(stat);
    if (fields != 7) {
        errno = ERROR_INVALID_FUNCTION;
        return 0;
    }
    if (idleTime != NULL)
        *idleTime = (idle + iowait) * unit;
    if (kernelTime != NULL)
        *kernelTime = (system + irq + softirq + idle + iowait) * unit;
    if (userTime != NULL)
        *userTime = (user + nice) * unit;
    return 1;
}

#define ES_CONTINUOUS 0x80000000u

/* A state set with ES_CONTINUOUS stays until the thread's next ES_CONTINUOUS call; others last for the call. */
static __thread uint32_t executionState = ES_CONTINUOUS;

uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t previous = executionState;

    if (flags & ES_CONTINUOUS)
        executionState = flags;
    return previous;
}
