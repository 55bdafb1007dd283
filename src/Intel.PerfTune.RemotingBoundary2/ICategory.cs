namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// The category a knob, monitor or component is shown under.
    /// </summary>
    public interface ICategory
    {
        /// <summary>
        /// Dot-separated path, e.g. "Memory.Timings".
        /// </summary>
        string Path { get; }
    }
}
