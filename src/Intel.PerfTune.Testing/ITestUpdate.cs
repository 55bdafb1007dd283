/*
 * Callback through which a running test reports progress and completion back to the manager.
 */
namespace Intel.PerfTune.Testing
{
    using Intel.Utilities;
    using Intel.PerfTune.RemotingBoundary2;

    internal interface ITestUpdate
    {
        void SignalTestCompletion(TestCompletedEventArgs args);
        void SignalTestProgressChanged(TestProgressChangedEventArgs args);
    }
}
