using System;
using System.Globalization;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// A value of a knob: the raw value the setting takes, its identifier and its numeric operand.
    /// Two knob values are equal when their identifiers are equal.
    /// </summary>
    [Serializable]
    public class KnobValue : IValue, IComparable
    {
        /// <summary>
        /// A value as the setting gives it.
        /// </summary>
        public KnobValue(IComparable value)
            : this(value, new ValueID(value))
        {
        }

        /// <summary>
        /// A value converted to the data type of the setting.
        /// </summary>
        public KnobValue(Type dataType, IComparable value)
            : this((IComparable)Convert.ChangeType(value, dataType, CultureInfo.InvariantCulture))
        {
        }

        /// <summary>
        /// A value whose identifier and operand are not derived from the raw value (e.g. hardware controlled mode).
        /// </summary>
        public KnobValue(IComparable value, ValueID id, decimal operand)
        {
            // Operand is taken as given, so it has a value even when the identifier is not
            // numeric.
            m_RawValue = value;
            ID = id;
            Operand = operand;
        }

        private KnobValue(IComparable value, ValueID id)
        {
            m_RawValue = value;
            ID = id;
            // Example: a raw 1.5 gives Operand 1.5, and a raw string gives null.
            Operand = id.IsNumeric ? id.Normalized : (decimal?)null;
        }

        /// <summary>
        /// The value handed to the setting when the knob is activated.
        /// </summary>
        public IComparable RawValue
        {
            get { return (IComparable)m_RawValue; }
        }

        // Kept as object: Mono's BinaryFormatter cannot read a boxed primitive back from an interface-typed field.
        private readonly object m_RawValue;

        public ValueID ID { get; private set; }

        public decimal? Operand { get; private set; }

        public string Display { get; set; }

        public override bool Equals(object obj)
        {
            KnobValue other = obj as KnobValue;
            if (!ReferenceEquals(other, null))
            {
                // Compared by identifier only, so raw values of different numeric types but equal
                // value are equal.
                return object.Equals(ID, other.ID);
            }

            // Any other IComparable is compared as a number; a value with no operand counts as 0.
            return obj is IComparable && CompareTo(obj) == 0;
        }

        public override int GetHashCode()
        {
            return ID == null ? 0 : ID.GetHashCode();
        }

        public int CompareTo(object obj)
        {
            if (ReferenceEquals(obj, null))
            {
                // Null sorts before every value.
                return 1;
            }

            KnobValue other = obj as KnobValue;
            if (!ReferenceEquals(other, null))
            {
                if (Operand.HasValue && other.Operand.HasValue)
                {
                    return Operand.Value.CompareTo(other.Operand.Value);
                }
                // Without both operands, this falls back to ValueID.CompareTo.
                return ID.CompareTo(other.ID);
            }

            // Convert.ToDecimal throws for an object it cannot convert to a number.
            return (Operand ?? 0m).CompareTo(Convert.ToDecimal(obj, CultureInfo.InvariantCulture));
        }

        public static bool operator ==(KnobValue left, KnobValue right)
        {
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(KnobValue left, KnobValue right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            return ID == null ? string.Empty : ID.ToString();
        }
    }
}
