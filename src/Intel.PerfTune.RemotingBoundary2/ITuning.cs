using System;
using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// Tuning service: propose knob values, then activate or discard them.
    /// </summary>
    public interface ITuning
    {
        IState CurrentState { get; }

        event EventHandler<ActiveStateChangedEventArgs> ActiveStateChanged;

        /// <summary>
        /// The result state holds the outcome; its Errors name the knobs that failed.
        /// </summary>
        bool Propose(IDictionary<KnobID, ValueID> proposal, out IState result);

        bool Propose(IProfile proposal, out IState result);

        void Activate();

        /// <summary>
        /// Activates the proposal; overrideRealTime commits it for the next boot instead of applying it now.
        /// </summary>
        void Activate(bool overrideRealTime);

        void Reboot();

        void Discard(out IState result);

        /// <summary>
        /// The token returned here is the one Unlock takes.
        /// </summary>
        bool Lock(out string token, out IState current);

        void Unlock(string token);

        /// <summary>
        /// The event args carry no data; read Locked for the new state.
        /// </summary>
        event EventHandler<LockChangedEventArgs> LockChanged;

        bool Locked { get; }

        /// <summary>
        /// Knobs whose boot value is not what was committed, or that failed to initialize.
        /// </summary>
        IDictionary<KnobID, string> BootErrors { get; }

        /// <summary>
        /// Whether the caller may tune.
        /// </summary>
        bool CheckPermission();
    }
}
