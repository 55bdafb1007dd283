using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// The description of a monitor: its range, thresholds and metadata.
    /// </summary>
    public interface IMonitor
    {
        MonitorID ID { get; }

        IDictionary<string, string> Metadata { get; }

        IValue Min { get; }

        IValue Max { get; }

        /// <summary>
        /// Keyed by EnThreshold, whose aliases map to the same keys.
        /// </summary>
        IDictionary<EnThreshold, IValue> Thresholds { get; }
    }
}
