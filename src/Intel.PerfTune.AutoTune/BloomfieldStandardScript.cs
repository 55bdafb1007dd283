/*
 * Builds automatic overclocking scripts for three specific processor types. Initialize checks the
 * processor type. It then registers the offered tuning times and voltage specifications with
 * localized metadata, and reads a registry flag that shortens test times. GenerateScript maps the
 * chosen tuning-time ID and voltage-spec ID back to private enums through dictionaries filled
 * during Initialize, so Initialize must have succeeded first. GenerateScriptStages appends stages
 * in a fixed order: restore defaults, a stress-test gate, voltage and load-line raises, turbo
 * ratio tuning, host clock tuning and a final reboot. Each tuning helper first queries the tuning
 * functions for a setting and adds no stage when that setting is absent or read-only, so the
 * script shrinks to what the hardware allows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Intel.Utilities;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PlatformDetection;
using Intel.GenericParameters;
using Intel.GenericParameters.Input;
using Intel.PerfTune.Metadata;
using Intel.PerfTune.CommonDefs;

namespace Intel.PerfTune.AutoTune
{
    /// <summary>
    /// TuningFunctions, TaskTimes and the stage factory helpers used unqualified below come from
    /// the base class. The lookup dictionaries are per instance, so each instance is meant to be
    /// initialized once and then used to generate scripts.
    /// </summary>
    internal sealed class BloomfieldStandardScript : AbstractScriptGenerator
    {
        #region Built-In Enumerations

        /// <summary>
        /// Spec limits choices in the UI - translated to what is actually put in the generated script.
        /// </summary>
        private enum SpecLimits
        {
            /// <summary>
            /// Limits the processor within spec limits - most conservative tuning.
            /// </summary>
            WithinSpec,

            /// <summary>
            /// Allow the user to overclock within spec limits - somewhat conservative tuning.
            /// </summary>
            SlightlyOverSpec,

            /// <summary>
            /// Allow the user to overclock out of spec limits - most aggressive tuning.
            /// </summary>
            AggressivelyOverSpec
        }

        /// <summary>
        /// Duration choices in the UI - translated to what is actually put in the generated script.
        /// </summary>
        private enum ScriptLength
        {
            /// <summary>
            /// Tune for a short period of time.
            /// </summary>
            Short,

            /// <summary>
            /// Tune for a moderate period of time.
            /// </summary>
            Medium,

            /// <summary>
            /// Tune for a long period of time.
            /// </summary>
            Long,

            /// <summary>
            /// Tune for a longest period of time.
            /// </summary>
            Longest
        }

        /// <summary>
        /// Kinds of localized metadata looked up for the script's choices.
        /// </summary>
        enum MetadataType
        {
            /// <summary>
            /// The member name is formatted into the second segment of each localization ID by
            /// GetMetadata, so renaming a member changes every key looked up for it.
            /// </summary>
            TuningTime,
            VoltageSpec,
        };

        /// <summary>
        /// GetMetadata enumerates every member, so each member adds one entry, keyed by its own
        /// name, to every metadata dictionary built for a choice.
        /// </summary>
        enum MetadataItem
        {
            Name,
            Description,
        };

        #endregion

        #region Constants

        /// <summary>
        /// Identifier of the script generator algorithm.
        /// </summary>
        private const string ScriptIdentifier = "NehalemStandardScript";
        /// <summary>
        /// Wrapped in a Category, and ScriptIdentifier in an AutoTuneID, when Initialize builds the
        /// descriptor.
        /// </summary>
        private const string ScriptCategory = "AutoTune.Script.Nehalem";

        // Internal identifiers required for XML serialization to the settings file, so easier for user to figure this version from later versions
        private const string ShortTuningTimeIdentifier = "TuningTimeShort";
        private const string MediumTuningTimeIdentifier = "TuningTimeMedium";
        private const string LongTuningTimeIdentifier = "TuningTimeLong";
        private const string LongestTuningTimeIdentifier = "TuningTimeLongest";
        private const string WithinSpecVoltageIdentifier = "WithinSpec";
        private const string SlightlyOverSpecVoltageIdentifier = "SlightlyOverSpec";
        private const string AggressivelyOverSpecVoltageIdentifier = "AggressivelyOverSpec";

        // Localization
        private const string L10N_MetadataID = "AutoTune.NhlmStdScript.{0}.{1}.{2}";

        private const bool PerformInitialRestoreToDefaults = true;
        private const bool TurboModeAutoTuneEnabled = true;
        private const bool TurboModeOneCoreBump = true;
        private const bool HostClockAutoTuneEnabled = true;
        private const bool OverrideVRCurrentLimiter = true;
        private const bool AdjustTurboTdcTdp = true;
        /// <summary>
        /// Used as the aggressive voltage multiplier in CreateVoltageSetStep, against the literal
        /// 0.075 for the slight option.
        /// </summary>
        private const double UncappedVoltageIncreasePercentage = 0.15d;
        /// <summary>
        /// Passed as the first step size of each turbo stepping stage built by
        /// CreateTurboModeSteppingStage.
        /// </summary>
        private const int TurboMaxStepSize = 2;

        // Testing settings
        private const double TestGateTime = 450;
        /// <summary>
        /// Replaces the 450-second gate when debug mode is on, and is also used as the Short host
        /// clock stress test time in debug mode.
        /// </summary>
        private const double TestGateTimeDebug = 30;

        // TDC/TDP baseline increases
        private const double TdcTdpAdjustAmountSlightlyOverSpec = 0.075f;
        /// <summary>
        /// Added to 1 in CreateTdcTdpAdjustStages, giving load-line targets of 107.5% or 115% of
        /// the system default.
        /// </summary>
        private const double TdcTdpAdjustAmountAggressivelyOverSpec = 0.150f;

        // Turbo Tuning Times
        private const int TurboTuneTimeShort = (60 * 30);
        /// <summary>
        /// Values are seconds (30, 90 and 270 minutes) converted with TimeSpan.FromSeconds; Longest
        /// has no constant and uses Int32.MaxValue seconds instead.
        /// </summary>
        private const int TurboTuneTimeMedium = (60 * 90);
        private const int TurboTuneTimeLong = (60 * 270);

        // Host Clock Tuning Times
        private const int HostClockTuneTimeShort = (60 * 30);
        /// <summary>
        /// Same 30, 90 and 270 minute durations as the turbo stage, chosen by a separate switch in
        /// GenerateScriptStages.
        /// </summary>
        private const int HostClockTuneTimeMedium = (60 * 90);
        private const int HostClockTuneTimeLong = (60 * 270);

        // Turbo tuning safety margins
        private const int TurboTuneMarginShort = 1;
        /// <summary>
        /// Integer margins handed to the turbo stepping stage; only Longest drops to 0.
        /// </summary>
        private const int TurboTuneMarginMedium = 1;
        private const int TurboTuneMarginLong = 1;
        private const int TurboTuneMarginLongest = 0;

        // Host clock tuning safety margins
        private const float HostClockTuneMarginShort = 0.045f;
        /// <summary>
        /// Fractional margins handed to the host clock step, shrinking from 4.5% to 3% as the
        /// tuning time grows.
        /// </summary>
        private const float HostClockTuneMarginMedium = 0.04f;
        private const float HostClockTuneMarginLong = 0.035f;
        private const float HostClockTuneMarginLongest = 0.03f;

        // Turbo tuning test times
        private const int TurboTuneTestTimeDebug = 20;
        /// <summary>
        /// Stress test seconds per turbo step: 3, 6, 12 and 24 minutes; the debug value replaces
        /// only the Short one.
        /// </summary>
        private const int TurboTuneTestTimeShort = (60 * 3);
        private const int TurboTuneTestTimeMedium = (60 * 6);
        private const int TurboTuneTestTimeLong = (60 * 12);
        private const int TurboTuneTestTimeLongest = (60 * 24);

        // Host clock tuning test times
        private const int HostClockTuneTestTimeDebug = 30;
        /// <summary>
        /// Stress test seconds per host clock step: 4, 8, 16 and 32 minutes, doubling with each
        /// longer option.
        /// </summary>
        private const int HostClockTuneTestTimeShort = (60 * 4);
        private const int HostClockTuneTestTimeMedium = (60 * 8);
        private const int HostClockTuneTestTimeLong = (60 * 16);
        private const int HostClockTuneTestTimeLongest = (60 * 32);

        // Host clock tuning step size as percentage of the total range.
        // 0.35 is chosen over 0.334 to improve performance in the general case. More steps == longer tuneup
        private const double HostClockStepPercentageApplySupported = 0.35d;
        /// <summary>
        /// Passed to GetMaxStepSize for the second step size given to the host clock step.
        /// </summary>
        private const double HostClockStepPercentageApplyUnsupported = 0.01d;

        // Number of host clock settings values that require reboot and cannot be applied quickly
        private const int HostClockValuesRequiringReboot = 6;

        #endregion

        #region Private Fields

        /// <summary>
        /// Filled by InitializeTuningTimes and read by TranslateScriptLength; maps each offered ID
        /// back to the enum the stage builder switches on.
        /// </summary>
        private Dictionary<TuningTimeID, ScriptLength> AvailableTuningTimes = new Dictionary<TuningTimeID, ScriptLength>();
        /// <summary>
        /// Filled by InitializeVoltageSpecs and read by TranslateVoltageSpec.
        /// </summary>
        private Dictionary<VoltageSpecID, SpecLimits> AvailableVoltageSpecs = new Dictionary<VoltageSpecID, SpecLimits>();
        /// <summary>
        /// Resolved in Initialize before any metadata is built; GetMetadata depends on it.
        /// </summary>
        private IMetadataManager MetadataManager;
        /// <summary>
        /// Set only in Initialize, when the registry value is the string "1"; shortens the test
        /// gates and the Short-length stress tests.
        /// </summary>
        bool isDebugMode = false;

        #endregion

        #region Overriden Properties

        /// <summary>
        /// Assigned in Initialize only when the base call and the processor type check both pass.
        /// </summary>
        public override IAutoTune AutoTuneDescriptor { get; protected set; }

        #endregion

        #region Overriden Methods

        public override bool Initialize(ITuningFunctions tuningFunctions, ProcessorType processorType)
        {
            // The base result is combined with the processor type check; a false result skips
            // descriptor setup, but the debug flag below is still read.
            bool retVal = base.Initialize(tuningFunctions, processorType);

            // This script can only work on Lynnfield, Clarkdale, and Bloomfield processors
            retVal = retVal && (processorType == ProcessorType.Lynnfield || processorType == ProcessorType.Clarkdale || processorType == ProcessorType.Bloomfield);

            if (retVal)
            {
                // Must be resolved before InitializeTuningTimes and InitializeVoltageSpecs run,
                // since both build localized metadata through it.
                MetadataManager = IoC.Resolve<IMetadataManager>();
                AutoTuneData descriptor = new AutoTuneData();
                descriptor.ID = new AutoTuneID(ScriptIdentifier);
                descriptor.Category = new Category(ScriptCategory);
                descriptor.Metadata = new Dictionary<string, string>();
                descriptor.Configuration = null;
                // Each initializer also fills its private dictionary with Dictionary.Add, which
                // throws ArgumentException if an equal ID is already present.
                descriptor.TuningTimes = InitializeTuningTimes();
                descriptor.VoltageSpecifications = InitializeVoltageSpecs();
                AutoTuneDescriptor = descriptor;
            }
			
			try
			{
				// When the key or value is absent, control either ends in the catch below or sees
				// a null value, and isDebugMode stays false in both cases.
				Microsoft.Win32.RegistryKey xtuKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Intel\XTUservice");
				// The as-string cast yields null for a value stored under a non-string registry
				// type such as a DWORD, so only a string "1" enables debug mode.
				string value = xtuKey.GetValue(@"ATDebug") as string;
				if(value != null && value == "1")
				{
					isDebugMode = true;
				}
			}
			catch(Exception ex)
			{
				// Failure to read the flag is only logged; it never changes the returned
				// initialization result.
				Logger.TraceError("Exception occurred reading ATDebug setting: " + ex.ToString());
			}

            return retVal;
        }

        /// <summary>
        /// Builds one dictionary per choice with one entry per MetadataItem member. Example:
        /// TuningTime and "Short" give the IDs AutoTune.NhlmStdScript.TuningTime.Short.Name and
        /// AutoTune.NhlmStdScript.TuningTime.Short.Description, stored under the keys "Name" and
        /// "Description".
        /// </summary>
        private IDictionary<string, string> GetMetadata(MetadataType type, string subItem)
        {
            Dictionary<string, string> voltageSpecMetadata = new Dictionary<string,string>();
            foreach (MetadataItem item in Enum.GetValues(typeof(MetadataItem)))
            {
                // String.Format renders both enum arguments as their member names, so the ID
                // depends on how the enum members are spelled.
                string id = String.Format(L10N_MetadataID, type, subItem, item);
                // Indexer assignment overwrites instead of throwing, and enum member names are
                // distinct, so each item yields exactly one entry.
                voltageSpecMetadata[item.ToString()] = MetadataManager.L10nLookup(id);
            }
            return voltageSpecMetadata;
        }

        /// <summary>
        /// The SpecLimits member name, such as SlightlyOverSpec, fills the middle segment of the
        /// localization ID.
        /// </summary>
        private IDictionary<string, string> GetVoltageSpecMetadata(SpecLimits spec)
        {
            return GetMetadata(MetadataType.VoltageSpec, spec.ToString());
        }

        /// <summary>
        /// The ScriptLength member name, such as Medium, fills the middle segment of the
        /// localization ID.
        /// </summary>
        private IDictionary<string, string> GetTuningTimeMetadata(ScriptLength scriptLen)
        {
            return GetMetadata(MetadataType.TuningTime, scriptLen.ToString());
        }

        /// <summary>
        /// Registers all three voltage choices in the order WithinSpec, SlightlyOverSpec,
        /// AggressivelyOverSpec. The returned list goes to the descriptor, while the dictionary
        /// lets TranslateVoltageSpec map the chosen ID back to its enum.
        /// </summary>
        private IList<IVoltageSpecification> InitializeVoltageSpecs()
        {
            List<IVoltageSpecification> availableVoltageSpecs = new List<IVoltageSpecification>();

            VoltageSpecData voltageSpecData = null;

            voltageSpecData = new VoltageSpecData();
            voltageSpecData.ID = new VoltageSpecID(WithinSpecVoltageIdentifier);
            voltageSpecData.Metadata = this.GetVoltageSpecMetadata(SpecLimits.WithinSpec);
            availableVoltageSpecs.Add(voltageSpecData);
            AvailableVoltageSpecs.Add(voltageSpecData.ID, SpecLimits.WithinSpec);

            voltageSpecData = new VoltageSpecData();
            voltageSpecData.ID = new VoltageSpecID(SlightlyOverSpecVoltageIdentifier);
            voltageSpecData.Metadata = this.GetVoltageSpecMetadata(SpecLimits.SlightlyOverSpec);
            availableVoltageSpecs.Add(voltageSpecData);
            AvailableVoltageSpecs.Add(voltageSpecData.ID, SpecLimits.SlightlyOverSpec);

            voltageSpecData = new VoltageSpecData();
            voltageSpecData.ID = new VoltageSpecID(AggressivelyOverSpecVoltageIdentifier);
            voltageSpecData.Metadata = this.GetVoltageSpecMetadata(SpecLimits.AggressivelyOverSpec);
            availableVoltageSpecs.Add(voltageSpecData);
            AvailableVoltageSpecs.Add(voltageSpecData.ID, SpecLimits.AggressivelyOverSpec);

            return availableVoltageSpecs;
        }

        /// <summary>
        /// Registers Short, Medium and Long with estimated ranges of 20–90, 60–180 and 120–240
        /// minutes. GenerateScriptStages does not read these estimates; its stage durations come
        /// from the constants.
        /// </summary>
        private IList<ITuningTime> InitializeTuningTimes()
        {
            List<ITuningTime> availableTuningTimes = new List<ITuningTime>();

            TuningTimeData tuneTime = null;

            tuneTime = new TuningTimeData();
            tuneTime.ID = new TuningTimeID(ShortTuningTimeIdentifier);
            tuneTime.LowEstimate = TimeSpan.FromMinutes(20);
            tuneTime.HighEstimate = TimeSpan.FromMinutes(90);
            tuneTime.Metadata = this.GetTuningTimeMetadata(ScriptLength.Short);
            availableTuningTimes.Add(tuneTime);
            AvailableTuningTimes.Add(tuneTime.ID, ScriptLength.Short);

            tuneTime = new TuningTimeData();
            tuneTime.ID = new TuningTimeID(MediumTuningTimeIdentifier);
            tuneTime.LowEstimate = TimeSpan.FromMinutes(60);
            tuneTime.HighEstimate = TimeSpan.FromMinutes(180);
            tuneTime.Metadata = this.GetTuningTimeMetadata(ScriptLength.Medium);
            availableTuningTimes.Add(tuneTime);
            AvailableTuningTimes.Add(tuneTime.ID, ScriptLength.Medium);

            tuneTime = new TuningTimeData();
            tuneTime.ID = new TuningTimeID(LongTuningTimeIdentifier);
            tuneTime.LowEstimate = TimeSpan.FromMinutes(120);
            tuneTime.HighEstimate = TimeSpan.FromMinutes(240);
            tuneTime.Metadata = this.GetTuningTimeMetadata(ScriptLength.Long);
            availableTuningTimes.Add(tuneTime);
            AvailableTuningTimes.Add(tuneTime.ID, ScriptLength.Long);

            return availableTuningTimes;
        }

        /// <summary>
        /// The container is created before the stages because CreateVoltageSetStep records voltage
        /// limits on it while the stage list is being assembled; the list is attached afterwards.
        /// </summary>
        public override IAutoTuneScript GenerateScript(TuningTimeID tuningTime, VoltageSpecID voltageSpec, IDictionary<ParamID, ValueID> config)
        {
            AutoTuneScriptContainer autoTuneScript = new AutoTuneScriptContainer();
            autoTuneScript.Script = GenerateScriptStages(tuningTime, voltageSpec, autoTuneScript);
            return autoTuneScript;
        }

        #endregion

        #region Private Methods

        private IList<IAutoTuneStage> GenerateScriptStages(TuningTimeID tuningTime, VoltageSpecID voltageSpec, IAutoTuneScript script)
        {
            List<IAutoTuneStage> stages = new List<IAutoTuneStage>();

            // Both translations index the dictionaries filled in Initialize; an ID not registered
            // there makes the indexer throw KeyNotFoundException.
            ScriptLength scriptLen = TranslateScriptLength(tuningTime);
            SpecLimits voltSpecs = TranslateVoltageSpec(voltageSpec);

            // Test stages
            IAutoTuneStageTest cpuStressTest = CreateClonableTestStage(TestingModes.Cpu);
            // The CPU-only test drives turbo tuning, while the collection holding both tests
            // drives the test gates and host clock tuning.
            IAutoTuneStageTest memStressTest = CreateClonableTestStage(TestingModes.CpuMemory);
            // Each use of this collection calls Clone with the duration that particular stage
            // needs.
            TuningStageTestCollection shortStressTest = new TuningStageTestCollection(false, TaskTimes);
            shortStressTest.Tests.Add(cpuStressTest);
            shortStressTest.Tests.Add(memStressTest);

            //
            // Stage 1: Restore defaults. Performed at the start so we get a true system default state before we start monkeying
            //
            stages.AddRange(this.CreateRestoreDefaultsStage());

            //
            // Stage 2: Perform initial test gate
            //
            double testTime = TestGateTime;
			// Debug mode cuts the gate from 450 to 30 seconds, and the same testTime is reused for
			// the retest gate further down.
			if (isDebugMode)
			{
				testTime = TestGateTimeDebug;
			}
            stages.AddRange(this.CreateTestGateStage(shortStressTest.Clone(TimeSpan.FromSeconds(testTime)), false));

            //
            // Stage 3: Set VR current limiter before boosting voltage - this can save some time later
            //
            stages.AddRange(this.CreateSetStepIfExists(ItemId.VRCurrentHandler, true));

            //
            // Stage 4: If within our upper voltage limits, boost voltages.
            //
            if (voltSpecs != SpecLimits.WithinSpec)
            {
                // Runs only for the two over-spec choices; each call records a voltage limit for
                // its own voltage in the script container.
                stages.AddRange(this.CreateVoltageSetStep(ConfigurableVoltages.CpuVoltageOffset, voltSpecs, script));
                stages.AddRange(this.CreateVoltageSetStep(ConfigurableVoltages.UncoreVoltageOffset, voltSpecs, script));
                stages.AddRange(this.CreateVoltageSetStep(ConfigurableVoltages.MemoryFrequencyVoltageOffset, voltSpecs, script));
            }

            //
            // Stage 5: Retest before tuning out-of-spec TDP & TDC values
            //
            stages.AddRange(this.CreateSetStepIfExists(ItemId.IoAcLoadlineError, true));

            //
            // Special-case for D57184 Force enabling MTEDP after D40776
            //
            if (IsLockedPart())
            {
                // Added only when IsLockedPart finds RatioOverrideEnable missing or read-only.
                stages.AddRange(this.CreateSetStepIfExists(ItemId.MaxTurboEnablementSupport, true));
            }

            // Load-line stages are added for every spec, including WithinSpec, where the
            // multiplier works out to 1 and the targets equal the defaults.
            stages.AddRange(this.CreateTdcTdpAdjustStages(voltSpecs));
            if (voltSpecs != SpecLimits.WithinSpec)
            {
                // The retest gate runs only after voltages were raised, using the same gate length
                // as the first gate.
                stages.AddRange(this.CreateTestGateStage(shortStressTest.Clone(TimeSpan.FromSeconds(testTime)), true));
            }

            //
            // Stage 6: If turbo mode auto-tune is enabled, calculate & apply a max turbo multiplier
            //
            TimeSpan tuningStageTime, stressTestTime;
            // Each case sets the stage time, stress test time and margin; the throwing default
            // lets the compiler treat both TimeSpans as assigned after the switch.
            int maxTurboTestMargin = 0;
            switch (scriptLen)
            {
                case ScriptLength.Short:
                    tuningStageTime = TimeSpan.FromSeconds(TurboTuneTimeShort);
                    stressTestTime = TimeSpan.FromSeconds(TurboTuneTestTimeShort);
                    if (isDebugMode)
                    {
                        stressTestTime = TimeSpan.FromSeconds(TurboTuneTestTimeDebug);
                    }
                    maxTurboTestMargin = TurboTuneMarginShort;
                    break;
                case ScriptLength.Medium:
                    tuningStageTime = TimeSpan.FromSeconds(TurboTuneTimeMedium);
                    stressTestTime = TimeSpan.FromSeconds(TurboTuneTestTimeMedium);
                    maxTurboTestMargin = TurboTuneMarginMedium;
                    break;
                case ScriptLength.Long:
                    tuningStageTime = TimeSpan.FromSeconds(TurboTuneTimeLong);
                    stressTestTime = TimeSpan.FromSeconds(TurboTuneTestTimeLong);
                    maxTurboTestMargin = TurboTuneMarginLong;
                    break;
                case ScriptLength.Longest:
                    // Int32.MaxValue seconds is about 68 years, so the Longest stage effectively
                    // has no time cap.
                    tuningStageTime = TimeSpan.FromSeconds(Int32.MaxValue);
                    stressTestTime = TimeSpan.FromSeconds(TurboTuneTestTimeLongest);
                    maxTurboTestMargin = TurboTuneMarginLongest;
                    break;
                default:
                    throw new InvalidOperationException("Unhandled script length.");
            }
            // Turbo tuning is stressed with the CPU-only test rather than the combined collection.
            stages.AddRange(this.CreateTurboModeSteps(maxTurboTestMargin, tuningStageTime, cpuStressTest, stressTestTime));

            //
            // Stage 7: If Host clock auto-tune is enabled, calculate & apply a host clock frequency
            //
            stages.AddRange(this.CreateSetStepIfExists(ItemId.ApplyQuickly, true));
            // Both TimeSpans from the turbo switch are reassigned below; the margin here is a
            // float percentage, whereas the turbo margin is an int.
            float hostClockTestMargin;
            switch (scriptLen)
            {
                case ScriptLength.Short:
                    tuningStageTime = TimeSpan.FromSeconds(HostClockTuneTimeShort);
                    stressTestTime = TimeSpan.FromSeconds(HostClockTuneTestTimeShort);
                    if (isDebugMode)
                    {
                        stressTestTime = TimeSpan.FromSeconds(TestGateTimeDebug);
                    }
                    hostClockTestMargin = HostClockTuneMarginShort;
                    break;
                case ScriptLength.Medium:
                    tuningStageTime = TimeSpan.FromSeconds(HostClockTuneTimeMedium);
                    stressTestTime = TimeSpan.FromSeconds(HostClockTuneTestTimeMedium);
                    hostClockTestMargin = HostClockTuneMarginMedium;
                    break;
                case ScriptLength.Long:
                    tuningStageTime = TimeSpan.FromSeconds(HostClockTuneTimeLong);
                    stressTestTime = TimeSpan.FromSeconds(HostClockTuneTestTimeLong);
                    hostClockTestMargin = HostClockTuneMarginLong;
                    break;
                case ScriptLength.Longest:
                    tuningStageTime = TimeSpan.FromSeconds(Int32.MaxValue);
                    stressTestTime = TimeSpan.FromSeconds(HostClockTuneTestTimeLongest);
                    hostClockTestMargin = HostClockTuneMarginLongest;
                    break;
                default:
                    throw new InvalidOperationException("Unhandled script length.");
            }
            
            // Host clock tuning is stressed with the combined CPU and CPU-memory collection.
            stages.AddRange(this.CreateHostClockSteps(hostClockTestMargin, tuningStageTime, stressTestTime, shortStressTest, false));

            //
            // Character tuning stage complete - reboot to test
            //
            stages.AddRange(this.CreateRebootStage());

            // The list order is the execution order: defaults, gate, current limiter, voltages,
            // load line, retest, turbo, host clock, reboot.
            return stages;
        }

        private SpecLimits TranslateVoltageSpec(VoltageSpecID voltageSpec)
        {
            // Dictionary indexer: throws KeyNotFoundException for an ID that
            // InitializeVoltageSpecs did not add.
            return AvailableVoltageSpecs[voltageSpec];
        }

        private ScriptLength TranslateScriptLength(TuningTimeID tuningTime)
        {
            // Dictionary indexer: throws KeyNotFoundException for an ID that InitializeTuningTimes
            // did not add.
            return AvailableTuningTimes[tuningTime];
        }

        /// <summary>
        /// Determines whether or not the processor is locked, based on whether or not it supports ratio tuning.
        /// </summary>
        private bool IsLockedPart()
        {
            // A part counts as locked unless RatioOverrideEnable exists and is writable; a null
            // result is treated the same as a read-only setting.
            IInitializedSetting ratioOverrideEnable = TuningFunctions.RetrieveParameter(ItemId.RatioOverrideEnable);

            bool retVal = true;
            if (ratioOverrideEnable != null &&
                ratioOverrideEnable.IsValueWritable)
            {
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Generates a set of steps that optimizes the base clock frequency for this processor configuration.
        /// For the given tuning time and testing expectations, this method generates as many steps from
        /// the base clock value (ex: 133 MHz) as is necessary to reach the base clock limit (according to the
        /// processor's Physical and Logical Protection Features)
        /// </summary>
        private IList<IAutoTuneStage> CreateHostClockSteps(float stressTestMarginPercentage, TimeSpan stageTime, TimeSpan stressTestTime, IAutoTuneStageTest stressTest, bool skipApply)
        {
            List<IAutoTuneStage> bclkSteps = new List<IAutoTuneStage>();

            // Ensure the setting is available
            IInitializedDiscreteSetting bclkSetting = TuningFunctions.RetrieveParameter(ItemId.BlckFrequency) as IInitializedDiscreteSetting;
            // Returns an empty list unless the base clock setting is writable and has at least two
            // supported values, since a single value leaves nothing to step through.
            if (bclkSetting != null &&
                bclkSetting.IsValueWritable &&
                bclkSetting.SupportedValues != null &&
                bclkSetting.SupportedValues.Count > 1)
            {
                // Two step sizes are derived from the same setting, 35% and 1% of its range, and
                // passed to the step as its apply-supported and apply-unsupported sizes.
                int applySupportedStepSize = this.GetMaxStepSize(ItemId.BlckFrequency, HostClockStepPercentageApplySupported);
                int applyUnsupportedStepSize = this.GetMaxStepSize(ItemId.BlckFrequency, HostClockStepPercentageApplyUnsupported);
                // A single step carries the stage time, the fractional margin, the count of 6
                // reboot-requiring values and a stress test cloned to stressTestTime.
                bclkSteps.Add(new TuningStageStep(false, TaskTimes, ItemId.BlckFrequency, TuningFunctions, applySupportedStepSize, applyUnsupportedStepSize, HostClockValuesRequiringReboot, null, stressTestMarginPercentage, stressTest.Clone(stressTestTime), stageTime, true, skipApply));
            }

            return bclkSteps;
        }

        /// <summary>
        /// Generates a set of steps required to optimize the max turbo multiplier on configurations that support it.
        /// </summary>
        private IList<IAutoTuneStage> CreateTurboModeSteps(int testMargin, TimeSpan tuningTime, IAutoTuneStageTest test, TimeSpan stressTestTime)
        {
            // Only the first writable limit, in the order one-core, three-core, core ratio, gets a
            // stepping stage; each later limit is copied from the one before it. Example: with
            // one-core and three-core writable, one-core is stepped, four-core copies one-core,
            // three-core copies four-core and two-core copies three-core.
            List<IAutoTuneStage> turboSteps = new List<IAutoTuneStage>();

            //
            // Ensure that the setting is writeable
            //
            IInitializedSetting ratioOverrideEnable = TuningFunctions.RetrieveParameter(ItemId.RatioOverrideEnable);
            IInitializedSetting coreRatioLimit = TuningFunctions.RetrieveParameter(ItemId.CoreRatioLimit);
            IInitializedSetting twoCoreLimit = TuningFunctions.RetrieveParameter(ItemId.TwoCoreRatioLimit);
            IInitializedSetting threeCoreLimit = TuningFunctions.RetrieveParameter(ItemId.ThreeCoreRatioLimit);
            IInitializedSetting fourCoreLimit = TuningFunctions.RetrieveParameter(ItemId.FourCoreRatioLimit);
            IInitializedSetting oneCoreLimit = TuningFunctions.RetrieveParameter(ItemId.OneCoreRatioLimit);

            // Stepping one-core first makes its tuned value the source for every copied limit
            // below.
            if (oneCoreLimit != null && oneCoreLimit.IsValueWritable)
            {
                // One Core Ratio Limit
                turboSteps.AddRange(this.CreateTurboModeSteppingStage(ItemId.OneCoreRatioLimit, testMargin, tuningTime, test, stressTestTime));
                // Four Core Ratio Limit Override = One Core
                if (fourCoreLimit != null)
                {
                    turboSteps.AddRange(this.CreateSetToItemIdStepIfExists(ItemId.FourCoreRatioLimit, ItemId.OneCoreRatioLimit, fourCoreLimit.SystemDefaultValue, null));
                }
            }

            if (threeCoreLimit != null && threeCoreLimit.IsValueWritable)
            {
                // Three Core Ratio Limit
                if (turboSteps.Count > 0)
                {
                    // turboSteps is non-empty only when an earlier limit was already handled, so
                    // three-core copies four-core instead of being searched again.
                    turboSteps.AddRange(this.CreateSetToItemIdStep(ItemId.ThreeCoreRatioLimit, ItemId.FourCoreRatioLimit, threeCoreLimit.SystemDefaultValue, null));
                }
                else
                {
                    turboSteps.AddRange(this.CreateTurboModeSteppingStage(ItemId.ThreeCoreRatioLimit, testMargin, tuningTime, test, stressTestTime));
                }

                // Two Core Ratio Limit Override = Three Core
                turboSteps.AddRange(this.CreateSetToItemIdStep(ItemId.TwoCoreRatioLimit, ItemId.ThreeCoreRatioLimit, twoCoreLimit.SystemDefaultValue, null));
            }

            if (coreRatioLimit != null && coreRatioLimit.IsValueWritable)
            {
                // Copies two-core when any stage was already built; otherwise the core ratio limit
                // is the one searched.
                if (turboSteps.Count > 0)
                {
                    turboSteps.AddRange(this.CreateSetToItemIdStep(ItemId.CoreRatioLimit, ItemId.TwoCoreRatioLimit, coreRatioLimit.SystemDefaultValue, null));
                }
                else
                {
                    turboSteps.AddRange(this.CreateTurboModeSteppingStage(ItemId.CoreRatioLimit, testMargin, tuningTime, test, stressTestTime));
                }

                // Ratio Override = Core Ratio Limit + 1
                turboSteps.Add(new TuningStageSet(true, false, TaskTimes, ItemId.RatioOverrideEnable, TuningFunctions, SetOperations.FromItemIDPlus1Index, 12, null, null, null, true, false, ratioOverrideEnable.SystemDefaultValue, null));
            }

            // Empty when none of the three checked limits is writable.
            return turboSteps;
        }

        /// <summary>
        /// Wraps a single stepping stage in a list so callers can append it with AddRange like the
        /// other helpers.
        /// </summary>
        private IList<IAutoTuneStage> CreateTurboModeSteppingStage(ItemId setting, int testMargin, TimeSpan tuningTime, IAutoTuneStageTest test, TimeSpan stressTestTime)
        {
            List<IAutoTuneStage> steps = new List<IAutoTuneStage>();
            // Uses the same constructor layout as the host clock step: step sizes 2 and 1, then 0
            // in the slot that gets the reboot-value count there. The integer margin sits where
            // the host clock step passes null, and null sits where it passes its percentage
            // margin.
            steps.Add(new TuningStageStep(false, TaskTimes, setting, TuningFunctions, TurboMaxStepSize, 1, 0, testMargin, null, test.Clone(stressTestTime), tuningTime, true));
            return steps;
        }

        /// <summary>
        /// Increases the IA AC and DC load line settings to adhere with our voltage specifications.
        /// </summary>
        /// <param name="voltageSpecs"></param>
        private IList<IAutoTuneStage> CreateTdcTdpAdjustStages(SpecLimits voltageSpecs)
        {
            List<IAutoTuneStage> stages = new List<IAutoTuneStage>();

            // Both load-line IDs must be supported; if either is missing, no stage is added, even
            // for the one that exists.
            if (TuningFunctions.GetSupportedItemIds().Contains(ItemId.IALoadlineDC) &&
                TuningFunctions.GetSupportedItemIds().Contains(ItemId.IALoadlineAC))
            {
                IInitializedDiscreteSetting tdpSetting = TuningFunctions.RetrieveParameter(ItemId.IALoadlineDC) as IInitializedDiscreteSetting;
                IInitializedDiscreteSetting tdcSetting = TuningFunctions.RetrieveParameter(ItemId.IALoadlineAC) as IInitializedDiscreteSetting;

                double multiplier = 1; // 1 = 100%
                switch (voltageSpecs)
                {
                    case SpecLimits.WithinSpec:
                        multiplier = 0; // 0%
                        break;
                    case SpecLimits.SlightlyOverSpec:
                        multiplier = TdcTdpAdjustAmountSlightlyOverSpec; // 7.5%
                        break;
                    case SpecLimits.AggressivelyOverSpec:
                        multiplier = TdcTdpAdjustAmountAggressivelyOverSpec; // 15%;
                        break;
                    default:
                        throw new ArgumentException("Unhandled voltage specification", "voltageSpecs");
                }
                // Example: SlightlyOverSpec gives 0.075 + 1 = 1.075, so a default of 100 becomes a
                // target of 107.5; WithinSpec gives 1, a target equal to the default.
                multiplier += 1; // Add the 100% to our multiplier (100% of TDC/TDP + some % over spec = total %age)

                // TDC is first. TDP first could set the wrong offset if we perform consecutive same offset operations
                if (tdcSetting != null && tdcSetting.IsValueWritable)
                {
                    // Converts the default through invariant-culture text to get a double whatever
                    // numeric type it is stored as; text that does not parse as a number throws
                    // FormatException.
                    double tdcDefault = Convert.ToDouble(Convert.ToString(tdcSetting.SystemDefaultValue, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    // The scaled target goes to OffsetClosestToValueButNotExceeding, and the
                    // offset it returns is written with an Absolute set operation.
                    int tdcOffset = this.OffsetClosestToValueButNotExceeding(ItemId.IALoadlineAC, tdcDefault * multiplier);
                    stages.Add(new TuningStageSet(true, false, TaskTimes, ItemId.IALoadlineAC, TuningFunctions, SetOperations.Absolute, tdcOffset, null, null, null, true));
                }

                // Built after the AC stage so the order required by the comment above holds in the
                // stage list.
                if (tdpSetting != null && tdpSetting.IsValueWritable)
                {
                    double tdpDefault = Convert.ToDouble(Convert.ToString(tdpSetting.SystemDefaultValue, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    int tdpOffset = this.OffsetClosestToValueButNotExceeding(ItemId.IALoadlineDC, tdpDefault * multiplier);
                    stages.Add(new TuningStageSet(true, false, TaskTimes, ItemId.IALoadlineDC, TuningFunctions, SetOperations.Absolute, tdpOffset, null, null, null, true));
                }
            }

            return stages;
        }

        /// <summary>
        /// Generates the appropriate amount of extra voltage required to achieve the user's spec stance, unless 0.
        /// </summary>
        /// <param name="script"></param>
        /// <param name="setting"></param>
        /// <param name="voltageSpecs"></param>
        private IList<IAutoTuneStage> CreateVoltageSetStep(ConfigurableVoltages setting, SpecLimits voltageSpecs, IAutoTuneScript script)
        {
            // Maps the spec to a fractional increase of 0, 0.075 or 0.15; the slight value is a
            // literal here, while the load-line code uses its own constant.
            double multiplier = 0;
            switch (voltageSpecs)
            {
                case SpecLimits.WithinSpec:
                    multiplier = 0;
                    break;
                case SpecLimits.SlightlyOverSpec:
                    multiplier = 0.075;
                    break;
                case SpecLimits.AggressivelyOverSpec:
                    multiplier = UncappedVoltageIncreasePercentage;
                    break;
                default:
                    throw new ArgumentException("Unhandled voltage specification", "voltageSpecs");
            }

            int retVal = 0;
            // The base overload builds the stages and reports, through retVal, the limit recorded
            // on the script next.
            IList<IAutoTuneStage> steps = this.CreateVoltageSetStep(setting, multiplier, out retVal);
            // Indexer assignment, so a second call for the same voltage overwrites its earlier
            // limit instead of throwing.
            script.VoltageLimits[setting] = retVal;
            return steps;
        }

        #endregion
    }
}
