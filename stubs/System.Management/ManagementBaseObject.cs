// Stand-in for System.Management (WMI): WMI objects (instances and classes) of the simulated machine.
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementBaseObject : IDisposable
    {
        internal WmiClass m_Class;
        internal IDictionary<string, object> m_Values;

        internal ManagementBaseObject(WmiClass wmiClass, IDictionary<string, object> values)
        {
            m_Class = wmiClass;
            m_Values = values;
        }

        internal virtual void Bind()
        {
        }

        public virtual PropertyDataCollection Properties
        {
            get
            {
                Bind();
                return new PropertyDataCollection(this);
            }
        }

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
        }

        /// <summary>
        /// Dispose does nothing in this stub, while the System.Management object releases its
        /// underlying WMI object here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(WmiClass wmiClass, IDictionary<string, object> values)
            : base(wmiClass, values)
        {
        }
    }

    /// <summary>A WMI class: its properties carry the class's types and qualifiers, no values.</summary>
    public class ManagementClass : ManagementObject
    {
        private readonly string m_Namespace;
        private readonly string m_ClassName;

        /// <summary>Path "Class", "namespace:Class" or "\\server\namespace:Class"; the class is looked up on first use.</summary>
        public ManagementClass(string path) : base(null, new Dictionary<string, object>())
        {
            int colon = path.LastIndexOf(':');
            // Any server part of the path is dropped and the local simulated repository is used,
            // while System.Management would connect to the named server.
            m_Namespace = colon < 0 ? ManagementScope.DefaultNamespace : ManagementScope.Normalize(path.Substring(0, colon));
            m_ClassName = path.Substring(colon + 1);
        }

        internal override void Bind()
        {
            if (m_Class == null)
            {
                m_Class = WmiRepository.GetClass(m_Namespace, m_ClassName);
            }
        }

        public ManagementObjectCollection GetInstances()
        {
            return new WqlQuery("SELECT * FROM " + m_ClassName).Run(m_Namespace);
        }
    }
}
