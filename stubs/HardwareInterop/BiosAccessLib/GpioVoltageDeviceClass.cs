// Stand-in for the GPIO voltage device coclass of BiosAccessLib (COM interop, Intel BIOS access library): a
// GPIO-controlled voltage table, read from stubs/platform.xml:
//   <gpioVoltage type= precision= overrideInfo= baseAddress= ioType= useIndexPort= indexPort= dataWidth=
//                hwControlled= hwValue= hwOffset="list" hwAnd="list" hwOr="list">
//     <entry value= offset="list" and="list" or="list"/>
// (the simulated board has none).
using System.Collections.Generic;
using System.Xml.Linq;
using HardwareInterop;

namespace BiosAccessLib
{
    internal sealed class GpioVoltageDeviceClass : GpioVoltageDevice
    {
        private readonly XElement table;
        private readonly List<XElement> entries;

        public GpioVoltageDeviceClass(XElement table)
        {
            this.table = table;
            entries = PlatformFile.Entries(table);
        }

        public byte DevicePrecision
        {
            get { return (byte)PlatformFile.Number(table, "precision", 0); }
        }

        public ushort SettingEntryCount
        {
            get { return (ushort)entries.Count; }
        }

        public int SupportsHardwareControlledMode
        {
            get { return (int)PlatformFile.Number(table, "hwControlled", 0); }
        }

        public byte VoltageOverrideInfo
        {
            get { return (byte)PlatformFile.Number(table, "overrideInfo", 0); }
        }

        public void GetGpioVoltageData(out uint BaseAddress, out byte IoType, out bool UseIndexPort, out uint IndexPort, out byte dataWidth)
        {
            BaseAddress = (uint)PlatformFile.Number(table, "baseAddress", 0);
            IoType = (byte)PlatformFile.Number(table, "ioType", 0);
            UseIndexPort = PlatformFile.Number(table, "useIndexPort", 0) != 0;
            IndexPort = (uint)PlatformFile.Number(table, "indexPort", 0);
            dataWidth = (byte)PlatformFile.Number(table, "dataWidth", 8);
        }

        public void GetHwControlledModeSettingEntry(out float Value, out ushort valueEntryCount)
        {
            Value = PlatformFile.Real(table, "hwValue", 0);
            valueEntryCount = (ushort)PlatformFile.Numbers(table, "hwOffset").Length;
        }

        public void GetHwControlledModeValueEntry(ushort Index, out uint offset, out uint dataAndMask, out uint dataOrMask)
        {
            Register(table, "hw", Index, out offset, out dataAndMask, out dataOrMask);
        }

        public void GetSettingEntry(ushort Index, out float Value, out ushort valueEntryCount)
        {
            XElement entry = Entry(Index);
            Value = PlatformFile.Real(entry, "value", 0);
            valueEntryCount = (ushort)PlatformFile.Numbers(entry, "offset").Length;
        }

        public void GetValueEntry(ushort SettingIndex, byte ValueIndex, out uint addressOffset, out uint dataAndMask, out uint dataOrMask)
        {
            Register(Entry(SettingIndex), string.Empty, ValueIndex, out addressOffset, out dataAndMask, out dataOrMask);
        }

        private XElement Entry(ushort index)
        {
            if (index >= entries.Count)
                throw PlatformFile.Fault("GPIO voltage table has no entry {0}", index);
            return entries[index];
        }

        /// <summary>The index-th register of an entry: its offset and masks (attributes offset/and/or, or hwOffset/hwAnd/hwOr).</summary>
        private static void Register(XElement e, string prefix, int index, out uint offset, out uint and, out uint or)
        {
            ulong[] offsets = PlatformFile.Numbers(e, prefix == string.Empty ? "offset" : prefix + "Offset");
            ulong[] ands = PlatformFile.Numbers(e, prefix == string.Empty ? "and" : prefix + "And");
            ulong[] ors = PlatformFile.Numbers(e, prefix == string.Empty ? "or" : prefix + "Or");
            if (index >= offsets.Length || index >= ands.Length || index >= ors.Length)
                throw PlatformFile.Fault("GPIO voltage table entry has no register {0}", index);
            offset = (uint)offsets[index];
            and = (uint)ands[index];
            or = (uint)ors[index];
        }
    }
}
