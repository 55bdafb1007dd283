namespace Intel.PerfTune.AutoTune
{
    /// <summary>
    /// Settings an auto-tuning session starts from.
    /// </summary>
    static class CurrentStateProfile
    {
        /// <summary>
        /// The number of times a session may run its script: the first run plus the restarts made
        /// when a configuration that passed stress testing proves unstable after a reboot.
        /// </summary>
        public const int DefaultProfile = 3;
    }
}
