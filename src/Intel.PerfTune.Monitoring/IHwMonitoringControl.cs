namespace Intel.PerfTune.Monitoring
{
    /// <summary>
    /// Server-side control of hardware monitoring.
    /// </summary>
    public interface IHwMonitoringControl
    {
        /// <summary>
        /// HwMonitoring disposes all periodic-read timers here and suspends every implementation.
        /// </summary>
        void StopHwMonitoring();
    }
}
