/*
 * Runs automated tuning sessions for the service and reports their progress and outcome.
 * Initialize registers the script generators the platform supports and subscribes to the handler's
 * starting, stopping and progress events. AutoTuneAsync picks a generator by ID, builds a script
 * and passes it to the handler. The handler's events then mark the session active, collect
 * progress updates (each one is also appended to a per-session log file), and on stop either
 * publish a completion record or reboot. Session state is read and written under SyncLock, and the
 * log writer has its own lock. AutoTuneScriptContainer holds a script's stages and voltage limits
 * and turns them into a preview.
 */
using System;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using Intel.Utilities;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.ServerUtilities;
using Intel.PerfTune.RemotingServer;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.Instrumentation;
using Intel.PlatformDetection;

namespace Intel.PerfTune.AutoTune
{
    /// <summary>
    /// Remote clients subscribe to the two events and poll AutoTuneProgress, AutoTuneCompletion and
    /// RunningAutoTune; the handler's events drive every change to that state.
    /// </summary>
    public class AutoTuneManager : IAutoTuning, IAutoTuneManager
    {
        /// <summary>
        /// Taken around reads and writes of Initialized, ActiveAutoTune, AutoTuneProgressUpdates
        /// and AutoTuneCompletedArgs in most members.
        /// </summary>
        private object SyncLock = new object();
        /// <summary>
        /// Kept apart from SyncLock so that writing the log file never blocks callers that only
        /// read session state.
        /// </summary>
        private object LogFacilityLock = new object();


        private bool Initialized = false;
        private IRemotingClientTracking RemotingClientTracking;
        private TuningFunctionsShim TuningFunctions;
        private AutoTuningHandler AutoTuneHandler;
        /// <summary>
        /// Non-null from the starting event until a stopping event that carries a DoneAutoTuning
        /// value; AutoTuneAsync, ResetAutoTuningDelay and CancelAutoTuneAsync all use it as the
        /// busy flag.
        /// </summary>
        private AutoTuneID ActiveAutoTune = null;
        /// <summary>
        /// These wrappers hold the subscribers added through the public event accessors, and the
        /// manager raises both events through them.
        /// </summary>
        private SafeRemotingEventingHandler<AutoTuneCompletedEventArgs> AutoTuneCompletedEventHandler = new SafeRemotingEventingHandler<AutoTuneCompletedEventArgs>();
        private SafeRemotingEventingHandler<AutoTuneProgressChangedEventArgs> AutoTuneProgressChangedEventHandler = new SafeRemotingEventingHandler<AutoTuneProgressChangedEventArgs>();
        /// <summary>
        /// Progress of the current session only; cleared when a new session starts and when a
        /// session completes.
        /// </summary>
        private List<AutoTuneProgressChangedEventArgs> AutoTuneProgressUpdates = new List<AutoTuneProgressChangedEventArgs>();
        /// <summary>
        /// Null until a session completes, and reset to null when the next session is started.
        /// </summary>
        private AutoTuneCompletedEventArgs AutoTuneCompletedArgs = null;
        /// <summary>
        /// Keyed by each generator's descriptor ID; only generators whose Initialize returned true
        /// are present.
        /// </summary>
        private Dictionary<AutoTuneID, IAutoTuneScriptGenerator> AvailableScriptGenerators = new Dictionary<AutoTuneID, IAutoTuneScriptGenerator>();
        /// <summary>
        /// Count of log entries already written to the current session's file; zero means the next
        /// write creates the file afresh.
        /// </summary>
        private int LogFacilityLineHandled = 0;

        public AutoTuneManager()
        {
        }

        #region Interface Methods
        public void Initialize()
        {
            lock (SyncLock)
            {
                // A second call throws, so generators and event subscriptions are never added
                // twice.
                if (true == Initialized)
                {
                    throw new InvalidOperationException("AutoTuneManager already initialized.");
                }

                LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.Trace("AutoTuneManager: Initializing");

                TuningFunctions = new TuningFunctionsShim();
                AutoTuneHandler = new AutoTuningHandler();
                RemotingClientTracking = IoC.Resolve<IRemotingClientTracking>();

                LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.Trace("AutoTuneManager: Initializing Script Generators");
                InitializeScriptGenerators();

                LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.Trace("AutoTuneManager: Subscribing Log Facility Handler");
                // Going through the public event makes the file logger run after each progress
                // update is stored, alongside any remote subscribers.
                this.AutoTuneProgressChanged += new EventHandler<AutoTuneProgressChangedEventArgs>(LogFacilityOnATProgress);

                LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.Trace("AutoTuneManager->AutoTuneHandler: Subscribing to Auto-Tune Events");
                // All three handlers are attached before InitAutoTuningHandler runs.
                AutoTuneHandler.AutoTuneStarting += new EventHandler<AutoTuneStartingEventArgs>(OnAutoTuneStarting);
                AutoTuneHandler.AutoTuneStopping += new EventHandler<AutoTuneStoppingEventArgs>(OnAutoTuneStopping);
                AutoTuneHandler.AutoTuneProgress += new EventHandler<AutoTuneProgressChangedEventArgs>(OnAutoTuneProgress);

                LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.Trace("AutoTuneManager->AutoTuneHandler: Initializing");
                AutoTuneHandler.InitAutoTuningHandler(TuningFunctions);

                // Set last, so it becomes true only if every earlier step returned without
                // throwing.
                Initialized = true;
            }
        }
        #endregion

        #region Handler Methods
        private void InitializeScriptGenerators()
        {
            // Without watchdog timer support, no generator is registered, so AutoTuneScripts is
            // empty and every ID passed to AutoTuneAsync or PreviewAutoTune is rejected.
            if (true == TuningFunctions.WatchdogTimerSupported)
            {
                ProcessorType procType = IoC.Resolve<IPlatformDetection>().GetProcessorType();

                IAutoTuneScriptGenerator bloomfieldStandardScript = new BloomfieldStandardScript();
                // A generator is kept only if it accepts these tuning functions and this processor
                // type; one that returns false is dropped silently.
                if (true == bloomfieldStandardScript.Initialize(TuningFunctions, procType))
                {
                    // Dictionary.Add throws if two generators report the same ID.
                    AvailableScriptGenerators.Add(bloomfieldStandardScript.AutoTuneDescriptor.ID, bloomfieldStandardScript);
                }

                IAutoTuneScriptGenerator sandyBridgeScript = new SandyBridgeScript();
                if (true == sandyBridgeScript.Initialize(TuningFunctions, procType))
                {
                    AvailableScriptGenerators.Add(sandyBridgeScript.AutoTuneDescriptor.ID, sandyBridgeScript);
                }

                return;
            }
            LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.Trace("AutoTuneManager: Initializing script generators skipped. No WDT support present.");
        }

        private void LogFacilityOnATProgress(object sender, AutoTuneProgressChangedEventArgs args)
        {
            lock (LogFacilityLock)
            {
                try
                {
                    // The constant is used as a directory, and the per-session file name is
                    // appended below.
                    string logFilePath = AutoTuneConstants.AutoTuneLogFilePath;

                    if (false == Directory.Exists(logFilePath))
                    {
                        Directory.CreateDirectory(logFilePath);
                    }

                    // One file per session, for example a session id of 7 gives AutoTuneLog-7.txt
                    // in that directory.
                    logFilePath = Path.Combine(logFilePath, string.Format(CultureInfo.InvariantCulture, "AutoTuneLog-{0}.txt", args.AutoTuneSessionId));

                    FileMode logFileMode = FileMode.Create;
                    // The first write of a session truncates or creates the file, and every later
                    // write appends to it.
                    if (LogFacilityLineHandled > 0)
                    {
                        logFileMode = FileMode.Append;
                    }

                    using (FileStream logFile = new FileStream(logFilePath, logFileMode, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                    using (StreamWriter logWriter = new StreamWriter(logFile))
                    {
                        // Each progress event carries the whole log so far, so starting at the
                        // handled count writes only the new entries; with 3 handled and a log of
                        // 5, entries 3 and 4 are written.
                        for (int idx = LogFacilityLineHandled; idx < args.AutoTuneLog.Count; idx++)
                        {
                            logWriter.WriteLine(args.AutoTuneLog[idx]);
                            LogFacilityLineHandled++; // Incremental updates to this will be accurate, but lost progress will occur due to any exception thrown out of this method.
                        }

                        // If the log is shorter than the handled count, the loop writes nothing
                        // and the count drops to the log length; for example, with 5 handled and a
                        // 2-entry log, the count becomes 2.
                        LogFacilityLineHandled = args.AutoTuneLog.Count;
                        logWriter.Flush();
                    }
                }
                catch (System.Exception ex)
                {
                    // The exception is traced and not rethrown, so a file error never reaches the
                    // code that raised the progress event; the lines still unwritten are tried
                    // again on the next update.
                    LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.TraceError("Error writing auto-tune log file updates.");
                    LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.TraceError("{0}", ex.ToString());
                }
            }
        }

        void OnAutoTuneStarting(object sender, AutoTuneStartingEventArgs args)
        {
            LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.Trace("AutoTuneManager->OnAutoTuneStarting: ScriptIdentifier={0}",
                args.AutoTuneInputs.ScriptIdentifier);

            // A failure here is only traced, and the session start continues anyway.
            if (false == PerfTuneAppMutex.AcquireLock())
            {
                LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.TraceError(
                    "AutoTuneManager->OnAutoTuneStarting: Could not acquire the performance tuning application mutex; it should already be in the service's possession, and this call should never fail.");
            }

            // Register as inner process so the remoting boundary won't
            // cast any calls they are making as requiring administrator permissions.
            RemotingClientTracking.RegisterInnerProcessClient(this);

            lock (SyncLock)
            {
                // Marking the session active here is what makes AutoTuneAsync reject a second
                // session until the stopping event clears it.
                ActiveAutoTune = args.AutoTuneInputs.ScriptIdentifier;
                LogFacilityLineHandled = 0; // Flag in the log facility that we've started a new session.
            }
        }

        void OnAutoTuneStopping(object sender, AutoTuneStoppingEventArgs args)
        {
            LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.Trace("AutoTuneManager->OnAutoTuneStopping: ScriptIdentifier={0} RebootRequested={1} DoneAutoTuning={2}",
                args.AutoTuneInputs.ScriptIdentifier, args.RebootRequested, args.DoneAutoTuning.HasValue ? args.DoneAutoTuning.Value.ToString(CultureInfo.InvariantCulture) : "null");

            // A null DoneAutoTuning means the script stopped partway through for a reboot; any
            // value means the session has ended.
            if (true == args.DoneAutoTuning.HasValue)
            {
                LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.Trace("AutoTuneManager->OnAutoTuneStopping: Enabling Startup Repair");
                // The bcdedit location is chosen from the system directory, falling back to the
                // Sysnative alias when the file is not visible there.
                string bcdEditPath = Environment.SystemDirectory;
                //per http://msdn.microsoft.com/en-us/library/windows/desktop/aa390788(v=vs.85).aspx
                //needed to access the Sysnative directory from a 32-bi process
                if (File.Exists(bcdEditPath + "\\bcdedit.exe"))
                {
                    bcdEditPath = Path.Combine(bcdEditPath, "bcdedit.exe");
                }
                else
                {
                    bcdEditPath = Path.Combine(bcdEditPath, @"..\Sysnative\bcdedit.exe");
                }
                // Sets the default boot entry to show all boot failures; the process is started
                // without waiting, and a launch error is only traced.
                string bcdEditArgs = "/set {default} bootstatuspolicy displayallfailures";
                try
                {
                    Process.Start(bcdEditPath, bcdEditArgs);
                }
                catch(Exception ex)
                {
                    LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.TraceError("AutoTuneManager->OnAutoTuneStopping: Failed to enable Startup Repair: " + ex.Message);
                }

                AutoTuneCompletedEventArgs ATCompleted = new AutoTuneCompletedEventArgs();
                ATCompleted.AutoTuneInput = args.AutoTuneInputs;
                ATCompleted.Log = args.AutoTuneLog;
                ATCompleted.ElapsedTime = args.ElapsedTime;
                ATCompleted.Result = args.StateAtCompletion;
                ATCompleted.AutoTuneStarted = args.AutoTuneStarted;
                ATCompleted.SessionFlags = args.SessionFlags;

                // Cancellation is checked before DoneAutoTuning.Value, so a cancelled session
                // reports Cancelled whatever that value is.
                if (true == args.Canceled)
                {
                    ATCompleted.Status = AutoTuneResultStatus.Cancelled;

                    LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.Trace("AutoTuneManager->OnAutoTuneStopping: Auto-tuning was canceled, and has been stopped.");
                    if (true == args.RebootRequested)
                    {
                        LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.Trace("AutoTuneManager->OnAutoTuneStopping: Canceling auto-tune requires a reboot. Initiating reboot now.");
                        this.TuningFunctions.RebootSystem();
                        // Returning here skips the state update, the completion event, client
                        // unregistration and the mutex release below.
                        return;
                    }
                }
                else if (true == args.DoneAutoTuning.Value)
                {
                    ATCompleted.Status = AutoTuneResultStatus.Success;
                    LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.Trace("AutoTuneManager->OnAutoTuneStopping: Auto-Tuning has completed Successfully.");
                }
                else
                {
                    ATCompleted.Status = AutoTuneResultStatus.Failure;
                    LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.TraceError("AutoTuneManager->OnAutoTuneStopping: Auto-Tuning has completed, but indicates that a failure has occurred.");
                }

                LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.Trace("AutoTuneManager->OnAutoTuneStopping: Elapsed Auto-Tune Script Time {0}", args.ElapsedTime);

                // State is updated before the event is raised, so a subscriber that reads
                // AutoTuneCompletion or RunningAutoTune during the event sees the finished
                // session.
                lock (SyncLock)
                {
                    ActiveAutoTune = null;
                    AutoTuneCompletedArgs = ATCompleted;
                    AutoTuneProgressUpdates.Clear();
                }

                // Raised with a null sender, and outside SyncLock, so handlers can call back into
                // the manager's locked members.
                AutoTuneCompletedEventHandler.Invoke(null, ATCompleted);
            }
            else
            {
                LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.Trace("AutoTuneManager->OnAutoTuneStopping: Auto-Tuning is still in progress, requires a reboot.");

                // On this path ActiveAutoTune stays set and no completion is recorded.
                if (true == args.RebootRequested)
                {
                    LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.Trace("AutoTuneManager->OnAutoTuneStopping: Initiating a system reboot.");
                    this.TuningFunctions.RebootSystem();
                }
                else
                {
                    LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.TraceError("AutoTuneManager->OnAutoTuneStopping: Auto-tuning is still in progress, and a stop has been indicated, but a reboot is not required.");
                }
            }

            // These two calls undo the registration and the mutex acquisition made in
            // OnAutoTuneStarting.
            RemotingClientTracking.UnregisterInnerProcessClient(this);
            PerfTuneAppMutex.ReleaseLock();

            LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.Trace("AutoTuneManager->OnAutoTuneStopping: Exiting.");
        }

        void OnAutoTuneProgress(object sender, AutoTuneProgressChangedEventArgs args)
        {
            lock (SyncLock)
            {
                // Stored before forwarding, so a client that polls AutoTuneProgress sees the
                // update; the forward also reaches LogFacilityOnATProgress.
                AutoTuneProgressUpdates.Add(args);
            }

            AutoTuneProgressChangedEventHandler.Invoke(null, args);
        }
        #endregion

        #region IAutoTuning
        public event EventHandler<AutoTuneCompletedEventArgs> AutoTuneCompleted
        {
            // Subscribers are held in the wrapper, not in a compiler-generated event field.
            add { AutoTuneCompletedEventHandler.EventHandler += value; }
            remove { AutoTuneCompletedEventHandler.EventHandler -= value; }
        }

        public event EventHandler<AutoTuneProgressChangedEventArgs> AutoTuneProgressChanged
        {
            add
            {
                AutoTuneProgressChangedEventHandler.EventHandler += value;
            }
            remove
            {
                AutoTuneProgressChangedEventHandler.EventHandler -= value;
            }
        }

        public IList<AutoTuneProgressChangedEventArgs> AutoTuneProgress
        {
            get
            {
                IList<AutoTuneProgressChangedEventArgs> autoTuneProgress;
                lock (SyncLock)
                {
                    // The list is copied under the lock and returned read-only, so later updates
                    // never change a snapshot a caller already holds.
                    autoTuneProgress = new List<AutoTuneProgressChangedEventArgs>(AutoTuneProgressUpdates).AsReadOnly();
                }
                return autoTuneProgress;
            }
        }

        public AutoTuneCompletedEventArgs AutoTuneCompletion
        {
            get
            {
                AutoTuneCompletedEventArgs autoTuneCompleted;
                lock (SyncLock)
                {
                    autoTuneCompleted = AutoTuneCompletedArgs;
                }
                return autoTuneCompleted;
            }
        }

        public AutoTuneID RunningAutoTune
        {
            get
            {
                AutoTuneID runningAutoTune;
                lock (SyncLock)
                {
                    runningAutoTune = ActiveAutoTune;
                }
                return runningAutoTune;
            }
        }

        public IList<IAutoTune> AutoTuneScripts
        {
            get
            {
                // The list is projected from the generator dictionary, so its order follows
                // dictionary enumeration and it is empty before Initialize.
                return (from v in AvailableScriptGenerators select v.Value.AutoTuneDescriptor).ToList().AsReadOnly();
            }
        }

        public void AutoTuneAsync(AutoTuneID autotune, TuningTimeID tuningTime, VoltageSpecID voltageSpec, IDictionary<ParamID, ValueID> config)
        {
            lock (SyncLock)
            {
                if (false == Initialized)
                {
                    throw new InvalidOperationException("AutoTuneManager has not been initialized.");
                }

                // Only one session at a time; the check and the start both happen under the same
                // lock.
                if (ActiveAutoTune != null)
                {
                    throw new InvalidOperationException("Auto-tune session already in progress.");
                }

                IAutoTuneScript script = null;

                try
                {
                    IAutoTuneScriptGenerator scriptGenerator;

                    // An unknown ID raises ArgumentException, which the catch below wraps as the
                    // inner exception of an InvalidOperationException.
                    if (true == AvailableScriptGenerators.TryGetValue(autotune, out scriptGenerator))
                    {
                        LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.Trace("AutoTuneManager->AutoTuneAsync: Generating auto-tune script.");
                        script = scriptGenerator.GenerateScript(tuningTime, voltageSpec, config);
                    }
                    else
                    {
                        throw new ArgumentException("Auto-Tune script identifier not recognized.", "autotune");
                    }
                }
                catch (System.Exception ex)
                {
                    LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.TraceError("AutoTuneManager->AutoTuneAsync: Exception caught while generating the auto-tune script.");
                    LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.TraceError("{0}", ex.ToString());
                    throw new InvalidOperationException("Script generation failed.", ex);
                }

                try
                {
                    // The previous session's progress and completion are discarded before the new
                    // session begins.
                    AutoTuneProgressUpdates.Clear();
                    AutoTuneCompletedArgs = null;

                    AutoTuneInputData autoTuneInput = new AutoTuneInputData();
                    autoTuneInput.ScriptIdentifier = autotune;
                    autoTuneInput.TuningTimeSpecification = tuningTime;
                    autoTuneInput.VoltageSpecification = voltageSpec;

                    // The configuration is copied, so later changes the caller makes to its
                    // dictionary don't reach the session; a null config leaves Configuration
                    // unset.
                    if (null != config)
                    {
                        autoTuneInput.Configuration = new Dictionary<ParamID, ValueID>(config);
                    }

                    // The handler runs the session and reports back through the events subscribed
                    // in Initialize.
                    AutoTuneHandler.StartAutoTuning(autoTuneInput, script.Script);
                }
                catch (System.Exception ex)
                {
                    LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.TraceError("AutoTuneManager->AutoTuneAsync: Exception caught while trying to start an auto-tune session.");
                    LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.TraceError("{0}", ex.ToString());
                    // The original exception is traced above but not attached to the one thrown
                    // here.
                    throw new InvalidOperationException("Exception caught while trying to start an auto-tune session.");
                }            
            }
        }

        /// <summary>
        /// Builds a script and its preview without starting a session; no SyncLock is taken, and
        /// ActiveAutoTune is not consulted.
        /// </summary>
        public IAutoTunePreview PreviewAutoTune(AutoTuneID autotune, TuningTimeID tuningTime, VoltageSpecID voltageSpec, IDictionary<ParamID, ValueID> config)
        {
            IAutoTunePreview preview = null;

            try
            {
                IAutoTuneScriptGenerator scriptGenerator;

                if (true == AvailableScriptGenerators.TryGetValue(autotune, out scriptGenerator))
                {
                    IAutoTuneScript script = scriptGenerator.GenerateScript(tuningTime, voltageSpec, config);
                    preview = script.GenerateAutoTunePreview(TuningFunctions);
                }
                else
                {
                    throw new ArgumentException("Auto-tune script identifier has no corresponding script generator.", "autotune");
                }
            }
            catch (System.Exception ex)
            {
                LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.TraceWarn("AutoTuneManager->PreviewAutoTune: Exception caught while generating an auto-tune preivew.");
                LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.TraceWarn(ex.ToString());
                // Every failure, including an unknown ID, reaches the caller as an
                // InvalidOperationException without an inner exception.
                throw new InvalidOperationException("Exception caught while attempting to generate an auto-tune preview.");
            }

            return preview;
        }

        /// <summary>
        /// Only forwards to the handler once a session is active; the manager's own state is left
        /// unchanged.
        /// </summary>
        public void ResetAutoTuningDelay()
        {
            if (false == Initialized)
            {
                throw new InvalidOperationException("AutoTuneManager has not been initialized.");
            }
            if (ActiveAutoTune == null)
            {
                throw new InvalidOperationException("There is no auto-tune session currently in progress.");
            }
            AutoTuneHandler.ResetAutoTuneResumeDelay();
        }

        public void CancelAutoTuneAsync()
        {
            if (false == Initialized)
            {
                throw new InvalidOperationException("AutoTuneManager has not been initialized.");
            }
            if (ActiveAutoTune == null)
            {
                throw new InvalidOperationException("There is no auto-tune session currently in progress.");
            }
            // Returns after asking the handler to stop; the outcome is handled by whichever
            // stopping event the handler raises.
            AutoTuneHandler.StopAutoTuning();
        }
        #endregion
    }

    /// <summary>
    /// Holds a generated script's stages and its voltage limits, and derives a preview from them.
    /// </summary>
    public class AutoTuneScriptContainer : IAutoTuneScript
    {
        public IList<IAutoTuneStage> Script
        {
            get;
            set;
        }

        /// <summary>
        /// Limit levels keyed by voltage; callers fill the dictionary itself because the setter is
        /// private.
        /// </summary>
        public IDictionary<ConfigurableVoltages, int> VoltageLimits
        {
            get;
            private set;
        }

        public AutoTuneScriptContainer()
        {
            this.VoltageLimits = new Dictionary<ConfigurableVoltages, int>();
        }

        public IAutoTunePreview GenerateAutoTunePreview(ITuningFunctions tuningFunctions)
        {
            AutoTunePreview preview = null;

            // A null Script yields a null preview.
            if (null != Script)
            {
                preview = new AutoTunePreview();

                TimeSpan totalTime = TimeSpan.Zero;
                foreach (IAutoTuneStage stage in Script)
                {
                    preview.Stages.Add(stage.Message);
                    // A stage with no estimate is still listed, but it adds nothing to the total
                    // time.
                    if (null != stage.EstimatedTotalTime)
                    {
                        totalTime = totalTime.Add(stage.EstimatedTotalTime.Value);
                    }
                    else
                    {
                        LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.TraceWarn("AutoTuneManager->PreviewAutoTune: Stage {0} does not provide a time estimate.", stage.GetType().ToString());
                    }
                }

                // The range spans 75 percent either side of the summed estimate, for example a 400
                // s total gives a low of 100 s and a high of 700 s.
                preview.LowEstimate = TimeSpan.FromSeconds(totalTime.TotalSeconds - (totalTime.TotalSeconds * 0.75));
                preview.HighEstimate = TimeSpan.FromSeconds(totalTime.TotalSeconds + (totalTime.TotalSeconds * 0.75));

                {
                    // These variables are declared once and overwritten by each
                    // TranslateVoltageLevel call.
                    KnobID vmPropID = null;
                    IValue voltageValue = null;
                    foreach (KeyValuePair<ConfigurableVoltages, int> voltages in this.VoltageLimits)
                    {
                        // Each configured level is turned into a knob ID and value; levels that
                        // fail to translate are left out of the preview with a warning.
                        if (true == tuningFunctions.TranslateVoltageLevel(voltages.Key, voltages.Value, out vmPropID, out voltageValue))
                        {
                            preview.VoltageLimits.Add(vmPropID, voltageValue);
                        }
                        else
                        {
                            LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>.TraceWarn("AutoTuneManager->PreviewAutoTune: Could not translate voltage level for {0} with offset of {1}.", voltages.Key, voltages.Value);
                        }
                    }
                }
            }

            return preview;
        }
    }
}
