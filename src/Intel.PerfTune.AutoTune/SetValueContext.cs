using System;
using System.Collections.Generic;
using Intel.PerfTune.CommonDefs;
using Intel.Utilities;
using System.Threading;

namespace Intel.PerfTune.AutoTune
{
    /// <summary>
    /// Signal is NonSerialized, and formatter deserialization skips field initializers. A
    /// deserialized copy therefore has a null Signal, while Exceptions comes back from the
    /// serialized list.
    /// </summary>
    [Serializable]
    internal class SetValueContext : IReturnValue<bool>, IReturnExceptions
    {
        private bool m_ReturnValue;

        public bool ReturnValue
        {
            get { return m_ReturnValue; }
            set { m_ReturnValue = value; }
        }

        public IList<Exception> Exceptions
        {
            get { return m_Exceptions; }
        }

        /// <summary>
        /// Initialized inline, so a newly constructed instance never returns a null Exceptions
        /// list.
        /// </summary>
        private List<Exception> m_Exceptions = new List<Exception>();

        //Subscribe to this signal for immediate notification of return/exception,
        //if you aren't comfortable with registering callbacks(i.e., you want to block,
        //not just wait)
        [NonSerialized]
        public ManualResetEvent Signal = new ManualResetEvent(false);
    }
}
