/*
 * Declares two contracts without implementations: one to start and stop a transaction manager, and
 * an internal tuning interface that extends ITuning and IAutoTuning.
 */
using System.Collections.Generic;

using Intel.PerfTune.RemotingBoundary2;

namespace Intel.PerfTune.Tuning
{
    public interface ITransactionManager
    {
        void Init();
        void Shutdown();
    }

    public interface ITuningInternal : ITuning, IAutoTuning
    {
        /// <summary>
        /// A proposal is given either as knob-to-value pairs or as a profile; both overloads return
        /// a bool and pass back an IState through the out parameter.
        /// </summary>
        bool Propose(IDictionary<KnobID, ValueID> proposal, out IState result);
        bool Propose(IProfile proposal, out IState result);
        void Activate();
        void Activate(bool overrideRealTime);
        void Reboot();
        void Discard(out IState result);
    }
}
