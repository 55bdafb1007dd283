/*
 * Contract for monitoring: it lists the monitors, reads their data by one id or by a list of ids,
 * and raises events when data changes or the connection is lost.
 */
using System;
using System.Collections.Generic;

using PerfTuneCommon.DataClasses;

namespace PerfTuneCommon.Interfaces
{
    /// <summary>
    /// Monitoring: the available monitors, polled while started
    /// </summary>
    public interface IMonitoringModel
    {
        event Action OnLostConnection;

        event MonitorDataChangedHandler OnMonitorDataChanged;

        List<BasicMonitor> GetAvailableMonitors();

        List<MonitorData> GetMonitorData(List<string> monitorIds);

        MonitorData GetMonitorData(string monitorId);

        void Start();

        void Stop();
    }
}
