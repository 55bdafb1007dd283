/*
 * A manual fan controller duty-cycle knob. Its supported values are whole steps from the setting's
 * Minimum to Maximum, and it keeps a sorted copy of the fan usages but no temperature usages.
 */
using System;
using System.Linq;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.ServerUtilities;
using Intel.PerfTune.RemotingBoundary2;

namespace Intel.PerfTune.Knobs
{
    public class FanControllerManualDutyCycleKnob : FanControllerKnob
    {
        public FanControllerManualDutyCycleKnob(KnobConfiguration config)
          : base(config)
        {
        }

        public bool Initialize(ItemId id, IInitializedFanControllerConfigSetting initset)
        {
            // Returns false before touching SupportedValues or FanUsages when the inherited
            // Initialize fails.
            if (!base.Initialize(id, initset))
            {
                return false;
            }
            // Inclusive float loop. For example, Minimum 0 and Maximum 3 add 0, 1, 2 and 3, which
            // is four values.
            for (float i = initset.Minimum; i <= initset.Maximum; ++i)
            {
                KnobValue newval = new KnobValue(typeof(float), i);
                Data.SupportedValues.Add(newval);
            }
            // Sorted ascending after copying.
            FanUsages = initset.FanUsages.ToList();
            FanUsages.Sort();
            return true;
        }
    }
}
