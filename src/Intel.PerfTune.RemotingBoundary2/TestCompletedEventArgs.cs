/*
 * Reports that a test run ended: which test it was, a user state string, and the TestState it
 * ended in, such as Success or one of the failure states.
 */
using System;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// A test run ended, in the given state.
    /// </summary>
    [Serializable]
    public class TestCompletedEventArgs : EventArgs
    {
        public TestCompletedEventArgs(TestID test, string userState, TestState state)
        {
            Test = test;
            UserState = userState;
            State = state;
        }

        public TestID Test { get; private set; }

        public string UserState { get; private set; }

        public TestState State { get; private set; }
    }
}
