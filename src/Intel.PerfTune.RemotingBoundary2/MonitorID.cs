using System;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// Identifies a hardware or software monitor.
    /// </summary>
    [Serializable]
    public class MonitorID : BaseID
    {
        /// <summary>
        /// Adds nothing to BaseID; equality and hashing are inherited from it.
        /// </summary>
        public MonitorID(string id)
            : base(id)
        {
        }
    }
}
