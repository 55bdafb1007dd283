/*
 * Runs an ordered list of child stress-test stages one after another. It stops at the first
 * failing test or when the shared state asks for a stop, and succeeds only if every test ran and
 * passed. The position m_TaskIndex is serialized together with the list, so a restored instance
 * continues from the test it reached. Timing queries add up or delegate to the child tests, and
 * child progress events are re-raised through this stage. The Clone overloads rebuild the
 * collection with the same criticality and task times, and cloning with a time budget divides that
 * budget evenly among the tests.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Collections.ObjectModel;

namespace Intel.PerfTune.AutoTune
{
    [Serializable]
    internal class TuningStageTestCollection : AbstractAutoTuneStage, IAutoTuneStageTest
    {
        /// <summary>
        /// The index of the next test to run. It also serves as the task index reported to progress
        /// listeners.
        /// </summary>
        private int m_TaskIndex;

        /// <summary>
        /// Restores the position and the test list that GetObjectData wrote, using the same key
        /// names. Both sides must stay in step when fields change.
        /// </summary>
        protected TuningStageTestCollection(SerializationInfo info, StreamingContext context)
        :
            base(info, context)
        {
            m_TaskIndex = info.GetInt32("m_TaskIndex");
            m_Tests = (List<IAutoTuneStageTest>)info.GetValue("m_Tests",
                typeof(List<IAutoTuneStageTest>));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("m_TaskIndex", m_TaskIndex);
            info.AddValue("m_Tests", m_Tests);
        }

        private List<IAutoTuneStageTest> m_Tests = new List<IAutoTuneStageTest>();

        /// <summary>
        /// Starts empty, with the tests added afterwards through Tests. Reset(null) here only
        /// clears counters, because there are no children yet.
        /// </summary>
        public TuningStageTestCollection(bool is_critical, NormativeTaskTimes task_times)
            :
            base(is_critical, task_times, "Run a series of stress tests.", false)
        {
            this.Reset(null);
        }

        public override int TaskIndex
        {
            get { return m_TaskIndex; }
        }

        /// <summary>
        /// Lists one entry per test, in run order, so its count always equals the number of tests.
        /// </summary>
        public override ReadOnlyCollection<string> KnownTaskDescriptions
        {
            get
            {
                List<string> tasks = new List<string>(m_Tests.Count);
                foreach (IAutoTuneStage stage in m_Tests)
                {
                    tasks.Add(stage.Message);
                }
                return tasks.AsReadOnly();
            }
        }

        /// <summary>
        /// Sums the estimates of the non-null tests and treats a missing estimate as zero. As a
        /// result it always returns a value, and it also overwrites the base field
        /// m_TotalRequiredTime.
        /// </summary>
        public override TimeSpan? EstimatedTotalTime
        {
            get
            {
                m_TotalRequiredTime = TimeSpan.FromTicks(0);
                foreach (IAutoTuneStage test in this.m_Tests)
                {
                    if (test != null)
                    {
                        TimeSpan? t = test.EstimatedTotalTime;
                        if (t.HasValue)
                        {
                            m_TotalRequiredTime += test.EstimatedTotalTime.Value;
                        }
                    }
                }
                return m_TotalRequiredTime;
            }
        }

        /// <summary>
        /// The result is the total estimate minus the time since m_TimeStarted. If the stage has
        /// not started, elapsed is zero.
        /// </summary>
        public override TimeSpan? EstimatedTimeRemaining
        {
            get
            {
                TimeSpan? sr = null;

                TimeSpan? total = this.EstimatedTotalTime;
                TimeSpan elapsed = m_TimeStarted.HasValue ? DateTime.Now - m_TimeStarted.Value : new TimeSpan(0);

                if (total.HasValue)
                {
                    TimeSpan remaining = total.Value - elapsed;
                    // Clamps at zero. For example, a 300 s total that started 320 s ago reports
                    // zero rather than a negative span.
                    sr = new TimeSpan((remaining.Ticks >= 0) ? remaining.Ticks : 0);
                }
                return sr;
            }
        }

        /// <summary>
        /// An out-of-range index, or a test without an estimate, reports zero rather than throwing.
        /// </summary>
        public override TimeSpan GetTaskTime(int task_index)
        {
            if ((task_index < m_Tests.Count) && m_Tests[task_index].EstimatedTotalTime.HasValue)
            {
                return m_Tests[task_index].EstimatedTotalTime.Value;
            }
            return TimeSpan.FromTicks(0);
        }

        public override DateTime? GetTaskTimeStarted(int task_index)
        {
            return (task_index < m_Tests.Count) ? m_Tests[task_index].TimeStarted : null;

        }

        /// <summary>
        /// Get the timing information for tasks that have been started, but not yet completed.
        /// 
        /// If tasks are sequential, inner most incomplete task must be the task that was
        /// last started.
        /// 
        /// If task A starts task B, and task B starts task C, but C is completed...
        /// Inner most incomplete task is B.
        /// </summary>
        /// <param name="elapsed"></param>
        /// <param name="total"></param>
        public override void GetCompletionInfoMostInnerUnCompletedTask(out TimeSpan elapsed, out TimeSpan total)
        {
            // Only the test at m_TaskIndex is asked, because tests run one at a time. When all
            // tests have run, both values stay zero.
            elapsed = total = TimeSpan.FromTicks(0);
            if (m_TaskIndex < m_Tests.Count)
            {
                m_Tests[m_TaskIndex].GetCompletionInfoMostInnerUnCompletedTask(out elapsed, out total);
            }

            //Do a sanity check for discrepancies in the underlying timers...
            if (elapsed.Ticks > total.Ticks)
            {
                // Never reports elapsed beyond total. For example, 65 s elapsed against a 60 s
                // total is reported as 65 s of 65 s.
                total = elapsed;
            }
        }


        /// <summary>
        /// Returns the base stage's result, not the test outcome. Whether the tests passed is
        /// exposed through IsSuccessful.
        /// </summary>
        protected override bool _StageMethod(IAutoTuneState state)
        {
            bool result = base._StageMethod(state);

            state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Debug,
                string.Format("Starting test collection, with {0} tests.",
                m_Tests.Count));

            if (result)
            {
                m_TimeStarted = DateTime.Now;

                _FireOnTaskInfoUpdated(this.ID, true);

                //Assume all tests will succeed
                bool all_tests_passed = true;

                // The loop starts from the current m_TaskIndex rather than from zero, so a
                // deserialized collection resumes where it stopped.
                while ((m_TaskIndex < m_Tests.Count) &&
                    (!state.StopRequested) &&
                    (all_tests_passed != false))
                {
                    // IDs are one-based under this stage's ID, so the first child is numbered 1.
                    m_Tests[m_TaskIndex].AssignID(this.ID, (uint)(m_TaskIndex + 1));
                    // The handler is attached only while this child runs and is removed right
                    // after, so a child never forwards events through this collection outside its
                    // own turn.
                    m_Tests[m_TaskIndex].OnTaskInfoUpdated +=
                        new DelegateTaskProgressUpdate(
                        _TuningStageTestCollection_OnTaskInfoUpdated);

                    //Run each test until one fails, or until we reach the end of the script...
                    m_Tests[m_TaskIndex].Method(state);

                    m_Tests[m_TaskIndex].OnTaskInfoUpdated -=
                        new DelegateTaskProgressUpdate(
                        _TuningStageTestCollection_OnTaskInfoUpdated);

                    // The index advances even after a failure. For example, if the second of three
                    // tests fails, the loop exits with m_TaskIndex at 2.
                    all_tests_passed = m_Tests[m_TaskIndex].IsSuccessful;
                    ++m_TaskIndex;
                }

                //Set done/success flags, based on whether
                //all tests ran successfully.
                m_IsStageDone = true;
                // A stop request can end the loop with every test so far passed, but with the
                // index short of the count. That case is still marked unsuccessful.
                m_IsSuccessful = all_tests_passed && (m_TaskIndex >= m_Tests.Count);
            }
            else
            {
                // Moves the index past the last test, so progress shows all tasks as finished and
                // a later call runs none of them.
                m_TaskIndex = this.KnownTaskDescriptions.Count;
                m_IsStageDone = true;
                m_IsSuccessful = false;
            }

            if (m_IsSuccessful)
            {
                state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Debug, "Test collection passed.");
            }
            else
            {
                state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Debug, "Test collection failed.");
            }


            state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Debug, "Exit test collection stage.");
            return result;
        }

        /// <summary>
        /// Re-raises a child's update using the child's own ID. Only when the child gives no ID
        /// does it substitute this collection's ID.
        /// </summary>
        private void _TuningStageTestCollection_OnTaskInfoUpdated(IAutoTuneStage stage,
            ICollection<uint> sender_id, bool safe_to_save)
        {
            if (sender_id == null)
            {
                //unknown...pass along as-is, with this items' ID plugged-in.
                _FireOnTaskInfoUpdated(this.ID, safe_to_save);
            }
            else
            {
                _FireOnTaskInfoUpdated(sender_id, safe_to_save);
            }
        }

        /// <summary>
        /// Clears the position, flags and start time, then resets every child with the same state,
        /// so the whole collection can run again from the first test.
        /// </summary>
        public override void Reset(IAutoTuneState state)
        {
            base.Reset(state);
            m_TaskIndex = 0;
            m_IsSuccessful = false;
            m_IsStageDone = false;
            m_TimeStarted = null;

            foreach (IAutoTuneStageTest stage in m_Tests)
            {
                stage.Reset(state);
            }
        }

        public override bool RebootRequested
        {
            get { return false; }
        }

        #region ICloneable Members

        /// <summary>
        /// The clone gets the same criticality and task times and a cloned copy of each test. Its
        /// position and flags are fresh from the constructor.
        /// </summary>
        public object Clone()
        {
            TuningStageTestCollection clone
                = new TuningStageTestCollection(this.IsCritical, m_NormativeTaskTimes);
            foreach (IAutoTuneStageTest stg in m_Tests)
            {
                clone.m_Tests.Add((IAutoTuneStageTest)stg.Clone());
            }
            return clone;
        }

        #endregion

        #region IAutoTuneStageTest Members

        public IAutoTuneStageTest Clone(TimeSpan test_time)
        {
            // Splits the budget evenly. For example, 600 s across three tests gives each clone 200
            // s.
            TimeSpan test_time_overall
                = TimeSpan.FromSeconds(test_time.TotalSeconds /
                m_Tests.Count);

            TuningStageTestCollection clone
                = new TuningStageTestCollection(this.IsCritical, m_NormativeTaskTimes);
            foreach (IAutoTuneStageTest stg in m_Tests)
            {
                clone.m_Tests.Add(stg.Clone(test_time_overall));
            }
            return clone;
        }

        /// <summary>
        /// Forwards the restore to each non-null test in list order.
        /// </summary>
        public void RestoreState(ITuningFunctions tuning_functions)
        {
            foreach (IAutoTuneStageTest stg in m_Tests)
            {
                if (stg != null)
                    stg.RestoreState(tuning_functions);
            }
        }

        #endregion


        /// <summary>
        /// Returns the live list itself, so tests added through it are the ones _StageMethod runs
        /// and serializes.
        /// </summary>
        public List<IAutoTuneStageTest> Tests
        {
            get { return m_Tests; }
        }
    }
}
