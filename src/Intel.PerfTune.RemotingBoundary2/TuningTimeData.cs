/*
 * A serializable auto-tune tuning time choice: its identifier, a low and a high duration estimate,
 * and metadata, all settable.
 */
using System;
using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    [Serializable]
    public class TuningTimeData : ITuningTime
    {
        public TuningTimeID ID { get; set; }

        public TimeSpan LowEstimate { get; set; }

        public TimeSpan HighEstimate { get; set; }

        public IDictionary<string, string> Metadata { get; set; }
    }
}
