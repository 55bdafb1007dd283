/*
 * Tests the client models against the server that the shared "Server" collection fixture runs in
 * process. Each test reads the server's view directly through ITuning or the fixture's service,
 * drives the same data through a client model (PerfTuneModel, ProfilesModel, MonitoringModel,
 * SystemInfoModel or GraphicsStressTest), and compares the two. Tests that change tuning first
 * record the active single-core turbo ratio. Their finally blocks discard pending proposals and,
 * where the active value may have moved, propose and activate the recorded ratio again through
 * SetRatio. The static model is shared by all tests and reloads its controls on every access, so
 * each lookup sees the server's current knobs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.RemotingBoundary2;
using Intel.Utilities;
using PerfTuneCommon.DataClasses;
using PerfTuneServiceLayer;
using Xunit;
using ClientLogger = Intel.PerfTune.Instrumentation.RemotingBoundry.Logger;

namespace PerfTune.Tests
{
    /// <summary>
    /// The client service layer (PerfTuneServiceLayer) as a user interface uses it: PerfTuneService connected over the
    /// IPC channel to the in-process server, and the models built on it: tuning controls built from the server's knobs,
    /// proposals and the profiles made of them, monitors with their ranges and values, system components. Every test
    /// puts back what it changes; the connection is one per process, as in a client.
    /// </summary>
    [Collection("Server")]
    public class ClientLayerTests
    {
        /// <summary>
        /// The knob most tests change. ActiveRatio reads its value back to check whether a change
        /// reached the server.
        /// </summary>
        private static readonly KnobID Ratio = new KnobID("MaxTurboRatio1Core");

        // one model for the tests: each model subscribes to the server's state changes for the life of the process
        private static PerfTuneModel s_model;

        /// <summary>
        /// Gives the server-side services (Service, ProfileStore, ProfileManager, Monitoring,
        /// PlatformInfo) that the client's results are compared with.
        /// </summary>
        private readonly ServerFixture m_server;
        private readonly ITuning m_tuning;

        public ClientLayerTests(ServerFixture server)
        {
            m_server = server;
            // The server's tuning interface, taken from the IoC container rather than through the
            // client connection, so it is the reference the client models are checked against.
            m_tuning = IoC.Resolve<ITuning>();
        }

        /// <summary>
        /// The model is created once, on first use. LoadControls runs on every access, so controls
        /// fetched through Control(...) after a change carry the server's new active values.
        /// </summary>
        private static PerfTuneModel Model
        {
            get
            {
                if (s_model == null)
                {
                    s_model = new PerfTuneModel();
                }
                s_model.LoadControls();
                return s_model;
            }
        }

        /// <summary>
        /// Reads the server's active value for Ratio as a normalized decimal. This is the number
        /// the ratio control displays before its " x" unit.
        /// </summary>
        private decimal ActiveRatio
        {
            get { return m_tuning.CurrentState.Knobs[Ratio].Values.Active.ID.Normalized; }
        }

        private TuningControl Control(string id)
        {
            // Single throws if no control or more than one has the id, so a missing knob fails the
            // test at this lookup.
            return Model.GetAllControls().Single(c => c.Id == id);
        }

        private static TuningValue Value(TuningControl control, decimal raw)
        {
            // Excludes the starred hardware-controlled entry, which may carry the same raw number
            // as a listed value. Throws if the number is not among the control's values.
            return control.PossibleValues.Single(v => v.RawValue == raw && !v.IsAuto);
        }

        private static string ValueIn(TuningProfile profile, string controlId)
        {
            // Returns the display text of the control's item in the profile. Single fails if the
            // profile has no item for the control or has more than one.
            return profile.ProposedValues.Single(i => i.ControlId == controlId).ProposedValue.Display;
        }

        /// <summary>
        /// Works on the server directly, without the client models. The proposal must be accepted
        /// before Activate runs; otherwise the assert stops the method with nothing activated.
        /// </summary>
        private void SetRatio(decimal ratio)
        {
            IState state;
            Assert.True(m_tuning.Propose(new Dictionary<KnobID, ValueID> { { Ratio, new ValueID(ratio) } }, out state));
            m_tuning.Activate();
        }

        /// <summary>
        /// Disables switching and removes the rules ProfilesModel.SetAcDcProfiles makes.
        /// </summary>
        private static void RemoveAcDcRules(IProfileManager manager)
        {
            // Switching is turned off before the rules go. Each removal is guarded by ContainsKey,
            // so the helper also works in a finally block after the test body has already removed
            // the rules.
            manager.Enabled = false;
            foreach (string rule in new[] { "ACRule", "DCRule" })
            {
                if (manager.ProfileRules.ContainsKey(new RuleID(rule)))
                {
                    manager.RemoveRule(manager.ProfileRules[new RuleID(rule)]);
                }
            }
        }

        [Fact]
        public void The_Client_Connects_Over_The_Ipc_Channel_And_Reaches_The_Running_Server()
        {
            // Instance returns the one connection shared by the process.
            PerfTuneService service = PerfTuneService.Instance();

            Assert.Equal(ServiceStatus.Loaded, service.Status);
            // Matching the Instance metadata shows the client reached this test's server and not
            // another running one.
            Assert.Equal(m_server.Service.Metadata["Instance"], service.Metadata["Instance"]);
            Assert.Equal(m_tuning.CurrentState.Knobs.Count, service.Tuning.CurrentState.Knobs.Count);
            Assert.False(service.IsAutoTuneRunning);
        }

        /// <summary>
        /// Columns: knob id, control type, settable, reboot required, default display, first and
        /// last possible value, number of possible values. Counts follow from the range and its
        /// step: ratios 34 to 57 give 57 − 34 + 1 = 24, and 95.00 to 110.00 MHz in 0.1 MHz steps
        /// gives 150 + 1 = 151. The read-only control has no possible values, so its first and last
        /// are null and are not checked.
        /// </summary>
        [Theory]
        [InlineData("MaxTurboRatio1Core", ControlType.Range, true, false, "38 x", "34 x", "57 x", 24)]
        [InlineData("HostClockFrequency", ControlType.Range, true, false, "100.00 MHz", "95.00 MHz", "110.00 MHz", 151)]
        [InlineData("TurboModeEnable", ControlType.Toggle, true, true, "Enabled", "Enabled", "Disabled", 2)]
        [InlineData("MaxTurboCPUSpeed", ControlType.ReadOnly, false, false, "3800.00 MHz", null, null, 0)]
        public void Controls_Are_Built_From_The_Servers_Knobs_With_Their_Units_Precision_And_Values(
            string id, ControlType type, bool settable, bool rebootRequired, string defaultDisplay, string first, string last, int count)
        {
            IKnob knob = m_tuning.CurrentState.Knobs[new KnobID(id)];
            TuningControl control = Control(id);

            Assert.Equal(knob.Control.Metadata["Name"], control.Name);
            Assert.Equal(knob.Control.Category.Path, control.Category);
            Assert.Equal(type, control.ControlType);
            Assert.Equal(settable, control.IsSettable);
            Assert.Equal(rebootRequired, control.IsRebootRequired);
            Assert.Equal(defaultDisplay, control.DefaultValue.Display);
            // The active value carries both the server's operand, as RawValue, and its value ID.
            Assert.Equal(knob.Values.Active.Operand, control.ActiveValue.RawValue);
            Assert.Equal(knob.Values.Active.ID, control.ActiveValue.Value);
            Assert.Equal(count, control.PossibleValues.Count);
            // A control with no possible values would make First and Last throw, so the bounds are
            // checked only when there are some.
            if (count > 0)
            {
                Assert.Equal(first, control.PossibleValues.First().Display);
                Assert.Equal(last, control.PossibleValues.Last().Display);
            }
        }

        [Fact]
        public void The_Hardware_Controlled_Value_Is_Offered_Starred_Before_The_First_Value_Not_Below_It()
        {
            // Each of these knobs has a hardware-controlled mode, so exactly one starred entry is
            // expected.
            foreach (string id in new[] { "MemorySpeed", "CPUCoreVoltage", "PCHVoltage" })
            {
                IKnob knob = m_tuning.CurrentState.Knobs[new KnobID(id)];
                decimal auto = knob.Values.HardwareControlledMode.Operand.Value;
                List<TuningValue> values = Control(id).PossibleValues;

                TuningValue starred = values.Single(v => v.IsAuto);
                Assert.Equal(auto, starred.RawValue);
                Assert.EndsWith("*", starred.Display);
                Assert.Equal(knob.Values.HardwareControlledMode.ID, starred.Value);
                int index = values.IndexOf(starred);
                // The starred entry sits where the raw values first reach the auto value:
                // everything before it is smaller, everything after is equal or larger. For
                // example, supported 1.0, 1.1, 1.2 with auto 1.1 would list 1.0, 1.1*, 1.1, 1.2.
                Assert.True(values.Take(index).All(v => v.RawValue < auto) && values.Skip(index + 1).All(v => v.RawValue >= auto), id);
                // Without the starred entry, the list is exactly the server's supported operands,
                // in the same order.
                Assert.Equal(knob.Values.Supported.Select(v => v.Operand.Value), values.Where(v => !v.IsAuto).Select(v => v.RawValue));
            }
        }

        [Fact]
        public void The_Xmp_Control_Carries_The_Dimms_Profiles()
        {
            // IsType both checks the control's concrete type and returns it cast.
            XmpTuningControl xmp = Assert.IsType<XmpTuningControl>(Control("XMP"));

            Assert.True(xmp.Profile1IsSupported);
            // Profile1 holds the first memory profile as markup text in which the MemorySpeed
            // knob's value is 1600.
            Assert.Contains("KnobID=\"MemorySpeed\">1600<", xmp.Profile1);
            Assert.False(string.IsNullOrEmpty(xmp.Platform1));
            // The possible values are "None" followed by one entry per supported memory profile.
            Assert.Equal(new[] { "None", "1600 MHz 9-9-9-24" }, xmp.PossibleValues.Select(v => v.Display));
        }

        [Fact]
        public void A_Proposed_Control_Value_Is_Applied_Read_Back_And_An_Unsupported_One_Refused_With_The_Servers_Error()
        {
            decimal original = ActiveRatio;
            var errors = new List<string>();
            // Collects client-logger messages at Error level or above. It is attached only after
            // the valid change, so it sees the refusal's error.
            EventHandler<LoggerEventArgs> listener = (sender, e) =>
            {
                if (e.Level >= Intel.PerfTune.Instrumentation.TraceLevel.Error)
                {
                    errors.Add(e.Message);
                }
            };
            try
            {
                PerfTuneModel model = Model;
                TuningProfile proposal;
                // Value(...) throws unless original + 1 is offered, so this needs the active ratio
                // below the top of its range.
                Assert.True(model.ProposeChange(Control("MaxTurboRatio1Core"), Value(Control("MaxTurboRatio1Core"), original + 1), out proposal));
                Assert.Equal((original + 1) + " x", ValueIn(proposal, "MaxTurboRatio1Core"));
                // The read-only CPU speed follows the ratio at 100 MHz per step: ratio 39 shows
                // "3900.00 MHz".
                Assert.Equal((original + 1) * 100 + ".00 MHz", ValueIn(proposal, "MaxTurboCPUSpeed"));
                Assert.False(proposal.RebootRequired);

                TuningProfile active;
                // Apply activates the pending proposal. The server's active ratio and the returned
                // active profile both show the new value afterwards.
                Assert.True(model.Apply(false, out active));
                Assert.Equal(original + 1, ActiveRatio);
                Assert.Equal((original + 1) + " x", ValueIn(active, "MaxTurboRatio1Core"));

                LoggerBase<ClientLogger>.Listeners += listener;
                // Built by hand rather than taken from PossibleValues, so 99 goes to the server.
                // The server refuses it, and its error text reaches the client logger ending in
                // "UnsupportedValue".
                var unsupported = new TuningValue { Display = "99", RawValue = 99, Value = new ValueID(99m) };
                Assert.False(model.ProposeChange(Control("MaxTurboRatio1Core"), unsupported, out proposal));
                Assert.Contains(errors, e => e.EndsWith("UnsupportedValue", StringComparison.Ordinal));
            }
            finally
            {
                // Listeners is a static event, so the handler is removed here. Otherwise it would
                // keep collecting messages from later tests.
                LoggerBase<ClientLogger>.Listeners -= listener;
                TuningProfile discarded;
                // Drops any proposal left pending if an assert failed between propose and apply.
                // SetRatio then puts the recorded active ratio back.
                Model.DiscardChanges(out discarded);
                SetRatio(original);
            }
        }

        [Fact]
        public void A_Proposed_Profile_Skips_Read_Only_Controls_Flags_Unknown_Ones_And_Is_Discarded()
        {
            decimal original = ActiveRatio;
            try
            {
                PerfTuneModel model = Model;
                var profile = new TuningProfile();
                profile.ProposedValues.Add(new TuningItem("MaxTurboRatio1Core", Value(Control("MaxTurboRatio1Core"), original - 1), true));
                // A read-only control in the profile is skipped, not flagged: invalidItems stays
                // false.
                profile.ProposedValues.Add(new TuningItem("MaxTurboCPUSpeed", Control("MaxTurboCPUSpeed").ActiveValue, true));
                TuningProfile proposal;
                bool invalidItems;

                Assert.True(model.ProposeChange(profile, out proposal, out invalidItems));
                Assert.False(invalidItems);
                Assert.Equal((original - 1) + " x", ValueIn(proposal, "MaxTurboRatio1Core"));
                // The change reaches the server as its Proposed value; the Active value is
                // untouched until applied.
                Assert.Equal(original - 1, m_tuning.CurrentState.Knobs[Ratio].Values.Proposed.ID.Normalized);

                // An id no control has still lets ProposeChange return true, but it sets
                // invalidItems.
                profile.ProposedValues.Add(new TuningItem("NoSuchControl", Control("MaxTurboRatio1Core").ActiveValue, true));
                Assert.True(model.ProposeChange(profile, out proposal, out invalidItems));
                Assert.True(invalidItems);

                TuningProfile discarded;
                // Discarding returns the profile of active values and clears the server's proposed
                // value to null.
                model.DiscardChanges(out discarded);
                Assert.Equal(original + " x", ValueIn(discarded, "MaxTurboRatio1Core"));
                Assert.Null(m_tuning.CurrentState.Knobs[Ratio].Values.Proposed);
                Assert.Equal(original, ActiveRatio);
            }
            finally
            {
                TuningProfile discarded;
                // Nothing was applied in this test, so discarding alone restores the server.
                Model.DiscardChanges(out discarded);
            }
        }

        [Fact]
        public void A_Profile_Saved_From_A_Proposal_Keeps_The_Proposed_Values_Is_Updated_Renamed_And_Deleted()
        {
            decimal original = ActiveRatio;
            var profiles = new ProfilesModel();
            Assert.True(profiles.Initialize());
            IProfileStore store = m_server.Service.ProfileStore;
            // Null means there is no profile to remove in the finally block. It is set when the
            // profile is created and reset once the client has deleted it.
            string id = null;
            try
            {
                PerfTuneModel model = Model;
                TuningProfile proposal;
                Assert.True(model.ProposeChange(Control("MaxTurboRatio1Core"), Value(Control("MaxTurboRatio1Core"), original - 1), out proposal));

                // GetProposedProfile holds every knob's value with the proposal applied, which is
                // why the stored profile has one value per knob.
                var saved = new SavedProfile { Name = "t13 Saved", IsUserVisible = true, TuningProfile = model.GetProposedProfile() };
                Assert.True(profiles.CreateProfile(saved, out id));
                IProfile stored = store.Profiles[new ProfileID(id)];
                Assert.Equal(original - 1, stored.Values[Ratio].Normalized);
                Assert.Equal(m_tuning.CurrentState.Knobs.Count, stored.Values.Count);

                // an update from a profile changes the values the profile holds and adds none
                var changes = new Profile();
                changes.Values[Ratio] = new ValueID(original - 2);
                // A knob the profile does not hold is dropped by the update rather than added.
                changes.Values[new KnobID("NoSuchKnob")] = new ValueID(1m);
                Assert.True(profiles.UpdateProfile(new SavedProfile { Id = id, IsUserVisible = true, TuningProfile = new TuningProfile { RawProfile = changes } }));
                stored = store.Profiles[new ProfileID(id)];
                Assert.Equal(original - 2, stored.Values[Ratio].Normalized);
                Assert.False(stored.Values.ContainsKey(new KnobID("NoSuchKnob")));

                profiles.RenameProfile(id, "t13 Renamed");
                SavedProfile listed = profiles.GetProfiles().Single(p => p.Id == id);
                Assert.Equal("t13 Renamed", listed.Name);
                // GetProfiles converts stored profiles back into client tuning items, so the
                // updated ratio shows as the item's raw value.
                Assert.Equal(original - 2, listed.TuningProfile.ProposedValues.Single(i => i.ControlId == "MaxTurboRatio1Core").ProposedValue.RawValue);

                // The first profile listed is the built-in read-only Defaults, and DeleteProfile
                // refuses it by returning false.
                SavedProfile defaults = profiles.GetProfiles().First();
                Assert.Equal("Defaults", defaults.Name);
                Assert.True(defaults.IsReadOnly);
                Assert.False(profiles.DeleteProfile(defaults.Id));

                Assert.True(profiles.DeleteProfile(id));
                Assert.DoesNotContain(profiles.GetProfiles(), p => p.Id == id);
                id = null;
            }
            finally
            {
                TuningProfile discarded;
                Model.DiscardChanges(out discarded);
                if (id != null)
                {
                    // Removes the profile through the server's store directly when the test
                    // stopped before the client deleted it.
                    store.Delete(store.Profiles[new ProfileID(id)]);
                }
            }
        }

        [Fact]
        public void Ac_And_Dc_Profiles_Make_Rules_The_Agent_Follows_And_Switching_Turns_Off_And_On()
        {
            decimal original = ActiveRatio;
            var profiles = new ProfilesModel();
            Assert.True(profiles.Initialize());
            IProfileStore store = m_server.Service.ProfileStore;
            IProfileManager manager = m_server.Service.ProfileManager;
            var saved = new List<IProfile>();
            try
            {
                // Builds two complete profiles whose only difference from the current state is the
                // ratio, lowered by 1 and by 2.
                foreach (int step in new[] { -1, -2 })
                {
                    var profile = new Profile { Name = "t13 " + step };
                    // Every knob's current value is copied, so the profile does not rely on values
                    // it leaves out.
                    foreach (var value in m_tuning.CurrentState.ToProfile().Values)
                    {
                        profile.Values[value.Key] = value.Value;
                    }
                    profile.Values[Ratio] = new ValueID(original + step);
                    store.Save(profile);
                    saved.Add(profile);
                }

                // The first id is taken as the AC profile and the second as the DC profile. The
                // rules take effect at once: on AC power, the active ratio becomes that of
                // saved[0].
                Assert.True(profiles.SetAcDcProfiles(saved[0].ID.ToString(), saved[1].ID.ToString()));
                Assert.True(profiles.IsPowerSwitchingEnabled());
                Assert.Equal("true", manager.ProfileRules[new RuleID("DCRule")].Conditions["DCPower"]);
                Assert.Equal(original - 1, ActiveRatio); // on AC power

                Assert.True(profiles.EnablePowerSwitching(false));
                Assert.False(profiles.IsPowerSwitchingEnabled());
                // With switching off, the active ratio returns to the value it had before the AC
                // rule applied.
                Assert.Equal(original, ActiveRatio);

                Assert.True(profiles.EnablePowerSwitching(true));
                Assert.True(profiles.IsPowerSwitchingEnabled());
                Assert.Equal(original - 1, ActiveRatio);

                RemoveAcDcRules(manager);
                // Once both rules are gone, EnablePowerSwitching fails because there is nothing to
                // switch between.
                Assert.False(profiles.EnablePowerSwitching(true), "no rules to switch on");
            }
            finally
            {
                RemoveAcDcRules(manager);
                saved.ForEach(store.Delete);
                // Sets the ratio only when the rules left it changed.
                if (ActiveRatio != original)
                {
                    SetRatio(original);
                }
            }
        }

        [Fact]
        public void Monitors_Take_Their_Names_Units_And_Ranges_From_The_Server_And_Poll_Its_Values()
        {
            IMonitoring monitoring = m_server.Service.Monitoring;
            var model = new MonitoringModel();
            // The list starts with the two client-side performance-counter monitors. After them
            // come the server's monitors that have metadata, minus the three skipped voltage
            // monitors.
            List<BasicMonitor> monitors = model.GetAvailableMonitors();

            Assert.Equal(new[] { "CPUPerfmonMonitor", "MemoryPerfmonMonitor" }, monitors.Take(2).Select(m => m.Id));
            // The memory monitor's maximum is total physical memory in MiB: 8589934592 bytes /
            // 1024 / 1024 = 8192.
            Assert.Equal(new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory / 1024 / 1024, (ulong)monitors[1].Maximum);
            string[] skipped = { "IOH_VOLTAGE_MONITOR", "PCH_VOLTAGE_MONITOR", "MEMORY_VOLTAGE_MONITOR" };
            Assert.Equal(monitoring.Monitors.Where(m => m.Metadata != null && !skipped.Contains(m.ID.ToString())).Select(m => m.ID.ToString()),
                monitors.Skip(2).Select(m => m.Id));
            foreach (IMonitor server in monitoring.Monitors.Where(m => m.Metadata != null))
            {
                BasicMonitor monitor = monitors.SingleOrDefault(m => m.Id == server.ID.ToString());
                // Server monitors the client leaves out, such as the skipped voltage monitors,
                // have no counterpart to compare.
                if (monitor == null)
                {
                    continue;
                }
                Assert.Equal(server.Metadata["Name"], monitor.DisplayName);
                Assert.Equal(server.Metadata["Units"], monitor.Units);
                Assert.Equal(server.Min.Operand, monitor.Minimum);
                Assert.Equal(server.Max.Operand, monitor.Maximum);
                if (server.Thresholds == null)
                {
                    // Without server thresholds, the danger thresholds fall back to the monitor's
                    // minimum and maximum.
                    Assert.Equal(new[] { monitor.Minimum, monitor.Maximum }, new[] { monitor.LowDangerThreshold, monitor.HighDangerThreshold });
                }
            }

            // float bounds beyond decimal's range are held at decimal's
            BasicMonitor busSpeed = monitors.Single(m => m.Id == "SYSTEM_BUS_SPEED_MONITOR");
            Assert.Equal(new[] { decimal.MinValue, decimal.MaxValue }, new[] { busSpeed.Minimum, busSpeed.Maximum });
            BasicMonitor utilization = monitors.Single(m => m.Id == "CpuUtilizationMonitor");
            // For CPU utilization, the warning thresholds coincide with the danger thresholds at 0
            // and 100.
            Assert.Equal(new[] { 0m, 0m, 100m, 100m }, new[] { utilization.LowDangerThreshold, utilization.LowWarningThreshold, utilization.HighWarningThreshold, utilization.HighDangerThreshold });

            BasicMonitor nonTurbo = monitors.Single(m => m.Id == "NON_TURBO_SPEED_MONITOR");
            // Start begins polling in the background. The loop waits, checking every 100 ms for up
            // to 10 s, for the first nonzero reading.
            model.Start();
            try
            {
                var watch = Stopwatch.StartNew();
                while (nonTurbo.Value == 0 && watch.Elapsed.TotalSeconds < 10)
                {
                    Thread.Sleep(100);
                }
                // Read straight from the server after the poll. Equality assumes the reading does
                // not change between the two reads.
                decimal expected = monitoring.GetMonitorValues(new List<MonitorID> { new MonitorID("NON_TURBO_SPEED_MONITOR") })
                    .Values[new MonitorID("NON_TURBO_SPEED_MONITOR")].Operand.Value;
                Assert.Equal(expected, nonTurbo.Value);
                Assert.InRange(monitors[0].Value, 0m, 100m);
            }
            finally
            {
                // Stop runs even when an assert fails, so polling never outlives the test.
                model.Stop();
            }
        }

        [Fact]
        public void System_Components_Are_The_Servers_With_Their_Display_Names_And_Values()
        {
            var model = new SystemInfoModel();
            // Initialize must succeed before GetSystemComponents has anything to return.
            Assert.True(model.Initialize());
            IComponentInfo[] server = m_server.Service.PlatformInfo.Components.ToArray();
            List<ComponentInfo> components = model.GetSystemComponents();

            // The client keeps the server's order. Its Id is the server component's Name, and its
            // Value is the server value's display text.
            Assert.Equal(server.Select(c => c.Name), components.Select(c => c.Id));
            Assert.Equal(server.Select(c => c.Value.Display), components.Select(c => c.Value));
            ComponentInfo processor = components.Single(c => c.Category == "SystemInformation/Processor" && c.Name == "Processor");
            Assert.Contains("i7-2600K", processor.Value);
        }

        [Fact]
        public void The_Graphics_Stress_Test_Runs_Its_Program_For_The_Time_And_Stops()
        {
            var test = new PerfTuneServiceLayer.GraphicsStressTest();
            // A 3 s run: at 1 s the progress must already be 30–99 %, near a third of the run.
            test.Start(TimeSpan.FromSeconds(3));
            Assert.Equal(TestState.Running, test.Status.State);
            Thread.Sleep(1000);
            test.UpdateStatus();
            Assert.Equal(TestState.Running, test.Status.State);
            Assert.InRange(test.Status.ProgressPercentage, 30, 99);
            // A total of about 3.2 s passes the 3 s length, so the next status update reports
            // completion at 100 %.
            Thread.Sleep(2200);
            test.UpdateStatus();
            Assert.Equal(TestState.Completed, test.Status.State);
            Assert.Equal(100, test.Status.ProgressPercentage);

            // The same instance is started again for 30 s and stopped at once. Stop sets the
            // Stopped state without waiting for the run.
            test.Start(TimeSpan.FromSeconds(30));
            test.Stop();
            Assert.Equal(TestState.Stopped, test.Status.State);
        }
    }
}
