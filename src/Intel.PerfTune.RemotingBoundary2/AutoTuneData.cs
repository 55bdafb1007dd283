/*
 * Serializable IAutoTune with public setters that creates none of its collections, so Metadata,
 * Configuration, TuningTimes and VoltageSpecifications stay null until assigned.
 */
using System;
using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    [Serializable]
    public class AutoTuneData : IAutoTune
    {
        public AutoTuneID ID { get; set; }

        public ICategory Category { get; set; }

        public IDictionary<string, string> Metadata { get; set; }

        public IDictionary<ParamID, ValueID> Configuration { get; set; }

        public IList<ITuningTime> TuningTimes { get; set; }

        public IList<IVoltageSpecification> VoltageSpecifications { get; set; }
    }
}
