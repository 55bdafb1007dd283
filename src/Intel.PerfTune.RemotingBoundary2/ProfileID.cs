using System;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// Identifies a saved profile.
    /// </summary>
    [Serializable]
    public class ProfileID : BaseID
    {
        /// <summary>
        /// Adds nothing to BaseID; equality and hashing are inherited from it.
        /// </summary>
        public ProfileID(string id)
            : base(id)
        {
        }
    }
}
