// Stand-in for the SMBus voltage device coclass of BiosAccessLib (COM interop, Intel BIOS access library): an
// SMBus-controlled voltage table, read from stubs/platform.xml:
//   <smbusVoltage type= smbusAddress= precision= width="0 byte|1 word" hwControlled= hwValue=
//                 hwCmd="list" hwAnd="list" hwOr="list" hwIgnoreOnRead="list">
//     <entry value= cmd="list" and="list" or="list" ignoreOnRead="list"/>
// Commands and ignore flags come back as byte arrays, masks as byte (Byte*) or ushort (Word*) arrays.
// (The simulated board has none.)
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using HardwareInterop;

namespace BiosAccessLib
{
    /// <summary>
    /// Answers SMBus voltage table queries from one platform.xml element. Most properties read its
    /// attributes on each access. Setting entries are the child elements listed once at
    /// construction. The hardware-controlled entry reads hw-prefixed attributes of the table
    /// itself. Byte and Word methods differ only in the element type of the two mask arrays;
    /// commands and ignore flags are bytes either way.
    /// </summary>
    internal sealed class SmbusVoltageDeviceClass : SmbusVoltageDevice
    {
        private readonly XElement table;
        private readonly List<XElement> entries;

        public SmbusVoltageDeviceClass(XElement table)
        {
            this.table = table;
            entries = PlatformFile.Entries(table);
        }

        public byte DevicePrecision
        {
            get { return (byte)PlatformFile.Number(table, "precision", 0); }
        }

        public uint SettingsEntryCount
        {
            get { return (uint)entries.Count; }
        }

        public byte SmbusAddress
        {
            get { return (byte)PlatformFile.Number(table, "smbusAddress", 0); }
        }

        public int SupportsHardwareControlledMode
        {
            get { return (int)PlatformFile.Number(table, "hwControlled", 0); }
        }

        public byte ValueWidthEnumeration
        {
            get { return (byte)PlatformFile.Number(table, "width", 0); }
        }

        public void GetByteHwControlledModeEntry(out float Value, out Array SmbusCmd, out Array dataAndMask, out Array dataOrMask, out Array IgnoreOnRead)
        {
            Read(table, "hw", typeof(byte), out Value, out SmbusCmd, out dataAndMask, out dataOrMask, out IgnoreOnRead);
        }

        public void GetByteSettingEntry(uint Index, out float Value, out Array SmbusCmd, out Array dataAndMask, out Array dataOrMask)
        {
            Array ignore;
            Read(Entry(Index), null, typeof(byte), out Value, out SmbusCmd, out dataAndMask, out dataOrMask, out ignore);
        }

        public void GetByteSettingEntryEx(uint Index, out float Value, out Array SmbusCmd, out Array dataAndMask, out Array dataOrMask, out Array IgnoreOnRead)
        {
            Read(Entry(Index), null, typeof(byte), out Value, out SmbusCmd, out dataAndMask, out dataOrMask, out IgnoreOnRead);
        }

        public void GetWordHwControlledModeEntry(out float Value, out Array SmbusCmd, out Array dataAndMask, out Array dataOrMask, out Array IgnoreOnRead)
        {
            Read(table, "hw", typeof(ushort), out Value, out SmbusCmd, out dataAndMask, out dataOrMask, out IgnoreOnRead);
        }

        public void GetWordSettingEntry(uint Index, out float Value, out Array SmbusCmd, out Array dataAndMask, out Array dataOrMask)
        {
            Array ignore;
            Read(Entry(Index), null, typeof(ushort), out Value, out SmbusCmd, out dataAndMask, out dataOrMask, out ignore);
        }

        public void GetWordSettingEntryEx(uint Index, out float Value, out Array SmbusCmd, out Array dataAndMask, out Array dataOrMask, out Array IgnoreOnRead)
        {
            Read(Entry(Index), null, typeof(ushort), out Value, out SmbusCmd, out dataAndMask, out dataOrMask, out IgnoreOnRead);
        }

        private XElement Entry(uint index)
        {
            if (index >= entries.Count)
                throw PlatformFile.Fault("SMBus voltage table has no entry {0}", index);
            return entries[(int)index];
        }

        /// <summary>An entry's value and register lists (attributes value/cmd/and/or/ignoreOnRead, or hwValue/hwCmd/...).</summary>
        private static void Read(XElement e, string prefix, Type maskType, out float value, out Array cmd, out Array and, out Array or, out Array ignore)
        {
            Func<string, string> name = n => prefix == null ? n : prefix + char.ToUpperInvariant(n[0]) + n.Substring(1);
            value = PlatformFile.Real(e, name("value"), 0);
            cmd = PlatformFile.List(e, name("cmd"), typeof(byte));
            and = PlatformFile.List(e, name("and"), maskType);
            or = PlatformFile.List(e, name("or"), maskType);
            ignore = PlatformFile.List(e, name("ignoreOnRead"), typeof(byte));
            if (ignore.Length == 0)
                ignore = new byte[cmd.Length];
        }
    }
}
