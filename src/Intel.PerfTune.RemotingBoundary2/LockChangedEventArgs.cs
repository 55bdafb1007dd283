using System;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// The tuning lock changed hands.
    /// </summary>
    [Serializable]
    public class LockChangedEventArgs : EventArgs
    {
    }
}
