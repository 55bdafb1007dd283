/*
 * Adapts the service's profile store and profile manager to the IProfilesModel interface.
 * Initialize must run first: it fetches both objects from the PerfTuneService singleton into
 * fields that the other methods rely on. The static CreateProfile turns stored IProfile objects
 * into SavedProfile data, and GetProfiles lists them with Defaults first. RenameProfile and
 * DeleteProfile search that list by id and then act on the raw profile each entry carries. Power
 * switching uses two fixed rules, one per power source, each tied to an AC or DC condition;
 * SetAcDcProfiles writes them, and the other two power methods toggle and inspect them.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Intel.PerfTune.RemotingBoundary2;

using PT = PerfTuneCommon;
using PTLOG = PerfTuneCommon.Logging;

#endregion

namespace PerfTuneServiceLayer
{
    //This class is defined to implement the ProfileModel Contract
    public class ProfilesModel : PT.Interfaces.IProfilesModel
    {
        /// <summary>
        /// Fixed rule ids shared by the three power-switching methods; because rules are keyed by
        /// id, replacing them in SetAcDcProfiles keeps one AC rule and one DC rule.
        /// </summary>
        private const string ACRuleId = "ACRule";
        private const string DCRuleId = "DCRule";

        /// <summary>
        /// Condition names that SetAcDcProfiles attaches to the rules with the value "true".
        /// </summary>
        private const string ACPowerCondition = ("ACPower");
        private const string DCPowerCondition = ("DCPower");

        #region IProfilesModel Members
        /// <summary>
        /// Null until Initialize sets them; if the manager lookup fails, the store field is still
        /// set.
        /// </summary>
        Intel.PerfTune.RemotingBoundary2.IProfileStore profileStore;
        Intel.PerfTune.RemotingBoundary2.IProfileManager profileManager;

        /// <summary>
        /// Returns false when either object is missing, and logs the manager's enabled flag and
        /// every existing rule. Exceptions are logged and rethrown rather than turned into false.
        /// </summary>
        public bool Initialize()
        {
            try
            {
                profileStore = PerfTuneService.Instance().ProfileStore;

                if (profileStore == null)
                {
                    PTLOG.LogError("Profile store was null");
                    return false;
                }

                profileManager = PerfTuneService.Instance().ProfileManager;
                if (profileManager == null)
                {
                    PTLOG.LogError("Profile manager was null");
                    return false;
                }

                PTLOG.LogInfo("Profile manager enabled: " +
                              profileManager.Enabled.ToString(CultureInfo.InvariantCulture));
                // Logging only; the rules are read, not changed.
                foreach (RuleID removeId in profileManager.ProfileRules.Keys)
                {
                    IRule rule = profileManager.ProfileRules[removeId];
                    PTLOG.LogInfo("Rule: " + removeId.ToString() + " Name: " + rule.DisplayName + " Enabled: " +
                                  rule.Enabled.ToString(CultureInfo.InvariantCulture));
                    PTLOG.LogInfo("RUle Profile Id: " + rule.ProfileID);
                }
            }
            catch (Exception ex)
            {
                PTLOG.LogException(ex, "Exception occurred initializing profile manager");
                throw;
            }
            return true;
        }

        /// <summary>
        /// Replaces the AC and DC rules so that each points at the given profile, then turns the
        /// profile manager on. Exceptions are logged and give false. If one occurs after the AC
        /// rule is written, that rule stays in place and the manager's enabled flag is left
        /// untouched.
        /// </summary>
        public bool SetAcDcProfiles(string acProfileId, string dcProfileId)
        {
            PT.Error.Check(acProfileId != null, "ACProfile id was null in SetDCProfiles");
            PT.Error.Check(dcProfileId != null, "DCProfile was null in SetACDCProfiles");
            PTLOG.LogInfo("Setting acdcprofiles, acid: " + acProfileId + " Dc Id: " + dcProfileId);
            try
            {
                ProfileID acId = new ProfileID(acProfileId);
                RuleID acRuleId = new RuleID(ACRuleId);

                PTLOG.LogInfo("Seeing if Profile rule already exists");
                // Removing first makes a repeated call replace the earlier AC rule with one that
                // points at the new profile.
                if (profileManager.ProfileRules.ContainsKey(acRuleId))
                {
                    PTLOG.LogInfo("Deleting rule that already exists: " + acRuleId);
                    profileManager.RemoveRule(profileManager.ProfileRules[acRuleId]);
                }

                PTLOG.LogInfo("Adding a rule to profile manager");
                IRule acRule = profileManager.AddRule(acId, acRuleId);
                PT.Error.Check(acRule != null);
                acRule.Enabled = true;

                PTLOG.LogInfo("Adding a condition to rule");
                acRule.AddCondition(ACPowerCondition, "true");

                ProfileID dcId = new ProfileID(dcProfileId);
                PT.Error.Check(acRule != null);
                RuleID dcRuleId = new RuleID(DCRuleId);

                PTLOG.LogInfo("Seeing if dc rule already exists");
                if (profileManager.ProfileRules.ContainsKey(dcRuleId))
                {
                    PTLOG.LogInfo("Removing pre-existing dc rule");
                    profileManager.RemoveRule(profileManager.ProfileRules[dcRuleId]);
                }

                PTLOG.LogInfo("Adding dc rule to profile maanger");
                IRule dcRule = profileManager.AddRule(dcId, dcRuleId);
                PT.Error.Check(dcRule != null);
                dcRule.Enabled = true;

                PTLOG.LogInfo("Adding dc power condition to rule");
                dcRule.AddCondition(DCPowerCondition, "true");

                // Enabled last, so switching turns on only once both rules are in place.
                profileManager.Enabled = true;
            }
            catch (Exception ex)
            {
                PTLOG.LogException(ex, "Exception setting AcDc Profiles");
                return false;
            }
            return true;
        }
        private bool IsValidProfileId(ProfileID id)
        {
            return true;
        }

        /// <summary>
        /// Turning off only clears the manager's flag and keeps the rules, so a later enable can
        /// reuse them. Turning on when the manager is already enabled returns true without looking
        /// at the rules. Otherwise both rules must already exist, as made by SetAcDcProfiles, or
        /// the call returns false. Exceptions are logged and give false.
        /// </summary>
        public bool EnablePowerSwitching(bool enable)
        {
            PT.Error.Check(profileManager != null, "Profile manager was null in EnablePowerSwitching");
            PTLOG.LogInfo("Enable Power Switching called: " + enable.ToString(CultureInfo.InvariantCulture));
            try
            {
                RuleID acRuleId = new RuleID(ACRuleId);
                RuleID dcRuleId = new RuleID(DCRuleId);

                if (enable)
                {
                    PTLOG.LogInfo("About to check if profile manager is enabled or disabled");
                    if (!profileManager.Enabled)
                    {
                        PTLOG.LogInfo("Checking if profileulres exist already");
                        if (profileManager.ProfileRules.ContainsKey(acRuleId) &&
                            profileManager.ProfileRules.ContainsKey(dcRuleId))
                        {
                            PTLOG.LogInfo("Profile manager was disabled");
                            profileManager.Enabled = true;
                            IRule acRule = profileManager.ProfileRules[acRuleId];
                            IRule dcRule = profileManager.ProfileRules[dcRuleId];
                            PT.Error.Check(acRule != null, "ACRule was null in EnablePowerSwitching");
                            PT.Error.Check(dcRule != null, "DCRule was null in EnablePowerSwitcing");

                            if (IsValidProfileId(acRule.ProfileID) && IsValidProfileId(dcRule.ProfileID))
                            {
                                PTLOG.LogInfo("Enablig ac/dc rules");
                                profileManager.Enabled = true;
                            }
                            else
                            {
                                PTLOG.LogError("Invalid profile ids exist in rule");
                                return false;
                            }
                        }
                        else
                        {
                            PTLOG.LogError("AC and or DC Rules do not exist to turn on");
                            return false;
                        }
                    }
                }
                else
                {
                    PTLOG.LogInfo("About to set ProfileManager enabled to false");
                    profileManager.Enabled = false;
                }
            }
            catch (Exception ex)
            {
                PTLOG.LogException(ex, "Exception enabling power switching");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true only when the manager is enabled and both fixed rules exist and are
        /// enabled. A missing rule, a disabled rule or an exception gives false; for example,
        /// manager on with the AC rule enabled and the DC rule disabled gives false.
        /// </summary>
        public bool IsPowerSwitchingEnabled()
        {
            PT.Error.Check(profileManager != null, "Profile manager was null in IsPowerSwitchingEnabled");
            try
            {
                RuleID acRuleId = new RuleID(ACRuleId);
                RuleID dcRuleId = new RuleID(DCRuleId);
                if (!profileManager.Enabled) return false;
                if (profileManager.ProfileRules.ContainsKey(acRuleId) &&
                    profileManager.ProfileRules.ContainsKey(dcRuleId))
                {
                    IRule acRule = profileManager.ProfileRules[acRuleId];
                    IRule dcRule = profileManager.ProfileRules[dcRuleId];

                    if (acRule.Enabled && dcRule.Enabled)
                    {
                        if (acRule.Conditions.ContainsKey(ACPowerCondition) &&
                            dcRule.Conditions.ContainsKey(DCPowerCondition))
                        {
                            string ac = acRule.Conditions[ACPowerCondition];
                            string dc = dcRule.Conditions[DCPowerCondition];
                            PT.Error.Check(ac != null, "AC Power condition was null in IsPowerSwitchingEnabled");
                            PT.Error.Check(dc != null, "DC Power condition was null in IsPowerSwitchingEnabled");
                            if ((ac != null) && (dc != null))
                                return true;
                        }

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                PTLOG.LogException(ex, "Error attempting to check if power switching is enabled");
            }

            return false;
        }
        /// <summary>
        /// Looks the profile up in the GetProfiles list, so Defaults can be found too, and an
        /// unknown id does nothing. SingleOrDefault throws when two entries share the id; any
        /// exception is logged and rethrown.
        /// </summary>
        public void RenameProfile(string profileId, string newName)
        {
            try
            {
                List<PT.DataClasses.SavedProfile> previous = GetProfiles();
                PT.DataClasses.SavedProfile profile = previous.SingleOrDefault(p => p.Id == profileId);

                if (profile != null)
                {
                    // RawProfile holds the IProfile stored by the static CreateProfile, so the new
                    // name is saved on the store's own object.
                    IProfile iProfile = profile.TuningProfile.RawProfile as IProfile;
                    if (iProfile == null)
                    {
                        PTLOG.LogError("Raw Profile was null");
                        return;
                    }

                    iProfile.Name = newName;
                    profileStore.Save(iProfile);
                }
            }
            catch (Exception ex)
            {
                PTLOG.LogException(ex, "Exception occurred renaming profile");
                throw;
            }
        }

        /// <summary>
        /// Returns false for an unknown id, for a read-only profile such as Defaults, or for a raw
        /// profile that is not an IProfile. Unlike RenameProfile, exceptions here are logged and
        /// turned into false.
        /// </summary>
        public bool DeleteProfile(string profileId)
        {
            PT.Error.Check(profileId != null, "Profile id was null in DeleteProfile");

            try
            {
                List<PT.DataClasses.SavedProfile> previous = GetProfiles();
                PT.DataClasses.SavedProfile profile = previous.SingleOrDefault(p => p.Id == profileId);

                if (profile == null)
                {

                    PTLOG.LogError(
                        "No matching profile found in DeleteProfile for profile id: " + profileId);
                    return false;
                }

                if (profile.IsReadOnly == true)
                {
                    PTLOG.LogError("Attempt to delete read-only profile occurred: " + profileId);
                    return false;
                }

                var iprofile = profile.TuningProfile.RawProfile as IProfile;
                if (iprofile != null)
                {
                    profileStore.Delete(iprofile);
                }
                else
                {
                    PTLOG.LogError("Raw profile was null");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                PTLOG.LogException(ex, "Exception occurred deleting profile");
                return false;
            }
        }

        /// <summary>
        /// Wraps one knob value as a tuning item with an empty display string. RawValue is the
        /// value id's text parsed as a decimal in the current culture, and text that does not parse
        /// leaves 0. For example, under a dot-separator culture "1.5" gives 1.5, while a
        /// non-numeric id gives 0.
        /// </summary>
        private static PT.DataClasses.TuningItem CreateTuningItem(KnobID id, ValueID valueId)
        {
            decimal value = 0.0m;
            decimal.TryParse(((valueId)).ToString(), out value);
            var newValue = new PT.DataClasses.TuningValue()
                               {Display = string.Empty, RawValue = value, Value = valueId};

            var item = new PT.DataClasses.TuningItem(((id)).ToString(), newValue, true);
            return item;
        }


        /// <summary>
        /// THIS is a static utility function for ppl in the model to create a serviceprofile from
        /// a boundry profile. Others fetch a profile.
        /// </summary>
        public static PT.DataClasses.SavedProfile CreateProfile(IProfile profile)
        {
            // Copies id, dates, name and visibility from the store profile and keeps the profile
            // itself as RawProfile, which the rename, delete and update paths cast back.
            // ProposedValues holds one tuning item per entry in the profile's values.
            PT.Error.Check(profile != null, "IProfile was null in CreateProfile");
            var newServiceProfile = new PT.DataClasses.SavedProfile();
            newServiceProfile.Id = ((profile.ID)).ToString();
            newServiceProfile.CreationDate = profile.Created;
            newServiceProfile.ModifiedDate = profile.Modified;
            newServiceProfile.Name = profile.Name;
            newServiceProfile.IsReadOnly = false;
            newServiceProfile.IsUserVisible = profile.UserVisible;

            // A profile named exactly Defaults, compared case-sensitively, is forced read-only and
            // visible whatever its stored flag says; this is what makes DeleteProfile refuse it.
            if (profile.Name == "Defaults")
            {
                newServiceProfile.IsReadOnly = true;
                newServiceProfile.IsUserVisible = true;
            }

            var tune = new PT.DataClasses.TuningProfile();
            tune.ProposedValues =
                profile.Values.Keys.Select(p => CreateTuningItem(p, profile.Values[p])).ToList();
            tune.RawProfile = profile;

            newServiceProfile.TuningProfile = tune;
            return newServiceProfile;
        }

        /// <summary>
        /// Needs the store set by Initialize. Defaults comes first when present, followed by each
        /// profile in the store's map. If the map is null the list is empty, even when a defaults
        /// profile exists.
        /// </summary>
        public List<PT.DataClasses.SavedProfile> GetProfiles()
        {
            List<PT.DataClasses.SavedProfile> all = new List<PT.DataClasses.SavedProfile>();
            if (profileStore.Profiles != null)
            {
                if (profileStore.DefaultsProfile == null)
                {
                    PTLOG.LogError("Default profile from service was null in GetProfiles");
                }
                else
                {
                    all.Add(CreateProfile(profileStore.DefaultsProfile));
                }

                foreach (ProfileID id in profileStore.Profiles.Keys)
                {
                    IProfile profile = profileStore.Profiles[id];
                    all.Add(CreateProfile(profile));
                }
            }

            return all;
        }


        /// <summary>
        /// Builds and saves a new store profile from a SavedProfile and returns its id through
        /// profileId. Knob values come from the raw object. An IState gives each knob's proposed
        /// value, or its active one when nothing is proposed; an IProfile gives its stored values.
        /// Both checks run, so an object that is both has its IProfile values written last.
        /// Exceptions are logged and rethrown.
        /// </summary>
        public bool CreateProfile(PT.DataClasses.SavedProfile profile, out string profileId)
        {
            try
            {
                PT.Error.Check(profileStore != null);
                PT.Error.Check(profile.TuningProfile.RawProfile != null, "Raw Profile was null CreateProfile");

                var newProfile = new Profile {Name = profile.Name, UserVisible = profile.IsUserVisible};

                if (profile.TuningProfile.RawProfile is IState)
                {
                    var istate = profile.TuningProfile.RawProfile as IState;
                    PT.Error.Check(istate != null, "Raw profile could not be converted to state CreateProfile");
                    UpdateProfileKnobs(istate, newProfile);
                }

                if (profile.TuningProfile.RawProfile is IProfile)
                {
                    var iprofile = profile.TuningProfile.RawProfile as IProfile;
                    foreach (KnobID id in iprofile.Values.Keys)
                    {
                        ValueID value = iprofile.Values[id];
                        newProfile.Values[id] = value;
                    }
                }

                // The id is read before Save, so it comes from the newly constructed Profile.
                PT.Error.Check(newProfile.ID != null, "Remoting profile id was null in CreateProfile");
                profileId = (newProfile.ID).ToString();
                profileStore.Save(newProfile);
                return true;
            }
            catch (Exception ex)
            {
                PTLOG.LogException(ex, "Exception occurred saving profile");
                throw;
            }
        }

        /// <summary>
        /// Finds the stored profile by id in the store's Profiles map rather than the GetProfiles
        /// list, copies the visibility flag and knob values onto it, and saves it. An unknown id
        /// gives false; exceptions are logged and rethrown.
        /// </summary>
        public bool UpdateProfile(PT.DataClasses.SavedProfile profile)
        {
            PT.Error.Check(profileStore != null, "Profile store was null in UpdateProfile");
            PT.Error.Check(profile != null, "Profile was null in UpdateProfile");
            try
            {
                var id = new ProfileID(profile.Id);
                if (!profileStore.Profiles.ContainsKey(id))
                {
                    PTLOG.LogError("No profile found for id: " + profile.Id);
                    return false;
                }

                IProfile iprofile = profileStore.Profiles[new ProfileID(profile.Id)];
                iprofile.UserVisible = profile.IsUserVisible;

                PT.Error.Check(
                    profile.TuningProfile.RawProfile != null, "Raw profile was null in UpdateProfile");
                var istate = profile.TuningProfile.RawProfile as IState;

                // An IState source goes through UpdateProfileKnobs, which writes every knob in the
                // state; an IProfile source overwrites only the knobs the stored profile already
                // has.
                if (istate == null)
                {
                    var rawProfile = profile.TuningProfile.RawProfile as IProfile;

                    if (rawProfile != null)
                    {
                        foreach (
                            System.Collections.Generic.KeyValuePair<KnobID, ValueID> keyValue in rawProfile.Values)
                        {
                            var valueId = keyValue.Value;
                            PT.Error.Check(
                                ((valueId)) != null, "Knob item was null in UpdateProfileKnobs");

                            // Knobs absent from the stored profile are skipped, so this path never
                            // adds new knobs.
                            if (iprofile.Values.ContainsKey(keyValue.Key))
                            {
                                iprofile.Values[keyValue.Key] = valueId;
                            }
                        }
                    }
                }
                else
                {
                    UpdateProfileKnobs(istate, iprofile);
                }

                profileStore.Save(iprofile);
                return true;
            }
            catch (Exception ex)
            {
                PTLOG.LogException(ex, "Exception occurred updating profile");
                throw;
            }
        }

        /// <summary>
        /// For each knob in the state, stores the id of its proposed value, or of the active one
        /// when nothing is proposed, under the knob's own ID. Example: proposed null and active set
        /// gives the active id, and when both are set the proposed id wins.
        /// </summary>
        private static void UpdateProfileKnobs(IState state, IProfile profile)
        {
            PT.Error.Check(state != null, "IState was null in UpdateProfileKnobs");
            PT.Error.Check(profile != null, "IProfile was null in UpdateProfileKnobs");

            foreach (KnobID knobId in state.Knobs.Keys)
            {
                IKnob knob = state.Knobs[knobId];
                PT.Error.Check(knob != null, "Knob item was null in UpdateProfileKnobs");

                IValue value = knob.Values.Proposed ?? knob.Values.Active;
                
                PT.Error.Check(value != null, "Knob value was null in UpdateProfileKnobs");
                profile.Values[knob.ID] = value.ID;
            }
        }
        #endregion
    }
}
