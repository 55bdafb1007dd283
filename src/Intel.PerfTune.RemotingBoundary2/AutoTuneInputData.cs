/*
 * Serializable IAutoTuneInput that holds the script, tuning time, voltage specification and
 * parameter configuration of a session; each one starts null.
 */
using System;
using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    [Serializable]
    public class AutoTuneInputData : IAutoTuneInput
    {
        public AutoTuneID ScriptIdentifier { get; set; }

        public TuningTimeID TuningTimeSpecification { get; set; }

        public VoltageSpecID VoltageSpecification { get; set; }

        public IDictionary<ParamID, ValueID> Configuration { get; set; }
    }
}
