// Stand-in for the BiosAccessLib.IGpioVoltageDevice / GpioVoltageDevice COM interfaces (Intel BIOS access
// library): a GPIO-controlled voltage table of the BIOS (stubs/platform.xml, <bios><gpioVoltage>).
namespace BiosAccessLib
{
    public interface IGpioVoltageDevice
    {
        byte DevicePrecision { get; }

        ushort SettingEntryCount { get; }

        int SupportsHardwareControlledMode { get; }

        byte VoltageOverrideInfo { get; }

        void GetGpioVoltageData(out uint BaseAddress, out byte IoType, out bool UseIndexPort, out uint IndexPort, out byte dataWidth);

        void GetHwControlledModeSettingEntry(out float Value, out ushort valueEntryCount);

        void GetHwControlledModeValueEntry(ushort Index, out uint offset, out uint dataAndMask, out uint dataOrMask);

        void GetSettingEntry(ushort Index, out float Value, out ushort valueEntryCount);

        void GetValueEntry(ushort SettingIndex, byte ValueIndex, out uint addressOffset, out uint dataAndMask, out uint dataOrMask);
    }

    /// <summary>The coclass interface of a GPIO voltage device.</summary>
    public interface GpioVoltageDevice : IGpioVoltageDevice
    {
    }
}
