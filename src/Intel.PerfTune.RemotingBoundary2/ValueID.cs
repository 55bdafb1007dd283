using System;
using System.Globalization;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// Identifies a value by its natural value (as the setting or monitor holds it).
    /// Numeric values (numbers, booleans and enumerations) are equal when their normalized
    /// decimal values are equal, whatever their natural type; other values compare as they are.
    /// </summary>
    [Serializable]
    public class ValueID : IComparable
    {
        // Kept as object: Mono's BinaryFormatter cannot read a boxed primitive back from an interface-typed field.
        private readonly object m_Value;

        public ValueID(IComparable value)
        {
            // The value may be null; it is then not numeric, NaturalType is null and hashing gives
            // 0.
            m_Value = value;
        }

        /// <summary>
        /// The type the value was given in.
        /// </summary>
        public Type NaturalType
        {
            get { return m_Value == null ? null : m_Value.GetType(); }
        }

        /// <summary>
        /// The value as a decimal; 0 for a value that is not numeric. A number beyond decimal's range (such as a
        /// float.MaxValue bound) is held at decimal's bound.
        /// </summary>
        public decimal Normalized
        {
            get
            {
                if (!IsNumeric)
                {
                    return 0m;
                }
                // Checked as a double first, since Convert.ToDecimal throws OverflowException
                // beyond decimal's range.
                double number = Convert.ToDouble(m_Value, CultureInfo.InvariantCulture);
                if (Math.Abs(number) < (double)decimal.MaxValue)
                {
                    // Converted from the original value so long and decimal values keep precision
                    // a double would lose.
                    return Convert.ToDecimal(m_Value, CultureInfo.InvariantCulture);
                }
                // Example: float.MaxValue, about 3.4e38, exceeds decimal.MaxValue, about 7.9e28,
                // and gives decimal.MaxValue.
                return number > 0 ? decimal.MaxValue : decimal.MinValue;
            }
        }

        internal bool IsNumeric
        {
            get
            {
                IConvertible convertible = m_Value as IConvertible;
                if (convertible == null)
                {
                    return false;
                }

                // An enumeration reports its underlying type's code, so enumerations count as
                // numeric; char, string and DateTime do not.
                switch (convertible.GetTypeCode())
                {
                    case TypeCode.Boolean:
                    case TypeCode.SByte:
                    case TypeCode.Byte:
                    case TypeCode.Int16:
                    case TypeCode.UInt16:
                    case TypeCode.Int32:
                    case TypeCode.UInt32:
                    case TypeCode.Int64:
                    case TypeCode.UInt64:
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        return true;
                    default:
                        return false;
                }
            }
        }

        public override string ToString()
        {
            return Convert.ToString(m_Value, CultureInfo.InvariantCulture);
        }

        public override bool Equals(object obj)
        {
            ValueID other = obj as ValueID;
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            if (IsNumeric && other.IsNumeric)
            {
                // So ValueID(1), ValueID(1.0m) and ValueID(true) are all equal, and 0.1f equals
                // 0.1 after conversion.
                return Normalized == other.Normalized;
            }

            // A numeric value never equals a non-numeric one, e.g. 1 and "1".
            return !IsNumeric && !other.IsNumeric && object.Equals(m_Value, other.m_Value);
        }

        public override int GetHashCode()
        {
            if (IsNumeric)
            {
                // Equal normalized values give equal hashes, whatever the natural type.
                return ((double)Normalized).GetHashCode();
            }

            return m_Value == null ? 0 : m_Value.GetHashCode();
        }

        public int CompareTo(object obj)
        {
            if (ReferenceEquals(obj, null))
            {
                return 1;
            }

            ValueID other = obj as ValueID;
            if (ReferenceEquals(other, null))
            {
                throw new ArgumentException("Object is not a ValueID.", "obj");
            }

            if (IsNumeric && other.IsNumeric)
            {
                return Normalized.CompareTo(other.Normalized);
            }

            // Mixed or non-numeric values order by their invariant text, ordinally.
            return string.CompareOrdinal(ToString(), other.ToString());
        }

        public static bool operator ==(ValueID left, ValueID right)
        {
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(ValueID left, ValueID right)
        {
            return !(left == right);
        }
    }
}
