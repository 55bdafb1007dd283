namespace Intel.PerfTune.ServerUtilities
{
    /// <summary>
    /// Hardware values the server keeps at hand for its parts: the active reference clock
    /// (kept by the TransactionManager) and whether an auto-tune test gate is running.
    /// </summary>
    public static class HWValueCache
    {
        /// <summary>
        /// Process-wide value shared by every reader; nothing here synchronizes access.
        /// </summary>
        public static decimal ReferenceClock { get; set; }

        public static bool IsAtTestGateRunning { get; set; }
    }
}
