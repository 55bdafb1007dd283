using System;
using System.Collections.Generic;
using System.Threading;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.Watchdog;
using Intel.Utilities;
using Xunit;
using WatchdogTimer = Intel.XTU.Common.Watchdog.IWatchdog;

namespace PerfTune.Tests
{
    /// <summary>
    /// The server's watchdog, over the chipset watchdog timer the server detected: initialized at start,
    /// running and pinged while an object registered for its coverage is stable, stopped when forced.
    /// The server's transaction manager keeps its coverage once it applied a live change: a test that stops the
    /// watchdog gives that coverage back as it was.
    /// </summary>
    [Collection("Server")]
    public class WatchdogTests
    {
        // the timer's timeout: the watchdog's 10 s rounded down to the timer's 0.6 s steps
        private static readonly TimeSpan LongerThanTimeout = TimeSpan.FromSeconds(10.5);

        private readonly ServerFixture m_server;
        private readonly IWatchdog m_watchdog;
        private readonly WatchdogTimer m_timer;

        public WatchdogTests(ServerFixture server)
        {
            m_server = server;
            m_watchdog = IoC.Resolve<IWatchdog>();
            m_timer = IoC.Resolve<WatchdogTimer>();
        }

        private bool TimerRuns()
        {
            // Refresh is called first so State reflects the timer now.
            m_timer.Refresh();
            return m_timer.State == Intel.XTU.Common.Watchdog.StateEnum.Running;
        }

        private bool Runs()
        {
            // Status is a set of flags, and Running may be combined with others.
            return (m_watchdog.Status & WatchdogStatus.Running) == WatchdogStatus.Running;
        }

        /// <summary>
        /// Ends this test's coverage; when the watchdog ran before the test, for the transaction manager, that
        /// coverage is registered anew, which restarts the watchdog as it was.
        /// </summary>
        private void EndCoverage(bool ranBefore)
        {
            m_watchdog.UnregisterWatchdogTimerObject(this);
            if (ranBefore)
            {
                object tuning = IoC.Resolve<ITuning>();
                // Re-registering the transaction manager's coverage is what starts the watchdog
                // again.
                m_watchdog.UnregisterWatchdogTimerObject(tuning);
                m_watchdog.RegisterWatchdogTimerObject(tuning);
                Assert.True(Runs() && TimerRuns(), "the watchdog runs again");
            }
        }

        [Fact]
        public void The_Chipset_Watchdog_Is_Detected_And_Initialized_At_Start()
        {
            Assert.Equal("Chipset", m_timer.WatchdogType);
            Assert.Equal(WatchdogStatus.Initialized,
                         m_watchdog.Status & (WatchdogStatus.Initialized | WatchdogStatus.TimeoutOccurred | WatchdogStatus.NotSupported));
            Assert.True(m_watchdog.BootSupport, "the BIOS can start the timer at boot");
            Assert.DoesNotContain(m_server.Service.InitializationErrors, e => e.StartsWith("Watchdog", StringComparison.Ordinal));
        }

        [Fact]
        public void A_Live_Change_Arms_The_Watchdog()
        {
            ITuning tuning = IoC.Resolve<ITuning>();
            // the coverage an earlier live change left ends, so the watchdog is stopped
            m_watchdog.UnregisterWatchdogTimerObject(tuning);
            Assert.False(Runs() || TimerRuns(), "the watchdog is stopped");

            var id = new KnobID("MaxTurboRatio1Core");
            ValueID original = tuning.CurrentState.Knobs[id].Values.Active.ID;
            IState state;
            try
            {
                // The ratio is lowered, which stays valid while the active ratio is above the
                // lowest supported one.
                Assert.True(tuning.Propose(new Dictionary<KnobID, ValueID> { { id, new ValueID(original.Normalized - 1) } }, out state));
                Assert.False(state.RebootRequired, "the turbo ratio changes live");
                tuning.Activate();
                Assert.True(Runs() && TimerRuns(), "the watchdog runs");
            }
            finally
            {
                // This restore is itself a live change, so the transaction manager keeps its
                // coverage afterwards.
                tuning.Propose(new Dictionary<KnobID, ValueID> { { id, original } }, out state);
                tuning.Activate();
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void The_Watchdog_Is_Pinged_While_Its_Covered_Objects_Are_Stable(bool stable)
        {
            bool ranBefore = Runs();
            int pings = 0;
            // The callback's return value decides whether the timer is pinged. Interlocked is used
            // because the callback may run off the test thread.
            m_watchdog.RegisterWatchdogTimerObject(this, (sender, obj) => { Interlocked.Increment(ref pings); return stable; });
            try
            {
                Assert.True(Runs() && TimerRuns(), "the watchdog runs while an object is covered");

                // The sleep outlasts the timer's timeout, so an unpinged timer has run out.
                Thread.Sleep(LongerThanTimeout);

                Assert.True(pings >= 2, "the covered object is asked at each ping");
                if (stable)
                {
                    Assert.True(TimerRuns(), "the pinged timer keeps running");
                }
                else
                {
                    // unpinged, the timer ran out: the machine would be reset
                    Assert.False(TimerRuns(), "the timer ran out");
                    Assert.Equal(Intel.XTU.Common.Watchdog.StatusEnum.TimeoutOccurred, m_timer.Status);
                    // Cleared so the timeout status does not carry into later tests.
                    m_timer.ClearStatus();
                }
            }
            finally
            {
                // Runs whether or not the assertions failed, so the watchdog is left as it was
                // found.
                EndCoverage(ranBefore);
            }
        }

        [Fact]
        public void ForceWatchdogTimerStop_Stops_A_Running_Watchdog()
        {
            bool ranBefore = Runs();
            m_watchdog.RegisterWatchdogTimerObject(this);
            try
            {
                Assert.True(Runs() && TimerRuns(), "the watchdog runs while an object is covered");

                m_watchdog.ForceWatchdogTimerStop();

                Assert.False(Runs(), "the watchdog is stopped");
                Assert.False(TimerRuns(), "the timer is stopped");
            }
            finally
            {
                EndCoverage(ranBefore);
            }
        }
    }
}
