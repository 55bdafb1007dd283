using System;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// The power source and battery state, with their changes.
    /// </summary>
    public interface IPowerManager
    {
        /// <summary>
        /// These are flags: a level may be combined with Charging, e.g. Low | Charging = 10.
        /// </summary>
        BatteryStateInfo BatteryState { get; }

        PowerModeInfo PowerMode { get; }

        event EventHandler<BatteryStateChangeEventArgs> BatteryStateChanged;

        event EventHandler<PowerModeChangeEventArgs> PowerModeChanged;
    }
}
