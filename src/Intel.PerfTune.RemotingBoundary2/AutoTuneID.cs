using System;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// Identifies an auto-tune script.
    /// </summary>
    [Serializable]
    public class AutoTuneID : BaseID
    {
        /// <summary>
        /// Equal only to another AutoTuneID with the same name, never to another kind of ID.
        /// </summary>
        public AutoTuneID(string id)
            : base(id)
        {
        }
    }
}
