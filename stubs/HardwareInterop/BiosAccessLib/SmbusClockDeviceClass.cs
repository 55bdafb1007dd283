// Stand-in for the SMBus clock device coclass of BiosAccessLib (COM interop, Intel BIOS access library): an SMBus
// clock generator table, read from stubs/platform.xml:
//   <smbusClock type= smbusAddress= precision= blockCount= pciDerived= pciRatio= initLocation= initAnd= initOr=
//               autoValue= autoIndex="list" autoAnd="list" autoOr="list" autoIgnoreOnRead="list">
//     <entry value= index="list" and="list" or="list" ignoreOnRead="list"/>
// Block indexes, masks and ignore flags come back as byte arrays. (The simulated board has none: its clocks
// are ICC-controlled.)
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using HardwareInterop;

namespace BiosAccessLib
{
    /// <summary>
    /// Answers SMBus clock table queries from one platform.xml element. Most properties read its
    /// attributes again on each access. Setting entries are its child elements, listed once at
    /// construction. The auto-mode info reads auto-prefixed attributes of the table element itself.
    /// </summary>
    internal sealed class SmbusClockDeviceClass : SmbusClockDevice
    {
        private readonly XElement table;
        private readonly List<XElement> entries;

        public SmbusClockDeviceClass(XElement table)
        {
            this.table = table;
            entries = PlatformFile.Entries(table);
        }

        public byte BlockByteCount
        {
            get { return (byte)PlatformFile.Number(table, "blockCount", 0); }
        }

        public byte DevicePrecision
        {
            get { return (byte)PlatformFile.Number(table, "precision", 0); }
        }

        public float PciClockRatio
        {
            get { return PlatformFile.Real(table, "pciRatio", 0); }
        }

        public bool PciDerivedClock
        {
            get { return PlatformFile.Number(table, "pciDerived", 0) != 0; }
        }

        public ushort SettingsEntryCount
        {
            get { return (ushort)entries.Count; }
        }

        public byte SmbusAddress
        {
            get { return (byte)PlatformFile.Number(table, "smbusAddress", 0); }
        }

        public void GetAutoModeInfo(out float SettingValue, out Array IndexBytes, out Array AndMask, out Array OrMask)
        {
            Array ignore;
            Read(table, "auto", out SettingValue, out IndexBytes, out AndMask, out OrMask, out ignore);
        }

        public void GetAutoModeInfoEx(out float SettingValue, out Array IndexBytes, out Array AndMask, out Array OrMask, out Array IgnoreOnRead)
        {
            Read(table, "auto", out SettingValue, out IndexBytes, out AndMask, out OrMask, out IgnoreOnRead);
        }

        public void GetInitByteCountData(out byte Location, out byte AndMask, out byte OrMask)
        {
            Location = (byte)PlatformFile.Number(table, "initLocation", 0);
            AndMask = (byte)PlatformFile.Number(table, "initAnd", 0);
            OrMask = (byte)PlatformFile.Number(table, "initOr", 0);
        }

        public void GetSettingEntry(ushort Index, out float Value, out ushort DataValueEntryCount, out Array BlockByteIndex, out Array dataAndMask, out Array dataOrMask)
        {
            Array ignore;
            Read(Entry(Index), null, out Value, out BlockByteIndex, out dataAndMask, out dataOrMask, out ignore);
            DataValueEntryCount = (ushort)BlockByteIndex.Length;
        }

        public void GetSettingEntryEx(ushort Index, out float Value, out ushort DataValueEntryCount, out Array BlockByteIndex, out Array dataAndMask, out Array dataOrMask, out Array IgnoreOnRead)
        {
            Read(Entry(Index), null, out Value, out BlockByteIndex, out dataAndMask, out dataOrMask, out IgnoreOnRead);
            DataValueEntryCount = (ushort)BlockByteIndex.Length;
        }

        private XElement Entry(ushort index)
        {
            if (index >= entries.Count)
                throw PlatformFile.Fault("SMBus clock table has no entry {0}", index);
            return entries[index];
        }

        /// <summary>An entry's value and block byte lists (attributes value/index/and/or/ignoreOnRead, or autoValue/autoIndex/...).</summary>
        private static void Read(XElement e, string prefix, out float value, out Array index, out Array and, out Array or, out Array ignore)
        {
            Func<string, string> name = n => prefix == null ? n : prefix + char.ToUpperInvariant(n[0]) + n.Substring(1);
            value = PlatformFile.Real(e, name("value"), 0);
            index = PlatformFile.List(e, name("index"), typeof(byte));
            and = PlatformFile.List(e, name("and"), typeof(byte));
            or = PlatformFile.List(e, name("or"), typeof(byte));
            ignore = PlatformFile.List(e, name("ignoreOnRead"), typeof(byte));
            if (ignore.Length == 0)
                ignore = new byte[index.Length];
        }
    }
}
