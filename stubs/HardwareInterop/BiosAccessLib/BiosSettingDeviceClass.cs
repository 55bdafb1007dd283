// Stand-in for the BIOS setting device coclass of BiosAccessLib (COM interop, Intel BIOS access library): the
// table of one BIOS setting (stubs/platform.xml, <bios><setting>): its entries (value, data type), default
// entry, precision and whether it has a hardware-controlled (Auto) mode.
using HardwareInterop;

namespace BiosAccessLib
{
    internal sealed class BiosSettingDeviceClass : BiosSettingDevice
    {
        private readonly BiosSetting setting;

        public BiosSettingDeviceClass(BiosSetting setting)
        {
            this.setting = setting;
        }

        public ushort DefaultSetting
        {
            get { return setting.DefaultIndex; }
        }

        public ushort DevicePrecision
        {
            get { return setting.Precision; }
        }

        public ushort SettingEntryCount
        {
            get { return (ushort)setting.Values.Count; }
        }

        public int SupportsHardwareControlledMode
        {
            get { return setting.SupportsAuto ? 1 : 0; }
        }

        public void GetSettingEntry(ushort Index, out float Value, out byte DataTypeEnumeration)
        {
            if (Index >= setting.Values.Count)
                throw PlatformFile.Fault("BIOS setting type {0} has no entry {1}", setting.Type, Index);
            Value = setting.Values[Index];
            DataTypeEnumeration = setting.DataTypes[Index];
        }
    }
}
