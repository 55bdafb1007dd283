// Stand-in for System.Management (WMI): the WQL the code sends, "SELECT * FROM class", run over the platform.xml
// repository. Any other query is refused as invalid.
using System.Linq;

namespace System.Management
{
    internal sealed class WqlQuery
    {
        private readonly string m_ClassName;

        internal WqlQuery(string query)
        {
            string[] words = query.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length != 4 || !Keyword(words[0], "SELECT") || words[1] != "*" || !Keyword(words[2], "FROM"))
            {
                throw new ManagementException("Invalid query");
            }
            m_ClassName = words[3];
        }

        internal string ClassName
        {
            get { return m_ClassName; }
        }

        /// <summary>The instances of the class.</summary>
        internal ManagementObjectCollection Run(string namespacePath)
        {
            WmiClass wmiClass = WmiRepository.GetClass(namespacePath, m_ClassName);
            return new ManagementObjectCollection(wmiClass.Instances.Select(values => (ManagementBaseObject)new ManagementObject(wmiClass, values)).ToList());
        }

        private static bool Keyword(string word, string keyword)
        {
            return string.Equals(word, keyword, StringComparison.OrdinalIgnoreCase);
        }
    }
}
