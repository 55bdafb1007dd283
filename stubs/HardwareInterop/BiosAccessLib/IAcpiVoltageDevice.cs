// Stand-in for the BiosAccessLib.IAcpiVoltageDevice / AcpiVoltageDevice COM interfaces (Intel BIOS access
// library): an ACPI-controlled voltage table of the BIOS (stubs/platform.xml, <bios><acpiVoltage>).
namespace BiosAccessLib
{
    public interface IAcpiVoltageDevice
    {
        byte ImplementationType { get; }

        ushort DevicePrecision { get; }

        ushort SettingEntryCount { get; }

        int SupportsHardwareControlledMode { get; }

        void GetHardwareControlModeSetting(out float SettingValue, out uint settingData);

        void GetSettingEntry(ushort SettingIndex, out float SettingValue, out uint settingData);
    }

    /// <summary>The coclass interface of an ACPI voltage device.</summary>
    public interface AcpiVoltageDevice : IAcpiVoltageDevice
    {
    }
}
