/*
 * Base for automatic fan controller knobs: adds temperature usages and a Zones property on top of
 * FanControllerKnob.
 */
using Intel.PerfTune.RemotingBoundary2;
using System.Collections.Generic;

namespace Intel.PerfTune.Knobs
{
    public class FanControllerAutoKnob : FanControllerKnob
    {
        /// <summary>
        /// Left unset here; derived Initialize methods fill it.
        /// </summary>
        public List<byte> TempUsages { get; protected set; }

        public FanControllerAutoKnob(KnobConfiguration config)
          : base(config)
        {
            // Runs after FanControllerKnob's constructor has added Fans, so both keys are present.
            Data.Configuration.Properties.Add("Zones", string.Empty);
        }
    }
}
