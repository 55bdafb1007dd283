/*
 * Wraps a ValueID as an IValue; Operand and Display are worked out again from the ID on every
 * read.
 */
using System;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// A plain value (monitor readings, limits and thresholds).
    /// </summary>
    [Serializable]
    public class Value : IValue
    {
        public Value(ValueID id)
        {
            ID = id;
        }

        public ValueID ID { get; private set; }

        public decimal? Operand
        {
            // A missing or non-numeric ID gives null; an ID of true gives 1, since ValueID counts
            // booleans as numeric.
            get { return ID != null && ID.IsNumeric ? ID.Normalized : (decimal?)null; }
        }

        public string Display
        {
            get { return ID == null ? null : ID.ToString(); }
        }
    }
}
