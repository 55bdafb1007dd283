using System;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// An entry of the auto-tune log; its ToString() is the log line.
    /// </summary>
    public interface IAutoTuneLogItem
    {
        DateTime TimeStamp { get; }
    }
}
