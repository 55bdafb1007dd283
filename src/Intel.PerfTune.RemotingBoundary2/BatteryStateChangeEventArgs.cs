/*
 * Event data for IPowerManager.BatteryStateChanged, carrying the new battery flags fixed at
 * construction.
 */
using System;

namespace Intel.PerfTune.RemotingBoundary2
{
    [Serializable]
    public class BatteryStateChangeEventArgs : EventArgs
    {
        public BatteryStateChangeEventArgs(BatteryStateInfo newState)
        {
            NewState = newState;
        }

        public BatteryStateInfo NewState { get; private set; }
    }
}
