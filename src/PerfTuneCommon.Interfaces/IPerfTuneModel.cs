/*
 * Contract for tuning. A change can be proposed as a whole profile or as one control's value, and
 * the proposal is then applied or discarded. Calls that change the proposal hand back the
 * resulting profile through an out parameter.
 */
using System;
using System.Collections.Generic;

using PerfTuneCommon.DataClasses;

namespace PerfTuneCommon.Interfaces
{
    /// <summary>
    /// Tuning: the controls, proposing values, applying and discarding them
    /// </summary>
    public interface IPerfTuneModel
    {
        event Action OnStateChanged;

        void Reboot();

        List<TuningControl> GetAllControls();

        TuningProfile GetProposedProfile();

        TuningProfile GetActiveProfile();

        bool LoadControls();

        void DiscardChanges(out TuningProfile newProfile);

        bool Apply(bool forceRestart, out TuningProfile activeProfile);

        /// <summary>
        /// Also reports whether the given profile held invalid items.
        /// </summary>
        bool ProposeChange(TuningProfile profile, out TuningProfile newProfile, out bool containsInvalidItems);

        bool ProposeChange(TuningControl control, TuningValue newValue, out TuningProfile newProfile);
    }
}
