namespace Intel.PerfTune.Testing
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Threading;
    using Intel.PerfTune.RemotingBoundary2;

    /// <summary>
    /// A test whose load is a stress program found beside the service.  The program runs for
    /// the time asked (until canceled when no time is given); while it runs, progress is
    /// reported once a second, and when it ends its exit code gives the result (0 = passed).
    /// A cancel, a thermal trip or a processor speed below the required minimum stops it early.
    /// </summary>
    internal abstract class ProgramTestOperation : ITestOperation
    {
        /// <summary>
        /// The folder the stress programs are found in: the service's own, where its library is.
        /// </summary>
        private static readonly string ProgramDirectory = Path.GetDirectoryName(typeof(ProgramTestOperation).Assembly.Location);

        /// <summary>
        /// The test parameter holding the lowest processor speed the test accepts.
        /// </summary>
        private static readonly ParamID MinimumSpeedParameter = new ParamID("MinimumProcessorSpeedRequired");

        private readonly ITestUpdate m_TestUpdate;
        private readonly ITest m_TestData;
        private readonly string m_ProgramName;
        /// <summary>
        /// Guards m_Process and m_StopState, which Stop changes from caller threads and Run changes
        /// from the monitor thread.
        /// </summary>
        private readonly object m_Lock = new object();

        private string m_UserState;
        private TimeSpan? m_RunTime;
        private decimal m_MinimumSpeed;
        private Process m_Process;
        private Thread m_Thread;
        private TestState m_StopState;
        /// <summary>
        /// Written by the monitor thread and read by callers, so both flags are volatile.
        /// </summary>
        private volatile bool m_TestCompleted;
        private volatile bool m_TestSuccess;

        /// <summary>
        /// Creates the test.
        /// </summary>
        /// <param name="testUpdate">
        /// Receives the progress and the completion of the test's runs.
        /// </param>
        /// <param name="testId">
        /// The identifier of the test.
        /// </param>
        /// <param name="programName">
        /// The file name of the stress program.
        /// </param>
        protected ProgramTestOperation(ITestUpdate testUpdate, string testId, string programName)
        {
            m_TestUpdate = testUpdate;
            m_TestData = new Test(new TestID(testId));
            m_ProgramName = programName;
        }

        /// <summary>
        /// Gets the command line of the stress program for a run of the given time (null: until canceled).
        /// </summary>
        protected abstract string GetArguments(TimeSpan? runTime);

        /// <summary>
        /// Gets the whole seconds of a run time; no run time gives the longest run the programs take.
        /// </summary>
        protected static string Seconds(TimeSpan? runTime)
        {
            // Partial seconds round up, so 2.5 s gives "3". No run time gives uint.MaxValue,
            // "4294967295".
            uint seconds = runTime.HasValue ? (uint)Math.Ceiling(runTime.Value.TotalSeconds) : uint.MaxValue;
            return seconds.ToString(CultureInfo.InvariantCulture);
        }

        #region ITestOperation Interface

        public ITest TestData
        {
            get { return m_TestData; }
        }

        public bool TestCompleted
        {
            get { return m_TestCompleted; }
        }

        public bool TestSuccess
        {
            get { return m_TestSuccess; }
        }

        public void Configure(string userState, TimeSpan? runTime, IDictionary<ParamID, ValueID> config)
        {
            ValueID minimumSpeed = null;
            if (config != null)
            {
                // TryGetValue leaves minimumSpeed null when the parameter is absent.
                config.TryGetValue(MinimumSpeedParameter, out minimumSpeed);
            }

            m_UserState = userState;
            m_RunTime = runTime;
            // A minimum of 0 turns off the speed check in UpdateTurboSpeed.
            m_MinimumSpeed = (minimumSpeed == null) ? 0 : minimumSpeed.Normalized;
        }

        public void Start()
        {
            var process = new Process();
            process.StartInfo.FileName = Path.Combine(ProgramDirectory, m_ProgramName);
            process.StartInfo.Arguments = GetArguments(m_RunTime);
            // Redirecting standard output requires UseShellExecute to be false.
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.OutputDataReceived += (sender, e) =>
            {
                // A null line marks the end of the output stream.
                if (e.Data != null)
                {
                    PerfTuneLog.Trace("{0}: {1}", m_ProgramName, e.Data);
                }
            };

            PerfTuneLog.Trace("Starting {0} {1}", process.StartInfo.FileName, process.StartInfo.Arguments);
            process.Start();
            // Asynchronous reading can only begin after the process has started.
            process.BeginOutputReadLine();

            // The run state is reset before the thread starts, so a Stop from now on kills this
            // process. userState and runTime are captured here, so a later Configure does not
            // change this run.
            lock (m_Lock)
            {
                string userState = m_UserState;
                TimeSpan? runTime = m_RunTime;

                m_Process = process;
                m_StopState = TestState.Running;
                m_TestCompleted = false;
                m_TestSuccess = false;
                m_Thread = new Thread(() => Run(process, userState, runTime));
                // A background thread does not keep the service process alive.
                m_Thread.IsBackground = true;
                m_Thread.Start();
            }
        }

        public void Cancel()
        {
            Stop(TestState.Stopped);
        }

        public void ThermalTriggerCancel()
        {
            Stop(TestState.ThermalTripFailure);
        }

        public void Join()
        {
            // A local copy, because Start may replace m_Thread. Before the first Start there is no
            // thread, and Join returns at once.
            Thread thread = m_Thread;
            if (thread != null)
            {
                thread.Join();
            }
        }

        public void UpdateTurboSpeed(decimal speed)
        {
            if (m_MinimumSpeed > 0 && speed < m_MinimumSpeed)
            {
                PerfTuneLog.TraceWarn("Processor speed {0} is below the {1} test {2} requires.", speed, m_MinimumSpeed, m_TestData.ID.ToString());
                Stop(TestState.MinSpeedFailure);
            }
        }

        #endregion

        /// <summary>
        /// Ends the running program early; the run ends in the given state.
        /// </summary>
        private void Stop(TestState reason)
        {
            lock (m_Lock)
            {
                // Only the first stop reason counts. Later calls find m_StopState no longer
                // Running, or m_Process already cleared by Run.
                if (m_Process != null && m_StopState == TestState.Running)
                {
                    PerfTuneLog.Trace("Stopping test {0}: {1}", m_TestData.ID.ToString(), reason);
                    m_StopState = reason;
                    try
                    {
                        // If Kill fails, the failure is logged and the stop reason is still kept
                        // as the result.
                        m_Process.Kill();
                    }
                    catch (Exception ex)
                    {
                        PerfTuneLog.TraceWarn("Could not stop {0}: {1}", m_ProgramName, ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Follows a run of the program: reports its progress until it ends, then its result.
        /// </summary>
        private void Run(Process process, string userState, TimeSpan? runTime)
        {
            // Stays Error if following the run throws.
            TestState result = TestState.Error;
            try
            {
                DateTime started = DateTime.Now;
                // Waits one second at a time, so progress is reported about once a second.
                while (!process.WaitForExit(1000))
                {
                    if (runTime.HasValue && runTime.Value > TimeSpan.Zero)
                    {
                        // Capped at 99 so that only completion reports 100. For example, 30 s into
                        // a 60 s run gives 50. Nothing is reported without a positive run time.
                        double percentage = Math.Min(99, (DateTime.Now - started).TotalMilliseconds * 100 / runTime.Value.TotalMilliseconds);
                        m_TestUpdate.SignalTestProgressChanged(new TestProgressChangedEventArgs(m_TestData.ID, userState, percentage));
                    }
                }

                lock (m_Lock)
                {
                    // A stop reason overrides the exit code of the killed program.
                    if (m_StopState != TestState.Running)
                    {
                        result = m_StopState;
                    }
                    else if (process.ExitCode == 0)
                    {
                        result = TestState.Success;
                    }
                    // Cleared so that a later Stop does nothing.
                    m_Process = null;
                }

                PerfTuneLog.Trace("Test {0} {1}: {2} ended with exit code {3}; result {4}", m_TestData.ID.ToString(), userState, m_ProgramName, process.ExitCode, result);
                process.Dispose();
            }
            catch (Exception ex)
            {
                PerfTuneLog.TraceError("An exception occurred running test {0}: {1}", m_TestData.ID.ToString(), ex.ToString());
            }

            // TestSuccess is written before the volatile TestCompleted, so a caller that sees
            // completion also sees the final result.
            m_TestSuccess = result == TestState.Success;
            m_TestCompleted = true;
            // Completion is signaled even after an exception, with the result Error.
            m_TestUpdate.SignalTestCompletion(new TestCompletedEventArgs(m_TestData.ID, userState, result));
        }
    }
}
