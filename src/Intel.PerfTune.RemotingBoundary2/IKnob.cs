namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// A knob as the tuning state presents it.
    /// </summary>
    public interface IKnob
    {
        /// <summary>
        /// ProfileStore reads Control.Settable and Values.Default to build the Defaults profile.
        /// </summary>
        KnobID ID { get; }

        IKnobValues Values { get; }

        IKnobControl Control { get; }
    }
}
