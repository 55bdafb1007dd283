namespace Intel.PerfTune.Testing
{
    using System;
    using System.Security.Permissions;
    using Intel.PerfTune.RemotingBoundary2;

    /// <summary>
    /// The status of one test run, as its consumer identified it.  Marshalled to
    /// consumers by reference, so it follows the run while it progresses.
    /// </summary>
    public sealed class TestStatus : MarshalByRefObject, ITestStatus
    {
        private readonly TestID m_Test;
        private readonly string m_UserState;
        /// <summary>
        /// Set by the completion signal and read by consumers on other threads. A run starts as
        /// Running.
        /// </summary>
        private volatile TestState m_State = TestState.Running;
        private double m_ProgressPercentage;

        /// <summary>
        /// Creates the status of a run that is starting.
        /// </summary>
        /// <param name="test">
        /// The test being run.
        /// </param>
        /// <param name="userState">
        /// The identifier of the run.
        /// </param>
        public TestStatus(TestID test, string userState)
        {
            m_Test = test;
            m_UserState = userState;
        }

        [SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            // A null lease never expires, so consumers keep their reference for runs of any
            // length.
            return null;
        }

        public double ProgressPercentage
        {
            get { return m_ProgressPercentage; }
        }

        public TestState State
        {
            get { return m_State; }
        }

        public string Status
        {
            get { return m_State.ToString(); }
        }

        public TestID Test
        {
            get { return m_Test; }
        }

        public string UserState
        {
            get { return m_UserState; }
        }

        /// <summary>
        /// Records the end of the run.
        /// </summary>
        public void SignalTestCompletion(TestCompletedEventArgs args)
        {
            // Only success sets 100. Any other end keeps the last progress reported, which is at
            // most 99 for program tests.
            if (args.State == TestState.Success)
            {
                m_ProgressPercentage = 100;
            }
            // Progress is written before the volatile state, so a consumer that sees Success also
            // sees 100.
            m_State = args.State;
        }

        /// <summary>
        /// Records the progress of the run.
        /// </summary>
        public void SignalTestProgressChanged(TestProgressChangedEventArgs args)
        {
            m_ProgressPercentage = args.ProgressPercentage;
        }
    }
}
