/*
 * Searches a setting's ordered list of supported values for the furthest stable value in one
 * direction: upward when the apply-supported step is positive, downward when it is negative. It
 * does this by running a chain of inner absolute-set stages. Initialization fixes the search
 * window, builds the first inner stage and predicts total time and task count. _StageMethod then
 * repeats a cycle: run the current inner stage, narrow the upper or lower bound from its outcome,
 * and ask _GetNextTuningStage for another stage. The cycle ends when no step remains inside the
 * bounds or the time budget. Finished inner-stage task descriptions collect in m_CompletedTasks,
 * which together with the current inner stage feed every progress property; custom serialization
 * stores each IComparable field beside its runtime type.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using System.Collections.ObjectModel;

namespace Intel.PerfTune.AutoTune
{
    using ItemId = Intel.PerfTune.CommonDefs.ItemId;
    using IInitializedSetting = Intel.PerfTune.CommonDefs.IInitializedSetting;

    /// <summary>
    /// A stage setting whose own work is delegated to successive TuningStageSet instances. It is
    /// serializable so an in-progress search, including its current inner stage and narrowed
    /// bounds, can be saved and restored.
    /// </summary>
    [Serializable]
    internal sealed class TuningStageStep : AbstractTuningStageSetting
    {
        #region private fields

        /// <summary>
        /// Index step used when the setting supports apply. Its sign sets the search direction for
        /// the whole stage: positive climbs toward the end of the supported-values list, negative
        /// descends toward its start; zero is rejected in _InitTuningStageStep.
        /// </summary>
        private int m_MaxStepSizeApplySupported;
        /// <summary>
        /// Index step used instead of m_MaxStepSizeApplySupported when
        /// UnderlyingSetting.ApplySupported is false. It must have the same sign as the supported
        /// step, and it is also the divisor for the reboot-driven part of the stage-count estimate.
        /// </summary>
        private int m_MaxStepSizeApplyUnsupported;

        /// <summary>
        /// Divided by m_MaxStepSizeApplyUnsupported to give the base number of extra stages in the
        /// estimate; for example 4 / 2 adds 2 stages.
        /// </summary>
        private int m_NumberValuesRequireReboot;
        /// <summary>
        /// Time budget for the whole search. Init replaces a non-positive value with
        /// TimeSpan.MaxValue, meaning no limit.
        /// </summary>
        private TimeSpan m_QuitAfter = TimeSpan.MaxValue;

        /// <summary>
        /// Far end of the search window as supplied by the caller; null means the last supported
        /// value (upward search) or the first one (downward search).
        /// </summary>
        private IComparable m_OriginalBound;
        /// <summary>
        /// Starting point as supplied by the caller; null means the setting's value at init time.
        /// </summary>
        private IComparable m_ExtremeStartValue;
        /// <summary>
        /// The current search window, held as values from SupportedValues and narrowed after every
        /// inner stage. GetObjectData calls GetType on both bounds without a null check, so they
        /// must be set before serializing.
        /// </summary>
        private IComparable m_UpperBound;
        private IComparable m_LowerBound;
        /// <summary>
        /// The setting's value when no further inner stage could be built; it stays null until the
        /// search finishes.
        /// </summary>
        private IComparable m_FinalMinMax;
        /// <summary>
        /// Value captured on the first pass of _StageMethod; m_FinalMinMax is compared against it
        /// to decide m_IsSuccessful.
        /// </summary>
        private IComparable m_ValueAtStageStart;

        /// <summary>
        /// Inner stage currently being run or waiting to run. Null means the search has nothing
        /// left to do, and the progress properties then report only completed tasks.
        /// </summary>
        private TuningStageSet m_CurrentSetStage = null;

        /// <summary>
        /// Task descriptions of finished inner stages, appended in order as each one completes.
        /// </summary>
        private List<string> m_CompletedTasks = new List<string>();
        /// <summary>
        /// Task count predicted at init, reduced by each finished inner stage's task count and
        /// floored at 0.
        /// </summary>
        private int m_InitialPredictionRemainingTasks = 0;
        /// <summary>
        /// Estimated time of one inner stage, taken from the first inner stage and reported for
        /// every task index.
        /// </summary>
        private TimeSpan m_EstimatedTimePerInnerStage = new TimeSpan(0);

        /// <summary>
        /// Forwarded unchanged to every inner TuningStageSet that is created.
        /// </summary>
        bool m_SkipApply;

        /// <summary>
        /// Counter passed to AssignID as the sub-identifier. It is incremented before each
        /// assignment, so the first inner stage gets 1.
        /// </summary>
        private int m_NumStagesCreated = 0;

        #endregion

        /// <summary>
        /// Global task index: completed inner-stage tasks plus the position inside the current
        /// inner stage. For example, 6 completed and the inner stage at task 2 gives 8.
        /// </summary>
        public override int TaskIndex
        {
            get
            {
                if( m_CurrentSetStage != null )
                    return m_CompletedTasks.Count + m_CurrentSetStage.TaskIndex;
                return m_CompletedTasks.Count;
            }
        }

        /// <summary>
        /// Builds a new list only when an inner stage exists. Otherwise it returns a read-only
        /// wrapper over m_CompletedTasks itself, which reflects later additions.
        /// </summary>
        public override ReadOnlyCollection<string> KnownTaskDescriptions
        {
            get
            {
                List<string> tasks_completed;
                if( m_CurrentSetStage != null )
                {
                    tasks_completed = new List<string>(m_CompletedTasks.Count + m_CurrentSetStage.KnownTaskDescriptions.Count);
                    tasks_completed.AddRange(m_CompletedTasks);
                    tasks_completed.AddRange(m_CurrentSetStage.KnownTaskDescriptions);
                }
                else
                    tasks_completed = m_CompletedTasks;
                return tasks_completed.AsReadOnly();
            }
        }

        /// <summary>
        /// Exposes the apply-supported step, whose sign is what _StageMethod uses to pick log
        /// wording and the direction of the success test.
        /// </summary>
        public int MaxStepSize
        {
            get
            {
                return m_MaxStepSizeApplySupported;
            }
        }
        public IComparable FinalMinMax
        {
            get
            {
                return m_FinalMinMax;
            }
        }

        /// <summary>
        /// Takes whichever is larger, the remaining prediction or the inner stage's own count, and
        /// adds it to the completed count. For example, 6 completed, prediction 9 and inner
        /// estimate 3 gives 15.
        /// </summary>
        public override int EstimatedTotalTaskCount
        {
            get
            {
                if (m_CurrentSetStage == null)
                {
                    // This stage is finished.
                    return m_CompletedTasks.Count;
                }
                else if (m_InitialPredictionRemainingTasks > m_CurrentSetStage.EstimatedTotalTaskCount)
                {
                    // This is an optimistic estimate. It is likely that the actual number of tasks will
                    // be greater.
                    return m_CompletedTasks.Count + m_InitialPredictionRemainingTasks;
                }
                else
                {
                    return m_CompletedTasks.Count + m_CurrentSetStage.EstimatedTotalTaskCount;
                }
            }
        }

        #region Serialization

        /// <summary>
        /// Deserialization constructor, mirroring GetObjectData key by key. For each nullable
        /// IComparable it first reads the stored Type; typeof(object) marks a field that was null
        /// and whose value was never written, so the field is left null. The two bounds are read
        /// unconditionally because GetObjectData always writes them with their real type.
        /// </summary>
        private TuningStageStep(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            m_MaxStepSizeApplySupported = info.GetInt32("m_MaxStepSizeApplySupported");
            m_MaxStepSizeApplyUnsupported = info.GetInt32("m_MaxStepSizeApplyUnsupported");
            m_NumberValuesRequireReboot = info.GetInt32("m_NumberValuesRequireReboot");
            m_QuitAfter = (TimeSpan)info.GetValue("m_QuitAfter", typeof(TimeSpan));

            Type t;
            t = (Type)info.GetValue("m_OriginalBound.Type", typeof(Type));
            if (t != typeof(object))
                m_OriginalBound = (IComparable)info.GetValue("m_OriginalBound", t);
            t = (Type)info.GetValue("m_ExtremeStartValue.Type", typeof(Type));
            if (t != typeof(object))
                m_ExtremeStartValue = (IComparable)info.GetValue("m_ExtremeStartValue", t);
            t = (Type)info.GetValue("m_UpperBound.Type", typeof(Type));
            m_UpperBound = (IComparable)info.GetValue("m_UpperBound", t);
            t = (Type)info.GetValue("m_LowerBound.Type", typeof(Type));
            m_LowerBound = (IComparable)info.GetValue("m_LowerBound", t);
            t = (Type)info.GetValue("m_FinalMinMax.Type", typeof(Type));
            if (t != typeof(object))
                m_FinalMinMax = (IComparable)info.GetValue("m_FinalMinMax", t);
            t = (Type)info.GetValue("m_ValueAtStageStart.Type", typeof(Type));
            if (t != typeof(object))
                m_ValueAtStageStart = (IComparable)info.GetValue("m_ValueAtStageStart", t);
            
            // The inner stage is restored through its own serialization, so a search interrupted
            // mid-stage resumes with the same inner stage.
            m_CurrentSetStage = (TuningStageSet)info.GetValue("m_CurrentSetStage", typeof(TuningStageSet));

            m_CompletedTasks = (List<string>)info.GetValue("m_CompletedTasks", typeof(List<string>));
            m_InitialPredictionRemainingTasks = (int)info.GetValue("m_InitialPredictionRemainingTasks", typeof(int));
            m_EstimatedTimePerInnerStage = (TimeSpan)info.GetValue("m_EstimatedTimePerInnerStage", typeof(TimeSpan));

            m_SkipApply = info.GetBoolean("m_SkipApply");

            m_NumStagesCreated = info.GetInt32("m_NumStagesCreated");
        }

        /// <summary>
        /// Writes a ".Type" entry before every IComparable so the constructor can call GetValue
        /// with the concrete type. A null field records typeof(Object) and omits the value. Key
        /// names must match the constructor exactly.
        /// </summary>
        override public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("m_MaxStepSizeApplySupported", m_MaxStepSizeApplySupported);
            info.AddValue("m_MaxStepSizeApplyUnsupported", m_MaxStepSizeApplyUnsupported);
            info.AddValue("m_NumberValuesRequireReboot", m_NumberValuesRequireReboot);
            info.AddValue("m_QuitAfter", m_QuitAfter);
            if (m_OriginalBound == null)
                info.AddValue("m_OriginalBound.Type", typeof(Object));
            else
            {
                info.AddValue("m_OriginalBound.Type", m_OriginalBound.GetType());
                info.AddValue("m_OriginalBound", m_OriginalBound);
            }
            if (m_ExtremeStartValue == null)
                info.AddValue("m_ExtremeStartValue.Type", typeof(Object));
            else
            {
                info.AddValue("m_ExtremeStartValue.Type", m_ExtremeStartValue.GetType());
                info.AddValue("m_ExtremeStartValue", m_ExtremeStartValue);
            }
            info.AddValue("m_UpperBound.Type", m_UpperBound.GetType());
            info.AddValue("m_UpperBound", m_UpperBound);
            info.AddValue("m_LowerBound.Type", m_LowerBound.GetType());
            info.AddValue("m_LowerBound", m_LowerBound);
            if (m_FinalMinMax == null)
                info.AddValue("m_FinalMinMax.Type", typeof(Object));
            else
            {
                info.AddValue("m_FinalMinMax.Type", m_FinalMinMax.GetType());
                info.AddValue("m_FinalMinMax", m_FinalMinMax);
            }
            if (m_ValueAtStageStart == null)
                info.AddValue("m_ValueAtStageStart.Type", typeof(Object));
            else
            {
                info.AddValue("m_ValueAtStageStart.Type", m_ValueAtStageStart.GetType());
                info.AddValue("m_ValueAtStageStart", m_ValueAtStageStart);
            }

            info.AddValue("m_CurrentSetStage", m_CurrentSetStage);

            info.AddValue("m_CompletedTasks", m_CompletedTasks);
            info.AddValue("m_InitialPredictionRemainingTasks", m_InitialPredictionRemainingTasks);
            info.AddValue("m_EstimatedTimePerInnerStage", m_EstimatedTimePerInnerStage);

            info.AddValue("m_SkipApply", m_SkipApply);

            info.AddValue("m_NumStagesCreated", m_NumStagesCreated);
        }

        #endregion

        /// <summary>
        /// Shared setup for the constructors and Reset. It sets the direction and bounds, validates
        /// the step signs, forces the stress-margin signs to match the direction, builds the first
        /// inner stage without a time limit, and predicts total time and task count from it.
        /// </summary>
        void _InitTuningStageStep(int apply_supported_max_step,
                                  int apply_unsupported_max_step,
                                  int num_values_that_require_reboot,
                                  IComparable extreme_start_value,
                                  IComparable bound,
                                  TimeSpan quit_after,
                                  bool skip_apply
                )
        {
            m_SkipApply = skip_apply;
            m_OriginalBound = bound;
            m_ExtremeStartValue = extreme_start_value;
            // Upward search: the start is the lower bound and the far end is the upper bound. For
            // example, supported values [a,b,c,d,e] with current c and no bound give lower c and
            // upper e.
            if (apply_supported_max_step > 0)
            {
                m_LowerBound = m_ExtremeStartValue != null ? m_ExtremeStartValue : m_Setting.Value;
                m_UpperBound = m_OriginalBound != null ? m_OriginalBound : m_Setting.SupportedValues[m_Setting.SupportedValues.Count - 1];
            }
            else if (apply_supported_max_step < 0)
            {
                // Downward search mirrors the upward case: the far end (bound or first supported
                // value) is the lower bound and the start is the upper bound.
                m_LowerBound = m_OriginalBound != null ? m_OriginalBound : m_Setting.SupportedValues[0];
                m_UpperBound = m_ExtremeStartValue != null ? m_ExtremeStartValue : m_Setting.Value;
            }
            else if (apply_supported_max_step == 0)
            {
                throw new System.ArgumentException("max_step must be nonzero");
            }
            // The apply-unsupported step must point the same way, because either step may be
            // chosen per inner stage.
            if (apply_supported_max_step > 0 && apply_unsupported_max_step <= 0)
                throw new ArgumentException("If (apply_supported_max_step > 0) then apply_unsupported_max_step must be greater than 0.");
            if (apply_supported_max_step < 0 && apply_unsupported_max_step >= 0)
                throw new ArgumentException("If (apply_supported_max_step < 0) then apply_unsupported_max_step must be less than 0.");

            // Margins are made to share the step's sign. For example, an index margin of -2
            // becomes 2 for an upward search and stays -2 for a downward one.
            if (apply_supported_max_step > 0)
            {
                // When max_step is positive then try higher values, if possible (value may exceed bound).
                if (m_StressTestMarginByIndex.HasValue)
                    m_StressTestMarginByIndex = new Nullable<int>(Math.Abs(m_StressTestMarginByIndex.Value));
                if (m_StressTestMarginByPercentage.HasValue)
                    m_StressTestMarginByPercentage = new Nullable<float>(Math.Abs(m_StressTestMarginByPercentage.Value));
            }
            else if (apply_supported_max_step < 0)
            {
                // When max_step is negative then try lower values, if possible (value may exceed bound).
                if (m_StressTestMarginByIndex.HasValue)
                    m_StressTestMarginByIndex = new Nullable<int>(Math.Abs(m_StressTestMarginByIndex.Value) * -1);
                if (m_StressTestMarginByPercentage.HasValue)
                    m_StressTestMarginByPercentage = new Nullable<float>(Math.Abs(m_StressTestMarginByPercentage.Value) * -1);
            }
            else
                throw new ArgumentException("apply_supported_max_step must be non-zero");

            m_MaxStepSizeApplySupported = apply_supported_max_step;
            m_MaxStepSizeApplyUnsupported = apply_unsupported_max_step;
            m_NumberValuesRequireReboot = num_values_that_require_reboot;
            // A zero or negative quit time means no limit, so _TimeRemaining stays positive.
            m_QuitAfter = quit_after.Ticks <= 0 ? TimeSpan.MaxValue : quit_after;


            // Uses TimeSpan.MaxValue and a null state, so this first inner stage is never rejected
            // for time and nothing is logged. _StageMethod rebuilds it on its first pass with the
            // real remaining time.
            m_CurrentSetStage = _GetNextTuningStage(TimeSpan.MaxValue, m_UpperBound, m_LowerBound, (m_ExtremeStartValue != null ? m_ExtremeStartValue : m_Setting.Value), m_MaxStepSizeApplySupported, m_MaxStepSizeApplyUnsupported, null);
            StringBuilder step_message = new StringBuilder();
            string minima_maxima_title = apply_supported_max_step > 0 ? "the maximum" : "the minimum";
            step_message.AppendFormat("Attempt to find {0} of the {1} setting.", minima_maxima_title, Intel.PerfTune.CommonDefs.ItemIdUtil.GetLocalizedItemIdString(this.ItemId));
            m_Message = step_message.ToString();

            m_TotalRequiredTime = new TimeSpan(0);
            m_InitialPredictionRemainingTasks = 0;
            m_EstimatedTimePerInnerStage = new TimeSpan(0);

            ReadOnlyCollection<IComparable> supported_values = this.UnderlyingSetting.SupportedValues;
            int default_index = supported_values.IndexOf(this.UnderlyingSetting.SystemDefaultValue);
            // The estimate is made only when a first stage exists; otherwise the total time stays
            // zero and the prediction stays 0.
            if (m_CurrentSetStage != null)
            {
                m_EstimatedTimePerInnerStage = m_CurrentSetStage.EstimatedTotalTime.Value;
                // The reboot term uses integer division with the unsupported step's sign. For
                // example, 4 / -2 gives -2, which lowers the stage count for a downward search.
                int num_stages = _GetNumStages(default_index, supported_values, _TimeRemaining,
                    m_CurrentSetStage.EstimatedTotalTime.Value, m_NumberValuesRequireReboot / m_MaxStepSizeApplyUnsupported,
                    m_MaxStepSizeApplySupported, m_MaxStepSizeApplyUnsupported);
                // The estimate is stages times one inner stage's time plus one reboot time. For
                // example, 3 stages of 60 s plus a 90 s reboot gives 270 s.
                m_TotalRequiredTime = m_TotalRequiredTime.Value.Add(new TimeSpan((num_stages * m_CurrentSetStage.EstimatedTotalTime.Value.Ticks)
                                                                        + TimeSpan.FromSeconds(this.m_NormativeTaskTimes.RebootTime).Ticks));
                m_InitialPredictionRemainingTasks += num_stages * m_CurrentSetStage.KnownTaskDescriptions.Count;
            }
        }

        /// <summary>
        /// Chains to the full constructor with skip_apply false, then calls Reset, which reruns
        /// base reset and _InitTuningStageStep from the stored fields.
        /// </summary>
        public TuningStageStep(bool is_critical,
                               NormativeTaskTimes task_times,
                               ItemId item_id,
                               ITuningFunctions tuning_functions,
                               int apply_supported_max_step,
                               int apply_unsupported_max_step,
                               int num_values_that_require_reboot,
                               int? stress_test_margin_by_index,
                               float? stress_test_margin_by_percentage,
                               IAutoTuneStageTest test_stage,
                               TimeSpan quit_after_time, 
                               bool optional)
            :this(is_critical, task_times, item_id, tuning_functions, apply_supported_max_step, apply_unsupported_max_step, num_values_that_require_reboot, stress_test_margin_by_index, stress_test_margin_by_percentage, test_stage, quit_after_time, optional, false)
        {
            Reset(null);
        }

        
        /// <summary>
        /// Passes no start value or bound, so the search begins at the current value and may run to
        /// the end of the supported list.
        /// </summary>
        public TuningStageStep(bool is_critical,
                               NormativeTaskTimes task_times,
                               ItemId item_id,
                               ITuningFunctions tuning_functions,
                               int apply_supported_max_step,
                               int apply_unsupported_max_step,
                               int num_values_that_require_reboot,
                               int? stress_test_margin_by_index,
                               float? stress_test_margin_by_percentage,
                               IAutoTuneStageTest test_stage,
                               TimeSpan quit_after_time, 
                               bool optional,
                               bool skip_apply )
            : base(is_critical, task_times, item_id, tuning_functions, stress_test_margin_by_index, stress_test_margin_by_percentage, test_stage, optional)
        {
            _InitTuningStageStep(apply_supported_max_step, apply_unsupported_max_step, num_values_that_require_reboot, null, null, quit_after_time, skip_apply);
            Reset(null);
        }

        /// <summary>
        /// Variant with an explicit start value and far bound. It always passes false for optional
        /// and skip_apply.
        /// </summary>
        public TuningStageStep(bool is_critical,
                               NormativeTaskTimes task_times,
                               ItemId item_id,
                               ITuningFunctions tuning_functions,
                               int apply_supported_max_step,
                               int apply_unsupported_max_step,
                               int num_values_that_require_reboot,
                               IComparable extreme_start_value,
                               IComparable bound,
                               int? stress_test_margin_by_index,
                               float? stress_test_margin_by_percentage,
                               IAutoTuneStageTest test_stage,
                               TimeSpan quit_after_time) 
            : base(is_critical, task_times, item_id, tuning_functions, stress_test_margin_by_index, stress_test_margin_by_percentage, test_stage, false)
        {
            _InitTuningStageStep(apply_supported_max_step,apply_unsupported_max_step,num_values_that_require_reboot,extreme_start_value,bound,quit_after_time, false);
            Reset(null);
        }

        /// <summary>
        /// Predicts how many inner stages will run, roughly half the sum of log2 of the step and of
        /// half the list length, plus base_num_stages. It then caps that number by how many whole
        /// stage times fit strictly inside time_remaining. ci is not read.
        /// </summary>
        static int _GetNumStages(int ci, ReadOnlyCollection<IComparable> svs, TimeSpan time_remaining, TimeSpan time_per_stage, int base_num_stages, int max_step_size_applysupported, int max_step_size_applyunsupported)
        {
            int retval;

            int max_step_size = Math.Abs(max_step_size_applysupported);
            if( max_step_size_applysupported == 0 )
                throw new AutoTuneException("Cannot have a step size of 0");

            // Math.Log results are truncated before the integer halving. For example, step 8 and
            // 32 values give (3 + 4) / 2 = 3; with base 2 that becomes 5.
            int num_stages = (((int)Math.Log(max_step_size, 2)) + ((int)Math.Log(svs.Count / 2, 2)) ) / 2;
            num_stages += base_num_stages;

            retval = 0;
            // Counts stages while the remaining time stays positive after subtracting each one.
            // For example, 250 s with 60 s per stage leaves 190, 130, 70 and 10, then goes
            // negative, so the result is 4.
            for (int i = 1; i <= num_stages && time_remaining.Ticks > 0; i++)
            {
                time_remaining -= time_per_stage;
                if (time_remaining.Ticks > 0)
                    retval = i;
            }
            return retval;
        }

        /// <summary>
        /// Works on list indexes of the bounds and the current value. A full step is returned if it
        /// stays inside the bound. Otherwise it returns the distance to the bound, halved when that
        /// distance exceeds 3. A result of 0 means the current value already sits at the bound.
        /// </summary>
        static int _CalculateNextStepSize(ReadOnlyCollection<IComparable> values,
                                          IComparable ubv, 
                                          IComparable lbv, 
                                          IComparable cv,
                                          int maxstepsize)
        {
            int retval;
            int _ub = values.IndexOf(ubv);
            int _lb = values.IndexOf(lbv);
            int _cv = values.IndexOf(cv);
            int _next = _cv + maxstepsize;

            // Upward example: upper index 10, current 2 and step 16 give 18 > 10, so the distance
            // 8 is halved to 4. A distance of 3 or less is returned whole.
            if (maxstepsize > 0)
            {
                if (_next > _ub)
                {
                    retval = _ub - _cv;
                    if (retval > 3)
                        retval = retval >> 1;
                }
                else
                    retval = maxstepsize;

            }
            else // if (maxstepsize < 0)
            {
                // Downward example: lower index 0, current 9 and step -16 give -9. Since -9 < -3,
                // integer division truncates it to -4.
                if (_next < _lb)
                {
                    retval = _lb - _cv;
                    if (retval < -3)
                        retval = retval / 2;
                }
                else
                    retval = maxstepsize;
            }
            return retval;
        }

        /// <param name="state">If not null then log entry to record path.</param>
        private TuningStageSet _GetNextTuningStage(TimeSpan time_remaining,
                                                   IComparable ubv,
                                                   IComparable lbv,
                                                   IComparable cv,
                                                   int applysupported_max_step_size,
                                                   int applyunsupported_max_step_size,
                                                   IAutoTuneState state)
        {
            // Builds the next inner absolute-set stage from the window and current value, or
            // returns null when no step remains or the stage would not fit in time_remaining. A
            // non-null state only adds debug log entries.
            StringBuilder sb;
            ReadOnlyCollection<IComparable> values = UnderlyingSetting.SupportedValues;

            // -------------------------------------
            // Log information
            if (state != null)
            {
                state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Debug, String.Format("STEP: (Acquire next inner SET stage) {0} allocated seconds remaining.", time_remaining.TotalSeconds));
                StringBuilder sb2 = new StringBuilder();
                int i;
                for (i = 0; i < values.Count; i++)
                {
                    if (i > 0)
                        sb2.AppendFormat(", {0}", values[i]);
                    else
                        sb2.Append(values[i]);
                }
                state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Debug, String.Format("STEP: (Acquire next inner SET stage) Supported values = [{0}].", sb2.ToString()));
                state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Debug, String.Format("STEP: (Acquire next inner SET stage) Upper={0}, Lower={1} Current={2}, MaxStepSize=({3} or {4})", ubv, lbv, cv, applysupported_max_step_size, applyunsupported_max_step_size));
            }

            // -------------------------------------
            // Calcualte what the next SET stage should be, if any
            TuningStageSet retval = null;
            // The bounds come from SupportedValues and are compared with IComparable, so an
            // inverted window is rejected before any index arithmetic.
            if (ubv.CompareTo(lbv) < 0)
                throw new ArgumentException("ubv must be >= lbv");

            // The step is chosen per call from the setting's current ApplySupported flag.
            int max_step = UnderlyingSetting.ApplySupported ? applysupported_max_step_size : applyunsupported_max_step_size;
            int next_step = _CalculateNextStepSize(values, ubv, lbv, cv, max_step);

            // -------------------------------------
            // Log information
            if (state != null)
            {
                state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Debug, String.Format("STEP: (Acquire next inner SET stage) Next step size={0}", next_step));
            }

            // The computed step must have max_step's sign and must not exceed its magnitude. A
            // step of 0 passes this test.
            if (
                (max_step < 0 && (next_step > 0 || next_step < max_step)) ||
                (max_step > 0 && (next_step < 0 || next_step > max_step))
                )
            {
                sb = new StringBuilder();
                sb.AppendFormat("One or more arguments caused an invalid return value: retval={0} ubv={1} lbv={2} cv={3} mss={4}", retval, ubv, lbv, cv, max_step);
                throw new ArgumentException(sb.ToString());
            }

            // A zero step means the current value is at the bound, so null is returned and the
            // caller ends the search.
            if (next_step != 0)
            {
                // The target index is clamped into the list. For example, current index 5 with
                // step -8 gives -3, which is clamped to 0.
                int set = values.IndexOf(cv);
                set += next_step;

                if (set < 0)
                    set = 0;
                if (set >= values.Count - 1)
                    set = values.Count - 1;
                // Each inner stage receives TestStage.Clone() rather than the shared test
                // instance, plus the current stress margins and m_SkipApply.
                retval = new TuningStageSet(false, false, this.m_NormativeTaskTimes, ItemId, m_TuningFunctions, SetOperations.Absolute, set,
                    m_StressTestMarginByIndex,
                    m_StressTestMarginByPercentage,
                    (IAutoTuneStageTest)TestStage.Clone(), true,
                    this.m_SkipApply);

                // -------------------------------------
                // Log information
                if (state != null)
                {
                    state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Debug, String.Format("STEP: (Acquire next inner SET stage) Estimated inner stage time = {0} seconds.", ((TimeSpan)retval.EstimatedTotalTime).TotalSeconds));
                }

                // A stage whose own estimate exceeds the remaining budget is discarded, which also
                // ends the search.
                if (((TimeSpan)retval.EstimatedTotalTime) > time_remaining)
                    retval = null;
            }

            // -------------------------------------
            // Log information
            if (state != null)
            {
                state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Debug, String.Format("STEP: (Acquire next inner SET stage) Done"));
            }

            return retval;
        }

        /// <summary>
        /// The current inner stage is serialized with this stage, so its state must be restored
        /// too.
        /// </summary>
        public override void RestoreState(ITuningFunctions tuning_functions)
        {
            base.RestoreState(tuning_functions);
            if (m_CurrentSetStage != null)
                m_CurrentSetStage.RestoreState(tuning_functions);
        }


        /// <summary>
        /// Measured from m_TimeStarted to the local clock; zero before the stage has started.
        /// </summary>
        private TimeSpan _ElapsedTime
        {
            get
            {
                if (m_TimeStarted.HasValue)
                {
                    DateTime dnow = DateTime.Now;
                    return TimeSpan.FromTicks(dnow.Ticks - m_TimeStarted.Value.Ticks);
                }
                else
                    return TimeSpan.FromSeconds(0);
            }
        }

        /// <summary>
        /// With an unlimited budget this stays near TimeSpan.MaxValue, so time never blocks a
        /// stage.
        /// </summary>
        private TimeSpan _TimeRemaining
        {
            get
            {
                return m_QuitAfter - _ElapsedTime;
            }
        }

        /// <summary>
        /// Drives the search: each pass either runs the current inner stage or, once it reports
        /// done, folds its result into the bounds and replaces it. A reboot request or a stop
        /// request ends the loop early, leaving m_CurrentSetStage in place for a later call.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        override protected bool _StageMethod(IAutoTuneState state)
        {
            // A true base result triggers the first-pass setup and guarantees at least one pass
            // even with no inner stage. When it is false, the loop runs only while an inner stage
            // exists.
            bool base_result = base._StageMethod(state);
            
            bool loop_executed_once = base_result;
            bool first = base_result;

            ReadOnlyCollection<IComparable> supported_values = this.m_Setting.SupportedValues;
            bool keep_running = true;

            
            state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Details, String.Format("STEP: Goal is to step {0} to {1}. Original value is {2}.", 
                Intel.PerfTune.CommonDefs.ItemIdUtil.GetLocalizedItemIdString(this.ItemId), 
                (this.MaxStepSize < 0 ? "the minimum value" : "the maximum value"),
                OriginalValue));
            while ( loop_executed_once || (m_CurrentSetStage != null && keep_running == true))
            {
                loop_executed_once = false;
                state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Debug, String.Format("STEP: Loop status (StartTime={0}, CurrentStage={1}, KeepRunning={2}).",
                    m_TimeStarted.HasValue ? m_TimeStarted.Value.ToLongTimeString() : "NONE",
                    m_CurrentSetStage == null ? "NONE" : "ASSIGNED",
                    keep_running ? "true" : "false"));

                // On the first pass the bounds are widened to include the live value, so IndexOf
                // finds the current value inside the window, and the first inner stage is rebuilt
                // with the real remaining time and logging.
                if (first)
                {
                    first = false;
                    

                    // -------------------------------------
                    // I have already been done and the outer stage wants me to update.

                    m_ValueAtStageStart = UnderlyingSetting.Value;

                    // For example, an upper bound of 10 with the setting now at 12 moves the upper
                    // bound to 12 so the ubv >= lbv check holds.
                    if( m_UpperBound.CompareTo(UnderlyingSetting.Value) < 0 )
                        m_UpperBound = UnderlyingSetting.Value;
                    if( m_LowerBound.CompareTo(UnderlyingSetting.Value) > 0 )
                        m_LowerBound = UnderlyingSetting.Value;

                    // -------------------------------------
                    // Calculate the next inner stage
                    m_CurrentSetStage = _GetNextTuningStage(_TimeRemaining, m_UpperBound, m_LowerBound, UnderlyingSetting.Value, m_MaxStepSizeApplySupported, m_MaxStepSizeApplyUnsupported, state);
                    // No stage fits, so the search ends immediately with the live value as its
                    // result.
                    if (m_CurrentSetStage == null)
                    {
                        m_FinalMinMax = m_Setting.Value;
                        
                        m_IsStageDone = true;
                    }
                    else
                    {
                        m_NumStagesCreated++;
                        // Important!! AssignID changes ID property
                        m_CurrentSetStage.AssignID(ID, (uint)m_NumStagesCreated);
                    }
                    state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Debug, String.Format("STEP: Loop entered for the first time. CurrentStage={0}.", m_CurrentSetStage == null ? "NONE" : "ASSIGNED"));

                    _FireOnTaskInfoUpdated(ID, true);
                }  
                
                // The stage is already marked done; loop_executed_once was cleared, so the loop
                // condition now fails and the loop exits.
                if( m_CurrentSetStage == null )
                {
                    // No inner stage remains; nothing more to run.
                }
                else if( m_CurrentSetStage.IsStageDone )
                {
                    // Inner stage finished: consume its tasks from the prediction, check that the
                    // hardware matches its outcome, move one bound, then build the next stage.
                    state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Debug, String.Format("STEP: Stage is complete. (Predicted tasks remaining = {0}. Inner stage tasks completed = {1}.)",
	                    m_InitialPredictionRemainingTasks,
	                    m_CurrentSetStage.KnownTaskDescriptions.Count
	                    ));
                    m_InitialPredictionRemainingTasks -= m_CurrentSetStage.KnownTaskDescriptions.Count;
                    if (m_InitialPredictionRemainingTasks < 0)
                        m_InitialPredictionRemainingTasks = 0;

                    // A finished inner stage must leave the hardware at its last stable value;
                    // anything else aborts the whole search.
                    if (m_CurrentSetStage.LastStableValue.CompareTo(m_Setting.Value) != 0)
                        throw new AutoTuneException(String.Format("Stepping for {0} should not encounter LastStableValue ({1}) that is not equal to the current hardware value ({2}).",
                            m_CurrentSetStage.ItemId,
                            m_CurrentSetStage.LastStableValue,
                            m_Setting.Value));

                    // -------------------------------------
                    // Remember the last known good value because we may want to apply it to the underlying setting
                    // and save it the MSR file.
                    m_LastStableValue = m_CurrentSetStage.LastStableValue;

                    // -------------------------------------
                    // Detect certain known game changing conditions so we can stop!
                    int index1 = supported_values.IndexOf(m_LastStableValue);
                    // Positions of the last stable value and the requested value in
                    // SupportedValues, used to move a bound.
                    int index2 = supported_values.IndexOf(m_CurrentSetStage.RequestedValue);

                    // Keeps the shared working values in step with the newest stable value so
                    // later stages start from it.
                    if (state.WorkingValues[this.ItemId].CompareTo(this.LastStableValue) != 0)
                    {
                        state.WorkingValues[this.ItemId] = this.LastStableValue;
                        state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.StageInterrupts, String.Format("STEP: Updating last stable value : {0} ==> {1}", this.LastStableValue, Intel.PerfTune.CommonDefs.ItemIdUtil.GetLocalizedItemIdString(this.ItemId)));
                    }

                    // On success the tested value becomes the near-side bound. For example, in an
                    // upward search a success at index 7 sets the lower bound to index 7.
                    if (m_CurrentSetStage.IsSuccessful)
                    {
                        if (m_CurrentSetStage.RequestedValue.CompareTo(m_Setting.Value) != 0)
                            throw new AutoTuneException(String.Format("Stepping for {0} should not encounter RequestedValue ({1}) that is not equal to the current hardware value ({2}).",
                                m_CurrentSetStage.ItemId,
                                m_CurrentSetStage.RequestedValue,
                                m_Setting.Value));

                        if (m_MaxStepSizeApplySupported > 0)
                            m_LowerBound = supported_values[index1];
                        else
                            m_UpperBound = supported_values[index1];
                    }
                    else
                    {
                        // On failure the hardware must be back at the inner stage's original
                        // value.
                        if (m_CurrentSetStage.OriginalValue.CompareTo(m_Setting.Value) != 0)
                            throw new AutoTuneException(String.Format("Stepping for {0} should not encounter OriginalValue ({1}) that is not equal to the current hardware value ({2}).",
                                m_CurrentSetStage.ItemId,
                                m_CurrentSetStage.OriginalValue,
                                m_Setting.Value));

                        // On failure the far bound moves one step inside the rejected value. For
                        // example, an upward search failing at index 9 sets the upper bound to
                        // index 8, and a downward search failing at index 3 sets the lower bound
                        // to index 4.
                        if (m_MaxStepSizeApplySupported > 0)
                            m_UpperBound = supported_values[index2 - 1];
                        else
                            m_LowerBound = supported_values[index2 + 1];
                    }
                    state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Debug, String.Format("STEP: Updating {0} bounds: Upper={1}, Lower={2}.",
                        Intel.PerfTune.CommonDefs.ItemIdUtil.GetLocalizedItemIdString(this.ItemId),
                        m_UpperBound, m_LowerBound));
                    

                    // -------------------------------------
                    // Get the next SET stage (if any)

                    m_CompletedTasks.AddRange(m_CurrentSetStage.KnownTaskDescriptions);

                    // The finished inner stage's reboot expectation no longer applies.
                    m_ExpectedValueOnReboot = null;
                    // The next stage starts from the live value within the narrowed bounds, with
                    // the remaining time measured now.
                    m_CurrentSetStage = _GetNextTuningStage(_TimeRemaining, m_UpperBound, m_LowerBound, m_Setting.Value, m_MaxStepSizeApplySupported, m_MaxStepSizeApplyUnsupported, state);
                    // No further stage: record the final value and count the search successful
                    // only if it moved past the start value in the search direction. For example,
                    // a downward search starting at 10 and ending at 8 succeeds.
                    if (m_CurrentSetStage == null)
                    {
                        m_FinalMinMax = m_Setting.Value;
                        m_IsStageDone = true;
                        state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Debug, String.Format("New {0} value is {1} and original value is {2}.",
                            Intel.PerfTune.CommonDefs.ItemIdUtil.GetLocalizedItemIdString(this.ItemId),
                            m_FinalMinMax == null ? "<null>" : m_FinalMinMax, 
                            m_ValueAtStageStart == null ? "<null>" : m_ValueAtStageStart));
                        // Either value can be null, for example after deserialization, and then no
                        // comparison is made and m_IsSuccessful is left unchanged.
                        if (m_FinalMinMax != null && m_ValueAtStageStart != null)
                        {
                            if (this.MaxStepSize < 0)
                            {
                                if (m_FinalMinMax.CompareTo(m_ValueAtStageStart) < 0)
                                {
                                    // Success: Value is lower than before!
                                    m_IsSuccessful = true;
                                    state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.StageInterrupts, String.Format("STEP: Stage is successful."));
                                }
                                else
                                {
                                    state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.StageInterrupts, String.Format("STEP: Stage failed. Expected the newer value to be lower."));
                                }
                            }
                            else
                            {
                                if (m_FinalMinMax.CompareTo(m_ValueAtStageStart) > 0)
                                {
                                    // Success: Value is greater than before!
                                    m_IsSuccessful = true;
                                    state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.StageInterrupts, String.Format("STEP: Stage is successful."));
                                }
                                else
                                {
                                    state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.StageInterrupts, String.Format("STEP: Stage failed. Expected the newer value to be greater."));                                    
                                }
                            }
                        }
                        else
                        {
                            state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Debug, String.Format("Unable to compare the new {0} value ({1}) with the original value ({2}).",
                                Intel.PerfTune.CommonDefs.ItemIdUtil.GetLocalizedItemIdString(this.ItemId), 
                                m_FinalMinMax == null ? "<null>" : m_FinalMinMax,
                                m_ValueAtStageStart == null ? "<null>" : m_ValueAtStageStart));
                        }
                        state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Debug, String.Format("STEP: The stepping stage is done."));
                    }
                    else
                    {
                        m_NumStagesCreated++;
                        // Important!! AssignID changes ID property
                        m_CurrentSetStage.AssignID(ID, (uint)m_NumStagesCreated);

                    }
                }
                else
                {
                    // Progress events from the inner stage are forwarded while it runs. Removal
                    // works with a new delegate because delegates with the same target and method
                    // compare equal.
                    state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Details, String.Format("STEP: Running inner SET stage."));
                    m_CurrentSetStage.OnTaskInfoUpdated += new DelegateTaskProgressUpdate(_CurrentSetStage_OnTaskInfoUpdated);
                    m_CurrentSetStage.Method(state);
                    m_CurrentSetStage.OnTaskInfoUpdated -= new DelegateTaskProgressUpdate(_CurrentSetStage_OnTaskInfoUpdated);

                    state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Details, String.Format("STEP: Inner stage exit. Reboot requested = {0}.", m_CurrentSetStage.RebootRequested ? "TRUE" : "FALSE"));
                    // After Method returns, the inner stage must be done, must have asked for a
                    // reboot, or a stop must have been requested; any other exit aborts.
                    if (m_CurrentSetStage.IsStageDone == false && state.StopRequested == false)
                    {
                        if (m_CurrentSetStage.IsStageDone == false && m_CurrentSetStage.RebootRequested == false)
                            throw new AutoTuneException(String.Format("Stepping inner stage for {0} is not permitted to exit unless the inner stage is done ({1}), a reboot was requested ({2}), or a stop was requested ({3}).",
                                ItemId,
                                m_CurrentSetStage.IsStageDone,
                                m_CurrentSetStage.RebootRequested,
                                state.StopRequested));
                    }

                    // A reboot ends this call with the inner stage still current, so it is resumed
                    // after the reboot. Its ExpectedValueOnReboot is copied up, and a missing
                    // value is an error.
                    if (m_CurrentSetStage.RebootRequested)
                    {
                        string expected_value_title = null;
                        if (m_CurrentSetStage.ExpectedValueOnReboot.HasValue)
                        {
                            m_ExpectedValueOnReboot = m_CurrentSetStage.ExpectedValueOnReboot.Value;
                            // Maps the expected-value kind to a word for the log only; an unlisted
                            // kind leaves the word null.
                            switch (m_ExpectedValueOnReboot.Value)
                            {
                                case ExpectedValueOnRebootTypes.Original:
                                    expected_value_title = "original";
                                    break;
                                case ExpectedValueOnRebootTypes.RequestedTested:
                                    expected_value_title = "stress tested";
                                    break;
                                case ExpectedValueOnRebootTypes.Untested:
                                    expected_value_title = "untested ";
                                    break;
                                case ExpectedValueOnRebootTypes.LastCommitted:
                                    expected_value_title = "last committed";
                                    break;
                                default:
                                    break;
                            }
                        }
                        else
                            throw new AutoTuneException(String.Format("Stage requested a reboot but ExpectedValueOnReboot is null."));
                        keep_running = false;
                        state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Debug, String.Format("STEP: Expected {0} value on reboot is {1} ({2}).", Intel.PerfTune.CommonDefs.ItemIdUtil.GetLocalizedItemIdString(this.ItemId), expected_value_title, m_Setting.Value));
                    }
                }

                // A stop request ends the loop after this pass, leaving any inner stage in place.
                if (state.StopRequested)
                {
                    state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.StageInterrupts, String.Format("STEP: User requested a stop"));
                    keep_running = false;
                }
                
                // Raised on every pass so listeners see updated task counts and indexes.
                _FireOnTaskInfoUpdated(ID, true);
            }
            state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Debug, "STEP: Exiting stage.");

            // Returns the base result, not the search outcome; the outcome is in m_IsSuccessful
            // and m_FinalMinMax.
            return base_result;
        }

        /// <summary>
        /// Forwards inner progress, using the inner sender ids when given and otherwise this
        /// stage's ID.
        /// </summary>
        void _CurrentSetStage_OnTaskInfoUpdated(IAutoTuneStage stage, System.Collections.Generic.ICollection<UInt32> sender_id, bool safe_to_save)
        {
            if (sender_id != null)
                _FireOnTaskInfoUpdated(sender_id, safe_to_save);
            else
                _FireOnTaskInfoUpdated(ID, safe_to_save);
        }

        /// <summary>
        /// Rebuilds everything from the stored constructor arguments. m_QuitAfter is already
        /// normalized, so a MaxValue budget stays MaxValue.
        /// </summary>
        override public void Reset(IAutoTuneState state)
        {
            base.Reset(state);
            _InitTuningStageStep(m_MaxStepSizeApplySupported,m_MaxStepSizeApplyUnsupported,m_NumberValuesRequireReboot,m_ExtremeStartValue,m_OriginalBound, m_QuitAfter, m_SkipApply);
        }

        /// <summary>
        /// Remaining time is total plus m_IncreaseTimeRemaining minus elapsed, floored at zero, and
        /// null when the total is unknown. For example, 300 s + 30 s - 400 s gives -70, reported as
        /// 0.
        /// </summary>
        override public TimeSpan? EstimatedTimeRemaining
        {
            get
            {
                TimeSpan? retval = null;
                TimeSpan? bedrock_total = EstimatedTotalTime;
                TimeSpan time_ran = _ElapsedTime;
                if( bedrock_total.HasValue )
                {
                    TimeSpan sub_retval = ((TimeSpan)bedrock_total) + m_IncreaseTimeRemaining - time_ran;
                    retval = new TimeSpan( sub_retval.Ticks >= 0 ? sub_retval.Ticks : 0 );
                }
                return retval;
            }
        }

        /// <summary>
        /// Every task is assumed to take one inner stage's estimate, whatever the index.
        /// </summary>
        public override TimeSpan GetTaskTime(int task_index)
        {
            return this.m_EstimatedTimePerInnerStage;
        }

        /// <summary>
        /// The index is ignored; this reports when the current inner stage started, or null if none
        /// exists.
        /// </summary>
        public override DateTime? GetTaskTimeStarted(int task_index)
        {
            DateTime? time_started = null;
            if( m_CurrentSetStage != null )
                time_started = m_CurrentSetStage.TimeStarted;
            return time_started;
        }

        /// <summary>
        /// Delegates to the current inner stage, or reports zeros when none exists.
        /// </summary>
        public override void GetCompletionInfoMostInnerUnCompletedTask(out TimeSpan elapsed, out TimeSpan total)
        {
            total = elapsed = TimeSpan.FromTicks(0);
            if( m_CurrentSetStage != null )
            {
                m_CurrentSetStage.GetCompletionInfoMostInnerUnCompletedTask(out elapsed, out total);
            }
            // Keeps total at least elapsed. For example, 70 s elapsed against a 60 s total reports
            // a 70 s total.
            if (elapsed.Ticks > total.Ticks)
                total = elapsed;
        }

    }
}
