// Stand-in support: the simulated board's BIOS tables and BIOS setting interface state
// (stubs/platform.xml, <bios>), shared by the whole process like the one BIOS. The entries written for the next
// boot are kept in the board's non-volatile store, a file beside the description (platform.nvram.xml), and the
// next start of the process boots with them; without that file the board boots with platform.xml's entries.
// The store keeps each entry's value too, for the ICC stand-in (IccLibApiWrapperDll.c), which boots its clock with it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace HardwareInterop
{
    internal sealed class BiosState
    {
        /// <summary>SMI status the BIOS reports for a setting request it refuses.</summary>
        public const uint StatusInvalidSetting = 0x86;
        public const uint StatusUnsupported = 0x83;

        private static readonly Lazy<BiosState> instance = new Lazy<BiosState>(() => new BiosState(PlatformFile.Section("bios")));

        private readonly Dictionary<byte, BiosSetting> settings = new Dictionary<byte, BiosSetting>();
        private readonly string nvramPath = Path.ChangeExtension(PlatformFile.FilePath, ".nvram.xml");
        private XElement tables;

        private BiosState(XElement bios)
        {
            tables = bios;
            XElement nvram = File.Exists(nvramPath) ? XElement.Load(nvramPath) : new XElement("nvram");
            foreach (XElement s in bios.Elements("setting"))
            {
                XElement stored = nvram.Elements("setting").FirstOrDefault(n => PlatformFile.Number(n, "type", 0) == PlatformFile.Number(s, "type", 0));
                var setting = new BiosSetting(s, stored);
                settings[setting.Type] = setting;
            }
        }

        public static BiosState Instance
        {
            get { return instance.Value; }
        }

        public object Sync
        {
            get { return settings; }
        }

        public XElement Tables
        {
            get { return tables; }
        }

        /// <summary>Status of the last BIOS (SMI) request: EBX = status, ECX = implementation type.</summary>
        public uint LastStatus { get; set; }

        public uint LastType { get; set; }

        /// <summary>True between the service's initialization notice and its shutdown notice.</summary>
        public bool ServiceNotified { get; set; }

        public BiosSetting Setting(byte type)
        {
            BiosSetting setting;
            settings.TryGetValue(type, out setting);
            return setting;
        }

        /// <summary>The setting, or the failed request recorded and thrown, as the SMI handler reports it.</summary>
        public BiosSetting Require(byte type)
        {
            BiosSetting setting = Setting(type);
            if (setting == null)
                throw Refuse(StatusUnsupported, type, "BIOS setting type {0} is not implemented by this BIOS");
            return setting;
        }

        public Exception Refuse(uint status, byte type, string format)
        {
            LastStatus = status;
            LastType = type;
            return PlatformFile.Fault(format, type);
        }

        /// <summary>Keeps the entries written for the next boot in the non-volatile store.</summary>
        public void StoreNextBoot()
        {
            new XElement("nvram", settings.Values.Select(s => new XElement("setting", new XAttribute("type", s.Type),
                new XAttribute("boot", s.NextIndex), new XAttribute("bootAuto", s.NextAuto ? 1 : 0),
                new XAttribute("value", s.Values[s.NextIndex])))).Save(nvramPath);
        }

        /// <summary>The real-time device table entry of a kind (acpiClock, smbusVoltage, ...) for an implementation type.</summary>
        public XElement Device(string kind, byte type)
        {
            return tables.Elements(kind).FirstOrDefault(d => (byte)PlatformFile.Number(d, "type", 0) == type);
        }

        /// <summary>
        /// Replaces table entries with the ones in the given XML fragments (each a &lt;bios&gt; element holding
        /// setting or device elements, as in platform.xml); an entry replaces the one of the same kind and type.
        /// </summary>
        public void Replace(IEnumerable<string> fragments)
        {
            var merged = new XElement(tables);
            foreach (string fragment in fragments.Where(f => !string.IsNullOrEmpty(f)))
            {
                foreach (XElement e in XElement.Parse(fragment).Elements())
                {
                    merged.Elements(e.Name).Where(d => PlatformFile.Text(d, "type") == PlatformFile.Text(e, "type")).Remove();
                    merged.Add(e);
                    if (e.Name == "setting")
                    {
                        var setting = new BiosSetting(e);
                        settings[setting.Type] = setting;
                    }
                }
            }
            tables = merged;
        }
    }
}
