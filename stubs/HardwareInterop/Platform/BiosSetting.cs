// Stand-in support: one BIOS setting of the simulated board (stubs/platform.xml, <bios><setting>):
// its table entries and its state (the entry active at this boot, the entry requested for the next boot). The
// board boots with the entry its non-volatile store keeps for this setting, else with platform.xml's.
using System.Collections.Generic;
using System.Xml.Linq;

namespace HardwareInterop
{
    internal sealed class BiosSetting
    {
        public BiosSetting(XElement setting, XElement stored = null)
        {
            Type = (byte)PlatformFile.Number(setting, "type", 0);
            Name = PlatformFile.Text(setting, "name") ?? string.Empty;
            DefaultIndex = (ushort)PlatformFile.Number(setting, "default", 0);
            Precision = (ushort)PlatformFile.Number(setting, "precision", 0);
            SupportsAuto = PlatformFile.Number(setting, "hwControlled", 0) != 0;
            Values = new List<float>();
            DataTypes = new List<byte>();
            foreach (XElement entry in PlatformFile.Entries(setting))
            {
                Values.Add(PlatformFile.Real(entry, "value", 0));
                DataTypes.Add((byte)PlatformFile.Number(entry, "dataType", 0));
            }
            BootIndex = (ushort)PlatformFile.Number(stored ?? setting, "boot", DefaultIndex);
            BootAuto = SupportsAuto && PlatformFile.Number(stored ?? setting, "bootAuto", 0) != 0;
            NextIndex = BootIndex;
            NextAuto = BootAuto;
        }

        public byte Type { get; private set; }

        public string Name { get; private set; }

        public ushort DefaultIndex { get; private set; }

        public ushort Precision { get; private set; }

        public bool SupportsAuto { get; private set; }

        public List<float> Values { get; private set; }

        public List<byte> DataTypes { get; private set; }

        /// <summary>The entry the BIOS applied at this boot.</summary>
        public ushort BootIndex { get; private set; }

        public bool BootAuto { get; private set; }

        /// <summary>The entry stored for the next boot (what the last write asked for).</summary>
        public ushort NextIndex { get; set; }

        public bool NextAuto { get; set; }
    }
}
