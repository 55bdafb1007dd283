/*
 * Wraps one writable discrete setting as an auto-tune stage. It tracks the value the stage started
 * from, the last value known to be stable, an optional nested test stage, and an optional
 * stress-test margin given either as index steps or as a percentage. The constructor stores
 * identity and options and then binds to the live setting through RestoreState. Deserialization
 * leaves the non-serialized members null, so RestoreState must be called once afterwards to rebind
 * them. Reset and the stage method take snapshots of the setting's current value, and
 * GetObjectData writes each value's runtime type before the value so the reading constructor can
 * request that type.
 */
using System;
using Intel.Utilities;
using Intel.PerfTune.CommonDefs;
using Intel.GenericParameters.Input;
using Intel.GenericParameters.ReadOnly;

namespace Intel.PerfTune.AutoTune
{
    internal abstract class AbstractTuningStageSetting : AbstractAutoTuneStage, IAutoTuneStageSetting
    {
        /// <summary>
        /// A pending reboot expectation; RebootRequested is true exactly while this has a value,
        /// and Reset clears it.
        /// </summary>
        protected System.Nullable<ExpectedValueOnRebootTypes> m_ExpectedValueOnReboot = default(System.Nullable<ExpectedValueOnRebootTypes>);
        private ItemId m_ItemId;
        private System.IComparable m_OriginalValue;
        protected System.IComparable m_LastStableValue;
        private IAutoTuneStageTest m_TestStage;
        /// <summary>
        /// The constructor rejects having both this and the percentage margin set; when neither is
        /// set, _GetStressTestMargin returns 0.
        /// </summary>
        protected System.Nullable<int> m_StressTestMarginByIndex = default(System.Nullable<int>);
        protected System.Nullable<float> m_StressTestMarginByPercentage = default(System.Nullable<float>);
        /// <summary>
        /// Not written by GetObjectData, so after deserialization this stays null until
        /// RestoreState assigns it.
        /// </summary>
        [NonSerialized]
        protected ITuningFunctions m_TuningFunctions;
        [NonSerialized]
        protected IInitializedDiscreteSetting m_Setting;

        public ItemId ItemId { get { return m_ItemId; } }
        public IInitializedDiscreteSetting UnderlyingSetting { get { return m_Setting; } }
        public System.IComparable OriginalValue { get { return m_OriginalValue; } }
        public System.IComparable LastStableValue { get { return m_LastStableValue; } }
        public IAutoTuneStageTest TestStage { get { return m_TestStage; } }

        public virtual void RestoreState(ITuningFunctions tuning_functions)
        {
            // A non-null member means the instance is already bound. The constructor binds it, so
            // only a deserialized instance can take a further single call here.
            if (m_TuningFunctions != null)
                throw new System.InvalidOperationException(string.Format("Underlying member has already been assigned for {0}.", m_ItemId));
            if (tuning_functions == null)
                throw new System.ArgumentNullException("tuning_functions");

            // 1. Assign the TuningFunctions member:
            m_TuningFunctions = tuning_functions;

            // 2. Assign and normalize the private Setting member:
            m_Setting = (IInitializedDiscreteSetting)m_TuningFunctions.RetrieveParameter(this.m_ItemId);

            if (m_Setting == null)
                throw new System.ArgumentException(string.Format("tuning_functions(ItemId={0}) must return non-null", m_ItemId));
            // The stage needs a writable setting chosen from a discrete set, because
            // _GetStressTestMargin works with positions in SupportedValues.
            if (m_Setting.ConstraintType != ParameterConstraintTypes.DiscreteSet)
                throw new System.ArgumentException(string.Format("tuning_functions(ItemId={0}).ConstraintType must be equal to ParameterConstraintTypes.DiscreteSet", m_ItemId));
            if (!m_Setting.IsValueWritable)
                throw new System.ArgumentException(string.Format("tuning_functions(ItemId={0}).IsValueWritable must be true.", m_ItemId));
            if (m_Setting.Mode != SettingModes.Discrete)
                throw new System.ArgumentException(string.Format("tuning_functions(ItemId={0}).Mode must be equal to SettingModes.Discrete", m_ItemId));

            // 3. Handle the task:
            if (m_TestStage != null)
                m_TestStage.RestoreState(tuning_functions);
        }

        #region ISerializable Members
        protected AbstractTuningStageSetting(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            this.m_ItemId = (ItemId)info.GetValue("m_ItemId", typeof(ItemId));

            // The stored runtime type is passed back to GetValue so the boxed value comes back as
            // the type it was written with.
            System.Type item_value_type = (System.Type)info.GetValue("m_OriginalValue.Type", typeof(System.Type));
            this.m_OriginalValue = (System.IComparable)info.GetValue("m_OriginalValue", item_value_type);
            item_value_type = (System.Type)info.GetValue("m_LastStableValue.Type", typeof(System.Type));
            this.m_LastStableValue = (System.IComparable)info.GetValue("m_LastStableValue", item_value_type);

            // GetObjectData writes typeof(object) as a marker for an absent test stage, and no
            // test-stage value is stored in that case.
            System.Type op_type = (System.Type)info.GetValue("m_TestStage.Type", typeof(System.Type));
            if (op_type == typeof(object))
                m_TestStage = null;
            else
                m_TestStage = (IAutoTuneStageTest)info.GetValue("m_TestStage", op_type);

            m_ExpectedValueOnReboot = (System.Nullable<ExpectedValueOnRebootTypes>)info.GetValue("m_ExpectedValueOnReboot", typeof(System.Nullable<ExpectedValueOnRebootTypes>));
            m_StressTestMarginByIndex = (System.Nullable<int>)info.GetValue("m_StressTestMarginByIndex", typeof(System.Nullable<int>));
            m_StressTestMarginByPercentage = (System.Nullable<float>)info.GetValue("m_StressTestMarginByPercentage", typeof(System.Nullable<float>));
        }

        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);

            info.AddValue("m_ItemId", m_ItemId);

            // Both values must be non-null here because GetType is called on them; Reset is what
            // first assigns them from the setting.
            info.AddValue("m_OriginalValue.Type", m_OriginalValue.GetType());
            info.AddValue("m_OriginalValue", m_OriginalValue);
            info.AddValue("m_LastStableValue.Type", m_LastStableValue.GetType());
            info.AddValue("m_LastStableValue", m_LastStableValue);

            if (m_TestStage != null)
            {
                info.AddValue("m_TestStage.Type", m_TestStage.GetType());
                info.AddValue("m_TestStage", m_TestStage);
            }
            else
            {
                info.AddValue("m_TestStage.Type", typeof(object));
            }

            info.AddValue("m_ExpectedValueOnReboot", m_ExpectedValueOnReboot);
            // The explicit nullable type makes a missing margin round-trip as a null of that type.
            info.AddValue("m_StressTestMarginByIndex", m_StressTestMarginByIndex, typeof(System.Nullable<int>));
            info.AddValue("m_StressTestMarginByPercentage", m_StressTestMarginByPercentage, typeof(System.Nullable<float>));
        }
        #endregion

        /// <summary>
        /// The base stage receives a fixed placeholder message.
        /// </summary>
        public AbstractTuningStageSetting(
            bool is_critical,
            NormativeTaskTimes task_times,
            ItemId item_id,
            ITuningFunctions tuning_functions,
            System.Nullable<int> stress_test_margin_by_index,
            System.Nullable<float> stress_test_margin_by_percentage,
            IAutoTuneStageTest test_stage,
            bool optional)
            : base(is_critical, task_times, "Unspecified message", optional)
        {

            if (tuning_functions == null)
                throw new System.ArgumentNullException("tuning_functions");
            // The margin can be expressed in only one form, either as index steps or as a
            // percentage, never both.
            if (stress_test_margin_by_index.HasValue && stress_test_margin_by_percentage.HasValue)
                throw new System.ArgumentException("stress_test_margin_by_index and stress_test_margin_by_percentage cannot both be non-null");

            this.m_ItemId = item_id;
            this.m_TestStage = test_stage;
            this.m_StressTestMarginByIndex = stress_test_margin_by_index;
            this.m_StressTestMarginByPercentage = stress_test_margin_by_percentage;

            // Binding here makes a missing, read-only or non-discrete setting fail during
            // construction instead of later.
            RestoreState(tuning_functions);
        }

        public override void Reset(IAutoTuneState state)
        {
            base.Reset(state);

            // The stage restarts from the setting's live value, which then counts both as the
            // original value and as the last stable one.
            m_LastStableValue = m_OriginalValue = m_Setting.Value;
            m_ExpectedValueOnReboot = null; 
        }

        public override bool RebootRequested { get { return m_ExpectedValueOnReboot.HasValue; } }

        /// <summary>
        /// The original value is re-read only when the base stage method reports success; on false,
        /// the earlier snapshot is kept.
        /// </summary>
        protected override bool _StageMethod(IAutoTuneState state)
        {
            if (base._StageMethod(state))
            {
                m_OriginalValue = m_Setting.Value;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the margin as a signed number of index steps relative to index_target_value. An
        /// index margin of 2 returns 2. With a percentage margin, if the helper returns 7 for a
        /// target of 5, the margin is 7 - 5 = 2.
        /// </summary>
        public virtual int _GetStressTestMargin(int index_target_value)
        {
            int stress_test_margin = 0;
            int index_target_value2 = 0;
            if (m_StressTestMarginByIndex.HasValue)
            {
                stress_test_margin = m_StressTestMarginByIndex.Value;
            }
            else if (m_StressTestMarginByPercentage.HasValue)
            {
                // The helper's result is used as an index into SupportedValues, and the margin is
                // its distance from the target index.
                index_target_value2 = TypeHelperFunctions.GetClosestIndexPercentageChange(this.m_Setting.SupportedValues, index_target_value, (double)m_StressTestMarginByPercentage.Value);
                stress_test_margin = index_target_value2 - index_target_value;
                // The sign of the index margin must match the sign of the percentage. A percentage
                // of exactly 0 skips both checks.
                if (m_StressTestMarginByPercentage.Value > 0.0F && stress_test_margin < 0)
                    throw new AutoTuneException(string.Format("A stress test percentage margin of {0} should not result in a negative stress test index margin of {1} for {2}.", m_StressTestMarginByPercentage.Value, stress_test_margin, ItemId));
                if (m_StressTestMarginByPercentage.Value < 0.0F && stress_test_margin > 0)
                    throw new AutoTuneException(string.Format("A stress test percentage margin of {0} should not result in a positive stress test index margin of {1} for {2}.", m_StressTestMarginByPercentage.Value, stress_test_margin, ItemId));
            }
            return stress_test_margin;
        }
    }
}
