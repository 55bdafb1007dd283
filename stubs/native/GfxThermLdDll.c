/* Stand-in for GfxThermLdDll.dll, the graphics thermal load generator GraphicsStressTest drives. There is no
   GPU to load here, so the load goes on the CPU: StartLoad runs a worker thread that spins for the target power
   share of every 10 ms period (100% = all the time) until StopLoad. Returns 0 on success; 1 when not initialized,
   2 when the load is already running (StartLoad) or not running (StopLoad), 3 for an invalid argument or thread
   failure. */
#include <pthread.h>
#include <stdint.h>
#include <time.h>

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int initialized;
static int invisible;
static float targetPowerPercent = 100.0f;
static volatile int running;
static pthread_t worker;

static uint64_t now_ns(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint64_t)ts.tv_sec * 1000000000u + (uint64_t)ts.tv_nsec;
}

static void *load_loop(void *arg)
{
    const uint64_t period = 10000000u;
    volatile uint64_t sink = 0;
    (void)arg;
    while (running) {
        uint64_t start = now_ns();
        uint64_t busy = (uint64_t)(period * (targetPowerPercent / 100.0f));
        while (now_ns() - start < busy && running)
            sink = sink * 6364136223846793005u + 1442695040888963407u;
        if (busy < period) {
            struct timespec rest = { 0, (long)(period - busy) };
            nanosleep(&rest, NULL);
        }
    }
    return NULL;
}

unsigned int GfxTlDll_Initialize(void)
{
    pthread_mutex_lock(&lock);
    initialized = 1;
    pthread_mutex_unlock(&lock);
    return 0;
}

unsigned int GfxTlDll_SetTargetPower(float fTarPowerPercent)
{
    unsigned int status = 0;
    pthread_mutex_lock(&lock);
    if (!initialized)
        status = 1;
    else if (!(fTarPowerPercent >= 0.0f && fTarPowerPercent <= 100.0f))
        status = 3;
    else
        targetPowerPercent = fTarPowerPercent;
    pthread_mutex_unlock(&lock);
    return status;
}

/* The load window's visibility; there is no window here, only the state is kept. */
unsigned int GfxTlDll_Visibility(int bIsInvisible)
{
    unsigned int status = 0;
    pthread_mutex_lock(&lock);
    if (!initialized)
        status = 1;
    else
        invisible = bIsInvisible != 0;
    pthread_mutex_unlock(&lock);
    return status;
}

unsigned int GfxTlDll_StartLoad(void)
{
    unsigned int status = 0;
    pthread_mutex_lock(&lock);
    if (!initialized)
        status = 1;
    else if (running)
        status = 2;
    else {
        running = 1;
        if (pthread_create(&worker, NULL, load_loop, NULL) != 0) {
            running = 0;
            status = 3;
        }
    }
    pthread_mutex_unlock(&lock);
    return status;
}

unsigned int GfxTlDll_StopLoad(void)
{
    unsigned int status = 0;
    pthread_mutex_lock(&lock);
    if (!initialized)
        status = 1;
    else if (!running)
        status = 2;
    else {
        running = 0;
        pthread_join(worker, NULL);
    }
    pthread_mutex_unlock(&lock);
    return status;
}
