using System;
using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// Rules choosing the profile to apply (e.g. on AC or DC power).
    /// </summary>
    public interface IProfileManager
    {
        /// <summary>
        /// Its args carry the old and new profile identifiers; either may be null for none.
        /// </summary>
        event EventHandler<ProfileChangedEventArgs> ProfileChanged;

        IRule AddRule(ProfileID profileId, RuleID ruleId);

        void RemoveRule(IRule rule);

        /// <summary>
        /// Keyed by each rule's RuleID.
        /// </summary>
        IDictionary<RuleID, IRule> ProfileRules { get; }

        bool Enabled { get; set; }
    }
}
