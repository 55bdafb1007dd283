namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// A stress test offered by the testing service.
    /// </summary>
    public interface ITest
    {
        /// <summary>
        /// The identifier passed to ITesting.TestAsync to start a run of this test.
        /// </summary>
        TestID ID { get; }
    }
}
