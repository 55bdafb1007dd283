namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// How an auto-tune session ended.
    /// </summary>
    public enum AutoTuneResultStatus
    {
        /// <summary>
        /// This is zero, so an AutoTuneCompletedEventArgs whose Status was never set reads as
        /// Success.
        /// </summary>
        Success,
        Failure,
        Cancelled,
    }
}
