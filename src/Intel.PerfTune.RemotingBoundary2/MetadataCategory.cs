using System;
using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// A category defined in the metadata, with its own metadata.
    /// </summary>
    [Serializable]
    public class MetadataCategory : Category
    {
        public MetadataCategory(string path, uint? order, IDictionary<string, string> metadata)
            : base(path, order)
        {
            // The dictionary is kept as given, not copied; later changes to it show here.
            Metadata = metadata;
        }

        public IDictionary<string, string> Metadata { get; private set; }
    }
}
