/*
 * Runs an auto-tuning session on a background thread and keeps it going across restarts by saving
 * the engine to disk. InitAutoTuningHandler must run first: it restores the newest readable state
 * file, then resumes an unfinished session on a new thread, reports a finished one through
 * AutoTuneStopping, or creates a fresh engine. StartAutoTuning deletes old state files and starts
 * _Start with a script and input, and _Start hooks engine events, optionally waits out a resume
 * delay, runs the engine and raises the stopping event. Each safe stage update writes a new
 * timestamped state file and culls the oldest, with m_Lock guarding the thread reference, the
 * resume flag and file writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.ServerUtilities;
using Intel.PerfTune.Watchdog;

namespace Intel.PerfTune.AutoTune
{
    /// <summary>
    /// Holds one engine and at most one tuning thread per instance, while the top-level ID list is
    /// static and so shared by all instances.
    /// </summary>
    class AutoTuningHandler
    {
        /// <summary>
        /// List of integers used to identify top level plugins. Only the constructor
        /// should access this, and that only to add the top level plugin ID.
        /// API Users should have access to this only as readonly.<br/>
        /// 
        /// The top level plugin ID added by the constructor is 1.
        /// </summary>
        static List<UInt32> _TopLevelId = null;

        /// <summary>
        /// list of integers used to identify top level plugins.
        /// </summary>
        public static System.Collections.ObjectModel.ReadOnlyCollection<UInt32> TopLevelId
        {
            get
            {
                // Wraps the list without copying it, and the field stays null until some instance
                // has been constructed.
                return _TopLevelId.AsReadOnly();
            }
        }

        /// <summary>
        /// Internal representation of the different data we need to start auto tuning.
        /// </summary>
        private class AutoTuneStartData
        {
            /// <summary>
            /// Automated script of stages to execute
            /// </summary>
            public IList<IAutoTuneStage> Script { get; set; }
            /// <summary>
            /// The inputted data used to initialize Auto Tuning.
            /// </summary>
            public IAutoTuneInput AutoTuneInput { get; set; }
        }

        /// <summary>
        /// Actual auto tuning engine class that reformats the input into
        /// a script and then executes it through a state machine.
        /// </summary>
        protected AutoTuneEngine m_AutoTuneEngine = null;
        /// <summary>
        /// Interface used to Execute auto tuning commands.
        /// </summary>
        protected ITuningFunctions m_TuningFunctionInterface = null;

        /// <summary>
        /// Guards m_AutoTuningThread, m_ResumingAutoTune and the save-and-cull step in
        /// _AutoTuneEngine_OnStageUpdate.
        /// </summary>
        private object m_Lock = new object();
        /// <summary>
        /// Non-null from the moment a session thread is started until the finally block in _Start
        /// clears it, and AutoTuningInProgress and StartAutoTuning both read it.
        /// </summary>
        private Thread m_AutoTuningThread = null;
        /// <summary>
        /// Optional event supplied by the caller, set at the end of InitAutoTuningHandler so a
        /// waiting thread knows restoring has finished.
        /// </summary>
        private ManualResetEvent m_AutoTuneInitEvent = null;
        /// <summary>
        /// Path of the latest state file named by _AutoTuneEngine_OnStageUpdate.
        /// </summary>
        protected string m_ATFilename;
        /// <summary>
        /// True only while _Start sits in the resume delay, and ResetAutoTuneResumeDelay acts only
        /// while it is set.
        /// </summary>
        private bool m_ResumingAutoTune = false;
        /// <summary>
        /// Starts signalled, then _Start resets it before the resume wait and
        /// ResetAutoTuneResumeDelay sets it to end that wait early.
        /// </summary>
        private ManualResetEvent m_AutoTuneResumeEvent = new ManualResetEvent(true);
        

        /// <summary>
        /// This method constructs an instance of the AutoTuningHandler class.
        /// After this constructor is called, the AutoTuningHandler is uninitialized. The client
        /// cannot use the class until the class is initialized.
        /// See the <see cref="InitAutoTuningHandler"/> method for details.
        /// </summary>
        public AutoTuningHandler()
            :this(null)
        {}

        /// <summary>
        /// Adds top-level ID 1 only on the first construction, then keeps the optional synch event
        /// for InitAutoTuningHandler to signal.
        /// </summary>
        public AutoTuningHandler(ManualResetEvent synch)
        {
            if (_TopLevelId == null)
            {
                _TopLevelId = new List<uint>();
                // 1 indicates the top level plugin for auto tuning
                _TopLevelId.Add(1);
            }

            m_AutoTuneInitEvent = synch;
        }

        /// <summary>
        /// Must be called before StartAutoTuning or StopAutoTuning, since both use
        /// m_AutoTuneEngine, which this method creates.
        /// </summary>
        public virtual void InitAutoTuningHandler(ITuningFunctions tuning_functions)
        {
            if (tuning_functions == null) { throw new ArgumentNullException("tuning_functions"); }
            m_TuningFunctionInterface = tuning_functions;

            // Deserialize
            FileInfo AutoTuneLocation = new FileInfo(AutoTuneConstants.AutoTuneStateFilePath);
            // Looks for saved state files in the directory of the configured state path.
            FileInfo[] files = AutoTuneLocation.Directory.GetFiles(string.Format("*{0}", ".AutoTuneState"));
            string filename = null;
            if ((files != null) && (files.Length > 0))
            {
                List<string> namesList = new List<string>();
                foreach (FileInfo fi in files)
                {
                    namesList.Add(fi.FullName);
                }
                // File names embed a 19-digit zero-padded tick count, so sorting puts the newest
                // save last, e.g. a name ending "AT_...0200" sorts after "AT_...0100".
                namesList.Sort();
                filename = namesList[namesList.Count - 1];
                // Walks from newest to oldest until one file deserializes: with saves at ticks 100
                // and 200, the 200 file is tried first and, if it fails, is deleted and the 100
                // file is tried next.
                while ((filename != null) && (m_AutoTuneEngine == null))
                {
                    if (File.Exists(filename))
                    {
                        try
                        {
                            using (Stream stream = File.OpenRead(filename))
                            {
                                BinaryFormatter binaryFormat = new BinaryFormatter();
                                m_AutoTuneEngine = (AutoTuneEngine)binaryFormat.Deserialize(stream);
                            }
                        }
                        catch (Exception ex)
                        {
                            // An unreadable file is deleted so later starts do not try it again.
                            File.Delete(filename);
                            m_AutoTuneEngine = null;
                            LoggerBase<Logger>.TraceWarn("Failed to load AutoTune state file: {0}.", filename);
                            LoggerBase<Logger>.TraceWarn("{0}", ex.ToString());
                        }
                    }
                    // this try didn't give us an autotune engine, so look again
                    if (m_AutoTuneEngine == null)
                    {
                        // Removing the failed name exposes the next-newest candidate, and when
                        // none remain the loop ends with filename null and no engine.
                        namesList.Remove(filename);
                        if (namesList.Count > 0)
                        {
                            filename = namesList[namesList.Count - 1];
                        }
                        else
                        {
                            filename = null;
                        }
                    }
                }
            }
           
            if (m_AutoTuneEngine != null)
            {
                try
                {
                    // Reattaches the tuning interface to the restored engine, and any failure here
                    // or below drops the restored session and falls back to a fresh engine.
                    m_AutoTuneEngine.RestorePostDeserialize(m_TuningFunctionInterface);
                    // An unfinished session resumes on a new thread, and the null argument tells
                    // _Start to take the resume path and keep the restored script and state.
                    if (m_AutoTuneEngine.ProgressInfo.InProgress)
                    {
                        LoggerBase<Logger>.Trace("Deserialized auto-tuning engine successfully from {0}.", filename != null ? filename : "null");
                        ParameterizedThreadStart threadStart = new ParameterizedThreadStart(_Start);
                        m_AutoTuningThread = new Thread(threadStart);
                        m_AutoTuningThread.Start(null);
                    }
                    else
                    {
                        LoggerBase<Logger>.Trace("Completed auto-tuning session deserialized.");
                        // A finished session is reported once with RebootRequested false, as
                        // nothing remains to run.
                        if (AutoTuneStopping != null)
                        {
                            AutoTuneStoppingEventArgs eventArgs = new AutoTuneStoppingEventArgs();
                            eventArgs.AutoTuneLog = m_AutoTuneEngine.State.AutoTuningLog.AsReadOnly();
                            eventArgs.AutoTuneInputs = m_AutoTuneEngine.State.AutoTuneInput;
                            eventArgs.AutoTuneStarted = m_AutoTuneEngine.State.TimeStarted;
                            eventArgs.DoneAutoTuning = m_AutoTuneEngine.State.AutoTuneSuccess;
                            eventArgs.Canceled = m_AutoTuneEngine.State.StopRequested;
                            eventArgs.StateAtCompletion = m_AutoTuneEngine.State.StateAtCompletion;
                            eventArgs.SessionFlags = m_AutoTuneEngine.State.SessionFlags;
                            eventArgs.RebootRequested = false;
                            if (m_AutoTuneEngine.State.TimeScriptCompleted.HasValue)
                            {
                                // For example, a start at 10:00:00 and completion at 10:45:30 give
                                // an elapsed time of 45 minutes 30 seconds.
                                eventArgs.ElapsedTime = m_AutoTuneEngine.State.TimeScriptCompleted.Value - m_AutoTuneEngine.State.TimeStarted;
                            }
                            else
                            {
                                LoggerBase<Logger>.TraceError("Could not determine elapsed auto-tune time as the script completion timestamp is not available.");
                                eventArgs.ElapsedTime = TimeSpan.Zero;
                            }
                            AutoTuneStopping(this, eventArgs);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LoggerBase<Logger>.TraceWarn("Unable to restore auto tuning file: {0}", filename);
                    LoggerBase<Logger>.TraceWarn(ex.ToString());
                    // This catch also covers exceptions from AutoTuneStopping handlers, which
                    // likewise lead to a fresh engine.
                    m_AutoTuneEngine = new AutoTuneEngine(m_TuningFunctionInterface);
                }
            }
            else
            {
                m_AutoTuneEngine = new AutoTuneEngine(m_TuningFunctionInterface);
            }
            // Signalled on every path that returns normally, including when no state file was
            // found.
            if (m_AutoTuneInitEvent != null)
            {
                m_AutoTuneInitEvent.Set();
            }
        }

        /// <summary>
        /// Holds m_Lock for the whole start so two callers cannot both see a null thread and start
        /// two sessions.
        /// </summary>
        public void StartAutoTuning(IAutoTuneInput autoTuneInput, IList<IAutoTuneStage> autoTuneScript)
        {
            LoggerBase<Logger>.Trace("Starting Auto Tune... ENTER");
            lock (m_Lock)
            {
                // disable the bootstatuspolicy
                LoggerBase<Logger>.Trace("Disabling Startup Repair");
                // Sets the boot status policy to ignore all failures, so a restart after a failed
                // tuning step does not send the system into Startup Repair.
                string bcdedit = Environment.SystemDirectory;
                if (File.Exists(bcdedit + @"\bcdedit.exe"))
                {
                    bcdedit = Path.Combine(bcdedit, "bcdedit.exe");
                }
                else
                {
                    // try alternating location
                    bcdedit = Path.Combine(bcdedit, @"..\Sysnative\bcdedit.exe");
                }
                string args = @"/set {default} bootstatuspolicy ignoreallfailures";
                try
                {
                    // Process.Start returns without waiting for the tool to finish, and a failure
                    // to launch is only logged, so tuning still starts.
                    Process.Start(bcdedit, args);
                }
                catch (Exception ex)
                {
                    LoggerBase<Logger>.TraceError("Failed to disable Startup Repair: " + ex.Message);
                }

                if (m_AutoTuningThread == null)
                {
                    FileInfo AutoTuneLocation = new FileInfo(AutoTuneConstants.AutoTuneStateFilePath);
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("*{0}", ".AutoTuneState");
                    // Old saves are deleted so a later InitAutoTuningHandler cannot resume an
                    // earlier session instead of this one.
                    List<FileInfo> fileList = new List<FileInfo>(AutoTuneLocation.Directory.GetFiles(sb.ToString()));
                    foreach (FileInfo fi in fileList)
                    {
                        // safeguard for the filter phrase, so files of other locations sharing this phrase are not deleted.
                        if (fi.FullName.EndsWith(".AutoTuneState"))
                        {
                            LoggerBase<Logger>.Trace("Delete AutoTuneState file: {0}", fi.FullName);
                            File.Delete(fi.FullName);
                        }
                    }
                    // A non-null start object is what makes _Start build new state rather than
                    // resume.
                    AutoTuneStartData obj = new AutoTuneStartData();
                    obj.AutoTuneInput = autoTuneInput;
                    obj.Script = autoTuneScript;

                    ParameterizedThreadStart threadStart = new ParameterizedThreadStart(_Start);
                    m_AutoTuningThread = new Thread(threadStart);
                    m_AutoTuningThread.Start(obj);
                }
                else
                {
                    // Raised while a thread from an earlier start or resume still runs, since the
                    // reference is cleared only when _Start finishes.
                    throw new InvalidOperationException("Auto tuning has already started. Must wait until auto tuning has fully stopped before starting again.");
                }
            }
            LoggerBase<Logger>.Trace("Starting Auto Tune... EXIT");
        }

        public void StopAutoTuning()
        {
            LoggerBase<Logger>.Trace("Stopping Auto Tune... ENTER");
            // Needs the engine that InitAutoTuningHandler creates, and this method does not wait
            // for the tuning thread to exit.
            m_AutoTuneEngine.Stop();
            LoggerBase<Logger>.Trace("Stopping Auto Tune... EXIT");
        }

        /// <summary>
        /// Ends the resume delay early, and when no delay is in progress it only logs, leaving the
        /// event untouched.
        /// </summary>
        public void ResetAutoTuneResumeDelay()
        {
            LoggerBase<Logger>.Trace("Reset Auto Tune Resume Delay... ENTER");
            bool forceProgressReport = false;
            lock (m_Lock)
            {
                if (m_ResumingAutoTune)
                {
                    forceProgressReport = true;
                    // The log entry and forced progress report happen under m_Lock, while the
                    // event is set after the lock is released.
                    if (m_AutoTuneEngine != null)
                    {
                        if ((m_AutoTuneEngine.State != null) && (m_AutoTuneEngine.State.AutoTuningLog != null))
                        {
                            m_AutoTuneEngine.State.AddLogEntry(TopLevelId, AutoTuneLogEntryTypes.EngineInterrupts, "Client has cancelled delay and forced Auto Tuning Resume.");
                            m_AutoTuneEngine.ForceProgressUpdate(true);
                        }
                    }
                }
            }
            if (forceProgressReport)
            {
                try
                {
                    // Releases the WaitOne in _Start, which then logs that the delay has ended and
                    // runs the engine.
                    m_AutoTuneResumeEvent.Set();
                }
                catch (Exception ex)
                {
                    LoggerBase<Logger>.TraceError("Unknown exception occurred resetting AT resume event: " + ex.ToString());
                }
            }
            LoggerBase<Logger>.Trace("Reset Auto Tune Resume Delay... EXIT");
        }

        public event EventHandler<AutoTuneStartingEventArgs> AutoTuneStarting;
        public event EventHandler<AutoTuneStoppingEventArgs> AutoTuneStopping;
        public event EventHandler<AutoTuneProgressChangedEventArgs> AutoTuneProgress;

        /// <summary>
        /// Property that indicates whether or not auto tuning is currently in progress.
        /// </summary>
        public bool AutoTuningInProgress
        {
            get
            {
                lock (m_Lock)
                {
                    // True from a start or resume until the finally block in _Start clears the
                    // thread reference, the resume delay included.
                    return (m_AutoTuningThread != null);
                }
            }
        }

        /// <summary>
        /// Watchdog callback registered by _Start: returning false withholds the ping when the
        /// tuning thread is in one of the listed stopping, stopped or suspended states, while any
        /// other state, or no thread at all, returns true.
        /// </summary>
        protected bool _OnWdtPing(IWatchdog sender, object obj)
        {
            // if the tuning thread is stopping, stopped or suspended then we can not update the watchdog timer
            if (m_AutoTuningThread != null)
            {
                switch (m_AutoTuningThread.ThreadState) 
                {
                    case System.Threading.ThreadState.Suspended:
                    case System.Threading.ThreadState.Stopped:
                    case System.Threading.ThreadState.SuspendRequested:
                    case System.Threading.ThreadState.AbortRequested:
                    case System.Threading.ThreadState.StopRequested:
                    case System.Threading.ThreadState.Aborted:
                        return false;
                    default:
                        break;
                }
            }
            return true;
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        private void _Start(Object obj)
        {
            bool bResumingAutoTune = false;
            Exception ex = null;
            if (m_AutoTuneEngine == null)
            {
                ex = new AutoTuneException("Cannot begin auto tuning because m_AutoTuneEngine is null.");
            }
            if (m_TuningFunctionInterface == null)
            {
                ex = new AutoTuneException("Cannot begin auto tuning because m_TuningFunctionInterface is null.");
            }
            if (ex != null)
            {
                LoggerBase<Logger>.TraceError("Auto Tuning Subsystem cannot begin tuning the system because it has not been properly initialized.");
                LoggerBase<Logger>.TraceError("{0}", ex.ToString());
                throw ex;
            }
            // initialize data in case of startup
            if (obj != null)
            {
                // A new session gets fresh state built from the input with the default profile, a
                // start time, the profile in effect now, and an empty list under this type's full
                // name that stage saves append to.
                AutoTuneStartData autoTuneData = obj as AutoTuneStartData;
                m_AutoTuneEngine.Script = autoTuneData.Script;
                m_AutoTuneEngine.State = new AbstractAutoTuneEngine.StateObject(autoTuneData.AutoTuneInput, m_TuningFunctionInterface, CurrentStateProfile.DefaultProfile);
                m_AutoTuneEngine.State.TimeStarted = DateTime.Now;
                m_AutoTuneEngine.State.StateAtStart = m_TuningFunctionInterface.GetCurrentStateProfile();
                m_AutoTuneEngine.State.CustomData.Add(this.GetType().FullName, new List<string>());
            }
            else // we assume this is a resume and we should run the resume delay
            {
                bResumingAutoTune = true;
            }
            // AutoTuneStarting is raised on both paths, with the input taken from the new or the
            // restored state.
            AutoTuneStartingEventArgs eventArgs = new AutoTuneStartingEventArgs();
            eventArgs.AutoTuneInputs = m_AutoTuneEngine.State.AutoTuneInput;
            if (AutoTuneStarting != null)
            {
                AutoTuneStarting(this, eventArgs);
            }
            m_AutoTuneEngine.OnStageUpdate += new DelegateStage(this._AutoTuneEngine_OnStageUpdate);
            m_AutoTuneEngine.OnProgressUpdate += new DelegateProgressUpdate(this._AutoTuneEngine_OnProgressUpdate);
            // These hooks are registered before the try block so the finally block can always undo
            // them.
            m_TuningFunctionInterface.RegisterWatchdogTimerObject(this, new WatchDogTimerPingDelegate(this._OnWdtPing));
            SleepInterface.RegisterForSleepCoverage(this);
            try
            {
                // don't revert us back to last stage if we stop for any reason
                m_AutoTuneEngine.LastLogEntryBeforeResume = m_AutoTuneEngine.State.AutoTuningLog.Count - 1;
                // allow autotuning changes to fully apply before we start another run, so that another stop request will monitor the
                // correct running thread
                if (bResumingAutoTune)
                {
                    // The delay is in seconds, and the wait ends early if ResetAutoTuneResumeDelay
                    // sets the event.
                    uint waitTimeSeconds = AutoTuneConstants.AutoTuneResumeDelay;
                    m_AutoTuneEngine.State.AddLogEntry(TopLevelId, AutoTuneLogEntryTypes.EngineInterrupts, string.Format("Auto Tuning resume will be delayed for {0} seconds.", waitTimeSeconds));
                    m_AutoTuneEngine.ForceProgressUpdate(true);
                    lock (m_Lock)
                    {
                        // From here until the wait ends, ResetAutoTuneResumeDelay will log a
                        // forced resume and set the event.
                        m_ResumingAutoTune = true;
                    }
                    m_AutoTuneEngine.State.AddLogEntry(TopLevelId, AutoTuneLogEntryTypes.Debug, string.Format("Reset complete for Auto Tuning Manual Reset Event."));
                    m_AutoTuneEngine.ForceProgressUpdate(true);
                    try
                    {
                        // Clears the initially signalled event so WaitOne actually blocks for the
                        // delay.
                        m_AutoTuneResumeEvent.Reset();
                    }
                    catch (Exception ex2)
                    {
                        LoggerBase<Logger>.TraceError("Exception occurred resetting AT resume event: " + ex2.ToString());
                    }
                    m_AutoTuneEngine.State.AddLogEntry(TopLevelId, AutoTuneLogEntryTypes.Debug, "Starting Auto Tuning resume delay.");
                    m_AutoTuneEngine.ForceProgressUpdate(true);
                    try
                    {
                        // Blocks for up to the full delay, and exceptions are logged while the
                        // session carries on.
                        m_AutoTuneResumeEvent.WaitOne(TimeSpan.FromSeconds(waitTimeSeconds), true);
                    }
                    catch (Exception ex2)
                    {
                        LoggerBase<Logger>.TraceError("Exception occurred waiting for AT resume event: " + ex2.ToString());
                    }
                    m_AutoTuneEngine.State.AddLogEntry(TopLevelId, AutoTuneLogEntryTypes.Debug, "Auto Tuning resume delay has expired or client has forced resume.");
                    m_AutoTuneEngine.ForceProgressUpdate(true);
                    lock (m_Lock)
                    {
                        m_ResumingAutoTune = false;
                    }
                    m_AutoTuneEngine.State.AddLogEntry(TopLevelId, AutoTuneLogEntryTypes.EngineInterrupts, "Done with Auto Tuning resume Delay.");
                    m_AutoTuneEngine.ForceProgressUpdate(true);
                }
                AutoTuneStoppingEventArgs stoppingArgs = new AutoTuneStoppingEventArgs();
                // Blocks until the engine's script stops, and the nullable result becomes
                // DoneAutoTuning below.
                bool? result = m_AutoTuneEngine.Start(); 

                lock (m_Lock)
                {
                    // Finishing past the last stage, or asking for a reboot after the last stage,
                    // throws, and both throws are caught below, so AutoTuneStopping is not raised
                    // for them.
                    if (m_AutoTuneEngine.State.CurrentStage > m_AutoTuneEngine.Script.Count)
                    {
                        ex = new AutoTuneException("Unexpected m_AutoTuneEngine.State.CurrentStage > m_AutoTuneEngine.Script.Count");
                        LoggerBase<Logger>.TraceError("Auto Tuning Susbsystem has reported it has completed more steps than it could possibly do. There is an unknown error in the auto tuning logic.");
                        LoggerBase<Logger>.TraceError("{0}", ex.ToString());
                        throw ex;
                    }
                    if ((m_AutoTuneEngine.State.CurrentStage == m_AutoTuneEngine.Script.Count) && m_AutoTuneEngine.RebootRequested == true)
                    {
                        ex = new AutoTuneException("Auto Tuning subsystem cannot request a reboot if it is done auto tuning.");
                        LoggerBase<Logger>.TraceError("Auto Tuning Subsystem incorrectly requested a reboot when it finished tuning. There is an unknown error in the auto tuning logic.");
                        LoggerBase<Logger>.TraceError("{0}", ex.ToString());
                        throw ex;
                    }
                    LoggerBase<Logger>.Trace("AutoTuningHandler._Start() : m_OnTuningLoopExit(RebootRequested={0}, status={1})", m_AutoTuneEngine.RebootRequested, result.HasValue == true ? result.Value.ToString() : "null");

                    // inform client that we have stopped
                    stoppingArgs.AutoTuneInputs = m_AutoTuneEngine.State.AutoTuneInput;
                    stoppingArgs.AutoTuneStarted = m_AutoTuneEngine.State.TimeStarted;
                    stoppingArgs.AutoTuneLog = m_AutoTuneEngine.State.AutoTuningLog.AsReadOnly();
                    stoppingArgs.RebootRequested = m_AutoTuneEngine.RebootRequested;
                    stoppingArgs.StateAtCompletion = m_AutoTuneEngine.State.StateAtCompletion;
                    stoppingArgs.DoneAutoTuning = result;
                    stoppingArgs.SessionFlags = m_AutoTuneEngine.State.SessionFlags;
                    // Measured from the stored start time, so for a resumed session it also spans
                    // the runs before the restart.
                    stoppingArgs.ElapsedTime = DateTime.Now - m_AutoTuneEngine.State.TimeStarted;
                    stoppingArgs.Canceled = m_AutoTuneEngine.ProgressInfo.Cancelled;
                }
                // Raised outside m_Lock so handlers can call back into members that take the lock.
                if (AutoTuneStopping != null)
                {
                    AutoTuneStopping(this, stoppingArgs);
                }
            }
            catch (Exception ex2)
            {
                LoggerBase<Logger>.TraceError("Unhandled exception caught during auto-tuning.");
                LoggerBase<Logger>.TraceError(ex2.ToString());
            }
            finally
            {
                lock (m_Lock)
                {
                    // Clearing the reference first lets AutoTuningInProgress report false and
                    // StartAutoTuning accept a new start.
                    m_AutoTuningThread = null;
                }
                // With no script completion time recorded, the watchdog is armed for the next boot
                // before the hooks are removed.
                if (!m_AutoTuneEngine.State.TimeScriptCompleted.HasValue)
                {
                    LoggerBase<Logger>.Trace("Auto-tuning attempting to enable watchdog timer for next system boot.");
                    m_TuningFunctionInterface.EnableSystemBootWithWdtEnabled();
                }
                m_TuningFunctionInterface.UnregisterWatchdogTimerObject(this);
                SleepInterface.UnregisterForSleepCoverage(this);
                m_AutoTuneEngine.OnProgressUpdate -= new DelegateProgressUpdate(this._AutoTuneEngine_OnProgressUpdate);
                m_AutoTuneEngine.OnStageUpdate -= new DelegateStage(this._AutoTuneEngine_OnStageUpdate);
            }
        }

        /// <summary>
        /// Turns the engine's progress into AutoTuneProgressChangedEventArgs, and builds nothing
        /// when no one has subscribed.
        /// </summary>
        private void _AutoTuneEngine_OnProgressUpdate(IAutoTuneScriptEngine sender, AutoTuningProgress progress)
        {
            LoggerBase<Logger>.Trace("AutoTuningHandler->_AutoTuneEngine_OnProgressUpdate... ENTER");
            if (AutoTuneProgress != null)
            {
                AutoTuneProgressChangedEventArgs eventArgs = new AutoTuneProgressChangedEventArgs();
                eventArgs.AutoTuneSessionId = m_AutoTuneEngine.State.AutoTuneSessionId;
                eventArgs.AutoTuneInput = m_AutoTuneEngine.State.AutoTuneInput;
                eventArgs.AutoTuneStarted = m_AutoTuneEngine.State.TimeStarted;
                eventArgs.CurrentTaskTimeRemaining = progress.EstimatedStageTimeRemaining;
                eventArgs.CurrentSessionTimeRemaining = progress.EstimatedScriptTimeRemaining;
                // The log is copied into a new list for the event.
                eventArgs.AutoTuneLog = new List<IAutoTuneLogItem>(progress.AutoTuningLog);

                // Out-of-range indices give an empty description, e.g. a task index of 3 with
                // three known descriptions (indices 0 to 2) yields string.Empty.
                if ((progress.CurrentTaskIndexOfStage >= 0) && (progress.CurrentTaskIndexOfStage < progress.KnownTaskDescriptions.Count))
                {
                    eventArgs.CurrentTaskDescription = progress.KnownTaskDescriptions[progress.CurrentTaskIndexOfStage];
                }
                else
                {
                    eventArgs.CurrentTaskDescription = string.Empty;
                }

                if ((progress.CurrentStageIndex >= 0) && (progress.CurrentStageIndex < progress.StageDescriptions.Count))
                {
                    eventArgs.CurrentStageDescription = progress.StageDescriptions[progress.CurrentStageIndex];
                }
                else
                {
                    eventArgs.CurrentStageDescription = string.Empty;
                }

                AutoTuneProgress(this, eventArgs);
            }
            LoggerBase<Logger>.Trace("AutoTuneHandler->_AutoTuneEngine_OnProgressUpdate... EXIT");
        }

        /// <summary>
        /// Saves the engine after a stage update, but only when the engine says it is safe to save,
        /// and the file written here is what InitAutoTuningHandler restores after a restart.
        /// </summary>
        private void _AutoTuneEngine_OnStageUpdate(IAutoTuneScriptEngine sender, IAutoTuneStage sender_stage, ICollection<uint> sender_id, bool safe_to_save)
        {
            LoggerBase<Logger>.Trace("AutoTuneHandler->_AutoTuneEngine_OnStageUpdate... ENTER");
            if (safe_to_save)
            {
                // This logic is to make sure serialization is completed correctly
                StringBuilder xmlStringBuilder = new StringBuilder();
                lock (m_Lock)
                {
                    FileStream fileStream;
                    String filename;
                    // For example, a prefix of "C:\State\" and a tick count of 638000000000000000
                    // give "C:\State\AT_0638000000000000000.AutoTuneState", and the 19-digit
                    // padding keeps name order equal to time order.
                    filename = string.Format("{0}AT_{1}", AutoTuneConstants.AutoTuneStateFilePath, DateTime.Now.Ticks.ToString("D19"));
                    filename = string.Format("{0}{1}", filename, ".AutoTuneState");
                    String ModeString;
                    ModeString = string.Format("Saving auto tuning progress to {0}.", filename);
                    // The log entry is added before serializing, so the saved state contains it.
                    sender.State.AddLogEntry(sender_id, AutoTuneLogEntryTypes.Debug, ModeString.ToString());
                    object objResult;
                    if(sender.State.CustomData.TryGetValue(this.GetType().FullName, out objResult))
                    {
                        List<string> stageLog = objResult as List<string>;
                        if (stageLog != null)
                        {
                            // Appends one entry per save to the list _Start registered under this
                            // type's full name.
                            stageLog.Add(xmlStringBuilder.ToString());
                        }
                    }
                    // Up to five attempts with a 1.5 second pause after each failure, so five
                    // failures cost 7.5 seconds while m_Lock is held.
                    for (int i = 0; i < 5; i++)
                    {
                        try
                        {
                            // FileMode.Create overwrites any file of the same name, and
                            // WriteThrough asks the system to write through its cache to disk.
                            fileStream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
                            using (fileStream)
                            {
                                if (!fileStream.CanWrite)
                                {
                                    Trace.TraceError("Unable to write to auto-tune state file");
                                }
                                BinaryFormatter formatter = new BinaryFormatter();
                                formatter.Serialize(fileStream, (AutoTuneEngine)sender);
                            }
                            // The first successful write ends the retries.
                            break;
                        }
                        catch (Exception ex)
                        {
                            Trace.TraceError("Exception occurred serializing auto-tune state to file.");
                            Trace.TraceError(ex.ToString());
                        }
                        Thread.Sleep(1500);
                    }
                    // Recorded even when every attempt failed.
                    m_ATFilename = filename;
                    LoggerBase<Logger>.Trace("AutoTuneHandler->_AutoTuneEngine_OnStageUpdate... Culling old State Files");
                    try
                    {
                        List<string> filenames = new List<string>(System.IO.Directory.GetFiles(AutoTuneConstants.AutoTuneStateFilePath));
                        // Counts every file in the directory, not only state files: with 12 files
                        // and a cull line of 10, the two names that sort first are deleted.
                        int numFilesToRemove = filenames.Count - AutoTuneConstants.StateFileCullLine;
                        if (numFilesToRemove > 0)
                        {
                            filenames.Sort();
                            for (int i = 0; i < numFilesToRemove; i++)
                            {
                                LoggerBase<Logger>.Trace("Culling old auto-tune state file: {0}", filenames[i]);
                                File.Delete(filenames[i]);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Culling failures are logged and leave the save just made in place.
                        Trace.TraceError("Exception occurred attempting to cull old auto-tune state files.");
                        Trace.TraceError(ex.ToString());
                    }
                }
            }
            LoggerBase<Logger>.Trace("AutoTuneHandler->_AutoTuneEngine_OnStageUpdate... EXIT");
        }
    }
}
