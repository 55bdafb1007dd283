namespace PerfTuneCommon.DataClasses
{
    /// <summary>
    /// Handles a change of monitor data
    /// </summary>
    public delegate void MonitorDataChangedHandler(object sender, MonitorDataEventArgs e);
}
