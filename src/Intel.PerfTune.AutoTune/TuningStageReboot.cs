/*
 * Implements the single reboot step of an auto-tune run and keeps its progress across
 * serialization. _StageMethod follows the result of the base stage method. When the base says to
 * continue, it records a start time, clears the rebooted flag so RebootRequested turns true, and
 * logs a forced reboot. Otherwise it marks the stage rebooted, successful and done. The
 * remaining-time estimate is the estimated total time minus the time since that recorded start,
 * never below zero.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Intel.PerfTune.AutoTune
{
    [Serializable]
    sealed class TuningStageReboot : AbstractAutoTuneStage
    {
        #region ISerializable Members
        /// <summary>
        /// Deserialization constructor; the keys read here must match the ones GetObjectData
        /// writes, or restoring a saved stage fails.
        /// </summary>
        private TuningStageReboot( SerializationInfo info, StreamingContext context )
            : base( info, context )
        {
            m_TaskIndex         = info.GetInt32("m_TaskIndex");
            m_Rebooted          = info.GetBoolean("m_Rebooted");
            m_Tasks             = (List<string>)info.GetValue("m_Tasks", typeof(List<string>)); ;

        }
        #endregion
        /// <summary>
        /// Writes base state first, then the three fields of this stage under the keys the
        /// deserialization constructor expects.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context) 
        {
            base.GetObjectData(info, context);
            info.AddValue("m_TaskIndex", m_TaskIndex);
            info.AddValue("m_Rebooted", m_Rebooted);
            info.AddValue("m_Tasks", m_Tasks);
        }

        #region Constructor / ISerializable members
        public TuningStageReboot(bool isCritical, NormativeTaskTimes ntt)
            : base(isCritical, ntt, "Reboot the computer.", false)
        {
            // Set up expected total time for the current set of actions
            m_TotalRequiredTime = TimeSpan.FromSeconds(ntt.RebootTime);
            // Passes no state; this override then puts the task index back to zero.
            Reset(null);
        }
        #endregion

        #region Implementation of IAutoTuneStage
        public override int TaskIndex
        {
            get { return m_TaskIndex; }
        }

        public override ReadOnlyCollection<string> KnownTaskDescriptions
        {
            get { return m_Tasks.AsReadOnly(); }
        }

        /// <summary>
        /// Ignores the index because the stage has one task, and returns the whole estimate;
        /// reading Value throws InvalidOperationException if EstimatedTotalTime is null.
        /// </summary>
        public override TimeSpan GetTaskTime(int task_index)
        {
            return this.EstimatedTotalTime.Value;
        }

        /// <summary>
        /// Also ignores the index: the only task starts when the stage starts.
        /// </summary>
        public override DateTime? GetTaskTimeStarted(int task_index)
        {
            return TimeStarted;
        }
        #endregion

        #region Overrides
        public override void  Reset(IAutoTuneState state)
        {
            base.Reset(state);
            m_TaskIndex = 0;
        }

        public override bool RebootRequested
        {
            // True only while m_Rebooted is false; since the field starts true, a new stage asks
            // for no reboot until _StageMethod clears it.
            get { return (!m_Rebooted) ? true : false; }
        }

        /// <summary>
        /// Time elapsed since the stage was started.
        /// </summary>
        private TimeSpan _ElapsedTime
        {
            get
            {
                if (m_TimeStarted.HasValue)
                {
                    DateTime now = DateTime.Now;
                    // Difference of local-clock ticks, so a stage started 45 seconds ago yields 45
                    // seconds.
                    return TimeSpan.FromTicks(now.Ticks - m_TimeStarted.Value.Ticks);
                }
                return TimeSpan.FromSeconds(0);
            }
        }
        
        public override TimeSpan? EstimatedTimeRemaining
        {
            get
            {
                TimeSpan? estimatedTimeRemaining = null;
                
                TimeSpan? estimatedTotalTime = EstimatedTotalTime;
                TimeSpan elapsedTime = _ElapsedTime;

                if (estimatedTotalTime != null)
                {
                    //  If the elapsed time exceeds the expected time, the etr will be zero.
                    TimeSpan tmpTS = estimatedTotalTime.Value - elapsedTime;
                    // Example: total 120 s and elapsed 150 s gives -30 s, clamped to zero; elapsed
                    // 90 s gives 30 s.
                    estimatedTimeRemaining = (tmpTS.Ticks >= 0) ? tmpTS : (TimeSpan?)TimeSpan.Zero;
                }

                return estimatedTimeRemaining;
            }
        }
        #endregion
        protected override bool _StageMethod(IAutoTuneState state)
        {
            bool needContinue = base._StageMethod(state);

            // The stage method will reboot the computer as default action.
            if (needContinue)
            {
                // This start time is what _ElapsedTime measures from, which drives
                // EstimatedTimeRemaining.
                m_TimeStarted = DateTime.Now;
                m_IsSuccessful = false;
                m_Rebooted = false;
                state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Details, "Forcing a system reboot.");
            }
            // If the platform has rebooted the script operation will set the m_Rebooted to true. 
            else
            {
                // The base reported nothing more to do, so the stage treats the reboot as finished
                // and closes itself.
                m_Rebooted = true;
                m_IsSuccessful = true;
                m_IsStageDone = true;
                state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Details, "The platform has rebooted, continuing execution.");
            }
            // The base method's decision is passed back unchanged to the caller.
            return needContinue;
        }
        #region Attributes
        /// <summary>
        /// Stays 0 in this code; it is restored on deserialization and reset by Reset.
        /// </summary>
        int m_TaskIndex = 0;                // In this stage there is only one task which is to reboot the computer
        /// <summary>
        /// Exposed read-only through KnownTaskDescriptions and carried through serialization.
        /// </summary>
        List<string> m_Tasks = new List<string>(); // Task descriptions
        bool m_Rebooted = true;             // Indcates if the platform have been rebooted   
        #endregion
    }
}
