using System;
using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// What an auto-tune session would do: its stages, time estimate and voltage limits.
    /// </summary>
    public interface IAutoTunePreview
    {
        /// <summary>
        /// AutoTunePreview implements this interface; its lists start empty rather than null.
        /// </summary>
        IList<string> Stages { get; }

        TimeSpan LowEstimate { get; }

        TimeSpan HighEstimate { get; }

        IDictionary<KnobID, IValue> VoltageLimits { get; }
    }
}
