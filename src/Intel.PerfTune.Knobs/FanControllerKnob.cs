/*
 * Base knob for fan controllers: holds the list of fan usages and adds an empty Fans entry to the
 * configuration properties for every derived knob.
 */
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.RemotingBoundary2;
using System.Collections.Generic;
using Intel.PerfTune.Metadata;

namespace Intel.PerfTune.Knobs
{
    public class FanControllerKnob : VanillaKnob
    {
        /// <summary>
        /// Left unset by this class; each derived Initialize assigns it.
        /// </summary>
        public List<byte> FanUsages { get; protected set; }

        public FanControllerKnob(KnobConfiguration config)
          : base(config)
        {
            // Every subclass constructor runs this first, so Fans is always present.
            Data.Configuration.Properties.Add("Fans", string.Empty);
        }
    }
}
