namespace Intel.PerfTune.Testing
{
    using System;
    using System.Security.Permissions;
    using System.Collections.Generic;
    using System.Linq;
    using Intel.Utilities;
    using Intel.PerfTune.RemotingBoundary2;
    using System.Diagnostics.CodeAnalysis;
    using Intel.PlatformDetection;
    using Intel.PerfTune.Instrumentation;
    using Intel.PerfTune.Instrumentation.Core;

    /// <summary>
    /// The PerfTune testing engine.  This component is loaded as a remoted
    /// object.  One instance is initialized by the localhost service
    /// during startup and is marshalled in response to API requests.
    /// </summary>
    public sealed class TestManager : MarshalByRefObject, ITesting, ITestUpdate
    {
        /// <summary>
        /// The underlying monitoring API.
        /// </summary>
        private IMonitoring monitoring;

        /// <summary>
        /// An exclusive lock for synchronized access to the various resource
        /// collections below.
        /// </summary>
        private object m_Lock = new object();

        /// <summary>
        /// Engendered events that consumers hook to receive updates
        /// on test status and progress.
        /// </summary>
        private SafeRemotingEventingHandler<TestCompletedEventArgs> TestCompletedEventHandler = new SafeRemotingEventingHandler<TestCompletedEventArgs>();
        private SafeRemotingEventingHandler<TestProgressChangedEventArgs> TestProgressChangedEventHandler = new SafeRemotingEventingHandler<TestProgressChangedEventArgs>();

        /// <summary>
        /// Tracks the identifier for the throttle monitor.
        /// </summary>
        private MonitorID procThrottleMonitorID = new MonitorID("CPU_THROTTLE_MONITOR");

        /// <summary>
        /// A collection to track the tests supported by this testing service.
        /// </summary>
        private Dictionary<TestID, ITestOperation> m_AvailableTests = new Dictionary<TestID, ITestOperation>();

        /// <summary>
        /// A collection to track tests that are currently running.
        /// </summary>
        private Dictionary<TestID, TestStatus> m_RunningTests = new Dictionary<TestID, TestStatus>();

        /// <summary>
        /// A collection to track tests as identified by a consumer-specified unique identifier.
        /// </summary>
        private Dictionary<string, TestStatus> m_ActiveTests = new Dictionary<string, TestStatus>();
        /// <summary>
        /// These IDs are matched against monitoring.Monitors at startup, and any that are absent
        /// are never registered.
        /// </summary>
        private MonitorID cpuCoreTemp1Id  = new MonitorID("CPU_CORE_TEMPERATURE_1");
        private MonitorID turboMonitorId  = new MonitorID("TURBO_BOOST_FREQ_MONITOR");

        private CpuUtilization cpuUtilization = new CpuUtilization();
        /// <summary>
        /// Creates a new test manager instance.
        /// Initializes test operations that can be performed.
        /// </summary>
        /// <exception cref="Intel.Utilities.IoCException">
        /// Dependency on monitoring API must be resolved.
        /// </exception>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public TestManager()
        {
            // Monitoring is set up first, and its failures are only logged, so construction
            // continues without monitors.
            this.InitializeMonitoring();

            // AddAvailableTest uses Dictionary.Add, so a second test with the same TestData.ID
            // throws and aborts construction.
            this.AddAvailableTest(new TestLinPac(this));

            this.AddAvailableTest(new TestPerfTuneMemory(this));

            // The graphics test is offered only when integrated graphics is detected; otherwise
            // TestAsync rejects its ID as unrecognized.
            IPlatformDetection platformDetection = IoC.Resolve<IPlatformDetection>();
            if (platformDetection.IsIntegratedGraphicsPresent())
            {
                this.AddAvailableTest(new TestGraphics(this));
            }
        }

        /// <summary>
        /// Initializes the monitors observed while stress tests are running.
        /// </summary>
        private void InitializeMonitoring()
        {
            // Every failure here, including an unresolved IMonitoring, is logged and swallowed, so
            // monitoring may stay null or be only partly registered.
            try
            {
                this.monitoring = IoC.Resolve<IMonitoring>();

                if (this.monitoring.Monitors.Select(p => p.ID).Contains(cpuCoreTemp1Id))
                {
                    PerfTuneLog.Trace("Setting up core temp monitor in stress test");

                    // Core temperature is read every 10 seconds but only logged; it never cancels
                    // a test.
                    monitoring.Register(new List<MonitorID> { cpuCoreTemp1Id }, ProcDataMonitorUpdate, TimeSpan.FromSeconds(10));
                }

                if (this.monitoring.Monitors.Select(p => p.ID).Contains(this.turboMonitorId))
                {
                    PerfTuneLog.Trace("Setting up turbo monitor in stress test");

                    // Turbo frequency is read every 5 seconds through the same callback, which
                    // forwards it to running tests.
                    monitoring.Register(new List<MonitorID> { this.turboMonitorId }, ProcDataMonitorUpdate, TimeSpan.FromSeconds(5));
                }

                if (this.monitoring.Monitors.Select(v => v.ID).Contains(this.procThrottleMonitorID))
                {
                    // register a new monitor for the processor throttle reason indicating processor is in thermal
                    // throttle mode.
                    PerfTuneLog.Trace("Setting up throttle monitor in stress test");
                    // Throttle has the shortest interval of the three, and without this monitor no
                    // thermal cancellation happens at all.
                    monitoring.Register(new List<MonitorID> { this.procThrottleMonitorID }, ProcThrottleMonitorUpdate, TimeSpan.FromSeconds(1));
                }
                else
                {
                    PerfTuneLog.TraceWarn("Processor throttle monitor is not available. Monitor processor throttle detection disabled.");
                }
            }
            catch (Exception e)
            {
                PerfTuneLog.TraceError("An exception occurred initializing monitoring in stress test: " + e.ToString());
            }
        }

        // Monitor for core temp, turbo speed
        private void ProcDataMonitorUpdate(object sender, MonitorEventArgs e)
        {
            try
            {
                // Samples are ignored while nothing runs, so CPU usage is read only during a test.
                if (this.m_RunningTests.Count > 0)
                {
                    decimal cpuUsage = this.cpuUtilization.GetCpuUsage();

                    PerfTuneLog.Trace($"CPU Utilization: {cpuUsage}");

                    // Only readings whose ID.Normalized is positive are forwarded, and a null
                    // Operand is passed on as 0.
                    if (e.Values.ContainsKey(this.turboMonitorId) && e.Values[this.turboMonitorId].ID.Normalized > 0)
                    {
                        PerfTuneLog.Trace($"Current Turbo Speed: {e.Values[this.turboMonitorId].Operand}");

                        foreach (var runningTest in this.m_RunningTests)
                        {
                            ITestOperation testOperation = null;
                            // Running tests share their TestID key with available tests, so this
                            // lookup finds the operation to update.
                            if (this.m_AvailableTests.TryGetValue(runningTest.Key, out testOperation))
                            {
                                testOperation.UpdateTurboSpeed(e.Values[this.turboMonitorId].Operand ?? 0);
                            }
                        }
                    }

                    if (e.Values.ContainsKey(this.cpuCoreTemp1Id) && e.Values[this.cpuCoreTemp1Id].ID.Normalized > 0)
                    {
                        PerfTuneLog.Trace($"Current Core 1 Temp: {e.Values[this.cpuCoreTemp1Id].Operand}");
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged, not rethrown, so a failed sample does not reach the
                // monitoring caller.
                PerfTuneLog.TraceError("Exception updating monitors in test manager: " + ex.ToString());
            }
        }

        /// <summary>
        /// Callback invoked by the Monitoring API. Observes throtte reason monitor.
        /// If throttle reason is Thermal significant performance loss is expected. 
        /// Cancel all currently running stress tests in this case.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The event arguments.
        /// </param>
        private void ProcThrottleMonitorUpdate(object sender, MonitorEventArgs e)
        {
            // A positive Normalized value is treated as a thermal trip, and every running test is
            // stopped through ThermalTriggerCancel instead of Cancel.
            if (e.Values[this.procThrottleMonitorID].ID.Normalized > 0)
            {
                // The lock keeps TestAsync and completion signals from changing m_RunningTests
                // during the loop.
                lock (this.m_Lock)
                {
                    foreach (var activeTest in this.m_RunningTests)
                    {
                        ITestOperation testOperation = null;
                        if (this.m_AvailableTests.TryGetValue(activeTest.Key, out testOperation))
                        {
                            PerfTuneLog.Trace("Thermal Throttle Trip: Cancelling stress test in progress {0} {1}.", activeTest.Key.ToString(), activeTest.Value.UserState);

                            testOperation.ThermalTriggerCancel();
                        }
                    }
                }
            }
        }

        [SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            // A null lease means the remoted singleton never expires while clients hold proxies to
            // it.
            return null;
        }

        /// <summary>
        /// Adds an available test to the collection being manged by this component.
        /// </summary>
        /// <param name="availableTest">
        /// The test to mark as available.
        /// </param>
        private void AddAvailableTest(ITestOperation availableTest)
        {
            if (availableTest == null)
            {
                throw new ArgumentNullException("availableTest");
            }

            this.m_AvailableTests.Add(availableTest.TestData.ID, availableTest);
            PerfTuneLog.Trace("Test marked as available: {0}", availableTest.TestData.ID.ToString());
        }

        /// <summary>
        /// Generates a valid unique identifier that is not being used currently
        /// by any other tests.
        /// </summary>
        /// <returns>
        /// A valid string that can be used as a unique identifier.
        /// </returns>
        private string GenerateValidUserState()
        {
            string generatedKey = null;
            // A GUID repeat is practically impossible, but the loop still guarantees the key is
            // not already in m_ActiveTests.
            do
            {
                generatedKey = Guid.NewGuid().ToString();
            }
            while (this.m_ActiveTests.ContainsKey(generatedKey));
            return generatedKey;
        }

        #region ITestUpdate Interface

        void ITestUpdate.SignalTestCompletion(TestCompletedEventArgs args)
        {
            lock (this.m_Lock)
            {
                // The test leaves the running set, but its status stays in m_ActiveTests, so
                // GetTestStatus still answers for it and its user state stays reserved.
                this.m_RunningTests.Remove(args.Test);
                // args.UserState must be one accepted by TestAsync, or the indexer throws.
                this.m_ActiveTests[args.UserState].SignalTestCompletion(args);
            }
            // Subscribers are invoked outside the lock, so a slow remote handler does not block
            // other callers of the manager.
            this.TestCompletedEventHandler.Invoke(this, args);
        }

        void ITestUpdate.SignalTestProgressChanged(TestProgressChangedEventArgs args)
        {
            lock (this.m_Lock)
            {
                // Progress is accepted only while the test is in m_RunningTests; after completion
                // this indexer throws.
                this.m_RunningTests[args.Test].SignalTestProgressChanged(args);
            }
            this.TestProgressChangedEventHandler.Invoke(this, args);
        }

        #endregion

        #region ITesting Interface

        IList<ITest> ITesting.Tests
        {
            get
            {
                IList<ITest> retVal = null;
                lock (this.m_Lock)
                {
                    // A copy is taken under the lock so callers can enumerate it without holding
                    // m_Lock.
                    retVal = this.m_AvailableTests.Select(v => v.Value.TestData).ToList();
                }
                return retVal;
            }
        }

        IList<string> ITesting.ActiveTestInstances
        {
            get
            {
                IList<string> retVal = null;
                lock (this.m_Lock)
                {
                    // This includes finished tests, since completion never removes entries from
                    // m_ActiveTests.
                    retVal = this.m_ActiveTests.Keys.ToList().AsReadOnly();
                }
                return retVal;
            }
        }

        IList<string> ITesting.RunningTestInstances
        {
            get
            {
                IList<string> retVal = null;
                lock (this.m_Lock)
                {
                    // Unlike ActiveTestInstances, this keeps only entries whose status reports
                    // Running.
                    IEnumerable<string> runningTestInstances = from ct in this.m_ActiveTests
                                                               where ct.Value.State == TestState.Running
                                                               select ct.Key;

                    retVal = runningTestInstances.ToList().AsReadOnly();
                }
                return retVal;
            }
        }

        event EventHandler<TestCompletedEventArgs> ITesting.TestCompleted
        {
            add { this.TestCompletedEventHandler.EventHandler += value; }
            remove { this.TestCompletedEventHandler.EventHandler -= value; }
        }

        event EventHandler<TestProgressChangedEventArgs> ITesting.TestProgressChanged
        {
            add { this.TestProgressChangedEventHandler.EventHandler += value; }
            remove { this.TestProgressChangedEventHandler.EventHandler -= value; }
        }

        ITestStatus ITesting.TestAsync(TestID test, string userState, TimeSpan? runTime, IDictionary<ParamID, ValueID> config)
        {
            ITestStatus retVal = null;
            ITestOperation testOperation = null;

            lock (this.m_Lock)
            {
                // generate a user state identifier if none is provided
                if (userState == null)
                {
                    userState = this.GenerateValidUserState();
                }

                // make sure provided user state is unique
                if (this.m_ActiveTests.ContainsKey(userState))
                {
                    throw new ArgumentException("Specified user state is already in use.", "userState");
                }

                if (this.m_AvailableTests.TryGetValue(test, out testOperation))
                {
                    // ensure specified test is not already running, only one of any test can be running at a given time
                    if (!this.m_RunningTests.ContainsKey(test))
                    {
                        try
                        {
                            // add running test to collections of running and active tests to track
                            var testStatus = new TestStatus(test, userState);
                            // Both entries exist before Configure and Start, so a completion
                            // signalled during Start finds them; other threads wait on m_Lock.
                            this.m_RunningTests.Add(test, testStatus);
                            this.m_ActiveTests.Add(userState, testStatus);
                            PerfTuneLog.Trace("Configuring test {0} with identifier {1}", test.ToString(), userState);
                            testOperation.Configure(userState, runTime, config);
                            PerfTuneLog.Trace("Starting test {0} with identifier {1}", test.ToString(), userState);
                            testOperation.Start();
                            retVal = testStatus;
                        }
                        catch (Exception ex)
                        {
                            // Rollback frees both the TestID and the user state, so the same
                            // request can be retried. The cause is kept as InnerException.
                            this.m_RunningTests.Remove(test);
                            this.m_ActiveTests.Remove(userState);
                            PerfTuneLog.Trace("Error during test configuration or start. Exception as follows: {0}", ex.ToString());
                            throw new InvalidOperationException("Error during test configuration or start.", ex);
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("Test is already running.");
                    }
                }
                else
                {
                    throw new InvalidOperationException("Unrecognized TestID");
                }
            }
            // retVal is null only on paths that throw, so a successful return is never null.
            return retVal;
        }

        ITestStatus ITesting.GetTestStatus(string userState)
        {
            TestStatus retVal = null;

            lock (this.m_Lock)
            {
                // Finished tests still resolve here, and a null user state throws from the
                // dictionary lookup.
                if (!this.m_ActiveTests.TryGetValue(userState, out retVal))
                {
                    throw new ArgumentException("Provided user state does not correspond to an active test.", "userState");
                }
            }
            return retVal;
        }

        void ITesting.CancelAsync(string userState)
        {
            ITestOperation testOperation = null;
            TestStatus testStatus = null;

            lock (this.m_Lock)
            {
                if (this.m_ActiveTests.TryGetValue(userState, out testStatus))
                {
                    // checks that we get get the operation from the available tests
                    // for sanity checking
                    if (this.m_AvailableTests.TryGetValue(testStatus.Test, out testOperation))
                    {
                        // A finished test keeps its status entry, so cancelling it throws instead
                        // of quietly succeeding.
                        if (this.m_RunningTests.ContainsKey(testStatus.Test))
                        {
                            PerfTuneLog.Trace("Canceling test {0} with identifier {1}", testOperation.TestData.ID.ToString(), userState);

                            // This method does not remove the test; it leaves m_RunningTests only
                            // through SignalTestCompletion.
                            testOperation.Cancel();
                        }
                        else
                        {
                            throw new InvalidOperationException("Test is not running.");
                        }
                    }
                    else
                    {
                        PerfTuneLog.TraceError("A test was in the active test collection where the test identifier was no longer in the available test collection.");
                        throw new InvalidOperationException("Unrecognized test type identifier.");
                    }
                }
                else
                {
                    throw new InvalidOperationException("Unrecognized user-state identifier.");
                }
            }
        }
        #endregion
    }
}
