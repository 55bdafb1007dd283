/*
 * Defines the base for a resumable auto-tune stage that keeps its done and success flags, timing,
 * estimates and a hierarchical ID, and saves them through custom serialization so a run can
 * continue after a reboot. Running goes through the Method delegate, which calls _StageMethod,
 * then _StageExit, then fires OnTaskInfoUpdated with safe_to_save set. Derived stages override
 * _StageMethod and call the base first: it logs a start or a resume and records the start time.
 * AssignID must run before the stage runs, because the base _StageMethod throws while the ID is
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;

namespace Intel.PerfTune.AutoTune
{
    [Serializable]
    internal abstract class AbstractAutoTuneStage : IAutoTuneStage, ISerializable, IScriptOperation
    {
        #region Internal members

        /// <summary>
        /// Not serialized; both constructors point it at _RunStageMethodAndExit, so a deserialized
        /// stage can be run again.
        /// </summary>
        [NonSerialized]
        private AutoTuneStageMethod m_Method;
        protected string m_Message;
        protected bool m_IsStageDone;
        protected bool m_IsSuccessful;
        protected bool m_IsOptional;
        protected bool m_IsCritical;
        protected NormativeTaskTimes m_NormativeTaskTimes;
        /// <summary>
        /// Stays null until a derived class fills it; EstimatedTotalTime returns this value
        /// directly.
        /// </summary>
        protected TimeSpan? m_TotalRequiredTime = null;
        /// <summary>
        /// Null means the stage has never been entered; a value already present when _StageMethod
        /// runs marks a resume.
        /// </summary>
        protected DateTime? m_TimeStarted = null;
        protected TimeSpan m_IncreaseTimeRemaining = TimeSpan.FromTicks(0);
        /// <summary>
        /// Path of order numbers from the root stage down to this one; empty until AssignID is
        /// called.
        /// </summary>
        protected List<uint> m_ID = new List<uint>();

        public abstract bool RebootRequested { get; }
        public abstract int TaskIndex { get; }
        public abstract ReadOnlyCollection<string> KnownTaskDescriptions { get; }
        public abstract TimeSpan? EstimatedTimeRemaining { get; }
        public abstract TimeSpan GetTaskTime(int task_index);
        public abstract DateTime? GetTaskTimeStarted(int task_index);

        public ReadOnlyCollection<uint> ID
        {
            get
            {
                return m_ID.AsReadOnly();
            }
        }                
        
        /// <summary>
        /// Copies the parent's path and appends this stage's order, so parent [1,3] with order 2
        /// gives [1,3,2], and a null parent gives [2]. A new list replaces the old one, so a
        /// collection returned earlier by ID still wraps the old list.
        /// </summary>
        public virtual void AssignID(ICollection<uint> parent_id, uint order_within_parent)
        {
            if (parent_id == null)
                parent_id = new List<uint>();
            m_ID = new List<uint>(parent_id.Count + 1);
            m_ID.AddRange(parent_id);
            m_ID.Add(order_within_parent);
        }

        /// <summary>
        /// Reads back exactly the keys that GetObjectData writes, so a key renamed in one place
        /// must be renamed in the other. OnTaskInfoUpdated handlers are not stored, so listeners
        /// have to subscribe again after loading.
        /// </summary>
        protected AbstractAutoTuneStage(SerializationInfo info, StreamingContext context)
        {
            m_Method = new AutoTuneStageMethod(_RunStageMethodAndExit);
            m_Message = info.GetString("m_Message");
            m_IsStageDone = info.GetBoolean("m_IsStageDone");
            m_IsSuccessful = info.GetBoolean("m_IsSuccessful");
            m_IsOptional = info.GetBoolean("m_IsOptional");
            m_IsCritical = info.GetBoolean("m_IsCritical");
            // The nullable type is passed so that a stored null comes back as null rather than
            // failing the cast.
            m_TotalRequiredTime = (TimeSpan?)info.GetValue("m_TotalRequiredTime", typeof(TimeSpan?));
            m_NormativeTaskTimes = (NormativeTaskTimes)info.GetValue("m_NormativeTaskTimes", typeof(NormativeTaskTimes));
            m_TimeStarted = (DateTime?)info.GetValue("m_TimeStarted", typeof(DateTime?));
            m_IncreaseTimeRemaining = (TimeSpan)info.GetValue("m_IncreaseTimeRemaining", typeof(TimeSpan));
            m_ID = (List<uint>)info.GetValue("m_ID", typeof(List<uint>));
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("m_Message", m_Message);
            info.AddValue("m_IsStageDone", m_IsStageDone);
            info.AddValue("m_IsSuccessful", m_IsSuccessful);
            info.AddValue("m_IsOptional", m_IsOptional);
            info.AddValue("m_IsCritical", m_IsCritical);
            info.AddValue("m_TotalRequiredTime", m_TotalRequiredTime);
            info.AddValue("m_NormativeTaskTimes", m_NormativeTaskTimes);
            info.AddValue("m_TimeStarted", m_TimeStarted);
            info.AddValue("m_IncreaseTimeRemaining", m_IncreaseTimeRemaining);
            info.AddValue("m_ID", m_ID);
        }

        /// <summary>
        /// The message must not be null; the ID stays empty here and has to be set later through
        /// AssignID.
        /// </summary>
        public AbstractAutoTuneStage(bool is_critical, NormativeTaskTimes task_times, string message, bool optional)
        {
            if (message == null)
                throw new ArgumentNullException("message");
            m_NormativeTaskTimes = task_times;
            m_IsCritical = is_critical;
            m_Message = message;
            m_Method = new AutoTuneStageMethod(_RunStageMethodAndExit);
            m_IsOptional = optional;
        }

        /// <summary>
        /// Derived classes should supply their own methods with meaningful implementations,
        /// being careful to check the basic class's implementation's result.
        /// </summary>
        protected virtual bool _StageMethod(IAutoTuneState state)
        {
            if (state == null)
                throw new ArgumentNullException("state");

            // A stage without an ID cannot be logged against, so running one throws
            // AutoTuneException.
            if (ID.Count <= 0)
            {
                throw new AutoTuneException("Stage cannot be run until the ID is assigned.");
            }

            // Returns true on the first entry and false when m_TimeStarted survived from an
            // earlier run, for example after a reboot and deserialization. Derived stages use this
            // result to choose between starting their work and continuing it.
            bool is_orig_time_started = !m_TimeStarted.HasValue;
            if (is_orig_time_started)
            {
                state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.StageStarting, string.Format("STARTING {0}: ({1})", AutoTuneConstants.FormatAuthorID(m_ID), Message));
                m_TimeStarted = DateTime.Now;
            }
            else
            {
                state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.StageResuming, string.Format("RESUMING {0}: ({1})", AutoTuneConstants.FormatAuthorID(m_ID), Message));
            }

            return is_orig_time_started;
        }

        protected virtual void _StageExit(IAutoTuneState state)
        {
            if (state == null)
                throw new ArgumentNullException("state");

            // A finished stage logs its success or failure. An unfinished one logs an exit
            // together with its reboot request, which means it is expected to be resumed later.
            if (IsStageDone)
            {
                state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.StageFinishing, string.Format("FINISHED/{0} {1}: ({2})", IsSuccessful ? "SUCCESS" : "FAIL", AutoTuneConstants.FormatAuthorID(m_ID), Message));
            }
            else
            {
                state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.StageExiting, string.Format("EXIT/(REBOOT={0}) ({1})", RebootRequested, AutoTuneConstants.FormatAuthorID(m_ID)));
            }
        }





        #endregion
        #region Public members


        public AutoTuneStageMethod Method { get { return m_Method; } }


        /// <summary>
        /// Simple user message to display the purpose of the stage
        /// </summary>
        public string Message { get { return m_Message; } }


        /// <summary>
        /// True if the stage was run to completion - even if the
        /// result is that issueing a reboot was requested.
        /// </summary>
        public bool IsStageDone { get { return m_IsStageDone; } }



        /// <summary>
        /// Was the autotuning successful? That is, if the stage were completed with a successful result? If the tuning is rejected,
        /// the tuned value are to be thrown out.
        /// </summary>
        public bool IsSuccessful { get { return m_IsSuccessful; } }


        /// <summary>
        /// An optional stage is one for which the user can escape without failing the overall experiment
        /// </summary>
        public bool IsOptional { get { return m_IsOptional; } }


        public bool IsCritical { get { return m_IsCritical; } }


        /// <summary>
        /// Defaults to the number of known task descriptions, so a stage that lists none reports
        /// zero tasks.
        /// </summary>
        public virtual int EstimatedTotalTaskCount { get { return this.KnownTaskDescriptions.Count; } }
        public virtual TimeSpan? EstimatedTotalTime { get { return m_TotalRequiredTime; } }

        public DateTime? TimeStarted { get { return m_TimeStarted; } }

        public event DelegateTaskProgressUpdate OnTaskInfoUpdated;

        /// <summary>
        /// Elapsed time runs from TimeStarted to now, or is zero if the stage has not started.
        /// Total is elapsed plus the remaining estimate when one exists (10 min elapsed + 5 min
        /// remaining = 15 min). Without that estimate it falls back to the fixed total, and failing
        /// that it uses elapsed and logs a warning.
        /// </summary>
        public virtual void GetCompletionInfoMostInnerUnCompletedTask(out TimeSpan elapsed, out TimeSpan total)
        {
            if (TimeStarted != null)
            {
                elapsed = TimeSpan.FromTicks(DateTime.Now.Ticks - TimeStarted.Value.Ticks);
            }
            else
            {
                elapsed = TimeSpan.FromTicks(0);
            }

            if (EstimatedTimeRemaining != null)
            {
                total = TimeSpan.FromTicks(elapsed.Ticks + EstimatedTimeRemaining.Value.Ticks);
            }
            else if (EstimatedTotalTime != null)
            {
                total = EstimatedTotalTime.Value;
            }
            else
            {
                Logger.TraceWarn("IAutoTuneStage.EstimatedTotalTime has not been assigned");
                total = elapsed;
            }
        }


        /// <summary>
        /// sender_id is null when called from the run wrapper and is the stage's own ID when a
        /// derived stage reports progress.
        /// </summary>
        protected void _FireOnTaskInfoUpdated(ICollection<uint> sender_id, bool safe_to_save)
        {
            if (OnTaskInfoUpdated != null)
                this.OnTaskInfoUpdated(this, sender_id, safe_to_save);
        }

        /// <summary>
        /// Clears only run progress; the ID, message, criticality and optional flag are kept. The
        /// state may be null, and then nothing is logged.
        /// </summary>
        public virtual void Reset(IAutoTuneState state)
        {
            if (state != null)
            {
                state.AddLogEntry(this.ID, AutoTuneLogEntryTypes.Debug, string.Format("Resetting stage: {0}", this.Message));
            }
            m_IsStageDone = false;
            m_IsSuccessful = false;
            m_TimeStarted = null;
            m_IncreaseTimeRemaining = TimeSpan.FromTicks(0);
        }

        public virtual void IncreaseTimeRemaining(TimeSpan time_increase)
        {
            m_IncreaseTimeRemaining += time_increase;
        }




        /// <summary>
        /// Exit logging reads the flags that _StageMethod set, so it must come second. The final
        /// notification marks the point as safe to save.
        /// </summary>
        private void _RunStageMethodAndExit(IAutoTuneState state)
        {
            _StageMethod(state);
            _StageExit(state);
            _FireOnTaskInfoUpdated(null, true);
        }


        #endregion

    }
}
