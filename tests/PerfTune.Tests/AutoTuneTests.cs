using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Intel.GenericParameters.Input;
using Intel.GenericParameters.ReadOnly;
using Intel.PerfTune.AutoTune;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.Watchdog;
using Intel.Utilities;
using Microsoft.Win32;
using Xunit;

namespace PerfTune.Tests
{
    /// <summary>
    /// Auto-tune (AutoTuneManager, as the server registered it and as clients reach it: the tuning service cast to
    /// IAutoTuning, which TransactionManager forwards): the Sandy Bridge script, its preview, and a session run stage
    /// by stage on the simulated machine and canceled early. The session never gets to a stage that needs a reboot:
    /// ITuningInternal.Reboot() would shut the shared server down.
    /// </summary>
    [Collection("Server")]
    public class AutoTuneTests
    {
        private static readonly AutoTuneID Script = new AutoTuneID("SnbStdAutoTune");
        private static readonly KnobID Ratio1 = new KnobID("MaxTurboRatio1Core");
        private const string RestoreDefaults = "Restore the system to its default configuration.";
        private const string TestGate = "Test the system for thermal and computational stability";

        private readonly ITuning m_tuning;
        private readonly IAutoTuning m_autoTuning;

        public AutoTuneTests(ServerFixture server)
        {
            m_tuning = IoC.Resolve<ITuning>();
            m_autoTuning = (IAutoTuning)m_tuning;
        }

        /// <summary>Creates one of the auto-tune part's internal classes by name.</summary>
        internal static object Create(string name, params object[] args)
        {
            Type type = typeof(AutoTuneManager).Assembly.GetType("Intel.PerfTune.AutoTune." + name, true);
            return Activator.CreateInstance(type, args);
        }

        private decimal Active(KnobID id)
        {
            return m_tuning.CurrentState.Knobs[id].Values.Active.Operand.Value;
        }

        private void Apply(KnobID id, decimal value)
        {
            IState result;
            Assert.True(m_tuning.Propose(new Dictionary<KnobID, ValueID> { { id, new ValueID(value) } }, out result));
            m_tuning.Activate();
        }

        /// <summary>
        /// Deletes what a session leaves on disk: its saved states (a finished session found there is replayed at every
        /// service start) and its log.
        /// </summary>
        private static void DeleteSessionFiles(string sessionId)
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Intel", "Extreme Tuning Utility");
            foreach (string file in Directory.GetFiles(Path.Combine(root, "AutoTuneStates"), "*.AutoTuneState"))
            {
                File.Delete(file);
            }
            string logs = Path.Combine(root, "Logs");
            if (sessionId != null && Directory.Exists(logs))
            {
                File.Delete(Path.Combine(logs, "AutoTuneLog-" + sessionId + ".txt"));
                if (!Directory.EnumerateFileSystemEntries(logs).Any())
                {
                    Directory.Delete(logs);
                }
            }
        }

        [Fact]
        public void Scripts_List_The_Sandy_Bridge_Script_With_Its_Tuning_Times_And_Voltage_Specifications()
        {
            IAutoTune script = Assert.Single(m_autoTuning.AutoTuneScripts);

            Assert.Equal(Script, script.ID);
            Assert.Equal(new[] { "ShortAutoTuneRun", "MediumAutoTuneRun", "LongAutoTuneRun" }, script.TuningTimes.Select(t => t.ID.ToString()));
            Assert.All(script.TuningTimes, t => Assert.True(t.LowEstimate < t.HighEstimate));
            Assert.Equal(new[] { "NoVoltageAdjustment", "MediumVoltageAdjustment", "AggressivelyOverSpec" },
                         script.VoltageSpecifications.Select(v => v.ID.ToString()));
            Assert.Equal("Within specification", script.VoltageSpecifications[0].Metadata["Name"]);
        }

        /// <summary>
        /// The stages in order, the time estimate (the stages' times, -75 % to +75 %) and, above the specification, the
        /// voltage limit: the largest Dynamic CPU Voltage Offset that keeps the assumed 1.1 V within 3.75 % or 7.5 %,
        /// also where the culture writes a decimal comma.
        /// </summary>
        [Theory]
        [InlineData("ShortAutoTuneRun", "NoVoltageAdjustment", null, null)]
        [InlineData("MediumAutoTuneRun", "MediumVoltageAdjustment", "0.04", null)]
        [InlineData("LongAutoTuneRun", "AggressivelyOverSpec", "0.08", null)]
        [InlineData("MediumAutoTuneRun", "MediumVoltageAdjustment", "0.04", "de-DE")]
        public void Preview_Lists_The_Stages_With_A_Time_Estimate_And_The_Voltage_Limit(string tuningTime, string voltageSpec, string offset, string culture)
        {
            CultureInfo testCulture = Thread.CurrentThread.CurrentCulture;
            CultureInfo previewCulture = culture == null ? testCulture : new CultureInfo(culture);
            IAutoTunePreview preview;
            try
            {
                Thread.CurrentThread.CurrentCulture = previewCulture;
                preview = m_autoTuning.PreviewAutoTune(Script, new TuningTimeID(tuningTime), new VoltageSpecID(voltageSpec), null);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = testCulture;
            }

            Assert.Equal(new[] { RestoreDefaults, TestGate }, preview.Stages.Take(2));
            Assert.Equal("Reboot the computer.", preview.Stages.Last());
            Assert.Equal(2, preview.Stages.Count(s => s == TestGate));
            Assert.Contains("Attempt to find the maximum of the Host Clock Frequency setting.", preview.Stages);
            Assert.True(preview.LowEstimate > TimeSpan.Zero);
            Assert.Equal(preview.LowEstimate.TotalSeconds * 7, preview.HighEstimate.TotalSeconds, 3);

            KnobID offsetKnob = new KnobID("DynamicCPUVoltageOffset");
            if (offset == null)
            {
                Assert.Empty(preview.VoltageLimits);
                Assert.DoesNotContain(preview.Stages, s => s.Contains("Dynamic CPU Voltage Offset"));
            }
            else
            {
                Assert.Equal(decimal.Parse(offset, CultureInfo.InvariantCulture), Assert.Single(preview.VoltageLimits, l => l.Key.Equals(offsetKnob)).Value.Operand);
                Assert.Contains("Assign " + decimal.Parse(offset, CultureInfo.InvariantCulture).ToString(previewCulture) + " to the Dynamic CPU Voltage Offset setting.", preview.Stages);
            }
        }

        /// <summary>
        /// HKLM\SOFTWARE\Intel\XTUservice ATDebug = "1", read when the script generator is set up, cuts the first test
        /// gate to 30 s; the test gate after the power limits are raised stays 450 s.
        /// </summary>
        [Theory]
        [InlineData(null, 450)]
        [InlineData("1", 30)]
        public void Debug_Mode_Shortens_The_First_Test_Gate_Only(string atDebug, int firstGateSeconds)
        {
            ITuningFunctions functions = (ITuningFunctions)Create("TuningFunctionsShim");
            IAutoTuneScriptGenerator generator = (IAutoTuneScriptGenerator)Create("SandyBridgeScript");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Intel\XTUservice"))
            {
                try
                {
                    if (atDebug != null)
                    {
                        key.SetValue("ATDebug", atDebug);
                    }
                    Assert.True(generator.Initialize(functions, IoC.Resolve<Intel.PlatformDetection.IPlatformDetection>().GetProcessorType()));
                }
                finally
                {
                    key.DeleteValue("ATDebug", false);
                }
            }

            IList<IAutoTuneStage> stages = generator.GenerateScript(new TuningTimeID("ShortAutoTuneRun"), new VoltageSpecID("NoVoltageAdjustment"), null).Script;

            Assert.Equal(new[] { firstGateSeconds, 450 }, stages.Where(s => s.Message == TestGate).Select(s => (int)s.EstimatedTotalTime.Value.TotalSeconds));
        }

        /// <summary>
        /// A session restores the defaults, then runs the test gate's processor stress test through the server's testing
        /// service; manual tuning is refused meanwhile. Canceling it stops the stress test and puts back the values the
        /// session started from (a live turbo ratio here, so that nothing needs a reboot).
        /// </summary>
        [Fact]
        public void A_Session_Runs_Stage_By_Stage_And_Cancel_Restores_The_Starting_State()
        {
            ITesting testing = IoC.Resolve<ITesting>();
            IProfileStore store = IoC.Resolve<IProfileStore>();
            decimal original = Active(Ratio1);
            decimal byDefault = m_tuning.CurrentState.Knobs[Ratio1].Values.Default.Operand.Value;
            var progress = new ConcurrentQueue<AutoTuneProgressChangedEventArgs>();
            var completed = new ManualResetEvent(false);
            EventHandler<AutoTuneProgressChangedEventArgs> onProgress = (s, e) => progress.Enqueue(e);
            EventHandler<AutoTuneCompletedEventArgs> onCompleted = (s, e) => completed.Set();
            IState proposal;

            // restoring the defaults must need no reboot here: a stage asking for one would reboot the shared server
            m_tuning.Propose(store.DefaultsProfile, out proposal);
            bool defaultsNeedReboot = proposal.RebootRequired;
            m_tuning.Discard(out proposal);
            Assert.False(defaultsNeedReboot, "restoring the defaults needs no reboot");

            m_autoTuning.AutoTuneProgressChanged += onProgress;
            m_autoTuning.AutoTuneCompleted += onCompleted;
            try
            {
                Apply(Ratio1, byDefault + 1);
                m_autoTuning.AutoTuneAsync(Script, new TuningTimeID("ShortAutoTuneRun"), new VoltageSpecID("NoVoltageAdjustment"), null);

                // the session's thread marks it running, then works through the stages
                DateTime until = DateTime.Now.AddSeconds(60);
                while (!(progress.Any(p => p.CurrentStageDescription == TestGate) && testing.RunningTestInstances.Count > 0) && DateTime.Now < until
                       && !completed.WaitOne(100))
                {
                }
                Assert.Equal(Script, m_autoTuning.RunningAutoTune);
                Assert.Equal(1, testing.RunningTestInstances.Count);
                Assert.Equal(new[] { RestoreDefaults, TestGate },
                             progress.Select(p => p.CurrentStageDescription).Where(d => d != string.Empty).Distinct());
                Assert.Equal(byDefault, Active(Ratio1));
                Assert.Throws<ApplicationException>(() => m_tuning.Discard(out proposal));

                m_autoTuning.CancelAutoTuneAsync();

                Assert.True(completed.WaitOne(TimeSpan.FromSeconds(60)), "the canceled session completes");
                AutoTuneCompletedEventArgs completion = m_autoTuning.AutoTuneCompletion;
                Assert.Equal(AutoTuneResultStatus.Cancelled, completion.Status);
                Assert.Contains(completion.Log, l => l.ToString().EndsWith("The auto tuning script has encountered a user-requested stop."));
                Assert.Null(m_autoTuning.RunningAutoTune);
                Assert.Empty(testing.RunningTestInstances);
                Assert.Equal(byDefault + 1, Active(Ratio1));
            }
            finally
            {
                if (m_autoTuning.RunningAutoTune != null)
                {
                    m_autoTuning.CancelAutoTuneAsync();
                    completed.WaitOne(TimeSpan.FromSeconds(60));
                }
                m_autoTuning.AutoTuneProgressChanged -= onProgress;
                m_autoTuning.AutoTuneCompleted -= onCompleted;
                Apply(Ratio1, original);
                AutoTuneProgressChangedEventArgs any;
                DeleteSessionFiles(progress.TryPeek(out any) ? any.AutoTuneSessionId : null);
            }
        }

        /// <summary>
        /// A stress test stage saved with a session before it ran (as when an earlier stage asked for a reboot) runs its
        /// stress test through the server's testing service once loaded again.
        /// </summary>
        [Fact]
        public void A_Stress_Test_Stage_Saved_Before_It_Ran_Runs_Its_Test_Once_Loaded_Again()
        {
            var functions = (ITuningFunctions)Create("TuningFunctionsShim");
            object cpu = Enum.Parse(typeof(AutoTuneManager).Assembly.GetType("Intel.PerfTune.AutoTune.TestingModes", true), "Cpu");
            var stage = (IAutoTuneStageTest)Create("TuningStageStressTest", false, new NormativeTaskTimes(), functions, TimeSpan.FromSeconds(2), cpu, 0);
            var formatter = new BinaryFormatter();
            using (var saved = new MemoryStream())
            {
                formatter.Serialize(saved, stage);
                saved.Position = 0;
                stage = (IAutoTuneStageTest)formatter.Deserialize(saved);
            }
            stage.RestoreState(functions);
            stage.AssignID(new List<uint> { 1 }, 1);

            stage.Method((IAutoTuneState)Create("AbstractAutoTuneEngine+StateObject", null, functions, 1));

            Assert.True(stage.IsStageDone);
            Assert.True(stage.IsSuccessful);
        }
    }

    /// <summary>
    /// The rules of the auto-tune's own stages and engine, run over a small machine of the tests' own (the
    /// ITuningFunctions the stages take) and a stress test stage whose result the machine's value decides (the
    /// IAutoTuneStageTest they take): no server is needed.
    /// </summary>
    public class AutoTuneStageTests
    {
        private static readonly NormativeTaskTimes Times = new NormativeTaskTimes { ApplyCommitTime = 15, RebootTime = 480 };
        private const ItemId Ratio = ItemId.TURBO_MODE_ONE_CORE_MAX_RATIO;
        private const ItemId Memory = ItemId.MEMORY_FREQUENCY;

        private IAutoTuneState NewState(Machine machine, int attempts)
        {
            return (IAutoTuneState)AutoTuneTests.Create("AbstractAutoTuneEngine+StateObject", null, machine, attempts);
        }

        private IAutoTuneScriptEngine NewEngine(Machine machine, int attempts, params IAutoTuneStage[] script)
        {
            // the handler the engine runs under sets up the top-level author of the session log
            AutoTuneTests.Create("AutoTuningHandler");
            IAutoTuneScriptEngine engine = (IAutoTuneScriptEngine)AutoTuneTests.Create("AutoTuneEngine", machine);
            engine.Script = script;
            engine.State = NewState(machine, attempts);
            // as after a resume: a first start logs the service program's version, which the test host does not have
            engine.State.SnapshotAtStart = machine.GetSystemStateSnapshot(false);
            return engine;
        }

        private IAutoTuneStageSet NewSet(Machine machine, ItemId item, decimal value, decimal stableUpTo)
        {
            int index = machine.Settings[item].SupportedValues.IndexOf(value);
            return (IAutoTuneStageSet)AutoTuneTests.Create("TuningStageSet", true, false, Times, item, machine, SetOperations.Absolute, (int?)index,
                                                   null, null, new StressTest(machine, item, stableUpTo), false);
        }

        private static void Run(IAutoTuneStage stage, IAutoTuneState state, uint number)
        {
            stage.AssignID(new List<uint> { 1 }, number);
            stage.Method(state);
        }

        /// <summary>
        /// A live setting is applied untested, stress tested, and kept and committed if the test passes; if it fails,
        /// the original value is applied back and the stage ends failed, with nothing committed.
        /// </summary>
        [Theory]
        [InlineData(40, true, 38)]
        [InlineData(37, false, 35)]
        public void A_Set_Stage_Keeps_A_Value_That_Passes_Its_Stress_Test_And_Rolls_Back_One_That_Fails(int stableUpTo, bool passes, int kept)
        {
            var machine = new Machine();
            IAutoTuneState state = NewState(machine, 3);
            IAutoTuneStageSet stage = NewSet(machine, Ratio, 38, stableUpTo);

            Run(stage, state, 1);

            Assert.Equal(new IComparable[] { 38m }, machine.StressTested);
            Assert.True(stage.IsStageDone);
            Assert.False(stage.RebootRequested);
            Assert.Equal(passes, stage.IsSuccessful);
            Assert.Equal((decimal)kept, machine.Settings[Ratio].Value);
            Assert.Equal((decimal)kept, stage.LastStableValue);
            Assert.Equal((decimal)kept, state.WorkingValues[Ratio]);
            Assert.Equal((decimal)kept, machine.Settings[Ratio].Committed);
        }

        /// <summary>
        /// A step stage raises a live setting by up to its step size while the stress test passes; a failed step is
        /// rolled back and the next one tried between the last value that passed and the one that failed.
        /// </summary>
        [Fact]
        public void A_Step_Stage_Raises_A_Setting_Until_Its_Stress_Test_Fails_And_Keeps_The_Last_Stable_Value()
        {
            var machine = new Machine();
            IAutoTuneState state = NewState(machine, 3);
            var stage = (IAutoTuneStageSetting)AutoTuneTests.Create("TuningStageStep", false, Times, Ratio, machine, 2, 2, 0, null, null,
                                                         new StressTest(machine, Ratio, 38), TimeSpan.Zero, false);

            Run(stage, state, 1);

            Assert.Equal(new IComparable[] { 37m, 39m, 38m }, machine.StressTested);
            Assert.True(stage.IsStageDone);
            Assert.True(stage.IsSuccessful);
            Assert.Equal(38m, stage.LastStableValue);
            Assert.Equal(38m, machine.Settings[Ratio].Value);
            Assert.Equal(38m, state.WorkingValues[Ratio]);
        }

        /// <summary>
        /// A step stage on a setting already at its highest supported value has no step to take: it ends, unsuccessful,
        /// without a stress test and with the value unchanged.
        /// </summary>
        [Fact]
        public void A_Step_Stage_On_A_Setting_At_Its_Highest_Value_Ends_Without_A_Stress_Test()
        {
            var machine = new Machine();
            machine.Settings[Ratio].Value = 57m;
            IAutoTuneState state = NewState(machine, 3);
            var stage = (IAutoTuneStageSetting)AutoTuneTests.Create("TuningStageStep", false, Times, Ratio, machine, 2, 2, 0, null, null,
                                                         new StressTest(machine, Ratio, 60), TimeSpan.Zero, false);

            Run(stage, state, 1);

            Assert.True(stage.IsStageDone);
            Assert.False(stage.IsSuccessful);
            Assert.Empty(machine.StressTested);
            Assert.Equal(57m, machine.Settings[Ratio].Value);
        }

        /// <summary>
        /// A setting that needs a reboot is committed untested and the session stops for the reboot; saved and loaded
        /// again as at the next service start, it finds the value booted, stress tests it and completes.
        /// </summary>
        [Fact]
        public void A_Reboot_Required_Setting_Is_Committed_And_The_Session_Resumes_After_The_Reboot()
        {
            var machine = new Machine();
            IAutoTuneScriptEngine engine = NewEngine(machine, 3, NewSet(machine, Memory, 1600, 2133));

            Assert.Null(engine.Start());
            Assert.True(engine.RebootRequested);
            Assert.Equal(1333m, machine.Settings[Memory].Value);
            Assert.Equal(1600m, machine.Settings[Memory].Committed);
            Assert.Empty(machine.StressTested);

            machine.Reboot();
            var formatter = new BinaryFormatter();
            using (var saved = new MemoryStream())
            {
                formatter.Serialize(saved, engine);
                saved.Position = 0;
                engine = (IAutoTuneScriptEngine)formatter.Deserialize(saved);
            }
            engine.RestorePostDeserialize(machine);

            Assert.True(engine.Start());
            Assert.False(engine.RebootRequested);
            Assert.True(engine.State.AutoTuneSuccess);
            Assert.Equal(new IComparable[] { 1600m }, machine.StressTested);
            Assert.Equal(1600m, machine.Settings[Memory].Value);
            Assert.Contains(engine.State.AutoTuningLog, l => l.ToString().EndsWith("The system booted with the expected configuration values."));
        }

        /// <summary>
        /// When the machine keeps booting with other values than expected even after the last stable ones were restored,
        /// the session restarts its script. A session has a number of runs (here 2: the first and one restart); when a
        /// restart finds none left, the session stops failed.
        /// </summary>
        [Fact]
        public void A_Session_That_Keeps_Booting_Unstable_Stops_When_Its_Runs_Are_Used_Up()
        {
            var machine = new Machine { BootsUnexpected = true };
            IAutoTuneScriptEngine engine = NewEngine(machine, 2, (IAutoTuneStage)AutoTuneTests.Create("TuningStageReboot", false, Times));

            var results = new List<bool?>();
            do
            {
                results.Add(engine.Start());
            }
            while (results.Last() == null && results.Count < 6);

            // boots: restore (reboot), restart (its reboot stage), restore (reboot), no run left
            Assert.Equal(new bool?[] { null, null, null, false }, results);
            Assert.Equal(2, engine.State.AutoTuningLog.Count(l => l.ToString().Contains("Restarting auto tuning.")));
            Assert.Equal(1, engine.State.AutoTuningLog.Count(l => l.ToString().EndsWith("Script has been successfully reset.")));
            Assert.Contains(engine.State.AutoTuningLog, l => l.ToString().EndsWith("No more attempts can be made for this auto tuning session."));
            Assert.False(engine.State.AutoTuneSuccess);
            Assert.NotNull(engine.State.TimeScriptCompleted);
        }

        /// <summary>
        /// The tests' machine: a live turbo ratio and a memory frequency that needs a reboot. A value applied is live at
        /// once; one committed is what the next boot starts from (a live setting's commit is live at once too).
        /// </summary>
        private sealed class Machine : ITuningFunctions
        {
            public readonly Dictionary<ItemId, Setting> Settings = new Dictionary<ItemId, Setting>
            {
                { ItemId.TURBO_MODE_ONE_CORE_MAX_RATIO, new Setting(false, 35, Enumerable.Range(34, 24).Select(v => (decimal)v)) },
                { ItemId.MEMORY_FREQUENCY, new Setting(true, 1333, new decimal[] { 1066, 1333, 1600, 1866, 2133 }) },
            };

            /// <summary>The values the stress tests ran at.</summary>
            public readonly List<IComparable> StressTested = new List<IComparable>();

            /// <summary>Whether the machine boots with other values than were committed (an unstable configuration).</summary>
            public bool BootsUnexpected { get; set; }

            public void Reboot()
            {
                foreach (Setting setting in Settings.Values)
                {
                    setting.Value = setting.ValueOnBoot = setting.Committed;
                }
            }

            public bool SetValue(ItemId item_id, bool apply, SetOperations operation, int? offset, out bool rebootRequired, out IDictionary<ItemId, IComparable> changeList)
            {
                Setting setting = Settings[item_id];
                IComparable value = setting.SupportedValues[offset.Value];
                if (!apply)
                {
                    setting.Committed = value;
                }
                if (apply || !setting.IsRebootRequired)
                {
                    setting.Value = value;
                }
                rebootRequired = !apply && setting.IsRebootRequired;
                changeList = new Dictionary<ItemId, IComparable> { { item_id, value } };
                return true;
            }

            public bool IsAlignedToState(IDictionary<ItemId, IComparable> values, out IDictionary<ItemId, IComparable> difference)
            {
                difference = values.Where(v => BootsUnexpected || Settings[v.Key].Value.CompareTo(v.Value) != 0)
                                   .ToDictionary(v => v.Key, v => Settings[v.Key].Value);
                return difference.Count == 0;
            }

            public bool AlignToState(IDictionary<ItemId, IComparable> values, out bool rebootRequired, out IDictionary<ItemId, IComparable> changeList)
            {
                rebootRequired = values.Any(v => Settings[v.Key].IsRebootRequired) && BootsUnexpected;
                changeList = new Dictionary<ItemId, IComparable>(values);
                foreach (KeyValuePair<ItemId, IComparable> value in values)
                {
                    Settings[value.Key].Committed = value.Value;
                }
                return true;
            }

            public IInitializedSetting RetrieveParameter(ItemId item_id)
            {
                Setting setting;
                Settings.TryGetValue(item_id, out setting);
                return setting;
            }

            public IList<ItemId> GetSupportedItemIds()
            {
                return Settings.Keys.ToList();
            }

            public IComparable GetLastCommittedValue(ItemId id)
            {
                return Settings[id].Committed;
            }

            public IComparable GetDefaultValue(ItemId id)
            {
                return Settings[id].SystemDefaultValue;
            }

            public SerializableDictionary<string, IComparable> GetSystemStateSnapshot(bool snapshot_on_next_boot)
            {
                return new SerializableDictionary<string, IComparable>(Settings.ToDictionary(s => ItemIdUtil.GetNonReservedName(s.Key), s => s.Value.Value));
            }

            public bool TranslateVoltageLevel(ConfigurableVoltages voltage, int index, out KnobID knob, out IValue value)
            {
                knob = null;
                value = null;
                return false;
            }

            public IProfile GetCurrentStateProfile() { return null; }
            public void RegisterWatchdogTimerObject(object obj, WatchDogTimerPingDelegate wdt_ping_method) { }
            public void UnregisterWatchdogTimerObject(object obj) { }
            public void EnableSystemBootWithWdtEnabled() { }
            public bool RestoreSystemDefaults() { return false; }
            public bool RestoreStateAtStart(IAutoTuneState state) { return false; }
        }

        /// <summary>A setting of the tests' machine: one of a set of supported values.</summary>
        private sealed class Setting : IInitializedDiscreteSetting
        {
            public Setting(bool rebootRequired, decimal value, IEnumerable<decimal> supported)
            {
                IsRebootRequired = rebootRequired;
                ApplySupported = !rebootRequired;
                CommitSupported = true;
                Value = Committed = ValueOnBoot = SystemDefaultValue = value;
                SupportedValues = supported.Cast<IComparable>().ToList().AsReadOnly();
            }

            public IComparable Value { get; set; }
            public IComparable Committed { get; set; }
            public IComparable SystemDefaultValue { get; set; }
            public IComparable ValueOnBoot { get; set; }
            public IComparable HardwareControlledModeValue { get; set; }
            public bool ApplySupported { get; set; }
            public bool CommitSupported { get; set; }
            public bool IsRebootRequired { get; private set; }
            public ReadOnlyCollection<IComparable> SupportedValues { get; private set; }
            public bool HardwareControlledModeRequiresReboot { get { return false; } }
            public ushort Precision { get { return 0; } }
            public SettingModes Mode { get { return SettingModes.Discrete; } }
            public bool IsValueWritable { get { return true; } }
            public Type DataType { get { return typeof(decimal); } }
            public ParameterConstraintTypes ConstraintType { get { return ParameterConstraintTypes.DiscreteSet; } }
            public event DelegatePropertyChanged<IParameterReader, IComparable> OnValueChanged { add { } remove { } }
            public event DelegatePropertyChanged<IParameterInput, bool> OnIsValueWritableChanged { add { } remove { } }
            public void UnionSupportedValues(ReadOnlyCollection<IComparable> values) { throw new NotSupportedException(); }
            public object Clone() { return MemberwiseClone(); }
        }

        /// <summary>
        /// A stress test stage that passes while the machine's setting is at most a given value, and records the value
        /// it ran at. It is saved with the session like the auto-tune's own stages.
        /// </summary>
        [Serializable]
        private sealed class StressTest : IAutoTuneStageTest
        {
            private readonly ItemId m_item;
            private readonly decimal m_stableUpTo;
            [NonSerialized]
            private Machine m_machine;
            private bool m_done;
            private bool m_passed;

            public StressTest(Machine machine, ItemId item, decimal stableUpTo)
            {
                m_machine = machine;
                m_item = item;
                m_stableUpTo = stableUpTo;
            }

            private StressTest(SerializationInfo info, StreamingContext context)
            {
                m_item = (ItemId)info.GetValue("item", typeof(ItemId));
                m_stableUpTo = info.GetDecimal("stableUpTo");
            }

            public void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                info.AddValue("item", m_item);
                info.AddValue("stableUpTo", m_stableUpTo);
            }

            public AutoTuneStageMethod Method
            {
                get
                {
                    return state =>
                    {
                        IComparable value = m_machine.Settings[m_item].Value;
                        m_machine.StressTested.Add(value);
                        m_passed = (decimal)value <= m_stableUpTo;
                        m_done = true;
                    };
                }
            }

            public void RestoreState(ITuningFunctions tuning_functions) { m_machine = (Machine)tuning_functions; }
            public object Clone() { return new StressTest(m_machine, m_item, m_stableUpTo); }
            public IAutoTuneStageTest Clone(TimeSpan test_time) { return new StressTest(m_machine, m_item, m_stableUpTo); }
            public void Reset(IAutoTuneState state) { m_done = m_passed = false; }
            public string Message { get { return "Stress test"; } }
            public bool RebootRequested { get { return false; } }
            public bool IsStageDone { get { return m_done; } }
            public bool IsSuccessful { get { return m_passed; } }
            public bool IsOptional { get { return false; } }
            public bool IsCritical { get { return false; } }
            public int TaskIndex { get { return 0; } }
            public ReadOnlyCollection<string> KnownTaskDescriptions { get { return new List<string>().AsReadOnly(); } }
            public int EstimatedTotalTaskCount { get { return 0; } }
            public TimeSpan? EstimatedTotalTime { get { return TimeSpan.FromSeconds(60); } }
            public TimeSpan? EstimatedTimeRemaining { get { return EstimatedTotalTime; } }
            public DateTime? TimeStarted { get { return null; } }
            public ReadOnlyCollection<uint> ID { get { return new List<uint>().AsReadOnly(); } }
            public event DelegateTaskProgressUpdate OnTaskInfoUpdated { add { } remove { } }
            public TimeSpan GetTaskTime(int task_index) { return TimeSpan.Zero; }
            public DateTime? GetTaskTimeStarted(int task_index) { return null; }
            public void GetCompletionInfoMostInnerUnCompletedTask(out TimeSpan elapsed, out TimeSpan total) { elapsed = total = TimeSpan.Zero; }
            public void IncreaseTimeRemaining(TimeSpan time_increase) { }
            public void AssignID(ICollection<uint> parent_id, uint order_within_parent) { }
        }
    }
}
