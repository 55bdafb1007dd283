/*
 * A zone knob for a temperature-range setting. It adds no supported values, only recording the
 * setting's temperature usage after base initialization.
 */
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.RemotingBoundary2;

namespace Intel.PerfTune.Knobs
{
    public class ZoneTempRangeKnob : ZoneKnob
    {
        public ZoneTempRangeKnob(KnobConfiguration config)
          : base(config)
        {
        }

        public bool Initialize(ItemId id, IInitializedHecetaTempRangeSetting initset)
        {
            if (!base.Initialize(id, initset))
            {
                return false;
            }
            // Reached only when the inherited Initialize returned true.
            TempUsage = initset.TempUsage;
            return true;
        }
    }
}
