// Stand-in support: loads stubs/platform.xml, the description of the one simulated machine
// (Sandy Bridge desktop) that the ChipsetAccessLib, BiosAccessLib and SmbusAccessLib stand-ins answer from.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace HardwareInterop
{
    /// <summary>
    /// The simulated machine's description file. It is looked for in the PERFTUNE_PLATFORM environment
    /// variable (a file path), then beside this assembly, then in the application base directory.
    /// </summary>
    internal static class PlatformFile
    {
        private const string FileName = "platform.xml";
        private const int E_FAIL = unchecked((int)0x80004005);

        private static readonly Lazy<string> filePath = new Lazy<string>(Find);
        private static readonly Lazy<XElement> root = new Lazy<XElement>(() => XDocument.Load(filePath.Value).Root);

        public static XElement Root
        {
            get { return root.Value; }
        }

        /// <summary>The path of the description file in use.</summary>
        public static string FilePath
        {
            get { return filePath.Value; }
        }

        /// <summary>A top-level section of the description; an empty element when it is missing.</summary>
        public static XElement Section(string name)
        {
            return Root.Element(name) ?? new XElement(name);
        }

        private static string Find()
        {
            var candidates = new List<string>();
            string env = Environment.GetEnvironmentVariable("PERFTUNE_PLATFORM");
            if (!string.IsNullOrEmpty(env))
                candidates.Add(env);

            var assembly = typeof(PlatformFile).Assembly;
            if (!string.IsNullOrEmpty(assembly.Location))
                candidates.Add(Path.Combine(Path.GetDirectoryName(assembly.Location), FileName));
            try
            {
                candidates.Add(Path.Combine(Path.GetDirectoryName(new Uri(assembly.CodeBase).LocalPath), FileName));
            }
            catch (Exception)
            {
            }
            candidates.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName));

            foreach (string path in candidates)
            {
                if (File.Exists(path))
                    return path;
            }

            throw new FileNotFoundException("The simulated platform description was not found: " + string.Join(", ", candidates), FileName);
        }

        /// <summary>The failure a hardware access reports (what the COM server returns as an HRESULT).</summary>
        public static COMException Fault(string format, params object[] args)
        {
            return new COMException(string.Format(CultureInfo.InvariantCulture, format, args), E_FAIL);
        }

        /// <summary>Parses a number written as decimal or 0x-prefixed hex.</summary>
        public static ulong Number(string text)
        {
            text = text.Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return ulong.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return ulong.Parse(text, CultureInfo.InvariantCulture);
        }

        public static ulong Number(XElement element, string attribute, ulong fallback)
        {
            XAttribute a = element.Attribute(attribute);
            return a == null ? fallback : Number(a.Value);
        }

        public static float Real(XElement element, string attribute, float fallback)
        {
            XAttribute a = element.Attribute(attribute);
            return a == null ? fallback : float.Parse(a.Value, CultureInfo.InvariantCulture);
        }

        public static string Text(XElement element, string attribute)
        {
            XAttribute a = element.Attribute(attribute);
            return a == null ? null : a.Value;
        }

        /// <summary>A space-separated list of numbers, e.g. "0x10 0x11".</summary>
        public static ulong[] Numbers(XElement element, string attribute)
        {
            string text = Text(element, attribute);
            if (string.IsNullOrEmpty(text))
                return new ulong[0];
            return text.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Number).ToArray();
        }

        /// <summary>A space-separated list of numbers as an array of the given element type (byte, ushort, int, uint).</summary>
        public static Array List(XElement element, string attribute, Type elementType)
        {
            ulong[] numbers = Numbers(element, attribute);
            Array list = Array.CreateInstance(elementType, numbers.Length);
            for (int i = 0; i < numbers.Length; i++)
                list.SetValue(Convert.ChangeType(numbers[i], elementType, CultureInfo.InvariantCulture), i);
            return list;
        }

        /// <summary>
        /// The setting entries of a device: each &lt;entry&gt; as it is, each &lt;range from to step&gt;
        /// expanded into one entry per step (value = from + i * step; any other attribute "x" that has an
        /// "xStep" companion advances by it too).
        /// </summary>
        public static List<XElement> Entries(XElement device)
        {
            var entries = new List<XElement>();
            foreach (XElement e in device.Elements())
            {
                if (e.Name == "entry")
                {
                    entries.Add(e);
                }
                else if (e.Name == "range")
                {
                    decimal from = decimal.Parse(e.Attribute("from").Value, CultureInfo.InvariantCulture);
                    decimal to = decimal.Parse(e.Attribute("to").Value, CultureInfo.InvariantCulture);
                    decimal step = decimal.Parse(e.Attribute("step").Value, CultureInfo.InvariantCulture);
                    for (int i = 0; from + i * step <= to; i++)
                    {
                        var entry = new XElement("entry", new XAttribute("value", (from + i * step).ToString(CultureInfo.InvariantCulture)));
                        foreach (XAttribute a in e.Attributes())
                        {
                            string n = a.Name.LocalName;
                            if (n == "from" || n == "to" || n == "step" || n.EndsWith("Step", StringComparison.Ordinal))
                                continue;
                            XAttribute inc = e.Attribute(n + "Step");
                            entry.Add(new XAttribute(n, inc == null ? a.Value : (Number(a.Value) + (ulong)i * Number(inc.Value)).ToString(CultureInfo.InvariantCulture)));
                        }
                        entries.Add(entry);
                    }
                }
            }
            return entries;
        }
    }
}
