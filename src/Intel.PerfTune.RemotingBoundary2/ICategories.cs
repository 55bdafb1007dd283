namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// Category service (not offered by this server).
    /// </summary>
    public interface ICategories
    {
    }
}
