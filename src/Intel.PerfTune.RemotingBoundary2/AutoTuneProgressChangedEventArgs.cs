/*
 * Serializable progress snapshot raised by IAutoTuning.AutoTuneProgressChanged and kept in its
 * AutoTuneProgress list. It holds the session input, start time, remaining times, log, and the
 * current task and stage text, all settable.
 */
using System;
using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// Progress of an auto-tune session.
    /// </summary>
    [Serializable]
    public class AutoTuneProgressChangedEventArgs : EventArgs
    {
        public string AutoTuneSessionId { get; set; }

        public IAutoTuneInput AutoTuneInput { get; set; }

        public DateTime AutoTuneStarted { get; set; }

        public TimeSpan CurrentTaskTimeRemaining { get; set; }

        public TimeSpan CurrentSessionTimeRemaining { get; set; }

        public IList<IAutoTuneLogItem> AutoTuneLog { get; set; }

        public string CurrentTaskDescription { get; set; }

        public string CurrentStageDescription { get; set; }
    }
}
