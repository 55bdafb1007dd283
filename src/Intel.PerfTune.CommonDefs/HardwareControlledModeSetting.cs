using System;

namespace Intel.PerfTune.CommonDefs
{
    /// <summary>
    /// The value of a setting whose hardware controls it (automatic mode), as opposed to a value the user chose.
    /// </summary>
    [Serializable]
    public class HardwareControlledModeSetting : IComparable
    {
        // Kept as object: Mono's BinaryFormatter cannot read a boxed primitive back from an interface-typed field.
        private readonly object m_Value;

        public HardwareControlledModeSetting()
            : this(null)
        {
        }

        /// <param name="value">The value the hardware runs the setting at in automatic mode, or null when unknown.</param>
        public HardwareControlledModeSetting(IComparable value)
        {
            m_Value = value;
        }

        /// <summary>
        /// The value the hardware runs the setting at in automatic mode, or null when unknown.
        /// </summary>
        public IComparable Value
        {
            // Only the constructor sets this field, from an IComparable or null, so the cast
            // cannot fail.
            get { return (IComparable)m_Value; }
        }

        public int CompareTo(object obj)
        {
            HardwareControlledModeSetting other = obj as HardwareControlledModeSetting;
            // Accepts either another setting or a bare value; null sorts below any value, and two
            // nulls compare equal.
            object otherValue = other != null ? other.m_Value : obj;

            if (m_Value == null)
                return otherValue == null ? 0 : -1;
            if (otherValue == null)
                return 1;
            return Value.CompareTo(otherValue);
        }

        public override string ToString()
        {
            // Always "Auto", whatever the value, so the display never shows the hardware's number.
            return "Auto";
        }
    }
}
