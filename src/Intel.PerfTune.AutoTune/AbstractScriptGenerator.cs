/*
 * Builds lists of autotune stages for platform script generators, which supply GenerateScript and
 * AutoTuneDescriptor. The stages are restore-defaults, test gate, reboot, stress test,
 * set-to-value, set-from-another-setting and voltage raise. Initialize must run before any stage
 * helper, because every helper and lookup reads supported item ids and settings through the
 * TuningFunctions it stores. The constructor fixes the constraints and task times that every
 * created stage shares. The value and voltage helpers turn a requested value into an index into
 * the setting's SupportedValues and hand that index to TuningStageSet as an absolute operation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PlatformDetection;
using Intel.Utilities;

namespace Intel.PerfTune.AutoTune
{
    /// <summary>
    /// Base class for the autotune script generators, holding the stage creation helpers shared by all platforms
    /// </summary>
    internal abstract class AbstractScriptGenerator : IAutoTuneScriptGenerator
    {
        /// <summary>
        /// Passed as the cooldown argument to every stress test stage built by
        /// CreateClonableTestStage.
        /// </summary>
        protected const int ThermalThrottleCooldownTime = 120;

        /// <summary>
        /// Initialize still stores this and the next processor type, but returns false for either
        /// of them.
        /// </summary>
        private const ProcessorType FirstUnsupportedProcessorType = ProcessorType.Unknown;
        private const ProcessorType SecondUnsupportedProcessorType = ProcessorType.Other;

        #region IAutoTuneScriptGenerator Members

        public abstract IAutoTune AutoTuneDescriptor
        {
            get;
            protected set;
        }

        public abstract IAutoTuneScript GenerateScript(TuningTimeID tuningTime, VoltageSpecID voltageSpecs, IDictionary<ParamID, ValueID> config);

        #endregion

        protected ProcessorType ProcessorType
        {
            get;
            private set;
        }

        protected ITuningFunctions TuningFunctions
        {
            get;
            private set;
        }

        protected AutoTuneConstraints Constraints
        {
            get;
            private set;
        }

        protected NormativeTaskTimes TaskTimes
        {
            get;
            private set;
        }

        public AbstractScriptGenerator()
        {
            Constraints = new AutoTuneConstraints();
            NormativeTaskTimes taskTimes = new NormativeTaskTimes();
            // These times go into the single NormativeTaskTimes instance that every stage helper
            // below passes on, so changing them affects all generated stages.
            taskTimes.ApplyCommitTime = 15;
            taskTimes.RebootTime = 480;
            TaskTimes = taskTimes;
        }

        #region Stage Creation Methods

        /// <summary>
        /// Each stage helper returns a list, even when it holds one stage, so callers can join
        /// stage lists with AddRange.
        /// </summary>
        protected IList<IAutoTuneStage> CreateRestoreDefaultsStage()
        {
            return new List<IAutoTuneStage>() { new TuningStageRestoreSystemDefaults(false, TaskTimes, TuningFunctions) };
        }

        protected IList<IAutoTuneStage> CreateTestGateStage(IAutoTuneStageTest testStage, bool restoreDefaults)
        {
            return new List<IAutoTuneStage>() { new TuningStageTestGate(TuningFunctions, TaskTimes, true, testStage, restoreDefaults) };
        }

        protected IList<IAutoTuneStage> CreateRebootStage()
        {
            return new List<IAutoTuneStage>() { new TuningStageReboot(false, TaskTimes) };
        }

        /// <summary>
        /// Returns the test itself rather than a list, so the result can be given to
        /// CreateTestGateStage as its testStage.
        /// </summary>
        protected IAutoTuneStageTest CreateClonableTestStage(TestingModes testType)
        {
            return new TuningStageStressTest(false, TaskTimes, TuningFunctions, TimeSpan.Zero, testType, ThermalThrottleCooldownTime);
        }

        /// <summary>
        /// Creates a stage that sets a setting from the value of another setting, if the setting is writable and the value source is available.
        /// </summary>
        protected IList<IAutoTuneStage> CreateSetToItemIdStepIfExists(ItemId setting, ItemId valueSource, IComparable lowerBounds, IComparable upperBounds)
        {
            IInitializedSetting destination = TuningFunctions.RetrieveParameter(setting);
            IInitializedSetting source = TuningFunctions.RetrieveParameter(valueSource);
            List<IAutoTuneStage> stages = new List<IAutoTuneStage>();
            // This guard avoids the InvalidOperationException in CreateSetToItemIdStep. That
            // method still throws ArgumentException when either id is missing from
            // GetSupportedItemIds.
            if (destination != null && destination.IsValueWritable && source != null)
            {
                stages.AddRange(CreateSetToItemIdStep(setting, valueSource, lowerBounds, upperBounds));
            }
            return stages;
        }

        /// <summary>
        /// Creates a stage that sets a setting from the value of another setting.
        /// </summary>
        protected IList<IAutoTuneStage> CreateSetToItemIdStep(ItemId setting, ItemId valueSource, IComparable lowerBounds, IComparable upperBounds = null)
        {
            // Both supported-id checks run before any setting is retrieved, so an unknown id fails
            // with ArgumentException naming the offending parameter.
            if (!TuningFunctions.GetSupportedItemIds().Contains(setting))
            {
                throw new ArgumentException("Provided setting is not affectable by auto-tuning.", "setting");
            }
            if (!TuningFunctions.GetSupportedItemIds().Contains(valueSource))
            {
                throw new ArgumentException("Provided value source is not affectable by auto-tuning.", "valueSource");
            }

            IInitializedSetting destination = TuningFunctions.RetrieveParameter(setting);
            IInitializedSetting source = TuningFunctions.RetrieveParameter(valueSource);
            List<IAutoTuneStage> stages = new List<IAutoTuneStage>();
            if (destination != null && destination.IsValueWritable && source != null)
            {
                // The operand is the source ItemId cast to int with SetOperations.FromItemID, not
                // a value index. The bounds are passed through unchanged, and upperBounds may be
                // null.
                stages.Add(new TuningStageSet(true, false, TaskTimes, setting, TuningFunctions, SetOperations.FromItemID, (int)valueSource, null, null, null, true, false, lowerBounds, upperBounds));
            }
            else
            {
                throw new InvalidOperationException("Either the destination setting is not writable, or the value source setting is unavailable.");
            }
            return stages;
        }

        /// <summary>
        /// Creates a stage that sets the setting to the given value, if the setting is supported and writable.
        /// </summary>
        protected IList<IAutoTuneStage> CreateSetStepIfExists<T>(ItemId itemId, T value) where T : IComparable
        {
            IList<IAutoTuneStage> stages = new List<IAutoTuneStage>();
            // Unsupported or non-writable settings yield an empty list here instead of an
            // exception.
            if (TuningFunctions.GetSupportedItemIds().Contains(itemId))
            {
                IInitializedSetting knob = TuningFunctions.RetrieveParameter(itemId);
                if (knob != null && knob.IsValueWritable)
                {
                    // CreateSetStep retrieves the setting again and also requires it to be a
                    // discrete setting. A writable setting that is not discrete still throws
                    // ArgumentException from it.
                    stages = CreateSetStep(itemId, value);
                }
            }
            return stages;
        }

        /// <summary>
        /// Creates a stage that sets the setting to the given value.
        /// </summary>
        protected IList<IAutoTuneStage> CreateSetStep<T>(ItemId itemId, T value) where T : IComparable
        {
            IInitializedDiscreteSetting knob = TuningFunctions.RetrieveParameter(itemId) as IInitializedDiscreteSetting;
            List<IAutoTuneStage> stages = new List<IAutoTuneStage>();
            if (knob != null && knob.IsValueWritable)
            {
                // Wrapping the value in ValueID and using its Normalized form lets it match
                // entries in SupportedValues. The stage stores the matching index, not the value
                // itself.
                ValueID valueId = new ValueID(value);
                int index = knob.SupportedValues.IndexOf((IComparable)valueId.Normalized);
                if (index >= 0)
                {
                    stages.Add(new TuningStageSet(true, false, TaskTimes, itemId, TuningFunctions, SetOperations.Absolute, index, null, null, null, true));
                }
                else
                {
                    throw new ArgumentException("Specified value is not available on the provided setting.", "value");
                }
            }
            else
            {
                throw new ArgumentException("Provided setting is not available for auto-tune.", "itemId");
            }
            return stages;
        }

        /// <summary>
        /// Creates a stage that raises the voltage by a percentage of its default, capped at the voltage maximum.
        /// </summary>
        protected IList<IAutoTuneStage> CreateVoltageSetStep(ConfigurableVoltages setting, double pctgIncrease, out int offset)
        {
            List<IAutoTuneStage> stages = new List<IAutoTuneStage>();
            ItemId itemId = ConfigurableVoltageToItemId(setting);
            // Stays -1 with an empty list when the voltage item is not supported, so callers can
            // tell that no stage was made.
            offset = -1;
            if (TuningFunctions.GetSupportedItemIds().Contains(itemId))
            {
                IInitializedDiscreteSetting knob = TuningFunctions.RetrieveParameter(itemId) as IInitializedDiscreteSetting;
                double voltageMaximum = Constraints.GetVoltageMaximum(setting);
                double factor = pctgIncrease + 1d;
                // The default is converted to text and back with the invariant culture, so any
                // numeric representation parses the same way regardless of locale.
                double defaultValue = Convert.ToDouble(Convert.ToString(knob.SystemDefaultValue, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                IComparable targetValue = defaultValue * factor;
                // Example: default 1.2 with pctgIncrease 0.05 gives a factor of 1.05 and a target
                // of 1.26. With a maximum of 1.25 the target is clamped to 1.25.
                if (targetValue.CompareTo(voltageMaximum) > 0)
                {
                    targetValue = voltageMaximum;
                }
                // Rounds down to the largest supported value not above the target, so the result
                // never exceeds the clamp.
                int index = OffsetClosestToValueButNotExceeding(itemId, targetValue);
                stages.Add(new TuningStageSet(true, false, TaskTimes, itemId, TuningFunctions, SetOperations.Absolute, index, null, null, null, true));
                offset = index;
            }
            return stages;
        }

        #endregion

        /// <summary>
        /// Gets the number of supported value steps closest to the given percentage change from the default value, at least one step in the direction of the change.
        /// </summary>
        protected int GetMaxStepSize(ItemId itemId, double percentageChange)
        {
            IInitializedDiscreteSetting knob = TuningFunctions.RetrieveParameter(itemId) as IInitializedDiscreteSetting;
            int defaultIndex = knob.SupportedValues.IndexOf(knob.SystemDefaultValue);
            int targetIndex = TypeHelperFunctions.GetClosestIndexPercentageChange(knob.SupportedValues, defaultIndex, percentageChange);
            // The step is a signed index distance from the default. For example, a default at
            // index 4 and a target at index 6 give +2.
            int stepSize = targetIndex - defaultIndex;
            // When the closest index is the default itself, a nonzero change is forced to one step
            // in its direction. A change of exactly zero returns 0.
            if (stepSize == 0)
            {
                if (percentageChange > 0d)
                {
                    stepSize = 1;
                }
                else if (percentageChange < 0d)
                {
                    stepSize = -1;
                }
            }
            return stepSize;
        }

        /// <summary>
        /// Gets the index of the largest supported value that does not exceed the given value.
        /// </summary>
        protected int OffsetClosestToValueButNotExceeding(ItemId itemId, IComparable value)
        {
            IInitializedDiscreteSetting knob = TuningFunctions.RetrieveParameter(itemId) as IInitializedDiscreteSetting;
            if (knob == null)
            {
                throw new InvalidOperationException("Provided setting is not available on this platform.");
            }
            ValueID comparableValue = new ValueID(value);
            // Only supported values less than or equal to the normalized value are kept, and the
            // greatest of them is chosen. Its position in SupportedValues is the offset returned.
            IComparable closestValue = knob.SupportedValues.Where(v => v.CompareTo(comparableValue.Normalized) <= 0).Max();
            int index = knob.SupportedValues.IndexOf(closestValue);
            return index;
        }

        protected ItemId ConfigurableVoltageToItemId(ConfigurableVoltages setting)
        {
            // Voltage item ids must be laid out in the same order as ConfigurableVoltages,
            // starting at the reserved start. For example, a setting whose enum value is 2 maps to
            // RESERVED_ITEM_VOLTAGE_START + 2.
            return (ItemId)((int)ItemId.RESERVED_ITEM_VOLTAGE_START + (int)setting);
        }

        public virtual bool Initialize(ITuningFunctions tuningFunctions, ProcessorType processorType)
        {
            // A null argument throws before any state changes. Otherwise both properties are
            // overwritten on every call.
            if (tuningFunctions == null)
            {
                throw new ArgumentNullException("tuningFunctions");
            }
            TuningFunctions = tuningFunctions;
            ProcessorType = processorType;
            // False only for the two unsupported types. The caller decides whether to use the
            // generator after a false result.
            return processorType != FirstUnsupportedProcessorType && processorType != SecondUnsupportedProcessorType;
        }
    }
}
