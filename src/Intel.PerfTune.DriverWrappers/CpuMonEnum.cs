/*
 * Monitor selectors whose nonzero members are distinct powers of two, so they combine bitwise.
 */
namespace Intel.PerfTune.DriverWrappers
{
    public enum CpuMonEnum : int
    {
        CpuMon_None = 0,
        CpuMon_ActiveLogicalProcCount = 1,
        CpuMon_ActiveCoreCount = 2,
        CpuMon_TurboBoostFreq = 4, 
        CpuMon_ThrottlePercent = 8
    }
}
