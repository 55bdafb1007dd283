// Stand-in for the BiosAccessLib.ISmbusVoltageDevice / SmbusVoltageDevice COM interfaces (Intel BIOS access
// library): an SMBus-controlled voltage table of the BIOS (stubs/platform.xml, <bios><smbusVoltage>).
using System;

namespace BiosAccessLib
{
    public interface ISmbusVoltageDevice
    {
        byte DevicePrecision { get; }

        uint SettingsEntryCount { get; }

        byte SmbusAddress { get; }

        int SupportsHardwareControlledMode { get; }

        byte ValueWidthEnumeration { get; }

        void GetByteHwControlledModeEntry(out float Value, out Array SmbusCmd, out Array dataAndMask, out Array dataOrMask, out Array IgnoreOnRead);

        void GetByteSettingEntry(uint Index, out float Value, out Array SmbusCmd, out Array dataAndMask, out Array dataOrMask);

        void GetByteSettingEntryEx(uint Index, out float Value, out Array SmbusCmd, out Array dataAndMask, out Array dataOrMask, out Array IgnoreOnRead);

        void GetWordHwControlledModeEntry(out float Value, out Array SmbusCmd, out Array dataAndMask, out Array dataOrMask, out Array IgnoreOnRead);

        void GetWordSettingEntry(uint Index, out float Value, out Array SmbusCmd, out Array dataAndMask, out Array dataOrMask);

        void GetWordSettingEntryEx(uint Index, out float Value, out Array SmbusCmd, out Array dataAndMask, out Array dataOrMask, out Array IgnoreOnRead);
    }

    /// <summary>The coclass interface of an SMBus voltage device.</summary>
    public interface SmbusVoltageDevice : ISmbusVoltageDevice
    {
    }
}
