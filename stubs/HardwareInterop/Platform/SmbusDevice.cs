// Stand-in support: one device on the simulated SMBus (stubs/platform.xml, <smbus><device>):
// an SPD EEPROM (byte-addressed) or a JEDEC thermal sensor (16-bit registers, most significant byte first).
using System.Xml.Linq;

namespace HardwareInterop
{
    internal sealed class SmbusDevice
    {
        private readonly byte[] bytes = new byte[256];
        private readonly ushort[] words = new ushort[256];

        public SmbusDevice(XElement device)
        {
            Address = (byte)PlatformFile.Number(device, "address", 0);
            Name = PlatformFile.Text(device, "name") ?? string.Empty;
            IsWordDevice = PlatformFile.Text(device, "kind") == "words";
            BlockCount = (byte)PlatformFile.Number(device, "blockCount", 32);

            foreach (XElement line in device.Elements("bytes"))
            {
                int offset = (int)PlatformFile.Number(line, "offset", 0);
                foreach (string b in line.Value.Split(new[] { ' ', '\t', '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
                    bytes[offset++ & 0xFF] = (byte)PlatformFile.Number("0x" + b);
            }
            foreach (XElement r in device.Elements("register"))
                words[PlatformFile.Number(r, "cmd", 0) & 0xFF] = (ushort)PlatformFile.Number(r, "value", 0);
        }

        public byte Address { get; private set; }

        public string Name { get; private set; }

        public bool IsWordDevice { get; private set; }

        public byte BlockCount { get; private set; }

        public byte ReadByte(byte command)
        {
            return IsWordDevice ? (byte)(words[command] >> 8) : bytes[command];
        }

        public void WriteByte(byte command, byte value)
        {
            if (IsWordDevice)
                words[command] = (ushort)((value << 8) | (words[command] & 0xFF));
            else
                bytes[command] = value;
        }

        /// <summary>An SMBus word: the first byte on the wire is the low byte.</summary>
        public ushort ReadWord(byte command)
        {
            if (IsWordDevice)
                return Swap(words[command]);
            return (ushort)(bytes[command] | (bytes[(command + 1) & 0xFF] << 8));
        }

        public void WriteWord(byte command, ushort value)
        {
            if (IsWordDevice)
            {
                words[command] = Swap(value);
            }
            else
            {
                bytes[command] = (byte)value;
                bytes[(command + 1) & 0xFF] = (byte)(value >> 8);
            }
        }

        private static ushort Swap(ushort value)
        {
            return (ushort)((value >> 8) | (value << 8));
        }
    }
}
