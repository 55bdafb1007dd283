/*
 * Runs an external graphics stress executable for a chosen time and reports its progress through a
 * GraphicsStressStatus. Start records the start time and duration, then launches the process with
 * an open-ended argument. The caller must then poll UpdateStatus, which works out progress from
 * the clock. Once the duration has passed it marks the run complete and kills the process, and it
 * marks an error if the process is missing or has exited. Stop kills the process at any point.
 * Start and the process teardown take a lock on the instance, but UpdateStatus reads the fields
 * without it.
 */
namespace PerfTuneServiceLayer {

using Intel.PerfTune.RemotingBoundary2;

#region Using Directives

using PT = PerfTuneCommon;
using PTLOG = PerfTuneCommon.Logging;

#endregion

    public class GraphicsStressTest {
        /// <summary>
        /// Replaced by a new object on every Start, so a reference taken before Start stops
        /// receiving updates.
        /// </summary>
        GraphicsStressStatus graphicsStatus;
        /// <summary>
        /// Null when no process is running or after DestroyGraphicsProcess; UpdateStatus treats
        /// null as an error.
        /// </summary>
        System.Diagnostics.Process graphicsStressProcess;
        /// <summary>
        /// Set by Start together with graphicsTestDuration; UpdateStatus derives both the end time
        /// and the progress from this pair.
        /// </summary>
        System.DateTime graphicsTestStart;
        System.TimeSpan graphicsTestDuration;

        public GraphicsStressTest() {
            graphicsStatus = new GraphicsStressStatus() {
                State = TestState.Stopped
            };
        }

        /// <summary>
        /// Builds a new TestID on each call; Start also stamps it onto the status.
        /// </summary>
        public static TestID Id {
            get {
                return new TestID("GraphicsStressTest");
            }
        }
        /// <summary>
        /// Gets the most recent test status.
        /// </summary>
        public GraphicsStressStatus Status {
            get {
                return graphicsStatus;
            }
        }

        /// <summary>
        /// Updates the status of the test.  Should be called frequently while the test is running.
        /// </summary>
        public void UpdateStatus() {
            try {
                // Completion is checked first. With a zero duration the end equals the start, so
                // this branch fires on the first call and the division below never sees a zero
                // divisor.
                System.DateTime testEnd = graphicsTestStart + graphicsTestDuration;
                if (System.DateTime.Now >= testEnd) {
                    graphicsStatus.State = TestState.Completed;
                    graphicsStatus.ProgressPercentage = 100;
                    DestroyGraphicsProcess();
                    return;
                }

                System.TimeSpan elapsed = System.DateTime.Now - graphicsTestStart;
                if (elapsed.TotalSeconds > 0) {
                    // Example: a duration of 120 s and 30 s elapsed gives 30*100/120 = 25 percent.
                    var percentage = elapsed.TotalSeconds*100/graphicsTestDuration.TotalSeconds;
                    graphicsStatus.ProgressPercentage = percentage;
                }

                var process = graphicsStressProcess;
                // Null after a Start that did not find the executable, because the earlier process
                // was destroyed and no new one was created.
                if (process == null) {
                    graphicsStatus.State = TestState.Error;
                    return;
                }

                var status = graphicsStatus;
                if (status != null) {
                    // Refresh discards cached process information before HasExited is read; an
                    // exit before the duration ends counts as an error.
                    process.Refresh();
                    if (process.HasExited) {
                        graphicsStatus.State = TestState.Error;
                    }
                }
            }
            catch (System.Exception ex) {
                // Any exception is logged and swallowed, leaving the status as it was.
                PTLOG.LogException(ex);
            }
        }

        /// <summary>
        /// Starts the test for the specific duration.
        /// </summary>
        /// <param name="duration"></param>
        public void Start(System.TimeSpan duration) {
            // The previous run's process is killed before the new one is set up.
            DestroyGraphicsProcess();
            lock (this) {
                graphicsTestDuration = duration;
                graphicsTestStart = System.DateTime.Now;
                graphicsStatus = new GraphicsStressStatus();
                // Starts in Error so that every early return below leaves the status reporting
                // failure; Running is set only after the process has been started.
                graphicsStatus.State = TestState.Error;
                graphicsStatus.ProgressPercentage = 0;
                graphicsStatus.Test = Id;

                // The executable is looked for first under the common files folder of the 32-bit
                // program files directory, then beside this assembly.
                string exePath = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                               "{0}\\Common Files\\Intel\\Intel Extreme Tuning Utility\\GraphicsStressTest.exe",
                                               ProgramFilesx86());
                if (!System.IO.File.Exists(exePath)) {
                    exePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(GraphicsStressTest).Assembly.Location), "GraphicsStressTest.exe");
                }
                if (!System.IO.File.Exists(exePath)) {
                    PTLOG.LogError("Path to graphics stress test not found at: " + exePath);
                    return;
                }

                graphicsStressProcess = new System.Diagnostics.Process();
                graphicsStressProcess.StartInfo.FileName = exePath;
                // The process is told to run without limit; UpdateStatus enforces the requested
                // duration by killing it.
                graphicsStressProcess.StartInfo.Arguments = "infinite";
                graphicsStressProcess.StartInfo.CreateNoWindow = true;
                graphicsStressProcess.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                graphicsStressProcess.Start();

                graphicsStatus.State = TestState.Running;
            }
        }

        /// <summary>
        /// Stops the test if it is currently in progress.
        /// </summary>
        public void Stop() {
            // The state becomes Stopped even when no process was running.
            DestroyGraphicsProcess();
            graphicsStatus.State = TestState.Stopped;
        }

        /// <summary>
        /// Picks the 32-bit program files folder. A 64-bit process (pointer size 8), or a 32-bit
        /// process under WOW64, which sets PROCESSOR_ARCHITEW6432, reads ProgramFiles(x86). A
        /// 32-bit process on a 32-bit system reads ProgramFiles.
        /// </summary>
        static string ProgramFilesx86() {
            if (8 == System.IntPtr.Size || !string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))) {
                return System.Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }

            return System.Environment.GetEnvironmentVariable("ProgramFiles");
        }

        /// <summary>
        /// Kills the process and forgets it, under the instance lock. Failures are logged rather
        /// than thrown, so Start and Stop carry on after a failed kill.
        /// </summary>
        void DestroyGraphicsProcess() {
            lock (this) {
                try {
                    if (graphicsStressProcess != null) {
                        graphicsStressProcess.Kill();
                        graphicsStressProcess = null;
                    }
                }
                catch (System.Exception ex) {
                    PTLOG.LogException(ex, "Exception cleaning up graphics stress test process");
                }
            }
        }

    }
}
