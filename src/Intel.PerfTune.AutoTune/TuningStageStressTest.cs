/*
 * Runs a timed CPU or memory stress test as one stage of an auto-tune session and turns its
 * outcome into the stage result. _StageMethod logs a start message and starts the test shim chosen
 * by the mode. It then starts a background thread that polls the session state for a user stop,
 * and blocks on Join until the test ends. Thermal-trip or minimum-speed failures force the stage
 * to fail, and a thermal trip also adds a cool-down wait. After deserialization, RestoreState must
 * supply the tuning functions before the stage can run again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using System.Runtime.Serialization;

namespace Intel.PerfTune.AutoTune
{
    [Serializable]
    internal sealed class TuningStageStressTest : AbstractAutoTuneStage, IAutoTuneStageTest, ICloneable
    {
        private const string REG_PATH_CUST_CPU = @"SOFTWARE\Intel\XTUservice\CustStressTest_CPU";
        private const string REG_PATH_CUST_MEM = @"SOFTWARE\Intel\XTUservice\CustStressTest_Memory";

        /// <summary>
        /// Only a read-only view of this list is exposed through KnownTaskDescriptions, and its
        /// count marks the stage as finished when the base stage method declines to run.
        /// </summary>
        private List<String> m_Tasks = new List<String>();
        private int m_TaskIndex = 0;
        /// <summary>
        /// Rebuilt from m_Mode by StressTestInit in both constructors, because GetObjectData does
        /// not write it.
        /// </summary>
        private IStressTest m_Test;
        private TestingModes m_Mode;
        private Thread m_MonitorThread;
        /// <summary>
        /// Set at the start of each _StageMethod call, before the monitor thread starts, because
        /// the thread reads StopRequested from it.
        /// </summary>
        private IAutoTuneState m_State;
        [NonSerialized]
        private ITuningFunctions m_TuningFunctions;
        /// <summary>
        /// Seconds to wait after a thermal trip; both constructors overwrite this default.
        /// </summary>
        private int m_ThrottleCoolDownTime = 120;

        #region Optimized serialization services
        /// <summary>
        /// Restores only the index, task list, mode and cool-down written by GetObjectData. It then
        /// rebuilds the test shim, because the shim is not part of the serialized data.
        /// </summary>
        private TuningStageStressTest(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            m_TaskIndex = info.GetInt32("m_TaskIndex");
            m_Tasks = (List<String>)info.GetValue("m_Tasks", typeof(List<String>));
            m_Mode = (TestingModes)info.GetValue("m_Mode", typeof(TestingModes));
            m_ThrottleCoolDownTime = info.GetInt32("m_ThrottleCoolDownTime");
            StressTestInit();
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("m_TaskIndex", m_TaskIndex);
            info.AddValue("m_Tasks", m_Tasks);
            info.AddValue("m_Mode", m_Mode);
            info.AddValue("m_ThrottleCoolDownTime", m_ThrottleCoolDownTime);
        }
        #endregion

        /// <summary>
        /// The description passed to the base constructor is fixed text; testTime becomes the total
        /// required time that the test runs for and that clones copy.
        /// </summary>
        public TuningStageStressTest(bool isCritical,
                                        NormativeTaskTimes taskTimes,
                                        ITuningFunctions tuningFunctions,
                                        TimeSpan testTime,
                                        TestingModes mode,
                                        int throttleCoolDown) : base( isCritical, taskTimes, "Stress test recent settings changes.", false)
        {
            m_Mode = mode;
            m_TotalRequiredTime = testTime;
            m_ThrottleCoolDownTime = throttleCoolDown;
            this.m_TuningFunctions = tuningFunctions;

            this.StressTestInit();
            // Reset(null) clears the task index after the shim exists, so a new stage starts at
            // task 0.
            this.Reset(null);
        }

        void StressTestInit()
        {
            m_Test = StressTestShim.CreateTestShim(m_Mode);
        }

        #region IAutoTuneStage Members

        public override int TaskIndex
        {
            get { return m_TaskIndex; }
        }

        public override ReadOnlyCollection<string> KnownTaskDescriptions
        {
            get { return m_Tasks.AsReadOnly(); }
        }

        TimeSpan _ElapsedTime
        {
            get
            {
                // Before the stage starts, elapsed time is zero, so the remaining time equals the
                // full estimate.
                if (m_TimeStarted.HasValue)
                    return TimeSpan.FromTicks((DateTime.Now.Ticks - m_TimeStarted.Value.Ticks));
                else
                    return TimeSpan.FromSeconds(0.0);
            }
        }

        public override TimeSpan? EstimatedTimeRemaining
        {
            get
            {
                // Stays null when no total estimate exists, so callers can tell "unknown" apart
                // from "finished".
                TimeSpan? _tm = null;
                TimeSpan? totalTime = EstimatedTotalTime;
                TimeSpan _elapsedTime =  _ElapsedTime;
                if (totalTime != null)
                {
                    TimeSpan calculatedTime = totalTime.Value - _elapsedTime;

                    // Clamped at zero when the test overruns: with a 10-minute total, 4 minutes
                    // elapsed gives 6 minutes, and 12 minutes elapsed gives zero instead of -2.
                    _tm = (calculatedTime.Ticks >= 0) ? calculatedTime : TimeSpan.Zero;
                }
                return _tm;
            }
        }

        public override TimeSpan GetTaskTime(int task_index)
        {
            // The stage counts as a single task, so any index gets the whole estimated total time.
            // This throws if no estimate is set.
            return EstimatedTotalTime.Value;
        }

        public override DateTime? GetTaskTimeStarted(int task_index)
        {
            return TimeStarted;
        }

        #endregion

        public override void Reset(IAutoTuneState state)
        {
            base.Reset(state);
            m_TaskIndex = 0;
        }

        public override bool RebootRequested
        {
            get { return false; }
        }

        #region ICloneable Members

        public object Clone()
        {
            // Builds a fresh, reset stage from the configuration fields rather than copying run
            // state. EstimatedTotalTime must have a value, or reading .Value throws.
            return new TuningStageStressTest(this.m_IsCritical,
                                            this.m_NormativeTaskTimes, 
                                            this.m_TuningFunctions, 
                                            this.EstimatedTotalTime.Value, 
                                            this.m_Mode,
                                            this.m_ThrottleCoolDownTime);
        }

        /// <summary>
        /// Same as Clone except that the caller supplies the test duration.
        /// </summary>
        public IAutoTuneStageTest Clone(TimeSpan testTime)
        {
            return new TuningStageStressTest(this.m_IsCritical,
                                            this.m_NormativeTaskTimes, 
                                            this.m_TuningFunctions, 
                                            testTime, 
                                            this.m_Mode,
                                            this.m_ThrottleCoolDownTime);
        }

        #endregion

        public void RestoreState(ITuningFunctions tuning_functions)
        {
            // Must be called after deserialization, because the tuning functions are not
            // serialized.
            this.m_TuningFunctions = tuning_functions;
        }

        private string _GetStartMessage()
        {
            StringBuilder _sb = new StringBuilder();

            // Cpu and Disk share the CPU text, CpuMemory gets the memory text, and any other mode
            // throws. The text includes the required run time, for example "00:10:00" for ten
            // minutes.
            switch (this.m_Mode)
            {
                case TestingModes.Cpu:
                case TestingModes.Disk:
                    _sb.AppendFormat("Starting CPU stress test for a total test time of {0}.", m_TotalRequiredTime.Value.ToString());
                    break;
                case TestingModes.CpuMemory:
                    _sb.AppendFormat("Memory stress test started for a run-time of {0}.", m_TotalRequiredTime.Value.ToString());
                    break;
                default:
                    throw new Exception("Unhandled test mode: " + m_Mode);
            }

            return _sb.ToString();
        }

        private string _GetStopMessage()
        {
            string _outStr = "";

            // Follows the same mode mapping as _GetStartMessage, so both messages fail alike for
            // an unknown mode.
            switch (this.m_Mode)
            {
                case TestingModes.Cpu:
                case TestingModes.Disk:
                    _outStr = "CPU stress test completed.";
                    break;
                case TestingModes.CpuMemory:
                    _outStr = "Memory stress test completed.";
                    break;
                default:
                    throw new Exception("Unhandled test mode: " + m_Mode);
            }

            return _outStr;
        }

        private void _MonitorThreadProc(object param)
        {
            IStressTest _test = (IStressTest)param;

            if (_test != null)
            {
                // Keeps polling while the stage is not marked done or the test still runs, so the
                // thread exits once _StageMethod sets m_IsStageDone after Join and the test
                // reports not running.
                while (!m_IsStageDone || _test.IsRunning)
                {
                    // check for user requested stop
                    if (m_State.StopRequested)
                    {
                        try
                        {
                            // in this case this method will not return until the stress test has stopped.
                            _test.Stop();
                        }
                        catch (Exception e)
                        {
                            LoggerBase<Logger>.TraceWarn("Exception caught attempting to stop stress test after a user requested stop. It is possible the test finished running before the cancel request made it here.");
                            LoggerBase<Logger>.TraceWarn(e.ToString());
                        }

                        // Leaves the loop after one stop attempt, even if Stop threw, so the
                        // thread does not call Stop again every second.
                        break;
                    }
                    
                    // Polls once per second, so a user stop can take up to about a second to reach
                    // the test.
                    Thread.Sleep(1000);
                }
            }

            // Clearing the field lets a later _StartMonitorThread call create a new thread. While
            // a thread is still alive, the method starts no second one.
            m_MonitorThread = null;
        }

        private void _StartMonitorThread(IStressTest test)
        {
            if (m_MonitorThread == null)
            {
                m_MonitorThread = new Thread(_MonitorThreadProc);
                m_MonitorThread.Start(test);
            }
        }

        protected override bool _StageMethod(IAutoTuneState state)
        {
            if (m_TuningFunctions == null)
                throw new InvalidOperationException("Tuning functions interface not correctly restored.");

            // The base result decides whether the test runs. When it is false, the else branch
            // marks the stage done and failed without starting the test.
            bool r = base._StageMethod(state);
            state.AddLogEntry(this.m_ID, AutoTuneLogEntryTypes.Details, this._GetStartMessage());
            // Assigned before the monitor thread starts, because that thread reads m_State on its
            // first pass.
            m_State = state;

            if (r)
            {
                m_TimeStarted = DateTime.Now;
                // Reported as unsuccessful while running, so listeners see a pending task, not a
                // leftover success.
                m_IsSuccessful = false;
                _FireOnTaskInfoUpdated(this.ID, m_IsSuccessful);

                //start the new xTT Wrapper Test and starts it.
                m_Test.Start( (TimeSpan)m_TotalRequiredTime);

                // Started after Start so the monitor has a live test to stop. Join then blocks
                // this thread until the run time ends or the monitor stops the test.
                _StartMonitorThread(m_Test);

                // in this case this method will not return until the stress test has completed
                // either from running the test for its allotted time, or the monitor thread stopping it
                // after a user cancel request.
                m_Test.Join();

                //if there is a thermal trip failure, then we NEED to notify the user of this
                if (m_Test.ThermalTripFailure == true)
                {
                    // XTT not be displayed with reboot request in this case for stress test,
                    //as stress test is called from preprofile and postprofile
                    //Thermal Shutdown is a fatal error, we want to display appropriate message in XTT
                    //We must stop the autotune flow, without proper message being shown to the user
                    //hence exception is not an option, instead we are setting this flag.
                    state.SetSessionFlag(AutoTuneSessionFlags.ThermalShutdown);

                    // The message reports the configured cool-down; with the default of 120 it
                    // reads 120 seconds.
                    state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.StageInterrupts,
                                       String.Format("CPU throttling has been detected. The stress test is being aborted and the stage will be reported as failed after a cool-off period of {0} seconds has been observed.", m_ThrottleCoolDownTime));

                    _FireOnTaskInfoUpdated(this.ID, m_IsSuccessful);

                    // Blocks the stage thread for the whole cool-down, for example two minutes at
                    // the default of 120 seconds, before the failed result is set.
                    Thread.Sleep(TimeSpan.FromSeconds(m_ThrottleCoolDownTime));
               }

                if (m_Test.MinSpeedFailure == true)
                {
                    //IF MIN SPEED correction failure is present show an appropriate warning to the user
                    //suggest redoing preflight, for now we are treating it as DOH just like thermal shutdown.
                    state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.StageInterrupts, "CPU Min Speed failure has been detected. The stress test has been aborted");
                    _FireOnTaskInfoUpdated(this.ID, m_IsSuccessful);

                }
                //if minspeed failure and thermal shutdown is false it will report the actual result
                m_IsSuccessful = ((m_Test.ThermalTripFailure == true || m_Test.MinSpeedFailure == true) ? false : m_Test.TestSuccess);
                // Marking the stage done lets the monitor loop end once the test is no longer
                // running.
                m_IsStageDone = true;

            }
            else
            {
                // Setting the index to the task count places progress past the last known task, so
                // the skipped stage reads as finished.
                m_TaskIndex = this.KnownTaskDescriptions.Count;
                m_IsStageDone = true;
                m_IsSuccessful = false;
            }

            if (m_IsSuccessful == true)
            {
                state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.StageInterrupts, "Stress test completed successfully.");
            }
            else
            {
                state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.StageInterrupts, "Stress test completed with errors or exited unexpectedly.");
            }

            state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Debug, this._GetStopMessage());
            // Returns the base stage's result, not m_IsSuccessful, so a failed stress test still
            // returns true when the base allowed the run.
            return r;
        }
    }
}
