/*
 * Drives the server's testing service end to end. A nested Run class subscribes to the service's
 * progress and completion events, starts one test under a fresh user-state string, and records
 * only what arrives for that string. ProgramRuns and ProgramRunsNow look in /proc for the stress
 * program's command line, so each fact can check that the service really started or stopped the
 * expected executable with the expected arguments. The facts cover the listed tests, timed runs,
 * an untimed run ended by cancel, a failing program and refused identifiers. Each run sits in a
 * using block, so Dispose cancels anything still running and detaches its handlers from the shared
 * service.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Intel.PerfTune.RemotingBoundary2;
using Intel.Utilities;
using Xunit;

namespace PerfTune.Tests
{
    /// <summary>
    /// Stress tests through the server's testing service (TestManager, as the server registered it): each test
    /// runs its stress program found beside the service, reports progress, and ends with the program's result.
    /// </summary>
    [Collection("Server")]
    public class TestingTests
    {
        private readonly ITesting m_testing;

        public TestingTests(ServerFixture server)
        {
            // Resolved from IoC after the fixture has started the server, so this is the service
            // instance the server registered.
            m_testing = IoC.Resolve<ITesting>();
        }

        /// <summary>
        /// One run of a test: its progress reports and its completion, as the service's events deliver them.
        /// </summary>
        private sealed class Run : IDisposable
        {
            private readonly ITesting m_testing;
            /// <summary>
            /// Set once, by the completion handler for this run only; WaitForCompletion blocks on
            /// it.
            /// </summary>
            private readonly ManualResetEvent m_completed = new ManualResetEvent(false);

            /// <summary>
            /// Handlers are attached before TestAsync so that a progress or completion event raised
            /// right after the start is not missed. The fresh GUID keeps this run's events apart
            /// from other runs on the same service.
            /// </summary>
            public Run(ITesting testing, string test, TimeSpan? runTime)
            {
                m_testing = testing;
                UserState = Guid.NewGuid().ToString();
                Progress = new ConcurrentBag<double>();
                m_testing.TestProgressChanged += OnProgress;
                m_testing.TestCompleted += OnCompleted;
                Watch = Stopwatch.StartNew();
                // A null run time starts a test that runs until canceled, as the untimed fact
                // shows.
                Status = m_testing.TestAsync(new TestID(test), UserState, runTime, null);
            }

            public string UserState { get; private set; }

            public ITestStatus Status { get; private set; }

            public Stopwatch Watch { get; private set; }

            public ConcurrentBag<double> Progress { get; private set; }

            /// <summary>
            /// Keeps the default TestState until the completion event for this run arrives.
            /// </summary>
            public TestState Result { get; private set; }

            /// <summary>
            /// Returns false on timeout instead of throwing, so callers assert on the result or, as
            /// Dispose does, ignore it.
            /// </summary>
            public bool WaitForCompletion(int seconds)
            {
                return m_completed.WaitOne(TimeSpan.FromSeconds(seconds));
            }

            public void Dispose()
            {
                // A run still going after a failed assertion is canceled here, so its program does
                // not keep running into the next test.
                if (Status != null && Status.State == TestState.Running)
                {
                    m_testing.CancelAsync(UserState);
                    WaitForCompletion(10);
                }
                // Detaching matters because the service outlives this run; left attached, old
                // handlers would keep receiving every later run's events.
                m_testing.TestProgressChanged -= OnProgress;
                m_testing.TestCompleted -= OnCompleted;
            }

            private void OnProgress(object sender, TestProgressChangedEventArgs e)
            {
                if (e.UserState == UserState)
                {
                    // Events can arrive on the service's threads, which is why a concurrent bag
                    // collects them.
                    Progress.Add(e.ProgressPercentage);
                }
            }

            private void OnCompleted(object sender, TestCompletedEventArgs e)
            {
                if (e.UserState == UserState)
                {
                    // The watch is stopped and the result stored before Set, so the waiting test
                    // reads the final elapsed time and state.
                    Watch.Stop();
                    Result = e.State;
                    m_completed.Set();
                }
            }
        }

        /// <summary>
        /// Whether a program beside the service is running with the given arguments (its command line, from /proc);
        /// a program just started is given a moment to load.
        /// </summary>
        private static bool ProgramRuns(string program, string arguments)
        {
            // Up to 30 checks 100 ms apart, about three seconds in all.
            for (int tries = 0; tries < 30; tries++)
            {
                if (ProgramRunsNow(program, arguments))
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }

        private static bool ProgramRunsNow(string program, string arguments)
        {
            // Only the copy beside the test assembly counts, matched by its full path followed by
            // the arguments.
            string path = Path.Combine(Path.GetDirectoryName(typeof(TestingTests).Assembly.Location), program);
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                // Entries under /proc that are not processes, processes that exit mid-scan and
                // processes this user may not read all throw here, and they are skipped.
                try
                {
                    // cmdline separates arguments with NUL characters; turning them into spaces
                    // gives the form that is searched.
                    string commandLine = File.ReadAllText(Path.Combine(dir, "cmdline")).Replace('\0', ' ');
                    if (commandLine.Contains(path + " " + arguments))
                    {
                        return true;
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            return false;
        }

        [Fact]
        public void Tests_Lists_The_Processor_Memory_And_Graphics_Tests()
        {
            // Sorted before comparing, so the service's listing order does not matter.
            Assert.Equal(new[] { "CpuStressTest", "GraphicsStressTest", "MemoryStressTest" },
                         m_testing.Tests.Select(t => t.ID.ToString()).OrderBy(id => id));
        }

        /// <summary>
        /// Each row gives the test, its run time in seconds, and the program and arguments the
        /// service should launch; 4194304 is 4 MiB.
        /// </summary>
        [Theory]
        [InlineData("MemoryStressTest", 5, "PerfTuneStressTest.exe", "MEM 5 4194304")]
        [InlineData("GraphicsStressTest", 2, "GraphicsStressTest.exe", "time 2")]
        [InlineData("CpuStressTest", 2, "Linpack.exe", "2")]
        public void A_Test_Runs_Its_Program_For_Its_Time_Reporting_Progress_And_Its_Result(string test, int seconds, string program, string arguments)
        {
            using (var run = new Run(m_testing, test, TimeSpan.FromSeconds(seconds)))
            {
                // TestAsync returns with the run already Running and listed under its user state.
                Assert.Equal(TestState.Running, run.Status.State);
                Assert.Contains(run.UserState, m_testing.RunningTestInstances);
                Assert.True(ProgramRuns(program, arguments), program + " " + arguments + " runs");

                // Allows 30 seconds of slack over the run time.
                Assert.True(run.WaitForCompletion(seconds + 30), "the test completes");
                Assert.Equal(TestState.Success, run.Result);
                // The lower bound shows the test does not end before its time, with 0.1 s of
                // tolerance.
                Assert.InRange(run.Watch.Elapsed.TotalSeconds, seconds - 0.1, seconds + 30);
                Assert.NotEmpty(run.Progress);
                // Progress events stay between 1 and 99; only the final status reports 100.
                Assert.All(run.Progress, p => Assert.InRange(p, 1, 99));

                ITestStatus status = m_testing.GetTestStatus(run.UserState);
                Assert.Equal(TestState.Success, status.State);
                Assert.Equal(100, status.ProgressPercentage);
                Assert.DoesNotContain(run.UserState, m_testing.RunningTestInstances);
                // ProgramRunsNow checks once, without the retries ProgramRuns gives a program that
                // is still starting.
                Assert.False(ProgramRunsNow(program, arguments), "the program has ended");
            }
        }

        [Fact]
        public void A_Test_Without_A_Time_Runs_Until_Canceled_And_Only_Once_At_A_Time()
        {
            using (var run = new Run(m_testing, "GraphicsStressTest", null))
            {
                // An untimed run passes "infinite" to the graphics program and is still going
                // after two seconds.
                Assert.False(run.WaitForCompletion(2), "the test keeps running");
                Assert.True(ProgramRuns("GraphicsStressTest.exe", "infinite"), "the graphics program runs until stopped");
                // A second run of the same test is refused while one is running, even under
                // another user state.
                Assert.Throws<InvalidOperationException>(() => m_testing.TestAsync(new TestID("GraphicsStressTest"), null, null, null));

                m_testing.CancelAsync(run.UserState);
                Assert.True(run.WaitForCompletion(10), "a canceled test completes");
                // A canceled run ends Stopped, both in its completion event and in the service's
                // status.
                Assert.Equal(TestState.Stopped, run.Result);
                Assert.Equal(TestState.Stopped, m_testing.GetTestStatus(run.UserState).State);
                Assert.False(ProgramRunsNow("GraphicsStressTest.exe", "infinite"), "the graphics program is stopped");
            }
        }

        [Fact]
        public void A_Program_That_Fails_Ends_Its_Test_In_Error()
        {
            // some 95 years: the graphics program takes its time in whole seconds as an Int32 and rejects this one
            using (var run = new Run(m_testing, "GraphicsStressTest", TimeSpan.FromSeconds(3000000000)))
            {
                // The program ends on its own after rejecting its time, so completion arrives
                // without a cancel.
                Assert.True(run.WaitForCompletion(20), "the test completes when its program ends");
                Assert.Equal(TestState.Error, run.Result);
                Assert.Equal(TestState.Error, m_testing.GetTestStatus(run.UserState).State);

                // the run is over: it cannot be canceled, and its identifier stays taken
                Assert.Throws<InvalidOperationException>(() => m_testing.CancelAsync(run.UserState));
                // Reusing the user state of a finished run is refused with ArgumentException.
                Assert.Throws<ArgumentException>(() => m_testing.TestAsync(new TestID("GraphicsStressTest"), run.UserState, null, null));
            }
        }

        [Fact]
        public void Unknown_Tests_And_Runs_Are_Refused()
        {
            // An unknown test ID is refused at start. An unknown run gives ArgumentException for
            // its status but InvalidOperationException for cancel.
            Assert.Throws<InvalidOperationException>(() => m_testing.TestAsync(new TestID("DiskStressTest"), null, TimeSpan.FromSeconds(1), null));
            Assert.Throws<ArgumentException>(() => m_testing.GetTestStatus("no such run"));
            Assert.Throws<InvalidOperationException>(() => m_testing.CancelAsync("no such run"));
        }
    }
}
