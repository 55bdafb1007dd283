using System;
using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// The configuration of a knob, read from the metadata.
    /// </summary>
    [Serializable]
    public class KnobConfiguration
    {
        public KnobConfiguration()
        {
            // Properties is created here and cannot be replaced; Metadata and Monitor stay null
            // until set.
            Properties = new Dictionary<string, string>();
        }

        public KnobID ID { get; set; }

        /// <summary>
        /// The monitor that reads the knob's value, if any.
        /// </summary>
        public MonitorID Monitor { get; set; }

        public ICategory Category { get; set; }

        public IDictionary<string, string> Metadata { get; set; }

        public IDictionary<string, string> Properties { get; private set; }
    }
}
