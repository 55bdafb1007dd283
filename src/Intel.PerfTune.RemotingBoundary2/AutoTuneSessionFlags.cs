using System;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// Notable events of an auto-tune session.
    /// </summary>
    [Flags]
    public enum AutoTuneSessionFlags
    {
        /// <summary>
        /// The values combine; 3 means both a thermal shutdown and a hard CPU failure occurred.
        /// </summary>
        ThermalShutdown = 1,
        CpuFailed_Hard = 2,
    }
}
