using System;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// Identifies a test or auto-tune configuration parameter.
    /// </summary>
    [Serializable]
    public class ParamID : BaseID
    {
        /// <summary>
        /// Adds nothing to BaseID; equality and hashing are inherited from it.
        /// </summary>
        public ParamID(string id)
            : base(id)
        {
        }
    }
}
