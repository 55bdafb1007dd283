/*
 * Tells event handlers which power source the system switched to; it is serializable for the
 * remoting boundary.
 */
using System;

namespace Intel.PerfTune.RemotingBoundary2
{
    [Serializable]
    public class PowerModeChangeEventArgs : EventArgs
    {
        public PowerModeChangeEventArgs(PowerModeInfo newMode)
        {
            NewMode = newMode;
        }

        public PowerModeInfo NewMode { get; private set; }
    }
}
