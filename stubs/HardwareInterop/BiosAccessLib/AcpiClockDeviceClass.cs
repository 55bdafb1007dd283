// Stand-in for the ACPI clock device coclass of BiosAccessLib (COM interop, Intel BIOS access library): an
// ACPI-controlled clock table, read from stubs/platform.xml:
//   <acpiClock type= implementationType= precision= pciDerived= pciMultiplier= pciDivider= hwControlled= hwValue= hwData=>
//     <entry value= data=/> or <range from= to= step= data= dataStep=/>
// (the simulated board has none: its clocks are ICC-controlled).
using System.Collections.Generic;
using System.Xml.Linq;
using HardwareInterop;

namespace BiosAccessLib
{
    internal sealed class AcpiClockDeviceClass : AcpiClockDevice
    {
        private readonly XElement table;
        private readonly List<XElement> entries;

        public AcpiClockDeviceClass(XElement table)
        {
            this.table = table;
            entries = PlatformFile.Entries(table);
        }

        public byte ImplementationType
        {
            get { return (byte)PlatformFile.Number(table, "implementationType", PlatformFile.Number(table, "type", 0)); }
        }

        public int PciDerivedClock
        {
            get { return (int)PlatformFile.Number(table, "pciDerived", 0); }
        }

        public ushort SettingEntryCount
        {
            get { return (ushort)entries.Count; }
        }

        public ushort SettingPrecision
        {
            get { return (ushort)PlatformFile.Number(table, "precision", 0); }
        }

        public int SupportsHardwareControlledMode
        {
            get { return (int)PlatformFile.Number(table, "hwControlled", 0); }
        }

        public void GetHardwareControlledModeSetting(out float SettingValue, out uint settingData)
        {
            SettingValue = PlatformFile.Real(table, "hwValue", 0);
            settingData = (uint)PlatformFile.Number(table, "hwData", 0);
        }

        public void GetPciRatio(out byte ratioMultiplier, out byte ratioDivider)
        {
            ratioMultiplier = (byte)PlatformFile.Number(table, "pciMultiplier", 1);
            ratioDivider = (byte)PlatformFile.Number(table, "pciDivider", 1);
        }

        public void GetSettingEntry(ushort Index, out float SettingValue, out uint settingData)
        {
            XElement entry = Entry(Index);
            SettingValue = PlatformFile.Real(entry, "value", 0);
            settingData = (uint)PlatformFile.Number(entry, "data", 0);
        }

        private XElement Entry(ushort index)
        {
            if (index >= entries.Count)
                throw PlatformFile.Fault("ACPI clock table has no entry {0}", index);
            return entries[index];
        }
    }
}
