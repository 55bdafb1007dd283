// Stand-in for the firmware's SMBIOS structure table, as WMI's MSSMBios_RawSMBiosTables.SMBiosData returns it:
// built from the <smbios> section of platform.xml. Each <structure type handle data> becomes the 4-byte header
// (type, length = 4 + formatted bytes, handle), the formatted bytes, then its strings, each 0-terminated, and a
// closing 0 (two 0s when it has no strings).
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace System.Management
{
    internal static class SmbiosTable
    {
        internal static byte[] Build(XElement smbios)
        {
            List<byte> table = new List<byte>();
            foreach (XElement structure in smbios.Elements("structure"))
            {
                string[] hex = ((string)structure.Attribute("data") ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                ushort handle = Convert.ToUInt16((string)structure.Attribute("handle"), 16);
                table.Add(byte.Parse((string)structure.Attribute("type"), CultureInfo.InvariantCulture));
                table.Add((byte)(4 + hex.Length));
                table.Add((byte)handle);
                table.Add((byte)(handle >> 8));
                foreach (string b in hex)
                {
                    table.Add(byte.Parse(b, NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                }
                bool hasStrings = false;
                foreach (XElement s in structure.Elements("string"))
                {
                    table.AddRange(Encoding.ASCII.GetBytes(s.Value));
                    table.Add(0);
                    hasStrings = true;
                }
                if (!hasStrings)
                {
                    table.Add(0);
                }
                table.Add(0);
            }
            return table.ToArray();
        }
    }
}
