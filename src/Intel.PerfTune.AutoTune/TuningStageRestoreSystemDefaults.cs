/*
 * An auto-tune stage that returns every tunable item to its default value through an
 * ITuningFunctions instance. When run, _StageMethod asks the tuning functions to restore defaults,
 * records the values expected after a reboot, and finishes at once unless the restore reports that
 * a reboot is needed. Once finished, it overwrites the state's working values with the defaults.
 * Only the task index and task list are serialized, so after deserialization the tuning functions
 * must be supplied again through RestoreState.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Intel.PerfTune.CommonDefs;



namespace Intel.PerfTune.AutoTune
{
    [Serializable()]
    sealed class TuningStageRestoreSystemDefaults : AbstractAutoTuneStage, IAutoTuneStageRestore, IAutoTuneStageRestorable, ISerializable
    {
        private List<string> m_Tasks = new List<string>();
        private int m_TaskIndex = 0;
        /// <summary>
        /// Not written by GetObjectData, so after deserialization RebootRequested reads false.
        /// </summary>
        [NonSerialized()]
        private bool m_RequireReboot = false;

        // For serializable objects:
        private TuningStageRestoreSystemDefaults(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // These keys must match the names written in GetObjectData, or deserialization fails.
            m_TaskIndex = info.GetInt32("m_TaskIndex");

            m_Tasks = (List<string>)info.GetValue("m_Tasks", typeof(List<string>));
        }

        // For serializable objects:
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            info.AddValue("m_TaskIndex", m_TaskIndex);

            info.AddValue("m_Tasks", m_Tasks);
        }

        /// <summary>
        /// Null after deserialization until RestoreState runs, which is why RestoreValues and
        /// _StageMethod both check it.
        /// </summary>
        [NonSerialized()]
        private ITuningFunctions m_TuningFunctions;

        public TuningStageRestoreSystemDefaults(bool isCritical, NormativeTaskTimes ntt, ITuningFunctions tuning_functions)
            : base(isCritical, ntt, "Restore the system to its default configuration.", true)
        {
            if (tuning_functions == null)
                throw new ArgumentNullException("tuning_functions");

            m_TuningFunctions = tuning_functions;

            // Budgets three apply/commit cycles plus one reboot: with ApplyCommitTime 10 and
            // RebootTime 60, the total is 10 * 3 + 60 = 90 seconds.
            m_TotalRequiredTime = TimeSpan.FromSeconds(ntt.ApplyCommitTime * 3 + ntt.RebootTime);

            Reset(null);
        }

        public override int TaskIndex
        {
            get
            {
                return m_TaskIndex;
            }
        }

        public override ReadOnlyCollection<string> KnownTaskDescriptions
        {
            get
            {
                return m_Tasks.AsReadOnly();
            }
        }

        public override TimeSpan GetTaskTime(int task_index)
        {
            // The stage counts as a single unit of work, so any index reports the whole-stage
            // estimate.
            return EstimatedTotalTime.Value;
        }

        public override Nullable<DateTime> GetTaskTimeStarted(int task_index)
        {
            return TimeStarted;
        }

        public override bool RebootRequested
        {
            get
            {
                return m_RequireReboot;
            }
        }

        public override void Reset(IAutoTuneState state)
        {
            base.Reset(state);

            // The constructor calls this too, so a new stage always starts at task 0.
            m_TaskIndex = 0;
        }

        // Time elapsed since this stage started:
        private TimeSpan _ElapsedTime
        {
            get
            {
                if (m_TimeStarted.HasValue)
                {
                    // Make sure we use the wall clock for this:
                    DateTime now = DateTime.Now;

                    // m_TimeStarted is also taken from DateTime.Now, so both values are local
                    // wall-clock times.
                    return TimeSpan.FromTicks(now.Ticks - m_TimeStarted.Value.Ticks);
                }
                else
                {
                    return TimeSpan.FromSeconds(0);
                }
            }
        }

        public override Nullable<TimeSpan> EstimatedTimeRemaining
        {
            get
            {
                Nullable<TimeSpan> ts_remain = null;

                Nullable<TimeSpan> ts_total = this.EstimatedTotalTime;
                TimeSpan ts_elapsed = this._ElapsedTime;

                if (ts_total.HasValue)
                {
                    TimeSpan ts = ts_total.Value - ts_elapsed;

                    // Clamped so an overrun never shows negative: with a total of 90 s and 100 s
                    // elapsed, this returns zero. It stays null when no total is known.
                    ts_remain = ts.Ticks < 0 ? TimeSpan.Zero : ts;
                }

                return ts_remain;
            }
        }

        IDictionary<ItemId, IComparable> IAutoTuneStageRestore.RestoreValues
        {
            get
            {
                // Stays null without tuning functions; items whose default is null are left out of
                // the map.
                Dictionary<ItemId, IComparable> wv = null;

                if (m_TuningFunctions != null)
                {
                    wv = new Dictionary<ItemId, IComparable>();

                    foreach (ItemId item_id in m_TuningFunctions.GetSupportedItemIds())
                    {
                        IComparable v_item = m_TuningFunctions.GetDefaultValue(item_id);

                        if (v_item != null)
                        {
                            wv.Add(item_id, v_item);
                        }
                    }
                }

                return wv;
            }
        }

        IAutoTuneStageTest IAutoTuneStageRestore.TestStage
        {
            get
            {
                // never test the restore stage:
                return null;
            }
        }

        // Internal methods:

        void IAutoTuneStageRestorable.RestoreState(ITuningFunctions tuning_functions)
        {
            m_TuningFunctions = tuning_functions;
        }

        protected override bool _StageMethod(IAutoTuneState state)
        {
            // If the base step fails, the else branch marks the stage done and successful, so the
            // run stops here rather than retrying.
            bool success = base._StageMethod(state);

            if (success)
            {
                m_TimeStarted = DateTime.Now;

                // Cleared here, then set again only when the restore finishes without needing a
                // reboot.
                m_IsSuccessful = false;

                state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Debug, "Restoring the system to manufacturer defaults.");

                this._FireOnTaskInfoUpdated(ID, false);

                if (m_TuningFunctions != null)
                {
                    // A true result leaves m_IsStageDone untouched here, so the stage is left for
                    // the reboot to complete it.
                    m_RequireReboot = m_TuningFunctions.RestoreSystemDefaults();

                    // Set up "expected" values after reboot:
                    AbstractAutoTuneEngine.CopyExpectedValuesOnReboot(state.ExpectedValuesOnReboot, m_TuningFunctions);

                    if (!m_RequireReboot)
                    {
                        m_IsSuccessful = true;
                        m_IsStageDone = true;
                    }
                }
            }
            else
            {
                // force stop here:
                m_IsSuccessful = true;
                m_IsStageDone = true;
            }

            // Restore "working values" to their original values:
            if (m_IsStageDone && m_TuningFunctions != null)
            {
                // The keys are copied first because assigning into the dictionary while
                // enumerating its Keys would throw.
                List<ItemId> item_ids = new List<ItemId>(state.WorkingValues.Keys);

                foreach (ItemId item_id in item_ids)
                {
                    IComparable original_value = m_TuningFunctions.GetDefaultValue(item_id);

                    if (original_value != null)
                    {
                        // Items with a null default keep their current working value.
                        state.WorkingValues[item_id] = original_value;
                    }
                }
            }

            return success;
        }
    }
}
