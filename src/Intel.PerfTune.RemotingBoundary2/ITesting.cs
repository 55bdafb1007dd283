using System;
using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// Stress testing service.
    /// </summary>
    public interface ITesting
    {
        IList<ITest> Tests { get; }

        /// <summary>
        /// Identifiers of the runs started and not yet forgotten.
        /// </summary>
        IList<string> ActiveTestInstances { get; }

        /// <summary>
        /// Identifiers of the runs now running.
        /// </summary>
        IList<string> RunningTestInstances { get; }

        /// <summary>
        /// Its args carry the run's UserState and the state it ended in.
        /// </summary>
        event EventHandler<TestCompletedEventArgs> TestCompleted;

        event EventHandler<TestProgressChangedEventArgs> TestProgressChanged;

        /// <summary>
        /// Starts a run of the test; a null userState gets a generated identifier.
        /// </summary>
        ITestStatus TestAsync(TestID test, string userState, TimeSpan? runTime, IDictionary<ParamID, ValueID> config);

        /// <summary>
        /// Takes the run identifier; if TestAsync got a null userState, read it from the returned
        /// status.
        /// </summary>
        ITestStatus GetTestStatus(string userState);

        void CancelAsync(string userState);
    }
}
