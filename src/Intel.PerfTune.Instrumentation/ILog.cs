namespace Intel.PerfTune.Instrumentation
{
    /// <summary>
    /// A log that trace lines of one provider are written to.
    /// </summary>
    public interface ILog
    {
        bool Enabled { get; }

        /// <summary>
        /// FileLog drops lines whose level is below this value.
        /// </summary>
        TraceLevel AllowedLevel { get; set; }

        void Trace(TraceLevel level, string msg);
    }
}
