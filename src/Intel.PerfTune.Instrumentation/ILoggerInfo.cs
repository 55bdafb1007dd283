namespace Intel.PerfTune.Instrumentation
{
    /// <summary>
    /// Describes a trace provider: its identity and how its lines are written.
    /// </summary>
    public interface ILoggerInfo
    {
        string ProviderGuid { get; }

        /// <summary>
        /// LoggerFactory uses this as the log file name, so it must be valid in a file name.
        /// </summary>
        string ProviderName { get; }

        bool ShowSource { get; }
    }
}
