using System;
using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// A profile manager rule: the profile to apply while its conditions hold.
    /// </summary>
    public interface IRule
    {
        RuleID ID { get; }

        string DisplayName { get; set; }

        ProfileID ProfileID { get; }

        bool Enabled { get; set; }

        /// <summary>
        /// Among active rules, the one with the highest priority wins.
        /// </summary>
        int Priority { get; set; }

        /// <summary>
        /// All conditions must hold (otherwise any one).
        /// </summary>
        bool RequireAll { get; set; }

        /// <summary>
        /// Condition parameters by condition name.
        /// </summary>
        IDictionary<string, string> Conditions { get; }

        /// <summary>
        /// One parameter per condition name, since Conditions is keyed by name.
        /// </summary>
        void AddCondition(string name, string parameter);

        /// <summary>
        /// The rule is enabled and its conditions hold.
        /// </summary>
        bool ActiveState { get; }

        /// <summary>
        /// The event args carry no data; read ActiveState to learn the new state.
        /// </summary>
        event EventHandler<ProfileRuleStateChangedEventArgs> StateChanged;
    }
}
