namespace PerfTuneCommon.DataClasses
{
    /// <summary>
    /// The data of a monitor, as the monitoring model hands it out
    /// </summary>
    public class MonitorData
    {
    }
}
