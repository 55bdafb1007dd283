using System;
using System.Collections.Generic;

using Intel.PerfTune.RemotingBoundary2;

namespace Intel.PerfTune.Monitoring
{
    /// <summary>
    /// The description of a monitor, from the metadata and the monitor implementation;
    /// handed to clients by value as an IMonitor.
    /// </summary>
    [Serializable]
    public class MonitorData : IMonitor, ICloneable
    {
        public MonitorID ID { get; set; }

        public ICategory Category { get; set; }

        public IDictionary<string, string> Metadata { get; set; }

        public IValue Min { get; set; }

        public IValue Max { get; set; }

        public IDictionary<EnThreshold, IValue> Thresholds { get; set; }

        /// <summary>
        /// A copy with its own metadata and thresholds collections.
        /// </summary>
        public object Clone()
        {
            // MemberwiseClone shares ID, Category, Min, Max and the values themselves. Only the
            // two dictionaries are copied, so changing entries in a clone, such as a formatted
            // Name, leaves the source unchanged.
            MonitorData clone = (MonitorData)MemberwiseClone();
            if (Metadata != null)
            {
                clone.Metadata = new Dictionary<string, string>(Metadata);
            }
            if (Thresholds != null)
            {
                clone.Thresholds = new Dictionary<EnThreshold, IValue>(Thresholds);
            }
            return clone;
        }
    }
}
