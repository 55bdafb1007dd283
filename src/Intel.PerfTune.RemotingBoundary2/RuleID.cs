using System;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// Identifies a profile manager rule.
    /// </summary>
    [Serializable]
    public class RuleID : BaseID
    {
        /// <summary>
        /// Adds nothing to BaseID; equality and hashing are inherited from it.
        /// </summary>
        public RuleID(string id)
            : base(id)
        {
        }
    }
}
