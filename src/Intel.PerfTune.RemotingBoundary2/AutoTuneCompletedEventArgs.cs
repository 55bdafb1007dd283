using System;
using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// An auto-tune session ended.
    /// </summary>
    [Serializable]
    public class AutoTuneCompletedEventArgs : EventArgs
    {
        public IAutoTuneInput AutoTuneInput { get; set; }

        public DateTime AutoTuneStarted { get; set; }

        public TimeSpan ElapsedTime { get; set; }

        public IList<IAutoTuneLogItem> Log { get; set; }

        /// <summary>
        /// The tuned state at the end of the session.
        /// </summary>
        public IProfile Result { get; set; }

        /// <summary>
        /// The flags combine; 0 means neither event occurred.
        /// </summary>
        public AutoTuneSessionFlags SessionFlags { get; set; }

        /// <summary>
        /// Reads as Success (0) until it is set.
        /// </summary>
        public AutoTuneResultStatus Status { get; set; }
    }
}
