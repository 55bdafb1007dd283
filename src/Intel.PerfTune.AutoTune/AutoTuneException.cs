namespace Intel.PerfTune.AutoTune
{
    using System;

    /// <summary>
    /// Raised by the auto-tuning engine and its stages when the script, a stage or a task breaks its rules.
    /// </summary>
    [Serializable]
    public class AutoTuneException : Exception
    {
        public AutoTuneException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Keeps the underlying exception as InnerException, so its stack trace still shows when
        /// the exception is logged.
        /// </summary>
        public AutoTuneException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
