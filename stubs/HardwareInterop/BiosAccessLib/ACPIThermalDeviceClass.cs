// Stand-in for BiosAccessLib.ACPIThermalDeviceClass (COM interop, Intel BIOS access library): lists the ids
// (UInt32) of the board's ACPI fan, temperature and voltage devices of a usage (stubs/platform.xml,
// <acpiThermal>); an empty list when the board has none of that usage.
using System;
using HardwareInterop;

namespace BiosAccessLib
{
    public class ACPIThermalDeviceClass : ACPIThermalDevice
    {
        public void GetFanDeviceData(uint UsageId, out Array FanDeviceIds)
        {
            FanDeviceIds = ThermalSensors.Instance.Ids("fan", UsageId);
        }

        public void GetTemperatureDeviceData(uint UsageId, out Array TemperatureDeviceIds)
        {
            TemperatureDeviceIds = ThermalSensors.Instance.Ids("temperature", UsageId);
        }

        public void GetVoltageDeviceData(uint UsageId, out Array VoltageDeviceIds)
        {
            VoltageDeviceIds = ThermalSensors.Instance.Ids("voltage", UsageId);
        }
    }
}
