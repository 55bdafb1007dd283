/*
 * A zone knob for the all-on temperature setting. It lists whole-step supported temperatures
 * across the setting's range and records the one temperature usage the setting reports.
 */
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.RemotingBoundary2;

namespace Intel.PerfTune.Knobs
{
    public class ZoneAllOnKnob : ZoneKnob
    {
        public ZoneAllOnKnob(KnobConfiguration config)
          : base(config)
        {
        }

        public bool Initialize(ItemId id, IInitializedAllOnTempSetting initset)
        {
            if (!base.Initialize(id, initset))
            {
                return false;
            }
            // Inclusive steps of 1. For example, Minimum 60 and Maximum 62 give 60, 61 and 62, and
            // nothing is added when Minimum exceeds Maximum.
            for (float i = initset.Minimum; i <= initset.Maximum; ++i)
            {
                KnobValue newval = new KnobValue(typeof(float), i);
                Data.SupportedValues.Add(newval);
            }
            // Set only after a successful base initialization.
            TempUsage = initset.TempUsage;
            return true;
        }
    }
}
