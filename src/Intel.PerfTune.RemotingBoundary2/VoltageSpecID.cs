using System;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// Identifies an auto-tune voltage specification choice.
    /// </summary>
    [Serializable]
    public class VoltageSpecID : BaseID
    {
        /// <summary>
        /// The identifier string is passed to BaseID unchanged.
        /// </summary>
        public VoltageSpecID(string id)
            : base(id)
        {
        }
    }
}
