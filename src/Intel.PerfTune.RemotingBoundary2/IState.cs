using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// A tuning state: the knobs, and the outcome of the last proposal.
    /// </summary>
    public interface IState
    {
        /// <summary>
        /// Keyed by knob identifier, as Errors is, so an error finds its knob by key.
        /// </summary>
        IDictionary<KnobID, IKnob> Knobs { get; }

        /// <summary>
        /// Errors of the last proposal, by knob.
        /// </summary>
        IDictionary<KnobID, string> Errors { get; }

        bool RebootRequired { get; }

        bool Valid { get; }

        /// <summary>
        /// A profile holding the active value of every settable knob.
        /// </summary>
        IProfile ToProfile();
    }
}
