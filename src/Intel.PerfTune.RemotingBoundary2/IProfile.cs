using System;
using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// A saved set of knob values.
    /// </summary>
    public interface IProfile
    {
        /// <summary>
        /// Read-only; ProfileStore derives the profile's file name from it.
        /// </summary>
        ProfileID ID { get; }

        string Name { get; set; }

        DateTime Created { get; }

        /// <summary>
        /// When the profile was last saved.
        /// </summary>
        DateTime Modified { get; set; }

        bool UserVisible { get; set; }

        /// <summary>
        /// ProfileStore's Defaults profile fills this with the default ValueID of each settable
        /// knob.
        /// </summary>
        IDictionary<KnobID, ValueID> Values { get; set; }

        IDictionary<string, string> Metadata { get; }
    }
}
