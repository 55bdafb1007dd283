/*
 * Wraps the ITuning interface taken from PerfTuneService and turns its IState of knobs into
 * TuningControl, TuningValue, TuningItem and TuningProfile objects for callers. The constructor
 * subscribes to active-state changes and, when auto-tune is not running, calls DiscardChanges to
 * fill proposalProfile. It then calls LoadControls, which builds the cached control list and two
 * maps from knob-id strings to KnobID, split by whether the knob is settable. ProposeChange uses
 * those maps to send a KnobID-to-ValueID dictionary to Propose and keeps the returned state in
 * proposalProfile, which Apply requires before it activates and rebuilds an active profile.
 * Display strings come from CreateValue and OperandToString, driven by each knob's Units,
 * Enumeration and Ratio metadata.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

using Intel.PerfTune.RemotingBoundary2;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;
using PerfTuneCommon.Interfaces;

namespace PerfTuneServiceLayer
{
    public class PerfTuneModel : PerfTuneCommon.Interfaces.IPerfTuneModel
    {
        /// <summary>
        /// Taken from the PerfTuneService singleton in the constructor; most public methods check
        /// it with Error.Check before use.
        /// </summary>
        private ITuning tuning;
        /// <summary>
        /// Settable knobs only, keyed by knob.ID.ToString(); ProposeChange uses it to turn a
        /// TuningItem.ControlId back into a KnobID. LoadControls fills it by indexer assignment, so
        /// a repeated id string overwrites, and it is never cleared, so a reload keeps entries from
        /// earlier loads.
        /// </summary>
        private Dictionary<string, KnobID> knobIdMap = new Dictionary<string, KnobID>();
        /// <summary>
        /// Knobs that exist but are not settable; the batch ProposeChange skips their ids without
        /// marking the request as containing invalid items.
        /// </summary>
        private Dictionary<string, KnobID> nonSettableKnobMap = new Dictionary<string, KnobID>();
        /// <summary>
        /// The IState last returned by Discard or Propose; Apply returns false without activating
        /// while this is null.
        /// </summary>
        private IState proposalProfile;
        /// <summary>
        /// Gates LoadControls, which refuses to run while this is false.
        /// </summary>
        private bool initialized = false;
        /// <summary>
        /// Built by LoadControls; hidden controls and toggles that fail ValidateControl are not in
        /// it. GetAllControls hands out this same list instance.
        /// </summary>
        private List<TuningControl> tuningControls;
        #region Events

        /// <summary>
        /// Raised by OnActiveStateChanged after it has logged the new state, while the lock on this
        /// model is still held.
        /// </summary>
        public event System.Action OnStateChanged;

        #endregion
        /// <summary>
        /// If the service has no Tuning interface the constructor returns early, leaving
        /// initialized false and tuningControls null, so GetAllControls and GetProposedProfile will
        /// fail their checks later. Any exception is logged and rethrown, so construction fails.
        /// </summary>
        public PerfTuneModel()
        {
            lock (this)
            {
                try
                {
                    this.tuning = PerfTuneService.Instance().Tuning;
                    if (this.tuning == null)
                    {
                        Logging.LogError("Tuning interface is null on Remoting boundary");
                        return;
                    }

                    // The handler is attached to the remote event through the proxy's
                    // ServerDelegate rather than directly.
                    var proxy = new EventProxy<ActiveStateChangedEventArgs>(this.OnActiveStateChanged);
                    this.tuning.ActiveStateChanged += proxy.ServerDelegate;

                    // Must be set before LoadControls below, which otherwise logs an error and
                    // returns false without loading.
                    this.initialized = true;

                    if (!PerfTuneService.Instance().IsAutoTuneRunning)
                    {
                        // Call discard changes in order to capture the proposed state. There
                        // is a bug in FTL where if no changes are proposed, the current state
                        // cannot be retrieved.
                        TuningProfile profile;
                        // The returned profile is not used; the call matters for its side effect
                        // of storing the discarded state in proposalProfile, which also lets Apply
                        // pass its null check without a prior ProposeChange.
                        DiscardChanges(out profile);
                    }
                    
                    // The boolean result of LoadControls is ignored here; failures that throw are
                    // caught below and rethrown.
                    this.LoadControls();
                    this.initialized = true;
                }
                catch (Exception exc)
                {
                    Logging.LogException(exc, "Exception occurred during PerfTuneModel initialization");
                    throw;
                }
            }
        }
        

        /// <summary>
        /// Logs each knob's active and proposed display text, then raises OnStateChanged. A null
        /// tuning object, current state or knob dictionary ends the handler early, so subscribers
        /// are not notified in those cases. Exceptions, including ones thrown by subscribers, are
        /// logged and not rethrown.
        /// </summary>
        private void OnActiveStateChanged(object sender, ActiveStateChangedEventArgs e)
        {
            lock (this)
            {
                try
                {
                    Logging.LogInfo("!!!!! ACTIVE STATE CHANGED!!!!");
                    Logging.LogInfo("Beginning of state change profile --------------------------------------------------------------");

                    if (this.tuning == null)
                    {
                        Logging.LogError("Tuning object null in OnActiveStateChanged");
                        return;
                    }
                    var curState = this.tuning.CurrentState;
                    if (curState == null)
                    {
                        Logging.LogError("Current state was null in OnActiveStateChanged");
                        return;
                    }

                    if (curState.Knobs == null)
                    {
                        Logging.LogError("Knobs null in OnActiveStateChanged");
                        return;
                    }

                    Logging.LogInfo("Number of items in current state: " + curState.Knobs.Count);
                    foreach (KnobID knobId in curState.Knobs.Keys)
                    {
                        IKnob knob = curState.Knobs[knobId];
                        if (knob == null)
                        {
                            Logging.LogError("NULL item found in current state");
                            continue;
                        }
                        // Shown in the log for knobs that have no proposed value.
                        string proposedString = "<UNSET>";
                        if (knob.Values == null)
                        {
                            Logging.LogError("Values on current item null");
                        }
                        else
                        {
                            if (knob.Values.Proposed != null)
                            {
                                proposedString = knob.Values.Proposed.Display;
                            }
                            // Active is dereferenced without a null check; an exception here is
                            // caught below and ends the whole handler, including the event.
                            Logging.LogInfo(knob.ID + " Active: " + knob.Values.Active.Display + " Proposed: " + proposedString);
                        }
                    }
                    Logging.LogInfo(" End of state change profile --------------------------------------------------------------");

                    if (OnStateChanged != null)
                    {
                        OnStateChanged();
                    }
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, "Exception during on active state changed");
                }
            }
        }

        /// <summary>
        /// Logs, checks the tuning object and delegates to it; any exception is logged and rethrown
        /// to the caller.
        /// </summary>
        public void Reboot()
        {
            try
            {
                Logging.LogInfo("Reboot called");
                Error.Check(this.tuning != null);
                this.tuning.Reboot();
            }
            catch (Exception ex)
            { // re-throw the exception
                Logging.LogException(ex, "Exception occurred calling reboot");
                throw;
            }
        }
        /// <summary>
        /// Returns the cached list itself, not a copy, so changes a caller makes to it are seen by
        /// GetProposedProfile. It fails the check if LoadControls never built the list.
        /// </summary>
        public List<TuningControl> GetAllControls()
        {
            Error.Check(this.tuningControls != null);
            return this.tuningControls;
        }

        /// <summary>
        /// Builds the items from the cached controls' ProposedValue and IsEnabled as they were when
        /// LoadControls ran, not from a fresh query; only RawProfile reads the live current state.
        /// Hidden controls are therefore absent from ProposedValues.
        /// </summary>
        public TuningProfile GetProposedProfile()
        {
            TuningProfile profile = new TuningProfile();
            try
            {
                Error.Check(this.tuningControls != null, "Tuning controls were null");

                foreach (var control in this.tuningControls)
                {
                    Error.Check(control != null);
                    profile.ProposedValues.Add(new TuningItem(control.Id, control.ProposedValue, control.IsEnabled));
                }

                profile.RawProfile = this.tuning.CurrentState;
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, "Exception occurred getting proposed profile");
                throw;
            }
            return profile;
        }

        /// <summary>
        /// Items come from CreateProfileFromState, so every item carries the knob's active value.
        /// CurrentState is read separately for the check, for building the items and for
        /// RawProfile.
        /// </summary>
        public TuningProfile GetActiveProfile()
        {
            Error.Check(this.tuningControls != null);
            Error.Check(this.tuning != null);
            Error.Check(this.tuning.CurrentState != null);

            try
            {
                TuningProfile profile = CreateProfileFromState(this.tuning.CurrentState);
                profile.RawProfile = this.tuning.CurrentState;
                return profile;
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, "Exception occurred getting active profile");
                throw;
            }
        }

        // this method will make sure that the tuning control is valid and log errors
        // the only validation at this time is to check the toggle controls
        private static bool ValidateControl(TuningControl ctrl)
        {
            // Only toggles are checked; every other control type passes. For example, a toggle
            // with three possible values returns false and is left out of tuningControls, though
            // LoadControls has already put its id into one of the knob maps.
            if (ctrl.ControlType == ControlType.Toggle)
            {
                // the count of possible values should be equal to two
                if (ctrl.PossibleValues.Count != 2)
                {
                    Logging.LogError(string.Format(CultureInfo.InvariantCulture, "Toggle control for id: {0} existed without 2 possible values, instead found: {1}",
                        ctrl.Id, ctrl.PossibleValues.Count));
                    return false;
                }
            }
            
            return true;
        }

        /// <summary>
        /// Replaces tuningControls with a new list, while the two knob maps are only added to.
        /// Returns false when the model is not initialized or the current state is null; any
        /// exception while building controls is logged and rethrown.
        /// </summary>
        public bool LoadControls()
        {
            if (!initialized)
            {
                Logging.LogError("Attempt to load controls when model is not initialized");
                return false;
            }
            
            try
            {

                Error.Check(this.tuning != null);
                Error.Check(this.tuning.CurrentState != null);

                this.tuningControls = new List<TuningControl>();

                // DateTime ticks are 100 ns, so dividing by 10000 gives milliseconds; for example
                // a difference of 25,000,000 ticks is logged as 2500.
                long currentStateStart = System.DateTime.Now.Ticks;
                IState curState = tuning.CurrentState;
                long currentStateStop = System.DateTime.Now.Ticks - currentStateStart;
                // A zero or negative difference, possible if the system clock moves backwards, is
                // logged unchanged.
                if (currentStateStop > 0)
                    currentStateStop = currentStateStop / 10000;

                Logging.LogInfo("Time to get current state:" + currentStateStop.ToString(CultureInfo.InvariantCulture));

                if (curState == null)
                {
                    Logging.LogError("Active Profile was null");
                    return false;
                }
                
                Error.Check(curState.Knobs != null, "Knobs should not be null on active controls");
                
                foreach (var knobId in curState.Knobs.Keys)
                {
                    IKnob knob = curState.Knobs[knobId];
                    // The knob's Control is used here before CreateControl runs its own null
                    // checks.
                    if (knob.Control.Settable)
                    {
                        this.knobIdMap[knob.ID.ToString()] = knob.ID;
                    }
                    else
                    {
                        this.nonSettableKnobMap[knob.ID.ToString()] = knob.ID;
                    }
                    // An exception from CreateControl for any one knob stops the whole load; it is
                    // logged and rethrown, leaving tuningControls partly filled.
                    TuningControl control = CreateControl(knob);
                    if (ValidateControl(control))
                    {
                        // dont add the hidden controls
                        if(!control.Hidden)
                        {
                            this.tuningControls.Add(control);
                        }
                    }
                }

                // Every visible control except the one with id XMP is written to
                // CurrentControls.xml.
                List<TuningControl> subListToDump = new List<TuningControl>();
                foreach(var control in this.tuningControls)
                {
                    if(control.Id!="XMP")
                    {
                        subListToDump.Add(control);
                    }
                }
                InfoLogger.LogObjectToDisk("CurrentControls.xml", subListToDump);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, "Exception occurred loading controls");
                throw;
            }
            return true;
        }
        
        /// <summary>
        /// Asks the tuning interface to discard pending changes and converts the returned state
        /// into a profile. Each knob contributes one item, using its proposed value when present
        /// and its active value otherwise. Exceptions are logged and rethrown.
        /// </summary>
        public void DiscardChanges(out TuningProfile newProfile)
        {
            Error.Check(this.tuning != null);
            try
            {
                newProfile = new TuningProfile();
                // The out argument is the field itself, so proposalProfile is replaced before the
                // checks below run.
                this.tuning.Discard(out this.proposalProfile);
                Error.Check(this.proposalProfile != null, "Proposal Profile cannot be null");
                Error.Check(this.proposalProfile.Knobs != null, "Knobs on proposal profile cannot be null");

                newProfile.RebootRequired = this.proposalProfile.RebootRequired;

                foreach (KnobID knobId in this.proposalProfile.Knobs.Keys)
                {
                    IKnob knob = this.proposalProfile.Knobs[knobId];
                    TuningItem item;

                    if (!CreateTuningItem(knob, false, out item))
                    {
                        Logging.LogError("Invalid knob returned from proposal");
                    }
                    newProfile.ProposedValues.Add(item);
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, "Exception occurred dicarding changes");
                throw;
            }
        }

        /// <summary>
        /// Makes one item per knob from its active value, because CreateTuningItem is called with
        /// useActiveOnly set. The operand comparison only logs; it never changes the result. For
        /// example, active 3.5 with proposed 4.0 logs three error lines and the item still shows
        /// 3.5.
        /// </summary>
        public static TuningProfile CreateProfileFromState(IState curState)
        {
            // double check that apply leaves the values the same.
            TuningProfile profile = new TuningProfile();

            foreach (KnobID knobId in curState.Knobs.Keys)
            {
                IKnob knob = curState.Knobs[knobId];
                if (knob.Values.Proposed != null)
                {
                    if (knob.Values.Proposed.Operand != null)
                    { // we have a range
                        // Both operands are nullable decimals, so a null active operand against a
                        // non-null proposed one compares unequal and is logged.
                        if (knob.Values.Active.Operand != knob.Values.Proposed.Operand)
                        {
                            Logging.LogError("Unapplied change found after apply for control: " + knob.ID);
                            Logging.LogError("Active VAlue is: " + knob.Values.Active.Operand);
                            Logging.LogError("Proposed value is: " + knob.Values.Proposed.Operand);
                        }
                    }
                }

                TuningItem item;
                CreateTuningItem(knob, true, out item);
                profile.ProposedValues.Add(item);
            }

            return profile;
        }

        /// <summary>
        /// Returns false without calling Activate when no proposal is held. Exceptions are logged
        /// and turned into a false result, in which case activeProfile may still be null. On
        /// success the state is read again after activation and converted with active values only.
        /// </summary>
        public bool Apply(bool forceRestart, 
                          out TuningProfile activeProfile)
        {
            activeProfile = null;
            Error.Check(this.tuning != null);
            if (this.proposalProfile == null)
            {
                Error.Log("Apply called with a null proposal profile");
                return false;
            }

            try
            {
            // Writes each proposed operand to the console, using 0 for a null operand; nothing
            // from this loop is passed to Activate.
            foreach (KnobID knobId in this.proposalProfile.Knobs.Keys)
            {
                IKnob knob = this.proposalProfile.Knobs[knobId];
                Error.Check(knob != null);
                if (knob.Values.Proposed != null)
                {
                    decimal val = knob.Values.Proposed.Operand ?? 0;
                    Console.WriteLine(val);
                }
            }

                // Activate receives only forceRestart; proposalProfile is neither passed nor
                // cleared, so a second Apply also passes the null check above.
                tuning.Activate(forceRestart);

                IState curState = this.tuning.CurrentState;

                activeProfile = CreateProfileFromState(curState);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, "Exception occurred applying changes");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true only when Propose succeeds. Ids in the non-settable map are skipped
        /// quietly, while ids in neither map set containsInvalidItems but do not stop the others
        /// from being proposed. When two items share a ControlId the later one wins in the
        /// dictionary. On failure the per-knob errors are logged, false is returned and newProfile
        /// stays an empty profile.
        /// </summary>
        public bool ProposeChange(TuningProfile profile, out TuningProfile newProfile, out bool containsInvalidItems)
        {
            containsInvalidItems = false;
            try
            {
                Error.Check(profile != null);
                Error.Check(profile.ProposedValues != null);

                newProfile = new TuningProfile();

                // propose the list of values
                Dictionary<KnobID, ValueID> toProp = new Dictionary<KnobID, ValueID>();

                foreach (TuningItem item in profile.ProposedValues)
                {
                    if (!this.knobIdMap.ContainsKey(item.ControlId))
                    {
                        if (!this.nonSettableKnobMap.ContainsKey(item.ControlId))
                        {
                            Error.Log("Unknown knob id specified: " + item.ControlId);
                            containsInvalidItems = true;
                        }
                        continue;
                    }
                    KnobID knobId = this.knobIdMap[item.ControlId];
                    // Value holds the IValue ID that CreateValue stored, so the cast sends back
                    // the same identifier the service produced. A null ProposedValue throws here
                    // and is rethrown by the outer catch.
                    toProp[knobId] =  (ValueID)item.ProposedValue.Value;
                }

                bool success = false;
                
                try
                {
                    // An exception from Propose is logged and treated as a failure, with success
                    // left false.
                    success = tuning.Propose(toProp, out this.proposalProfile);
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, "Exception occurred proposing profile");
                }

                if (success)
                {
                    Error.Check(this.proposalProfile != null, "Proposal Profile cannot be null");
                    Error.Check(this.proposalProfile.Knobs != null, "Knobs on proposal profile cannot be null");
                    newProfile.RebootRequired = this.proposalProfile.RebootRequired;

                    // An invalid proposal is only logged; its items are still converted and true
                    // is returned.
                    if (!this.proposalProfile.Valid)
                    {
                        Error.Log("Invalid Proposal Profile Received");
                    }
                    foreach (KnobID knobId in this.proposalProfile.Knobs.Keys)
                    {
                        IKnob knob = this.proposalProfile.Knobs[knobId];
                        TuningItem newValue;
                        if (!CreateTuningItem(knob, false, out newValue))
                        {
                            Logging.LogError("Invalid knob returned from proposal");
                        }
                        newProfile.ProposedValues.Add(newValue);
                    }
                    return true;
                }

                // we failed to propose change, so log the errors 
                Logging.LogError("Error occurred proposing change");

                // Errors is keyed by KnobID; a null message is logged as an empty string.
                if (this.proposalProfile != null)
                {
                    if (this.proposalProfile.Errors != null)
                    {
                        foreach (KnobID knobId in this.proposalProfile.Errors.Keys)
                        {
                            string errorString = this.proposalProfile.Errors[knobId] ?? string.Empty;
                            Logging.LogError(errorString);
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, "Exception occurred proposing profile");
                throw;
            }
        }

        /// <summary>
        /// Proposes a single control's value. The control's id must be in knobIdMap, so
        /// non-settable controls fail the check. Unlike the batch overload it proposes into a local
        /// variable, then stores that in the field and logs how long the call took. Returns
        /// Propose's result; on failure newProfile is an empty profile.
        /// </summary>
        public bool ProposeChange(TuningControl control, TuningValue newValue, out TuningProfile newProfile)
        {
            Error.Check(control != null, "Tuning control was null");
            Error.Check(true, "TuningValue was null");
            Error.Check(this.knobIdMap.ContainsKey(control.Id), "No Knob Mapping for control");
            Error.Check(newValue.Value != null, "TuningValue value param was null");
            Logging.LogInfo("Proposing change for control: " + control.Id);

            newProfile = null;
            
            try
            {
                newProfile = new TuningProfile();

                // propose the list of values
                Dictionary<KnobID, ValueID> toProp = new Dictionary<KnobID, ValueID>();

                // convert the values to something that remoting will understand.
                KnobID knobId = this.knobIdMap[control.Id];

                // set in the dictionary the same way as above
                toProp[knobId] = (ValueID)newValue.Value;

                // propose the changes
                long propStart = System.DateTime.Now.Ticks;
                // Copied into the field once the call has finished. If Propose throws before
                // setting it, the field becomes null and Apply then returns false until a later
                // proposal or discard.
                IState proposalProfile = null;
                bool rebootRequired = false;
                bool success = false;
                
                try
                {
                    success = this.tuning.Propose(toProp, out proposalProfile);
                    // A null returned state throws here and is caught below; success keeps
                    // whatever Propose returned, and the checks after the timing step handle that
                    // case.
                    rebootRequired = proposalProfile.RebootRequired;
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, "Exception occurred proposing change");
                }
                this.proposalProfile = proposalProfile;
                // Milliseconds, worked out the same way as in LoadControls.
                long propStop = System.DateTime.Now.Ticks - propStart;
                if (propStop > 0)
                {
                    propStop = propStop / 10000;
                }
                Logging.LogInfo("Time to propose: " + propStop.ToString(CultureInfo.InvariantCulture));

                if (success)
                {
                    Error.Check(this.proposalProfile != null, "Proposal Profile cannot be null");
                    Error.Check(this.proposalProfile.Knobs != null, "Knobs on proposal profile cannot be null");
                    newProfile.RebootRequired = rebootRequired;

                    if (!this.proposalProfile.Valid)
                    {
                        Error.Log("Invalid Proposal Profile Received");
                    }
                    foreach (KnobID kid in this.proposalProfile.Knobs.Keys)
                    {
                        IKnob knob = this.proposalProfile.Knobs[kid];
                        TuningItem newValue2;
                        if (!CreateTuningItem(knob, false, out newValue2))
                        {
                            Logging.LogError("Invalid knob returned from proposal");
                        }
                        newProfile.ProposedValues.Add(newValue2);
                    }
                }
                if (!success)
                {
                    Logging.LogError("Error occurred proposing change");

                    if (this.proposalProfile != null)
                    {
                        if (this.proposalProfile.Errors != null)
                        {
                            foreach (KnobID knobId2 in this.proposalProfile.Errors.Keys)
                            {
                                string errorString = this.proposalProfile.Errors[knobId2] ?? string.Empty;
                                Logging.LogError(errorString);
                            }
                        }
                    }
                }
                return success;
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, "Exception occured proposing change");
                throw;
            }
        }

        /// <summary>
        /// Scales the operand by a positive ratio and raises the precision to a floor set by how
        /// small the ratio is, then formats fixed-point in the current culture. A space and the
        /// units are always appended, even when units is empty. For example operand 1500, ratio
        /// 0.001, precision 0 and units V gives 1.5 with precision raised to 3, shown as "1.500 V".
        /// A ratio of 0.05 falls in the third bracket and gives at least one decimal place, while a
        /// ratio of 0 or below leaves the operand unscaled.
        /// </summary>
        private static string OperandToString(decimal operand, decimal ratio, int precision, string units)
        {
            string operandString = string.Empty;

            if (ratio > 0)
            {
                operand *= ratio;

                if (ratio <= 0.001m && precision < 3)
                {
                    precision = 3;
                }
                else if (ratio <= 0.01m && precision < 2)
                {
                    precision = 2;
                }
                else if (ratio <= 0.1m && precision < 1)
                {
                    precision = 1;
                }
            }
            // "F" is the .NET fixed-point format and the precision is its decimal-place count;
            // using the current culture means the decimal separator follows the user's locale.
            string format = "F" + precision.ToString(CultureInfo.InvariantCulture);
            operandString = operand.ToString(format, CultureInfo.CurrentCulture);
            return operandString + " " + units;
        }
        
        /// <summary>
        /// Has three display modes. A value whose ID is "Auto" shows its formatted operand with a
        /// star and sets IsAuto. An enumeration containing '|' uses the operand as an index into
        /// the split names. Anything else shows the formatted operand. In enumeration mode units
        /// and ratio are ignored; for example "Off|On" with operand 1 shows "On", and an index out
        /// of range leaves Display unset. A formatting exception falls back to the raw operand.
        /// </summary>
        private static TuningValue CreateValue(IValue value, string units, int precision, 
                                               string enumerationString, decimal ratio)
        {
            Error.Check(value != null, "Value was null in CreateValue");
            Error.Check(value.Operand != null);

            TuningValue retValue;
            
            retValue = new TuningValue();
            if (value != null)
            {
                try
                {
                    // This is an ordinal, case-sensitive string comparison.
                    if (value.ID.ToString() == "Auto")
                    {
                        retValue.IsAuto = true;   // hardware controlled
                        retValue.Display = OperandToString(value.Operand.Value, ratio, precision, units) + "*";
                    }
                    else if (enumerationString.Contains('|'))
                    {
                        string[] enumVals = enumerationString.Split('|');

                        // The range test is done on the decimal and the cast truncates, so with
                        // three names an operand of 2.5 passes the test and selects index 2.
                        if (value.Operand != null && value.Operand >= 0 && value.Operand != null && value.Operand < enumVals.Length)
                        {
                            retValue.Display = enumVals[(int)value.Operand.Value];
                        }
                    }
                    else
                    {
                        retValue.Display = OperandToString(value.Operand.Value, ratio, precision, units);
                    }
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, "String formatting error");
                    string formatString = "{0}";
                    retValue.Display = StringHelpers.FormatLog(formatString, value.Operand);
                }

                retValue.Value = value.ID;
                // Reading Value from a null nullable decimal throws InvalidOperationException, so
                // every value passed in needs an operand.
                retValue.RawValue = value.Operand.Value;
            }

            return retValue;
        }

        /// <summary>
        /// Returns an empty string for a missing or null entry, so callers can call ToUpper on the
        /// result without a null check.
        /// </summary>
        private static string ReadMetadata(IKnob knob, string key)
        {
            Error.Check(knob != null, "Knob was null");
            Error.Check(knob.Control != null, " Knob control was null");
            Error.Check(knob.Control.Metadata != null, "Metadata on knob was null");
            if (knob.Control.Metadata.ContainsKey(key) && knob.Control.Metadata[key] != null)
            {
                Logging.LogInfo("Knob metadata found, key: " + key + " value: " + knob.Control.Metadata[key]);
                return knob.Control.Metadata[key];
            }
            return string.Empty;
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "PerfTuneCommon.Logging.Trace(System.String)")]
        private static TuningControl CreateControl(IKnob knob)
        {
            Error.Check(knob != null, "Knob was null in CreateControl");
            Error.Check(knob.Values != null, "Knob values were null in create control");
            Error.Check(knob.Values.Active != null, "Active value was null");
            Error.Check(knob.Values.Boot != null, "Boot value was null");
            Error.Check(knob.Values.Default != null, "Default value was null");
            Error.Check(knob.ID != null, "Knob ID was null");
            Error.Check(knob.Control != null, "Knob Control was null");

            TuningControl control = new TuningControl();
            if(knob.ID.ToString()=="XMP")
            {
                control = new XmpTuningControl();
            }

            control.Id = knob.ID.ToString();
            Logging.LogInfo("Parsing Knob: " + knob.ID.ToString());
            control.ControlType = ControlType.None;
            foreach (string key in knob.Control.Properties.Keys)
            {
                if (key == "FanControllers")
                {
                    // FanControllers and Zones both write RelatedControls, so if a knob has both
                    // keys, the one enumerated later is kept.
                    control.RelatedControls = knob.Control.Properties["FanControllers"];
                }
                if (key == "Zones")
                {
                    control.RelatedControls = knob.Control.Properties["Zones"];
                }
                if (key == "Fans")
                {
                    control.RelatedFans = knob.Control.Properties["Fans"];
                }
                if (key == "ControlType")
                {
                    switch (knob.Control.Properties["ControlType"])
                    {
                        case "Range":
                            control.ControlType = ControlType.Range;
                            break;
                        case "Toggle":
                            control.ControlType = ControlType.Toggle;
                            break;
                        case "ReadOnly":
                            control.ControlType = ControlType.ReadOnly;
                            break;
                    }

                }
                Logging.LogInfo("PROPERTY: " + key + " " + knob.Control.Properties[key]);
            }

            foreach (string key in knob.Control.Metadata.Keys)
            {
                if (key == "Error")
                {
                    control.Error = knob.Control.Metadata[key];
                }
                if (key == "Warning")
                {
                    control.Error = knob.Control.Metadata[key];
                }
                Logging.LogInfo("METADATA: " + key + " " + knob.Control.Metadata[key]);
            }
            control.FormatString = "{0}";
            string units = string.Empty;
            string enumerationString = string.Empty;
            if (knob.Control.Metadata.ContainsKey("Units"))
            {
                units = knob.Control.Metadata["Units"];
            }
            if (knob.Control.Metadata.ContainsKey("Enumeration"))
            {
                enumerationString = knob.Control.Metadata["Enumeration"];
            }

            if (knob.Control.Metadata.ContainsKey("Hidden"))
            {
                // bool.TrueString is "True" and the comparison is exact, so "true" in lower case
                // leaves the control visible.
                control.Hidden = (knob.Control.Metadata["Hidden"]==bool.TrueString);
            }
            
            // A ratio of 1 makes the scaling in OperandToString a no-op. A Ratio entry that fails
            // to parse leaves ratio at 0, which OperandToString also treats as no scaling, because
            // it only scales when ratio is above zero. Parsing uses the current culture.
            decimal ratio = Convert.ToDecimal(1);

            if (knob.Control.Metadata.ContainsKey("Ratio"))
            {
                decimal.TryParse(knob.Control.Metadata["Ratio"], out ratio);
            }

            // The key's presence alone sets the flag; its value is not read.
            if (knob.Control.Metadata.ContainsKey("AllowForceReboot"))
            {
                Logging.Trace("Allow Force Reboot found for knob: " + knob.ID);
                control.AllowForceReboot = true;
            }

            control.ActiveValue = CreateValue(knob.Values.Active, units, knob.Values.Precision, enumerationString, ratio);
            control.BootValue = CreateValue(knob.Values.Boot, units, knob.Values.Precision, enumerationString, ratio);
            control.DefaultValue = CreateValue(knob.Values.Default, units, knob.Values.Precision, enumerationString, ratio);
            // Falling back to the active value means ProposedValue is always set.
            if (knob.Values.Proposed != null) {
                control.ProposedValue = CreateValue(knob.Values.Proposed, units, knob.Values.Precision, enumerationString, ratio);
            } else {
                control.ProposedValue = CreateValue(knob.Values.Active, units, knob.Values.Precision, enumerationString, ratio);
            }
            control.IsRebootRequired = knob.Control.RebootRequired;

            // Remaining props and mdata
            if (knob.Control.Metadata.ContainsKey("Description"))
            {
                control.Description = knob.Control.Metadata["Description"];
            }
            else
            {
                control.Description = string.Empty;
            }
            // Name is read directly, without the ContainsKey guard used for Description.
            control.Name = knob.Control.Metadata["Name"];
            control.Category = knob.Control.Category.Path;
            control.IsSettable = knob.Control.Settable;

            // The supported flags are compared upper-cased against "TRUE", so "true" and "True"
            // both count, and a missing key reads as empty and counts as not supported.
            if (control.Id == "XMP")
            {
                XmpTuningControl ctrl = control as XmpTuningControl;
                Error.Check(ctrl != null);

                ctrl.Profile1 = ReadMetadata(knob, "P1_Profile");
                ctrl.Platform1 = ReadMetadata(knob, "P1_Platform");
                if (ReadMetadata(knob, "P1_Supported").ToUpper(CultureInfo.InvariantCulture) == Boolean.TrueString.ToUpper(CultureInfo.InvariantCulture))
                {
                    ctrl.Profile1IsSupported = true;
                }

                ctrl.Profile2 = ReadMetadata(knob, "P2_Profile");
                ctrl.Platform2 = ReadMetadata(knob, "P2_Platform");
                if (ReadMetadata(knob, "P2_Supported").ToUpper(CultureInfo.InvariantCulture) == Boolean.TrueString.ToUpper(CultureInfo.InvariantCulture))
                {
                    ctrl.Profile2IsSupported = true;
                }
            }

            control.IsEnabled = knob.Control.Enabled;

            // Only settable knobs get possible values added; others keep whatever PossibleValues
            // the new control started with.
            if (control.IsSettable)
            {
                Error.Check(knob.Values.Supported != null, "Supported values null for a IsSettable knob");
                TuningValue autoVal = new TuningValue();
                bool autoValAdded = false;
                // The hardware-controlled value is first built with no units and precision 0, then
                // its Display is overwritten using the knob's real precision and units plus a
                // star. IsAuto is set only if that value's ID is "Auto".
                if (knob.Values.HardwareControlledMode != null) {
                    autoVal = CreateValue(knob.Values.HardwareControlledMode, string.Empty, 0, enumerationString, ratio);
                    decimal autoValOperand = knob.Values.HardwareControlledMode.Operand ?? 0;
                    
                    autoVal.Display = OperandToString(autoValOperand, ratio, knob.Values.Precision, units) + "*";
                    autoValAdded = true;

                    if (knob.Values.Supported.Count == 0)
                    {
                        control.PossibleValues.Add(autoVal);
                    }
                }
                
                // The hardware-controlled value goes in just before the first supported value
                // whose operand is at or above its raw operand; otherwise it is appended after the
                // loop. For example supported operands 1, 2 and 3 with an auto operand of 2 give
                // 1, 2*, 2, 3. A supported value with a null operand compares false and never
                // triggers the insertion.
                foreach (IValue val in knob.Values.Supported)
                {
                    TuningValue newVal = CreateValue(val, units, knob.Values.Precision, enumerationString, ratio);
                    if (autoValAdded)
                    {
                        // reorder the vals according to auto because autto is just a range val with a star
                        if (autoVal.RawValue <= val.Operand)
                        {
                            // special case, if our proposed auto value is equal to our current operand,
                            // just put the auto value in the list
                            control.PossibleValues.Add(autoVal);
                            autoValAdded = false;

                        }
                    }
                    control.PossibleValues.Add(newVal);
                }
                if (autoValAdded)
                {
                    control.PossibleValues.Add(autoVal);
                }
            }

            return control;
        }

        /// <summary>
        /// Reads units, enumeration and ratio the same way CreateControl does, then formats either
        /// the active value, when useActiveOnly is set or nothing is proposed, or the proposed
        /// value. The item pairs the knob id string with that value and the knob's Enabled flag.
        /// </summary>
        private static bool CreateTuningItem(IKnob knob, bool useActiveOnly, out TuningItem newValue)
        {
            newValue = new TuningItem();
            string propKey = knob.ID.ToString();

            string units = string.Empty;
            if (knob.Control.Metadata.ContainsKey("Units"))
            {
                units = knob.Control.Metadata["Units"];
            }
            string enumerationString = string.Empty;
            if (knob.Control.Metadata.ContainsKey("Enumeration"))
            {
                enumerationString = knob.Control.Metadata["Enumeration"];
            }
            decimal ratio = Convert.ToDecimal(1);

            if (knob.Control.Metadata.ContainsKey("Ratio"))
            {
                // As in CreateControl, a Ratio that fails to parse leaves ratio at 0, which means
                // no scaling.
                decimal.TryParse(knob.Control.Metadata["Ratio"], out ratio);
            }

            TuningValue val;
            if (knob.Values.Proposed == null || useActiveOnly)
            {
                val = CreateValue(knob.Values.Active, units, knob.Values.Precision, enumerationString, ratio);
            }
            else
            {
                val = CreateValue(knob.Values.Proposed, units, knob.Values.Precision, enumerationString, ratio);
            }
            newValue = new TuningItem(propKey, val, knob.Control.Enabled);
            return true;
        }

        /// <summary>
        /// Compares knobs with the same id on their enabled flag, active operand, proposed operand
        /// and how many supported values the two states share; knobs missing from the updated state
        /// are not compared.
        /// </summary>
        private static void FindProfileDelta(IState startingProfile, IState updatedProfile)
        {
            Error.Check(startingProfile != null, "Starting profile was null");
            Error.Check(updatedProfile != null, "Updated profile was null");
            Error.Check(startingProfile.Knobs != null, "Knobs null on starting profile");
            Error.Check(updatedProfile.Knobs != null, "Knobs null on updated profile");

            HashSet<IKnob> changedKnobs = new HashSet<IKnob>();

            foreach (KnobID knobId in startingProfile.Knobs.Keys)
            {
                bool foundDiff = false;
                IKnob startingKnob = startingProfile.Knobs[knobId];
                
                if (updatedProfile.Knobs.ContainsKey(knobId))
                {
                    IKnob updatedKnob = updatedProfile.Knobs[knobId];

                    // different if one is enabled and the other is not
                    if (updatedKnob.Control.Enabled != startingKnob.Control.Enabled)
                    {
                        foundDiff = true;
                        break;
                    }

                    if (updatedKnob.Values.Active.Operand != startingKnob.Values.Active.Operand)
                    {
                        foundDiff = true;
                        break;
                    }

                    
                    if ((updatedKnob.Values.Proposed.Operand != startingKnob.Values.Proposed.Operand))
                    {
                        foundDiff = true;
                        break;
                    }

                    // Intersect uses the default equality comparer for IValue.
                    var intersect = updatedKnob.Values.Supported.Intersect((IEnumerable<IValue>) startingKnob.Values.Supported);

                    if (intersect.Count() != startingKnob.Values.Supported.Count)
                    {
                        foundDiff = true;
                        break;
                    }
                }

                if (foundDiff)
                {
                    Logging.LogInfo("Item changed in proposed, id: " + startingKnob.ID);

                    Debug.Assert(!changedKnobs.Contains(startingKnob), "Item in changed knobs, when it should not be based on logic earlier in the function");
                    changedKnobs.Add(startingKnob);
                }
            }
        }
    }
}
