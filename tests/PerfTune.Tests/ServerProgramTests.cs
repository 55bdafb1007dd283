/*
 * Starts PerfTuneServerConsole.exe as a separate Mono process through ServerProgram, waits for its
 * start line on standard output, and talks to it over a client IPC channel that the constructor
 * registers and Dispose unregisters. Checks read the part of XTU-Core.log written during a start
 * and compare its progress lines with InitSteps. Each program is stopped by writing a line to its
 * input, which must give exit code 0. The tests cover restarting, a second program meeting a held
 * channel, a held application mutex, and committed knob values across stops and a simulated
 * reboot. WithoutCommittedValues saves and restores the profile files and the board's settings
 * file around the last two tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.ServerUtilities;
using Intel.Utilities;
using Xunit;

namespace PerfTune.Tests
{
    /// <summary>
    /// The server program as its user runs it (PerfTuneServerConsole.exe under Mono, stopped by Enter), with this test
    /// process as its remoting client over the IPC channel.
    /// </summary>
    [Collection("Alone")]
    public class ServerProgramTests : IDisposable
    {
        /// <summary>
        /// Activator.GetObject only builds a remoting proxy from this URL, so a missing server
        /// shows up on the first call, which the check after Stop relies on.
        /// </summary>
        private const string Url = "ipc://PerfTuneServicePort:0/Intel.PerfTune.RemotingBoundary2.IService";

        /// <summary>
        /// The test assembly's folder, where the server executable, its log and the simulated
        /// board's files are expected.
        /// </summary>
        private static readonly string Folder = Path.GetDirectoryName(typeof(ServerProgramTests).Assembly.Location);

        private static readonly string LogFile = Path.Combine(Folder, "XTU-Core.log");

        /// <summary>The initialization progress _Init reports, in its order.</summary>
        private static readonly string[] InitSteps =
        {
            "Platform Support Verified", "Watchdog Initialized", "Metadata Manager Initialized",
            "Platform Information Initialized", "Platform Details Initialized", "Power Manager Initialized",
            "XMP Support Initialized", "Virtual Device Command Processor Initialized", "Plug-in Manager Initialized",
            "Profile Store Initialized", "Transaction Manager Initialized", "Profile Manager Initialized",
            "Hardware Monitoring Initialized", "Test Manager Initialized", "Auto-Tune Initialized",
        };

        private readonly IpcClientChannel m_channel = new IpcClientChannel();

        public ServerProgramTests()
        {
            // xUnit creates and disposes one instance per test, so each test registers and then
            // unregisters its own client channel.
            ChannelServices.RegisterChannel(m_channel, false);
        }

        public void Dispose()
        {
            ChannelServices.UnregisterChannel(m_channel);
        }

        private static IService Connect()
        {
            return (IService)Activator.GetObject(typeof(IService), Url);
        }

        [Fact]
        public void Server_Program_Initializes_Serves_A_Client_Stops_On_Enter_And_Starts_Again()
        {
            // The program is started twice in turn; lastInstance begins as null, so the first
            // start must report a non-null Instance and the second one a different Instance.
            string lastInstance = null;
            for (int start = 0; start < 2; start++)
            {
                using (var server = new ServerProgram())
                {
                    server.WaitUntilStarted();
                    string log = server.LogSinceStart();
                    // Progress yields the steps in log order, so both the order and the count must
                    // match InitSteps.
                    Assert.Equal(InitSteps, Progress(log));
                    Assert.Contains("CompleteInitialization", log);
                    Assert.DoesNotContain("UpdateError", log);

                    IService service = Connect();
                    Assert.True(service.Initialized);
                    Assert.Empty(service.InitializationErrors);
                    Assert.False(string.IsNullOrEmpty(service.Metadata["Version"]));
                    Assert.NotEqual(lastInstance, service.Metadata["Instance"]);
                    lastInstance = service.Metadata["Instance"];

                    Assert.Equal(0, server.Stop());
                    Assert.Contains("XTU Server stopped.", server.Output);
                    // After a clean stop nothing serves the channel, so a new proxy's first call
                    // throws.
                    Assert.ThrowsAny<Exception>(() => Connect().Initialized);
                }
            }
        }

        [Fact]
        public void A_Second_Server_Does_Not_Initialize_While_The_First_Holds_The_Channel()
        {
            using (var first = new ServerProgram())
            {
                first.WaitUntilStarted();
                Connect().RegisterProcess(Process.GetCurrentProcess().Id);

                using (var second = new ServerProgram())
                {
                    // The second program still prints its start line although channel registration
                    // failed, so WaitUntilStarted succeeds and its log must then show no progress
                    // steps.
                    second.WaitUntilStarted();
                    string log = second.LogSinceStart();
                    Assert.Contains("Remoting Server failed to create/register remoting channels", log);
                    Assert.Empty(Progress(log));
                    Assert.DoesNotContain("CompleteInitialization", log);
                    Assert.Equal(0, second.Stop());
                }

                // The first server keeps serving after the second one has stopped.
                Assert.True(Connect().Initialized);
                Assert.Equal(0, first.Stop());
            }
            // Taking the mutex here shows that no server process still holds it; it is released at
            // once for the tests that follow.
            Assert.True(PerfTuneAppMutex.AcquireLock(), "the stopped server released the application mutex");
            PerfTuneAppMutex.ReleaseLock();
        }

        [Fact]
        public void A_Server_Without_The_Mutex_Refuses_Its_Client_And_Ends()
        {
            // This test process takes the application mutex first, so the program it starts cannot
            // take it.
            Assert.True(PerfTuneAppMutex.AcquireLock(), "this process holds the application mutex");
            try
            {
                using (var server = new ServerProgram())
                {
                    server.WaitUntilStarted();
                    IService service = Connect();
                    // The refusing server still answers over the channel: it reports not
                    // initialized with the single AppMutexNotAcquired error, and RegisterProcess
                    // throws that exception across remoting.
                    Assert.False(service.Initialized);
                    Assert.Equal(new[] { "AppMutexNotAcquired" }, service.InitializationErrors);
                    Assert.Throws<PerfTuneAppMutexNotAcquiredException>(() => service.RegisterProcess(Process.GetCurrentProcess().Id));
                    // It then ends by itself with exit code 1, so WaitForExit is used instead of
                    // Stop.
                    Assert.Equal(1, server.WaitForExit());
                }
            }
            finally
            {
                PerfTuneAppMutex.ReleaseLock();
            }
        }

        [Fact]
        public void Live_Changes_Are_Committed_At_Stop_And_Checked_Against_The_Boot_Values_After_A_Reboot()
        {
            var knob = new KnobID("MaxTurboRatio1Core");
            WithoutCommittedValues(() =>
            {
                using (var server = new ServerProgram())
                {
                    server.WaitUntilStarted();
                    ITuning tuning = Connect().Tuning;
                    IState result;
                    // The one-core turbo ratio is applied live, so after Activate the active value
                    // is already 39.
                    Assert.True(tuning.Propose(new Dictionary<KnobID, ValueID> { { knob, new ValueID(39m) } }, out result));
                    tuning.Activate();
                    Assert.Equal(39m, tuning.CurrentState.Knobs[knob].Values.Active.ID.Normalized);
                    // Stopping commits the live values, and the next start reads them as this
                    // boot's values and as both saved profiles.
                    Assert.Equal(0, server.Stop());
                }

                // the same boot of the operating system: the committed values stand; the board booted with them
                using (var server = new ServerProgram())
                {
                    server.WaitUntilStarted();
                    IService service = Connect();
                    Assert.Equal(39m, service.Tuning.CurrentState.Knobs[knob].Values.Boot.ID.Normalized);
                    Assert.Empty(service.Tuning.BootErrors);
                    Assert.Equal(39m, service.ProfileStore.Profiles[new ProfileID("CommittedState")].Values[knob].Normalized);
                    Assert.Equal(39m, service.ProfileStore.Profiles[new ProfileID("LastKnownGoodProfile")].Values[knob].Normalized);
                    Assert.Equal(0, server.Stop());
                }

                // a reboot since the commit, after which the simulated machine came up with its own value (its BIOS
                // settings cleared)
                File.Delete(NvramFile);
                // The committed profile file is a BinaryFormatter serialization of an IProfile; it
                // is read, changed and written back in place.
                var formatter = new BinaryFormatter();
                IProfile committed;
                using (var stream = File.OpenRead(CommittedFile))
                {
                    committed = (IProfile)formatter.Deserialize(stream);
                }
                // The commit time becomes one minute before the last system start: DateTime.Now
                // minus the uptime from Environment.TickCount, masked with int.MaxValue because
                // the tick count turns negative after about 24.9 days. A commit older than the
                // boot, with the board's settings file deleted above, leads to the
                // CommittedValueMismatch checked below.
                committed.Modified = DateTime.Now - TimeSpan.FromMilliseconds(Environment.TickCount & int.MaxValue) - TimeSpan.FromMinutes(1);
                using (var stream = File.Create(CommittedFile))
                {
                    formatter.Serialize(stream, committed);
                }

                using (var server = new ServerProgram())
                {
                    server.WaitUntilStarted();
                    IService service = Connect();
                    Assert.Equal("CommittedValueMismatch", service.Tuning.BootErrors[knob]);
                    // After the mismatch, the CommittedState profile is emptied.
                    Assert.Empty(service.ProfileStore.Profiles[new ProfileID("CommittedState")].Values);
                    Assert.Equal(0, server.Stop());
                }
            });
        }

        [Fact]
        public void A_Reboot_Ends_The_Server_And_Its_Next_Start_Boots_With_The_Bios_Value_Applied_Before()
        {
            // The knob named tCL needs a reboot (RebootRequired below), while the two knobs in
            // live are applied at once.
            var knob = new KnobID("tCL");
            var live = new Dictionary<KnobID, ValueID> { { new KnobID("MaxTurboRatio1Core"), new ValueID(39m) }, { new KnobID("HostClockFrequency"), new ValueID(102.5m) } };
            WithoutCommittedValues(() =>
            {
                using (var server = new ServerProgram())
                {
                    server.WaitUntilStarted();
                    ITuning tuning = Connect().Tuning;
                    IState result;
                    // A new dictionary is built from live with the tCL value added, so live itself
                    // stays unchanged for the comparison after the reboot.
                    Assert.True(tuning.Propose(new Dictionary<KnobID, ValueID>(live) { { knob, new ValueID(10m) } }, out result));
                    Assert.True(result.RebootRequired);
                    tuning.Activate();
                    // Activate applies the live knobs but not the reboot knob, whose active value
                    // is not yet 10.
                    Assert.NotEqual(10m, tuning.CurrentState.Knobs[knob].Values.Active.ID.Normalized);
                    // Reboot ends the server process by itself, so WaitForExit is used and exit
                    // code 0 is expected.
                    tuning.Reboot();
                    Assert.Equal(0, server.WaitForExit());
                    Assert.Contains("The simulated machine restarts: the server process ends.", server.Output);
                }

                // the BIOS applied what was committed for this boot, to its settings and to the processor and clock
                using (var server = new ServerProgram())
                {
                    server.WaitUntilStarted();
                    var knobs = Connect().Tuning.CurrentState.Knobs;
                    Assert.Equal(10m, knobs[knob].Values.Active.ID.Normalized);
                    // After the simulated reboot, every knob of the proposal is active, the live
                    // ones as well as tCL.
                    Assert.All(live, v => Assert.Equal(v.Value.Normalized, knobs[v.Key].Values.Active.ID.Normalized));
                    Assert.Equal(0, server.Stop());
                }
            });
        }

        /// <summary>
        /// The service's profile folder lies under the application directory, not the test folder.
        /// </summary>
        private static readonly string Profiles = Path.Combine(DirectoryLookup.ApplicationDirectory(), "Profiles");

        private static readonly string CommittedFile = Path.Combine(Profiles, "CommittedState.profile");

        /// <summary>The simulated board's non-volatile store of BIOS settings, beside platform.xml.</summary>
        private static readonly string NvramFile = Path.Combine(Folder, "platform.nvram.xml");

        /// <summary>
        /// Runs a test from no committed values and no last-known-good profile; then puts the service's profiles and
        /// the simulated board's BIOS settings back as they were.
        /// </summary>
        private static void WithoutCommittedValues(Action test)
        {
            string lastKnownGoodFile = Path.Combine(Profiles, "LastKnownGoodProfile.profile");
            // Snapshots every file of the profile folder, plus the settings file when it exists,
            // as path to bytes; the File.Exists method group filters the one-element array.
            var saved = Directory.GetFiles(Profiles).Concat(new[] { NvramFile }.Where(File.Exists)).ToDictionary(f => f, File.ReadAllBytes);
            File.Delete(CommittedFile);
            File.Delete(lastKnownGoodFile);
            try
            {
                test();
            }
            finally
            {
                // Files the test may have created are deleted first, then the snapshot rewrites
                // every saved file; a file that did not exist at the start, such as an absent
                // settings file, stays deleted.
                File.Delete(CommittedFile);
                File.Delete(lastKnownGoodFile);
                File.Delete(NvramFile);
                foreach (var file in saved)
                {
                    File.WriteAllBytes(file.Key, file.Value);
                }
            }
        }

        private static IEnumerable<string> Progress(string log)
        {
            // Keeps the text after the marker on each log line and drops a carriage return left by
            // CRLF line ends; "x ->UpdateProgress: Watchdog Initialized\r" gives "Watchdog
            // Initialized".
            const string marker = "->UpdateProgress: ";
            return log.Split('\n').Where(l => l.Contains(marker))
                .Select(l => l.Substring(l.IndexOf(marker, StringComparison.Ordinal) + marker.Length).TrimEnd('\r'));
        }

        /// <summary>PerfTuneServerConsole.exe under Mono, its output collected; killed if still running at the end.</summary>
        private sealed class ServerProgram : IDisposable
        {
            private readonly Process m_process;
            private readonly List<string> m_output = new List<string>();
            private readonly long m_logStart;
            private long m_logStarted;

            public ServerProgram()
            {
                // The log's length before the start marks where this program's lines begin; it is
                // 0 when there is no log yet.
                m_logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
                // The executable path is quoted so that a folder with spaces stays one argument to
                // mono.
                var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, "PerfTuneServerConsole.exe") + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                };
                m_process = Process.Start(start);
                // Runs on the reader thread: each line is added under the lock and a pulse wakes
                // WaitUntilStarted, also for the null Data that ends the output.
                m_process.OutputDataReceived += (sender, e) =>
                {
                    lock (m_output)
                    {
                        if (e.Data != null)
                        {
                            m_output.Add(e.Data);
                        }
                        Monitor.PulseAll(m_output);
                    }
                };
                m_process.BeginOutputReadLine();
            }

            public string Output
            {
                get { lock (m_output) { return string.Join("\n", m_output); } }
            }

            public void WaitUntilStarted()
            {
                lock (m_output)
                {
                    // Waits at most 60 seconds in 200 ms waits, each ended early by a new line,
                    // and fails at once if the process exits before printing the exact start line.
                    DateTime deadline = DateTime.Now.AddSeconds(60);
                    while (!m_output.Contains("XTU Server started."))
                    {
                        Assert.False(m_process.HasExited, "the server ended: " + string.Join("\n", m_output));
                        Assert.True(DateTime.Now < deadline, "the server did not start: " + string.Join("\n", m_output));
                        Monitor.Wait(m_output, 200);
                    }
                }
                // The log's length when the start line appears closes the range LogSinceStart
                // reads.
                m_logStarted = new FileInfo(LogFile).Length;
            }

            /// <summary>What the log gained from the program's start until it said it started.</summary>
            public string LogSinceStart()
            {
                // FileShare.ReadWrite lets the log be opened while the server still has it open
                // for writing.
                using (var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    stream.Position = m_logStart;
                    // The buffer covers only the bytes written between the two recorded lengths,
                    // and they are decoded as UTF-8.
                    var bytes = new byte[m_logStarted - m_logStart];
                    stream.Read(bytes, 0, bytes.Length);
                    return System.Text.Encoding.UTF8.GetString(bytes);
                }
            }

            /// <summary>Presses Enter; returns the exit code.</summary>
            public int Stop()
            {
                // An empty line on standard input is what the console waits for before stopping.
                m_process.StandardInput.WriteLine();
                return WaitForExit();
            }

            public int WaitForExit()
            {
                // The timed wait limits a hung server to 30 seconds; the untimed call that follows
                // also waits for the redirected output to be read to its end, so Output is
                // complete.
                Assert.True(m_process.WaitForExit(30000), "the server ends");
                m_process.WaitForExit();
                return m_process.ExitCode;
            }

            public void Dispose()
            {
                // Kills the program only if a test failed before stopping it, so a leftover server
                // does not hold the channel or the mutex for the next test.
                if (!m_process.HasExited)
                {
                    m_process.Kill();
                }
                m_process.Dispose();
            }
        }
    }
}
