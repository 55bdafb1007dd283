// Stand-in for the BiosAccessLib.IBiosSettingDevice / BiosSettingDevice COM interfaces (Intel BIOS access
// library): one BIOS setting table of the simulated board (stubs/platform.xml, <bios><setting>).
namespace BiosAccessLib
{
    public interface IBiosSettingDevice
    {
        ushort DefaultSetting { get; }

        ushort DevicePrecision { get; }

        ushort SettingEntryCount { get; }

        int SupportsHardwareControlledMode { get; }

        void GetSettingEntry(ushort Index, out float Value, out byte DataTypeEnumeration);
    }

    /// <summary>The coclass interface of a BIOS setting device.</summary>
    public interface BiosSettingDevice : IBiosSettingDevice
    {
    }
}
