/*
 * Runs an ordered list of tuning stages against an ITuningFunctions object and keeps the run
 * resumable across reboots by holding its progress in a serializable IAutoTuneState. Each Start
 * call compares the booted configuration with the expected one, restoring working values or
 * restarting the script on a mismatch. It then runs stages from State.CurrentStage until the
 * script ends, a stage asks for a reboot, a stop is requested or an error occurs. Logs, snapshots
 * and progress objects are pushed to subscribers through OnProgressUpdate and OnStageUpdate.
 * Script and State must be set before Start, and after deserialization RestorePostDeserialize must
 * supply the tuning functions again.
 */
namespace Intel.PerfTune.AutoTune
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Threading;
    using Intel.Utilities;
    using Intel.PerfTune.Instrumentation.Core;
    using Intel.PerfTune.CommonDefs;
    using Intel.PerfTune.RemotingBoundary2;
    using Intel.PerfTune.PluginShared;
    using Logger = Intel.PerfTune.Instrumentation.Core.Logger;
    
    /// <summary>
    /// Base engine whose serialized form holds only m_Quit, m_ATP, m_Script and m_State through the
    /// custom GetObjectData and protected constructor below. The tuning functions and the run flags
    /// are NonSerialized, so a deserialized engine has no tuning functions until
    /// RestorePostDeserialize is called, and its run flags start false.
    /// </summary>
    [Serializable]
    abstract class AbstractAutoTuneEngine : IAutoTuneScriptEngine, IDisposable, System.Runtime.Serialization.ISerializable
    {
        // This is public/static because AutoTuneNonTuning also needs to resume (after a reboot) back to
        // the point where it was before (note that even then and since tuning functions are stateless,
        // auto tune in progress knows that it can resume at the same point where it was after a reboot)
        public static void CopyWorkingValues(IDictionary<ItemId, IComparable> working_values, ITuningFunctions tuning_functions)
        {
            // Rebuilds working_values as the value each writable supported item will actually
            // hold. A setting that needs a reboot contributes its ValueOnBoot, the value that
            // takes effect after the next boot; any other writable setting contributes its live
            // Value. Read-only items are left out entirely. tuning_functions is dereferenced
            // without a check, so it must be non-null.
            if (working_values == null)
                throw new ArgumentNullException("working_values");

            // Clearing first makes the dictionary an exact mirror of the current settings. Without
            // it, Add would throw ArgumentException for any key that was already present from an
            // earlier fill.
            working_values.Clear();

            // no need to use try/catch since nothing inside throws an exception
            IList<ItemId> supported_items = tuning_functions.GetSupportedItemIds();
            foreach (ItemId itemId in supported_items)
            {
                IInitializedSetting parameter = tuning_functions.RetrieveParameter(itemId);
                if (parameter.IsValueWritable)
                {
                    if (parameter.IsRebootRequired)
                    {
                        working_values.Add(itemId, parameter.ValueOnBoot);
                    }
                    else
                    {
                        working_values.Add(itemId, parameter.Value);
                    }
                }
            }
        }


        /// <summary>
        /// Rebuilds expected_values as what each writable item should read after the next boot. The
        /// value is the tuning functions' last committed value when there is one, and otherwise the
        /// current live Value. For example, an item whose last committed value is 12 but which
        /// currently reads 10 is expected as 12. Read-only items are skipped. Start later hands
        /// this dictionary to BootingWithExpected.
        /// </summary>
        public static void CopyExpectedValuesOnReboot(IDictionary<ItemId, IComparable> expected_values, ITuningFunctions tuning_functions)
        {
            if (expected_values == null)
                throw new ArgumentNullException("expected_values");

            expected_values.Clear();

            // no need to use try/catch since nothing inside throws an exception
            IList<ItemId> supported_items = tuning_functions.GetSupportedItemIds();
            foreach (ItemId itemId in supported_items)
            {
                IInitializedSetting parameter = tuning_functions.RetrieveParameter(itemId);
                if (parameter.IsValueWritable)
                {
                    IComparable value_to_restore = tuning_functions.GetLastCommittedValue(itemId);
                    IComparable expected_value = value_to_restore == null ? parameter.Value : value_to_restore;
                    expected_values.Add(itemId, expected_value);
                }
            }
        }

        /// <summary>
        /// Rebuilds default_values with the SystemDefaultValue of every supported item. Unlike the
        /// two methods above, this includes read-only items as well as writable ones.
        /// </summary>
        public static void CopyDefaultValues(IDictionary<ItemId, IComparable> default_values, ITuningFunctions tuning_functions)
        {
            if (default_values == null)
                throw new ArgumentNullException("default_values");

            default_values.Clear();
            // no need to use try/catch since nothing inside throws an exception
            IList<ItemId> supported_items = tuning_functions.GetSupportedItemIds();
            foreach (ItemId itemId in supported_items)
            {
                IInitializedSetting parameter = tuning_functions.RetrieveParameter(itemId);                
                default_values.Add(itemId, parameter.SystemDefaultValue);
            }
        }

        /// <summary>
        /// The tuning functions are required because every snapshot, restore and post-condition
        /// check in Start goes through them.
        /// </summary>
        public AbstractAutoTuneEngine(ITuningFunctions functions)
        {
            if (functions == null) throw new ArgumentNullException("functions");
            m_TuningFunctions = functions;
        }

        /// <summary>
        /// Index into State.AutoTuningLog of the last entry written before the run was interrupted.
        /// The default of -1, and likewise 0, means Start treats the call as a fresh start and
        /// skips the idle-gap accounting.
        /// </summary>
        public int LastLogEntryBeforeResume
        {
            get { return m_LastLogEntryBeforeResume; }
            set { m_LastLogEntryBeforeResume = value; }
        }

        private int m_LastLogEntryBeforeResume = -1;

        /// <summary>
        /// Returns true only when every item in values matches the setting's current Value,
        /// compared numerically by its data type. It returns false at the first mismatch, in
        /// dictionary order, so items after that mismatch are never examined. An empty dictionary
        /// returns true.
        /// </summary>
        public static bool CheckValues(ITuningFunctions tuning_functions, IDictionary<ItemId, IComparable> values)
        {
            StringBuilder sb = new StringBuilder();
            foreach (ItemId itemId in values.Keys)
            {
                IInitializedDiscreteSetting setting = tuning_functions.RetrieveParameter(itemId) as IInitializedDiscreteSetting;
                if (null != setting)
                {
                    if (0 != TypeHelperFunctions.CompareNumericIComparable(setting.DataType, setting.Value, values[itemId]))
                    {
                        return false;
                    }
                }
                else
                {
                    // Any item whose setting is not an IInitializedDiscreteSetting cannot be
                    // compared numerically, so the whole check stops with AutoTuneException
                    // instead of returning a result.
                    sb.AppendFormat("Cannot check the state for {0} because it does not implement IInitializedDiscreteSetting.", itemId);
                    throw new AutoTuneException(sb.ToString());
                }
            }
            return true;
        }

        /// <summary>
        /// Asks the tuning functions whether the live configuration matches expected_values and
        /// returns that answer unchanged. It never alters settings; on a mismatch it only writes a
        /// Debug log entry for each differing item.
        /// </summary>
        public static bool BootingWithExpected(ICollection<uint> author_id,
            ITuningFunctions tuning_functions, IDictionary<ItemId, IComparable> expected_values, IAutoTuneState state)
        {
            IDictionary<ItemId, IComparable> different_values = null;
            // different_values is read only when the state is not aligned. The code relies on
            // IsAlignedToState filling it in that case.
            bool is_aligned = tuning_functions.IsAlignedToState(expected_values, out different_values);
            if (!is_aligned)
            {
                foreach (KeyValuePair<ItemId, IComparable> pair in different_values)
                {
                    if (expected_values.ContainsKey(pair.Key))
                    {
                        state.AddLogEntry(author_id, AutoTuneLogEntryTypes.Debug, string.Format("Warning: expected {0} instead of {1} for {2} after system reboot.",
                            expected_values[pair.Key], pair.Value, pair.Key));
                    }
                    else
                    {
                        // A differing item that was not in the expected set has no expected value
                        // to report, so it goes only to the trace log, not to the auto-tune log.
                        Logger.TraceWarn("Received an unexpected item from ITuningFunctions->IsAlignedToState: {0}", pair.Key);
                    }
                }
            }
            return is_aligned;
        }

        /// <summary>
        /// Applies restore_values through AlignToState and returns whether a reboot is needed for
        /// them to take effect. A false result from AlignToState is not returned to the caller; it
        /// becomes an InvalidOperationException after a trace error.
        /// </summary>
        public static bool RestoreExpectedValues(ICollection<uint> author_id, ITuningFunctions tuning_functions,
            IDictionary<ItemId, IComparable> restore_values, IAutoTuneState state, DelegateTaskProgressUpdate update_delegate)
        {
            IDictionary<ItemId, IComparable> changed_values = null;
            bool reboot_required = false;

            if (tuning_functions.AlignToState(restore_values, out reboot_required, out changed_values))
            {
                Logger.Trace("Expected system configuration restored, the following changes were made:");
                foreach (KeyValuePair<ItemId, IComparable> pair in changed_values)
                {
                    // Each changed item is traced by its non-reserved name together with the value
                    // it was set to.
                    Logger.Trace("-> {0}: {1}", ItemIdUtil.GetNonReservedName(pair.Key), pair.Value);
                }
                Logger.Trace("RebootRequired={0}", reboot_required);
            }
            else
            {
                const string err = "Restoring expected values did not succeed.";
                Logger.TraceError(err);
                throw new InvalidOperationException(err);
            }

            Logger.Trace("Restored system configuration to match most recent configuration that passed auto-tuning's stress testing.");

            return reboot_required;
        }

        /// <summary>
        /// Script is the ordered list of stages that Start runs by State.CurrentStage index.
        /// </summary>
        public IList<IAutoTuneStage> Script
        {
            get { return m_Script; }
            // The setter copies into a new List, so later edits to the caller's list do not change
            // the engine's script. Assigning null throws ArgumentNullException from the List
            // constructor.
            set { m_Script = new List<IAutoTuneStage>(value); }
        }

        public IAutoTuneState State
        {
            get { return m_State; }
            set { m_State = value; }
        }

        /// <summary>
        /// ProgressInfo holds the last AutoTuningProgress built by _HandleOnProgressUpdated. It
        /// stays null until the first progress update.
        /// </summary>
        public AutoTuningProgress ProgressInfo
        {
            get { return m_ATP; }
        }

        /// <summary>
        /// Sums the time left from start_index to the end of the script. A stage that has started
        /// contributes its EstimatedTimeRemaining, while an unstarted stage contributes its
        /// EstimatedTotalTime when that is known. Example: start_index 1, stage 1 started with 5
        /// minutes remaining and stage 2 unstarted with 20 minutes total gives 25 minutes. A
        /// start_index at or past Count returns zero.
        /// </summary>
        public virtual TimeSpan CalculateEstimatedScriptTuningTime(int start_index, IList<IAutoTuneStage> script)
        {
            TimeSpan total_remaining_time = new TimeSpan(0);
            for (int i = start_index; i < script.Count; i++)
            {
                if (script[i] != null)
                {
                    if (script[i].TimeStarted != null)
                    {
                        try
                        {
                            // A started stage whose EstimatedTimeRemaining is null makes .Value
                            // throw InvalidOperationException. That exception is caught and
                            // logged, and the stage adds nothing to the total.
                            total_remaining_time = total_remaining_time.Add(script[i].EstimatedTimeRemaining.Value);
                        }
                        catch (Exception e)
                        {
                            Logger.TraceError("AutoTune: Calculate Time Remaining : error acquiring remaining time for script StageIndex={0} TimeRemaining={1} [{2}].",
                                i, script[i].EstimatedTimeRemaining.HasValue ? script[i].EstimatedTimeRemaining.Value.ToString() : "null", script[i].Message);
                            Logger.TraceError("{0}", e.ToString());
                        }
                    }
                    else
                    {
                        if (script[i].EstimatedTotalTime != null)
                        {
                            try
                            {
                                total_remaining_time = total_remaining_time.Add(script[i].EstimatedTotalTime.Value);
                            }
                            catch (Exception e)
                            {
                                Logger.TraceError("AutoTune: Calculate Time Remaining : error acquiring total time for script StageIndex={0} TotalTime={1} [{2}].",
                                    i, script[i].EstimatedTotalTime.HasValue ? script[i].EstimatedTotalTime.Value.ToString() : "null", script[i].Message);
                                Logger.TraceError("{0}", e.ToString());
                            }
                        }
                    }
                }
                else
                {
                    // Null stages are logged and skipped, so they add nothing to the total.
                    Logger.TraceError("AutoTune: Calculate Time Remaining : null script stage {0}.", i);
                }
            }

            return total_remaining_time;
        }

        /// <summary>
        /// Writes one snapshot log entry, choosing SystemStateSnapshotOnNextBoot or
        /// SystemStateSnapshot from the flag. A null or empty snapshot writes nothing.
        /// </summary>
        protected void _AddLogEntrySystemSnapshot(SerializableDictionary<string, IComparable> snapshot, bool snapshot_on_next_boot)
        {
            if ((null != snapshot) && (0 < snapshot.Count))
            {
                string dict_string = GetSystemStateDictionaryString(snapshot, snapshot_on_next_boot);
                if (snapshot_on_next_boot)
                {
                    m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.SystemStateSnapshotOnNextBoot, dict_string);
                }
                else
                {
                    m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.SystemStateSnapshot, dict_string);
                }
            }
        }

        /// <summary>
        /// Formats a snapshot as one line, such as "Current System State:  [K1 = 3, K2 = null]".
        /// There are two spaces because the heading already ends in a space. Keys that equal the
        /// localized name of an ItemId come first, in enum order, so the line has a stable order.
        /// Any remaining keys follow in the dictionary's own order.
        /// </summary>
        public static string GetSystemStateDictionaryString(IDictionary<string, IComparable> dictionary, bool snapshot_on_next_boot)
        {
            StringBuilder sb = new StringBuilder();

            List<string> cat_keys = new List<string>(dictionary.Count);

            // first insert keys in the order defined by localized names
            string key;
            // Enum.GetValues returns members sorted by their underlying value. The Contains check
            // keeps a key from being listed twice when two ItemIds localize to the same string.
            foreach (ItemId itemId in Enum.GetValues(typeof(ItemId)))
            {
                key = ItemIdUtil.GetLocalizedItemIdString(itemId, false);
                if (dictionary.ContainsKey(key) && !cat_keys.Contains(key))
                {
                    cat_keys.Add(key);
                }
            }
            // the second insert any new keys that were not previously present
            if (cat_keys.Count < dictionary.Count)
            {
                // This second pass runs only when some snapshot keys matched no localized ItemId
                // name. Those keys are then appended after the ordered ones.
                foreach (string key_2 in dictionary.Keys)
                {
                    if (!cat_keys.Contains(key_2))
                    {
                        cat_keys.Add(key_2);
                    }
                }
            }
            // now output the string
            int i = 0;
            if (snapshot_on_next_boot)
            {
                sb.AppendFormat("{0} [", "Expected System State after reboot: ");
            }
            else
            {
                sb.AppendFormat("{0} [", "Current System State: ");
            }
            IComparable obj;
            foreach (string key_3 in cat_keys)
            {
                obj = dictionary[key_3];
                // The first entry gets no separator and each later one is prefixed with ", ". A
                // null value prints as the text "null".
                sb.AppendFormat("{0}{1} = {2}", i == 0 ? "" : ", ", key_3, obj != null ? obj.ToString() : "null");
                ++i;
            }
            sb.Append("]");
            return sb.ToString();
 
        }

        /// <summary>
        /// Writes a single TuningChangeSummary log entry that pairs each non-array item's start and
        /// end snapshot values. Both snapshots are keyed by ItemIdUtil.GetNonReservedName. An entry
        /// reads "name" (default=D): S =&gt; E, and it is listed even when S equals E. m_State and
        /// m_TuningFunctions must be set.
        /// </summary>
        protected void _AddLogEntryWhatChanged(IDictionary<string, IComparable> start, IDictionary<string, IComparable> end)
        {
            if (null == start) { throw new ArgumentNullException("start", "dictionary cannot be null"); }
            if (null == end) { throw new ArgumentNullException("end", "dictionary cannot be null"); }

            List<string> cats = new List<string>(start.Count);
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0} [", "Summary of auto tuning changes:");

            int i = 0;
            ItemType item_type;
            foreach (ItemId itemId in Enum.GetValues(typeof(ItemId)))
            {
                // item_type starts as Array, so an ItemId that GetItemType rejects with
                // ArgumentException is treated as an array and left out of the summary.
                item_type = ItemType.Array;
                try { item_type = ItemIdUtil.GetItemType(itemId); }
                catch (ArgumentException) { }
                if (item_type != ItemType.Array)
                {
                    string cat_key = ItemIdUtil.GetNonReservedName(itemId);

                    IComparable start_val = null;
                    IComparable end_val = null;

                    if (start.ContainsKey(cat_key)) start_val = start[cat_key];
                    if (end.ContainsKey(cat_key)) end_val = end[cat_key];

                    // cats keeps only the first ItemId for each name. A later ItemId that maps to
                    // the same name is ignored.
                    if (!cats.Contains(cat_key))
                    {
                        cats.Add(cat_key);

                        if ((null != start_val) && (null != end_val))
                        {
                            // An item is reported only when its default value is known. If the
                            // default is null, the item is left out and a trace error is written
                            // instead.
                            IComparable def = m_TuningFunctions.GetDefaultValue(itemId);
                            if (null != def)
                            {
                                sb.AppendFormat("{0}\"{1}\" ({2}={3}): {4} => {5}",
                                                i > 0 ? ", " : "",
                                                cat_key,
                                                "default",
                                                def.ToString(),
                                                start_val.ToString(),
                                                end_val.ToString());
                                ++i;
                            }
                            else
                            {
                                Logger.TraceError("Summary of changes error - default is null for \"{0}\".", cat_key);
                            }
                        }
                        else
                        {
                            // An item missing from both snapshots is silently skipped. An item
                            // present in just one of them is traced as an error and left out of
                            // the summary.
                            if (!(
                                 ((null == start_val) && (null == end_val)) ||
                                 ((null != start_val) && (null != end_val))
                                  ))
                            {
                                Logger.TraceError("Summary of changes error - something is null for \"{0}\". start_val={1} end_val={2}",
                                          cat_key,
                                          start_val != null ? start_val.ToString() : "null",
                                          end_val != null ? end_val.ToString() : "null");
                            }
                        }
                    }
                }
            }
            sb.AppendFormat("]", i);

            m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.TuningChangeSummary, sb.ToString());
            return;
        }


        /// <summary>
        /// Runs one pass of the tuning session and returns true for success, or false for failure,
        /// a stop, a critical error or no attempts remaining. It returns null when the pass ended
        /// undecided, which happens when a stage or a restore is waiting for a reboot. The caller
        /// then checks RebootRequested, reboots, and calls Start again on the persisted state.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1505:AvoidUnmaintainableCode")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        public virtual bool? Start()
        {
            Logger.Trace("AbstractAutoTuneEngine->Start... ENTER");

            // Both must be assigned before Start; any null here fails fast before the lock or the
            // run flags are touched.
            if (m_Script == null) throw new InvalidOperationException("Script must be non-null");
            if (m_State == null) throw new InvalidOperationException("State must be non-null");

            StringBuilder sb;

            SerializableDictionary<string, IComparable> start_state = null;

            TimeSpan Max3minutes = TimeSpan.Zero;
            TimeSpan TimeDelayAlreadyUsedByCurrentStage = TimeSpan.Zero;
            // On a resume, the time since the last log entry is charged to the run. A gap over 9
            // minutes adds the gap minus 7 minutes to TotalElapsedDelays and logs a warning, so a
            // 12-minute gap adds 5 minutes. A gap from 3 to 9 minutes credits a flat 3 minutes,
            // and a shorter gap credits nothing. The LastLogEntryBeforeResume index must be valid
            // in AutoTuningLog.
            if (LastLogEntryBeforeResume > 0)
            {
                double Max9Minutes = 9*60; // 9 Minutes
                double Warning7Minutes = 7*60; // 7 Minutes;
                TimeSpan time_since_last_action = (DateTime.Now - m_State.AutoTuningLog[LastLogEntryBeforeResume].TimeStamp);
                if (time_since_last_action > TimeSpan.FromSeconds(Max9Minutes))
                {
                    TimeDelayAlreadyUsedByCurrentStage = (time_since_last_action - TimeSpan.FromSeconds(Warning7Minutes));
                    m_State.TotalElapsedDelays += TimeDelayAlreadyUsedByCurrentStage;
                    m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.EngineInterrupts,
                        string.Format("WARNING: Auto tuning resumed after an extended period of not doing anything for {0} minutes. This usually happens because of a prolonged system hang or crash.", time_since_last_action.TotalMinutes));
                }
                else if (time_since_last_action >= TimeSpan.FromSeconds(3 * 60))
                {
                    // this should not happen but if it does it is because some configorations
                    // may take an extremly long time. On 3 min give them some reduced time
                    TimeDelayAlreadyUsedByCurrentStage = TimeSpan.FromSeconds(3 * 60);
                }
            }
            Logger.Trace("AbstractAutoTuneEngine->Start... Resume Warning Complete");
                
            // clear any existing progress/completion flags and set the started flag appropriately
            m_Lock.AcquireWriterLock(int.MaxValue);
            m_Quit = false;
            m_Started = true;
            m_StateWasAligned = false;
            m_Lock.ReleaseWriterLock();
            try
            {

            Logger.Trace("AbstractAutoTuneEngine->Start... Getting System State Snapshot");
            // get the current state before reboot
            start_state = m_TuningFunctions.GetSystemStateSnapshot(false);

            // A null SnapshotAtStart marks the first Start of a session; on any later Start it is
            // already set, so the call is treated as a resume. Only the first call stores the
            // baseline snapshot, logs the service version, pushes a progress update and waits 3
            // seconds before continuing.
            if (m_State.SnapshotAtStart == null)
            {
                m_State.SnapshotAtStart = start_state;
                m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.EngineInterrupts,
                    string.Format("Auto tuning scripting engine started (XTU Service Version {0}).", System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString()));
                ForceProgressUpdate(true);

                Thread.Sleep(3000);
            }
            else
            {
                m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.EngineInterrupts, "Auto tuning scripting engine resumed execution.");
            }
            _AddLogEntrySystemSnapshot(start_state, false);
            // start_state is cleared here so the check near the end of Start can tell whether an
            // end-of-run snapshot was taken during this call.
            start_state = null;

            Logger.Trace("AbstractAutoTuneEngine->Start... Checking Boot Alignment");
            // check current system state
            // if previous boot indicated an unstable configuration, restart auto-tune from the beginning
            // otherwise just restore a stable configuration after a potential unexpected boot
            bool? script_result = null;

            bool preseed_auto_tuning_restart = false;
            bool value_align_ok = false;

            // Read before the boot check. True means an earlier Start already restored the working
            // values and asked for a reboot. A mismatch on this boot would then mean the working
            // values themselves did not hold.
            bool is_reboot_after_restore = m_State.RestoreRebootRequested;
            m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.EngineInterrupts,
                string.Format("Comparing the system boot configuration with the expected boot configuration."));
            ForceProgressUpdate(false);
            // There are three outcomes. A boot with the expected values simply continues. A first
            // unexpected boot restores the working values. An unexpected boot right after such a
            // restore resets the whole session and uses up one attempt.
            if (!BootingWithExpected(AutoTuningHandler.TopLevelId, m_TuningFunctions, m_State.ExpectedValuesOnReboot, m_State))
            {
                // we did not boot with expected values
                // so we need to restore last stable configuration.
                
                if (!is_reboot_after_restore)
                {
                    // if this is not a reboot following a previously restored configuration:
                    //     restore stable values
                    m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.EngineInterrupts,
                        string.Format("The system booted with an unexpected configuration. Restoring the last known working configuration."));
                    ForceProgressUpdate(false);
                    
                    // restore previous stable
                    bool restore_reboot_required = RestoreExpectedValues(AutoTuningHandler.TopLevelId, m_TuningFunctions, m_State.WorkingValues, m_State, 
                        _HandleOnProgressUpdated);
                    // After the restore, the expected-after-reboot values are rebuilt from the
                    // tuning functions' last committed values. The next boot is then checked
                    // against the restored configuration instead of the one that failed.
                    CopyExpectedValuesOnReboot(m_State.ExpectedValuesOnReboot, m_TuningFunctions);
                    // When the restore itself needs a reboot, value_align_ok stays false. Because
                    // m_StateWasAligned is set just below, RebootRequested then reports this
                    // restore request, the stage loop is skipped, and Start returns null.
                    if (restore_reboot_required)
                    {
                        m_State.RestoreRebootRequested = true;
                        m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.Details,
                            string.Format("In order to continue auto tuning, system must reboot to restore some configuration settings."));
                    }
                    else
                    {
                        m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.Details,
                            string.Format("Configuration settings restored. No reboot required at this point."));
                        value_align_ok = true;
                    }
                    // m_StateWasAligned makes RebootRequested report only the restore's reboot
                    // request, not the current stage's, until the loop below clears it again.
                    m_Lock.AcquireWriterLock(int.MaxValue);
                    m_StateWasAligned = true;
                    m_Lock.ReleaseWriterLock();
                }
                else 
                {
                    m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.Details,
                        string.Format("Restarting auto tuning. A configuration that was thought to be stable is now considered unstable. This may be caused by unexpected heat build-up within the system's enclosure, by an unknown environmental issue, or by an unknown overclocking side-effect."));
                    ForceProgressUpdate(false);
                    // previous non-restored state was not stable
                    //     restart auto-tune from the beginning
                    m_State.Reset();

                    // check for tries remaining
                    preseed_auto_tuning_restart = m_State.AttemptsRemaining < 0;
                    // State.Reset has just decremented AttemptsRemaining, so the session stops
                    // once that count goes negative. A state constructed with 2 allowed attempts
                    // starts with 1 remaining. The first reset leaves 0 and the run continues, and
                    // the second leaves -1, which ends the session.
                    if (!preseed_auto_tuning_restart)
                    {
                        // copy the mirror state
                        CopyWorkingValues(m_State.WorkingValues, m_TuningFunctions);
                        CopyExpectedValuesOnReboot(m_State.ExpectedValuesOnReboot, m_TuningFunctions);
                        // reset the script
                        foreach (IAutoTuneStage stage in m_Script)
                        {
                            // Every stage is reset against the fresh state, so the script can run
                            // again from stage 0.
                            stage.Reset(m_State);
                        }
                        m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.Debug,
                            string.Format("Script has been successfully reset."));
                        // Start auto-tuning from the beginning
                        value_align_ok = true;
                    }
                    else
                    {
                        // no more attempts; stop the script
                        script_result = false;
                        // script_result is already false here, so the stage loop is skipped and
                        // Start records a failed completion below.
                        m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.EngineInterrupts,
                                                string.Format("Auto tuning scripting engine has stopped. No more attempts can be made for this auto tuning session."));
                    }
                }
            }
            else
            {
                m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.Debug,
                        string.Format("The system booted with the expected configuration values."));
                // A boot with the expected values settles any earlier restore reboot, so the flag
                // is cleared.
                m_State.RestoreRebootRequested = false;
                value_align_ok = true;
            }
            Logger.Trace("AbstractAutoTuneEngine->Start... Boot Alignment Check Complete");    

            ForceProgressUpdate(true);
            Logger.Trace("AbstractAutoTuneEngine->Start... Continue Auto-Tuning Execution");

            // continue unless no more attempts may be made
            if (!preseed_auto_tuning_restart)
            {
                // continue if a reboot is not required
                // or if voltage has been reverted to a working setting
                if (!RebootRequested || value_align_ok)
                {
                    // Clearing m_StateWasAligned lets RebootRequested report the current stage's
                    // own request again while the loop runs.
                    m_Lock.AcquireWriterLock(int.MaxValue);
                    m_StateWasAligned = false;
                    m_Lock.ReleaseWriterLock();
                        
                    m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.Debug,
                        string.Format("Configuration aligned as expected. Continue auto tuning."));
                    ForceProgressUpdate(true);

                    try
                    {
                        // run until told to quit
                        while (!m_Quit)
                        {
                            m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.Debug,
                                string.Format("Script not complete and reboot not requested. Continuing auto tuning process."));

                            // Running past the last stage ends the loop, and the completion block
                            // after the loop then decides the result.
                            if (m_State.CurrentStage >= m_Script.Count)
                            {
                                m_Quit = true;
                                m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.EngineInterrupts,
                                        string.Format("No more auto tuning stages to execute. Quitting auto tuning process."));
                            }

                            // run if not being asked to quit
                            if (!m_Quit)
                            {
                                // A stage that has already started is resumed even if a stop was
                                // requested. An unstarted stage is not begun once a stop is
                                // pending; the loop then reaches the stop handling at the bottom
                                // of the pass.
                                IAutoTuneStage stage = m_Script[m_State.CurrentStage];

                                // don't start a stage if we've been asked to stop and
                                // no work has been done in the stage.
                                if (stage.TimeStarted != null || !m_State.StopRequested)
                                {
                                    // The 1-based stage number is used for the ID and for log
                                    // text. AssignID runs only before a stage's first start, so a
                                    // resumed stage keeps the ID it was given before the reboot.
                                    uint tempStage = (uint)m_State.CurrentStage + 1;
                                    if (stage.TimeStarted == null)
                                    {
                                        stage.AssignID(AutoTuningHandler.TopLevelId, tempStage);
                                    }

                                    m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.Debug,
                                        string.Format("Attempting to execute auto tuning stage {0}.", tempStage));
                                    try
                                    {
                                        // Set the Delegate update so that we always update if the stage is still active.
                                        stage.OnTaskInfoUpdated += _HandleOnProgressUpdated;
                                        
                                        // The idle time worked out at the top of Start is added to
                                        // the remaining-time estimate of each stage that runs
                                        // during this call.
                                        if (TimeDelayAlreadyUsedByCurrentStage > TimeSpan.Zero)
                                        {
                                            stage.IncreaseTimeRemaining(TimeDelayAlreadyUsedByCurrentStage);
                                        }

                                        // The progress handler is attached only while Method runs,
                                        // so the stage's task updates reach OnProgressUpdate and
                                        // OnStageUpdate. If Method returns with the stage neither
                                        // done nor asking for a reboot, the next pass of the loop
                                        // calls it again.
                                        stage.Method(m_State);

                                        stage.OnTaskInfoUpdated -= _HandleOnProgressUpdated;

                                        m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.Debug,
                                            string.Format("Return from executing auto tuning stage {0} (stage is complete={1}).",
                                            tempStage, stage.IsStageDone));
                                    }
                                    catch (Exception e)
                                    {
                                        // The failure is recorded as critical and rethrown
                                        // wrapped. The catch around the loop then logs it again
                                        // and ends this pass without letting the exception out of
                                        // Start.
                                        m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.EngineInterrupts,
                                            string.Format("A non-recoverable error was encountered while attempting to run auto tuning stage {0}.", tempStage));
                                        m_State.CriticalErrorStopped = true;
                                        throw new AutoTuneException(string.Format("Unhandled exception while running Stage {0} (stage_index={1}).", AutoTuneConstants.FormatAuthorID(stage.ID), m_State.CurrentStage), e);
                                    }

                                    // A finished stage goes through post-condition checks before
                                    // CurrentStage moves on. Any check that fails throws, and the
                                    // outer catch records this as a critical error.
                                    if (stage.IsStageDone)
                                    {
                                        m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.Debug,
                                            string.Format("Auto tuning stage {0} has completed. Checking for post-condition errors.", m_State.CurrentStage));

                                        // some post condition checking
                                        if (stage.RebootRequested == true)
                                        {
                                            // A finished stage may not still ask for a reboot,
                                            // because the engine would move past it while a reboot
                                            // is pending.
                                            m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.Debug,
                                                "Auto tuning stage cannot request a reboot if the stage has completed.");
                                            throw new AutoTuneException("Stage cannot request a reboot if it is done.");
                                        }

                                        // cast to stage set if applicable and check a couple more post conditions
                                        IAutoTuneStageSet stage_set = stage as IAutoTuneStageSet;
                                        if (null != stage_set)
                                        {
                                            // For a stage that sets one item, the values must
                                            // agree with its outcome. Take Original 10 and
                                            // Requested 12. A successful stage must have
                                            // LastStable 12, and an unsuccessful one must have
                                            // LastStable 10. When Requested equals Original,
                                            // neither comparison can fail. In every case
                                            // LastStable must equal the setting's live Value.
                                            IInitializedSetting parameter = m_TuningFunctions.RetrieveParameter(stage_set.ItemId);

                                            if (true == stage_set.IsSuccessful)
                                            {
                                                if ((stage_set.RequestedValue.CompareTo(stage_set.OriginalValue) != 0) &&
                                                    (stage_set.LastStableValue.CompareTo(stage_set.RequestedValue) != 0))
                                                {
                                                    m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.Debug,
                                                        "Auto tuning stage cannot be successful if the last stable value for a setting does not match the requested value.");
                                                    throw new AutoTuneException("Stage cannot be successful if LastStableValue != RequestedValue");
                                                }
                                            }
                                            else
                                            {
                                                if ((stage_set.RequestedValue.CompareTo(stage_set.OriginalValue) != 0) &&
                                                    (stage_set.LastStableValue.CompareTo(stage_set.OriginalValue) != 0))
                                                {
                                                    m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.Debug,
                                                        "Auto tuning stage cannot be unsuccessful if something was changed.");
                                                    throw new AutoTuneException("Stage cannot be unsuccessful if something changed");
                                                }
                                            }

                                            if (stage_set.LastStableValue.CompareTo(parameter.Value) != 0)
                                            {
                                                m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.Debug,
                                                    "Auto tuning stage cannot be done if the last stable value is not equal to the current configuration value.");
                                                throw new AutoTuneException("Stage cannot be done if LastStableValue is not the same as the current setting's value.");
                                            }
                                        }

                                        if (null != OnStageUpdate)
                                        {
                                            try
                                            {
                                                // The stage argument is null and the author is the
                                                // top-level ID. safe_to_save is true because a stage
                                                // boundary is a consistent point at which
                                                // subscribers can persist the state.
                                                OnStageUpdate(this, null, AutoTuningHandler.TopLevelId, true);
                                            }
                                            catch (Exception e)
                                            {
                                                m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.EngineInterrupts,
                                                    string.Format("A non-recoverable error was encountered while attempting to run auto tuning stage {0}.", AutoTuneConstants.FormatAuthorID(stage.ID)));
                                                throw new AutoTuneException(string.Format("Unhandled exception while calling OnStageUpdate during Stage {0}.", AutoTuneConstants.FormatAuthorID(stage.ID)), e);
                                            }
                                        }

                                        // A failed critical stage ends the session. Jumping
                                        // CurrentStage to Count makes the completion block after
                                        // the loop run, and it then sees the failed stage. The
                                        // state's writer lock guards the CurrentStage change.
                                        if (!stage.IsSuccessful && stage.IsCritical)
                                        {
                                            m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.Details,
                                                "Auto-tune failure detected: critical stage marked as failed.");
                                            m_Quit = true;
                                            m_State.Lock();
                                            m_State.CurrentStage = m_Script.Count;
                                            m_State.UnLock();
                                        }

                                        if (!m_Quit)
                                        {
                                            // Only a stage that finished without ending the
                                            // session advances CurrentStage. The next pass of the
                                            // loop then picks up the following stage.
                                            m_State.Lock();
                                            ++m_State.CurrentStage;
                                            m_State.UnLock();
                                        }
                                    }
                                    else if (stage.RebootRequested)
                                    {
                                        // An unfinished stage that asks for a reboot ends the loop
                                        // with script_result still null. RebootRequested then
                                        // returns true because of this stage's flag.
                                        m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.Details,
                                            "The current tuning stage has requested a reboot.");
                                        m_Quit = true;
                                    }
                                }
                            }

                            // The stop flag is checked on every pass. _RestoreStateAtStart records
                            // whether putting the start configuration back needs a reboot, and
                            // RebootRequested reports that result.
                            if (m_State.StopRequested)
                            {
                                m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.EngineInterrupts,
                                    "The auto tuning script has encountered a user-requested stop.");
                                m_Quit = true;
                                _RestoreStateAtStart(); // will reboot if required.
                            }

                            // A progress update with safe_to_save true ends each pass, so
                            // subscribers can persist the state after every step.
                            ForceProgressUpdate(true);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception from the loop, including the post-condition
                        // AutoTuneExceptions, ends up here. It is logged with the 1-based stage
                        // number and marks CriticalErrorStopped, which later forces a false
                        // result.
                        sb = new StringBuilder();
                        sb.AppendFormat("A non-recoverable error was encountered while attempting to run auto tuning stage {0}.", m_State.CurrentStage + 1);
                        sb.AppendFormat(" ({0})", e.ToString());
                        m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.EngineInterrupts, sb.ToString());
                        m_State.CriticalErrorStopped = true;
                    }

                    // Reached only when every stage has been passed and no earlier branch decided
                    // the result. The run succeeds only if each non-optional stage succeeded, so a
                    // failed optional stage does not change a true result. The end snapshot and
                    // the change summary are written here.
                    if ((m_State.CurrentStage >= m_Script.Count) && (null == script_result))
                    {
                        bool any_stage_failed = false;
                        foreach (IAutoTuneStage stage in m_Script)
                        {
                            if (!stage.IsSuccessful && !stage.IsOptional) { any_stage_failed = true; break; }
                        }
                        script_result = !any_stage_failed;

                        start_state = m_TuningFunctions.GetSystemStateSnapshot(false);
                        m_State.SnapshotAtEnd = start_state;
                        _AddLogEntrySystemSnapshot(start_state, false);
                        _AddLogEntryWhatChanged(m_State.SnapshotAtStart, m_State.SnapshotAtEnd);

                        if (true == script_result)
                        {
                            m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.EngineInterrupts,
                                string.Format("The auto tuning has completed with a success."));
                        }
                        else
                        {
                            m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.EngineInterrupts,
                                string.Format("The automated tuning script completed but failed."));
                        }
                    }

                    // A stop that was requested overrides any result with false and is marked as
                    // handled.
                    if (m_State.StopRequested)
                    {
                        script_result = false;
                        m_State.StopRequestedDone = true;
                    }

                    if (m_State.CriticalErrorStopped)
                    {
                        script_result = false;
                    }

                    // When no end snapshot was taken in this call, for example because the run
                    // paused for a reboot, both the live state and the expected state after the
                    // next boot are logged.
                    if (start_state == null)
                    {
                        start_state = m_TuningFunctions.GetSystemStateSnapshot(false);
                        _AddLogEntrySystemSnapshot(start_state, false);

                        start_state = m_TuningFunctions.GetSystemStateSnapshot(true);
                        _AddLogEntrySystemSnapshot(start_state, true);
                    }
                }
            }

            Logger.Trace("AbstractAutoTuneEngine->Start... Script Execution Completed");

            // Completion data is written only once a result exists. A non-null TimeScriptCompleted
            // is also what turns progress.InProgress false.
            if (null != script_result)
            {
                m_State.TimeScriptCompleted = DateTime.Now;
                m_State.StateAtCompletion = m_TuningFunctions.GetCurrentStateProfile();
                m_State.AutoTuneSuccess = script_result.Value;
                // once the list of steps are completed, log the closing state information.
                Logger.Trace("Auto Tune Engine processing has completed and is going to exit.");
            }

            ForceProgressUpdate(true);
            Logger.Trace("AbstractAutoTuneEngine->Start... EXIT");
            return script_result;
            }
            finally
            {
                // Start holds the writer lock only for this flag. Dispose, which is polling
                // m_Started, can then finish.
                m_Lock.AcquireWriterLock(int.MaxValue);
                try
                {
                    m_Started = false;
                }
                finally
                {
                    m_Lock.ReleaseWriterLock();
                }
            }
        }

        protected virtual void _RestoreStateAtStart()
        {
            // The returned flag is kept so RebootRequested can ask for a reboot when restoring the
            // start configuration after a stop needs one.
            m_StopRestoreRebootRequested = m_TuningFunctions.RestoreStateAtStart(m_State);
        }

        /// <summary>
        /// Rebuilds the progress object and raises OnProgressUpdate, then OnStageUpdate. A null
        /// sender ID is replaced by the top-level ID. m_LockUpdater makes updates from stage events
        /// and from the engine run one at a time, and subscribers are called while that lock is
        /// held.
        /// </summary>
        protected void _HandleOnProgressUpdated(IAutoTuneStage sender_stage, ICollection<uint> sender_id, bool safe_to_save)
        {
            Logger.Trace("AbstractAutoTuneEngine->_HandleOnProgressUpdated... ENTER");

            lock (m_LockUpdater)
            {
                // always update our progress object
                m_ATP = _GetAutoTuningProgress();
                Logger.Trace("AbstractAutoTuneEngine->_HandleOnProgressUpdated... Calling OnProgressUpdate");
                if (null != OnProgressUpdate)
                {
                    OnProgressUpdate(this, m_ATP);
                }
                Logger.Trace("AbstractAutoTuneEngine->_HandleOnProgressUpdated... Calling OnStageUpdate");
                if (null != OnStageUpdate)
                {
                    if (null != sender_id)
                    {
                        OnStageUpdate(this, sender_stage, sender_id, safe_to_save);
                    }
                    else
                    {
                        OnStageUpdate(this, sender_stage, AutoTuningHandler.TopLevelId, safe_to_save);
                    }
                }
            }
            Logger.Trace("AbstractAutoTuneEngine->_HandleOnProgressUpdated... EXIT");
            return;
        }

        public void ForceProgressUpdate(bool safe_to_save)
        {
            // Raises the same events as a stage update, with no stage and the top-level ID as the
            // author.
            _HandleOnProgressUpdated(null, AutoTuningHandler.TopLevelId, safe_to_save);
        }

        /// <summary>
        /// Only asks for a stop; Start sees the flag at the end of its current pass. Only the first
        /// call pushes a progress update, so repeated calls cause no extra events. With no State
        /// assigned, nothing happens.
        /// </summary>
        public virtual void Stop()
        {
            bool do_callback = false;
            Logger.Trace("AbstractAutoTuneEngine->Stop... ENTER");
            m_Lock.AcquireWriterLock(int.MaxValue);
            try
            {
                if (null != m_State)
                {
                    if (!m_State.StopRequested)
                    {
                        m_State.StopRequested = true;
                        do_callback = true;
                    }
                }
            }
            finally
            {
                m_Lock.ReleaseWriterLock();
            }

            Logger.Trace("AbstractAutoTuneEngine->Stop... Calling ForceProgressUpdate");
            if (do_callback)
            {
                ForceProgressUpdate(true);
            }
            Logger.Trace("AbstractAutoTuneEngine->Stop... EXIT");
        }


        /// <summary>
        /// Decided in this order. There is no reboot with no script or once all stages are passed.
        /// There is one when the post-stop restore needs it. There is none when the current stage
        /// is null. While m_StateWasAligned is set, only the restore's request counts. Otherwise a
        /// request from either the current stage or the restore counts. m_State must be set
        /// whenever m_Script is.
        /// </summary>
        public bool RebootRequested
        {
            get
            {
                Logger.Trace("AbstractAutoTuneEngine->get_RebootRequested... ENTER");

                m_Lock.AcquireReaderLock(int.MaxValue);
                try
                {
                    if (m_Script == null) return false;

                    // if the engine is out of stages, and you've handled the restore state already. (last pass through SCRIPT)
                    //      return NO reboot!
                    if (m_State.CurrentStage >= m_Script.Count) return false;

                    if (m_StopRestoreRebootRequested == true)
                    {
                        return true;
                    }

                    if (m_Script[m_State.CurrentStage] == null) return false;

                    if (m_StateWasAligned)
                        // current state has queued up (or not!) a reboot after alignment; but we should let
                        // original stage do any work/checks that might exist before notifying anybody of reboot
                        return m_State.RestoreRebootRequested;
                    else return m_Script[m_State.CurrentStage].RebootRequested || m_State.RestoreRebootRequested;
                }
                finally
                {
                    m_Lock.ReleaseReaderLock();
                }
            }
        }

        public ITuningFunctions TuningFunctions
        {
            get { return m_TuningFunctions; }
        }

        // these fields are not automatically serialized and need to be restored by the client
        // once the object has been received on the client side
        public void RestorePostDeserialize(ITuningFunctions tuning_functions)
        {
            // restore the tuning functions
            this.m_TuningFunctions = tuning_functions;

            // restore each of the scripted sub-objects
            int count = m_Script.Count;
            // Must run after deserialization and before Start, since the tuning functions are not
            // serialized. m_Script must be non-null. Each stage that implements
            // IAutoTuneStageRestorable is given the tuning functions too.
            for (int i = 0; i < count; ++i)
            {
                IAutoTuneStageRestorable restorable = m_Script[i] as IAutoTuneStageRestorable;
                if (null != restorable)
                {
                    restorable.RestoreState(tuning_functions);
                }
            }
        }

        /// <summary>
        /// Serializable session state. It holds the current stage index, the original, working and
        /// expected-after-reboot values, the attempt count, the stop and error flags, the snapshots
        /// and the log that Start writes to across reboots.
        /// </summary>
        [Serializable]
        public class StateObject : IAutoTuneState, System.Runtime.Serialization.ISerializable
        {
            public string AutoTuneSessionId { get; set; }

            public IAutoTuneInput AutoTuneInput { get; set; }

            public bool AutoTuneSuccess { get; set; }

            public SerializableDictionary<string, IComparable> SnapshotAtStart
            {
                get { return m_SnapshotAtStart; }
                set { m_SnapshotAtStart = value; }
            }

            public SerializableDictionary<string, IComparable> SnapshotAtEnd 
            { 
                get { return m_SnapshotAtEnd; } 
                set { m_SnapshotAtEnd = value; } 
            }

            public IProfile StateAtStart { get; set; }

            public IProfile StateAtCompletion { get; set; }

            public bool CriticalErrorStopped
            {
                get { return m_CriticalErrorStopped; }
                set { m_CriticalErrorStopped = value; }
            }

            public DateTime? TimeScriptCompleted
            {
                get { return m_TimeDone; }
                set { m_TimeDone = value; }
            }

            public bool StopRequested
            {
                get { return m_StopRequested; }
                set { m_StopRequested = value; }
            }

            public bool StopRequestedDone
            {
                get { return m_StopRequestedDone; }
                set { m_StopRequestedDone = value; }
            }

            public DateTime TimeStarted
            {
                get { return m_TimeStarted; }
                set { m_TimeStarted = value; }
            }

            public IList<object[]> StageArguments
            {
                get { return m_StageArguments; }
            }

            public int CurrentStage
            {
                get { return m_CurrentStage; }
                set { m_CurrentStage = value; }
            }

            public IDictionary<ConstraintTypes, IComparable> Constraints
            {
                get { return m_Constraints; }
            }

            public IDictionary<ItemId, IComparable> OriginalValues
            {
                get { return m_OriginalValues; }
            }

            public IDictionary<ItemId, IComparable> WorkingValues
            {
                get { return m_WorkingValues; }
            }

            public IDictionary<ItemId, IComparable> ExpectedValuesOnReboot
            {
                get { return m_ExpectedValuesOnReboot; }
            }

            public IDictionary<string, object> CustomData
            {
                get { return m_CustomData; }
            }

            public bool RestoreRebootRequested
            {
                get { return m_RestoreRebootRequested; }
                set { m_RestoreRebootRequested = value; }
            }

            public int TotalAllowedAttempts
            {
                get { return m_TotalAllowedAttempts; }
            }

            public int AttemptsRemaining
            {
                get { return m_AttemptsRemaining; }
            }

            public TimeSpan TotalElapsedDelays
            {
                get { return m_TotalElapsedDelays; }
                set { m_TotalElapsedDelays = value; }
            }

            /// <summary>
            /// Starts the session over from stage 0 with empty value dictionaries and no pending
            /// restore reboot, and uses up one attempt. The log, the start snapshot, the session
            /// ID, the stop flags and the accumulated delays are kept.
            /// </summary>
            public virtual void Reset()
            {
                m_Constraints = new SerializableDictionary<ConstraintTypes, IComparable>();
                m_CurrentStage = 0;
                m_CustomData = new SerializableDictionary<string, object>();
                m_StageArguments = new List<object[]>();
                m_OriginalValues = new SerializableDictionary<ItemId, IComparable>();
                m_WorkingValues = new SerializableDictionary<ItemId, IComparable>();
                m_ExpectedValuesOnReboot = new SerializableDictionary<ItemId, IComparable>();
                m_RestoreRebootRequested = false;
                --m_AttemptsRemaining;
                m_SnapshotAtEnd = null; // the status at the end is now invalid
            }

            public AutoTuneSessionFlags SessionFlags { get; private set; }

            public void SetSessionFlag(AutoTuneSessionFlags flag)
            {
                // Flags are combined with bitwise OR, so they only accumulate; nothing here clears
                // one.
                SessionFlags |= flag;
            }

            /// <summary>
            /// NonSerialized, but field initializers also run in the deserialization constructor,
            /// so a deserialized state still gets a fresh lock.
            /// </summary>
            [NonSerialized]
            protected ReaderWriterLock m_Lock = new ReaderWriterLock();
            /// <summary>
            /// Writer-lock pair that Start uses around changes to CurrentStage.
            /// </summary>
            public void Lock() { m_Lock.AcquireWriterLock(int.MaxValue); }
            public void UnLock() { m_Lock.ReleaseWriterLock(); }

            public List<IAutoTuneLogItem> AutoTuningLog { get { return m_AutoTuningLog; } }
            public void AddLogEntry(ICollection<uint> author_id, AutoTuneLogEntryTypes entry_type, string text)
            {
                // The author ID is copied into a new list, so later changes to the caller's
                // collection do not alter logged entries. The text is also written to the trace
                // log with an [AT-LOG] prefix.
                AutoTuneLogItem entry = new AutoTuneLogItem();
                entry.Author = new List<uint>(author_id);
                entry.TimeStamp = DateTime.Now;
                entry.Text = text;
                AutoTuningLog.Add(entry);
                string log_text = entry.Text;
                Logger.Trace("[AT-LOG]{0}", log_text);
            }

            protected List<IAutoTuneLogItem> m_AutoTuningLog = new List<IAutoTuneLogItem>();
            protected int m_AttemptsRemaining;
            protected SerializableDictionary<ConstraintTypes, IComparable> m_Constraints;
            protected int m_CurrentStage;
            protected SerializableDictionary<string, object> m_CustomData;
            protected bool m_RestoreRebootRequested;
            protected List<object[]> m_StageArguments;
            protected int m_TotalAllowedAttempts;
            private DateTime m_TimeStarted;
            private DateTime? m_TimeDone = null;
            private bool m_StopRequested = false;
            private bool m_StopRequestedDone = false;
            private bool m_CriticalErrorStopped = false;
            private TimeSpan m_TotalElapsedDelays = TimeSpan.FromTicks(0);
            private SerializableDictionary<string, IComparable> m_SnapshotAtStart;
            private SerializableDictionary<string, IComparable> m_SnapshotAtEnd;
            protected SerializableDictionary<ItemId, IComparable> m_OriginalValues;
            protected SerializableDictionary<ItemId, IComparable> m_WorkingValues;
            protected SerializableDictionary<ItemId, IComparable> m_ExpectedValuesOnReboot;

            #region Serialization/Deserialization

            /// <summary>
            /// Each key must match a name written by GetObjectData below; a field added to one
            /// method without the other fails deserialization or loses data.
            /// </summary>
            protected StateObject(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            {
                m_AttemptsRemaining = info.GetInt32("m_AttemptsRemaining");
                m_Constraints = (SerializableDictionary<ConstraintTypes, IComparable>)info.GetValue("m_Constraints", typeof(SerializableDictionary<ConstraintTypes, IComparable>));
                m_CurrentStage = (int)info.GetValue("m_CurrentStage", typeof(int));
                m_CustomData = (SerializableDictionary<string, object>)info.GetValue("m_CustomData", typeof(SerializableDictionary<string, object>));
                m_RestoreRebootRequested = info.GetBoolean("m_RestoreRebootRequested");
                m_StageArguments = (List<object[]>)info.GetValue("m_StageArguments", typeof(List<object[]>));
                m_TotalAllowedAttempts = info.GetInt32("m_TotalAllowedAttempts");
                m_OriginalValues = (SerializableDictionary<ItemId, IComparable>)info.GetValue("m_OriginalValues", typeof(SerializableDictionary<ItemId, IComparable>));
                m_WorkingValues = (SerializableDictionary<ItemId, IComparable>)info.GetValue("m_WorkingValues", typeof(SerializableDictionary<ItemId, IComparable>));
                m_ExpectedValuesOnReboot = (SerializableDictionary<ItemId, IComparable>)info.GetValue("m_ExpectedValuesOnReboot", typeof(SerializableDictionary<ItemId, IComparable>));
                m_AutoTuningLog = (List<IAutoTuneLogItem>)info.GetValue("m_AutoTuningLog", typeof(List<IAutoTuneLogItem>));
                m_TimeStarted = (DateTime)info.GetValue("m_TimeStarted", typeof(DateTime));
                m_TimeDone = (DateTime?)info.GetValue("m_TimeDone", typeof(DateTime?));
                m_StopRequested = (bool)info.GetBoolean("m_StopRequested");
                m_StopRequestedDone = (bool)info.GetBoolean("m_StopRequestedDone");
                m_SnapshotAtStart = (SerializableDictionary<string, IComparable>)info.GetValue("m_SnapshotAtStart", typeof(SerializableDictionary<string, IComparable>));
                m_SnapshotAtEnd = (SerializableDictionary<string, IComparable>)info.GetValue("m_SnapshotAtEnd", typeof(SerializableDictionary<string, IComparable>));
                m_TotalElapsedDelays = (TimeSpan)info.GetValue("m_TotalElapsedDelays", typeof(TimeSpan));

                this.AutoTuneSessionId = (string)info.GetValue("AutoTuneSessionId", typeof(string));
                this.AutoTuneInput = (IAutoTuneInput)info.GetValue("AutoTuneInput", typeof(IAutoTuneInput));
                this.AutoTuneSuccess = (bool)info.GetValue("AutoTuneSuccess", typeof(bool));
                this.StateAtStart = (IProfile)info.GetValue("StateAtStart", typeof(IProfile));
                this.StateAtCompletion = (IProfile)info.GetValue("StateAtCompletion", typeof(IProfile));
                this.SessionFlags = (AutoTuneSessionFlags)info.GetValue("SessionFlags", typeof(AutoTuneSessionFlags));
            }

            /// <summary>
            /// Writes every persisted field under its own name. The NonSerialized lock is not
            /// written.
            /// </summary>
            public virtual void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            {
                info.AddValue("m_AttemptsRemaining", m_AttemptsRemaining);
                info.AddValue("m_Constraints", m_Constraints);
                info.AddValue("m_CurrentStage", m_CurrentStage);
                info.AddValue("m_CustomData", m_CustomData);
                info.AddValue("m_RestoreRebootRequested", m_RestoreRebootRequested);
                info.AddValue("m_StageArguments", m_StageArguments);
                info.AddValue("m_TotalAllowedAttempts", m_TotalAllowedAttempts);
                info.AddValue("m_OriginalValues", m_OriginalValues);
                info.AddValue("m_WorkingValues", m_WorkingValues);
                info.AddValue("m_ExpectedValuesOnReboot", m_ExpectedValuesOnReboot);
                info.AddValue("m_AutoTuningLog", m_AutoTuningLog);
                info.AddValue("m_TimeStarted", m_TimeStarted);
                info.AddValue("m_TimeDone", m_TimeDone);
                info.AddValue("m_StopRequested", m_StopRequested);
                info.AddValue("m_StopRequestedDone", m_StopRequestedDone);
                info.AddValue("m_SnapshotAtStart", m_SnapshotAtStart);
                info.AddValue("m_SnapshotAtEnd", m_SnapshotAtEnd);
                info.AddValue("m_TotalElapsedDelays", m_TotalElapsedDelays);

                info.AddValue("AutoTuneSessionId", AutoTuneSessionId);
                info.AddValue("AutoTuneInput", AutoTuneInput);
                info.AddValue("AutoTuneSuccess", AutoTuneSuccess);
                info.AddValue("StateAtStart", StateAtStart);
                info.AddValue("StateAtCompletion", StateAtCompletion);
                info.AddValue("SessionFlags", SessionFlags);
            }
            #endregion

            protected virtual void InitStateObject(IAutoTuneInput profile)
            {
                // Reset also uses up an attempt, which is why the constructor sets the attempt
                // count before calling this.
                Reset();
                this.AutoTuneInput = profile;
            }

            public StateObject(IAutoTuneInput profile, ITuningFunctions tuning_functions, int total_attempts_allowed)
            {
                // Because InitStateObject calls Reset, a new state has one attempt fewer than
                // allowed. With total_attempts_allowed 1, the count starts at 0, and the first
                // unstable restart makes it -1, which stops the session.
                m_TotalAllowedAttempts = m_AttemptsRemaining = total_attempts_allowed;
                InitStateObject(profile);
                AutoTuneSessionId = Guid.NewGuid().ToString();
                // Original and working values both start as the current writable values. The
                // expected-after-reboot values come from the last committed values, so the first
                // boot check has a baseline to compare against.
                AbstractAutoTuneEngine.CopyWorkingValues(OriginalValues, tuning_functions);
                AbstractAutoTuneEngine.CopyWorkingValues(WorkingValues, tuning_functions);
                AbstractAutoTuneEngine.CopyExpectedValuesOnReboot(ExpectedValuesOnReboot, tuning_functions);
            }
        }

        #region State and Progress Info

        // protected fields
        [NonSerialized]
        protected bool m_Disposed = false;
        /// <summary>
        /// Set by _RestoreStateAtStart after a stop, and read by RebootRequested ahead of any stage
        /// request.
        /// </summary>
        [NonSerialized]
        protected bool m_StopRestoreRebootRequested = false;

        protected List<IAutoTuneStage> m_Script;
        protected IAutoTuneState m_State;
        /// <summary>
        /// Tells the stage loop in Start to finish after the current pass. Unlike the flags around
        /// it, it is serialized with the engine.
        /// </summary>
        protected bool m_Quit = false;
        [NonSerialized]
        protected bool m_Started = false;
        /// <summary>
        /// True between a boot restore and the start of the stage loop; while it is set,
        /// RebootRequested reports only the restore's request.
        /// </summary>
        [NonSerialized]
        protected bool m_StateWasAligned = false;

        // we may not need to serialize this field
        [NonSerialized]
        protected ITuningFunctions m_TuningFunctions;

        #endregion

        #region Internal/Private functions and fields

        protected void _OnTuningFunctionDone(object set_to_signaled)
        {
            // The callback state must be a ManualResetEvent, which is set to wake the thread
            // waiting on it; any other object makes the cast throw InvalidCastException.
            ManualResetEvent mre = (ManualResetEvent)set_to_signaled;
            mre.Set();
        }

        /// <summary>
        /// Builds a progress snapshot from the state and the current stage. An exception anywhere
        /// in the try block, including the consistency checks, is logged, and the fields not yet
        /// filled keep their defaults. The finally block always sets InProgress, Cancelled and a
        /// copy of the log.
        /// </summary>
        protected AutoTuningProgress _GetAutoTuningProgress()
        {
            AutoTuningProgress progress = new AutoTuningProgress();

            Logger.Trace("AbstractAutoTuneEngine->_GetAutoTuningProgress... ENTER");

            try
            {
                progress.TimeConstructed = DateTime.Now;
                progress.TimeScriptStarted = m_State.TimeStarted;
                progress.CurrentStageIndex = m_State.CurrentStage;

                List<string> stage_descriptions = new List<string>(m_Script.Count);
                foreach (IAutoTuneStage stage in m_Script)
                {
                    stage_descriptions.Add(stage.Message);
                }

                progress.StageDescriptions = stage_descriptions.AsReadOnly();
                progress.TotalElapsedDelays = m_State.TotalElapsedDelays;

                if (m_State.CurrentStage < m_Script.Count)
                {
                    // get other current task info
                    progress.CurrentTaskIndexOfStage = m_Script[m_State.CurrentStage].TaskIndex;
                    progress.KnownTaskDescriptions = m_Script[m_State.CurrentStage].KnownTaskDescriptions;
                    progress.EstimatedTotalTaskCount = m_Script[m_State.CurrentStage].EstimatedTotalTaskCount;

                    // the following is being violated by BOOT, BIOS... which have estimates of 1
                    // but may get interrupted... causing the KnownTaskDescriptions.Count not == Estimated
                    if (progress.KnownTaskDescriptions.Count > progress.EstimatedTotalTaskCount)
                    {
                        throw new ApplicationException("progress.KnownTaskDescriptions.Count must be <= progress.EstimatedTotalTaskCount");
                    }

                    if (progress.CurrentTaskIndexOfStage > progress.KnownTaskDescriptions.Count)
                    {
                        throw new ApplicationException("progress.CurrentTaskIndexOfStage must be <= progress.KnownTaskDescriptions.Count");
                    }
                }
                else
                {
                    // get defaults
                    progress.CurrentTaskIndexOfStage = -1;
                    progress.KnownTaskDescriptions = new List<string>().AsReadOnly();
                    progress.EstimatedTotalTaskCount = progress.KnownTaskDescriptions.Count;
                }

                // This estimate includes the current stage, while the one below starts at the next
                // stage and so leaves the current stage out.
                progress.EstimatedScriptTimeRemaining = CalculateEstimatedScriptTuningTime(m_State.CurrentStage, m_Script);
                progress.EstimatedStageTimeRemaining =
                    (m_State.CurrentStage < m_Script.Count ) && (m_State.CurrentStage >= 0) &&
                    (m_Script[m_State.CurrentStage].EstimatedTimeRemaining != null) ?
                    m_Script[m_State.CurrentStage].EstimatedTimeRemaining.Value :
                    new TimeSpan(0);
                progress.TimeStageStarted = 
                    ((m_State.CurrentStage >= m_Script.Count) || (m_State.CurrentStage < 0)) ?
                    null : m_Script[m_State.CurrentStage].TimeStarted;

                if ((m_State.CurrentStage < m_Script.Count) && (m_State.CurrentStage >= 0))
                {
                    IAutoTuneStage stage = m_Script[m_State.CurrentStage];
                    progress.TimeStageStarted = stage.TimeStarted;
                    // Stage and task start times and the innermost unfinished task's elapsed and
                    // total times come from the current stage. They are zero or null once every
                    // stage has been passed.
                    progress.TimeTaskStarted = stage.GetTaskTimeStarted(stage.TaskIndex);
                    stage.GetCompletionInfoMostInnerUnCompletedTask(out progress.TimeElapsedMostInnerNonCompletedTask, out progress.TimeTotalMostInnerNonCompletedTask);
                }
                else
                {
                    progress.TimeStageStarted = null;
                    progress.TimeTaskStarted = null;
                    progress.TimeElapsedMostInnerNonCompletedTask = progress.TimeTotalMostInnerNonCompletedTask = TimeSpan.FromTicks(0);
                }

                // ==========================
                #region ESTIMATED COMPLETION: AT STAGE TIME
                // what is the estimated amount of time remaining based on the completion of the current stage
                progress.EstimatedScriptTimeRemainingAtStageComplete =
                    CalculateEstimatedScriptTuningTime(m_State.CurrentStage + 1, m_Script);
                #endregion
                // ==========================

                // ==========================
                #region ESTIMATED COMPLETION: AT TASK TIME (within tuning stage)
                // what is the estimated amount of time remaining based on the completion of the current task
                progress.EstimatedStageTimeRemainingAtTaskComplete = new TimeSpan(0);
                if ((m_State.CurrentStage < m_Script.Count) && (m_State.CurrentStage >= 0))
                {
                    IAutoTuneStage stage = m_Script[m_State.CurrentStage];
                    if ((stage.TaskIndex >= 0) && (stage.TaskIndex < stage.KnownTaskDescriptions.Count))
                    {
                        // Adds up the tasks after the current one. With TaskIndex 1 and four known
                        // tasks, the total is GetTaskTime(2) + GetTaskTime(3).
                        for (int i = stage.TaskIndex + 1; i < stage.KnownTaskDescriptions.Count; i++)
                        {
                            progress.EstimatedStageTimeRemainingAtTaskComplete =
                                progress.EstimatedStageTimeRemainingAtTaskComplete.Add(stage.GetTaskTime(i));
                        }
                    }
                }
                #endregion
                // ===========================
            }
            catch (Exception e)
            {
                m_State.AddLogEntry(AutoTuningHandler.TopLevelId, AutoTuneLogEntryTypes.EngineInterrupts, "Failed to udpate automated tuning progress information.");
                Logger.TraceWarn("Failed to udpate automated tuning progress information due to caught exception: {0}", e.ToString());
            }
            finally
            {
                progress.InProgress = m_State.TimeScriptCompleted == null;
                progress.Cancelled = m_State.StopRequested;
                // The log is copied into a read-only list, so later entries do not show up in a
                // progress object that has already been handed out.
                progress.AutoTuningLog = new List<IAutoTuneLogItem>(m_State.AutoTuningLog).AsReadOnly();
            }

            Logger.Trace("AbstractAutoTuneEngine->_GetAutoTuningProgress... EXIT");

            return progress;
        }

        /// <summary>
        /// Raised from _HandleOnProgressUpdated and once after each finished stage, always on the
        /// thread that produces the update.
        /// </summary>
        public event DelegateStage OnStageUpdate;
        public event DelegateProgressUpdate OnProgressUpdate;

        /// <summary>
        /// Guards m_Started, m_StateWasAligned and StopRequested, and the RebootRequested reads.
        /// The members below expose the same lock so callers can coordinate with the engine.
        /// </summary>
        [NonSerialized]
        protected ReaderWriterLock m_Lock = new ReaderWriterLock();
        [NonSerialized]
        protected object m_LockUpdater = new object();

        /// <summary>
        /// Last progress object, returned by ProgressInfo and serialized with the engine.
        /// </summary>
        protected AutoTuningProgress m_ATP;

        #endregion

       

        #region IAutoTuneScriptEngine Members

        /// <summary>
        /// These members pass straight through to the engine's ReaderWriterLock with the caller's
        /// timeout.
        /// </summary>
        public virtual void AcquireReaderLock(int millisecond_timeout)
        {
            m_Lock.AcquireReaderLock(millisecond_timeout);
        }

        public virtual void ReleaseReaderLock()
        {
            m_Lock.ReleaseReaderLock();
        }

        public virtual void AcquireWriterLock(int millisecond_timeout)
        {
            m_Lock.AcquireWriterLock(millisecond_timeout);
        }

        public virtual void ReleaseWriterLock()
        {
            m_Lock.ReleaseWriterLock();
        }

        #endregion
        #region IDisposable Members

        /// <summary>
        /// If Start is running, this asks it to stop and releases the writer lock so Start's
        /// finally block can clear m_Started. It polls every 500 ms until that happens, then drops
        /// the script and state. Stop takes the writer lock again on the same thread, which
        /// ReaderWriterLock permits. A second Dispose does nothing.
        /// </summary>
        public virtual void Dispose()
        {
            m_Lock.AcquireWriterLock(int.MaxValue);
            try
            {
                if (!m_Disposed)
                {
                    if (m_Started == true)
                    {
                        Stop();
                        m_Lock.ReleaseWriterLock();
                        while (m_Started)
                        {
                            Thread.Sleep(500);
                        }
                        m_Lock.AcquireWriterLock(int.MaxValue);
                    }
                    m_Script = null;
                    m_State = null;

                    m_Disposed = true;
                }
            }
            finally
            {
                m_Lock.ReleaseWriterLock();
            }
        }
        #endregion
        #region Serialization/Deserialization

        /// <summary>
        /// The stored type is typeof(object) when the engine had no state, which leaves m_State
        /// null. Otherwise the state is read back as its own runtime type. The tuning functions
        /// stay null until RestorePostDeserialize is called.
        /// </summary>
        protected AbstractAutoTuneEngine(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            m_Quit = (bool)info.GetValue("m_Quit", typeof(bool));
            m_ATP = (AutoTuningProgress)info.GetValue("m_ATP", typeof(AutoTuningProgress));
            m_Script = (List<IAutoTuneStage>)info.GetValue("m_Script", typeof(List<IAutoTuneStage>));
            
            Type t = (Type)info.GetValue("m_State.Type", typeof(Type));

            if (t != typeof(object))
                m_State = (IAutoTuneState)info.GetValue("m_State", t);
        }

        public virtual void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            info.AddValue("m_Quit", m_Quit);
            info.AddValue("m_ATP", m_ATP);
            info.AddValue("m_Script", m_Script);

            // The runtime type of the state is saved next to it, so a subclass of StateObject
            // comes back as the same type.
            if (m_State == null) info.AddValue("m_State.Type", typeof(object));
            else
            {
                info.AddValue("m_State.Type", m_State.GetType());
                info.AddValue("m_State", m_State);
            }
        }
        #endregion
    }

}
