/* Stand-in for IccLibApiWrapperDll.dll, Intel's ICC (integrated clock controller) library wrapper that
   IccAccess calls through the ME firmware. The clocks come from the <icc> section of platform.xml; each keeps
   its current setting (starting at its boot setting) and ownership for the life of the process: a set changes
   what the next get returns, and needs ownership. At the process start (the boot) the BIOS sets a clock that names a
   bootSetting to the value the board's non-volatile store keeps for it. Status codes are IccLibStatus. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include "platform.h"

enum {
    Success = 0, InvalidParameters = 1, InvalidClockNumber = 2, ClockNotOwned = 3, ClockNotFound = 5,
    FrequencyTooLow = 7, FrequencyTooHigh = 8, SscChangeNotAllowed = 10, InvalidSscMode = 11,
    SscModeNotSupported = 12, SscTooHigh = 14, DynamicChangeNotAllowed = 17, MeiInitializationFailed = 20
};
enum { SscNone = 0, SscUp = 1, SscCenter = 2, SscDown = 4 };

/* Layouts of ClockRange and ClockSettings (default sequential layout). */
typedef struct {
    uint64_t FrequencyMinimum;
    uint64_t FrequencyMaximum;
    uint8_t SscChangeAllowed;
    uint8_t SscUpAllowed;
    uint8_t SscCenterAllowed;
    uint8_t SscDownAllowed;
    uint8_t SscPercentMax;
    uint16_t Usage;
} ClockRange;

typedef struct {
    uint64_t Frequency;
    int32_t Mode;
    uint8_t SscPercent;
} ClockSettings;

typedef struct {
    int present;
    ClockRange range;
    uint64_t step;
    ClockSettings boot;
    ClockSettings current;
    int owned;
} Clock;

#define MAX_CLOCKS 32

static Clock clocks[MAX_CLOCKS];
static int loaded;               /* 1 loaded, -1 platform.xml missing */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* A decimal number of MHz ("102.5") in Hz, read without the locale's decimal separator. */
static uint64_t hertz(const char *mhz)
{
    uint64_t scale = 1000000, value = strtoull(mhz, (char **)&mhz, 10) * scale;
    if (*mhz == '.')
        for (mhz++; scale > 1 && *mhz >= '0' && *mhz <= '9'; mhz++)
            value += (uint64_t)(*mhz - '0') * (scale /= 10);
    return value;
}

/* Reads the clocks once; returns 0 when platform.xml could not be read (no ME reachable). */
static int load(void)
{
    char *xml, *nvram;
    const char *cursor = NULL, *tag, *end, *stored, *setting, *setting_end, *value;

    if (loaded == 0) {
        xml = platform_load((const void *)&load);
        nvram = platform_load_nvram((const void *)&load);
        loaded = xml == NULL ? -1 : 1;
        while (xml != NULL && (tag = platform_next(xml, "icc", "clock", &cursor, &end)) != NULL) {
            unsigned id = (unsigned)platform_attr(tag, end, "id", MAX_CLOCKS);
            Clock *c;
            if (id >= MAX_CLOCKS)
                continue;
            c = &clocks[id];
            c->present = 1;
            c->range.FrequencyMinimum = platform_attr(tag, end, "min", 0);
            c->range.FrequencyMaximum = platform_attr(tag, end, "max", 0);
            c->range.SscChangeAllowed = (uint8_t)platform_attr(tag, end, "sscChange", 0);
            c->range.SscUpAllowed = (uint8_t)platform_attr(tag, end, "sscUp", 0);
            c->range.SscCenterAllowed = (uint8_t)platform_attr(tag, end, "sscCenter", 0);
            c->range.SscDownAllowed = (uint8_t)platform_attr(tag, end, "sscDown", 0);
            c->range.SscPercentMax = (uint8_t)platform_attr(tag, end, "sscPercentMax", 0);
            c->range.Usage = (uint16_t)platform_attr(tag, end, "usage", 0);
            c->step = platform_attr(tag, end, "step", 0);
            c->boot.Frequency = platform_attr(tag, end, "frequency", 0);
            c->boot.Mode = (int32_t)platform_attr(tag, end, "sscMode", SscNone);
            c->boot.SscPercent = (uint8_t)platform_attr(tag, end, "sscPercent", 0);
            c->current = c->boot;
            for (stored = NULL; nvram != NULL && (setting = platform_next(nvram, "nvram", "setting", &stored, &setting_end)) != NULL; )
                if (platform_attr(setting, setting_end, "type", ~0ull) == platform_attr(tag, end, "bootSetting", ~0ull)
                    && !platform_attr(setting, setting_end, "bootAuto", 0) && (value = platform_text(setting, setting_end, "value")) != NULL)
                    c->current.Frequency = c->step == 0 ? hertz(value) : (hertz(value) + c->step / 2) / c->step * c->step;
        }
        free(xml);
        free(nvram);
    }
    return loaded == 1;
}

/* Locks and checks the clock id; returns the clock or NULL with *status set. */
static Clock *enter(unsigned char clockId, int *status)
{
    pthread_mutex_lock(&lock);
    if (!load()) {
        *status = MeiInitializationFailed;
        return NULL;
    }
    if (clockId >= MAX_CLOCKS || !clocks[clockId].present) {
        *status = InvalidClockNumber;
        return NULL;
    }
    *status = Success;
    return &clocks[clockId];
}

static int leave(int status)
{
    pthread_mutex_unlock(&lock);
    return status;
}

int IccLibGetClockId(int usage, uint32_t *clockIdMask)
{
    int status = Success, id;
    uint32_t mask = 0;

    pthread_mutex_lock(&lock);
    if (!load())
        return leave(MeiInitializationFailed);
    if (clockIdMask == NULL || usage < 0 || usage > 15)
        return leave(InvalidParameters);
    for (id = 0; id < MAX_CLOCKS; id++)
        if (clocks[id].present && (clocks[id].range.Usage & (1u << usage)))
            mask |= 1u << id;
    if (mask == 0)
        status = ClockNotFound;
    *clockIdMask = mask;
    return leave(status);
}

int IccLibGetClockRange(unsigned char clockId, ClockRange *range)
{
    int status;
    Clock *c = enter(clockId, &status);
    if (c != NULL)
        *range = c->range;
    return leave(status);
}

int IccLibGetCurrentClockSettings(unsigned char clockId, ClockSettings *settings)
{
    int status;
    Clock *c = enter(clockId, &status);
    if (c != NULL)
        *settings = c->current;
    return leave(status);
}

int IccLibGetDefaultBootSettings(unsigned char clockId, ClockSettings *settings)
{
    int status;
    Clock *c = enter(clockId, &status);
    if (c != NULL)
        *settings = c->boot;
    return leave(status);
}

int IccLibAcquireCurrentSettingOwnership(unsigned char clockId)
{
    int status;
    Clock *c = enter(clockId, &status);
    if (c != NULL)
        c->owned = 1;
    return leave(status);
}

int IccLibReleaseCurrentSettingOwnership(unsigned char clockId)
{
    int status;
    Clock *c = enter(clockId, &status);
    if (c != NULL) {
        if (!c->owned)
            status = ClockNotOwned;
        c->owned = 0;
    }
    return leave(status);
}

/* The settable frequencies are the multiples of the clock's step; a frequency between steps is rounded to the nearest. */
int IccLibSetCurrentClockSettings(unsigned char clockId, ClockSettings *settings)
{
    int status;
    uint64_t frequency;
    Clock *c = enter(clockId, &status);

    if (c == NULL)
        return leave(status);
    if (settings == NULL)
        return leave(InvalidParameters);
    if (!c->owned)
        return leave(ClockNotOwned);
    frequency = c->step == 0 ? settings->Frequency : (settings->Frequency + c->step / 2) / c->step * c->step;
    if (frequency < c->range.FrequencyMinimum)
        return leave(FrequencyTooLow);
    if (frequency > c->range.FrequencyMaximum)
        return leave(FrequencyTooHigh);
    if (frequency != c->current.Frequency && c->step == 0)
        return leave(DynamicChangeNotAllowed);
    if (settings->Mode != SscNone && settings->Mode != SscUp && settings->Mode != SscCenter && settings->Mode != SscDown)
        return leave(InvalidSscMode);
    if ((settings->Mode != c->current.Mode || settings->SscPercent != c->current.SscPercent) && !c->range.SscChangeAllowed)
        return leave(SscChangeNotAllowed);
    if ((settings->Mode == SscUp && !c->range.SscUpAllowed) || (settings->Mode == SscCenter && !c->range.SscCenterAllowed)
        || (settings->Mode == SscDown && !c->range.SscDownAllowed))
        return leave(SscModeNotSupported);
    if (settings->SscPercent > c->range.SscPercentMax)
        return leave(SscTooHigh);
    c->current.Frequency = frequency;
    c->current.Mode = settings->Mode;
    c->current.SscPercent = settings->SscPercent;
    return leave(Success);
}

/* The steps around a frequency: the next multiple of the clock's step above it and the one below it. */
int IccLibGetClockFrequencyStep(unsigned char clockId, uint64_t currentFrequency, uint64_t *nextFrequency, uint64_t *previousFrequency)
{
    int status;
    Clock *c = enter(clockId, &status);

    if (c == NULL)
        return leave(status);
    if (nextFrequency == NULL || previousFrequency == NULL)
        return leave(InvalidParameters);
    if (c->step == 0)
        return leave(DynamicChangeNotAllowed);
    *nextFrequency = currentFrequency / c->step * c->step + c->step;
    *previousFrequency = (currentFrequency + c->step - 1) / c->step * c->step - c->step;
    return leave(Success);
}
