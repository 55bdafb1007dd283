using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// How a knob may be used, and its description.
    /// </summary>
    public interface IKnobControl
    {
        /// <summary>
        /// Knobs whose Settable is false are left out of the Defaults profile.
        /// </summary>
        bool Settable { get; }

        bool Enabled { get; }

        bool RebootRequired { get; }

        IDictionary<string, string> Metadata { get; }

        IDictionary<string, string> Properties { get; }

        ICategory Category { get; }
    }
}
