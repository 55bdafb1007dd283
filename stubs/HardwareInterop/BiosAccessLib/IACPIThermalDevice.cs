// Stand-in for the BiosAccessLib.IACPIThermalDevice / ACPIThermalDevice COM interfaces (Intel BIOS access
// library): enumeration of the board's ACPI thermal devices by usage (stubs/platform.xml, <acpiThermal>).
using System;

namespace BiosAccessLib
{
    public interface IACPIThermalDevice
    {
        void GetFanDeviceData(uint UsageId, out Array FanDeviceIds);

        void GetTemperatureDeviceData(uint UsageId, out Array TemperatureDeviceIds);

        void GetVoltageDeviceData(uint UsageId, out Array VoltageDeviceIds);
    }

    /// <summary>The coclass interface of ACPIThermalDeviceClass.</summary>
    public interface ACPIThermalDevice : IACPIThermalDevice
    {
    }
}
