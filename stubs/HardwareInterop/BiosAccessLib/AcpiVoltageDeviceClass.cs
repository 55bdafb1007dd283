// Stand-in for the ACPI voltage device coclass of BiosAccessLib (COM interop, Intel BIOS access library): an
// ACPI-controlled voltage table, read from stubs/platform.xml:
//   <acpiVoltage type= implementationType= precision= hwControlled= hwValue= hwData=>
//     <entry value= data=/> or <range from= to= step= data= dataStep=/>
// (the simulated board has none: its voltages are BIOS settings).
using System.Collections.Generic;
using System.Xml.Linq;
using HardwareInterop;

namespace BiosAccessLib
{
    internal sealed class AcpiVoltageDeviceClass : AcpiVoltageDevice
    {
        private readonly XElement table;
        private readonly List<XElement> entries;

        public AcpiVoltageDeviceClass(XElement table)
        {
            this.table = table;
            entries = PlatformFile.Entries(table);
        }

        public byte ImplementationType
        {
            get { return (byte)PlatformFile.Number(table, "implementationType", PlatformFile.Number(table, "type", 0)); }
        }

        public ushort DevicePrecision
        {
            get { return (ushort)PlatformFile.Number(table, "precision", 0); }
        }

        public ushort SettingEntryCount
        {
            get { return (ushort)entries.Count; }
        }

        public int SupportsHardwareControlledMode
        {
            get { return (int)PlatformFile.Number(table, "hwControlled", 0); }
        }

        public void GetHardwareControlModeSetting(out float SettingValue, out uint settingData)
        {
            SettingValue = PlatformFile.Real(table, "hwValue", 0);
            settingData = (uint)PlatformFile.Number(table, "hwData", 0);
        }

        public void GetSettingEntry(ushort SettingIndex, out float SettingValue, out uint settingData)
        {
            if (SettingIndex >= entries.Count)
                throw PlatformFile.Fault("ACPI voltage table has no entry {0}", SettingIndex);
            SettingValue = PlatformFile.Real(entries[SettingIndex], "value", 0);
            settingData = (uint)PlatformFile.Number(entries[SettingIndex], "data", 0);
        }
    }
}
