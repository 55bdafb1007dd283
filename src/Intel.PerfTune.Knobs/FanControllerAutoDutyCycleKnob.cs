/*
 * An automatic fan controller duty-cycle knob whose supported values are whole steps across the
 * setting's range. Its fan and temperature usage lists are copied from the setting and sorted.
 */
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.RemotingBoundary2;
using System;
using System.Linq;

namespace Intel.PerfTune.Knobs
{
    public class FanControllerAutoDutyCycleKnob : FanControllerAutoKnob
    {
        public FanControllerAutoDutyCycleKnob(KnobConfiguration config)
          : base(config)
        {
        }

        public bool Initialize(ItemId id, IInitializedHecetaAutoFanControllerConfigSetting initset)
        {
            // Returns false before adding any values if the inherited Initialize rejects initset.
            if (!base.Initialize(id, initset))
            {
                return false;
            }
            // Steps by 1 from Minimum up to and including Maximum. For example, Minimum 20 and
            // Maximum 22.5 give 20, 21 and 22. If Minimum is greater than Maximum, no values are
            // added.
            for (float i = initset.Minimum; i <= initset.Maximum; ++i)
            {
                KnobValue newval = new KnobValue(typeof(float), i);
                Data.SupportedValues.Add(newval);
            }
            FanUsages = initset.FanUsages.ToList();
            TempUsages = initset.TempUsages.ToList();
            // Both lists are sorted ascending copies, not views of the setting.
            FanUsages.Sort();
            TempUsages.Sort();
            return true;
        }
    }
}
