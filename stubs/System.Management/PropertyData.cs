// Stand-in for System.Management (WMI): a WMI object's properties and their qualifiers.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class PropertyData
    {
        private readonly WmiPropertyDef m_Def;

        internal PropertyData(WmiPropertyDef def, object value)
        {
            m_Def = def;
            Value = value;
        }

        /// <summary>
        /// Value is fixed at construction in this stub, and Name and IsArray are not exposed. The
        /// System.Management property lets Value be set and has both members.
        /// </summary>
        public object Value { get; private set; }

        public CimType Type
        {
            get { return m_Def.Type; }
        }

        public QualifierDataCollection Qualifiers
        {
            get { return new QualifierDataCollection(m_Def.Qualifiers); }
        }
    }

    public class PropertyDataCollection
    {
        private readonly ManagementBaseObject m_Owner;

        internal PropertyDataCollection(ManagementBaseObject owner)
        {
            m_Owner = owner;
        }

        /// <summary>A property the class lacks is "Not found", as in WMI.</summary>
        public virtual PropertyData this[string propertyName]
        {
            get
            {
                WmiPropertyDef def = m_Owner.m_Class.Find(propertyName);
                if (def == null)
                {
                    throw new ManagementException("Not found");
                }
                object value;
                m_Owner.m_Values.TryGetValue(def.Name, out value);
                return new PropertyData(def, value);
            }
        }
    }

    public class QualifierData
    {
        internal QualifierData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }

    public class QualifierDataCollection : IEnumerable
    {
        private readonly List<QualifierData> m_Qualifiers;

        internal QualifierDataCollection(List<QualifierData> qualifiers)
        {
            m_Qualifiers = qualifiers;
        }

        public IEnumerator GetEnumerator()
        {
            return m_Qualifiers.GetEnumerator();
        }
    }
}
