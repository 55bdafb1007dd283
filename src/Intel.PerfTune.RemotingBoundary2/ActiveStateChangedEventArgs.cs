/*
 * Event data for ITuning.ActiveStateChanged, carrying the newly active state, which is fixed at
 * construction.
 */
using System;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// A proposal was activated.
    /// </summary>
    [Serializable]
    public class ActiveStateChangedEventArgs : EventArgs
    {
        public ActiveStateChangedEventArgs(IState state)
        {
            State = state;
        }

        public IState State { get; private set; }
    }
}
