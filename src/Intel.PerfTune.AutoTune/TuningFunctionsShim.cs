using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.Plugins;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.Tuning;
using Intel.PerfTune.Watchdog;
using Intel.PlatformDetection;
using Intel.Utilities;

namespace Intel.PerfTune.AutoTune
{
    /// <summary>
    /// Class encapsulating the integration of the AutoTuneManager with the standard tuning interface of the PerfTuneManager.
    /// </summary>
    internal class TuningFunctionsShim : ITuningFunctions
    {
        /// <summary>
        /// The ItemId value at which the configurable voltage items start.
        /// </summary>
        private const int VoltageItemIdBase = (int)ItemId.RESERVED_ITEM_VOLTAGE_START;

        #region Tuning interface handles
        private ITuningInternal tuningInterface;
        private IProfileStore profileStoreInterface;
        private IKnobAssociations knobAssociations;
        private IWatchdog watchdogInterface;
        #endregion

        /// <summary>
        /// A dictionary containing init settings for all supported ItemIds that auto-tuning can affect.
        /// </summary>
        private Dictionary<ItemId, InitSettingsWrapper> initializedSettings = new Dictionary<ItemId, InitSettingsWrapper>();

        private IDictionary<KnobID, ItemId> knobMappings = new Dictionary<KnobID, ItemId>();

        #region Construction and Initialization

        /// <summary>
        /// Public constructor, performs initialization of the shim via resolution of interfaces from the tuning shell.
        /// </summary>
        public TuningFunctionsShim()
        {
            Logger.Trace("Initializing the tuning functions shim.");

            // Resolve needed interface handles from the tuning shell
            this.tuningInterface = IoC.Resolve<ITuningInternal>();
            this.profileStoreInterface = IoC.Resolve<IProfileStore>();
            this.knobAssociations = IoC.Resolve<IKnobAssociations>();
            this.watchdogInterface = IoC.Resolve<IWatchdog>();

            // This replaces the empty dictionary from the field initializer. The association
            // object's own dictionary is kept rather than a copy made here.
            this.knobMappings = this.knobAssociations.ItemIdAssociations;

            foreach (KeyValuePair<KnobID, ItemId> itemIdMap in this.knobMappings)
            {
                // Only knobs present in the current state get a wrapper, so initializedSettings
                // may hold fewer ItemIds than knobMappings. Two knobs mapped to the same ItemId
                // would make Add throw.
                if (this.tuningInterface.CurrentState.Knobs.ContainsKey(itemIdMap.Key))
                    this.initializedSettings.Add(itemIdMap.Value, new InitSettingsWrapper(this.tuningInterface, itemIdMap.Key));
            }
        }
        #endregion
        #region ITuningFunctions Implementation - Fields

        /// <summary>
        /// If watchdog support is present (including timer), return true
        /// </summary>
        public bool WatchdogTimerSupported
        {
            get
            {
                // The property is true only when the TimerOnReset flag is set. Other status bits
                // do not affect the result.
                return ((this.watchdogInterface.Status & WatchdogStatus.TimerOnReset) == WatchdogStatus.TimerOnReset);
            }
        }
        #endregion
        #region ITuningFunctions Implementation - Methods

        /// <summary>
        /// Translate the current state of the platform as an auto-tune log profile.
        /// </summary>
        /// <returns>IProfile-based instance containing a representation of the current platform state.</returns>
        public IProfile GetCurrentStateProfile()
        {
            IState currentState = this.tuningInterface.CurrentState;
            return currentState.ToProfile();
        }

        /// <summary>
        /// Set the watch dog timer to the boot configuration
        /// </summary>
        public void EnableSystemBootWithWdtEnabled()
        {
            this.watchdogInterface.EnableOnNextBoot();
        }
        /// <summary>
        /// Reboot the system.
        /// </summary>
        public void RebootSystem()
        {
            this.tuningInterface.Reboot();
        }

        /// <summary>
        /// Translate a configurable voltage/VID setting into steps.
        /// </summary>
        /// <param name="voltage">The voltage plane being queried</param>
        /// <param name="index">The number of steps worth of movement required to reach the specified voltage level</param>
        /// <param name="knob">Reference to the knob impacted by the queried voltage</param>
        /// <param name="value">Reference to the value associated with translating the supplied index</param>
        /// <returns>
        /// A value indicating whether the translation was successful is returned; if false is returned 
        /// the value of the knob and value output parameters should be considered invalid.
        /// </returns>
        public bool TranslateVoltageLevel(ConfigurableVoltages voltage, int index, out KnobID knob, out IValue value)
        {
            // The ItemId is the voltage-plane offset added to the start of the reserved voltage
            // range, so a plane whose enum value is 2 maps to VoltageItemIdBase + 2. The enum
            // order must match the reserved ItemId order.
            ItemId id = (ItemId)(VoltageItemIdBase + (int)voltage);
            InitSettingsWrapper setting = null;
            bool translateSuccess = false;
            knob = null;
            value = null;

            if (this.initializedSettings.TryGetValue(id, out setting))
            {
                try
                {
                    knob = setting.Setting;
                    // Any failure here, such as an index outside the supported list or a knob
                    // missing from the current state, is swallowed and reported as false with both
                    // outputs null.
                    value = this.tuningInterface.CurrentState.Knobs[knob].Values.Supported[index];
                    translateSuccess = true;
                }
                catch
                {
                    knob = null;
                    value = null;
                    translateSuccess = false;
                }
            }

            return translateSuccess;
        }

        /// <summary>
        /// Returns the subset of values in a supplied input dictionary whose values do not match with the current
        /// state of the platform. The comparison uses the CompareTo method to compare the values.
        /// </summary>
        /// <param name="values">The values that should be compared against the current state of the platform.</param>
        /// <returns>A enumerable containing the subset of values that don't match with the current state of the platform </returns>
        private IEnumerable<KeyValuePair<ItemId, IComparable>> MatchValues(IDictionary<ItemId, IComparable> values) 
        {
            // The result is lazy and re-evaluated on each enumeration. ItemIds without a wrapper
            // and memory knobs are skipped, so they never count as differing or get proposed.
            return values.Where(p => this.initializedSettings.ContainsKey(p.Key) && 
                !this.initializedSettings[p.Key].IsMemoryKnob && this.initializedSettings[p.Key].Value.CompareTo(p.Value) != 0);
        }

        /// <summary>
        /// Determines whether the platform is already aligned to the supplied settings without first applying them.
        /// </summary>
        /// <param name="values">The values that should be compared against the current state of the platform.</param>
        /// <param name="difference">
        /// Receives the current platform values of the settings that differ from the supplied ones; null when the
        /// platform is already aligned.
        /// </param>
        /// <returns>A boolean value containing a boolean value indicating whether the platform is already aligned to the supplied settings.</returns>
        public bool IsAlignedToState(IDictionary<ItemId, IComparable> values, out IDictionary<ItemId, IComparable> difference)
        {
            Logger.Trace("Entering ITuningFunctions->IsAlignedToState( )");
            IEnumerable<KeyValuePair<ItemId, IComparable>> matchedValues = this.MatchValues(values);

            bool alignSuccess = matchedValues.Count() == 0;
            if (alignSuccess)
            {
                difference = null;
            }
            else
            {
                // The difference holds the platform's current values, not the requested ones.
                difference = matchedValues.ToDictionary(v => v.Key, v => this.initializedSettings[v.Key].Value);
            }

            Logger.Trace("Exiting ITuningFunctions->IsAlignedToState( ): Returning {0}", alignSuccess);
            return alignSuccess;
        }

        /// <summary>
        /// Aligns the system to a specific state, including associated reboots where necessary.
        /// </summary>
        /// <param name="values">
        /// The values that should be set on the system; if actions resulted from those values that couldn't actually be applied
        /// this method should return false.
        /// </param>
        /// <param name="rebootRequired">Reference to a value indicating whether a system reboot is required if the process is completed.</param>
        /// <param name="changeList">
        /// Reference to the dictionary consisting of ItemID / new setting value pairs.
        /// </param>
        /// <returns>
        /// A value indicating whether the set was successfull is returned; If this value is false, the caller should assume
        /// that it will be rolled-back by restoring the previously current state via set unless overridden on their part.
        /// </returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public bool AlignToState(IDictionary<ItemId, IComparable> values, out bool rebootRequired, out IDictionary<ItemId, IComparable> changeList)
        {
            Logger.Trace("Entering ITuningFunctions->AlignToState( )");
            if (values == null)
                throw new ArgumentNullException("values");

            bool alignSuccess = false;
            rebootRequired = false;
            
            changeList = null;
            try
            {
                IState proposeErrors = null;

                // Unknown ItemIds are only logged here. MatchValues drops them, so they are
                // neither proposed nor reported as an error.
                var invalidKeys = from p in values
                                  where !this.initializedSettings.ContainsKey(p.Key)
                                  select p.Key;

                foreach (var invalidKey in invalidKeys)
                {
                    Logger.TraceError("Initialized settings collection does not contain key {0}", invalidKey);
                }

                var matchedValues = this.MatchValues(values);

                // This loop only logs problems. It never removes a knob from the proposal or stops
                // the method.
                foreach (var value in matchedValues)
                {
                    try
                    {
                        var knob = this.initializedSettings[value.Key].Knob;
                        if (knob == null)
                        {
                            Logger.TraceError("Knob found in TuningFunctionShim was null for KnobId: " + value.Key);
                            continue;
                        } 

                        if (knob.Values == null)
                        {
                            Logger.TraceError("Knob Values were null for KnobId: " + value.Key);
                            continue;
                        }
                        
                        if(knob.Values.Supported == null)
                        {
                            Logger.TraceError("Support values were null for knobid: "+ value.Key);
                        }
                    }
                    catch(Exception ex)
                    {
                        Logger.TraceError("Exception occurred validating knob: " + value.Key + " : " + ex.ToString());
                    }
                }

                // Keys are KnobIDs, so two ItemIds resolving to the same KnobID make ToDictionary
                // throw. That exception is logged and rethrown by the outer catch.
                var knobsToPropose = matchedValues.ToDictionary(t => this.initializedSettings[t.Key].Setting,
                                    u => this.initializedSettings[u.Key].TranslateSupportedValue(u.Value));

                // The entries are copied with ToList first, because removing keys from
                // knobsToPropose while enumerating it directly would throw.
                List<KeyValuePair<KnobID, ValueID>> invalidSettings = knobsToPropose.Where(t => t.Value == null).ToList();
                foreach (var invalidSetting in invalidSettings)
                {
                    Logger.TraceError("No supported value could be found for setting {0}; removing from proposal.", invalidSetting.Key);
                    knobsToPropose.Remove(invalidSetting.Key);
                }

                // When this is true, a reboot is reported whatever Propose says. The same flag is
                // passed to Activate below.
                bool overrideRTApply = IoC.Resolve<IPlatformDetection>().GetProcessorType() == PlatformDetection.ProcessorType.ClientLakeRefresh && values.ContainsKey(ItemId.DataFabricFrequency);
                Logger.Trace("ITuningFunctions->AlignToState: Override Real-Time Apply Operations - {0}", overrideRTApply);

                // Every Propose in this class is preceded by Discard. Its error output is
                // discarded because Propose overwrites proposeErrors.
                this.tuningInterface.Discard(out proposeErrors);
                alignSuccess = this.tuningInterface.Propose(knobsToPropose, out proposeErrors);
                rebootRequired = proposeErrors.RebootRequired ? true : overrideRTApply;
                if (alignSuccess)
                {
                    // An empty knob set from Propose means nothing changes. Activate is skipped,
                    // the reboot flag is cleared, and an empty change list is returned rather than
                    // null.
                    if (proposeErrors.Knobs.Count > 0)
                    {
                        // Changed knobs are mapped back to ItemIds. Knobs with no ItemId mapping
                        // or no proposed value are left out of the change list.
                        changeList = proposeErrors.Knobs.Where(q => (knobMappings.ContainsKey(q.Key) && q.Value.Values.Proposed != null))
                                                        .ToDictionary(r => knobMappings[r.Key], s => (IComparable)s.Value.Values.Proposed.Operand);
                        this.tuningInterface.Activate(overrideRTApply);
                    }
                    else
                    {
                        Logger.Trace("ITuningFunctions->AlignToState: No changes to platform necessary.");
                        changeList = new Dictionary<ItemId, IComparable>();
                        rebootRequired = false;
                    }
                }
                else
                {
                    Logger.TraceError("Error in ITuningFunctions->AlignToState: Propose failed with {0} errors...", proposeErrors.Errors.Count);
                    foreach (KeyValuePair<KnobID, string> kvp in proposeErrors.Errors)
                    {
                        Logger.TraceError("-> {0}: {1}", kvp.Key, kvp.Value);
                    }

                    // A failed Propose throws instead of returning, so a normal return from this
                    // method is always true.
                    throw new InvalidOperationException("Propose failed");
                }
            }
            catch (Exception e)
            {
                // These are reset so that the exit trace in finally reports failure before the
                // exception is rethrown.
                alignSuccess = false;
                rebootRequired = false;
                changeList = null;

                Logger.TraceError("Exception in ITuningFunctions->AlignToState: {0}", e.ToString());
                throw;
            }
            finally 
            {
                Logger.Trace("Exiting ITuningFunctions->AlignToState: alignSuccess={0}, rebootRequired={1}", alignSuccess, rebootRequired);
            }

            return alignSuccess;
        }
        
        /// <summary>
        /// Sets a single parameter.
        /// </summary>
        /// <param name="itemId">The item ID referencing the specific setting being targeted.</param>
        /// <param name="apply">Whether the change should be applied to the platform; in practical usage "true" returns should always accompany a value of false.</param>
        /// <param name="operation">The mode of changing value in the parameter being changed.</param>
        /// <param name="offset">power of steps or abolute index to set parameters to</param>
        /// <param name="rebootRequired">Reference to a value indicating whether a system reboot is required if the process is completed.</param>
        /// <param name="changeList">
        /// Reference to the dictionary consisting of ItemID / new setting value pairs.
        /// </param>
        /// <returns>
        /// A value indicating whether the set was successfull is returned; If this value is false, the caller should assume
        /// that it will be rolled-back by restoring the previously current state via set unless overridden on their part.
        /// </returns>
        public bool SetValue(ItemId itemId, bool apply, SetOperations operation, int? offset, out bool rebootRequired,
            out IDictionary<ItemId, IComparable> changeList)
        {
            Logger.Trace("Entering ITuningFunctions->SetValue(item_id={0} apply={1} operation={2} offset={3})",
                itemId.ToString(),
                apply.ToString(),
                operation.ToString(),
                (offset == null) ? "(NULL)" : ((int)offset).ToString(CultureInfo.InvariantCulture));

            bool setValueSuccess = false;
            try
            {
                changeList = null;
                rebootRequired = false;

                InitSettingsWrapper setting = null;
                if (this.initializedSettings.TryGetValue(itemId, out setting))
                {
                    // Read-only settings are rejected before anything is discarded or proposed.
                    if (!setting.IsValueWritable)
                        throw new InvalidOperationException("Supplied ItemID references a read-only setting.");

                    Dictionary<KnobID, ValueID> toPropose = new Dictionary<KnobID, ValueID>();
                    // A null offset, an index outside the supported list or an unsupported
                    // operation throws from here. The outer catch logs it and rethrows.
                    ValueID value = this.TranslateSetOp(setting, operation, offset);
                    IState proposeErrors = null;

                    toPropose.Add(setting.Setting, value);

                    this.tuningInterface.Discard(out proposeErrors);
                    setValueSuccess = this.tuningInterface.Propose(toPropose, out proposeErrors);
                    rebootRequired = proposeErrors.RebootRequired;
                    if (setValueSuccess)
                    {
                        if (proposeErrors.Knobs.Count > 0)
                        {
                            changeList = proposeErrors.Knobs.Where(q => (knobMappings.ContainsKey(q.Key) && q.Value.Values.Proposed != null))
                                                            .ToDictionary(r => knobMappings[r.Key], s => (IComparable)s.Value.Values.Proposed.Operand);
                            // In AlignToState this argument is overrideRTApply, so apply=false is
                            // passed as true here.
                            this.tuningInterface.Activate(!apply);
                        }
                        else
                        {
                            Logger.Trace("ITuningFunctions->SetValue: No changes to platform necessary.");
                            rebootRequired = false;
                            changeList = new Dictionary<ItemId, IComparable>();
                        }
                    }
                    else
                    {
                        Logger.TraceError("Error in ITuningFunctions->SetValue: Propose failed, returning {0} errors...", proposeErrors.Errors.Count);
                        foreach (KeyValuePair<KnobID, string> kvp in proposeErrors.Errors)
                        {
                            Logger.TraceError("-> {0}: {1}", kvp.Key, kvp.Value);
                        }
                        throw new InvalidOperationException("Propose failed.");
                    }

                }
                else
                {
                    // Only ItemIds that received a wrapper in the constructor can be set.
                    throw new ArgumentException("itemId must referece a setting auto-tuning can affect.", "itemId");
                }
            }
            catch (Exception e)
            {
                setValueSuccess = false;
                changeList = null;

                Logger.TraceError("Exception in ITuningFunctions->SetValue: {0}", e.ToString());
                throw;
            }
            finally
            {
                Logger.Trace("Exiting ITuningFunctions->SetValue: setValueSuccess={0}", setValueSuccess);
            }

            return setValueSuccess;
        }

        /// <summary>
        /// A shortcut translation round for the SetValue method; in principle maps from the auto-tune SetOperations to the tuning API ValueIDs (or values
        /// when applicable).
        /// </summary>
        /// <param name="setting">A reference to the tuning knob that the ValueID is being re-targeted for.</param>
        /// <param name="operation">The requested translation metric.</param>
        /// <param name="offset">power of steps or absolute index to set parameters to</param>
        /// <returns>A ValueID associated with the requested operation</returns>
        private ValueID TranslateSetOp(InitSettingsWrapper setting, SetOperations operation, int? offset)
        {
            if (setting == null)
                throw new ArgumentNullException("setting");

            IComparable proposeValue;
            IKnob knob = setting.Knob;

            int bootPowerIndex = 0;
            ReadOnlyCollection<IComparable> supportedValues = setting.SupportedValues;
            switch (operation)
            {
                case SetOperations.Absolute:
                    if (offset == null)
                        throw new ArgumentException("Offset cannot be null with an Absolute set operation.", "offset");
                    proposeValue = supportedValues[(int)offset];
                    break;
                case SetOperations.Relative:
                    if (offset == null)
                        throw new ArgumentException("Offset cannot be null with a Relative set operation.", "offset");
                    // Relative steps count from the boot value for reboot-bound knobs and from the
                    // active value otherwise. For example, with the active value at index 3, an
                    // offset of -2 proposes index 1.
                    if (setting.IsRebootRequired)
                        bootPowerIndex = supportedValues.IndexOf(knob.Values.Boot.ID);
                    else
                        bootPowerIndex = supportedValues.IndexOf(knob.Values.Active.ID);

                    // IndexOf returns -1 when the reference value is not in the list. Any
                    // resulting index below 0 or past the end throws ArgumentOutOfRangeException.
                    proposeValue = supportedValues[bootPowerIndex + (int)offset];
                    break;
                case SetOperations.RelativeToBoot:
                    if (offset == null)
                        throw new ArgumentException("Offset cannot be null with a Relative to Boot set operation.", "offset");
                    bootPowerIndex = supportedValues.IndexOf(knob.Values.Boot.ID);
                    proposeValue = supportedValues[bootPowerIndex + (int)offset];
                    break;
                case SetOperations.Min:
                    // Min and Max take the first and last supported values. An empty list makes
                    // both throw.
                    proposeValue = supportedValues[0];
                    break;
                case SetOperations.Max:
                    proposeValue = supportedValues[supportedValues.Count - 1];
                    break;
                case SetOperations.ValueOnBoot:
                    // This uses the boot value directly, without a lookup in the supported list.
                    proposeValue = knob.Values.Boot.ID;
                    break;
                default:
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                        "Unsupported Set Operation: {0}", operation.ToString()));
            }

            return setting.TranslateSupportedValue(proposeValue);
        }

        /// <summary>
        /// Retrieves the current status of a given setting from the underlaying tuning interface.
        /// </summary>
        /// <param name="item_id">A valid ItemID representing the setting to be queried.</param>
        /// <returns>
        /// A mock "IInitializedSettings" instance containing the available setting state is returned; may be null if the ItemID didn't correspond
        /// with a known setting.
        /// </returns>
        public IInitializedSetting RetrieveParameter(ItemId item_id)
        {
            InitSettingsWrapper wrapper = null;
            // An unknown ItemId leaves wrapper null, and null is returned.
            this.initializedSettings.TryGetValue(item_id, out wrapper);
            return wrapper;
        }

        /// <summary>
        /// Retrieves a list of the ItemIDs supported by the underlying tuning interface.
        /// </summary>
        /// <returns>A read-only list containing the supported ItemIDs is returned.</returns>
        public IList<ItemId> GetSupportedItemIds()
        {
            // The keys are copied before being wrapped, so the returned list does not follow later
            // dictionary changes.
            return this.initializedSettings.Keys.ToList().AsReadOnly();
        }

        /// <summary>
        /// Registers an object to receive MCA events and watchdog timer expiration notifications.  
        /// Objects will be called when timer is near expiration to give them a chance to pat, disable, or 
        /// postpone it without expiring.
        /// </summary>
        /// <param name="obj">The object to keep alive during processing of MachineCheck events and WDT expiration notifications</param>
        /// <param name="wdt_ping_method">The WatchDogTImerPingDelegate to invoke when watch postpone time expires</param>
        public void RegisterWatchdogTimerObject(object obj, WatchDogTimerPingDelegate wdt_ping_method)
        {
            this.watchdogInterface.RegisterWatchdogTimerObject(obj, wdt_ping_method);
        }
        /// <summary>
        /// Unregisters an object to receive MCA events and watchog timer expiration notifications.
        /// </summary>
        /// <param name="obj">Object to stop receiving notification for</param>
        public void UnregisterWatchdogTimerObject(object obj)
        {
            this.watchdogInterface.UnregisterWatchdogTimerObject(obj);
        }

        /// <summary>
        /// Re-establish the system state that existed when auto-tune manager was first started.
        /// </summary>
        /// <param name="state">An auto-tuning system state snapshot; this is expected to have been prepared at the "start" of tuning.</param>
        /// <returns>
        /// A return value of true indicates that a reboot of the platform is required; if no reboot is required the return value
        /// will typically be false.
        /// </returns>
        public bool RestoreStateAtStart(IAutoTuneState state)
        {
            if (state == null)
                throw new ArgumentNullException("state");

            bool rebootRequired = false;

            IState errors = null;
            this.tuningInterface.Discard(out errors);
            // There is no catch here. A failed Propose logs the errors and throws, so the method
            // returns only after Activate has been called.
            if (this.tuningInterface.Propose(state.StateAtStart, out errors))
            {
                // The reboot requirement comes only from the Propose result.
                rebootRequired = errors.RebootRequired;
                this.tuningInterface.Activate();
            }
            else
            {
                Logger.TraceError("Could not successfully propose the state at auto-tune start. The following errors were identified:");

                if (errors.Errors.Count > 0)
                {
                    foreach (KeyValuePair<KnobID, string> kvp in errors.Errors)
                        Logger.TraceError("Knob = {0}; Error = {1}", kvp.Key.ToString(), kvp.Value);
                }
                else
                {
                    Logger.TraceError("No errors reported, however the propose was still marked failed.");
                }

                throw new InvalidOperationException("Could not successfully propose the state at auto-tune start.");
            }

            return rebootRequired;
        }

        /// <summary>
        /// Restore the system to the tuning interface defaults profile.
        /// </summary>
        /// <returns>
        /// A value indicating whether a system reboot is required in order to fully complete the restoration of default settings
        /// will be returned.
        /// </returns>
        public bool RestoreSystemDefaults()
        {
            bool rebootRequired = false;
            try
            {
                IState errors = null;
                this.tuningInterface.Discard(out errors);
                // The defaults profile goes through the same Discard, Propose and Activate
                // sequence as the start-state restore. Failures are logged and rethrown.
                if (this.tuningInterface.Propose(this.profileStoreInterface.DefaultsProfile, out errors))
                {
                    rebootRequired = errors.RebootRequired;
                    this.tuningInterface.Activate();
                }
                else
                {
                    Logger.TraceError("Could not successfully propose the defaults profile. The following errors were identified:");

                    if (errors.Errors.Count > 0)
                    {
                        foreach (KeyValuePair<KnobID, string> kvp in errors.Errors)
                            Logger.TraceError("Knob = {0}; Error = {1}", kvp.Key.ToString(), kvp.Value);
                    }
                    else
                    {
                        Logger.TraceError("No errors reported, however the propose was still marked failed.");
                    }

                    throw new InvalidOperationException("Could not successfully propose the defaults profile.");
                }
            }
            catch (Exception e)
            {
                Logger.TraceError("Exception caught while restoring system defaults: {0}", e.ToString());
                throw;
            }


            return rebootRequired;
        }

        /// <summary>
        /// Returns the last prior committed value; in principle should be compared against the result of an IProfileStore
        /// retrieval outcome, such as the "GetCommittedSetting" method.
        /// </summary>
        /// <param name="id">The ItemID to be queried.</param>
        /// <returns>A comparable object; should be the same Type as compared to the "actual" retrieval method (automatic via
        /// the IComparable interface)</returns>
        public IComparable GetLastCommittedValue(ItemId id)
        {
            InitSettingsWrapper wrapper = null;
            IComparable value = null;
            // An unknown ItemId returns null.
            if (this.initializedSettings.TryGetValue(id, out wrapper))
            {
                value = wrapper.LastComittedValue;
            }

            return value;
        }

        /// <summary>
        /// Returns the tuning plugin's idea of the "default" value for a supported ItemID; this will "generally" match with
        /// the latest version of the defaults profile.
        /// </summary>
        /// <param name="id">The ItemID being queried.</param>
        /// <returns>A comparable object; should be the same Type as compared to the "actual" retrieval method (automatic via
        /// the IComparable interface)</returns>
        public IComparable GetDefaultValue(ItemId id)
        {
            InitSettingsWrapper wrapper = null;
            IComparable value = null;
            // An unknown ItemId returns null.
            if (this.initializedSettings.TryGetValue(id, out wrapper))
            {
                value = wrapper.SystemDefaultValue;
            }

            return value;
        }

        /// <summary>
        /// Retrieve a SerializableDictionary containing the current system state.
        /// </summary>
        /// <param name="snapshot_on_next_boot">Whether this snapshot is to be used at the next boot.</param>
        /// <returns>
        /// A dictionary keyed by the non-reserved name of each supported ItemID, holding its current setting value.
        /// </returns>
        public SerializableDictionary<string, IComparable> GetSystemStateSnapshot(bool snapshot_on_next_boot)
        {
            SerializableDictionary<string, IComparable> snapshot = new SerializableDictionary<string, IComparable>(
                this.initializedSettings.ToDictionary(u => ItemIdUtil.GetNonReservedName(u.Key), v => v.Value.Value));
            return snapshot;
        }
        #endregion

    }
}
