/*
 * Applies the stored profile named in each profile-manager change notification through the tuning
 * service, and restores the earlier state when the profile is cleared. The constructor resolves
 * the manager, tuning and store services from the container. It subscribes to changes only when
 * all three resolve, so an agent missing any of them never receives notifications. The handler
 * looks up the new ID in the store and assigns AppliedProfile, whose setter proposes and activates
 * the profile. On the first successful apply, the setter snapshots the prior state as
 * OriginalProfile. Dispose removes the subscription.
 */
using System;
using System.Globalization;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.RemotingBoundary2;
using Intel.Utilities;

namespace Intel.PerfTune.Profiles
{
    public class Agent: IDisposable
    {
        /// <summary>
        /// Backing field for AppliedProfile, written only by its setter after Propose succeeds and
        /// Activate runs, so it names the profile that tuning accepted.
        /// </summary>
        IProfile appliedProfile;

        protected IProfileManager Manager { get; private set; }
        protected ITuning Tuning { get; private set; }
        protected IProfile OriginalProfile { get; private set; }
        protected IProfileStore ProfileStore { get; private set; }

        public Agent()
        {
            Manager = IoC.Resolve<IProfileManager>();
            Tuning = IoC.Resolve<ITuning>();
            ProfileStore = IoC.Resolve<IProfileStore>();

            // The handler and setter use ProfileStore and Tuning without null checks, so
            // subscribing with any service missing would fail on the first notification; instead
            // each missing service is just logged.
            if ((Manager != null) && (Tuning != null) && (ProfileStore != null))
            {
                Manager.ProfileChanged += OnManagedProfileChanged;
                Logger.Trace("Profiles.Agent initialized.");
            }
            else
            {
                if (Manager == null) Logger.TraceError("IProfileManager interface is not available");
                if (Tuning == null) Logger.TraceError("ITuning interface is not available");
                if (ProfileStore == null) Logger.TraceError("IProfileStore interface is not available");
            }
        }

        public override string ToString()
        {
            return String.Format(CultureInfo.InvariantCulture, "ProfileAgent:  AppliedProfile = {0}",
                               appliedProfile != null ? appliedProfile.ToString() : "None");
        }

        /// <summary>
        /// A null NewProfileID means "clear". An ID not found in the store is logged and leaves the
        /// applied profile unchanged. An ID that maps to a null entry is silently ignored.
        /// </summary>
        private void OnManagedProfileChanged(object sender, ProfileChangedEventArgs e)
        {
            if (e.NewProfileID != null)
            {
                IProfile newProfile;
                if (ProfileStore.Profiles.TryGetValue(e.NewProfileID, out newProfile))
                {
                    if (newProfile != null)
                    {
                        Logger.Trace("Applying Profile: {0}", newProfile.ToString());
                        AppliedProfile = newProfile;
                    }
                }
                else
                {
                    Logger.TraceWarn("Cannot find profile to apply with ID = {0}", e.NewProfileID);
                }
            }
            else
            {
                Logger.TraceWarn("Removing Applied Profile");
                AppliedProfile = null;
            }
        }

        public IProfile AppliedProfile
        {
            get
            {
                return appliedProfile;
            }
            protected set
            {
                // Assigning the profile that is already applied does nothing, so the same profile
                // is never proposed twice in a row.
                if (appliedProfile != value)
                {
                    if (value != null)
                    {
                        // The snapshot is taken before Propose and Activate change the current
                        // state. It is kept only if this turns out to be the first successful
                        // apply.
                        IProfile original = Tuning.CurrentState.ToProfile();
                        IState proposedState;
                        if (Tuning.Propose(value, out proposedState))
                        {
                            Tuning.Activate();
                            appliedProfile = value;

                            // Applying A and then B keeps the state from before A, so clearing
                            // returns there rather than to A.
                            if (OriginalProfile == null)
                            {
                                // This is the first time we have Applied a Profile
                                // store the original one in case we want to get back.
                                OriginalProfile = original;
                            }
                        }
                        else
                        {
                            Logger.TraceError("Failed to Apply Profile (ID={0})", value.ID.ToString());
                        }
                    }
                    else if (OriginalProfile != null)
                    {
                        // Clearing when no original was recorded does nothing. After a successful
                        // restore both fields are null, so the next apply takes a fresh snapshot.
                        // On failure both fields stay set, so a later clear can retry.
                        Logger.Trace("Restoring Original Profile (ID={0})", OriginalProfile.ID.ToString());
                        IState proposedState;
                        if (Tuning.Propose(OriginalProfile, out proposedState))
                        {
                            Tuning.Activate();
                            appliedProfile = value;
                            OriginalProfile = null;
                        }
                        else
                        {
                            Logger.TraceError("Failed to Restore Profile (ID={0})", OriginalProfile.ID.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only explicit disposal detaches the handler. The null check covers a manager that failed
        /// to resolve.
        /// </summary>
        protected virtual void Dispose(bool explicitDisposing)
        {
            // releasing managed resources
            if (explicitDisposing)
            {
                if (Manager != null)
                {
                    Manager.ProfileChanged -= OnManagedProfileChanged;
                    Logger.Trace("Profiles.Agent Disposed!");
                }
            }
        }

        public void Dispose()
        {
            Dispose(true); //true: safe to free managed resources
            GC.SuppressFinalize(this); // This object will be cleaned up by the Dispose method.
                                       // Therefore, you should call GC.SupressFinalize to
                                       // take this object off the finalization queue 
                                       // and prevent finalization code for this object
                                       // from executing a second time.
        }
    }
}
