using System;

namespace PerfTuneCommon.DataClasses
{
    /// <summary>
    /// Monitor data changed
    /// </summary>
    public class MonitorDataEventArgs : EventArgs
    {
    }
}
