using System.Collections.Generic;

using Intel.PerfTune.RemotingBoundary2;

namespace Intel.PerfTune.Monitoring
{
    /// <summary>
    /// Method to call when a monitor value is read.
    /// </summary>
    public delegate void MonitoringImplReadResponse(IMonitoringImpl impl, MonitorID monitor, ValueID value);

    ///<summary>
    /// Exposes methods to abstract away the actual implementation details; 
    /// in terms of how the actual counters are gathered.
    ///</summary>
    public interface IMonitoringImpl
    {
        /// <summary>
        /// Dictionary keys are unique, so each monitor maps to exactly one ValueID.
        /// </summary>
        IDictionary<IMonitor, ValueID> AvailableMonitors { get; }

        /// <summary>
        /// The request takes a list but the callback carries one MonitorID and ValueID, so one
        /// request can produce several callbacks. The implementation passes itself, letting a
        /// shared handler tell sources apart.
        /// </summary>
        bool ReadMonitorValue(IList<MonitorID> monitor, MonitoringImplReadResponse readCallback);

        /// <summary>
        /// Notification by the Monitoring Service that no subscribers are 
        /// interested in this implementation's values, and that it should
        /// reduce it's sampling frequency or go to sleep until the provider
        /// indicates that the implementation should be resumed.
        /// </summary>
        void NotifyMonitorImplSuspend();

        /// <summary>
        /// Notification by the Monitoring Manager that some subscribers are 
        /// interested in this implementation's values, and that it should
        /// increase her sampling frequency.
        /// </summary>
        void NotifyMonitorImplResume();
    }
}
