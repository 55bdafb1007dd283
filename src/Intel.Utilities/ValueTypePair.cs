/*
 * Holds a comparable value together with a Type, compares two pairs by type and then by value, and
 * serializes both through ISerializable. The type is written and read first because the value is
 * stored and restored as that type.
 */
using System;
using System.Security.Permissions;
using System.Runtime.Serialization;

namespace Intel.Utilities
{
    [Serializable]
    public class ValueTypePair : IValueTypePair, ISerializable, IEquatable<IValueTypePair>
    {
        private System.IComparable m_Value;
        private Type m_Type;

        public System.IComparable Value
        {
            get
            {
                return m_Value;
            }
            set
            {
                m_Value = value;
            }
        }

        public Type Type
        {
            get
            {
                return m_Type;
            }
            set
            {
                m_Type = value;
            }
        }

        public ValueTypePair()
        {
        }

        #region IEquatable<IValueTypePair> Member
        /// <summary>
        /// Types are compared first, and values only if the types match. vtp, vtp.Type and
        /// vtp.Value must be non-null, or the calls throw NullReferenceException.
        /// </summary>
        bool IEquatable<IValueTypePair>.Equals(IValueTypePair vtp)
        {
            bool Equal = true;
            if (!vtp.Type.Equals(Type))
            {
                Equal = false;
            }
            else if (!vtp.Value.Equals(Value))
            {
                Equal = false;
            }
            return Equal;
        }
        #endregion IEquatable<IValueTypePair> Member

        #region ISerializable Members
        protected ValueTypePair(SerializationInfo info, StreamingContext context)
        {
            this.m_Type = (Type)info.GetValue("type", typeof(Type));
            // Reads the value with m_Type as the expected type, so "type" must already have been
            // read on the line above.
            this.m_Value = (System.IComparable)info.GetValue("value", this.m_Type);
        }

        [SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("type", this.m_Type);
            info.AddValue("value", this.m_Value, this.m_Type);
        }
        #endregion ISerializable Members
    }
}
