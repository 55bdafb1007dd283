using System;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// A rule's active state may have changed.
    /// </summary>
    [Serializable]
    public class ProfileRuleStateChangedEventArgs : EventArgs
    {
    }
}
