// Stand-in for the BiosAccessLib.IAcpiClockDevice / AcpiClockDevice COM interfaces (Intel BIOS access library):
// an ACPI-controlled clock table of the BIOS (stubs/platform.xml, <bios><acpiClock>).
namespace BiosAccessLib
{
    public interface IAcpiClockDevice
    {
        byte ImplementationType { get; }

        int PciDerivedClock { get; }

        ushort SettingEntryCount { get; }

        ushort SettingPrecision { get; }

        int SupportsHardwareControlledMode { get; }

        void GetHardwareControlledModeSetting(out float SettingValue, out uint settingData);

        void GetPciRatio(out byte ratioMultiplier, out byte ratioDivider);

        void GetSettingEntry(ushort Index, out float SettingValue, out uint settingData);
    }

    /// <summary>The coclass interface of an ACPI clock device.</summary>
    public interface AcpiClockDevice : IAcpiClockDevice
    {
    }
}
