using System.Threading;

namespace Intel.PerfTune.CommonDefs
{
    /// <summary>
    /// The purpose of this class is to generate unique id numbers for events in the event log.
    /// </summary>

    public static class EventIdGenerator
    {
        /// <summary>
        /// Starts at zero, so the first id handed out is 1.
        /// </summary>
        private static long TheIdNumber;

        /// <summary>
        ///  Returns the next available unique event Id.
        /// </summary>
        /// <returns>Unique event id.</returns>

        public static EventId GenerateEventId()
        {
            // Atomic increment keeps ids distinct under concurrent calls.
            return (EventId)Interlocked.Increment(ref TheIdNumber);
        }
    }
}
