// Stand-in for System.Management (WMI): query results and the searcher that runs a WQL query in a namespace.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    /// <summary>
    /// Only enumeration is offered here. The System.Management collection also has Count, CopyTo
    /// and Dispose.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementBaseObject> m_Objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            m_Objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return m_Objects.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ManagementScope m_Scope;
        private readonly ObjectQuery m_Query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            m_Scope = scope;
            m_Query = query;
        }

        public ManagementObjectCollection Get()
        {
            return new WqlQuery(m_Query.QueryString).Run(m_Scope.NamespacePath);
        }

        public void Dispose()
        {
        }
    }
}
