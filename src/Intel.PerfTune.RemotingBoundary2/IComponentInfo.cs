using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// A system component (processor, BIOS, board, memory ...) entry.
    /// </summary>
    public interface IComponentInfo
    {
        string Name { get; }

        IComponentData Value { get; }

        IDictionary<string, string> Metadata { get; }

        ICategory Category { get; }
    }
}
