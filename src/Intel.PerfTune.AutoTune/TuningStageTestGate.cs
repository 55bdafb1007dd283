/*
 * Runs a contained test stage as a pass/fail gate and, when the constructor asks for it, runs a
 * restore-defaults stage after a failed test. On the first entry the test runs. A failure with a
 * restore stage present sets restoreStarted and runs the restore, which may ask for a reboot. On a
 * resumed entry the restore continues, and the gate ends up unsuccessful whichever way the restore
 * ends. A failed gate sets the CpuFailed_Hard session flag. The child stages and flags are
 * serialized, and after loading, RestoreState must hand the tuning functions back to this gate and
 * its children.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Intel.PerfTune.Contracts;
using Intel.PerfTune.Instrumentation;

namespace Intel.PerfTune.AutoTune
{
    /// <summary>
    /// This stage implements the test gate the user sees after entering in Safe Mode frequency selection.
    /// Inside, it requests the XIST test stages, while displaying the log, prefilling thermals, etc.
    /// It records the outcome so that the new frequency can be dumped or saved to the
    /// registry in the services module.
    /// </summary>
    [Serializable]
    internal sealed class TuningStageTestGate :
        AbstractAutoTuneStage,
        IAutoTuneStage,
        IScriptOperation,
        IAutoTuneStageRestorable,
        ISerializable
    {
        /// <summary>
        /// Receives order 1 within this gate; only its timing estimate and its done and success
        /// flags are used here.
        /// </summary>
        private IAutoTuneStageTest testStage;
        private IAutoTuneStage restoreDefaultsStage;
        /// <summary>
        /// Mirrors the restore stage's reboot request and is cleared on every entry to
        /// _StageMethod.
        /// </summary>
        private bool rebootRequested;
        /// <summary>
        /// Set once the restore begins and kept across serialization, so a resumed run goes on
        /// restoring instead of testing again.
        /// </summary>
        private bool restoreStarted;
        /// <summary>
        /// Not serialized; RestoreState supplies it again after deserialization.
        /// </summary>
        [NonSerialized]
        private ITuningFunctions tuningFunctions;

        /// <summary>
        /// The gate's total time is borrowed from the test stage, and its own message and
        /// non-optional setting are fixed here.
        /// </summary>
        public TuningStageTestGate(ITuningFunctions tuningFunctions, NormativeTaskTimes ntt, bool isCritical, IAutoTuneStageTest testStage, bool restoreDefaultsOnFail)
            : base(isCritical, ntt, "Test the system for thermal and computational stability", false) // test gates can never be optional
        {
            Contract.Assert(testStage != null, "Test stage can not be null");

            this.testStage = testStage;
            this.testStage.AssignID(this.ID, 1);
            // we need the timing results. Ignore everything else that the test stage says
            this.m_TotalRequiredTime = testStage.EstimatedTotalTime;

            // if the user wants to re-test at the reference settings on failure, add another stage that does just that.
            if (restoreDefaultsOnFail)
            {
                // Created as non-critical with order 2; it stays null when restoreDefaultsOnFail
                // is false, and later code checks for that null.
                this.restoreDefaultsStage = new TuningStageRestoreSystemDefaults(false, ntt, tuningFunctions);
                this.restoreDefaultsStage.AssignID(this.ID, 2);
                // there should be enough leeway in the task times taking into account the additional time needed to restore the defaults
            }

            // With a null state nothing is logged; this also resets both child stages and clears
            // the gate's own flags.
            Reset(null);
        }


        #region Serialization
        /// <summary>
        /// Serialization members
        /// </summary>
        private TuningStageTestGate(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // restoreDefaultsStage may come back null when no restore stage was requested.
            this.testStage = (IAutoTuneStageTest)info.GetValue("testStage", typeof(IAutoTuneStageTest));
            this.restoreDefaultsStage = (IAutoTuneStage)info.GetValue("restoreDefaultsStage", typeof(IAutoTuneStage));
            this.rebootRequested = info.GetBoolean("rebootRequested");
            this.restoreStarted = info.GetBoolean("restoreStarted");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("testStage", this.testStage);
            info.AddValue("restoreDefaultsStage", this.restoreDefaultsStage);
            info.AddValue("rebootRequested", this.rebootRequested);
            info.AddValue("restoreStarted", this.restoreStarted);
        }


        /// <summary>
        /// Passes the non-serialized tuning functions down to both children. The restore stage is
        /// held as IAutoTuneStage, so it needs a cast to reach RestoreState.
        /// </summary>
        public void RestoreState(ITuningFunctions tuning_functions)
        {
            this.tuningFunctions = tuning_functions;

            if (this.testStage != null)
                this.testStage.RestoreState(tuning_functions);
            if (this.restoreDefaultsStage != null)
                ((IAutoTuneStageRestorable)this.restoreDefaultsStage).RestoreState(tuning_functions);
        }
        #endregion

        #region IAutoTuneStage Implementation
        /// <summary>
        /// The gate reports itself as one task at index 0 and lists no task descriptions.
        /// </summary>
        public override int TaskIndex
        {
            get { return 0; }
        }
        public override ReadOnlyCollection<string> KnownTaskDescriptions
        {
            get
            {
                return new System.Collections.Generic.List<string>().AsReadOnly();
            }
        }
        /// <summary>
        /// Returns the whole estimated total for any index, which requires the test stage to have
        /// supplied a total.
        /// </summary>
        public override TimeSpan GetTaskTime(int task_index)
        {
            return this.EstimatedTotalTime.Value;
        }
        public override DateTime? GetTaskTimeStarted(int task_index)
        {
            return TimeStarted;
        }

        public override void Reset(IAutoTuneState state)
        {
            base.Reset(state);
            this.testStage.Reset(state);

            if (this.restoreDefaultsStage != null)
                this.restoreDefaultsStage.Reset(state);

            this.rebootRequested = false;
            this.restoreStarted = false;
        }

        public override bool RebootRequested
        {
            get { return this.rebootRequested; }
        }

        /// <summary>
        /// Time since m_TimeStarted, or zero before the gate has started.
        /// </summary>
        private TimeSpan _ElapsedTime
        {
            get
            {
                if (this.m_TimeStarted != null)
                {
                    DateTime now = DateTime.Now;
                    return TimeSpan.FromTicks(now.Ticks - this.m_TimeStarted.Value.Ticks);
                }
                else
                    return TimeSpan.FromSeconds(0);
            }
        }



        /// <summary>
        /// Remaining time is the total minus elapsed, plus the restore stage's own estimate once
        /// the restore has started, with negative results clamped to zero. With a total of 20 min,
        /// 25 min elapsed and 10 min of restore left, the result is 5 min; with no restore it would
        /// be 0. It is null when there is no total.
        /// </summary>
        public override TimeSpan? EstimatedTimeRemaining
        {
            get
            {
                TimeSpan? rtn = null;


                TimeSpan? estimated_total = this.EstimatedTotalTime;
                TimeSpan elapsed = this._ElapsedTime;

                if (estimated_total != null)
                {
                    TimeSpan estimated_time_remaining = estimated_total.Value - elapsed;

                    if (this.restoreStarted)
                    {
                        TimeSpan? restore_estimated_remaining = this.restoreDefaultsStage.EstimatedTimeRemaining;
                        if (restore_estimated_remaining != null)
                            estimated_time_remaining = estimated_time_remaining.Add(restore_estimated_remaining.Value);
                    }

                    rtn = (estimated_time_remaining.Ticks > 0) ? estimated_time_remaining : TimeSpan.Zero;
                }
                return rtn;
            }
        }
        #endregion


        #region Private members


        protected override bool _StageMethod(IAutoTuneState state)
        {
            // True means a fresh start and false means a resume; the result is returned unchanged
            // at the end.
            bool is_orig_time_started = base._StageMethod(state);

            bool we_failed_and_need_to_restore = false;


            // Cleared here so that only the restore stage's request on this entry can set it
            // again.
            this.rebootRequested = false;

            if (is_orig_time_started)
            {
                this.m_TimeStarted = DateTime.Now;

                state.AddLogEntry(this.m_ID, AutoTuneLogEntryTypes.Details, "Testing current system configuration and settings");
                this._FireOnTaskInfoUpdated(this.m_ID, true);

                try
                {
                    // The cache flag stays set only while the test runs, and the finally block
                    // clears it even if the test throws.
                    ServerUtilities.HWValueCache.IsAtTestGateRunning = true;

                    this.testStage.Method(state);
                }
                finally
                {
                    ServerUtilities.HWValueCache.IsAtTestGateRunning = false;
                }

            }
            else
            {
                // A resume without a started restore means the test was interrupted, so it counts
                // as unsuccessful.
                this.m_IsSuccessful = false; // if the original process is cancelled, it is unsuccessful
                this._FireOnTaskInfoUpdated(this.m_ID, true);
            }


            // This branch handles a resume after the restore has already begun.
            if (this.restoreStarted)
            {
                Contract.Assert(!is_orig_time_started, "Restore should not have already been started if no reboot / stage resume has taken place");

                // The restore stage runs only if it has not finished yet; done is checked again
                // afterwards because that run may complete it.
                if (!this.restoreDefaultsStage.IsStageDone)
                    this.restoreDefaultsStage.Method(state);

                if (this.restoreDefaultsStage.IsStageDone)
                {
                    state.AddLogEntry(this.m_ID, AutoTuneLogEntryTypes.Details, "Finished restoring system to default settings");
                    this.m_IsSuccessful = false; // at the end of the day, we failed the OC step we were trying for
                    this.m_IsStageDone = true;
                }
                else
                {
                    state.AddLogEntry(this.m_ID, AutoTuneLogEntryTypes.Details, string.Format("Working on restoring system to default settings. Requires reboot = {0}", this.restoreDefaultsStage.RebootRequested));
                    // The restore is still unfinished, so its reboot request passes up and the
                    // gate stays not done, to be resumed later.
                    this.rebootRequested = this.restoreDefaultsStage.RebootRequested;
                }
                
            }
            else
            {
                // Success requires the test to be both finished and successful; anything else
                // fails or moves on to the restore.
                if (this.testStage.IsStageDone && this.testStage.IsSuccessful)
                {
                    this.m_IsSuccessful = true;
                    this.m_IsStageDone = true;
                }
                else if (restoreDefaultsStage != null) // if we should try restoring the defaults upon not successful test
                {
                    we_failed_and_need_to_restore = true;
                }
                else
                {
                    this.m_IsSuccessful = false;
                    this.m_IsStageDone = true;
                }

                if (we_failed_and_need_to_restore && restoreDefaultsStage != null)// if user hasn't disallowed stage restore on test failure
                {
                    state.AddLogEntry(this.m_ID, AutoTuneLogEntryTypes.Details, "Restoring system to default settings");
                    // The flag is set and a safe-to-save notification is sent before the restore
                    // runs, so a reboot during the restore resumes in the branch above.
                    this.restoreStarted = true;
                    this._FireOnTaskInfoUpdated(this.m_ID, true);

                    this.restoreDefaultsStage.Method(state);

                    if (this.restoreDefaultsStage.IsStageDone)
                    {
                        state.AddLogEntry(this.m_ID, AutoTuneLogEntryTypes.Details, "Completed restoring system to default settings without a restart");
                        this.m_IsSuccessful = false; // at the end of the day, we failed the OC step we were trying for
                        this.m_IsStageDone = true;
                    }
                    else
                    {
                        // An unfinished restore is expected to be waiting for a reboot; that
                        // request passes up through rebootRequested.
                        Contract.Assert(restoreDefaultsStage.RebootRequested, "Restore to defaults stage must be completed if not requesting a reboot");
                        state.AddLogEntry(this.m_ID, AutoTuneLogEntryTypes.Details, string.Format("Working on restoring system to default settings. Requires reboot = {0}", this.restoreDefaultsStage.RebootRequested));
                        this.rebootRequested = this.restoreDefaultsStage.RebootRequested;
                    }
                }

            }

            // Only a finished gate reports a result. Any finished failure, including one after a
            // completed restore, marks the whole session with CpuFailed_Hard.
            if (this.m_IsStageDone)
            {
                if (this.m_IsSuccessful)
                {
                    state.AddLogEntry(this.m_ID, AutoTuneLogEntryTypes.Details, "Testing completed successfully. System appears stable.");
                }
                else // if the reference part failed, the word master decided we're going to call this entire autotune run a failure.
                {
                    state.SetSessionFlag(RemotingBoundary2.AutoTuneSessionFlags.CpuFailed_Hard);
                    state.AddLogEntry(this.m_ID, AutoTuneLogEntryTypes.Details, "Testing failed. Current system configuration is not stable or capable of handling the thermals generated by the selected voltages. Try a different voltage selection.");
                }
            }

            // This final notification reports the outcome; the run wrapper then logs the exit and
            // notifies once more.
            this._FireOnTaskInfoUpdated(this.m_ID, true);
            return is_orig_time_started;

        }



        #endregion
    }
}
