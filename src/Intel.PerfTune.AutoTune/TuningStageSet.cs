using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Text;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Instrumentation.Core;


namespace Intel.PerfTune.AutoTune
{
    /// <summary>
    /// Attempts to move a kernel-mode driver or BIOS setting to a goal value, and to stress
    /// that value.
    /// </summary>
    [Serializable]
    internal sealed class TuningStageSet : AbstractTuningStageSetting, IAutoTuneStageSet
    {
        #region Constants
        /// <summary>
        /// Passed as the timeout to every ApplyOrCommitAndWait call in this class.
        /// </summary>
        public static TimeSpan DefaultWaitTime = TimeSpan.FromSeconds(13);
        public static TimeSpan DefaultHwStabilityTime = TimeSpan.FromSeconds(10);
        #endregion

        #region Fields / Enums

        /// <summary>
        /// Task values are stored by number in serialized stages. Inserting or reordering members
        /// changes the meaning of saved tasks.
        /// </summary>
        private enum Tasks : uint
        {
            ApplyUnTestedChange = 0,
            ApplyStressTestedChange,
            ApplyOriginal,
            TestChange,
            CommitStressTestedChange,
            CommitUnTestedChange,
            CommitOriginal,
            Reboot,
            TaskSuccess,
            TaskFailed,
            StageLogicError
        }

        /// <summary>
        /// One step of the stage's script, with its status, start time and hierarchical ID. It is
        /// serialized with the stage.
        /// </summary>
        [Serializable]
        private class _TaskInfo : IScriptOperation
        {
            public readonly Tasks Task;
            public TaskStatus Status;
            /// <summary>
            /// Stays at int.MaxValue until AssignID runs.
            /// </summary>
            public uint Number = int.MaxValue;
            public _TaskInfo[] RecoveryPath;
            public System.Nullable<DateTime> TimeStarted = new System.Nullable<DateTime>();
            
            private List<uint> m_ID = new List<uint>();
            /// <summary>
            /// AssignID replaces the list rather than changing it, so a view taken earlier keeps
            /// the old ID.
            /// </summary>
            public ReadOnlyCollection<uint> ID
            {
                get { return m_ID.AsReadOnly(); }
            }

            /// <summary>
            /// Gives every task a single StageLogicError fallback. StageLogicError itself gets
            /// none, which ends the recursion and leaves its RecoveryPath null. A call with one
            /// argument binds here rather than to the params overload.
            /// </summary>
            public _TaskInfo(Tasks task)
            {
                this.Task = task;
                this.Status = TaskStatus.NotAttempted;

                // Maintain a hardcoded recovery path.
                if (this.Task != Tasks.StageLogicError)
                {
                    RecoveryPath = new _TaskInfo[1];
                    RecoveryPath[0] = new _TaskInfo(Tasks.StageLogicError);
                }
            }

            /// <summary>
            /// Each recovery task is built through the one-argument constructor, so it has its own
            /// StageLogicError fallback. An empty list gives an empty RecoveryPath, which the stage
            /// loop treats like null.
            /// </summary>
            public _TaskInfo(Tasks task, params Tasks[] recovery_path)
            {
                this.Task = task;
                this.Status = TaskStatus.NotAttempted;

                // Maintain a hardcoded recovery path.
                RecoveryPath = new _TaskInfo[recovery_path.Length];
                for (int i = 0; i < recovery_path.Length; ++i)
                {
                    RecoveryPath[i] = new _TaskInfo(recovery_path[i]);
                }
            }

            /// <summary>
            /// Number is 1-based as both callers use it. Example: with parent ID [2, 3], the third
            /// task gets Number 3 and ID [2, 3, 3].
            /// </summary>
            public void AssignID(ICollection<uint> parent_id, uint order_within_parent)
            {
                Number = order_within_parent;

                m_ID = new List<uint>(parent_id.Count + 1);
                m_ID.AddRange(parent_id);
                m_ID.Add(Number);
            }
        }
        List<_TaskInfo> m_Tasks = new List<_TaskInfo>();
        bool m_UpdateLSV = true;

        private SetOperations m_Operation;
        /// <summary>
        /// A value index or step count for most operations, but a source ItemId for FromItemID and
        /// FromItemIDPlus1Index.
        /// </summary>
        private System.Nullable<int> m_Offset;
        private IComparable m_RequestedValue;
        /// <summary>
        /// RequestedValue moved by the stress-test margin; this is the value tested first.
        /// </summary>
        private IComparable m_StressTestValue;
        /// <summary>
        /// Index of the next task to run. It equals m_Tasks.Count once the stage is complete.
        /// </summary>
        private int m_CurrentTask;
        private bool m_SkipApply;
        [NonSerialized]
        private IAutoTuneState m_State;
        private IComparable m_MinBoundary;
        private IComparable m_MaxBoundary;
        /// <summary>
        /// Set by Reset for the no-apply script; it disables the second reboot skip in _Reboot.
        /// </summary>
        private bool m_EnforceRebootRequired;
        #endregion

        #region Serialization

        /// <summary>
        /// This rebuilds a stage saved by GetObjectData, so the keys must match those written
        /// there. m_State is not stored and is set again by _StageMethod.
        /// </summary>
        private TuningStageSet(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            m_Operation = (SetOperations)info.GetValue("m_Operation", typeof(SetOperations));
            m_Offset = (System.Nullable<int>)info.GetValue("m_Offset", typeof(System.Nullable<int>));
            // typeof(object) is the null marker; any other stored type is used to read the value
            // back as the type it had when saved.
            Type t = (Type)info.GetValue("m_RequestedValue.Type", typeof(Type));
            if (t != typeof(object)) { m_RequestedValue = (IComparable)info.GetValue("m_RequestedValue", t); } else { m_RequestedValue = null; }
            t = (Type)info.GetValue("m_StressTestValue.Type", typeof(Type));
            if (t != typeof(object)) { m_StressTestValue = (IComparable)info.GetValue("m_StressTestValue", t); } else { m_StressTestValue = null; }
            m_Tasks = (List<_TaskInfo>)info.GetValue("m_Tasks", typeof(List<_TaskInfo>));
            m_CurrentTask = (int)info.GetInt32("m_CurrentTask");
            m_SkipApply = info.GetBoolean("m_SkipApply");
            t = (Type)info.GetValue("m_MinBoundary.Type", typeof(Type));
            if (t != typeof(object)) { m_MinBoundary = (IComparable)info.GetValue("m_MinBoundary", t); } else { m_MinBoundary = null; }
            t = (Type)info.GetValue("m_MaxBoundary.Type", typeof(Type));
            if (t != typeof(object)) { m_MaxBoundary = (IComparable)info.GetValue("m_MaxBoundary", t); } else { m_MaxBoundary = null; }
            m_EnforceRebootRequired = info.GetBoolean("m_EnforceRebootRequired");
            m_UpdateLSV = info.GetBoolean("m_UpdateLSV");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            info.AddValue("m_Operation", (SetOperations)m_Operation);
            info.AddValue("m_Offset", m_Offset);
            // The runtime type is stored beside each IComparable so the constructor can read the
            // value back as that type; typeof(object) stands for null.
            if (m_RequestedValue != null) { info.AddValue("m_RequestedValue.Type", m_RequestedValue.GetType()); } else { info.AddValue("m_RequestedValue.Type", typeof(object)); }
            info.AddValue("m_RequestedValue", m_RequestedValue);
            if (m_StressTestValue != null) { info.AddValue("m_StressTestValue.Type", m_StressTestValue.GetType()); } else { info.AddValue("m_StressTestValue.Type", typeof(object)); }
            info.AddValue("m_StressTestValue", m_StressTestValue);
            // Tasks are stored with their status, start time and ID, which lets a stage resume
            // mid-script after a reboot.
            info.AddValue("m_Tasks", m_Tasks);
            info.AddValue("m_CurrentTask", m_CurrentTask);
            info.AddValue("m_SkipApply", m_SkipApply);
            if (m_MinBoundary != null) { info.AddValue("m_MinBoundary.Type", m_MinBoundary.GetType()); } else { info.AddValue("m_MinBoundary.Type", typeof(object)); }
            info.AddValue("m_MinBoundary", (IComparable)m_MinBoundary);
            if (m_MaxBoundary != null) { info.AddValue("m_MaxBoundary.Type", m_MaxBoundary.GetType()); } else { info.AddValue("m_MaxBoundary.Type", typeof (object)); }
            info.AddValue("m_MaxBoundary", (IComparable)m_MaxBoundary);
            info.AddValue("m_EnforceRebootRequired", m_EnforceRebootRequired);
            info.AddValue("m_UpdateLSV", m_UpdateLSV);
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Create a tuning parameter stage that will attempt to change by the specified operation
        /// (e.g. offset, absolute).  Currently, only deals with
        /// discretized values for the given ItemId.
        /// 
        /// Operation:
        /// 
        /// There must be a relative offset from the original value.
        /// 
        /// SetOperation.Max: offset must be null
        /// SetOperation.Min: offset must be null
        /// SetOperation.ValueOnBoot: offset must be null
        /// SetOperation.Default: offset must be null
        /// SetOperation.Absolute: offset must be an index
        /// SetOperation.Relative: offset must be non-null
        /// SetOperation.RelativeToDefault: offset must be non-null
        /// 
        /// </summary>
        /// <param name="update_lsv">If true and the setting succeeds, the
        /// underlying IWorkingCopyPersistence filename will be updated with this value.
        /// Otherwise, no save will be performed.</param>
        /// <param name="critical">If true and the setting fails, auto tuning is immediately aborted.</param>
        /// <param name="task_times">The normative time it takes to perform tasks like reboots.</param>
        /// <param name="item_id">The setting that the stage is attempting to change.</param>
        /// <param name="tuning_functions">The interface that does the hardware manipulation.</param>
        /// <param name="operation">the operation to use (eg, AbsoluteByIndex, RelativeValues,...)</param>
        /// <param name="offset">he offset into the parameter values where the requested value is located.</param>
        /// <param name="stress_test_margin_by_index">Index offset into SupportedValues to use for stress-testing values. Cannot specify both
        /// StressTestMarginByIndex and StressTestMarginByPercentage.</param>
        /// <param name="stress_test_margin_by_percentage">Percentage as [0,1] of upward adjustment to ApplySorCommit index into SupportedValues to use for stress-testing values. Cannot specify both
        /// StressTestMarginByIndex and StressTestMarginByPercentage.</param>
        /// <param name="test_stage">Allows the caller to specify an additional tuning stage that will test the current setting value
        /// for correct behavior. For example, to run a video test after setting brightness, pass a video-based tuning
        /// stage here.</param>
        /// <param name="optional">If true, non-completed tasks will not force a tuning failure.
        /// Used to allow tests to be skipped based on data collected during the current
        /// auto tuning run.</param>
        public TuningStageSet(bool update_lsv, bool is_critical, NormativeTaskTimes task_times, ItemId item_id, ITuningFunctions tuning_functions, SetOperations operation, int? offset, int? stress_test_margin_by_index, float? stress_test_margin_by_percentage, IAutoTuneStageTest test_stage, bool optional)
            : this(update_lsv, is_critical, task_times, item_id, tuning_functions, operation, offset, stress_test_margin_by_index, stress_test_margin_by_percentage, test_stage, optional, false)
        {
            Reset(null);
        }

        /// <summary>
        /// Create an optional tuning parameter stage that will attempt to change the setting by the specified operation,
        /// without a stress test stage or stress testing margin.
        /// </summary>
        /// <param name="update_lsv">If true and the setting succeeds, the last stable value is updated with this value.</param>
        /// <param name="is_critical">If true and the setting fails, auto tuning is immediately aborted.</param>
        /// <param name="task_times">The normative time it takes to perform tasks like reboots.</param>
        /// <param name="item_id">The setting that the stage is attempting to change.</param>
        /// <param name="tuning_functions">The interface that does the hardware manipulation.</param>
        /// <param name="operation">the operation to use (eg, AbsoluteByIndex, RelativeValues,...)</param>
        /// <param name="offset">he offset into the parameter values where the requested value is located.</param>
        /// <param name="SetMode">If true, the stage never sets a value smaller than oldSettingval.</param>
        /// <param name="oldSettingval">The value of the setting before tuning (a supported value).</param>
        public TuningStageSet(bool update_lsv, bool is_critical, NormativeTaskTimes task_times, ItemId item_id, ITuningFunctions tuning_functions, SetOperations operation, int? offset, bool SetMode = false, IComparable oldSettingval = null)
            : this(update_lsv, is_critical, task_times, item_id, tuning_functions, operation, offset, null, null, null, true, false, SetMode ? oldSettingval : null, null)
        {
        }

        /// <summary>
        /// Create a tuning parameter stage that will attempt to change by the specified operation
        /// (e.g. offset, absolute).  Currently, only deals with
        /// discretized values for the given ItemId.
        /// 
        /// Operation:
        /// 
        /// There must be a relative offset from the original value.
        /// count.
        /// 
        /// SetOperation.Max: offset must be null
        /// SetOperation.Min: offset must be null
        /// SetOperation.ValueOnBoot: offset must be null
        /// SetOperation.Default: offset must be null
        /// SetOperation.Absolute: offset must be an index
        /// SetOperation.Relative: offset must be non-null
        /// SetOperation.RelativeToDefault: offset must be non-null
        /// 
        /// </summary>
        /// <param name="update_lsv">If true and the setting succeeds, the
        /// underlying IWorkingCopyPersistence filename will be updated with this value.
        /// Otherwise, no save will be performed.</param>
        /// <param name="critical">If true and the setting fails, auto tuning is immediately aborted.</param>
        /// <param name="task_times">The normative time it takes to perform tasks like reboots.</param>
        /// <param name="item_id">The setting that the stage is attempting to change.</param>
        /// <param name="tuning_functions">The interface that does the hardware manipulation.</param>
        /// <param name="operation">the operation to use (eg, AbsoluteByIndex, RelativeValues,...)</param>
        /// <param name="offset">he offset into the parameter values where the requested value is located.</param>
        /// <param name="offset">he offset into the parameter values where the requested value is located.</param>
        /// <param name="stress_test_margin_by_index">Index offset into SupportedValues to use for stress-testing values. Cannot specify both
        /// StressTestMarginByIndex and StressTestMarginByPercentage.</param>
        /// <param name="stress_test_margin_by_percentage">Percentage as [0,1] of upward adjustment to ApplySorCommit index into SupportedValues to use for stress-testing values. Cannot specify both
        /// StressTestMarginByIndex and StressTestMarginByPercentage.</param>
        /// <param name="test_stage">Allows the caller to specify an additional tuning stage that will test the current setting value
        /// for correct behavior. For example, to run a video test after setting brightness, pass a video-based tuning
        /// stage here.</param>
        /// <param name="optional">If true, non-completed tasks will not force a tuning failure.
        /// Used to allow tests to be skipped based on data collected during the current
        /// auto tuning run.</param>
        /// <param name="skip_apply">Optimization switch. Sometimes it's optimal to skip over applies if the value will
        /// be committed later anyway. (Eg, some parts do not support applies, or committing
        /// carries the same cost as applying (both require a reboot)).</param>
        public TuningStageSet(bool update_lsv, bool is_critical, NormativeTaskTimes task_times, ItemId item_id, ITuningFunctions tuning_functions, SetOperations operation, int? offset, int? stress_test_margin_by_index, float? stress_test_margin_by_percentage, IAutoTuneStageTest test_stage, bool optional, bool skip_apply)
            : this(update_lsv, is_critical, task_times, item_id, tuning_functions, operation, offset, stress_test_margin_by_index, stress_test_margin_by_percentage, test_stage, optional, skip_apply, null, null)
        {
        }

        /// <summary>
        /// Create a tuning parameter stage that will attempt to change by the specified operation
        /// (e.g. offset, absolute).  Currently, only deals with
        /// discretized values for the given ItemId.
        /// 
        /// Operation:
        /// 
        /// There must be a relative offset from the original value.
        /// count.
        /// 
        /// SetOperation.Max: offset must be null
        /// SetOperation.Min: offset must be null
        /// SetOperation.ValueOnBoot: offset must be null
        /// SetOperation.Default: offset must be null
        /// SetOperation.Absolute: offset must be an index
        /// SetOperation.Relative: offset must be non-null
        /// SetOperation.RelativeToDefault: offset must be non-null
        /// 
        /// </summary>
        /// <param name="update_lsv">If true and the setting succeeds, the
        /// underlying IWorkingCopyPersistence filename will be updated with this value.
        /// Otherwise, no save will be performed.</param>
        /// <param name="critical">If true and the setting fails, auto tuning is immediately aborted.</param>
        /// <param name="task_times">The normative time it takes to perform tasks like reboots.</param>
        /// <param name="item_id">The setting that the stage is attempting to change.</param>
        /// <param name="tuning_functions">The interface that does the hardware manipulation.</param>
        /// <param name="operation">the operation to use (eg, AbsoluteByIndex, RelativeValues,...)</param>
        /// <param name="offset">he offset into the parameter values where the requested value is located.</param>
        /// <param name="offset">he offset into the parameter values where the requested value is located.</param>
        /// <param name="stress_test_margin_by_index">Index offset into SupportedValues to use for stress-testing values. Cannot specify both
        /// StressTestMarginByIndex and StressTestMarginByPercentage.</param>
        /// <param name="stress_test_margin_by_percentage">Percentage as [0,1] of upward adjustment to ApplySorCommit index into SupportedValues to use for stress-testing values. Cannot specify both
        /// StressTestMarginByIndex and StressTestMarginByPercentage.</param>
        /// <param name="min_bound">If specified, force intended value to be no smaller than this value.</param>
        /// <param name="max_bound">If specified, force intended value to be no larger than this value.</param>
        /// <param name="test_stage">Allows the caller to specify an additional tuning stage that will test the current setting value
        /// for correct behavior. For example, to run a video test after setting brightness, pass a video-based tuning
        /// stage here.</param>
        /// <param name="optional">If true, non-completed tasks will not force a tuning failure.
        /// Used to allow tests to be skipped based on data collected during the current
        /// auto tuning run.</param>
        /// <param name="skip_apply">Optimization switch. Sometimes it's optimal to skip over applies if the value will
        /// be committed later anyway. (Eg, some parts do not support applies, or committing
        /// carries the same cost as applying (both require a reboot)).</param>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public TuningStageSet(bool update_lsv, bool is_critical, NormativeTaskTimes task_times, ItemId item_id, ITuningFunctions tuning_functions, SetOperations operation, int? offset, int? stress_test_margin_by_index, float? stress_test_margin_by_percentage, IAutoTuneStageTest test_stage, bool optional, bool skip_apply, IComparable min_bound, IComparable max_bound)
            : base(is_critical, task_times, item_id, tuning_functions, stress_test_margin_by_index, stress_test_margin_by_percentage, test_stage, optional)
        {
            m_Operation = operation;
            m_Offset = offset;
            m_SkipApply = skip_apply;
            m_UpdateLSV = update_lsv;

            // Bounds must be ordered and must be supported values, so clamping in _StageMethod
            // always lands on a value the setting accepts.
            if (min_bound != null && max_bound != null
                && min_bound.CompareTo(max_bound) > 0)
                throw (new ArgumentException("min_bound can not be larger than max_bound"));

            if (min_bound != null && !m_Setting.SupportedValues.Contains(min_bound))
                throw (new ArgumentException("min_bound must be a valid supported value"));

            if (max_bound != null && !m_Setting.SupportedValues.Contains(max_bound))
                throw (new ArgumentException("max_bound must be a valid supported value"));

            m_MinBoundary = min_bound;
            m_MaxBoundary = max_bound;

            // If operation is absolute, requested value must be fully defined at construction time.
            switch (Operation)
            {
                // Max and Min take the last and first supported values, so the list order defines
                // which end is which.
                case SetOperations.Max:
                    if (offset != null) throw new ArgumentException("offset must be null if operation==Min|Max|ValueOnBoot|Default");
                    m_RequestedValue = m_Setting.SupportedValues[m_Setting.SupportedValues.Count - 1];
                    break;
                case SetOperations.Min:
                    if (offset != null) throw new ArgumentException("offset must be null if operation==Min|Max|ValueOnBoot|Default");
                    m_RequestedValue = m_Setting.SupportedValues[0];
                    break;
                case SetOperations.ValueOnBoot:
                    if (offset != null) throw new ArgumentException("offset must be null if operation==Min|Max|ValueOnBoot|Default");
                    m_RequestedValue = m_Setting.ValueOnBoot;
                    break;
                case SetOperations.Default:
                    if (offset != null) throw new ArgumentException("offset must be null if operation==Min|Max|ValueOnBoot|Default");
                    m_RequestedValue = m_Setting.SystemDefaultValue;
                    break;

                case SetOperations.Absolute:
                    if (offset == null) throw new ArgumentException("offset must be non-null if operation==Absolute|Relative|RelativeToDefault");
                    // An index outside SupportedValues throws ArgumentOutOfRangeException.
                    m_RequestedValue = m_Setting.SupportedValues[offset.Value];
                    break;

                case SetOperations.Relative:
                    if (offset == null) throw new ArgumentException("offset must be non-null if operation==Absolute|Relative|RelativeToDefault");
                    // Relative is resolved when the stage runs, from the boot or current value.
                    m_RequestedValue = null;
                    break;
                // For the FromItemID operations the offset carries a source ItemId, whose value is
                // read when the stage runs.
                case SetOperations.FromItemID:
                    if (offset == null) throw new ArgumentException("offset must be non-null if operation==FromItemID");
                    m_RequestedValue = null;
                    break;
                case SetOperations.FromItemIDPlus1Index:
                    if (offset == null) throw new ArgumentException("offset must be non-null if operation==FromItemIDPlus1Index");
                    m_RequestedValue = null;
                    break;
                case SetOperations.RelativeToBoot:
                    if (offset == null) throw new ArgumentException("offset must be non-null if operation==Absolute|Relative|RelativeToDefault");
                    // Example: with supported values a, b, c, d, ValueOnBoot b at index 1 and
                    // offset 2, d is requested.
                    int i = m_Setting.SupportedValues.IndexOf(m_Setting.ValueOnBoot);
                    i += offset.Value;
                    m_RequestedValue = m_Setting.SupportedValues[i];
                    break;
                default:
                    // This is a logic violation
                    throw new Exception("Unhanded operation");
            }

            StringBuilder msg = new StringBuilder();
            if (m_RequestedValue != null)
            {
                msg.AppendFormat("Assign {0} to the {1} setting.", m_RequestedValue.ToString(), ItemIdUtil.GetLocalizedItemIdString(this.ItemId));
            }
            else if (operation == SetOperations.Relative)
            {
                msg.AppendFormat("Change the {0} setting by {1} step(s).", ItemIdUtil.GetLocalizedItemIdString(this.ItemId), m_Offset.Value);
            }
            else if (operation == SetOperations.FromItemIDPlus1Index)
            {
                // offset is cast back to an ItemId to name the source setting.
                msg.AppendFormat("Assign the value from {0} to {1} plus 1 index.", ItemIdUtil.GetLocalizedItemIdString((ItemId)offset.Value),
                                 ItemIdUtil.GetLocalizedItemIdString(this.ItemId));
            }
            else if (operation == SetOperations.FromItemID)
            {
                msg.AppendFormat("Assign the value from {0} to {1}.", ItemIdUtil.GetLocalizedItemIdString((ItemId)offset.Value),
                                 ItemIdUtil.GetLocalizedItemIdString(this.ItemId));
            }
            else
            {
                throw new AutoTuneException(String.Format("If m_RequestedValue is null then operation must be {0}, {1}, or {2}. (operation={3})", SetOperations.Relative, SetOperations.FromItemID, SetOperations.FromItemIDPlus1Index, operation));
            }
            m_Message = msg.ToString();

            Reset(null);
        }
        #endregion

        #region Accessors
        public override int TaskIndex { get { return m_CurrentTask; } }

        public override ReadOnlyCollection<string> KnownTaskDescriptions
        {
            get
            {
                List<string> descriptions = new List<string>(m_Tasks.Count);
                foreach (_TaskInfo ti in m_Tasks)
                {
                    descriptions.Add(_GetTaskString(ti.Task));
                }

                return (descriptions.AsReadOnly());
            }
        }

        public override System.Nullable<TimeSpan> EstimatedTimeRemaining
        {
            get { return new System.Nullable<TimeSpan>(_CalculateRemainingTime()); }
        }

        public SetOperations Operation { get { return m_Operation; } }

        public System.Nullable<int> Offset { get { return m_Offset; } }

        public IComparable RequestedValue { get { return m_RequestedValue; } }

        public IComparable StressTestValue { get { return m_StressTestValue; } }

        public System.Nullable<ExpectedValueOnRebootTypes> ExpectedValueOnReboot { get { return m_ExpectedValueOnReboot; } }
        #endregion
        
        #region Private Helper Methods

        /// <summary>
        /// Appends the task and numbers it by its new 1-based position under the stage ID. The lock
        /// is shared with AssignID.
        /// </summary>
        void _AddTask(_TaskInfo add_this)
        {
            lock (m_Tasks)
            {
                m_Tasks.Add(add_this);
                add_this.AssignID(ID, (uint)m_Tasks.Count);
            }
        }

        /// <summary>
        /// Rebuilds the script from the setting's capabilities and starts at the first task. With
        /// applies, the value is applied, tested, replaced by RequestedValue and committed, with no
        /// enforced reboot. Without applies, it is committed, rebooted into, tested, committed
        /// again and rebooted into, with every reboot enforced. A setting that cannot be committed
        /// throws.
        /// </summary>
        public override void Reset(IAutoTuneState state)
        {
            base.Reset(state);
            m_CurrentTask = 0;
            m_Tasks.Clear();

            if (m_Setting.CommitSupported)
            {
                if (m_Setting.ApplySupported && !m_SkipApply)
                {
                    // The arguments after the first are that task's recovery path. A failed apply
                    // or test puts the original value back before failing.
                    _AddTask(new _TaskInfo(Tasks.ApplyUnTestedChange, Tasks.ApplyOriginal, Tasks.TaskFailed));
                    _AddTask(new _TaskInfo(Tasks.TestChange, Tasks.ApplyOriginal, Tasks.Reboot, Tasks.TaskFailed));
                    _AddTask(new _TaskInfo(Tasks.ApplyStressTestedChange, Tasks.ApplyOriginal, Tasks.TaskFailed));
                    _AddTask(new _TaskInfo(Tasks.CommitStressTestedChange, Tasks.StageLogicError));
                    _AddTask(new _TaskInfo(Tasks.TaskSuccess));
                    m_EnforceRebootRequired = false;
                }
                else
                {
                    // Here the untested value is already committed, so recovery commits the
                    // original and reboots into it.
                    _AddTask(new _TaskInfo(Tasks.CommitUnTestedChange, Tasks.CommitOriginal, Tasks.Reboot, Tasks.TaskFailed));
                    _AddTask(new _TaskInfo(Tasks.Reboot, Tasks.CommitOriginal, Tasks.Reboot, Tasks.TaskFailed));
                    _AddTask(new _TaskInfo(Tasks.TestChange, Tasks.Reboot, Tasks.CommitOriginal, Tasks.Reboot, Tasks.TaskFailed));
                    _AddTask(new _TaskInfo(Tasks.CommitStressTestedChange, Tasks.StageLogicError));
                    _AddTask(new _TaskInfo(Tasks.Reboot, Tasks.StageLogicError));
                    _AddTask(new _TaskInfo(Tasks.TaskSuccess));
                    m_EnforceRebootRequired = true;
                }
            }
            else
            {
                throw new AutoTuneException(String.Format("Cannot auto tune {0} because the changes cannot be persisted.", ItemId));
            }

            // Total time of the script as built, before any recovery tasks.
            m_TotalRequiredTime = new System.Nullable<TimeSpan>(_CalculateRemainingTime());
        }

        /// <summary>
        /// Sums the current task and those after it, including appended recovery tasks.
        /// </summary>
        private TimeSpan _CalculateRemainingTime()
        {
            TimeSpan remaining = new TimeSpan(0);
            IList<_TaskInfo> tasks = m_Tasks;
            for (int i = m_CurrentTask; i < tasks.Count; i++)
            {
                remaining = remaining.Add(GetTaskTime(i));
            }
            return remaining;
        }

        /// <summary>
        /// Apply and commit steps take ApplyCommitTime, reboots take RebootTime, tests take what
        /// the test stage reports, and terminal tasks take nothing.
        /// </summary>
        public override TimeSpan GetTaskTime(int task_index)
        {
            _TaskInfo task = m_Tasks[task_index];
            TimeSpan task_time = new TimeSpan(0);

            switch (task.Task)
            {
                case Tasks.ApplyUnTestedChange:
                case Tasks.ApplyStressTestedChange:
                case Tasks.ApplyOriginal:
                    task_time = TimeSpan.FromSeconds(m_NormativeTaskTimes.ApplyCommitTime);
                    break;
                case Tasks.CommitStressTestedChange:
                case Tasks.CommitUnTestedChange:
                case Tasks.CommitOriginal:
                    task_time = TimeSpan.FromSeconds(m_NormativeTaskTimes.ApplyCommitTime);
                    break;
                case Tasks.Reboot:
                    task_time = TimeSpan.FromSeconds(m_NormativeTaskTimes.RebootTime);
                    break;
                // Before the test starts its full estimate is used, afterwards its own remaining
                // time. Without a test stage the test counts as zero.
                case Tasks.TestChange:
                    if (TestStage != null)
                    {
                        if (!task.TimeStarted.HasValue)
                        {
                            if (TestStage.EstimatedTotalTime.HasValue) task_time = TestStage.EstimatedTotalTime.Value;
                        }
                        else if (TestStage.EstimatedTimeRemaining.HasValue)
                        {
                            task_time = TestStage.EstimatedTimeRemaining.Value;
                        }
                    }
                    break;
            }

            // Tasks that have already started only count what is left of their time.
            switch (task.Task)
            {
                case Tasks.ApplyUnTestedChange:
                case Tasks.ApplyStressTestedChange:
                case Tasks.ApplyOriginal:
                case Tasks.CommitStressTestedChange:
                case Tasks.CommitUnTestedChange:
                case Tasks.CommitOriginal:
                case Tasks.Reboot:
                    // Example: a 30 s ApplyCommitTime started 12 s ago leaves 18 s; started 45 s
                    // ago it leaves zero, not a negative span. TestChange is excluded because the
                    // test stage reports its own remaining time. Elapsed time uses the local
                    // clock, so a clock change shifts it.
                    if (task.TimeStarted.HasValue)
                    {
                        TimeSpan elapsed = new TimeSpan(DateTime.Now.Ticks - task.TimeStarted.Value.Ticks);
                        TimeSpan left = new TimeSpan(task_time.Ticks - elapsed.Ticks);
                        task_time = (left.Ticks >= 0) ? left : new TimeSpan(0);
                    }
                    break;
            }

            return task_time;
        }

        /// <summary>
        /// An index outside the list gives null instead of throwing.
        /// </summary>
        public override System.Nullable<DateTime> GetTaskTimeStarted(int task_index)
        {
            System.Nullable<DateTime> time_started = null;
            if (task_index >= 0 && task_index < m_Tasks.Count)
            {
                time_started = m_Tasks[task_index].TimeStarted;
            }
            return time_started;
        }

        /// <summary>
        /// Reports progress of the innermost running task, deferring to the test stage during
        /// TestChange. total is what GetTaskTime returns, which for a started task is the time
        /// left. It is raised to elapsed at the end, so elapsed never exceeds total.
        /// </summary>
        public override void GetCompletionInfoMostInnerUnCompletedTask(out TimeSpan elapsed, out TimeSpan total)
        {
            if (TaskIndex < m_Tasks.Count)
            {
                if (m_Tasks[TaskIndex].Task == Tasks.TestChange)
                {
                    if (TestStage != null)
                    {
                        TestStage.GetCompletionInfoMostInnerUnCompletedTask(out elapsed, out total);
                    }
                    else
                    {
                        elapsed = total = TimeSpan.FromTicks(0);
                    }
                }
                else
                {
                    TimeSpan task_time = GetTaskTime(TaskIndex);
                    if (task_time.Ticks > 0)
                    {
                        if (m_Tasks[TaskIndex].TimeStarted.HasValue)
                        {
                            elapsed = TimeSpan.FromTicks(DateTime.Now.Ticks - m_Tasks[TaskIndex].TimeStarted.Value.Ticks);
                        }
                        else
                        {
                            elapsed = TimeSpan.FromTicks(0);
                        }
                        total = task_time;
                    }
                    else
                    {
                        elapsed = total = task_time;
                    }
                }
            }
            else
            {
                elapsed = total = TimeSpan.FromTicks(0);
            }

            if (elapsed.Ticks > total.Ticks) total = elapsed;
        }

        /// <summary>
        /// Sets one value, applying when apply is true and committing otherwise, and gathers the
        /// dependent settings the platform changed with it. The exit trace runs even when SetValue
        /// throws. When SetValue returns true, changes_made must be non-null.
        /// </summary>
        public static ApplyCommitResult ApplyOrCommitAndWait(ITuningFunctions tuning_functions, ItemId item_id, bool apply, SetOperations operation, int? offset, TimeSpan timeout)
        {
            ApplyCommitResult result = new ApplyCommitResult();
            Logger.Trace("{0} {1} {2}/{3} : ENTER",
                         apply ? "Applying" : "Committing", item_id.ToString(), operation,
                         offset.HasValue ? offset.Value.ToString() : "null");
            try
            {
                IDictionary<ItemId, IComparable> changes_made = null;
                bool reboot_required_for_value = false;
                result.Success = tuning_functions.SetValue(item_id, apply, operation, offset, out reboot_required_for_value, out changes_made);
                result.RebootRequired = reboot_required_for_value;
                if (result.Success)
                {
                    foreach (KeyValuePair<ItemId, IComparable> kvp in changes_made)
                    {
                        result.AddDependencyChange(kvp.Key, kvp.Value);
                    }
                }
            }
            finally
            {
                Logger.Trace("{0} {1} {2}/{3} : EXIT (retval={4})",
                             apply ? "Applying" : "Committing", item_id.ToString(), operation,
                             offset.HasValue ? offset.Value.ToString() : "null",
                             result);
            }

            return result;
        }

        private string _GetTaskString(Tasks task)
        {
            int stress_test_margin = _GetStressTestMargin(m_Setting.SupportedValues.IndexOf(RequestedValue));
            StringBuilder msg = new StringBuilder();
            switch (task)
            {
                case Tasks.ApplyUnTestedChange:
                    msg.AppendFormat("Apply untested value of {0} (with StressTestMargin={1}) to the {2} setting.", RequestedValue, stress_test_margin, ItemIdUtil.GetLocalizedItemIdString(this.ItemId));
                    break;
                case Tasks.ApplyStressTestedChange:
                    msg.AppendFormat("Apply tested value of {0} to the {1} setting.", RequestedValue, ItemIdUtil.GetLocalizedItemIdString(this.ItemId));
                    break;
                case Tasks.ApplyOriginal:
                    msg.AppendFormat("Apply original value of {0} to the {1} setting.", OriginalValue, ItemIdUtil.GetLocalizedItemIdString(this.ItemId));
                    break;
                case Tasks.CommitUnTestedChange:
                    msg.AppendFormat("Commit untested value of {0} (with StressTestMargin={1}) to the {2} setting.", RequestedValue, stress_test_margin, ItemIdUtil.GetLocalizedItemIdString(this.ItemId));
                    break;
                case Tasks.CommitStressTestedChange:
                    msg.AppendFormat("Commit tested value of {0} to the {1} setting.", RequestedValue, ItemIdUtil.GetLocalizedItemIdString(this.ItemId));
                    break;
                case Tasks.CommitOriginal:
                    msg.AppendFormat("Commit original value of {0} to the {1} setting.", OriginalValue, ItemIdUtil.GetLocalizedItemIdString(this.ItemId));
                    break;
                case Tasks.Reboot:
                    msg.AppendFormat("Reboot the system.");
                    break;
                case Tasks.StageLogicError:
                    msg.AppendFormat("Stop auto tuning. Unexpected error has occured, which indicates a problem with the current tuning script, stage, or task.");
                    break;
                case Tasks.TaskFailed:
                    msg.AppendFormat("Complete the stage with a failure.");
                    break;
                case Tasks.TaskSuccess:
                    msg.AppendFormat("Complete the stage with a success.");
                    break;
                case Tasks.TestChange:
                    msg.AppendFormat("Stress test the system.");
                    break;
                default:
                    throw new AutoTuneException(String.Format("Cannot acquire string for unknown auto tuning task: {0}", task));
            }
            return msg.ToString();
        }

        bool _IsStressTestTask(_TaskInfo taskinfo)
        {
            return (taskinfo.Task == Tasks.TestChange);
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        ApplyCommitResult _AttemptApplyOrCommit()
        {
            _TaskInfo current_task = m_Tasks[m_CurrentTask];
            ApplyCommitResult result;

            ReadOnlyCollection<IComparable> supported_vals;
            int index_original;
            int index_requested;
            int index_requested_adjusted;

            switch (current_task.Task)
            {
                case Tasks.ApplyUnTestedChange:
                case Tasks.ApplyStressTestedChange:
                case Tasks.ApplyOriginal:
                case Tasks.CommitStressTestedChange:
                case Tasks.CommitUnTestedChange:
                case Tasks.CommitOriginal:
                    // Each apply or commit task runs at most once. Any status other than
                    // NotAttempted means it was already tried, possibly before a hang.
                    if (current_task.Status != TaskStatus.NotAttempted)
                        throw new AutoTuneException(String.Format("Stage is attempting to perform task {0} ({1}) when it has already been attempted (status={2}).", AutoTuneConstants.FormatAuthorID(current_task.ID), current_task.Task, current_task.Status));

                    break;

                default:
                    throw new AutoTuneException(String.Format("Stage is not permitted to attempt an APPLY or COMMIT when for task {0} because of its purpose ({1}).", AutoTuneConstants.FormatAuthorID(current_task.ID), current_task.Task));
            }

            // The task is marked Attempted before the hardware is touched. If the system hangs
            // inside SetValue, the saved task then resumes as AfterSystemHang instead of being run
            // again, and the check above rejects a second attempt.
            current_task.Status = TaskStatus.Attempted;

            // The task start can only be logged when the user has confirmed
            // a completed task with the below event.
            _FireOnTaskInfoUpdated(current_task.ID, (m_Setting.Value.CompareTo(OriginalValue) == 0));

            supported_vals = m_Setting.SupportedValues;
            index_original = supported_vals.IndexOf(OriginalValue);
            index_requested = supported_vals.IndexOf(RequestedValue);
            index_requested_adjusted = index_requested; //< This value may be adjusted later on.

            switch (current_task.Task)
            {
                case Tasks.ApplyUnTestedChange:
                case Tasks.CommitUnTestedChange:
                    bool is_apply = (current_task.Task == Tasks.ApplyUnTestedChange);

                    // An untested change must start from the original value; any other value means
                    // an earlier task left the hardware elsewhere.
                    if (m_Setting.Value.CompareTo(OriginalValue) == 0)
                    {
                        // Lots of devices don't support applies. We handle this by
                        // overriding the SkipApply on suported-value indexing
                        // failures.

                        int stress_test_margin = _GetStressTestMargin(index_requested);
                        if (stress_test_margin != 0)
                        {
                            // The stress-test index is RequestedValue's index plus the margin,
                            // clamped to the list. Example: with 8 supported values and requested
                            // index 5, margin 3 gives 8, clamped to 7 and logged; margin 2 gives
                            // 7; margin -2 gives 3.
                            int index_stress_test_candidate = index_requested + stress_test_margin;

                            if (index_stress_test_candidate < 0)
                            {
                                index_requested_adjusted = 0;
                                if (m_State != null)
                                    m_State.AddLogEntry(current_task.ID, AutoTuneLogEntryTypes.TaskInterrupts, "SET: Unable to apply the full stress test margin for the currently requested setting value");
                            }
                            else if (index_stress_test_candidate >= supported_vals.Count)
                            {
                                index_requested_adjusted = supported_vals.Count - 1;
                                if (m_State != null)
                                    m_State.AddLogEntry(current_task.ID, AutoTuneLogEntryTypes.TaskInterrupts, "SET: Unable to apply the full stress test margin for the currently requested setting value");
                            }
                            else
                            {
                                index_requested_adjusted = index_stress_test_candidate;
                            }
                        }

                        // This is set even for a zero margin, where it equals RequestedValue,
                        // because later tasks compare the hardware against it.
                        m_StressTestValue = supported_vals[index_requested_adjusted];

                        if (m_State != null) m_State.AddLogEntry(
                                current_task.ID,
                                AutoTuneLogEntryTypes.TaskInterrupts,
                                string.Format(is_apply ?
                                              "SET: Applying a value of {0} to {1} for stress testing. (RequestedValue={2}, RequestedValue offset={3}, Stress Testing Margin={4}, OriginalValue={5})" : "SET: Committing a value of {0} to {1} for stress testing. (RequestedValue={2}, RequestedValue offset={3}, Stress Testing Margin={4}, OriginalValue={5})",
                                              m_StressTestValue, ItemIdUtil.GetLocalizedItemIdString(ItemId),
                                              RequestedValue,
                                              index_requested,
                                              stress_test_margin,
                                              OriginalValue));
                        result = ApplyOrCommitAndWait(m_TuningFunctions, ItemId, is_apply, SetOperations.Absolute, new int?(index_requested_adjusted), DefaultWaitTime);
                    }
                    else
                    {
                        throw new AutoTuneException(string.Format("Attempting to {0}/{1} untested value of {2} for {3} but the current state is {4} when it should be {5}.",
                                                                  is_apply ? "APPLY" : "COMMIT",
                                                                  current_task.Task, RequestedValue, ItemId, m_Setting.Value, OriginalValue));
                    }
                    break;
                case Tasks.ApplyStressTestedChange:
                    if (m_Setting.Value.CompareTo(m_StressTestValue) == 0)
                    {
                        if (m_Setting.Value.CompareTo(RequestedValue) != 0)
                        {
                            if (m_State != null) m_State.AddLogEntry(
                                    current_task.ID,
                                    AutoTuneLogEntryTypes.TaskInterrupts,
                                    string.Format("SET: Applying a value of {0} to {1}. (OriginalValue={2})", m_RequestedValue, ItemIdUtil.GetLocalizedItemIdString(ItemId), OriginalValue));
                            // Here too the index is RequestedValue's, so after a passed test the
                            // stress-test value is replaced by the requested one.
                            result = ApplyOrCommitAndWait(m_TuningFunctions, ItemId, true, SetOperations.Absolute, new int?(index_requested_adjusted), DefaultWaitTime);
                        }
                        else
                        {
                            // With a zero or fully clamped margin, the stress-test value equals
                            // RequestedValue and nothing needs applying.
                            result = new ApplyCommitResult();
                            result.Success = true;
                        }
                    }
                    else
                    {
                        throw new AutoTuneException(string.Format("Attempting to APPLY/{0} tested value of {1} for {2} but the current state is {3} when it should be {4}.",
                                                                  current_task.Task, RequestedValue, ItemId, m_Setting.Value, m_StressTestValue));
                    }
                    break;
                // Already at the original value: nothing is applied and the task still succeeds.
                case Tasks.ApplyOriginal:
                    if (m_Setting.Value.CompareTo(OriginalValue) == 0)
                    {
                        result = new ApplyCommitResult();
                        result.Success = true;
                    }
                    else
                    {
                        if (m_State != null) m_State.AddLogEntry(
                                current_task.ID,
                                AutoTuneLogEntryTypes.TaskInterrupts,
                                string.Format("SET: Applying original value of {0} to {1}.", OriginalValue,
                                              ItemIdUtil.GetLocalizedItemIdString(ItemId)));
                        result = ApplyOrCommitAndWait(m_TuningFunctions, ItemId, true, SetOperations.Absolute, new int?(index_original), DefaultWaitTime);
                    }
                    break;
                case Tasks.CommitStressTestedChange:

                    IComparable expect_value_for_setting;
                    // When the setting needs a reboot or applies are skipped, the hardware should
                    // still hold the stress-test value here; otherwise it should hold
                    // RequestedValue.
                    if (m_Setting.IsRebootRequired || m_SkipApply)
                    {
                        expect_value_for_setting = m_StressTestValue;
                    }
                    else
                    {
                        expect_value_for_setting = RequestedValue;
                    }

                    if (m_Setting.Value.CompareTo(expect_value_for_setting) == 0)
                    {
                        if (m_State != null) m_State.AddLogEntry(
                                current_task.ID,
                                AutoTuneLogEntryTypes.TaskInterrupts,
                                string.Format("SET: Committing requested value of {0} to {1}.", RequestedValue, ItemIdUtil.GetLocalizedItemIdString(ItemId)));
                        // index_requested_adjusted is not adjusted on this path, so the commit
                        // writes RequestedValue's index even when the hardware holds the
                        // stress-test value.
                        result = ApplyOrCommitAndWait(m_TuningFunctions, ItemId, false, SetOperations.Absolute, new int?(index_requested_adjusted), DefaultWaitTime);
                    }
                    else
                    {
                        throw new AutoTuneException(string.Format("Attempting to COMMIT/{0} change value of {1} for {2} but the current state is {3} when it should be {4} because rebootrequired={5}.",
                                                                  current_task.Task, RequestedValue, ItemId,
                                                                  m_Setting.Value, expect_value_for_setting,
                                                                  m_Setting.IsRebootRequired || m_SkipApply));
                    }
                    break;
                case Tasks.CommitOriginal:
                    if (m_Setting.Value.CompareTo(OriginalValue) != 0)
                    {
                        if (m_State != null) m_State.AddLogEntry(
                                current_task.ID,
                                AutoTuneLogEntryTypes.TaskInterrupts,
                                string.Format("SET: Committing original value of {0} to {1}.", OriginalValue, ItemIdUtil.GetLocalizedItemIdString(ItemId)));
                        result = ApplyOrCommitAndWait(m_TuningFunctions, ItemId, false, SetOperations.Absolute, new int?(index_original), DefaultWaitTime);
                    }
                    else
                    {
                        result = new ApplyCommitResult();
                        result.Success = true;
                    }
                    break;
                default:
                    throw new AutoTuneException(string.Format("_AttemptApplyOrCommit() has a logic error in its precondition tests."));
            }

            if (result == null) result = new ApplyCommitResult();
            // A failed call marks the task Failed before throwing, so the stage loop starts its
            // recovery path.
            if (!result.Success)
            {
                current_task.Status = TaskStatus.Failed;
                throw new AutoTuneException(
                    string.Format("Apply/commit failure: task={0} taskid={1} taskindex={2}",
                        current_task.Task, AutoTuneConstants.FormatAuthorID(current_task.ID), m_CurrentTask));
            }

            current_task.Status = TaskStatus.Success;
            return (result);
        }

        /// <summary>
        /// Apply steps are not retried after a hang; the failure sends the stage down the task's
        /// recovery path.
        /// </summary>
        private void _ApplyChange(StageMethodStartScenarios scenario, _TaskInfo current_task)
        {
            switch (scenario)
            {
                case StageMethodStartScenarios.FirstTime:
                    _AttemptApplyOrCommit();
                    break;

                case StageMethodStartScenarios.AfterSystemHang:
                    // Just mark the task as a failure, and let the recovery path kick in.
                    current_task.Status = TaskStatus.Failed;
                    break;

                default:
                    throw new AutoTuneException(String.Format("This stage was run with an unexpected context : _ApplyChange({0}).", scenario));
            }
        }

        private void _ApplyOriginal(StageMethodStartScenarios scenario, _TaskInfo current_task)
        {
            switch (scenario)
            {
                case StageMethodStartScenarios.FirstTime:
                    _AttemptApplyOrCommit();
                    break;

                case StageMethodStartScenarios.AfterSystemHang:
                    // if the hardware is currently loaded with the original value, you must have
                    // hung another way. Just fail the task.
                    if (OriginalValue.CompareTo(m_Setting.Value) == 0)
                    {
                        current_task.Status = TaskStatus.Failed;
                        throw new AutoTuneException(String.Format("System should have booted with {0} set to {1}.", ItemId, OriginalValue));
                    }

                    // Otherwise, just complete the task and move on.
                    current_task.Status = TaskStatus.Success;
                    break;

                default:
                    throw new AutoTuneException(String.Format("This stage was run with an unexpected context : _ApplyOriginal({0}).", scenario));
            }
        }

        private void _CommitChange(StageMethodStartScenarios scenario, _TaskInfo current_task, IDictionary<ItemId, IComparable> expected_values)
        {
            switch (scenario)
            {
                case StageMethodStartScenarios.FirstTime:


                    // This is the only place the SkipApply optimization actually has any affect.
                    // Otherwise, these are all special cases.
                    if (current_task.Task == Tasks.CommitStressTestedChange)
                    {
                        // Reset puts exactly one TestChange in each script and no recovery path
                        // adds one, so Find returns that task.
                        _TaskInfo test_task = m_Tasks.Find(_IsStressTestTask);

                        // Special case for the "exit mulitple loop" task. Notice that we
                        // don't commit the stress-tested value here because we don't want to
                        // commit a value we know will fail.
                        if (test_task.Status == TaskStatus.Success)
                        {
                            // Okay, there was, on the other hand, a test stage defined. The test
                            // stage passed, so we know that this is the best value to use. If
                            // the likely reboot would have marked the value as the known-working
                            // reboot value, then skip this commit - otherwise, try it again
                            // to manage firmware dependency cross-talk.
                            if (m_Setting.IsRebootRequired || m_SkipApply)
                            {
                                // With a reboot-bound setting or SkipApply, the hardware must
                                // still hold the tested value. The commit below then writes
                                // RequestedValue.
                                if (m_StressTestValue.CompareTo(m_Setting.Value) != 0)
                                    throw (new AutoTuneException(String.Format("Cannot commit stress-tested RequestedValue={0} for {1} if it doesn't match the CurrentValue={2}.", m_RequestedValue, ItemId, m_Setting.Value)));
                            }
                            else
                            {
                                // Make sure that the pre- commit for this parameter matches.
                                // Unfortunately, there was no way to know that we were going to commit
                                // without applying when the apply was done.
                                if (StressTestValue.CompareTo(m_Setting.Value) == 0 &&
                                    StressTestValue.CompareTo(RequestedValue) != 0)
                                {
                                    // Without a reboot, the hardware can still hold the
                                    // stress-test value if no apply restored RequestedValue.
                                    // RequestedValue is applied first so that
                                    // _AttemptApplyOrCommit finds the value its precondition
                                    // expects.
                                    int index_requested_adjusted = m_Setting.SupportedValues.IndexOf(RequestedValue);
                                    if (index_requested_adjusted >= 0)
                                    {
                                        bool ok;
                                        ok = ApplyOrCommitAndWait(m_TuningFunctions, ItemId, true, SetOperations.Absolute, new int?(index_requested_adjusted), DefaultWaitTime).Success;
                                        if (!ok)
                                            throw new AutoTuneException(
                                                String.Format("Unable to apply stress-tested RequestedValue={0} for {1}. Request timed out after {2} seconds.", RequestedValue, ItemId, DefaultWaitTime.TotalSeconds));
                                    }
                                    else
                                    {
                                        throw new AutoTuneException(
                                            String.Format("Unable to apply stress-tested RequestedValue={0} for {1} because index={2}.", RequestedValue, ItemId, index_requested_adjusted));
                                    }
                                }

                                if (RequestedValue.CompareTo(m_Setting.Value) != 0)
                                    throw (new AutoTuneException(String.Format("Cannot commit stress-tested RequestedValue={0} for {1} if it doesn't match the CurrentValue={2}.", RequestedValue, ItemId, m_Setting.Value)));
                            }
                        }
                        else
                        {
                            // A stress-tested commit never proceeds unless the test passed. The
                            // throw becomes a failure of this task in the stage loop.
                            throw (new AutoTuneException(String.Format("Cannot commit stress-tested RequestedValue={0} for {1} if StressTestStatus={2} because that is not a success.", m_RequestedValue, ItemId, test_task.Status)));
                        }
                    }

                    ApplyCommitResult result = _AttemptApplyOrCommit();
                    if (result.Success)
                    {
                        switch (current_task.Task)
                        {
                            case Tasks.CommitStressTestedChange:
                            case Tasks.CommitUnTestedChange:
                                // Only commits feed ExpectedValuesOnReboot: dependent settings the
                                // platform changed are recorded so later reboot checks expect
                                // their new values. Existing keys are overwritten, so the latest
                                // value wins.
                                if (result.DependenciesUpdated != null)
                                {
                                    foreach (KeyValuePair<ItemId, IComparable> pair in result.DependenciesUpdated)
                                    {
                                        expected_values[pair.Key] = pair.Value;
                                    }
                                }
                                break;
                            default:
                                throw new AutoTuneException(String.Format("Wrong method called. Do not use _CommitChange() when the task is {0}.", current_task.Task));
                        }
                    }
                    break;

                default:
                    // There is no AfterSystemHang case, so a commit resumed after a hang throws
                    // here. The stage loop then marks it Failed and starts its recovery path.
                    throw new AutoTuneException(String.Format("This stage was run with an unexpected context : _CommitChange({0}).", scenario));
            }
        }

        private void _CommitOriginal(StageMethodStartScenarios scenario, IDictionary<ItemId, IComparable> expected_values)
        {
            switch (scenario)
            {
                case StageMethodStartScenarios.FirstTime:
                    ApplyCommitResult result = _AttemptApplyOrCommit();
                    if (result.Success && result.DependenciesUpdated != null)
                    {
                        foreach (KeyValuePair<ItemId, IComparable> pair in result.DependenciesUpdated)
                        {
                            expected_values[pair.Key] = pair.Value;
                        }
                    }
                    break;
                default:
                    // As with _CommitChange, a resumed commit throws here and fails through the
                    // stage loop.
                    throw new AutoTuneException(String.Format("This stage was run with an unexpected context : _CommitOriginal({0}).", scenario));
            }
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private void _Reboot(StageMethodStartScenarios scenario, _TaskInfo current_task, IAutoTuneState state)
        {
            Logger.Trace("SET: Is Rebooting the system...");
            switch (scenario)
            {
                case StageMethodStartScenarios.FirstTime:
                    if (current_task.Status != TaskStatus.NotAttempted)
                        throw new AutoTuneException(string.Format("A reboot for {0} can only be requested when the scenario ({1}) and the task's status ({2}) is equal to ({3}).",
                                                                  ItemId, scenario, current_task.Status, TaskStatus.NotAttempted));

                    current_task.Status = TaskStatus.Attempted;

                    // It is tempting to reboot at this point, but since the user expects a commit (which
                    // can only occur if the system doesn't hang, we will allow the reboot but test the end
                    // result at boot time. If it's wrong, we will attempt to correct the value.

                    // Discover what value we expect to boot with by looking backward
                    int search_start_index = m_CurrentTask - 1;
                    ExpectedValueOnRebootTypes? will_boot_with = null;
                    // This scans back from the task before this reboot for the latest commit,
                    // ignoring tasks Skipped by an earlier failure; that commit decides what the
                    // system should boot with. With no commit found, the value the whole run last
                    // committed is expected. Example: in the no-apply script, after TestChange
                    // hangs, the appended Reboot looks past the skipped TaskSuccess, Reboot and
                    // CommitStressTestedChange, past TestChange and the first Reboot, and stops at
                    // CommitUnTestedChange, so it expects StressTestValue.
                    for (int search_index = search_start_index; search_index >= 0 && !will_boot_with.HasValue; search_index -= 1)
                    {
                        _TaskInfo search_task = m_Tasks[search_index];
                        if (search_task.Status == TaskStatus.Skipped) continue;
                        switch (search_task.Task)
                        {
                            case Tasks.CommitStressTestedChange:
                                Logger.Trace("SET: Reboot expecting Stress Tested Value");
                                will_boot_with = ExpectedValueOnRebootTypes.RequestedTested;
                                break;
                            case Tasks.CommitUnTestedChange:
                                Logger.Trace("SET: Reboot expecting Untested Value");
                                will_boot_with = ExpectedValueOnRebootTypes.Untested;
                                break;
                            case Tasks.CommitOriginal:
                                Logger.Trace("SET: Reboot expecting Originally Committed Value");
                                will_boot_with = ExpectedValueOnRebootTypes.Original;
                                break;
                        }
                    }
                    if (!will_boot_with.HasValue)
                    {
                        Logger.Trace("SET: Reboot expecting Last Committed Value");
                        will_boot_with = (ExpectedValueOnRebootTypes.LastCommitted);
                    }

                    IComparable will_boot_with_acquired_value = null;
                    switch (will_boot_with.Value)
                    {
                        case ExpectedValueOnRebootTypes.Original:
                            will_boot_with_acquired_value = OriginalValue;
                            break;
                        case ExpectedValueOnRebootTypes.RequestedTested:
                            will_boot_with_acquired_value = RequestedValue;
                            break;
                        // An untested commit wrote the stress-test value rather than
                        // RequestedValue, so that is what the system should boot with.
                        case ExpectedValueOnRebootTypes.Untested:
                            will_boot_with_acquired_value = StressTestValue;
                            break;
                        case ExpectedValueOnRebootTypes.LastCommitted:
                            will_boot_with_acquired_value = state.ExpectedValuesOnReboot[ItemId];
                            break;
                    }

                    // This cross-checks against the run-wide expectation. ExpectedValuesOnReboot
                    // must already hold an agreeing entry for this ItemId, or the throw makes the
                    // stage loop fail this reboot task and start its recovery path.
                    if (will_boot_with_acquired_value.CompareTo(state.ExpectedValuesOnReboot[ItemId]) != 0)
                    {
                        throw new AutoTuneException(
                            String.Format("TuningStageSet._Reboot() is expecting to boot with {0} but ExpectedValuesOnReboot is expecting {1} for {2}.",
                                          will_boot_with_acquired_value, state.ExpectedValuesOnReboot[ItemId], ItemId));
                    }

                    // Check if this reboot can be skipped - because we are rebooting into a state
                    // that we already are currently in. (And the value we expect to reboot with is equal)
                    // This excludes the (ExpectedValueOnRebootTypes.Original) and (will boot with original value) check
                    // on purpose, because we don't know why the hardware will be hung, and we don't want the system
                    // to wedge on boot because of a hardware hang, when we are not conducting a test. For safety's sake
                    // force the reboot. This could generate a lot of unnecessary reboot cycles...
                    if (m_Setting.ValueOnBoot.CompareTo(will_boot_with_acquired_value) == 0
                        && m_Setting.Value.CompareTo(will_boot_with_acquired_value) == 0)
                    {
                        // This is reached only when the system both booted with and still holds
                        // the expected value. The task succeeds at once and no reboot is
                        // requested.
                        state.AddLogEntry(
                            current_task.ID,
                            AutoTuneLogEntryTypes.Debug,
                            string.Format("No reboot is necessary to change {0} to {1} because hardware is already in this state and system booted in this state.",
                                          ItemIdUtil.GetLocalizedItemIdString(ItemId), will_boot_with_acquired_value));
                        current_task.Status = TaskStatus.Success;
                        m_ExpectedValueOnReboot = null;
                        break;
                    }

                    // A second skip covers a setting that changes without a reboot, in a stage
                    // that applies before committing: once the hardware holds the expected value,
                    // no restart is needed. The no-apply script sets m_EnforceRebootRequired, so
                    // this skip never applies to it.
                    if (!m_EnforceRebootRequired && !m_Setting.IsRebootRequired && !m_SkipApply && m_Setting.Value.CompareTo(will_boot_with_acquired_value) == 0)
                    {
                        state.AddLogEntry(
                            current_task.ID, AutoTuneLogEntryTypes.Debug, string.Format("No reboot is necessary to change {0} to {1} because hardware is already in this state and IsRebootRequired=false.",
                                                                                        ItemIdUtil.GetLocalizedItemIdString(ItemId), will_boot_with_acquired_value));
                        current_task.Status = TaskStatus.Success;
                        m_ExpectedValueOnReboot = null;
                        break;
                    }

                    // The task is left Attempted with the expected value recorded. On the next run
                    // the loop resumes it as AfterIntentionalReboot, which requires this value to
                    // still be set.
                    m_ExpectedValueOnReboot = will_boot_with;
                    break;

                case StageMethodStartScenarios.AfterIntentionalReboot:
                    // After the restart the task must still be Attempted, with the expected value
                    // recorded by the FirstTime call.
                    if (current_task.Status != TaskStatus.Attempted)
                        throw new AutoTuneException(
                            String.Format("Completing a reboot for {0} can only happen if the task status ({1}) is equal to {2}.", ItemId, current_task.Status, TaskStatus.Attempted));

                    if (m_ExpectedValueOnReboot == null)
                        throw new AutoTuneException(String.Format("Completing a reboot for {0} can only happen if the a reboot was requested.", ItemId));

                    switch (m_ExpectedValueOnReboot.Value)
                    {
                        case ExpectedValueOnRebootTypes.Original:
                            // A mismatch marks the reboot Failed, which starts its recovery path,
                            // rather than throwing.
                            current_task.Status = m_Setting.Value.CompareTo(OriginalValue) == 0 ? TaskStatus.Success : TaskStatus.Failed;
                            if (state != null && current_task.Status == TaskStatus.Failed)
                            {
                                state.AddLogEntry(
                                    current_task.ID, AutoTuneLogEntryTypes.Debug, String.Format("SET: Completing a reboot for {0} requires that the current hardware value ({1}) is equal to the {2} value ({3}).", ItemIdUtil.GetLocalizedItemIdString(ItemId), m_Setting.Value, "original", OriginalValue));
                            }
                            break;

                        case ExpectedValueOnRebootTypes.RequestedTested:
                            current_task.Status = m_Setting.Value.CompareTo(RequestedValue) == 0 ? TaskStatus.Success : TaskStatus.Failed;
                            if (state != null && current_task.Status == TaskStatus.Failed)
                            {
                                state.AddLogEntry(
                                    current_task.ID, AutoTuneLogEntryTypes.Debug,
                                    String.Format("SET: Completing a reboot for {0} requires that the current hardware value ({1}) is equal to the {2} value ({3}).", ItemIdUtil.GetLocalizedItemIdString(ItemId), m_Setting.Value, "stress tested", RequestedValue));
                            }
                            break;

                        case ExpectedValueOnRebootTypes.Untested:
                            current_task.Status = m_Setting.Value.CompareTo(StressTestValue) == 0 ? TaskStatus.Success : TaskStatus.Failed;
                            if (state != null && current_task.Status == TaskStatus.Failed)
                            {
                                state.AddLogEntry(
                                    current_task.ID, AutoTuneLogEntryTypes.Debug,
                                    String.Format("SET: Completing a reboot for {0} requires that the current hardware value ({1}) is equal to the {2} value ({3}).", ItemIdUtil.GetLocalizedItemIdString(ItemId), m_Setting.Value, "untested ", StressTestValue));
                            }
                            break;

                        case ExpectedValueOnRebootTypes.LastCommitted:
                            current_task.Status = m_Setting.Value.CompareTo(state.ExpectedValuesOnReboot[ItemId]) == 0 ? TaskStatus.Success : TaskStatus.Failed;
                            if (state != null && current_task.Status == TaskStatus.Failed)
                            {
                                state.AddLogEntry(
                                    current_task.ID, AutoTuneLogEntryTypes.Debug,
                                    String.Format("SET: Completing a reboot for {0} requires that the current hardware value ({1}) is equal to the {2} value ({3}).", ItemIdUtil.GetLocalizedItemIdString(ItemId), m_Setting.Value, "last committed", state.ExpectedValuesOnReboot[ItemId]));
                            }
                            break;
                        default:
                            throw new AutoTuneException(String.Format("Unexpected expected value on reboot: {0}", m_ExpectedValueOnReboot.Value));
                    }

                    // Cleared so a later Reboot task in the list starts without a pending
                    // expectation.
                    m_ExpectedValueOnReboot = null;
                    break;
                default:
                    throw new AutoTuneException(String.Format("This stage was run with an unexpected context : _Reboot({0}).", scenario));
            }
        }

        private void _TestChange(StageMethodStartScenarios scenario, _TaskInfo current_task, IAutoTuneState state)
        {
            // Sanity check
            if (m_Setting.Value.CompareTo(m_StressTestValue) != 0)
            {
                // The stress test only runs against the stress-test value. A mismatch fails the
                // task before any scenario handling, including after a hang.
                if (m_State != null) m_State.AddLogEntry(
                        current_task.ID, AutoTuneLogEntryTypes.Debug,
                        String.Format("SET: Failing stress test because CurrentValue={0} of {1} does not match StressTestValue={2}.", m_Setting.Value, ItemId, m_StressTestValue));
                current_task.Status = TaskStatus.Failed;
                return;
            }

            // Begin the test
            switch (scenario)
            {
                case StageMethodStartScenarios.FirstTime:
                    if (TestStage != null)
                    {
                        // Make the id output for the test stage match that of the test task (which will include children)
                        TestStage.AssignID(current_task.ID, 1);
                        if (current_task.Status != TaskStatus.NotAttempted)
                            throw new AutoTuneException(
                                String.Format("If a stress test stage is specified for {0}, then the task status ({1}) must be ({2}).", ItemId, current_task.Status, TaskStatus.NotAttempted));

                        // Set before the test runs, so a hang inside the test resumes as
                        // AfterSystemHang and fails the task.
                        current_task.Status = TaskStatus.Attempted;

                        // The task start can only be logged when the user has confirmed
                        // a completed task with the below event.
                        _FireOnTaskInfoUpdated(current_task.ID, false);

                        // Pass through this stage's event handler (if specified).
                        TestStage.OnTaskInfoUpdated += _TestStage_OnTaskInfoUpdated;

                        // Run the test
                        TestStage.Method.Invoke(state);

                        // Stop throughing events
                        TestStage.OnTaskInfoUpdated -= _TestStage_OnTaskInfoUpdated;

                        //处理失败和成功.
                        current_task.Status = TestStage.IsSuccessful ? TaskStatus.Success : TaskStatus.Failed;
                        if (m_State != null) m_State.AddLogEntry(
                                current_task.ID,
                                AutoTuneLogEntryTypes.Debug,
                                String.Format("SET: Stress test of StressTestValue={0} of {1} completed with success={2}.", m_StressTestValue, ItemId, TestStage.IsSuccessful));

                        // The test stage must finish within this one call and must not ask for a
                        // reboot, because a resumed TestChange is always treated as a hang.
                        if (!TestStage.IsStageDone)
                            throw new AutoTuneException(
                                String.Format("If a stress test stage is specified for {0}, then it IsStageDone must be true upon return.", ItemId));

                        if (TestStage.RebootRequested)
                            throw new AutoTuneException(
                                String.Format("If a stress test stage is specified for {0}, then it must not request a reboot.", ItemId));
                    }
                    else
                    {
                        if (m_State != null) m_State.AddLogEntry(
                                current_task.ID,
                                AutoTuneLogEntryTypes.Debug,
                                String.Format("SET: No stress test specified for StressTestValue={0} of {1}. Assume success.", m_StressTestValue, ItemId));
                        // Without a test stage, the stress-test value counts as passed.
                        current_task.Status = TaskStatus.Success;
                    }

                    break;

                case StageMethodStartScenarios.AfterSystemHang:
                    if (m_State != null) m_State.AddLogEntry(
                            current_task.ID, AutoTuneLogEntryTypes.Details, String.Format("SET: Failing stress test of StressTestValue={0} of {1} because of system hang.", m_StressTestValue, ItemId));
                    current_task.Status = TaskStatus.Failed;
                    break;

                default:
                    throw new AutoTuneException(String.Format("This stage was run with an unexpected context : _Reboot({0}).", scenario));
            }
        }

        /// <summary>
        /// A null sender ID is reported as this stage's own ID.
        /// </summary>
        private void _TestStage_OnTaskInfoUpdated(IAutoTuneStage stage, ICollection<uint> sender_id, bool safe_to_save)
        {
            // Note that we don't need to check if stage == this
            // because we dynamically added the handler on _TestChange()
            // only for the scope where stage==m_TestStage.

            // chain up
            if (sender_id != null) _FireOnTaskInfoUpdated(sender_id, safe_to_save);
            else _FireOnTaskInfoUpdated(ID, safe_to_save);
        }

        /// <summary>
        /// Called at the start and end of each task. Attempted tasks log RESUMING at the start and
        /// EXIT at the end; Skipped tasks log nothing.
        /// </summary>
        private void _AddTaskLogEntry(IAutoTuneState state, _TaskInfo task_info, bool is_begin)
        {
            if (state == null) throw new ArgumentNullException("state");
            if (task_info == null) throw new ArgumentNullException("task_info");

            string task_description = _GetTaskString(task_info.Task);
            if (task_description == null) throw new ArgumentException(String.Format("{0} is unable to provide a task description for task_info.Task={1}", this.GetType().FullName, task_info.Task), "task_info");

            // Set on the first log entry and kept from then on. It is serialized with the task, so
            // after a reboot the elapsed time includes the reboot.
            if (task_info.TimeStarted == null) task_info.TimeStarted = DateTime.Now;

            switch (task_info.Status)
            {
                case TaskStatus.NotAttempted:
                    state.AddLogEntry(task_info.ID, AutoTuneLogEntryTypes.TaskStarting,
                                      String.Format("STARTING {0}: ({1})", AutoTuneConstants.FormatAuthorID(task_info.ID), task_description));
                    break;
                case TaskStatus.Attempted:

                    if (is_begin) state.AddLogEntry(task_info.ID, AutoTuneLogEntryTypes.TaskResuming,
                                                    String.Format("RESUMING {0}: ({1})", AutoTuneConstants.FormatAuthorID(task_info.ID), task_description));
                    else state.AddLogEntry(task_info.ID, AutoTuneLogEntryTypes.TaskExiting,
                                           String.Format("EXIT/(REBOOT={0}) ({1})", AutoTuneConstants.FormatAuthorID(task_info.ID), task_description));
                    break;

                case TaskStatus.Failed:
                case TaskStatus.Success:

                    state.AddLogEntry(task_info.ID, AutoTuneLogEntryTypes.TaskFinishing,
                                      String.Format("FINISHED/{0} {1}: ({2})", (task_info.Status == TaskStatus.Success) ? "SUCCESS" : "FAIL", AutoTuneConstants.FormatAuthorID(task_info.ID), task_description));
                    break;
            }
        }
        #endregion

        #region Private / Protected / Internal Fields
        [SuppressMessage("Microsoft.Maintainability", "CA1505:AvoidUnmaintainableCode")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        protected override bool _StageMethod(IAutoTuneState state)
        {
            // Reset runs only while m_TimeStarted is null. Otherwise the existing task list,
            // statuses and index are kept, so a resumed stage continues where it stopped.
            if (m_TimeStarted == null) Reset(state);

            StringBuilder msg;
            bool rval = base._StageMethod(state);
            bool keep_going = true;

            // m_State is not serialized, so it is set again on every entry, including after a
            // reboot.
            m_State = state;

            // Relative and FromItemID requests are resolved here, and only while m_RequestedValue
            // is null. The result is stored and serialized, so a stage resumed after a reboot does
            // not apply the step a second time.
            if (m_RequestedValue == null)
            {
                switch (m_Operation)
                {
                    case SetOperations.Relative:

                        int offset;
                        // When the change takes effect only after a reboot, or applies are
                        // skipped, the step counts from the value the system booted with;
                        // otherwise it counts from the current hardware value. Example: with
                        // supported values 10, 20, 30, 40, base 20 and offset +2 give 40. An
                        // offset that leaves the list throws ArgumentOutOfRangeException.
                        if (m_Setting.IsRebootRequired || m_SkipApply)
                        {
                            offset = m_Setting.SupportedValues.IndexOf(m_Setting.ValueOnBoot);
                        }
                        else
                        {
                            offset = m_Setting.SupportedValues.IndexOf(m_Setting.Value);
                        }

                        offset += m_Offset.Value;
                        m_RequestedValue = m_Setting.SupportedValues[offset];
                        break;
                    case SetOperations.FromItemID:
                        // For FromItemID operations m_Offset holds the source ItemId, not an
                        // index. The source's current value must also be a supported value of this
                        // setting.
                        IInitializedDiscreteSetting setting = (IInitializedDiscreteSetting)m_TuningFunctions.RetrieveParameter((ItemId)m_Offset.Value);
                        if (setting == null)
                        {
                            throw new AutoTuneException(string.Format("Specified 'from' ItemID does not coresspond to an active parameter. ItemID: {0}", m_Offset.Value));
                        }
                        else if (m_Setting.SupportedValues.Contains(setting.Value) == false)
                        {
                            throw new AutoTuneException(string.Format("Cannot assign value {0} to current setting {1}.", setting.Value, ItemId));
                        }
                        m_RequestedValue = setting.Value;
                        break;
                    case SetOperations.FromItemIDPlus1Index:
                         IInitializedDiscreteSetting setting_plus1 = (IInitializedDiscreteSetting)m_TuningFunctions.RetrieveParameter((ItemId)m_Offset.Value);
                        if (setting_plus1 == null)
                        {
                            throw new AutoTuneException(string.Format("Specified 'from' ItemID does not coresspond to an active parameter. ItemID: {0}", m_Offset.Value));
                        }
                        else if (m_Setting.SupportedValues.Contains(setting_plus1.Value) == false)
                        {
                            throw new AutoTuneException(string.Format("Cannot assign value {0} to current setting {1}.", setting_plus1.Value, ItemId));
                        }

                        // Fall back to the source value itself if there is no higher value in the supported value list.
                        int setting_plus1_index = m_Setting.SupportedValues.IndexOf(setting_plus1.Value);
                        // Example: with four supported values, a source value at index 2 requests
                        // index 3. A source value at index 3 has no higher value, so the source
                        // value itself is used.
                        int currentSettingPlus1Index = setting_plus1_index + 1;

                        if (currentSettingPlus1Index >= 0 && currentSettingPlus1Index < m_Setting.SupportedValues.Count)
                        {
                            m_RequestedValue = m_Setting.SupportedValues[currentSettingPlus1Index];
                        }
                        else
                        {
                            m_RequestedValue = setting_plus1.Value;
                        }
                        break;

                    default:
                        throw new AutoTuneException(String.Format("RequestedValue should already be assigned because operation is :{0}", m_Operation));
                }
            }
            string stress_test_margin_as_string;
            if (m_StressTestMarginByPercentage != null) { stress_test_margin_as_string = String.Format("{0}%", (float)m_StressTestMarginByPercentage * 100); }
            else if (m_StressTestMarginByIndex != null) { stress_test_margin_as_string = m_StressTestMarginByIndex.Value.ToString(); }
            else { stress_test_margin_as_string = "0"; }
            state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Details, String.Format("SET: Entering a SET tuning stage. Goal is to set {0} to {1}. Original value is {2}. Additional stress testing margin is {3}.", ItemIdUtil.GetLocalizedItemIdString(ItemId), RequestedValue, OriginalValue, stress_test_margin_as_string));


            // Bounds are applied here for every operation, after resolution and after the goal was
            // logged, so the log above shows the unclamped value. Only one branch can fire,
            // because the constructor keeps min_bound from exceeding max_bound.
            if (m_MinBoundary != null && m_RequestedValue.CompareTo(m_MinBoundary) < 0)
            {
                state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Details, String.Format("SET: Requested value of {0} is below minimum boundary value of {1} - A value of {1} will be used.", m_RequestedValue, m_MinBoundary));
                m_RequestedValue = m_MinBoundary;
            }
            else if (m_MaxBoundary != null && m_RequestedValue.CompareTo(m_MaxBoundary) > 0)
            {
                state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Details, String.Format("SET: Requested value of {0} is above maximum boundary value of {1} - A value of {1} will be used.", m_RequestedValue, m_MaxBoundary));
                m_RequestedValue = m_MaxBoundary;
            }

            // Let the client software know how long it's likely to take to complete this stage,
            // add add the stage to its list of current stages.
            _FireOnTaskInfoUpdated(ID, true);

            while (keep_going)
            {
                state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Debug, string.Format("Tuning stage SET has {0} remaining tasks to do.", (m_Tasks.Count - m_CurrentTask)));

                // StopRequested is checked only between tasks; a task already running finishes
                // first.
                if ((m_CurrentTask < m_Tasks.Count) && !state.StopRequested)
                {
                    // Establish loop invariant
                    int old_task_index = m_CurrentTask;
                    _TaskInfo current_task = m_Tasks[m_CurrentTask];
                    if (current_task == null) throw new AutoTuneException(String.Format("Unexpected null task at index {0} (task#={1}, task_id={2}).", m_CurrentTask, current_task.Number, AutoTuneConstants.FormatAuthorID(current_task.ID)));

                    _AddTaskLogEntry(state, current_task, true);

                    StageMethodStartScenarios scenario;
                    switch (current_task.Status)
                    {
                        case TaskStatus.NotAttempted:
                            scenario = StageMethodStartScenarios.FirstTime;
                            break;
                        case TaskStatus.Attempted:
                            // A task still marked Attempted was started in an earlier run but
                            // never finished. For Reboot that is expected, because _Reboot leaves
                            // the task Attempted while the restart is pending. For any other task
                            // it means the system went down mid-task, so the task resumes as
                            // AfterSystemHang and its handler turns that into a failure and its
                            // recovery path.
                            scenario = (current_task.Task == Tasks.Reboot) ? StageMethodStartScenarios.AfterIntentionalReboot : StageMethodStartScenarios.AfterSystemHang;
                            break;
                        default:
                            throw new AutoTuneException(String.Format("The stage method is being started from an unexpected state: {0}", current_task.Status));
                    }

                    msg = new StringBuilder();
                    switch (scenario)
                    {
                        case StageMethodStartScenarios.AfterIntentionalReboot:
                            msg.AppendFormat("SET: about to resume task {0} after reboot.", AutoTuneConstants.FormatAuthorID(current_task.ID));
                            break;
                        case StageMethodStartScenarios.AfterSystemHang:
                            msg.AppendFormat("SET: about to resume task {0} after system hang or POST error.", AutoTuneConstants.FormatAuthorID(current_task.ID));
                            break;
                        case StageMethodStartScenarios.FirstTime:
                            msg.AppendFormat("SET: about to start task {0} for the first time.", AutoTuneConstants.FormatAuthorID(current_task.ID));
                            break;
                    }
                    state.AddLogEntry(current_task.ID, AutoTuneLogEntryTypes.Debug, msg.ToString());

                    // Try to do the next task.
                    try
                    {
                        msg = new StringBuilder();

                        // Do not call _FireOnTaskInfoUpdated() unless you have set up the current_task
                        // so that it starts from the beginning. Because the consumer uses _FireOnTaskInfoUpdated()
                        // to notify/timestamp beginning-to-end statistics.
                        switch (current_task.Task)
                        {
                            case Tasks.ApplyUnTestedChange:
                            case Tasks.ApplyStressTestedChange:
                                _ApplyChange(scenario, current_task);
                                break;

                            case Tasks.ApplyOriginal:
                                _ApplyOriginal(scenario, current_task);
                                break;

                            case Tasks.CommitStressTestedChange:
                            case Tasks.CommitUnTestedChange:
                                _CommitChange(scenario, current_task, state.ExpectedValuesOnReboot);
                                break;
                            case Tasks.CommitOriginal:
                                _CommitOriginal(scenario, state.ExpectedValuesOnReboot);
                                break;

                            case Tasks.Reboot:
                                _Reboot(scenario, current_task, state);
                                break;

                            case Tasks.TestChange:
                                _TestChange(scenario, current_task, state);
                                break;

                            case Tasks.TaskSuccess:
                            case Tasks.TaskFailed:
                                // TaskSuccess and TaskFailed close the stage and must be the last
                                // task. A misplaced one is rethrown by the catch below instead of
                                // starting a recovery path.
                                if (m_CurrentTask != (m_Tasks.Count - 1))
                                {
                                    msg.AppendFormat("Stage cannot complete unless all tasks have completed. remaining tasks = ");
                                    for (int i = m_CurrentTask + 1; i < m_Tasks.Count; i++)
                                        msg.AppendFormat("[{0}={1}] ", m_Tasks[i].Task, m_Tasks[i].Status);
                                    throw new AutoTuneException(msg.ToString());
                                }

                                // Allow the stage to exit normally
                                current_task.Status = TaskStatus.Success;
                                // The terminal task itself is marked Success so the index moves
                                // past it. Whether the stage succeeded depends on which terminal
                                // task this is.
                                m_IsSuccessful = (current_task.Task == Tasks.TaskSuccess);

                                if (m_IsSuccessful)
                                {
                                    // When the stage exits successsfully
                                    // Make sure that the hardware value is equal to the requested value
                                    if (m_Setting.Value.CompareTo(RequestedValue) == 0)
                                    {
                                        // On success the last stable value becomes the requested
                                        // value. A mismatch throws; since this is the last task,
                                        // the catch marks it Failed, and its StageLogicError
                                        // fallback then ends the stage through TaskFailed.
                                        m_LastStableValue = m_Setting.Value;
                                    }
                                    else
                                    {
                                        throw new AutoTuneException(String.Format("SET cannot be successful if CurrentValue={0} is different than RequestValue={1}.", m_Setting.Value, RequestedValue));
                                    }
                                }
                                break;

                            case Tasks.StageLogicError:
                                msg.AppendFormat("No recovery path specified from this point: task path = ");
                                foreach (_TaskInfo ti in m_Tasks) msg.AppendFormat("[{0}={1}] ", ti.Task, ti.Status);
                                throw new AutoTuneException(msg.ToString());

                            default:
                                throw new AutoTuneException(String.Format("Unexpected auto tuning scripting task: {0}", current_task.Task));
                        }
                    }

                    // If this is the last/completion stage,    and it failed, assume it's safe to proceed.
                    // This is how the tuning stages defined correspond to the actual AutoTuneController code.
                    catch (Exception e)
                    {
                        // Any exception becomes a failure of the current task, so its recovery
                        // path runs. Only a terminal task that is not last is rethrown, which
                        // leaves the stage method.
                        if (current_task.Task == Tasks.TaskFailed || current_task.Task == Tasks.TaskSuccess)
                        {
                            if (m_CurrentTask != (m_Tasks.Count - 1))
                            {
                                throw (e);
                            }
                        }
                        state.AddLogEntry(current_task.ID, AutoTuneLogEntryTypes.Debug,
                                          String.Format("Unexpected Task Failure with Exception: {0}: {1}", e.Message, e.StackTrace));
                        current_task.Status = TaskStatus.Failed;
                    }

                    // Test for fatal conditions under which we should just stop
                    if (RebootRequested)
                    {
                        // The rest of this iteration's bookkeeping still runs after a reboot
                        // request, then the loop exits without starting another task.
                        keep_going = false;
                        state.AddLogEntry(current_task.ID, AutoTuneLogEntryTypes.Debug, "SET: reboot requested");
                    }

                    // Advance/Terminate the local task in the list appropriately
                    if (current_task.Status == TaskStatus.Success)
                    {
                        state.AddLogEntry(current_task.ID, AutoTuneLogEntryTypes.Debug,
                                          String.Format("SET: Task {0} succeeded. ({1})", AutoTuneConstants.FormatAuthorID(current_task.ID), _GetTaskString(current_task.Task)));
                        ++m_CurrentTask;
                    }
                    else if (current_task.Status == TaskStatus.Failed)
                    {
                        state.AddLogEntry(current_task.ID, AutoTuneLogEntryTypes.Debug,
                                          String.Format("SET: Task {0} failed. ({1})", AutoTuneConstants.FormatAuthorID(current_task.ID), _GetTaskString(current_task.Task)));

                        // Mark all un-attempted tasks as skipped.
                        for (int i = m_CurrentTask + 1; i < m_Tasks.Count; ++i) m_Tasks[i].Status = TaskStatus.Skipped;
                        // All tasks after the failed one are marked Skipped and the index moves to
                        // the end, so the recovery tasks appended next run in their place.
                        // Example: in the five-task apply script, a failed TestChange at index 1
                        // skips indices 2 to 4, sets the index to 5, and appends ApplyOriginal,
                        // Reboot and TaskFailed at 5, 6 and 7.
                        m_CurrentTask = m_Tasks.Count;

                        // Update remaining tasks
                        if (current_task.RecoveryPath == null || current_task.RecoveryPath.Length == 0)
                        {
                            state.AddLogEntry(current_task.ID, AutoTuneLogEntryTypes.Debug,
                                              String.Format("SET: Task recovery path failure.  Finalize the failure and exit Auto Tuning.", AutoTuneConstants.FormatAuthorID(current_task.ID), _GetTaskString(current_task.Task)));
                            // StageLogicError is the only task built without a recovery path. When
                            // it fails, the stage ends here with a TaskFailed task that closes it
                            // as unsuccessful.
                            _AddTask(new _TaskInfo(Tasks.TaskFailed));
                        }
                        else
                        {
                            // Recovery tasks are added as the same objects held in RecoveryPath,
                            // and _AddTask renumbers them by their new position. Each one carries
                            // its own single StageLogicError fallback, so a failing recovery step
                            // does not loop.
                            foreach (_TaskInfo task_info in current_task.RecoveryPath) { _AddTask(task_info); }
                        }
                    }
                    _AddTaskLogEntry(state, current_task, false);

                    // Watch for completion conditions
                    if (m_Tasks.Count == m_CurrentTask)
                    {
                        // The stage is done only when the last task succeeded. A failure always
                        // appends recovery tasks first, so the index is never equal to the count
                        // right after one.
                        msg = new StringBuilder();
                        if (IsSuccessful) msg.AppendFormat("SET: Completed stage successfully.");
                        else msg.AppendFormat("SET: Completed stage with errors.");
                        state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Debug, msg.ToString());
                        m_IsStageDone = true;
                    }

                    // Check postconditions
                    state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Debug, String.Format("SET: Checking for postcondition errors."));
                    if (m_IsStageDone)
                    {
                        keep_going = false;
                        if (m_CurrentTask != m_Tasks.Count)
                            throw new AutoTuneException(string.Format("There should be zero tasks remaining if stage {0} is marked done. ({1} - {2} = {3})", AutoTuneConstants.FormatAuthorID(this.ID), m_Tasks.Count, m_CurrentTask, m_Tasks.Count - m_CurrentTask));

                        // Regardless of the results, the last stable value in the stage should be identical
                        // to the actual current hardware setting before we complete, which indicates
                        // that the hardware is in a stable configuration.
                        if (LastStableValue.CompareTo(m_Setting.Value) != 0)
                            throw (new AutoTuneException(String.Format("Stage {0} cannot be marked done if the LastStableValue ({1}) for {2} is not synchronized with the underlying hardware value of {3}. [Stage description = {4}]", AutoTuneConstants.FormatAuthorID(ID), LastStableValue, ItemId, m_Setting.Value, Message)));

                        // If the stage failed, the last stable value better match the original (because we would have recovered),
                        // otherwise we have a tuning stage logic error.
                        if (!m_IsSuccessful && LastStableValue.CompareTo(OriginalValue) != 0)
                            throw (new AutoTuneException(String.Format("If applying a change to {0} has failed, then LastStableValue({1}) must equal OriginalValue({2}).", ItemId, LastStableValue, OriginalValue)));
                    }

                    // In the case that we don't force a reboot, and don't increment the task index, then
                    // this automata is stateful and will run forever.
                    else if ((old_task_index == m_CurrentTask) && !RebootRequested)
                    {
                        // A task that neither succeeded nor failed and asked for no reboot leaves
                        // the index unchanged. This throw is outside the try, so it leaves the
                        // stage method rather than entering a recovery path.
                        throw (new AutoTuneException(String.Format("Current task index {0} (task#={1}, task_id={2}) for {3} has not changed.", m_CurrentTask, current_task.Number, AutoTuneConstants.FormatAuthorID(current_task.ID), ItemId)));
                    }
                    state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Debug, "SET: Postcondition checks complete. No errors found.");

                    // Update the LSV if requested to do so
                    if (m_UpdateLSV && state.WorkingValues[ItemId].CompareTo(LastStableValue) != 0)
                    {
                        // This runs after every task, so the working value follows the last stable
                        // value as it changes. WorkingValues must hold an entry for this ItemId.
                        state.WorkingValues[ItemId] = LastStableValue;
                        state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.StageInterrupts, String.Format("SET: Updating last stable value : {0} ==> {1}", LastStableValue, ItemIdUtil.GetLocalizedItemIdString(ItemId)));
                    }

                    // The second argument reports the stage's success so far.
                    _FireOnTaskInfoUpdated(this.ID, m_IsSuccessful);
                }
                else
                {
                    if (state.StopRequested)
                    {
                        state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.StageInterrupts,
                                          String.Format("SET: User requested a stop"));
                    }
                    keep_going = false;
                }
            }
            state.AddLogEntry(m_ID, AutoTuneLogEntryTypes.Debug,
                                  String.Format("SET: Exiting SET tuning stage for setting {0}.", ItemIdUtil.GetLocalizedItemIdString(ItemId)));
            return (rval);
        }

        /// <summary>
        /// Renumbers every task under the new stage ID, using the same 1-based positions as
        /// _AddTask.
        /// </summary>
        public override void AssignID(ICollection<uint> parent_id, uint order_within_parent)
        {
            base.AssignID(parent_id, order_within_parent);
            
            lock (m_Tasks)
            {
                for (int i=0; i < m_Tasks.Count; ++i)
                    m_Tasks[i].AssignID(this.ID, (uint)(i + 1));
            }
        }
        #endregion

        enum StageMethodStartScenarios
        {
            FirstTime,
            AfterSystemHang,
            AfterIntentionalReboot
        }

        /// <summary>
        /// Stored by number with each task, so inserting or reordering members changes the meaning
        /// of saved tasks.
        /// </summary>
        enum TaskStatus
        {
            NotAttempted,
            Attempted,
            Skipped,
            /// <summary>
            /// Means the task completed execution, and detected a failure. No retry should be attempted.
            /// </summary>
            Failed,
            /// <summary>
            /// Means the task successfully completed execution.
            /// </summary>
            Success
        }
    }
}
