// Stand-in for System.Management (WMI): the WMI repository of the simulated machine, read once from the
// <wmi> section of platform.xml (namespaces, classes with typed properties and qualifiers, instances).
// An instance value written as <Prop source="smbios"/> is the raw SMBIOS table built from the <smbios> section.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace System.Management
{
    internal sealed class WmiPropertyDef
    {
        internal string Name;
        internal CimType Type;
        internal bool IsArray;
        internal List<QualifierData> Qualifiers = new List<QualifierData>();
    }

    internal sealed class WmiClass
    {
        internal string Name;
        internal List<WmiPropertyDef> Properties = new List<WmiPropertyDef>();
        internal List<Dictionary<string, object>> Instances = new List<Dictionary<string, object>>();

        internal WmiPropertyDef Find(string propertyName)
        {
            return Properties.FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase));
        }
    }

    internal static class WmiRepository
    {
        /// <summary>
        /// Parsed on the first lookup and kept for the life of the process, so changes to
        /// platform.xml made after that are not seen, unlike WMI, which answers each query from the
        /// live repository.
        /// </summary>
        private static readonly Lazy<Dictionary<string, Dictionary<string, WmiClass>>> s_Namespaces =
            new Lazy<Dictionary<string, Dictionary<string, WmiClass>>>(Load);

        /// <summary>
        /// platform.xml: the file named by the PERFTUNE_PLATFORM environment variable, else the copy the build puts
        /// beside this assembly (its location, its code base when shadow-copied) or in the application base directory.
        /// </summary>
        internal static string PlatformFile
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("PERFTUNE_PLATFORM");
                if (!string.IsNullOrEmpty(env))
                {
                    return env;
                }
                var assembly = typeof(WmiRepository).Assembly;
                string[] candidates =
                {
                    Path.Combine(Path.GetDirectoryName(assembly.Location), "platform.xml"),
                    Path.Combine(Path.GetDirectoryName(new Uri(assembly.CodeBase).LocalPath), "platform.xml"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "platform.xml")
                };
                return candidates.FirstOrDefault(File.Exists) ?? candidates[0];
            }
        }

        internal static WmiClass GetClass(string namespacePath, string className)
        {
            Dictionary<string, WmiClass> classes;
            if (!s_Namespaces.Value.TryGetValue(namespacePath, out classes))
            {
                throw new ManagementException("Invalid namespace");
            }
            WmiClass wmiClass;
            if (className == null || !classes.TryGetValue(className, out wmiClass))
            {
                throw new ManagementException("Invalid class");
            }
            return wmiClass;
        }

        private static Dictionary<string, Dictionary<string, WmiClass>> Load()
        {
            XElement platform = XDocument.Load(PlatformFile).Root;
            var namespaces = new Dictionary<string, Dictionary<string, WmiClass>>(StringComparer.OrdinalIgnoreCase);
            foreach (XElement ns in platform.Element("wmi").Elements("namespace"))
            {
                var classes = new Dictionary<string, WmiClass>(StringComparer.OrdinalIgnoreCase);
                foreach (XElement cls in ns.Elements("class"))
                {
                    WmiClass wmiClass = new WmiClass { Name = (string)cls.Attribute("name") };
                    foreach (XElement prop in cls.Elements("property"))
                    {
                        string type = (string)prop.Attribute("type");
                        WmiPropertyDef def = new WmiPropertyDef
                        {
                            Name = (string)prop.Attribute("name"),
                            IsArray = type.EndsWith("[]", StringComparison.Ordinal),
                            Type = (CimType)Enum.Parse(typeof(CimType), type.TrimEnd('[', ']'))
                        };
                        foreach (XElement q in prop.Elements("qualifier"))
                        {
                            object value = q.Elements("item").Any() ? (object)q.Elements("item").Select(i => i.Value).ToArray() : q.Value;
                            def.Qualifiers.Add(new QualifierData((string)q.Attribute("name"), value));
                        }
                        wmiClass.Properties.Add(def);
                    }
                    foreach (XElement inst in cls.Elements("instance"))
                    {
                        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        foreach (XElement v in inst.Elements())
                        {
                            WmiPropertyDef def = wmiClass.Find(v.Name.LocalName);
                            if (def == null)
                            {
                                throw new ManagementException("platform.xml: " + wmiClass.Name + " has no property " + v.Name.LocalName);
                            }
                            values[def.Name] = (string)v.Attribute("source") == "smbios"
                                ? SmbiosTable.Build(platform.Element("smbios"))
                                : ParseValue(def, v);
                        }
                        wmiClass.Instances.Add(values);
                    }
                    classes[wmiClass.Name] = wmiClass;
                }
                namespaces[(string)ns.Attribute("name")] = classes;
            }
            return namespaces;
        }

        private static object ParseValue(WmiPropertyDef def, XElement v)
        {
            if (!def.IsArray)
            {
                return ParseScalar(def.Type, v.Value);
            }
            List<XElement> items = v.Elements("item").ToList();
            Array array = Array.CreateInstance(ClrType(def.Type), items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                array.SetValue(ParseScalar(def.Type, items[i].Value), i);
            }
            return array;
        }

        private static Type ClrType(CimType type)
        {
            switch (type)
            {
                case CimType.SInt8: return typeof(sbyte);
                case CimType.UInt8: return typeof(byte);
                case CimType.SInt16: return typeof(short);
                case CimType.UInt16: return typeof(ushort);
                case CimType.SInt32: return typeof(int);
                case CimType.UInt32: return typeof(uint);
                case CimType.SInt64: return typeof(long);
                case CimType.UInt64: return typeof(ulong);
                case CimType.Real32: return typeof(float);
                case CimType.Real64: return typeof(double);
                case CimType.Boolean: return typeof(bool);
                case CimType.Char16: return typeof(char);
                // DateTime and Reference values stay strings, as in System.Management. An Object
                // property also gives its text here, where System.Management gives an embedded
                // ManagementBaseObject.
                default: return typeof(string);
            }
        }

        private static object ParseScalar(CimType type, string text)
        {
            Type clrType = ClrType(type);
            if (clrType == typeof(string))
            {
                return text;
            }
            if (clrType == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (clrType == typeof(char))
            {
                return text[0];
            }
            if (clrType != typeof(float) && clrType != typeof(double) && text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return Convert.ChangeType(ulong.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture), clrType, CultureInfo.InvariantCulture);
            }
            return Convert.ChangeType(text, clrType, CultureInfo.InvariantCulture);
        }
    }
}
