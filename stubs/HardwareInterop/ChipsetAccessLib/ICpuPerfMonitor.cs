// Stand-in for the ChipsetAccessLib.ICpuPerfMonitor COM interface (Intel chipset access library): processor
// performance monitoring on the simulated machine in stubs/platform.xml.
using System;

namespace ChipsetAccessLib
{
    public interface ICpuPerfMonitor
    {
        uint ActiveCoreCount { get; }

        uint ActiveLogicalProcCount { get; }

        CpuMonEnum EnabledMonitors { get; }

        float ThrottlePercent { get; }

        ulong TurboBoostFrequency { get; }

        ulong GraphicsFrequency { get; }

        Array ReadCpuThermals();

        void StartMonitor(CpuMonEnum cpuMonType);

        void StopMonitor();
    }
}
