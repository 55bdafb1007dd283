/*
 * Runs the propose, resolve, order and activate cycle for tuning knobs that come from a plugin
 * manager. It keeps one shared State whose per-knob Proposed, Active and ActivationOrder values
 * drive each step. Callers propose a knob-to-value map or a profile: each entry is validated,
 * every knob gets a turn to resolve dependencies and to order activation, and the returned State
 * lists only knobs whose hash changed. Activation needs a valid, resolved and ordered state; it
 * applies knobs in ActivationOrder and either writes them into a hidden committed profile (reboot
 * path) or queues them for Shutdown to apply and persist. Public ITuning entry points check for
 * the Administrator role and for no running auto-tune before delegating to their ITuningInternal
 * counterparts, and Init must run first because it resolves the plugin and auto-tune managers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Permissions;
using System.Security.Principal;
using System.Threading;
using Intel.PerfTune.HardwareAbstraction;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.Knobs;
using Intel.PerfTune.Plugins;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.ServerUtilities;
using Intel.PerfTune.VirtualDevices;
using Intel.PerfTune.Watchdog;
using Intel.Utilities;

namespace Intel.PerfTune.Tuning
{
    /// <summary>
    /// Derives from MarshalByRefObject and returns a null lease from InitializeLifetimeService, so
    /// a remote proxy to it does not expire; the auto-tune members only forward to the resolved
    /// IAutoTuning.
    /// </summary>
    public class TransactionManager : MarshalByRefObject, ITransactionManager, ITuningInternal, ITuning, IAutoTuning
    {
        /// <summary>
        /// Shared message thrown by Lock, Unlock, LockChanged and Locked.
        /// </summary>
        private const string XTU_2_0_TUNING_LOCK = "Tuning Lock is not implemented for version 2.0";

        /// <summary>
        /// Makes Init run only once; it is set after the last-known-good handling and before
        /// UpdateReferenceClock.
        /// </summary>
        private bool initialized = false;

        /// <summary>
        /// The single live State that Propose, Activate and Discard change in place and that knobs
        /// receive by ref; CurrentState and several results hand out this same object.
        /// </summary>
        public State state = new State();

        /// <summary>
        /// Knob values applied in real time that still need committing; Shutdown proposes and
        /// activates each one with reboot semantics and writes it to the committed profile. A later
        /// activation of the same knob overwrites its entry.
        /// </summary>
        private Dictionary<KnobID, ValueID> pendingCommitList = new Dictionary<KnobID, ValueID>();
        /// <summary>
        /// Guards every read and write of pendingCommitList, since Activate and Shutdown may run on
        /// different remoting threads.
        /// </summary>
        private object pendingCommitLock = new object();

        private IPluginManager m_pluginManager;
        /// <summary>
        /// Both managers stay null until Init resolves them, so AutoTuneCheck and every forwarding
        /// member need Init to have run.
        /// </summary>
        private IAutoTuning m_autoTuneManager;

        /// <summary>
        /// Raised at the end of each activation with the live state.
        /// </summary>
        private SafeRemotingEventingHandler<ActiveStateChangedEventArgs> activeStateChangedEventHandler = new SafeRemotingEventingHandler<ActiveStateChangedEventArgs>();

        /// <summary>
        /// Returns the stored "CommittedState" profile or, if there is none, a new hidden profile
        /// tagged with CommittedState metadata; a new one is not saved here, callers save it
        /// through SaveCommittedProfile.
        /// </summary>
        private IProfile GetCommittedProfile()
        {
            ProfileID CommittedProfileId = new ProfileID("CommittedState");
            IProfileStore store = IoC.Resolve<IProfileStore>();
            IProfile CommittedProfile;
            if (store.Profiles.ContainsKey(CommittedProfileId))
                CommittedProfile = store.Profiles[CommittedProfileId];
            else
            {
                CommittedProfile = new Profile(CommittedProfileId);
                CommittedProfile.UserVisible = false;
                CommittedProfile.Metadata.Add("CommittedState", bool.TrueString);
            }

            return CommittedProfile;
        }

        private void SaveCommittedProfile(IProfile committed)
        {
            IProfileStore ProfileStore = IoC.Resolve<IProfileStore>();
            ProfileStore.Save(committed);
        }

        /// <summary>
        /// Starts BootErrors from the plugin init errors, then checks values committed before this
        /// boot against each knob's Boot value so that a setting that did not survive the reboot is
        /// reported.
        /// </summary>
        private void InitializeBootErrors()
        {
            BootErrors = new Dictionary<KnobID, string>(m_pluginManager.InitErrors.ToDictionary(k => k.Key, v => v.Value));

            IProfile committed = GetCommittedProfile();
            if (committed.Values.Count > 0)
            {
                // TickCount is milliseconds since system start as a signed 32-bit value and turns
                // negative after about 24.9 days; adding Int32.MaxValue brings a negative count
                // back to a positive span, e.g. -1000 becomes 2147482647 ms.
                double TimeSinceMachineStarted = Environment.TickCount;
                if (TimeSinceMachineStarted < 0)
                {
                    TimeSinceMachineStarted += Int32.MaxValue;
                }
                TimeSpan TimeSinceBoot = TimeSpan.FromMilliseconds(TimeSinceMachineStarted);
                // Estimated boot instant in UTC: the current time minus the uptime.
                DateTime BootTime = DateTime.UtcNow - TimeSinceBoot;

                //The danger here is that the committed modified time could have been saved during bootup and that modify time would legitimately be in the future when compared to machine boot time.
                if (committed.Modified.ToUniversalTime() < BootTime &&
                   (DateTime.UtcNow - committed.Modified.ToUniversalTime()) < TimeSpan.FromMilliseconds(2d * Int32.MaxValue))
                //The (now - modified) should be < 49.7 days.  This is a sanity check that the committed time hasn't yet wrapped around.
                {
                    // Inner join on knob ID, so knobs that appear on only one side are skipped; a
                    // knob is mismatched when its committed value differs from the value read at
                    // boot, e.g. committed 40 but boot reports 35.
                    IEnumerable<KnobID> mismatched = from c in committed.Values
                                                     join v in state.Knobs
                                                     on c.Key equals v.Key
                                                     where !c.Value.Equals(v.Value.Boot.ID)
                                                     select v.Key;
                    foreach (KnobID knob in mismatched)
                    {
                        // A knob that already has a plugin init error keeps that error instead of
                        // CommittedValueMismatch.
                        if (!BootErrors.ContainsKey(knob))
                            BootErrors.Add(knob, TuningErrors.CommittedValueMismatch.ToString());
                    }

                    //Clear the committed knobs once they have been checked
                    committed.Values.Clear();
                    // Saving the emptied profile stops the same values from being checked again;
                    // when the time check fails the values stay stored for a later start.
                    SaveCommittedProfile(committed);
                }
            }
        }

        /// <summary>
        /// Builds a WindowsPrincipal from the thread identity, which relies on the WindowsPrincipal
        /// policy that Init sets. A missing role throws ApplicationException; that and any other
        /// exception are logged and rethrown.
        /// </summary>
        private static void AdminCheck()
        {
            try
            {
                WindowsPrincipal Principal = new WindowsPrincipal((WindowsIdentity)Thread.CurrentPrincipal.Identity);
                if (!Principal.IsInRole(WindowsBuiltInRole.Administrator))
                    throw new ApplicationException("Tuning requires the Administrator role.");
            }
            catch (Exception ex)
            {
                LoggerBase<Logger>.TraceError("Exception occurred checking admin role");
                throw ex;
            }
        }

        /// <summary>
        /// Rejects tuning calls while the auto-tune manager reports a running auto-tune.
        /// </summary>
        private void AutoTuneCheck()
        {
            if (m_autoTuneManager.RunningAutoTune != null)
                throw new ApplicationException("Operation not supported when auto-tune is in progress.");
        }

        #region ITuning Implementation

        public void Init()
        {
            if (initialized)
                return;

            // Makes Thread.CurrentPrincipal a Windows principal so the WindowsIdentity cast in
            // AdminCheck can succeed.
            AppDomain.CurrentDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);

            m_pluginManager = IoC.Resolve<IPluginManager>();
            m_autoTuneManager = IoC.Resolve<IAutoTuning>();

            // Maps each knob ID to the knob's own Data object, so changes a Knob makes to its data
            // show through state and the reverse.
            state.Knobs = m_pluginManager.Knobs.ToDictionary(k => k.Key, v => v.Value.Data);

            // Has to follow the state.Knobs assignment, because the mismatch check joins against
            // state.Knobs.
            InitializeBootErrors();

            //HACK FIX FOR RESJ IF LIST ISN'T INITIALIZED CORRECTLY
            foreach (Knob Knob in m_pluginManager.Knobs.Values)
            {
                // Gives every knob one dependency-resolution pass over the shared state before any
                // proposal exists.
                Knob.ResolveDependencies(ref state);
            }

            IProfileStore store = IoC.Resolve<IProfileStore>();
            // Boot values are stored as last-known-good only when the watchdog did not report a
            // reset and no boot errors were found.
            if ((IoC.Resolve<IWatchdog>().Status & WatchdogStatus.WasReset) == 0 &&
                BootErrors.Count == 0)
            {
                ProfileID LastKnownGoodId = new ProfileID("LastKnownGoodProfile");
                IProfile lastKnownGood = null;
                if (store.Profiles.ContainsKey(LastKnownGoodId))
                    lastKnownGood = store.Profiles[LastKnownGoodId];
                else
                {
                    lastKnownGood = new Profile(LastKnownGoodId, "Last Known Good");
                    lastKnownGood.UserVisible = false;
                    lastKnownGood.Metadata["LastKnownGood"] = bool.TrueString;
                }

                //does last known good not contains all the knobs and their boot values?
                if (state.Knobs.Any(k => !lastKnownGood.Values.ContainsKey(k.Key) ||
                                        lastKnownGood.Values[k.Key] != k.Value.Boot.ID))
                {
                    // When any knob is missing from the profile or has a different boot value, the
                    // whole value map is replaced with the current boot values, which drops stale
                    // knobs as well.
                    lastKnownGood.Values = state.Knobs.ToDictionary(k => k.Key, v => v.Value.Boot.ID);
                    store.Save(lastKnownGood);
                }
            }
            LoggerBase<Logger>.Trace("Initialized TransactionManager");

            initialized = true;

            // Runs after initialized is set, so the reference clock cache takes the active host
            // clock value read at start.
            UpdateReferenceClock();
        }

        //this can be called by AM via remoting on shutdown or internally
        public void Shutdown()
        {
            LoggerBase<Logger>.Trace("TxM Shutdown");

            LoggerBase<Logger>.Trace("Unregistering watchdog timer coverage.");
            // Removes the real-time watchdog coverage that Activate registers when no reboot is
            // needed.
            IWatchdog watchdog = IoC.Resolve<IWatchdog>();
            watchdog.UnregisterWatchdogTimerObject(this);

            lock (pendingCommitLock)
            {
                if (pendingCommitList.Count > 0)
                {
                    LoggerBase<Logger>.Trace("Pending commits for next boot:");

                    // With pending commits, the watchdog is armed for the next boot unless it is
                    // already armed or cannot be armed at boot.
                    if ((watchdog.Status & WatchdogStatus.EnabledForNextBoot) == WatchdogStatus.EnabledForNextBoot)
                    {
                        LoggerBase<Logger>.Trace("Watchdog already enabled for next boot");
                    }
                    else if (watchdog.BootSupport == true)
                    {
                        watchdog.EnableOnNextBoot();
                    }
                    else
                    {
                        LoggerBase<Logger>.TraceWarn("Watchdog does not support enabling at boot");
                    }
                }
                IProfile CommittedProfile = GetCommittedProfile();
                // Auto-persist is off during the loop, and PersistData runs once after the
                // committed profile has been saved.
                IoC.Resolve<IDiskStoreDevice>().SetAutoPersist(false);
                foreach (KeyValuePair<KnobID, ValueID> commit in pendingCommitList)
                {
                    LoggerBase<Logger>.Trace("TxM Shutdown: committing Knob {0} with value {1}", commit.Key, commit.Value);
                    Knob knob = m_pluginManager.Knobs[commit.Key];
                    if (!knob.Data.Settable)
                    {
                        LoggerBase<Logger>.TraceError("Non-settable knob exists in pending commit list: " + commit.Key);
                    }
                    else
                    {
                        // Propose followed by Activate(true) applies the queued value the same way
                        // Activate does when a reboot is required.
                        knob.Propose(commit.Value);
                        knob.Activate(true);
                    }
                    // The value is recorded in the committed profile even when the knob was
                    // skipped as non-settable.
                    CommittedProfile.Values[commit.Key] = commit.Value;
                }
                LoggerBase<Logger>.Trace("Done committing individual knobs");
                SaveCommittedProfile(CommittedProfile);
                IoC.Resolve<IDiskStoreDevice>().PersistData();

                LoggerBase<Logger>.Trace("Done saving committed profile");
                // Emptying the list means a second Shutdown, such as Reboot after an earlier
                // Shutdown, does not apply the values again.
                pendingCommitList.Clear();
                LoggerBase<Logger>.Trace("Cleared pending commit list");
            }
        }

        #region Tuning Interface

        /// <summary>
        /// Tuning locks are not available; this and the other lock members always throw
        /// NotImplementedException.
        /// </summary>
        public bool Lock(out string token, out IState current)
        {
            throw new NotImplementedException(XTU_2_0_TUNING_LOCK);
        }

        public void Unlock(string token)
        {
            throw new NotImplementedException(XTU_2_0_TUNING_LOCK);
        }

        public event EventHandler<LockChangedEventArgs> LockChanged
        {
            add
            {
                throw new NotImplementedException(XTU_2_0_TUNING_LOCK);
            }
            remove
            {
                throw new NotImplementedException(XTU_2_0_TUNING_LOCK);
            }
        }

        public bool Locked
        {
            get
            {
                throw new NotImplementedException(XTU_2_0_TUNING_LOCK);
            }
        }

        #endregion

        #region Tuning State

        /// <summary>
        /// Returns the live shared state, not a snapshot.
        /// </summary>
        public IState CurrentState
        {
            get { return state; }
        }

        /// <summary>
        /// Subscriptions are stored in the safe remoting handler that Activate invokes.
        /// </summary>
        public event EventHandler<ActiveStateChangedEventArgs> ActiveStateChanged
        {
            add { activeStateChangedEventHandler.EventHandler += value; }
            remove { activeStateChangedEventHandler.EventHandler -= value; }
        }
        #endregion

        #region Tuning Execution

        /// <summary>
        /// Admin and auto-tune checks guard only the public path; internal callers use
        /// ITuningInternal directly.
        /// </summary>
        bool ITuning.Propose(IDictionary<KnobID, ValueID> proposal, out IState result)
        {
            AdminCheck();
            AutoTuneCheck();
            return ((ITuningInternal)this).Propose(proposal, out result);
        }

        /// <summary>
        /// A reboot is needed when any knob with a changed proposal is flagged RebootRequired, or
        /// when its proposal equals its HardwareControlledMode and that mode or the knob needs a
        /// reboot. Example: a changed proposal equal to HardwareControlledMode with
        /// HardwareControlledModeRequiresReboot set returns true.
        /// </summary>
        private static bool StateRequiresReboot(State state)
        {
            bool RebootRequired = false;

            //check for impacts that are true no matter what
            IEnumerable<KnobData> ProposedKnobs =
                from p in state.Knobs.Values
                where p.Proposed != null
                && p.Proposed != p.Active
                select p;

            bool TempBool;
            foreach (KnobData Temp in ProposedKnobs)
            {
                TempBool = Temp.Proposed == Temp.Active;
                LoggerBase<Logger>.Trace("Knob requires reboot: " + Temp.Configuration.ID + TempBool);
            }

            RebootRequired = (from p in state.Knobs.Values
                              where p.Proposed != null
                              && p.Proposed != p.Active
                              select p
                              ).Any(r => r.RebootRequired);

            RebootRequired = RebootRequired ||
                             (from p in state.Knobs.Values
                              where p.Proposed != null
                              && p.HardwareControlledMode != null
                              && p.Proposed != p.Active
                              && p.Proposed == p.HardwareControlledMode
                              select p).Any(r => r.HardwareControlledModeRequiresReboot ||
                                                    r.RebootRequired);
            return RebootRequired;
        }

        /// <summary>
        /// Takes a hash of every knob before proposing, proposes each entry, resolves and orders
        /// only when every entry was accepted, and then returns a clone that keeps just the knobs
        /// whose hash changed.
        /// </summary>
        bool ITuningInternal.Propose(IDictionary<KnobID, ValueID> proposal, out IState result)
        {
            // Errors from the previous proposal are cleared, but Proposed values set earlier stay
            // on the knobs until Discard.
            state.Errors.Clear();

            //value comparison after the propose
            //create a dictionary with knobId and hash values
            //ex: knobid.hardwarebusratio, 2323234432
            Dictionary<KnobID, int> HashValueDictionary = state.Knobs.ToDictionary(k => k.Key, v => v.Value.Hash);

            state.LastProposal = proposal;

            // assume we'll be valid at first
            state.Valid = true;

            // Every entry is checked, so all errors are collected and valid entries are still
            // proposed even when another makes the state invalid; IDs the plugin manager does not
            // know are skipped without an error.
            foreach (KnobID id in proposal.Keys)
            {
                LoggerBase<Logger>.Trace("Proposing knob {0}: value {1}", id, proposal[id]);
                if (m_pluginManager.Knobs.ContainsKey(id))
                {
                    Knob knob = m_pluginManager.Knobs[id];

                    if (!m_pluginManager.Knobs[id].Data.Settable)
                    {
                        string err = LogTools.Format("Knob {0} is not settable", id, proposal[id]);
                        LoggerBase<Logger>.TraceWarn(err);
                        state.Errors[id] = TuningErrors.NotSettable.ToString();
                        state.Valid = false;
                    }
                    else if (!knob.Validate(proposal[id]))
                    {
                        string err = LogTools.Format("Knob {0}: Proposal value {1} is not supported", id, proposal[id]);
                        LoggerBase<Logger>.TraceWarn(err);
                        state.Errors[id] = TuningErrors.UnsupportedValue.ToString();
                        state.Valid = false;
                    }
                    else
                    {
                        knob.Propose(proposal[id]);
                    }
                }
                // don't do anything if the knob doesn't exist. if we set 'valid'
                // to false then we'd show an error when trying to switch between
                // configurations on a platform that doesn't support a certain knob
            }

            // Computed even for an invalid proposal, so the result always carries the reboot flag.
            state.RebootRequired = StateRequiresReboot(state);

            if (state.Valid)
            {
                // our state is currently valid, so proposal is either (1) the
                // primary proposal itself or (2) based on the primary proposal and
                // thus faulty knob proposals within *would* render it invalid


                // control transfer to all knobs for safety value resolution
                state.Resolved = false;
                // Each knob in turn may take over resolution and set Resolved, which ends the
                // loop; afterwards Resolved is forced true so Activate's precondition holds even
                // if no knob claimed it.
                state.Ordered = false;
                LoggerBase<Logger>.Trace("Resolving dependencies");
                foreach (Knob knob in m_pluginManager.Knobs.Values)
                {
                    knob.ResolveDependencies(ref state);
                    if (state.Resolved)
                    {
                        // stop at first knob that resolves the dependencies
                        break;
                    }
                }
                state.Resolved = true;

                LoggerBase<Logger>.Trace("Ordering knob activation");
                // Ordering follows the same first-claimant rule and also ends with Ordered forced
                // true.
                foreach (Knob knob in m_pluginManager.Knobs.Values)
                {
                    knob.Order(ref state);
                    if (state.Ordered)
                    {
                        // stop at first knob that orders the dependencies
                        break;
                    }
                }
                state.Ordered = true;
            }

            // now modify the result to only show dependent knobs with changed values
            {
                // Unchanged knobs are removed from a clone, so the live state keeps every knob.
                // Example: with 10 knobs of which 2 changed hash, the result holds 2 knobs.
                State changedResult = (State)state.Clone();

                foreach (KnobID key in state.Knobs.Keys)
                {
                    if (HashValueDictionary.ContainsKey(key) &&
                        state.Knobs[key].CheckHash(HashValueDictionary[key]))
                    {
                        changedResult.Knobs.Remove(key);
                    }
                }
                result = changedResult;
                // Valid comes from the clone, so it reflects every rejected entry.
                return result.Valid;
            }
        }

        bool ITuning.Propose(IProfile proposal, out IState result)
        {
            AdminCheck();
            AutoTuneCheck();

            return ((ITuningInternal)this).Propose(proposal, out result);
        }

        /// <summary>
        /// Passes only known, settable knobs to the map-based Propose; unknown IDs are then
        /// reported as InvalidKnob, and non-settable ones are dropped without an error.
        /// </summary>
        bool ITuningInternal.Propose(IProfile proposal, out IState result)
        {
            string ApplyOnlyString = string.Empty;
            //Look for the "ApplyOnly" setting which passes through to the State
            if (proposal.Metadata.TryGetValue("ApplyOnly", out ApplyOnlyString))
            {
                // ApplyOnly is written straight into the state and lasts until Activate resets it;
                // an unparsable value leaves false, and a profile without the key leaves the
                // earlier value in place.
                if (!bool.TryParse(ApplyOnlyString, out state.ApplyOnly))
                    LoggerBase<Logger>.TraceWarn("Profile {0} has an invalid Metadata \"ApplyOnly\" value: {1}", proposal.ID, ApplyOnlyString);
            }

            //Translated State through State Transition        
            Dictionary<KnobID, ValueID> KnobProposal = proposal.Values.Where(p => state.Knobs.ContainsKey(p.Key))
                                                                      .Where(p => state.Knobs[p.Key].Settable)
                                                                      .ToDictionary(k => k.Key, v => v.Value);

            ((ITuningInternal)this).Propose(KnobProposal, out result);

            //Deal with knobs in the profile that aren't contained in Knobs at all.
            if (proposal.Values.Keys.Any(k => !state.Knobs.ContainsKey(k)))
            {
                //List out knobs that don't exist.
                foreach (KnobID MissingKnob in proposal.Values.Keys.Where(k => !state.Knobs.ContainsKey(k)))
                {
                    // Cannot collide with earlier errors, because the inner Propose cleared Errors
                    // and only reports knobs that exist.
                    state.Errors.Add(MissingKnob, TuningErrors.InvalidKnob.ToString());
                }

                // With unknown knobs the result becomes the full live state, not the changed-only
                // clone; Valid is left as is, so unknown knobs alone do not make the call return
                // false.
                result = state;
            }

            return result.Valid;
        }

        /// <summary>
        /// Names are stored as strings in Errors and BootErrors.
        /// </summary>
        private enum TuningErrors
        {
            CommittedValueMismatch,
            NotSettable,
            UnsupportedValue,
            InvalidKnob,
        };

        void ITuning.Activate()
        {
            AdminCheck();
            AutoTuneCheck();
            ((ITuningInternal)this).Activate();
        }

        /// <summary>
        /// Copies the active operand of the HostClockFrequency knob into
        /// HWValueCache.ReferenceClock; a missing knob, data, value or operand leaves the cache
        /// unchanged, and any exception is only logged so Init and Activate go on.
        /// </summary>
        private void UpdateReferenceClock()
        {
            try
            {
                KnobID ReferenceClockKnobId = new KnobID("HostClockFrequency");

                if (state.Knobs.ContainsKey(ReferenceClockKnobId))
                {
                    KnobData ReferenceClockKnobData = state.Knobs[ReferenceClockKnobId];

                    if (ReferenceClockKnobData != null)
                    {
                        if (ReferenceClockKnobData.Active != null)
                        {
                            if (ReferenceClockKnobData.Active.Operand.HasValue)
                            {
                                HWValueCache.ReferenceClock = ReferenceClockKnobData.Active.Operand ?? new decimal(0);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LoggerBase<Logger>.TraceError("Unhandled exception occurred updating reference clock: " + e.ToString());
            }
        }

        void ITuning.Activate(bool overrideRealTime)
        {
            AdminCheck();
            AutoTuneCheck();
            ((ITuningInternal)this).Activate(overrideRealTime);
        }

        void ITuningInternal.Activate()
        {
            ((ITuningInternal)this).Activate(false);
        }

        /// <summary>
        /// Checks Valid, Resolved and Ordered first, picks the reboot or real-time path, activates
        /// changed knobs in ActivationOrder, records settable values unless ApplyOnly is set, and
        /// then notifies subscribers.
        /// </summary>
        void ITuningInternal.Activate(bool overrideRealTime)
        {
            if (!state.Valid)
            {
                LoggerBase<Logger>.TraceError("Activation failed: state is not valid.");
                throw new InvalidOperationException("Invalid state");
            }
            if (!state.Resolved)
            {
                LoggerBase<Logger>.TraceError("Activation failed: state is not resolved.");
                throw new InvalidOperationException("Invalid state");
            }
            if (!state.Ordered)
            {
                LoggerBase<Logger>.TraceError("Activation failed: state is not ordered.");
                throw new InvalidOperationException("Invalid state");
            }

            // overrideRealTime sends even real-time-capable changes down the reboot path.
            bool RequiresReboot = overrideRealTime || state.RebootRequired;

            LoggerBase<Logger>.Trace("Activation requires reboot: {0} (overrideRealTime = {1}, state.RebootRequired = {2})",
                RequiresReboot, overrideRealTime, state.RebootRequired);

            IWatchdog watchdog = IoC.Resolve<IWatchdog>();
            if (RequiresReboot)
            {
                if (watchdog.BootSupport == true)
                {
                    LoggerBase<Logger>.Trace("Changes require reboot; enabled watchdog on next boot");
                    watchdog.EnableOnNextBoot();
                }
                else
                {
                    LoggerBase<Logger>.TraceWarn("Changes require reboot, but watchdog does not support enabling at boot");
                }
            }
            else
            {
                LoggerBase<Logger>.Trace("Changes do not require reboot; registering for watchdog coverage");
                // The real-time path relies on watchdog timer coverage, which Shutdown
                // unregisters.
                watchdog.RegisterWatchdogTimerObject(this);
            }

            IProfile ActiveStateProfile = null;
            //isn't LINQ great
            IEnumerable<KnobID> OrderedKnobs =
                from k in state.Knobs.OrderBy(k => k.Value.ActivationOrder)
                select k.Key;

            // OrderBy is ascending and stable, so knobs with equal ActivationOrder keep dictionary
            // order.
            foreach (KnobID id in OrderedKnobs)
            {
                KnobData knob = state.Knobs[id];
                // Knobs whose proposal is null or equal to the active value are not activated.
                if (knob.Proposed != null && knob.Proposed != knob.Active)
                {
                    LoggerBase<Logger>.Trace("Activating knob {0}", id);
                    m_pluginManager.Knobs[id].Activate(RequiresReboot);
                    // ApplyOnly applies values without writing them to the committed profile or
                    // the pending list.
                    if (knob.Settable && !state.ApplyOnly)
                    {
                        if (RequiresReboot)
                        {
                            if (ActiveStateProfile == null)
                                ActiveStateProfile = GetCommittedProfile();
                            // On the reboot path the committed value goes into the profile, and
                            // any older pending real-time entry is dropped so Shutdown does not
                            // apply it over the new value.
                            ActiveStateProfile.Values[id] = knob.Committed.ID;

                            lock (pendingCommitLock)
                            {
                                if (pendingCommitList.ContainsKey(id))
                                    pendingCommitList.Remove(id);
                            }
                        }
                        else
                        {
                            //Only update the pendingCommitList after the knob has finished activating.
                            lock (pendingCommitLock)
                            {
                                // Read after Activate returns, so the queued value is the one the
                                // knob actually took.
                                pendingCommitList[id] = state.Knobs[id].Active.ID;
                            }
                        }
                    }
                }

                // Every knob's order is reset, changed or not, ready for the next Order pass.
                knob.ActivationOrder = 0;
            }

            if (ActiveStateProfile != null)
            {
                // The committed profile is saved once, after all knobs are activated.
                SaveCommittedProfile(ActiveStateProfile);
            }

            // Limits ApplyOnly to a single activation.
            state.ApplyOnly = false;

            ActiveStateChangedEventArgs ActiveStateResult = new ActiveStateChangedEventArgs(state);
            // Subscribers receive the live state object.
            activeStateChangedEventHandler.Invoke(this, ActiveStateResult);

            //Update Reference Clock if it has been changed
            UpdateReferenceClock();
        }

        void ITuning.Reboot()
        {
            AdminCheck();
            AutoTuneCheck();
            ((ITuningInternal)this).Reboot();
        }

        /// <summary>
        /// Shutdown runs first so pending commits are applied and persisted; then the virtual
        /// device processor is shut down and the process token is adjusted before the reboot is
        /// requested.
        /// </summary>
        void ITuningInternal.Reboot()
        {
            // THIS HAPPENS ON THE SERVER SIDE
            Shutdown();

            IoC.Resolve<IVirtualDeviceCommandProcessor>().Shutdown();

            Utilities.Shutdown.ModifyAccessTokenForShutdown();
            Utilities.Shutdown.Reboot();
        }

        void ITuning.Discard(out IState result)
        {
            AdminCheck();
            AutoTuneCheck();
            ((ITuningInternal)this).Discard(out result);
        }

        /// <summary>
        /// Clears every proposal and lets every knob resolve dependencies (no early stop here),
        /// then clears RebootRequired. The live state is returned, and Valid, Resolved and Ordered
        /// are left unchanged.
        /// </summary>
        void ITuningInternal.Discard(out IState result)
        {
            AdminCheck();

            LoggerBase<Logger>.Trace("Discarding all proposed values");
            foreach (KnobData knob in state.Knobs.Values)
            {
                knob.Proposed = null;
            }
            LoggerBase<Logger>.Trace("Resolving dependencies");
            foreach (Knob knob in m_pluginManager.Knobs.Values)
            {
                knob.ResolveDependencies(ref state);
            }
            state.RebootRequired = false;
            result = state;
        }

        #endregion

        #region TuningBoot
        /// <summary>
        /// Null until Init; afterwards holds plugin init errors plus committed-value mismatches,
        /// keyed by knob.
        /// </summary>
        public IDictionary<KnobID, string> BootErrors { get; private set; }
        #endregion

        #region TuningPermissions
        /// <summary>
        /// Used by clients to determine Administrator permissions. 
        /// </summary>
        public bool CheckPermission()
        {
            // Only ApplicationException maps to false; any other exception from AdminCheck reaches
            // the caller.
            try
            {
                AdminCheck();
                return true;
            }
            catch (ApplicationException)
            {
                return false;
            }
        }
        #endregion

        #endregion

        #region IAutoTuning Implementation

        #region Events

        /// <summary>
        /// Handlers are attached directly to the auto-tune manager, so Init must have run.
        /// </summary>
        public event EventHandler<AutoTuneCompletedEventArgs> AutoTuneCompleted
        {
            add { m_autoTuneManager.AutoTuneCompleted += value; }
            remove { m_autoTuneManager.AutoTuneCompleted -= value; }
        }

        public event EventHandler<AutoTuneProgressChangedEventArgs> AutoTuneProgressChanged
        {
            add { m_autoTuneManager.AutoTuneProgressChanged += value; }
            remove { m_autoTuneManager.AutoTuneProgressChanged -= value; }
        }

        #endregion

        #region Public API

        public IList<IAutoTune> AutoTuneScripts
        {
            get
            {
                return m_autoTuneManager.AutoTuneScripts;
            }
        }

        public IList<AutoTuneProgressChangedEventArgs> AutoTuneProgress
        {
            get { return m_autoTuneManager.AutoTuneProgress; }
        }

        public AutoTuneCompletedEventArgs AutoTuneCompletion
        {
            get { return m_autoTuneManager.AutoTuneCompletion; }
        }

        public AutoTuneID RunningAutoTune
        {
            get { return m_autoTuneManager.RunningAutoTune; }
        }

        /// <summary>
        /// Of the auto-tune members, only starting an auto-tune requires the Administrator role;
        /// preview, reset and cancel forward without checks.
        /// </summary>
        public void AutoTuneAsync(AutoTuneID autotune, TuningTimeID tuningTime, VoltageSpecID voltageSpec, IDictionary<ParamID, ValueID> config)
        {
            AdminCheck();
            m_autoTuneManager.AutoTuneAsync(autotune, tuningTime, voltageSpec, config);
        }

        public IAutoTunePreview PreviewAutoTune(AutoTuneID autotune, TuningTimeID tuningTime, VoltageSpecID voltageSpec, IDictionary<ParamID, ValueID> config)
        {
            return m_autoTuneManager.PreviewAutoTune(autotune, tuningTime, voltageSpec, config);
        }

        public void ResetAutoTuningDelay()
        {
            m_autoTuneManager.ResetAutoTuningDelay();
        }

        public void CancelAutoTuneAsync()
        {
            m_autoTuneManager.CancelAutoTuneAsync();
        }
        #endregion

        /// <summary>
        /// A null lease gives the remoted object an unlimited lifetime; the LinkDemand limits
        /// direct callers to code granted the Infrastructure permission.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            // infinite lifetime
            return null;
        }

        #endregion
    }
}
