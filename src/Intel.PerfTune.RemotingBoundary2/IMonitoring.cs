using System;
using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// Monitoring service: the available monitors and their values.
    /// </summary>
    public interface IMonitoring
    {
        IList<IMonitor> Monitors { get; }

        /// <summary>
        /// Reads the given monitors once.
        /// </summary>
        MonitorEventArgs GetMonitorValues(IList<MonitorID> monitors);

        /// <summary>
        /// Calls the handler with the values of the given monitors every interval.
        /// </summary>
        void Register(IList<MonitorID> monitors, EventHandler<MonitorEventArgs> handler, TimeSpan interval);
    }
}
