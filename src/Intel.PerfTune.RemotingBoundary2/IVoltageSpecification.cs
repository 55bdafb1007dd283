using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// A voltage specification choice of an auto-tune script.
    /// </summary>
    public interface IVoltageSpecification
    {
        VoltageSpecID ID { get; }

        /// <summary>
        /// Metadata of the choice, keyed by name; the ID selects it.
        /// </summary>
        IDictionary<string, string> Metadata { get; }
    }
}
