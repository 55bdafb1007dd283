// Stand-in for System.Management (WMI): a WMI namespace path ("\\root\cimv2", "ROOT\WMI", "\\.\root\cimv2")
// on the simulated machine described in platform.xml.
namespace System.Management
{
    public class ConnectionOptions
    {
    }

    public class ManagementScope
    {
        internal const string DefaultNamespace = @"root\cimv2";

        internal readonly string NamespacePath;

        public ManagementScope(string path, ConnectionOptions options)
        {
            NamespacePath = Normalize(path);
        }

        /// <summary>Drops the server part ("\\." or "\\server") and leading backslashes: "\\.\root\cimv2" gives "root\cimv2".</summary>
        internal static string Normalize(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return DefaultNamespace;
            }
            string p = path.Replace('/', '\\');
            if (p.StartsWith(@"\\", StringComparison.Ordinal))
            {
                int end = p.IndexOf('\\', 2);
                p = end < 0 ? string.Empty : p.Substring(end);
            }
            p = p.TrimStart('\\');
            return p.Length == 0 ? DefaultNamespace : p;
        }
    }
}
