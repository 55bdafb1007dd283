/*
 * KnobData implements this view explicitly over its own KnobValue properties.
 */
using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// The values of a knob.
    /// </summary>
    public interface IKnobValues
    {
        IValue Active { get; }

        IValue Proposed { get; }

        IValue Boot { get; }

        IValue Default { get; }

        IValue Committed { get; }

        IValue HardwareControlledMode { get; }

        /// <summary>
        /// In KnobData, each read builds a fresh list.
        /// </summary>
        IList<IValue> Supported { get; }

        ushort Precision { get; }
    }
}
