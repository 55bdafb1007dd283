// Stand-in support: the board sensors the BIOS reports through ACPI (stubs/platform.xml, <acpiThermal>):
// temperatures, fan speeds and voltages by usage; the CPU ones are computed from the processor's MSRs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace HardwareInterop
{
    internal sealed class ThermalSensors
    {
        private static readonly Lazy<ThermalSensors> instance = new Lazy<ThermalSensors>(() => new ThermalSensors(PlatformFile.Section("acpiThermal")));

        private readonly List<XElement> sensors;

        private ThermalSensors(XElement acpiThermal)
        {
            sensors = acpiThermal.Elements().ToList();
        }

        public static ThermalSensors Instance
        {
            get { return instance.Value; }
        }

        /// <summary>The ids of the sensors of a kind (temperature, fan, voltage) with a usage.</summary>
        public uint[] Ids(string kind, uint usage)
        {
            return sensors.Where(s => s.Name == kind && PlatformFile.Number(s, "usage", 0) == usage)
                          .Select(s => (uint)PlatformFile.Number(s, "id", 0)).ToArray();
        }

        public float Read(string kind, uint id)
        {
            XElement sensor = sensors.FirstOrDefault(s => s.Name == kind && PlatformFile.Number(s, "id", 0) == id);
            if (sensor == null)
                throw PlatformFile.Fault("No ACPI {0} device with id 0x{1:X}", kind, id);
            if (PlatformFile.Text(sensor, "source") == "cpu")
                return kind == "voltage" ? CpuVoltage() : CpuTemperature();
            return PlatformFile.Real(sensor, "value", 0);
        }

        /// <summary>Hottest-core temperature: TjMax (MSR 0x1A2 bits 23:16) minus the DTS readout (MSR 0x19C bits 22:16).</summary>
        public static float CpuTemperature()
        {
            ProcessorState cpu = ProcessorState.Instance;
            ulong tjMax = (cpu.Read(0x1A2) >> 16) & 0xFF;
            ulong readout = (cpu.Read(0x19C) >> 16) & 0x7F;
            return tjMax - readout;
        }

        /// <summary>Core voltage reported in IA32_PERF_STATUS bits 47:32, in 1/8192 V.</summary>
        public static float CpuVoltage()
        {
            return ((ProcessorState.Instance.Read(0x198) >> 32) & 0xFFFF) / 8192f;
        }
    }
}
