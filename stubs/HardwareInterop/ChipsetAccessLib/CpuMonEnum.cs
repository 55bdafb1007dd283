// Stand-in for the ChipsetAccessLib.CpuMonEnum COM enum (Intel chipset access library): the monitors a
// CpuPerfMonitorClass can run.
namespace ChipsetAccessLib
{
    [System.Flags]
    public enum CpuMonEnum
    {
        CpuMon_None = 0,
        CpuMon_ActiveLogicalProcCount = 1,
        CpuMon_ActiveCoreCount = 2,
        CpuMon_TurboBoostFreq = 4,
        CpuMon_ThrottlePercent = 8
    }
}
