/*
 * A zone knob for a minimum-temperature setting. It builds whole-step supported values from
 * Minimum to Maximum and copies the setting's temperature usage.
 */
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.RemotingBoundary2;

namespace Intel.PerfTune.Knobs
{
    public class ZoneMinTempKnob : ZoneKnob
    {
        public ZoneMinTempKnob(KnobConfiguration config)
          : base(config)
        {
        }

        public bool Initialize(ItemId id, IInitializedHecetaMinTempSetting initset)
        {
            if (!base.Initialize(id, initset))
            {
                return false;
            }
            // Values step by 1 inclusively. For example, Minimum 30.5 and Maximum 32 give 30.5 and
            // 31.5, since 32.5 passes Maximum.
            for (float i = initset.Minimum; i <= initset.Maximum; ++i)
            {
                KnobValue newval = new KnobValue(typeof(float), i);
                Data.SupportedValues.Add(newval);
            }
            // Not assigned when the base initialization fails.
            TempUsage = initset.TempUsage;
            return true;
        }
    }
}
