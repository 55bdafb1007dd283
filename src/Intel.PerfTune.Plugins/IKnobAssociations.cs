using System.Collections.Generic;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.CommonDefs;

namespace Intel.PerfTune.Plugins
{
    /// <summary>
    /// Assotiation from KnobIDs, used to identify the knobs defined in the PerfTuneKnobs knob xml file, to ItemIds
    /// used in the noderoot (named XXX_nodetree.xml) xml file to identify the knobs.
    /// A plugin that uses differnt Ids for the knobs, should implement this interface to 
    /// provide the mapping abov to allow the application layer to map the differnt node trees together.
    /// </summary>
    public interface IKnobAssociations
    {
        /// <summary>
        /// A map from the Knob ids defined in the PerfTuneKnobs knob xml file, to ItemIds
        /// used in the noderoot (named XXX_nodetree.xml) xml file.
        /// </summary>
        IDictionary<KnobID, ItemId> ItemIdAssociations { get; }
    }
}
