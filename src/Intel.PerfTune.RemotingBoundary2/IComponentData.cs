namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// The value of a system component, read when displayed.
    /// </summary>
    public interface IComponentData
    {
        string Display { get; }
    }
}
