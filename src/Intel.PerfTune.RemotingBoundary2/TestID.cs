using System;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// Identifies a stress test.
    /// </summary>
    [Serializable]
    public class TestID : BaseID
    {
        /// <summary>
        /// Adds nothing to BaseID; equality and hashing are inherited from it.
        /// </summary>
        public TestID(string id)
            : base(id)
        {
        }
    }
}
