using System;
using System.Globalization;

namespace Intel.PerfTune.CommonDefs
{
    /// <summary>
    /// Identifies one event (a command message and its response). Made by EventIdGenerator.
    /// </summary>
    [Serializable]
    public struct EventId
    {
        /// <summary>
        /// The default EventId holds 0.
        /// </summary>
        private readonly long m_Value;

        private EventId(long value)
        {
            m_Value = value;
        }

        public static implicit operator EventId(long value)
        {
            return new EventId(value);
        }

        public override string ToString()
        {
            // Invariant culture keeps the digits the same on every locale.
            return m_Value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
