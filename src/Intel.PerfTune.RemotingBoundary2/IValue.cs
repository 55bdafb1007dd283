namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// A value of a knob or a monitor.
    /// </summary>
    public interface IValue
    {
        ValueID ID { get; }

        /// <summary>
        /// The value as a number; null when the value is not numeric.
        /// </summary>
        decimal? Operand { get; }

        /// <summary>
        /// Display is the text shown; Operand is the number, when there is one.
        /// </summary>
        string Display { get; }
    }
}
