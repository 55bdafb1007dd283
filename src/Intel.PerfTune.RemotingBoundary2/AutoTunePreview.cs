/*
 * Serializable IAutoTunePreview whose constructor creates empty Stages and VoltageLimits
 * collections for callers to fill in place. Their setters are private, while both time estimates
 * are freely settable.
 */
using System;
using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    [Serializable]
    public class AutoTunePreview : IAutoTunePreview
    {
        public AutoTunePreview()
        {
            Stages = new List<string>();
            VoltageLimits = new Dictionary<KnobID, IValue>();
        }

        public IList<string> Stages { get; private set; }

        public TimeSpan LowEstimate { get; set; }

        public TimeSpan HighEstimate { get; set; }

        public IDictionary<KnobID, IValue> VoltageLimits { get; private set; }
    }
}
