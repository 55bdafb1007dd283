using Intel.PerfTune.RemotingBoundary2;

namespace Intel.PerfTune.Profiles
{
    public partial class ProfileManager
    {
        /// <summary>
        /// Adds a new (disabled, condition-less) rule for the profile.
        /// </summary>
        public IRule AddRule(ProfileID profileId, RuleID ruleId)
        {
            ProfileRule rule = new ProfileRule(ruleId, profileId);
            lock (theLock)
            {
                // Dictionary.Add throws ArgumentException on a duplicate rule ID before the
                // handler is attached, so nothing is subscribed in that case.
                this.profileRules.Add(ruleId, rule);
                rule.StateChanged += RuleStateChanged;
            }
            return rule;
        }
    }
}
