using System;
using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// Auto-tune service: the scripts, their preview, and running a session.
    /// </summary>
    public interface IAutoTuning
    {
        event EventHandler<AutoTuneCompletedEventArgs> AutoTuneCompleted;

        event EventHandler<AutoTuneProgressChangedEventArgs> AutoTuneProgressChanged;

        IList<IAutoTune> AutoTuneScripts { get; }

        /// <summary>
        /// Progress of the running session so far.
        /// </summary>
        IList<AutoTuneProgressChangedEventArgs> AutoTuneProgress { get; }

        /// <summary>
        /// Outcome of the last session, if it ended.
        /// </summary>
        AutoTuneCompletedEventArgs AutoTuneCompletion { get; }

        /// <summary>
        /// The script of the running session; null when none runs.
        /// </summary>
        AutoTuneID RunningAutoTune { get; }

        /// <summary>
        /// The arguments match IAutoTuneInput's members, which the progress and completion args
        /// report back for the session.
        /// </summary>
        void AutoTuneAsync(AutoTuneID autotune, TuningTimeID tuningTime, VoltageSpecID voltageSpec, IDictionary<ParamID, ValueID> config);

        /// <summary>
        /// Takes the same arguments as AutoTuneAsync, so a preview describes exactly the choices a
        /// session would start with.
        /// </summary>
        IAutoTunePreview PreviewAutoTune(AutoTuneID autotune, TuningTimeID tuningTime, VoltageSpecID voltageSpec, IDictionary<ParamID, ValueID> config);

        /// <summary>
        /// Resumes an interrupted session now instead of after the resume delay.
        /// </summary>
        void ResetAutoTuningDelay();

        void CancelAutoTuneAsync();
    }
}
