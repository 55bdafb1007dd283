using System;
using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// A tuning time choice of an auto-tune script, with its time estimate.
    /// </summary>
    public interface ITuningTime
    {
        TuningTimeID ID { get; }

        /// <summary>
        /// LowEstimate and HighEstimate bound the expected run time for this choice.
        /// </summary>
        TimeSpan LowEstimate { get; }

        TimeSpan HighEstimate { get; }

        IDictionary<string, string> Metadata { get; }
    }
}
