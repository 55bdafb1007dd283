namespace Intel.PerfTune.Instrumentation
{
    /// <summary>
    /// Severity of a trace line, from the least to the most severe.
    /// </summary>
    public enum TraceLevel
    {
        /// <summary>
        /// Members take the implicit values 0 to 3, so reordering them changes every severity
        /// comparison.
        /// </summary>
        Information,
        Warning,
        Error,
        Fatal
    }
}
