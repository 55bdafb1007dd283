/*
 * Base for zone knobs: holds a single temperature usage and adds an empty FanControllers
 * configuration property.
 */
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.RemotingBoundary2;

namespace Intel.PerfTune.Knobs
{
    public class ZoneKnob : VanillaKnob
    {
        /// <summary>
        /// Derived Initialize methods assign this value from their settings.
        /// </summary>
        public byte TempUsage { get; protected set; }

        public ZoneKnob(KnobConfiguration config)
          : base(config)
        {
            // Present for every zone knob, whichever subclass is built.
            Data.Configuration.Properties.Add("FanControllers", string.Empty);
        }
    }
}
