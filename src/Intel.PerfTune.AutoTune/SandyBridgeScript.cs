///
/// SandyBridgeScript.cs
///

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Intel.GenericParameters.Input;
using Intel.PerfTune.AutoTune;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.Metadata;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PlatformDetection;
using Intel.Utilities;
using Microsoft.Win32;

namespace Intel.PerfTune.AutoTune
{
    internal sealed class SandyBridgeScript : AbstractScriptGenerator
    {
        #region Constants

        private const string autoTuneIdentifier = "SnbStdAutoTune";
        private const string autoTuneCategory = "AutoTune.Script";

        private const string tspecShort = "ShortAutoTuneRun";
        private const string tspecMedium = "MediumAutoTuneRun";
        private const string tspecLong = "LongAutoTuneRun";

        private const string vspecNoVoltage = "NoVoltageAdjustment";
        private const string vspecMedVoltage = "MediumVoltageAdjustment";
        private const string vspecHighVoltage = "AggressivelyOverSpec";

        /// <summary>
        /// Turbo ratios move at most two supported values per step.
        /// </summary>
        private const int turboRatioMaxStepSize = 2;
        private const bool OneCoreTMRBumpOnFourCore = true;
        private const bool OneCoreTMRBumpOnTwoCore = false;

        /// <summary>
        /// A fraction passed to GetMaxStepSize for host clock stepping.
        /// </summary>
        private const float hcfTuneMaxStepSize = 0.06f;

        private const float hcfTuneShortMargin = 0.02f;
        /// <summary>
        /// All tune and test times are in seconds and are converted with TimeSpan.FromSeconds.
        /// </summary>
        private const int hcfTuneShortTuneTime = 1800; // 30 min
        private const int hcfTuneShortTestTime = 300; // 5min

        private const float hcfTuneMediumMargin = 0.01f;
        private const int hcfTuneMediumTuneTime = 2700; // 45 min
        private const int hcfTuneMediumTestTime = 630; //10.5 min

        private const float hcfTuneLongMargin = 0.01f;
        private const int hcfTuneLongTuneTime = 16200; // 4.5 hour 
        private const int hcfTuneLongTestTime = 960; //16 min

        /// <summary>
        /// Turbo margins are whole numbers, while host clock margins are fractions.
        /// </summary>
        private const int turboTuneShortMargin = 2;
        private const int turboTuneMediumMargin = 1;
        private const int turboTuneLongMargin = 1;

        private const int turboTuneShortTuneTime = 6000; // 100 min
        private const int turboTuneMediumTuneTime = 10100; // 168 min
        private const int turboTuneLongTuneTime = 16200; // 270 min

        private const int turboTuneShortTestTime = 240; // 4 min
        private const int turboTuneMediumTestTime = 480; // 8 min
        private const int turboTuneLongTestTime = 720; // 12 min

        /// <summary>
        /// Used for High in both voltage methods; Medium uses 3.75% inline.
        /// </summary>
        private const double uncappedVoltageIncrease = .075; //7.5%
        /// <summary>
        /// Becomes a TDP multiplier of 1.2 for High, except on desktop parts where it is replaced
        /// by 1.
        /// </summary>
        private const double tdpIncrease = .2; // 20%
        private const double iaCoreCurrentMaxIncrease = .18; // 18%
        private const double testGateTime = 450.0; // 7.5 minutes
        private const double testGateTimeDebug = 30.0; // 30 seconds
        /// <summary>
        /// Used when the IA current limit is not writable or its chosen index is not positive.
        /// </summary>
        private const double assumedIaCoreCurrentMax = 97.5;
        /// <summary>
        /// The registry value TdpFloor can override this; non-string or unparsable values keep it.
        /// </summary>
        private const double defaultTdpFloorValue = 75.0;

        private const string L10N_MetadataID = "AutoTune.NhlmStdScript.{0}.{1}.{2}";

        #endregion

        #region Enumerables

        private enum MetadataType { TuningTime, VoltageSpec };
        private enum MetadataItem { Name, Description };

        #endregion

        #region Members

        /// <summary>
        /// TDP defaults below this value are raised to it before any multiplier is applied.
        /// </summary>
        double tdpFloor = defaultTdpFloorValue;
        bool isDebugMode = false;
        bool debugDisableHcf = false;

        ProcessorType processorType;

        /// <summary>
        /// Both maps are filled by Initialize through Add. A second Initialize on the same instance
        /// throws on the duplicate IDs, and lookups before Initialize fail.
        /// </summary>
        Dictionary<TuningTimeID, SnbTimeSpan> availableTimeSpans =
            new Dictionary<TuningTimeID, SnbTimeSpan>();
        Dictionary<VoltageSpecID, SnbVoltageAdjust> availableVoltageSpecs =
            new Dictionary<VoltageSpecID, SnbVoltageAdjust>();
        #endregion

        #region Properties

        /// <summary>
        /// Returns a properly constructed and hydrated AutoTuneDescriptor that can be
        /// used in the UI.
        /// </summary>
        public override IAutoTune AutoTuneDescriptor
        {
            get;
            protected set;
        }

        #endregion

        #region AbstractScriptGenerator Methods
        /// <summary>
        /// Initializes the script.
        /// </summary>
        /// <param name="tuningFunctions">The tuning operations to be used.</param>
        /// <param name="procType">The processor type the script will be run on.</param>
        /// <returns>True if the script generator was able to initialize properly,
        /// false otherwise.</returns>
        public override bool Initialize(ITuningFunctions tuningFunctions, ProcessorType procType)
        {
            // The base class must initialize first. Non-Snb processors fail, but processorType is
            // still recorded and the registry overrides are still read.
            bool isInit = base.Initialize(tuningFunctions, procType);
            // Only Snb initializes successfully; all other processor types return false.
            isInit = isInit && procType == ProcessorType.Snb;
            this.processorType = procType;
            if (isInit)
            {
                AutoTuneData atd = new AutoTuneData();
                atd.ID = new AutoTuneID(autoTuneIdentifier);
                atd.Category = new Category(autoTuneCategory);
                atd.Metadata = new Dictionary<string, string>();
                atd.VoltageSpecifications = InitializeVoltageSpecs();
                atd.TuningTimes = InitializeTuningTimes();

                AutoTuneDescriptor = atd;
            }

            // Registry overrides are read even when initialization failed. Any exception is logged
            // and leaves each field as it was set before the failure.
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Intel\\XTUservice"))
                {
                    // Only string values count. A DWORD value reads as a non-string, becomes null
                    // here, and falls back to the 75 default.
                    string temp = key.GetValue("TdpFloor", defaultTdpFloorValue.ToString()) as string;
                    double tdpFloorOut;
                    if (temp != null && double.TryParse(temp, out tdpFloorOut))
                    {
                        tdpFloor = tdpFloorOut;
                    }
                    else
                    {
                        tdpFloor = defaultTdpFloorValue;
                    }

                    temp = key.GetValue("ATDebug") as string;
                    // Only the exact string "1" enables a debug flag. Any other value leaves it
                    // off.
                    if (temp != null && temp == "1")
                    {
                        isDebugMode = true;
                    }

                    temp = key.GetValue("HcfDebug") as string;
                    if (temp != null && temp == "1")
                    {
                        debugDisableHcf = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.TraceError("Exception occurred reading ATDebug setting: " + ex.ToString());
            }
            finally
            {
                // Logs the floor in effect, whether it came from the registry or the default.
                Logger.Trace("Loaded TDP Floor Value: {0}", tdpFloor);
            }
            return isInit;
        }

        /// <summary>
        /// Get the current metadata context for a specific metadata type and item name.
        /// </summary>
        /// <param name="type">The type of metadata item being pulled, VoltageSpec or TuningTime</param>
        /// <param name="subItem">The name of the item being pulled.</param>
        /// <returns>Dictionary of string to string as localized names.</returns>
        private IDictionary<string, string> GetMetadata(MetadataType type, string subItem)
        {
            IMetadataManager mDataMgr = IoC.Resolve<IMetadataManager>();
            // One entry per MetadataItem, keyed by the enum name.
            Dictionary<string, string> mData = new Dictionary<string, string>();

            // loop supported
            foreach (MetadataItem mdataItem in Enum.GetValues(typeof(MetadataItem)))
            {
                // Example: VoltageSpec, "WithinSpec" and Name produce the key
                // "AutoTune.NhlmStdScript.VoltageSpec.WithinSpec.Name". Enum values are formatted
                // by name.
                string mDataId = string.Format(L10N_MetadataID, type, subItem, mdataItem);
                mData[mdataItem.ToString()] = mDataMgr.L10nLookup(mDataId);
            }
            return mData;
        }

        /// <summary>
        /// Creates and returns an initialized List of Voltage Specification objects.
        /// </summary>
        /// <returns>The initialized list.</returns>
        private IList<IVoltageSpecification> InitializeVoltageSpecs()
        {
            List<IVoltageSpecification> vspecs = new List<IVoltageSpecification>();

            VoltageSpecData vspecNoAdjust = new VoltageSpecData();
            vspecNoAdjust.ID = new VoltageSpecID(vspecNoVoltage);
            vspecNoAdjust.Metadata = GetMetadata(MetadataType.VoltageSpec, "WithinSpec");
            vspecs.Add(vspecNoAdjust);
            // The published ID maps to the internal adjustment used in GenerateScript.
            availableVoltageSpecs.Add(vspecNoAdjust.ID, SnbVoltageAdjust.None);

            VoltageSpecData vspecMedAdjust = new VoltageSpecData();
            vspecMedAdjust.ID = new VoltageSpecID(vspecMedVoltage);
            vspecMedAdjust.Metadata = GetMetadata(MetadataType.VoltageSpec, "SlightlyOverSpec");
            vspecs.Add(vspecMedAdjust);
            availableVoltageSpecs.Add(vspecMedAdjust.ID, SnbVoltageAdjust.Medium);

            VoltageSpecData vspecHighAdjust = new VoltageSpecData();
            vspecHighAdjust.ID = new VoltageSpecID(vspecHighVoltage);
            // This entry uses the spec ID itself as the metadata sub-item, unlike the two entries
            // above.
            vspecHighAdjust.Metadata = GetMetadata(MetadataType.VoltageSpec, vspecHighVoltage);
            vspecs.Add(vspecHighAdjust);
            availableVoltageSpecs.Add(vspecHighAdjust.ID, SnbVoltageAdjust.High);

            return vspecs;
        }

        /// <summary>
        /// Creates and returns an initialized List of Tuning Time objects.
        /// </summary>
        /// <returns>The initialized list.</returns>
        private IList<ITuningTime> InitializeTuningTimes()
        {
            List<ITuningTime> tspecs = new List<ITuningTime>();

            TuningTimeData tspecShortData = new TuningTimeData();
            tspecShortData.ID = new TuningTimeID(tspecShort);
            tspecShortData.LowEstimate = TimeSpan.FromMinutes(45);
            tspecShortData.HighEstimate = TimeSpan.FromMinutes(120);
            tspecs.Add(tspecShortData);
            // The minute estimates are for display only; the stage times come from the constants.
            availableTimeSpans.Add(tspecShortData.ID, SnbTimeSpan.Short);

            TuningTimeData tspecMediumData = new TuningTimeData();
            tspecMediumData.ID = new TuningTimeID(tspecMedium);
            tspecMediumData.LowEstimate = TimeSpan.FromMinutes(60);
            tspecMediumData.HighEstimate = TimeSpan.FromMinutes(180);
            tspecs.Add(tspecMediumData);
            availableTimeSpans.Add(tspecMediumData.ID, SnbTimeSpan.Medium);

            TuningTimeData tspecLongData = new TuningTimeData();
            tspecLongData.ID = new TuningTimeID(tspecLong);
            tspecLongData.LowEstimate = TimeSpan.FromMinutes(140);
            tspecLongData.HighEstimate = TimeSpan.FromMinutes(260);
            tspecs.Add(tspecLongData);
            availableTimeSpans.Add(tspecLongData.ID, SnbTimeSpan.Long);

            return tspecs;
        }

        /// <summary>
        /// Takes a tuning time ID and translates it into the corresponding SNBTimeSpan for
        /// internal usage.
        /// </summary>
        /// <param name="tuningTime">The TuningTimeID of the passed ITuningTime.</param>
        /// <returns>The corresponding SNBTimeSpan.</returns>
        private SnbTimeSpan TranslateTimeSpan(TuningTimeID tuningTime)
        {
            // Throws KeyNotFoundException for an ID that this generator did not publish.
            return availableTimeSpans[tuningTime];
        }

        /// <summary>
        /// Takes a voltage specification ID and translates it into the corresponding SNBVoltageAdjustment
        /// for internal usage.
        /// </summary>
        /// <param name="voltageSpec">The VoltageSpecID of the passed IVoltageSpecification.</param>
        /// <returns>The corresponding SNBVoltageAdjust.</returns>
        private SnbVoltageAdjust TranslateVoltageSpec(VoltageSpecID voltageSpec)
        {
            return availableVoltageSpecs[voltageSpec];
        }

        /// <summary>
        /// Generates the script to run.  Uses an <code>ITuningTime</code> and an
        /// <code>IVoltageSpecification</code> to determine how to assemble the script.
        /// </summary>
        /// <param name="tuningTime">The time descriptor to use for the script.</param>
        /// <param name="voltageSpecs">The voltage specification to use for determining max voltages.</param>
        /// <param name="config">Any additional configuration parameters for generating the script.</param>
        /// <returns>An <code>IAutoTuneScript</code> object corresponding to the slected options.</returns>
        public override IAutoTuneScript GenerateScript(TuningTimeID tuningTime, VoltageSpecID voltageSpecs,
            IDictionary<ParamID, ValueID> config)
        {
            AutoTuneScriptContainer script = new AutoTuneScriptContainer();

            SnbTimeSpan timespan = TranslateTimeSpan(tuningTime);
            SnbVoltageAdjust voltage = TranslateVoltageSpec(voltageSpecs);

            // The script is passed in so the voltage stages can record their limits on it.
            script.Script = GenerateScriptStages(timespan, voltage, script);
            return script;
        }

        /// <summary>
        /// Given the timespan and voltage spec, generates the necessary script stages.
        /// </summary>
        /// <param name="timeSpan">The desired length of the tuning run.</param>
        /// <param name="voltageSpec">The voltage specification to apply.</param>
        /// <param name="script">The script receiving the voltage limits.</param>
        /// <returns>The list of stages.</returns>
        private IList<IAutoTuneStage> GenerateScriptStages(SnbTimeSpan timeSpan, 
            SnbVoltageAdjust voltageSpec, IAutoTuneScript script)
        {
            List<IAutoTuneStage> autoTuneStages = new List<IAutoTuneStage>();
            double cpuVoltage = GetDefaultCpuVoltage();

            // Create base test stages
            IAutoTuneStageTest cpuTest = CreateClonableTestStage(TestingModes.Cpu);
            IAutoTuneStageTest cpuMemoryTest = CreateClonableTestStage(TestingModes.CpuMemory);

            // Holds both tests. The turbo steps get only cpuTest, while HCF stepping gets the
            // whole collection.
            TuningStageTestCollection tests = new TuningStageTestCollection(false, this.TaskTimes);
            tests.Tests.Add(cpuTest);
            tests.Tests.Add(cpuMemoryTest);

            // Restore defaults
            autoTuneStages.AddRange(CreateRestoreDefaultsStage());

            // test gate
            double targetTestTime = testGateTime;
            if (isDebugMode)
            {
                targetTestTime = testGateTimeDebug;
            }
            // Debug mode shortens only this first gate. The later stability gate always uses the
            // full testGateTime.
            autoTuneStages.AddRange(CreateTestGateStage(tests.Clone(TimeSpan.FromSeconds(targetTestTime)), false));

            // Game mode tuning can be tolerated
            autoTuneStages.AddRange(CreateSetStepIfExists<bool>(ItemId.GameMode, true));

            // We know all SNB processors support AC/DC loadlines
            autoTuneStages.AddRange(CreateSetStepIfExists<bool>(ItemId.ACLoadlineEnable, true));

            // Do additional voltage adjusts if specified
            if (voltageSpec != SnbVoltageAdjust.None)
            {
                // Must run before GenerateTDPStage, because it replaces cpuVoltage with the
                // voltage actually targeted. With None, the TDP stage sees the
                // GetDefaultCpuVoltage value.
                autoTuneStages.AddRange(GenerateVoltageSteps(voltageSpec, script, out cpuVoltage));
            }

            // Turn off limit params
            autoTuneStages.AddRange(CreateSetStepIfExists<bool>(ItemId.BypassHfmPowerLimitA, false)); // igncoss
            autoTuneStages.AddRange(CreateSetStepIfExists<bool>(ItemId.BypassLimitAbPower, false)); // 3coss

            // Do TDP stepping
            autoTuneStages.AddRange(GenerateTDPStage(voltageSpec, cpuVoltage));

            // Stability check
            autoTuneStages.AddRange(CreateTestGateStage(tests.Clone(TimeSpan.FromSeconds(testGateTime)), true));

            // Do turbo step tests.
            autoTuneStages.AddRange(GenerateTurboTuningSteps(timeSpan, cpuTest));

            // Do the final run if we weren't disabled
            if (!debugDisableHcf)
            {
                // HCF stepping runs after turbo tuning, so it tests on top of the tuned ratios.
                autoTuneStages.AddRange(GenerateHostClockTuningSteps(timeSpan, tests));
            }

            // The reboot stage always comes last, after every tuning stage.
            autoTuneStages.AddRange(CreateRebootStage());

            return autoTuneStages;
        }

        /// <summary>
        /// Generates the step(s) necessary to complete TDP step(s).  Uses
        /// tdpFloor, as configured, to determine if the TDP value would be
        /// too high for certain systems.
        /// </summary>
        /// <param name="spec">The specification level of the step.</param>
        /// <param name="cpuVoltage">The maximum CPU Voltage determined</param>
        /// <returns>The list of steps.</returns>
        private IList<IAutoTuneStage> GenerateTDPStage(SnbVoltageAdjust spec, double cpuVoltage)
        {
            List<IAutoTuneStage> stages = new List<IAutoTuneStage>();
            Logger.Trace("ATGEN: Generating TDP stages assuming CPU voltage of {0}", cpuVoltage);

            // Retrieve the current parameter values for designating
            // adjustment (assuming one of the three is available).
            IInitializedSetting tdpShortProperties =
                TuningFunctions.RetrieveParameter(ItemId.TdpShort);
            IInitializedSetting tdpLongProperties =
                TuningFunctions.RetrieveParameter(ItemId.TdpLong);
            IInitializedSetting iaCoreCurrentProperties =
                TuningFunctions.RetrieveParameter(ItemId.IaCoreCurrentMax);
            // Both adjustments are percentages until incremented below.
            double targetValueAdjust = 0, targetIaCoreCurrentAdjust = 0;
            double iaCores;
            int targetIA;
            IInitializedDiscreteSetting iaValue;
            double targetIaCore, tdpValue;
            int targetTDPValueIdx;

            switch (spec)
            {
                case SnbVoltageAdjust.None:
                    targetValueAdjust = 0;
                    targetIaCoreCurrentAdjust = 0;
                    break;
                case SnbVoltageAdjust.Medium:
                    targetValueAdjust = .1;
                    targetIaCoreCurrentAdjust = .09;
                    break;
                case SnbVoltageAdjust.High:
                    targetValueAdjust = tdpIncrease;
                    targetIaCoreCurrentAdjust = iaCoreCurrentMaxIncrease;
                    break;
                default:
                    throw new ArgumentException("Unhandled voltage specification", "spec");
            }
            // Turns the percentages into multipliers: None gives 1.0/1.0, Medium gives 1.1/1.09,
            // High gives 1.2/1.18.
            targetValueAdjust++;
            targetIaCoreCurrentAdjust++;

            iaCores = assumedIaCoreCurrentMax;

            // The IA current limit is set before TDP, since its value feeds the desktop TDP floor.
            if (iaCoreCurrentProperties != null && iaCoreCurrentProperties.IsValueWritable)
            {
                double iaCoreCurrentMaxDefaultValue =
                    Convert.ToDouble(Convert.ToString(iaCoreCurrentProperties.SystemDefaultValue, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

                targetIA =
                    OffsetClosestToValueButNotExceeding(ItemId.IaCoreCurrentMax, iaCoreCurrentMaxDefaultValue * targetIaCoreCurrentAdjust);

                iaValue = iaCoreCurrentProperties as IInitializedDiscreteSetting;
                // Only an index strictly inside the list replaces the assumed current. Index 0, or
                // anything out of range, keeps 97.5 for the desktop TDP calculation below, even
                // though the set stage still uses targetIA.
                if (iaValue != null && targetIA > 0 && targetIA < iaValue.SupportedValues.Count)
                {
                    iaCores = Convert.ToDouble(Convert.ToString(iaValue.SupportedValues[targetIA], CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                }

                Logger.Trace("ATGEN: IA Core Current Max adjusting to {0}", iaCores);

                // A stage is emitted whatever index OffsetClosestToValueButNotExceeding returns.
                stages.Add(new TuningStageSet(true, false, TaskTimes, ItemId.IaCoreCurrentMax, TuningFunctions,
                    SetOperations.Absolute, targetIA));
            }

            if (tdpShortProperties != null && tdpShortProperties.IsValueWritable)
            {
                double tdpDefaultValue =
                    Convert.ToDouble(Convert.ToString(tdpShortProperties.SystemDefaultValue, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

                // The floor only raises the default; a larger system default is kept.
                if (tdpDefaultValue < tdpFloor)
                {
                    tdpDefaultValue = tdpFloor;
                }

                Logger.Trace("ATGEN: TDP Stage Generation, using TDP Floor of {0}", tdpFloor);

                // See bug: P185286
                if (IoC.Resolve<IPlatformDetection>().IsSandybridgeDesktop)
                {
                    // On desktop parts the TDP is sized from power draw rather than a percentage.
                    // The floor is current limit × voltage, for example 97.5 A × 1.1 V = 107.25 W.
                    // The percentage is then dropped by setting the multiplier to 1, so the
                    // voltage and IA current chosen earlier drive the result.
                    targetIaCore = iaCores * cpuVoltage;
                    Logger.Trace("ATGEN: On Sandybridge, TDP usage floor of iaCurrentMax({0}) * cpuVoltage({1}) = {2}",
                        iaCores, cpuVoltage, targetIaCore);
                    // The voltage-spec TDP percentage is discarded on desktop parts.
                    targetValueAdjust = 1;

                    if (tdpDefaultValue < targetIaCore)
                    {
                        tdpDefaultValue = targetIaCore;
                    }
                }

                Logger.Trace("ATGEN: Assuming TDP default value of {0}", tdpDefaultValue);
                // Example without the desktop rule: a 95 W default with a 75 W floor stays 95, and
                // Medium gives 95 × 1.1 = 104.5 W as the target. The stage then uses the index
                // returned for that value.
                tdpValue = tdpDefaultValue * targetValueAdjust;

                Logger.Trace("ATGEN: Adjusting TDP value tdpDefaultValue({0}) * tdpAdjust({1}) = tdpTargetVal({2})",
                    tdpDefaultValue, targetValueAdjust, tdpValue);

                targetTDPValueIdx = OffsetClosestToValueButNotExceeding(ItemId.TdpShort, tdpValue);
                stages.Add(new TuningStageSet(true, false, TaskTimes, ItemId.TdpShort, TuningFunctions,
                    SetOperations.Absolute, targetTDPValueIdx));

                // TdpLong is copied from TdpShort with FromItemID, so this stage must stay after
                // the TdpShort stage. It is only emitted when TdpShort itself is writable.
                if (tdpLongProperties != null && tdpLongProperties.IsValueWritable)
                {
                    Logger.Trace("ATGEN: TDP short is present. Adjusting to target TDP value");
                    stages.Add(new TuningStageSet(true, false, TaskTimes, ItemId.TdpLong, TuningFunctions,
                        SetOperations.FromItemID, (int)ItemId.TdpShort, SetMode: true,
                        oldSettingval: tdpLongProperties.SystemDefaultValue));
                }
            }

            return stages;
        }

        /// <summary>
        /// Generates the voltage maximum for the given voltage and records the
        /// resulting limit in the script.
        /// </summary>
        /// <param name="voltage">The voltage being set.</param>
        /// <param name="spec">The voltage specification determining the increase.</param>
        /// <param name="script">The script receiving the voltage limit.</param>
        private IList<IAutoTuneStage> CreateVoltageSetStep(ConfigurableVoltages voltage, SnbVoltageAdjust spec, IAutoTuneScript script)
        {
            double targetIncrease = 0;

            switch (spec)
            {
                case SnbVoltageAdjust.None:
                    targetIncrease = 0;
                    break;
                case SnbVoltageAdjust.Medium:
                    targetIncrease = .0375; // 3.75%
                    break;
                case SnbVoltageAdjust.High:
                    targetIncrease = uncappedVoltageIncrease;
                    break;
                default:
                    throw new InvalidOperationException(
                        string.Format("Unexpected voltage specification: {0}", spec));
            }

            // With no increase, no stage is produced and VoltageLimits is left untouched. Code
            // that reads the limit must check ContainsKey first.
            if (targetIncrease != 0)
            {
                int targetVoltage;
                IList<IAutoTuneStage> retVal = CreateVoltageSetStep(voltage, targetIncrease, out targetVoltage);
                script.VoltageLimits[voltage] = targetVoltage;
                return retVal;
            }

            return new List<IAutoTuneStage>();
        }

        /// <summary>
        /// Retrieves a generic maximum CPU voltage for the current processor type.
        /// Unknown targets default to 1.1.
        /// </summary>
        /// <returns>The corresponding default ruleset value for 1.2 or 1.1</returns>
        private double GetDefaultCpuVoltage()
        {
            // Fix for bug: P185754 - the assumptions around processor type do not apply for sandybridge desktop as the max voltage is 1.4 just like Nehalem. 
            TuningFunctions.RetrieveParameter(ItemId.VccIAMax);
            double retVal = 0;
            // This value is the base voltage that the offset targets and the desktop TDP floor
            // build on.
            switch (processorType)
            {
                case ProcessorType.Jkt: // server
                case ProcessorType.Ivb: // desktop ivybridge
                case ProcessorType.SnbMobile: // mobile sandybridge
                case ProcessorType.Nhm:
                    retVal = 1.2; // See bug: P153360
                    break;
                case ProcessorType.Snb: // desktop sandybridge
                    retVal = 1.1;
                    break;
                default:
                    retVal = 1.1;
                    break;
            }

            Logger.Trace("ATGEN: GetDefaultCpuVoltage returning {0}", retVal);

            return retVal;
        }

        /// <summary>
        /// Takes a setting ID and calculates the target value that exceeds the
        /// baseValue by increasePctg, unless capValue or the top item is
        /// encountered in which case the values will be capped at the respective
        /// values rather than exceeding them.
        /// </summary>
        /// <param name="settingId">The parameter to use to create the input.</param>
        /// <param name="baseValue">The value to increase (either system default or max voltage</param>
        /// <param name="increasePctg">The percentage to increase up to but not exceeding for the parameter.</param>
        /// <param name="capValue">A hard stop on increases.</param>
        /// <param name="targetIdx">The target index of the voltage for use in setting limits</param>
        /// <returns>A list of steps adjusting as necessary (the set steps).</returns>
        private IList<IAutoTuneStage> GenerateVoltageOffsetSteps(ItemId settingId, double baseValue,
            double increasePctg, double capValue, out int targetIdx)
        {
            // The cast throws if the setting is not discrete. A null result yields no stages and
            // sets targetIdx to -1.
            IInitializedDiscreteSetting input = (IInitializedDiscreteSetting)TuningFunctions.RetrieveParameter(settingId);
            List<IAutoTuneStage> stages = new List<IAutoTuneStage>();
            if (input != null && input.IsValueWritable)
            {
                // Multiplier on the increase, scale down 1000x if the first bucket
                // is at or exceeds 1.0.  This makes us reasonably
                // resilient to units quirks in this value.
                double mult = 1;

                // The second entry, not the first, decides the units, because the first offset is
                // typically zero. If it is 1.0 or more, all entries are read as millivolts and
                // scaled by 1/1000, so 25 means 0.025 V. A list with a single entry never triggers
                // the scaling.
                if (input.SupportedValues.Count > 1 && input.SupportedValues[1].CompareTo(1.0m) >= 0)
                {
                    mult = 1.0 / 1000;
                }

                double targetValue = baseValue * (1 + increasePctg);
                // The cap applies to the absolute voltage, not to the offset.
                if (targetValue > capValue)
                {
                    targetValue = capValue;
                }

                // Picks the highest supported value whose voltage, base + value × mult, stays at
                // or below the target. This relies on SupportedValues being in ascending order.
                // Example: base 1.1, Medium 3.75% gives a target of 1.14125. With offsets in mV
                // steps of 5, 40 gives 1.140, which is allowed, and 45 gives 1.145, which is not,
                // so 40 is chosen. If no value qualifies, Last throws InvalidOperationException.
                IComparable targetIdxVal =
                    input.SupportedValues.Last((val) =>
                        {
                            return (Convert.ToDouble(Convert.ToString(val, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture) * mult + baseValue).CompareTo(targetValue) <= 0;
                        });

                // The index of the chosen value is both the value set and the recorded limit.
                targetIdx = input.SupportedValues.IndexOf(targetIdxVal);

                stages.Add(new TuningStageSet(true, false, TaskTimes, settingId, TuningFunctions,
                    SetOperations.Absolute, targetIdx));
            }
            else
            {
                // -1 marks that no stage was created.
                targetIdx = -1;
            }

            return stages;
        }

        /// <summary>
        /// Generates the CPU voltage steps (offset, IO or override) and the VCC GT MAX step.
        /// </summary>
        /// <param name="spec">The voltage specification to apply.</param>
        /// <param name="script">The script receiving the voltage limits.</param>
        /// <param name="cpuVoltage">The resulting assumed CPU voltage.</param>
        /// <returns>The list of voltage steps.</returns>
        private IList<IAutoTuneStage> GenerateVoltageSteps(SnbVoltageAdjust spec, IAutoTuneScript script,
            out double cpuVoltage)
        {
            List<IAutoTuneStage> voltageSteps = new List<IAutoTuneStage>();

            // Retrieve the parameters for supporting automatic voltage adjustment
            IInitializedSetting vccIA = TuningFunctions.RetrieveParameter(ItemId.VccIAMax);
            IInitializedSetting vccIO = TuningFunctions.RetrieveParameter(ItemId.VccIOMax);
            IInitializedSetting cpuVoltageOffset = TuningFunctions.RetrieveParameter(ItemId.IAOffsetVoltage);

            double targetDefaultVal = GetDefaultCpuVoltage();

            // Compute the cap on the voltage based on current settings
            double voltageCap = Convert.ToDouble(
                Convert.ToString(this.Constraints.GetVoltageMaximum(ConfigurableVoltages.Central), CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

            double targetChangeOfVoltage = 0;

            // Same percentages as CreateVoltageSetStep: 3.75% for Medium and 7.5% for High.
            // Callers skip this method for None, so the None case adds nothing.
            switch (spec)
            {
                case SnbVoltageAdjust.None:
                    targetChangeOfVoltage = 0;
                    break;
                case SnbVoltageAdjust.Medium:
                    targetChangeOfVoltage = .0375; // 3.75%
                    break;
                case SnbVoltageAdjust.High:
                    targetChangeOfVoltage = uncappedVoltageIncrease;
                    break;
            }

            cpuVoltage = targetDefaultVal;

            // Only one voltage path is used, in this priority: IA offset, then VccIO max, then
            // VccIA override. A writable offset suppresses the other two even when they are also
            // writable.
            if (cpuVoltageOffset != null && cpuVoltageOffset.IsValueWritable)
            {
                int targetVCCIndex;
                IList<IAutoTuneStage> voltageStages =
                    GenerateVoltageOffsetSteps(ItemId.IAOffsetVoltage, targetDefaultVal, targetChangeOfVoltage, voltageCap, out targetVCCIndex);

                if (voltageStages.Count > 0)
                {
                    voltageSteps.AddRange(voltageStages);
                    // The offset path records its limit under OffsetVccIA, not Central.
                    script.VoltageLimits[ConfigurableVoltages.OffsetVccIA] = targetVCCIndex;
                    IInitializedDiscreteSetting supportInfo = cpuVoltageOffset as IInitializedDiscreteSetting;

                    // Adjust the target core voltage if we found a valid offset
                    if (targetVCCIndex > 0 && supportInfo != null && targetVCCIndex < supportInfo.SupportedValues.Count)
                    {
                        double adjVal = Convert.ToDouble(Convert.ToString(supportInfo.SupportedValues[targetVCCIndex], CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                        // Supported values above 2 cannot be volts here, so they are taken as
                        // millivolts. For example, 40 becomes 0.04 and cpuVoltage becomes 1.1 +
                        // 0.04 = 1.14.
                        if (adjVal > 2)
                        {
                            Logger.Trace("ATGEN: cpu voltage offset value is greater than 2, assuming units of mV");
                            adjVal = adjVal / 1000;
                        }

                        // The offset is added to the assumed default voltage.
                        cpuVoltage = targetDefaultVal + adjVal;
                        Logger.Trace("ATGEN: Using CPU Voltage Offset. Assuming CPU voltage of {0}", cpuVoltage);
                    }
                }
            }
            else if (vccIO != null && vccIO.IsValueWritable)
            {
                int targetTurboIndex;
                IList<IAutoTuneStage> voltageStages =
                    GenerateVoltageOffsetSteps(ItemId.VccIOMax, targetDefaultVal, targetChangeOfVoltage, voltageCap, out targetTurboIndex);

                if (voltageStages.Count > 0)
                {
                    voltageSteps.AddRange(voltageStages);
                    // The VccIO path records its limit under ContextTurbo.
                    script.VoltageLimits[ConfigurableVoltages.ContextTurbo] = targetTurboIndex;
                    IInitializedDiscreteSetting supportInfo = vccIO as IInitializedDiscreteSetting;

                    // Adjust the target core voltage if we found a valid offset
                    if (targetTurboIndex > 0 && supportInfo != null && targetTurboIndex < supportInfo.SupportedValues.Count)
                    {
                        double adjVal = Convert.ToDouble(Convert.ToString(supportInfo.SupportedValues[targetTurboIndex], CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                        if (adjVal > 2)
                        {
                            Logger.Trace("ATGEN: Turbo voltage offset value is greater than 2, assuming units of mV");
                            adjVal = adjVal / 1000;
                        }

                        cpuVoltage = targetDefaultVal + adjVal;
                        Logger.Trace("ATGEN: Using Turbo CPU Voltage. Assuming CPU voltage of {0}", cpuVoltage);
                    }
                }
            }
            else if (vccIA != null && vccIA.IsValueWritable)
            {
                // Set PCU Max
                voltageSteps.AddRange(CreateVoltageSetStep(ConfigurableVoltages.Central, spec, script));
                IInitializedDiscreteSetting supportInfo = vccIA as IInitializedDiscreteSetting;

                // Adjust the target core voltage if we  found a valid offset
                if (script.VoltageLimits.ContainsKey(ConfigurableVoltages.Central) && supportInfo != null &&
                    script.VoltageLimits[ConfigurableVoltages.Central] < supportInfo.SupportedValues.Count)
                {
                    cpuVoltage = Convert.ToDouble(Convert.ToString(supportInfo.SupportedValues[script.VoltageLimits[ConfigurableVoltages.Central]], CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    Logger.Trace("ATGEN: Using CPU Voltage Override. Assuming CPU voltage of {0}", cpuVoltage);
                }
            }

            // The graphics voltage is adjusted independently of which CPU path was taken.
            IInitializedSetting vccGT = TuningFunctions.RetrieveParameter(ItemId.VccGTMax);
            if (vccGT != null && vccGT.IsValueWritable)
            {
                voltageSteps.AddRange(CreateVoltageSetStep(ConfigurableVoltages.GraphicsTurbo, spec, script));
            }

            return voltageSteps;
        }

        /// <summary>
        /// Mitigate issues around the processor manufacturer hiding certain turbo modes that are supported
        /// by XTU.  Essentially, tune one down so that the OS and processor have room to bump it back up.
        /// </summary>
        /// <returns>The list of stages.</returns>
        private IList<IAutoTuneStage> HandleLockLimitedTurbo()
        {
            List<IAutoTuneStage> stages = new List<IAutoTuneStage>();

            IInitializedDiscreteSetting oneCoreRatioLimit = (IInitializedDiscreteSetting)
                TuningFunctions.RetrieveParameter(ItemId.TurboRatioLimit);
            IInitializedSetting lockedParam = TuningFunctions.RetrieveParameter(ItemId.FourCoreRatioLimit);

            // Applies only when the one-core and four-core defaults are equal. The one-core limit
            // is then set one index below its default. A default at index 0, or one not in the
            // list, adds no stage.
            if (oneCoreRatioLimit != null && oneCoreRatioLimit.IsValueWritable && lockedParam != null &&
                oneCoreRatioLimit.SystemDefaultValue.CompareTo(lockedParam.SystemDefaultValue) == 0)
            {
                // IndexOf returns -1 if the default is not listed, which leaves no stage.
                int odefRatioLimit = oneCoreRatioLimit.SupportedValues.IndexOf(oneCoreRatioLimit.SystemDefaultValue);
                if (odefRatioLimit - 1 >= 0)
                {
                    stages.Add(new TuningStageSet(true, false, TaskTimes, ItemId.TurboRatioLimit, TuningFunctions,
                        SetOperations.Absolute, odefRatioLimit - 1));
                }
            }
            return stages;
        }

        #region Host Clock

        /// <summary>
        /// Generates the HCF stepping tests and a final validation run.
        /// </summary>
        /// <param name="timeSpan">The desired length for the max tune run.</param>
        /// <param name="testStage">The tests to use for tuning.</param>
        /// <returns>The stages necessary for the HCF operation.</returns>
        private IList<IAutoTuneStage> GenerateHostClockTuningSteps(SnbTimeSpan timeSpan, IAutoTuneStageTest testStage)
        {
            IInitializedDiscreteSetting hcfSetting = TuningFunctions.RetrieveParameter(ItemId.HostClockFrequency) as IInitializedDiscreteSetting;

            // HCF stepping needs at least two supported values. Otherwise the run has no host
            // clock stages.
            if (hcfSetting != null && hcfSetting.IsValueWritable && hcfSetting.SupportedValues != null && hcfSetting.SupportedValues.Count > 1)
            {
                TimeSpan tuneTime;
                TimeSpan testTime;
                float testMargin;
                switch (timeSpan)
                {
                    case SnbTimeSpan.Short:
                        tuneTime = TimeSpan.FromSeconds(hcfTuneShortTuneTime);
                        testTime = TimeSpan.FromSeconds(hcfTuneShortTestTime);
                        testMargin = hcfTuneShortMargin;
                        break;
                    case SnbTimeSpan.Medium:
                        tuneTime = TimeSpan.FromSeconds(hcfTuneMediumTuneTime);
                        testTime = TimeSpan.FromSeconds(hcfTuneMediumTestTime);
                        testMargin = hcfTuneMediumMargin;
                        break;
                    case SnbTimeSpan.Long:
                        tuneTime = TimeSpan.FromSeconds(hcfTuneLongTuneTime);
                        testTime = TimeSpan.FromSeconds(hcfTuneLongTestTime);
                        testMargin = hcfTuneLongMargin;
                        break;
                    default:
                        throw new InvalidOperationException(string.Format("Unexpected time span: {0}",
                            timeSpan));
                }

                // Debug mode shortens only the validation time; tuneTime stays as chosen.
                if (isDebugMode)
                {
                    testTime = TimeSpan.FromSeconds(testGateTimeDebug);
                }

                return GenerateHostClockTuningSteps(tuneTime, testTime, testMargin, testStage);
            }
            else
            {
                return new List<IAutoTuneStage>();
            }
        }

        /// <summary>
        /// Creates the HCF stepping tests with the provided values and a final validation run.
        /// </summary>
        /// <param name="tuneTime">The maximum length of the stepping steps in seconds.</param>
        /// <param name="testTime">The length of the validation stage (duration of cpu and cpu+mem test stages combined)</param>
        /// <param name="testMargin">The error margin before a test failure results.</param>
        /// <param name="testStage">The tests to use for tuning.</param>
        /// <returns>The stages necessary for the HCF operation.</returns>
        private IList<IAutoTuneStage> GenerateHostClockTuningSteps(TimeSpan tuneTime, TimeSpan testTime,
            float testMargin, IAutoTuneStageTest testStage)
        {
            List<IAutoTuneStage> stages = new List<IAutoTuneStage>();

            // Compute the maximum step size to use
            int maxStepSize = GetMaxStepSize(ItemId.HostClockFrequency, hcfTuneMaxStepSize);
            // The same maxStepSize, derived from the 0.06 fraction, is passed for both step-size
            // arguments.
            stages.Add(new TuningStageStep(false, TaskTimes, ItemId.HostClockFrequency, TuningFunctions,
                maxStepSize, maxStepSize, 0, null, testMargin, testStage.Clone(testTime),
                tuneTime, true, true));

            return stages;
        }

        #endregion

        #region Turbo Mode

        /// <summary>
        /// Generates the turbo mode stages.  Generally will generate a long stepping & test tuning step
        /// for each available turbo option in the processor and a final Cpu test stage at the end to
        /// ensure proper execution of the entire profile.  Note that instead of the parameters the 
        /// 'raw' equivalent parameters are used unless the generics have already been stepped down.
        /// 
        /// The sequence for turbo stepping follows the bottom up approach for quicker tuning.  The 
        /// resulting values are used in TDP Stepping, lest that result in some instability.
        /// </summary>
        /// <param name="timeSpan">The desired timespan for all tune steps.</param>
        /// <param name="testStage">The test to use for turbo stepping.</param>
        /// <returns>The list of turbo tuning stages.</returns>
        private IList<IAutoTuneStage> GenerateTurboTuningSteps(SnbTimeSpan timeSpan, IAutoTuneStageTest testStage)
        {
            TimeSpan tuneTime;
            int testMargin;
            TimeSpan testTime;
            switch (timeSpan)
            {
                case SnbTimeSpan.Short:
                    testMargin = turboTuneShortMargin;
                    tuneTime = TimeSpan.FromSeconds(turboTuneShortTuneTime);
                    testTime = TimeSpan.FromSeconds(turboTuneShortTestTime);
                    // Only the Short span honours debug mode here. Medium and Long keep their full
                    // test times.
                    if (isDebugMode)
                    {
                        testTime = TimeSpan.FromSeconds(testGateTimeDebug);
                    }
                    break;
                case SnbTimeSpan.Medium:
                    testMargin = turboTuneMediumMargin;
                    tuneTime = TimeSpan.FromSeconds(turboTuneMediumTuneTime);
                    testTime = TimeSpan.FromSeconds(turboTuneMediumTestTime);
                    break;
                case SnbTimeSpan.Long:
                    testMargin = turboTuneLongMargin;
                    tuneTime = TimeSpan.FromSeconds(turboTuneLongTuneTime);
                    testTime = TimeSpan.FromSeconds(turboTuneLongTestTime);
                    break;
                default:
                    throw new InvalidOperationException(string.Format("Unexpected time span: {0}",
                        timeSpan));
            }

            // The tuning time applies to each stepped ratio separately.
            return GenerateTurboTuningSteps(testMargin, tuneTime, testStage, testTime);
            
        }

        /// <summary>
        /// Generates the turbo tuning stages with specified values.
        /// </summary>
        /// <param name="testMargin">The degradation margin allowed.</param>
        /// <param name="tuningTime">The base time to spend stepping.</param>
        /// <param name="testStage">The test to use for turbo stepping.</param>
        /// <param name="testTime">The target stability time for the testStage</param>
        /// <returns>The list of turbo tuning stages.</returns>
        private IList<IAutoTuneStage> GenerateTurboTuningSteps(int testMargin, TimeSpan tuningTime, IAutoTuneStageTest testStage,
            TimeSpan testTime)
        {
            // Empty when none of the ratio settings is writable.
            List<IAutoTuneStage> stages = new List<IAutoTuneStage>();

            IInitializedSetting oneCoreTurbToFourCoreTurbBump = TuningFunctions.RetrieveParameter(ItemId.OneCoreTurboModeMargin);
            IInitializedSetting oneCoreTurboModeParam = TuningFunctions.RetrieveParameter(ItemId.OneCoreRatioLimit);
            IInitializedSetting twoCoreTurboModeParam = TuningFunctions.RetrieveParameter(ItemId.TwoCoreRatioLimit);
            IInitializedSetting threeCoreTurboModeParam = TuningFunctions.RetrieveParameter(ItemId.ThreeCoreRatioLimit);
            IInitializedSetting fourCoreTurboModeParam = TuningFunctions.RetrieveParameter(ItemId.FourCoreRatioLimit);

            // A writable one-core margin setting replaces all per-core ratio stepping. Only this
            // single stage is returned.
            if (oneCoreTurbToFourCoreTurbBump != null && oneCoreTurbToFourCoreTurbBump.IsValueWritable)
            {
                stages.AddRange(CreateTurboModeSteppingStage(ItemId.OneCoreTurboModeMargin, testMargin, tuningTime, testStage, testTime));
                return stages;
            }
            if (oneCoreTurboModeParam != null && oneCoreTurboModeParam.IsValueWritable)
            {
                stages.AddRange(CreateTurboModeSteppingStage(ItemId.OneCoreRatioLimit, testMargin, tuningTime, testStage, testTime));
                // Two-core is not stepped on its own; it is set from the tuned one-core ratio.
                stages.AddRange(CreateSetToItemIdStep(ItemId.TwoCoreRatioLimit, ItemId.OneCoreRatioLimit,
                    twoCoreTurboModeParam.SystemDefaultValue));
            }
            if (threeCoreTurboModeParam != null && threeCoreTurboModeParam.IsValueWritable)
            {
                // Three-core follows two-core only when the one-core stages ran. Otherwise it
                // becomes the stepped ratio itself.
                if (stages.Count > 0)
                {
                    stages.AddRange(CreateSetToItemIdStep(ItemId.ThreeCoreRatioLimit, ItemId.TwoCoreRatioLimit,
                        threeCoreTurboModeParam.SystemDefaultValue));
                }
                else
                {
                    stages.AddRange(CreateTurboModeSteppingStage(ItemId.ThreeCoreRatioLimit, testMargin, tuningTime,
                        testStage, testTime));
                }
            }
            if (fourCoreTurboModeParam != null && fourCoreTurboModeParam.IsValueWritable)
            {
                // This tests only for existence, not writability, of the one-core setting. Either
                // way, four-core is derived from three-core rather than stepped.
                if (oneCoreTurboModeParam != null)
                {
                    // Since we may have tuned out of the original mode, we need to make sure we tuned in  relation to the
                    // true default value.
                    stages.Add(new TuningStageSet(true, false, TaskTimes, ItemId.FourCoreRatioLimit,
                        TuningFunctions, SetOperations.FromItemIDPlus1Index, (int)ItemId.ThreeCoreRatioLimit,
                        SetMode: true, oldSettingval: fourCoreTurboModeParam.SystemDefaultValue));
                }
                else
                {
                    stages.AddRange(CreateSetToItemIdStep(ItemId.FourCoreRatioLimit, ItemId.ThreeCoreRatioLimit,
                        fourCoreTurboModeParam.SystemDefaultValue));
                }
            }

            return stages;
        }

        /// <summary>
        /// Given an item ID and some other settings, creates a turbo mode tuning step.
        /// </summary>
        /// <param name="itemId">The ratio item to tool.</param>
        /// <param name="testMargin">The degradation margin allowed.</param>
        /// <param name="tuningTime">The base time to spend stepping for this setting.</param>
        /// <param name="testStage">The test to use for turbo stepping.</param>
        /// <param name="testTime">The target stability time for the testStage</param>
        /// <returns>The list of tuning step(s).</returns>
        private IList<IAutoTuneStage> CreateTurboModeSteppingStage(ItemId itemId, int testMargin,
            TimeSpan tuningTime, IAutoTuneStageTest testStage, TimeSpan testTime)
        {
            List<IAutoTuneStage> steps = new List<IAutoTuneStage>();
            // The int margin goes in the slot before null here. The HCF step passes null first and
            // its float margin after, so keep the argument positions as they are.
            steps.Add(new TuningStageStep(false, TaskTimes, itemId, TuningFunctions,
                turboRatioMaxStepSize, turboRatioMaxStepSize, 0, testMargin, null,
                testStage.Clone(testTime), tuningTime, true));
            return steps;
        }
        #endregion
        #endregion
    }
}
