namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// The status of a test run.
    /// </summary>
    public interface ITestStatus
    {
        double ProgressPercentage { get; }

        TestState State { get; }

        string Status { get; }

        /// <summary>
        /// Identifies which test; UserState identifies which run of it.
        /// </summary>
        TestID Test { get; }

        /// <summary>
        /// The identifier of the run.
        /// </summary>
        string UserState { get; }
    }
}
