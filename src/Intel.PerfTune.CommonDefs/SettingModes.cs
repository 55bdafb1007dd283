namespace Intel.PerfTune.CommonDefs
{
    public enum SettingModes
    {
        /// <summary>
        /// Values are implicit (Discrete 0 through Unlocked 6), so inserting a member renumbers
        /// every later one.
        /// </summary>
        Discrete,
        Continuous,
        Monitor,
        None,
        Automatic,      // the setting follows the hardware on its own
        Locked,         // the maximum is fixed
        Unlocked,       // the minimum is fixed

        // a value taken from a discrete set of supported values
        Normal = Discrete,
        /// <summary>
        /// All these aliases equal Discrete, so a stored 0 cannot tell them apart.
        /// </summary>
        Standard = Discrete,
        Manual = Discrete,
        Fixed = Discrete,
        Disabled = Discrete,
        DiscreteSetMode = Discrete,

        // a value taken from a range
        RangeDefined = Continuous,

        Monitoring = Monitor
    }
}
