using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.CommonDefs;
using Intel.Utilities;
using System.Runtime.Serialization;
using Intel.PlatformDetection;

namespace Intel.PerfTune.AutoTune
{
	public interface IAutoTuneManager
	{
		void Initialize();
	}

    /// <summary>
    /// Generates a tuning script for this system based on the overall
    /// tuning time and test voltage amounts.
    /// </summary>
    public interface IAutoTuneScriptGenerator
    {
        bool Initialize(ITuningFunctions tuningFunctions, ProcessorType processorType);

        IAutoTune AutoTuneDescriptor { get; }

        IAutoTuneScript GenerateScript(TuningTimeID tuningTime, VoltageSpecID voltageSpecs,
            IDictionary<ParamID, ValueID> config);
    }

    /// <summary>
    /// An Autotune script...a list of stages.
    /// </summary>
    public interface IAutoTuneScript
    {
        IList<IAutoTuneStage> Script { get; }
        /// <summary>
        /// Limits here are ints, unlike the double maximums in AutoTuneConstraints.
        /// TranslateVoltageLevel also takes an int per voltage.
        /// </summary>
        IDictionary<ConfigurableVoltages, int> VoltageLimits { get; }
        IAutoTunePreview GenerateAutoTunePreview(ITuningFunctions tuningFunctions);
    }

    /// <summary>
    /// A class that runs a script/plan, while maintaining the state
    /// of the tuning process.
    /// 
    /// Serializable so that autotuning can be interrupted by 
    /// windows or service restart.
    /// </summary>
    public interface IAutoTuneScriptEngine :
        IDisposable, ISerializable
    {
        int LastLogEntryBeforeResume { get; set; }
        IList<IAutoTuneStage> Script { get; set; }
        IAutoTuneState State { get; set; }

        AutoTuningProgress ProgressInfo { get; }

        event DelegateStage OnStageUpdate;
        event DelegateProgressUpdate OnProgressUpdate;

        /// <summary>
        /// Takes the script as an argument, so it can estimate a script other than the engine's
        /// own. The estimate starts from start_index.
        /// </summary>
        TimeSpan CalculateEstimatedScriptTuningTime(
           Int32 start_index, IList<IAutoTuneStage> script);

        /// <summary>
        /// Returns a nullable result, so callers must handle null as well as true and false.
        /// </summary>
        Nullable<Boolean> Start();

        void Stop();

        ITuningFunctions TuningFunctions { get; }

        void RestorePostDeserialize(ITuningFunctions tuning_functions);

        bool RebootRequested { get; }

        /// <summary>
        /// Each Acquire must be matched by its Release, including when an exception is thrown;
        /// otherwise other readers or writers wait until their timeout.
        /// </summary>
        void AcquireReaderLock(Int32 millisecond_timeout);
        void ReleaseReaderLock();

        void AcquireWriterLock(Int32 millisecond_timeout);
        void ReleaseWriterLock();
    }    


    public interface IAutoTuneStage : IScriptOperation
    {
        AutoTuneStageMethod Method { get; }

        String Message { get; }

        Boolean RebootRequested { get; }

        bool IsStageDone { get; }
        bool IsSuccessful { get; }

        bool IsOptional { get; }
        bool IsCritical { get; }

        int TaskIndex { get;  }
        ReadOnlyCollection<String> KnownTaskDescriptions { get; }
        int EstimatedTotalTaskCount { get; }

        TimeSpan? EstimatedTotalTime { get;  }
        TimeSpan? EstimatedTimeRemaining { get; }
        DateTime? TimeStarted { get;  }

        TimeSpan GetTaskTime(int task_index);
        DateTime? GetTaskTimeStarted(int task_index);

        event DelegateTaskProgressUpdate OnTaskInfoUpdated;

        void Reset(IAutoTuneState state);
        /// <summary>
        /// Both values come back through out parameters. They match
        /// AutoTuningProgress.TimeElapsedMostInnerNonCompletedTask and
        /// TimeTotalMostInnerNonCompletedTask.
        /// </summary>
        void GetCompletionInfoMostInnerUnCompletedTask(out TimeSpan elapsed, out TimeSpan total);

        /// <summary>
        /// Increase time remaining...likely from a UI delay.
        /// </summary>
        /// <param name="time_increase"></param>
        void IncreaseTimeRemaining(TimeSpan time_increase);
    }


    public interface IAutoTuneStageRestorable
    {
        void RestoreState(ITuningFunctions tuning_functions);
    }


    public interface IAutoTuneStageSetting : IAutoTuneStage, IScriptOperation,
        IAutoTuneStageRestorable
    {
        ItemId ItemId { get; }
        IComparable OriginalValue { get; }
        IComparable LastStableValue { get; }

        IAutoTuneStageTest TestStage { get; }

        IInitializedDiscreteSetting UnderlyingSetting { get; }
    }


    public interface IAutoTuneStageSet : IAutoTuneStageSetting, IAutoTuneStage, IScriptOperation,
        IAutoTuneStageRestorable
    {
        SetOperations Operation { get; }
        /// <summary>
        /// Nullable because some operations, such as ValueOnBoot, take no offset.
        /// </summary>
        int? Offset { get; }
        IComparable RequestedValue { get; }
        IComparable StressTestValue { get; }

        /// <summary>
        /// Null when no value is recorded as expected after a reboot.
        /// </summary>
        ExpectedValueOnRebootTypes? ExpectedValueOnReboot { get;  }
    }

    public interface IAutoTuneStageRestore : IAutoTuneStage, IScriptOperation, IAutoTuneStageRestorable
    {
        IDictionary<ItemId, IComparable> RestoreValues { get; }
        IAutoTuneStageTest TestStage { get; }
    }

    public interface IAutoTuneStageStep : IAutoTuneStageSetting, IAutoTuneStage, IScriptOperation,
        IAutoTuneStageRestorable
    {
        int MaxStepSize { get; }
        IComparable FinalMinMax { get; }
    }

    /// <summary>
    /// Besides ICloneable.Clone, Clone(TimeSpan) yields a copy with a different test duration.
    /// </summary>
    public interface IAutoTuneStageTest : IAutoTuneStage, IScriptOperation, ISerializable, ICloneable
    {
        IAutoTuneStageTest Clone(TimeSpan test_time);
        /// <summary>
        /// Same signature as IAutoTuneStageRestorable.RestoreState, although this interface does
        /// not inherit it.
        /// </summary>
        void RestoreState(ITuningFunctions tuning_functions);
    }

    public interface IAutoTuneState
    {
        String AutoTuneSessionId { get; set; }

        IAutoTuneInput AutoTuneInput { get; set; }

        bool AutoTuneSuccess { get; set; }

        SerializableDictionary<string, IComparable> SnapshotAtStart { get; set; }

        SerializableDictionary<string, IComparable> SnapshotAtEnd { get; set; }

        IProfile StateAtStart { get; set; }

        IProfile StateAtCompletion { get; set; }

        //Null if script is not complete
        Nullable<DateTime> TimeScriptCompleted
        {
            get; set;
        }

        //When a stressor fails, the 'script engine',
        //should immediately stop all activity and return.
        bool StopRequested { get; set; }

        //Signal that the engine has stopped activity.
        bool StopRequestedDone { get; set; }

        //Did any stage have a fatal failure that
        //required the autotune process
        //to stop, such as a trip? Defaults to 'false'
        bool CriticalErrorStopped { get; set; }

        //Time started, for logging.
        DateTime TimeStarted { get; set; }

        //Stage-specific arguments.
        IList<Object[]> StageArguments { get; }

        int CurrentStage { get; set; }

        IDictionary<ConstraintTypes, IComparable> Constraints { get; }

        /// <summary>
        /// The "Original" value. I.e., the value before any/all tuning of this iteration.
        /// </summary>
        IDictionary<ItemId, IComparable> OriginalValues { get; }

        /// <summary>
        /// Each stage can save an internal state here.  BUT ONLY during execution
        /// of that stage.  Upon completion, the state should be as-is from the last 
        /// unfinished stage (i.e., if the last stressor revealed failure, and subsequent
        /// stages did not commit the same values...)
        ///
        /// Furthermore, subsequent stages shouldn't bank on this, as if the AutoTune session
        /// is to be resumed after after a shutdown, working values are lost.
        /// </summary>
        IDictionary<ItemId, IComparable> WorkingValues { get; }

        /// <summary>
        /// Previous to an action which may trip a system, we need to save the expected 
        /// value in order to check the value in the operating system after a trip.  All 
        /// applies arbitrary values depending on its position in the calibration loop.
        /// </summary>
        IDictionary<ItemId, IComparable> ExpectedValuesOnReboot { get; }

        //For use by any AutoTune code. Points of note: This property will never
        //be 'null', the data will be transient (will not be saved with the
        //auto tune state), and each stage will have its own exclusive dictionary,
        //depending on the object that adds it.
        IDictionary<string, object> CustomData { get; }


        //Set this if a restore stage has failed, and must restore again.
        Boolean RestoreRebootRequested { get; set; }

        //Attempts...
        int TotalAllowedAttempts { get;  }
        int AttemptsRemaining { get;  }
        

        void Reset();

        /// <summary>
        /// Lock and UnLock are paired; an UnLock skipped on an error path leaves the state locked.
        /// </summary>
        void Lock();

        void UnLock();

        List<IAutoTuneLogItem> AutoTuningLog { get; }

        AutoTuneSessionFlags SessionFlags { get; }

        void SetSessionFlag(AutoTuneSessionFlags flag);

        /// <summary>
        /// author_id has the same form as IScriptOperation.ID, so an entry can be traced to the
        /// operation that wrote it.
        /// </summary>
        void AddLogEntry(ICollection<uint> author_id, AutoTuneLogEntryTypes entry_type, string text);

        TimeSpan TotalElapsedDelays { get; set; }
    }

    public interface IScriptOperation
    {
        ReadOnlyCollection<UInt32> ID { get; }
        /// <summary>
        /// An ID is built from the parent's ID and the position within that parent. Operations
        /// under the same parent need distinct order values.
        /// </summary>
        void AssignID(ICollection<uint> parent_id, UInt32 order_within_parent);
    }

    public interface IStressTest
    {
        /// <summary>
        /// execTime bounds the run. Join blocks until the test ends, so the result flags should be
        /// read after Join returns.
        /// </summary>
        void Start(TimeSpan execTime);
        void Join();
        void Stop();

        bool TestSuccess { get; }
        bool ThermalTripFailure { get; }
        bool MinSpeedFailure { get; }

        bool IsRunning { get; }
    }

    /// <summary>
    /// This interface abstracts IPerfEngine for the auto-tuning stages.
    /// </summary>
	public interface ITuningFunctions
	{
        #region Voltage

        /// <summary>
        /// Try-style call: knob and value are meaningful only when it returns true.
        /// </summary>
        bool TranslateVoltageLevel(ConfigurableVoltages voltage, int index,
            out KnobID knob, out IValue value);

        #endregion
        #region Profile

        IProfile GetCurrentStateProfile();

        /// <summary>
        /// The current state may be committed/dirty. The result of this method dirties
        /// the profile...
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        bool AlignToState(IDictionary<ItemId, IComparable> values,
            out bool rebootRequired, out IDictionary<ItemId, IComparable> changeList);

        /// <summary>
        /// difference receives the items whose current value does not match the requested values.
        /// </summary>
        bool IsAlignedToState(IDictionary<ItemId, IComparable> values,
            out IDictionary<ItemId, IComparable> difference);

        #endregion

        #region SetValue

        /// <summary>
        /// rebootRequired reports whether the change needs a reboot to take effect. changeList
        /// receives every item the call altered.
        /// </summary>
        bool SetValue(ItemId item_id, bool apply, SetOperations operation, int? offset,
            out bool rebootRequired, out IDictionary<ItemId, IComparable> changeList);

        #endregion

        #region RetrieveParameter

        IInitializedSetting RetrieveParameter(ItemId item_id);

        #endregion

        #region GetSupportedItemIds

        IList<ItemId> GetSupportedItemIds();

        #endregion


        /// <summary>
        /// Every registered object must later be passed to UnregisterWatchdogTimerObject, or its
        /// ping method stays registered.
        /// </summary>
        void RegisterWatchdogTimerObject(Object obj, PerfTune.Watchdog.WatchDogTimerPingDelegate wdt_ping_method);
        void UnregisterWatchdogTimerObject(Object obj);

        void EnableSystemBootWithWdtEnabled();

        bool RestoreSystemDefaults();

        bool RestoreStateAtStart(IAutoTuneState state);

        IComparable GetLastCommittedValue(ItemId id);

        IComparable GetDefaultValue(ItemId id);

        /// <summary>
        /// The flag selects a snapshot of values as they will be after the next boot. This matches
        /// the SystemStateSnapshotOnNextBoot log entry type.
        /// </summary>
        SerializableDictionary<string, IComparable> GetSystemStateSnapshot(bool snapshot_on_next_boot);
	}
}
