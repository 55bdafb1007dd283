namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// The state of a test run.
    /// </summary>
    public enum TestState
    {
        Stopped,
        Running,
        Success,
        Error,
        ThermalTripFailure,
        MinSpeedFailure,

        /// <summary>
        /// An alias of Success, so a switch cannot list both as cases.
        /// </summary>
        Completed = Success,
    }
}
