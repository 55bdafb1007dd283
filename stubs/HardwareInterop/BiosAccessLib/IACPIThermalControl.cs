// Stand-in for the BiosAccessLib.IACPIThermalControl / ACPIThermalControl COM interfaces (Intel BIOS access
// library): readings of the board's ACPI thermal devices (stubs/platform.xml, <acpiThermal>).
namespace BiosAccessLib
{
    public interface IACPIThermalControl
    {
        void GetFanSpeed(uint DeviceId, out uint CurrentValue);

        void GetTemperature(uint DeviceId, out float CurrentValue);

        void GetVoltage(uint DeviceId, out float CurrentValue);
    }

    /// <summary>The coclass interface of ACPIThermalControlClass.</summary>
    public interface ACPIThermalControl : IACPIThermalControl
    {
    }
}
