// Stand-in for ChipsetAccessLib.CpuPerfMonitorClass (COM interop, Intel chipset access library): processor
// performance monitors of the simulated Core i7-2600K, computed from its MSRs and MCHBAR (stubs/platform.xml).
// A monitor reads 0 until StartMonitor enables it.
using System;
using System.Linq;
using HardwareInterop;

namespace ChipsetAccessLib
{
    public class CpuPerfMonitorClass : ICpuPerfMonitor
    {
        private CpuMonEnum enabled = CpuMonEnum.CpuMon_None;

        /// <summary>Cores of the package (MSR_CORE_THREAD_COUNT bits 31:16).</summary>
        public uint ActiveCoreCount
        {
            get { return Enabled(CpuMonEnum.CpuMon_ActiveCoreCount) ? (uint)(ProcessorState.Instance.Read(0x35) >> 16) & 0xFFFF : 0; }
        }

        /// <summary>Logical processors of the package (MSR_CORE_THREAD_COUNT bits 15:0).</summary>
        public uint ActiveLogicalProcCount
        {
            get { return Enabled(CpuMonEnum.CpuMon_ActiveLogicalProcCount) ? (uint)ProcessorState.Instance.Read(0x35) & 0xFFFF : 0; }
        }

        public CpuMonEnum EnabledMonitors
        {
            get { return enabled; }
        }

        /// <summary>Clock modulation duty (IA32_CLOCK_MODULATION): 12.5% steps off when on-demand modulation is enabled.</summary>
        public float ThrottlePercent
        {
            get
            {
                if (!Enabled(CpuMonEnum.CpuMon_ThrottlePercent))
                    return 0;
                ulong modulation = ProcessorState.Instance.Read(0x19A);
                if ((modulation & 0x10) == 0)
                    return 0;
                return 100f - ((modulation >> 1) & 0x7) * 12.5f;
            }
        }

        /// <summary>Current core frequency in MHz: the ratio in IA32_PERF_STATUS times the bus clock.</summary>
        public ulong TurboBoostFrequency
        {
            get
            {
                if (!Enabled(CpuMonEnum.CpuMon_TurboBoostFreq))
                    return 0;
                ProcessorState cpu = ProcessorState.Instance;
                return (ulong)Math.Round(((cpu.Read(0x198) >> 8) & 0xFF) * cpu.BusClockMHz);
            }
        }

        /// <summary>Graphics turbo frequency in MHz: the MCHBAR graphics ratio (code 0) in 50 MHz units.</summary>
        public ulong GraphicsFrequency
        {
            get
            {
                ChipsetState chipset = ChipsetState.Instance;
                return chipset.ReadMemory(chipset.MchbarAddress(0), 8) * 50UL;
            }
        }

        /// <summary>Temperature of each core in degrees C (TjMax minus the digital thermal sensor readout).</summary>
        public Array ReadCpuThermals()
        {
            int cores = (int)((ProcessorState.Instance.Read(0x35) >> 16) & 0xFFFF);
            float temperature = ThermalSensors.CpuTemperature();
            return Enumerable.Repeat(temperature, cores).ToArray();
        }

        public void StartMonitor(CpuMonEnum cpuMonType)
        {
            enabled |= cpuMonType;
        }

        public void StopMonitor()
        {
            enabled = CpuMonEnum.CpuMon_None;
        }

        private bool Enabled(CpuMonEnum monitor)
        {
            return (enabled & monitor) == monitor;
        }
    }
}
