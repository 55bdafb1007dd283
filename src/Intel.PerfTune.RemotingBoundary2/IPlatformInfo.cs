using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// System information service.
    /// </summary>
    public interface IPlatformInfo
    {
        IList<IComponentInfo> Components { get; }
    }
}
