using System;
using System.Collections.Generic;
using System.Linq;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// The tuning state kept by the transaction manager, handed to clients by value.
    /// </summary>
    [Serializable]
    public class State : IState, ICloneable
    {
        /// <summary>
        /// The proposal is to be applied only, not kept as the committed state.
        /// </summary>
        public bool ApplyOnly;

        public State()
        {
            // LastProposal stays null, and Valid, Resolved and Ordered stay false, until set.
            Knobs = new Dictionary<KnobID, KnobData>();
            Errors = new Dictionary<KnobID, string>();
        }

        public Dictionary<KnobID, KnobData> Knobs { get; set; }

        public IDictionary<KnobID, string> Errors { get; private set; }

        /// <summary>
        /// The values last proposed, before dependencies were resolved.
        /// </summary>
        public IDictionary<KnobID, ValueID> LastProposal { get; set; }

        public bool Valid { get; set; }

        /// <summary>
        /// Dependencies of the proposal have been resolved.
        /// </summary>
        public bool Resolved { get; set; }

        /// <summary>
        /// Activation order of the proposal has been set.
        /// </summary>
        public bool Ordered { get; set; }

        public bool RebootRequired { get; set; }

        IDictionary<KnobID, IKnob> IState.Knobs
        {
            // A new dictionary on each read; adding to it does not reach Knobs.
            get { return Knobs.ToDictionary(k => k.Key, k => (IKnob)k.Value); }
        }

        public IProfile ToProfile()
        {
            // Each call yields a profile with a new identifier. Knobs that are not settable or
            // have no active value are left out.
            Profile profile = new Profile();
            foreach (KeyValuePair<KnobID, KnobData> knob in Knobs)
            {
                if (knob.Value.Settable && knob.Value.Active != null)
                {
                    profile.Values[knob.Key] = knob.Value.Active.ID;
                }
            }
            return profile;
        }

        /// <summary>
        /// A copy with its own knob and error collections; the knob data is shared.
        /// </summary>
        public object Clone()
        {
            // MemberwiseClone also shares LastProposal, so a change to it shows in both states.
            State clone = (State)MemberwiseClone();
            clone.Knobs = new Dictionary<KnobID, KnobData>(Knobs);
            clone.Errors = new Dictionary<KnobID, string>(Errors);
            return clone;
        }
    }
}
