namespace Intel.PerfTune.Instrumentation
{
    using System;

    /// <summary>
    /// A trace line as handed to the listeners of a logger.
    /// </summary>
    public class LoggerEventArgs : EventArgs
    {
        public LoggerEventArgs(TraceLevel level, string message)
        {
            Level = level;
            Message = message;
        }

        /// <summary>
        /// Set only by the constructor, so listeners cannot change a line.
        /// </summary>
        public TraceLevel Level { get; private set; }

        public string Message { get; private set; }
    }
}
