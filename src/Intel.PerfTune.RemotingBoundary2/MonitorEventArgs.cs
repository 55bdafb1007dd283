/*
 * Carries one batch of monitor readings, keyed by monitor, to event handlers; it is serializable
 * so it can cross the remoting boundary.
 */
using System;
using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// Values of monitors, by monitor.
    /// </summary>
    [Serializable]
    public class MonitorEventArgs : EventArgs
    {
        public MonitorEventArgs(IDictionary<MonitorID, IValue> values)
        {
            Values = values;
        }

        public IDictionary<MonitorID, IValue> Values { get; private set; }
    }
}
