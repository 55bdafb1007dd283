using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Intel.PerfTune.Monitoring;
using Intel.PerfTune.RemotingBoundary2;
using Intel.Utilities;
using Xunit;

namespace PerfTune.Tests
{
    /// <summary>
    /// Monitoring as the server joins it: the plug-ins' hardware monitors (read through the virtual devices from the
    /// stand-in hardware) and the performance counters, listed, read once and read periodically.
    /// </summary>
    [Collection("Server")]
    public class MonitoringTests
    {
        private static readonly MonitorID CoreTemperature = new MonitorID("CPU_CORE_TEMPERATURE_MONITOR");
        private static readonly MonitorID CpuUtilization = new MonitorID("CpuUtilizationMonitor");
        private static readonly MonitorID SystemBusSpeed = new MonitorID("SYSTEM_BUS_SPEED_MONITOR");
        private static readonly MonitorID NonTurboSpeed = new MonitorID("NON_TURBO_SPEED_MONITOR");
        private static readonly KnobID HostClock = new KnobID("HostClockFrequency");
        private static readonly KnobID NonTurboRatio = new KnobID("MaxNonTurboRatio");

        private readonly IMonitoring m_monitoring;

        public MonitoringTests(ServerFixture server)
        {
            m_monitoring = IoC.Resolve<IMonitoring>();
        }

        [Fact]
        public void Monitors_List_Hardware_And_Utilization_Monitors_With_Their_Metadata()
        {
            IList<IMonitor> monitors = m_monitoring.Monitors;

            // Monitor IDs are unique across the hardware monitors and the performance counters.
            Assert.Equal(monitors.Count, monitors.Select(m => m.ID).Distinct().Count());
            IMonitor temperature = monitors.Single(m => m.ID.Equals(CoreTemperature));
            Assert.Equal("Processor Temperature", temperature.Metadata["Name"]);
            Assert.Equal("°C", temperature.Metadata["Units"]);
            Assert.Equal(95m, temperature.Thresholds[EnThreshold.HighWarningThreshold].Operand);

            // one utilization monitor per logical processor, each named after its own processor
            int threads = CpuInfo.GetNumCpus();
            // The simulated machine has eight logical processors, and the loop below depends on
            // this count.
            Assert.Equal(8, threads);
            for (int i = 0; i < threads; i++)
            {
                IMonitor thread = monitors.Single(m => m.ID.Equals(new MonitorID("CpuThread" + i + "UtilizationMonitor")));
                // IDs count from 0 and names from 1, so CpuThread0UtilizationMonitor is "CPU
                // Thread 1 Utilization".
                Assert.Equal("CPU Thread " + (i + 1) + " Utilization", thread.Metadata["Name"]);
            }

            // used memory tops out at the physical memory WMI reports, in MB
            IMonitor memory = monitors.Single(m => m.ID.Equals(new MonitorID("MemoryUtilizationMonitor")));
            // Decimal division keeps the fraction: 8558469120 / 1024 / 1024 = 8161.9921875, so Max
            // is not rounded to whole MB.
            Assert.Equal(8558469120m / 1024 / 1024, memory.Max.Operand);
        }

        [Fact]
        public void Monitor_Values_Follow_A_Host_Clock_Change()
        {
            var tuning = IoC.Resolve<ITuning>();
            decimal host = tuning.CurrentState.Knobs[HostClock].Values.Active.Operand.Value;
            decimal ratio = tuning.CurrentState.Knobs[NonTurboRatio].Values.Active.Operand.Value;
            // An unknown ID is left out of the answer rather than failing the call, as the next
            // assert shows.
            var asked = new List<MonitorID> { SystemBusSpeed, NonTurboSpeed, new MonitorID("NO_SUCH_MONITOR") };

            IDictionary<MonitorID, IValue> before = m_monitoring.GetMonitorValues(asked).Values;
            // Ordinal order puts NON_TURBO_SPEED_MONITOR before SYSTEM_BUS_SPEED_MONITOR.
            Assert.Equal(new[] { NonTurboSpeed, SystemBusSpeed }, before.Keys.OrderBy(k => k.ToString(), StringComparer.Ordinal));
            // Non-turbo speed is the host clock times the ratio, for example 100 × 34 = 3400.
            Assert.Equal(host * ratio, before[NonTurboSpeed].Operand);

            decimal changed = host + 3;
            try
            {
                SetHostClock(tuning, changed);

                IDictionary<MonitorID, IValue> after = m_monitoring.GetMonitorValues(asked).Values;
                Assert.Equal(changed * ratio, after[NonTurboSpeed].Operand);
                // Bus speed scales with the host clock, so a change from 100 to 103 raises it by 3
                // %.
                Assert.Equal(before[SystemBusSpeed].Operand * changed / host, after[SystemBusSpeed].Operand);
                // Shown in GHz with three decimals and a '.' whatever the culture: 103 × 34 / 1000
                // gives "3.502 GHz".
                Assert.Equal((changed * ratio / 1000).ToString("0.000", CultureInfo.InvariantCulture) + " GHz",
                    IoC.Resolve<IPlatformInfo>().Components.Single(c => c.Name == "ProcessorCurrentSpeed").Value.Display);
            }
            finally
            {
                // Restored in finally because the host clock is server-wide and shared by the
                // collection.
                SetHostClock(tuning, host);
            }
            Assert.Equal(before[NonTurboSpeed].Operand, m_monitoring.GetMonitorValues(asked).Values[NonTurboSpeed].Operand);
        }

        /// <summary>
        /// IMonitoring has no way to unregister one handler: periodic reads end when the server stops monitoring
        /// (StopHwMonitoring, as the server does when it stops). That ends every registration, but no other part or
        /// test keeps one on this machine, and reads and new registrations go on working after it (checked below),
        /// so the shared server stays usable.
        /// </summary>
        [Fact]
        public void Registered_Handlers_Get_Values_At_Their_Interval_Until_Monitoring_Stops()
        {
            var fast = new List<MonitorEventArgs>();
            var slow = new List<MonitorEventArgs>();
            m_monitoring.Register(new List<MonitorID> { CoreTemperature, CpuUtilization }, (sender, e) => { lock (fast) fast.Add(e); }, TimeSpan.FromMilliseconds(200));
            m_monitoring.Register(new List<MonitorID> { NonTurboSpeed }, (sender, e) => { lock (slow) slow.Add(e); }, TimeSpan.FromMilliseconds(700));
            // Over 1600 ms, a 200 ms interval gives up to 8 reads and a 700 ms interval up to 2.
            // The ranges below leave room for timing.
            Thread.Sleep(1600);

            IoC.Resolve<IHwMonitoringControl>().StopHwMonitoring();
            Thread.Sleep(100); // a handler call started before the stop may still arrive
            int fastCalls, slowCalls;
            lock (fast) fastCalls = fast.Count;
            lock (slow) slowCalls = slow.Count;
            Assert.InRange(fastCalls, 4, 8);
            Assert.InRange(slowCalls, 1, 3);
            // Each registration receives only its own monitors.
            Assert.All(fast, e => Assert.Equal(new[] { CoreTemperature, CpuUtilization }, e.Values.Keys.OrderBy(k => k.ToString(), StringComparer.Ordinal)));
            Assert.All(slow, e => Assert.Equal(new[] { NonTurboSpeed }, e.Values.Keys));

            // This wait is longer than the slowest interval (700 ms), so a registration still
            // running would have added a call.
            Thread.Sleep(800);
            lock (fast) Assert.Equal(fastCalls, fast.Count);
            lock (slow) Assert.Equal(slowCalls, slow.Count);
            // Reading still works after the stop.
            Assert.True(m_monitoring.GetMonitorValues(new List<MonitorID> { CoreTemperature }).Values[CoreTemperature].Operand > 0);
        }

        [Fact]
        public void A_Handler_That_Fails_Is_Dropped()
        {
            // a client that went away: its handler throws, and is not called again
            int calls = 0;
            m_monitoring.Register(new List<MonitorID> { CoreTemperature },
                (sender, e) => { Interlocked.Increment(ref calls); throw new InvalidOperationException("client gone"); },
                TimeSpan.FromMilliseconds(100));
            // At 100 ms, a kept handler would be called about ten times here. One or two calls
            // show it was dropped after its first failure.
            Thread.Sleep(1000);
            // Stopping ends this registration's periodic reads before later tests run.
            IoC.Resolve<IHwMonitoringControl>().StopHwMonitoring();

            Assert.InRange(calls, 1, 2);
        }

        private static void SetHostClock(ITuning tuning, decimal value)
        {
            IState proposed;
            // Propose only builds the proposed state; Activate applies it, and the active value is
            // checked afterwards.
            Assert.True(tuning.Propose(new Dictionary<KnobID, ValueID> { { HostClock, new ValueID(value) } }, out proposed));
            tuning.Activate();
            Assert.Equal(value, tuning.CurrentState.Knobs[HostClock].Values.Active.Operand);
        }
    }
}
