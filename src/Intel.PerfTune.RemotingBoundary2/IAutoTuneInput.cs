using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// The choices an auto-tune session was started with.
    /// </summary>
    public interface IAutoTuneInput
    {
        /// <summary>
        /// Holds the arguments a session was started with, as passed to IAutoTuning.AutoTuneAsync.
        /// </summary>
        AutoTuneID ScriptIdentifier { get; }

        TuningTimeID TuningTimeSpecification { get; }

        VoltageSpecID VoltageSpecification { get; }

        IDictionary<ParamID, ValueID> Configuration { get; }
    }
}
