/*
 * Reports how far a test run has got: which test, a user state string, and how much of the run is
 * done as a percentage.
 */
using System;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// A test run progressed.
    /// </summary>
    [Serializable]
    public class TestProgressChangedEventArgs : EventArgs
    {
        public TestProgressChangedEventArgs(TestID test, string userState, double progressPercentage)
        {
            Test = test;
            UserState = userState;
            ProgressPercentage = progressPercentage;
        }

        public TestID Test { get; private set; }

        public string UserState { get; private set; }

        /// <summary>
        /// Taken as given; nothing in this class limits it to the range 0 to 100.
        /// </summary>
        public double ProgressPercentage { get; private set; }
    }
}
