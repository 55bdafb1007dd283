// Stand-in for the BiosAccessLib.ISmbusClockDevice / SmbusClockDevice COM interfaces (Intel BIOS access
// library): an SMBus clock generator table of the BIOS (stubs/platform.xml, <bios><smbusClock>).
using System;

namespace BiosAccessLib
{
    public interface ISmbusClockDevice
    {
        byte BlockByteCount { get; }

        byte DevicePrecision { get; }

        float PciClockRatio { get; }

        bool PciDerivedClock { get; }

        ushort SettingsEntryCount { get; }

        byte SmbusAddress { get; }

        void GetAutoModeInfo(out float SettingValue, out Array IndexBytes, out Array AndMask, out Array OrMask);

        void GetAutoModeInfoEx(out float SettingValue, out Array IndexBytes, out Array AndMask, out Array OrMask, out Array IgnoreOnRead);

        void GetInitByteCountData(out byte Location, out byte AndMask, out byte OrMask);

        void GetSettingEntry(ushort Index, out float Value, out ushort DataValueEntryCount, out Array BlockByteIndex, out Array dataAndMask, out Array dataOrMask);

        void GetSettingEntryEx(ushort Index, out float Value, out ushort DataValueEntryCount, out Array BlockByteIndex, out Array dataAndMask, out Array dataOrMask, out Array IgnoreOnRead);
    }

    /// <summary>The coclass interface of an SMBus clock device.</summary>
    public interface SmbusClockDevice : ISmbusClockDevice
    {
    }
}
