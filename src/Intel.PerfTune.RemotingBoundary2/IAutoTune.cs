using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// An auto-tune script and the choices it offers.
    /// </summary>
    public interface IAutoTune
    {
        AutoTuneID ID { get; }

        ICategory Category { get; }

        IDictionary<string, string> Metadata { get; }

        /// <summary>
        /// Has the same ParamID-to-ValueID shape as the config passed to AutoTuneAsync and
        /// PreviewAutoTune.
        /// </summary>
        IDictionary<ParamID, ValueID> Configuration { get; }

        IList<ITuningTime> TuningTimes { get; }

        IList<IVoltageSpecification> VoltageSpecifications { get; }
    }
}
