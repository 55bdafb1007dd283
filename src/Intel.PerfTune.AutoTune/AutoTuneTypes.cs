/*
 * Declares the shared enums, delegates and serializable structs that the autotune engine, its
 * stages and its listeners use to describe log entries, progress, set operations and timing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Intel.Utilities;
using Intel.PlatformDetection;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.CommonDefs;

namespace Intel.PerfTune.AutoTune
{
    /// <summary>
    /// Reserved is the first member, so a default or zero-valued entry type reads as Reserved
    /// rather than as a real event.
    /// </summary>
    public enum AutoTuneLogEntryTypes
    {
        Reserved,
        EngineInterrupts,
        StageStarting,
        StageFinishing,
        StageResuming,
        StageExiting,
        StageInterrupts,
        TaskStarting,
        TaskFinishing,
        TaskResuming,
        TaskExiting,
        TaskInterrupts,
        TuningChangeSummary,
        Details,
        SystemStateSnapshot,
        SystemStateSnapshotOnNextBoot,
        Debug,
    }


    public delegate void AutoTuneStageMethod(IAutoTuneState state);

    /// <summary>
    /// A value-type snapshot of engine progress that is handed to DelegateProgressUpdate listeners.
    /// A default instance has false flags, null collections and zero spans. It is marked
    /// Serializable so the binary formatter can copy it as a whole.
    /// </summary>
    [Serializable]
    public struct AutoTuningProgress
    {
        #region General Script Progress Info

        public DateTime TimeConstructed;

        public bool Cancelled;
        public bool InProgress;

        public DateTime TimeScriptStarted;
        public TimeSpan EstimatedScriptTimeRemaining;

        #endregion

        #region Current Stage Info

        /// <summary>
        /// An index into StageDescriptions, giving the position of the stage now running within the
        /// script.
        /// </summary>
        public int CurrentStageIndex;
        public ReadOnlyCollection<String> StageDescriptions;

        #endregion

        #region Current Task Info

        /// <summary>
        /// An index into KnownTaskDescriptions for the current stage. For a test collection it
        /// equals the number of child tests already run.
        /// </summary>
        public int CurrentTaskIndexOfStage;
        public ReadOnlyCollection<string> KnownTaskDescriptions;
        public int EstimatedTotalTaskCount;

        /// <summary>
        /// These are nullable because a stage or task may not have started yet when the snapshot is
        /// taken.
        /// </summary>
        public DateTime? TimeStageStarted;
        public TimeSpan EstimatedStageTimeRemaining;

        //created for the UI..
        public TimeSpan EstimatedScriptTimeRemainingAtStageComplete;
        public TimeSpan EstimatedStageTimeRemainingAtTaskComplete;

        public DateTime? TimeTaskStarted;
        //created for the UI..
        public TimeSpan TimeElapsedMostInnerNonCompletedTask;
        public TimeSpan TimeTotalMostInnerNonCompletedTask;

        #endregion

        /// <summary>
        /// Listeners receive the log as a read-only view and cannot add entries through it.
        /// </summary>
        public ReadOnlyCollection<IAutoTuneLogItem> AutoTuningLog;

        //Do not include this in the total time. The config wizard drags down the
        //performance and it would not accurately represent autotune performance/estimates.
        public TimeSpan TotalElapsedDelays;
    }

    public enum ConstraintTypes
    {
        CpuSpeed,
        SystemMemorySpeed
    }

    public delegate bool DelegatePingWatchdogTimer(ITuningFunctions sender, Object obj);
    public delegate void DelegateProgressUpdate(IAutoTuneScriptEngine sender, AutoTuningProgress progress);
    /// <summary>
    /// The sender_id path identifies which nested operation is reporting. The safe_to_save flag
    /// tells listeners whether the state may be persisted at this point.
    /// </summary>
    public delegate void DelegateStage(IAutoTuneScriptEngine sender, IAutoTuneStage sender_stage,
        ICollection<uint> sender_id, bool safe_to_save);
    /// <summary>
    /// Raised by stages. TuningStageTestCollection forwards each child's event upward unchanged, so
    /// sender_id can point at a nested test rather than at the stage that raised it.
    /// </summary>
    public delegate void DelegateTaskProgressUpdate(IAutoTuneStage stage, ICollection<uint> sender_id, bool safe_to_save);


    public enum ExpectedValueOnRebootTypes
    {
        Original,
        Untested,
        RequestedTested,
        LastCommitted
    }
    
    /// <summary>
    /// TuningStageTestCollection keeps this value and passes it unchanged into every clone it
    /// makes.
    /// </summary>
    [Serializable]
    public struct NormativeTaskTimes
    {
        public Int32 ApplyCommitTime;
        public Int32 RebootTime;
    }

    /// <summary>
    /// Selects how ITuningFunctions.SetValue interprets its optional offset argument.
    /// </summary>
    public enum SetOperations
    {
        Min,  //< int32.min
        Max,  //> int32.max
        ValueOnBoot, //offset param not used.
        Relative, //Non-cumulative... the original value is maintained, and the adjustment 
        // is merely added to the upper limit(not lower limit) of the range
        RelativeToBoot,
        Default,  //use tuning factors default for item.
        Absolute,
        FromItemID,
        FromItemIDPlus1Index
    }

    internal enum SnbTimeSpan
    {
        Short,
        Medium,
        Long
    }

    internal enum SnbVoltageAdjust
    {
        None,
        Medium,
        High
    }

    internal enum TestingModes
    {
        Cpu,
        Disk,
        CpuMemory
    }
}
