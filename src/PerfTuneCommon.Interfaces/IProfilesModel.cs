/*
 * Contract for the saved profile store: it creates, lists, updates, renames and deletes profiles
 * by id. It also picks the profiles used on AC and DC power and turns switching between them on or
 * off.
 */
using System.Collections.Generic;

using PerfTuneCommon.DataClasses;

namespace PerfTuneCommon.Interfaces
{
    /// <summary>
    /// Saved profiles and the profiles applied on AC and DC power
    /// </summary>
    public interface IProfilesModel
    {
        bool Initialize();

        bool SetAcDcProfiles(string acProfileId, string dcProfileId);

        bool EnablePowerSwitching(bool enable);

        bool IsPowerSwitchingEnabled();

        void RenameProfile(string profileId, string newName);

        bool DeleteProfile(string profileId);

        List<SavedProfile> GetProfiles();

        bool CreateProfile(SavedProfile profile, out string profileId);

        bool UpdateProfile(SavedProfile profile);
    }
}
