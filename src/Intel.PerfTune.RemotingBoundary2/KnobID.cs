using System;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// Identifies a tunable knob.
    /// </summary>
    [Serializable]
    public class KnobID : BaseID
    {
        /// <summary>
        /// Adds nothing to BaseID; equality and hashing are inherited from it.
        /// </summary>
        public KnobID(string id)
            : base(id)
        {
        }
    }
}
