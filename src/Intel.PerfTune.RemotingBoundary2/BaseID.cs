/*
 * Base for the string-named identifier types, with AutoTuneID passing its name straight through.
 * This class supplies ToString, value equality, a hash that matches Equals, and ordinal ordering,
 * so identifiers can serve as dictionary keys throughout the service interfaces.
 */
using System;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// Common base of the identifiers that cross the remoting boundary.
    /// Two identifiers are equal when they are of the same kind and carry the same name.
    /// </summary>
    [Serializable]
    public abstract class BaseID : IComparable
    {
        private readonly string m_ID;

        protected BaseID(string id)
        {
            m_ID = id;
        }

        public override string ToString()
        {
            return m_ID;
        }

        /// <summary>
        /// The ordinal comparison makes matching case-sensitive, and the GetType check keeps a
        /// KnobID and a MonitorID with the same name unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            BaseID other = obj as BaseID;
            return !ReferenceEquals(other, null)
                && other.GetType() == GetType()
                && string.Equals(m_ID, other.m_ID, StringComparison.Ordinal);
        }

        /// <summary>
        /// Hashes only the name, which stays consistent with Equals; a null name hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            return m_ID == null ? 0 : m_ID.GetHashCode();
        }

        /// <summary>
        /// A null argument sorts before this identifier. The order compares ordinal names only and
        /// ignores the subclass type.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (ReferenceEquals(obj, null))
            {
                return 1;
            }

            BaseID other = obj as BaseID;
            if (ReferenceEquals(other, null))
            {
                throw new ArgumentException("Object is not an identifier.", "obj");
            }

            return string.CompareOrdinal(m_ID, other.m_ID);
        }

        public static bool operator ==(BaseID left, BaseID right)
        {
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(BaseID left, BaseID right)
        {
            return !(left == right);
        }
    }
}
