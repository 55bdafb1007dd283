/*
 * Two event-argument classes carry data about an auto-tune run: one for when it starts, one for
 * when it stops. Every member is a settable auto-property with no logic, so each value is whatever
 * the raiser assigns. Unset members keep language defaults: null for references, false for flags.
 */
using System;
using System.Collections.Generic;

using Intel.PerfTune.RemotingBoundary2;

namespace Intel.PerfTune.AutoTune
{
    internal class AutoTuneStartingEventArgs : EventArgs
    {
        #region IAutoTuneInput
        public IAutoTuneInput AutoTuneInputs
        {
            get;
            set;
        }
        #endregion
    }

    /// <summary>
    /// Adds timing, outcome and log data to the inputs, so handlers get everything in one object.
    /// </summary>
    internal class AutoTuneStoppingEventArgs : EventArgs
    {
        #region IAutoTuneInput
        public IAutoTuneInput AutoTuneInputs
        {
            get;
            set;
        }
        #endregion

        #region AutoTuneStarted
        public DateTime AutoTuneStarted
        {
            get;
            set;
        }
        #endregion

        #region SessionFlags
        public AutoTuneSessionFlags SessionFlags
        {
            get;
            set;
        }
        #endregion

        #region RebootRequested
        public Boolean RebootRequested
        {
            get;
            set;
        }
        #endregion

        #region Done Action Flag
        /// <summary>
        /// Being nullable, this stays null until assigned, letting readers tell an unset value from
        /// false.
        /// </summary>
        public Boolean? DoneAutoTuning
        {
            get;
            set;
        }
        #endregion

        #region Cancel Flag
        public Boolean Canceled
        {
            get;
            set;
        }
        #endregion

        #region AutoTune Log
        /// <summary>
        /// No list is created here, so handlers must allow for null.
        /// </summary>
        public IList<IAutoTuneLogItem> AutoTuneLog
        {
            get;
            set;
        }
        #endregion

        #region StateAtCompletion
        public IProfile StateAtCompletion
        {
            get;
            set;
        }
        #endregion

        #region Time Taken For AutoTune completion
        /// <summary>
        /// Not computed from AutoTuneStarted here; it is TimeSpan.Zero unless assigned.
        /// </summary>
        public TimeSpan ElapsedTime
        {
            get;
            set;
        }
        #endregion
    }
}
