using System;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// Identifies an auto-tune tuning time choice.
    /// </summary>
    [Serializable]
    public class TuningTimeID : BaseID
    {
        /// <summary>
        /// Adds nothing to BaseID; equality and hashing are inherited from it.
        /// </summary>
        public TuningTimeID(string id)
            : base(id)
        {
        }
    }
}
