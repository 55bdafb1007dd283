/*
 * An automatic fan controller duty-cycle-off knob. It adds no supported values of its own and
 * keeps sorted copies of the setting's fan and temperature usages.
 */
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.RemotingBoundary2;
using System;
using System.Linq;

namespace Intel.PerfTune.Knobs
{
    public class FanControllerAutoOffKnob : FanControllerAutoKnob
    {
        public FanControllerAutoOffKnob(KnobConfiguration config)
          : base(config)
        {
        }

        public bool Initialize(ItemId id, IInitializedHecetaDutyCycleOffSetting initset)
        {
            // On failure the usage lists keep their previous values.
            if (!base.Initialize(id, initset))
            {
                return false;
            }

            // Copied with ToList and then sorted in place, so the setting's own sequences are left
            // in their order.
            FanUsages = initset.FanUsages.ToList();
            TempUsages = initset.TempUsages.ToList();
            FanUsages.Sort();
            TempUsages.Sort();
            return true;
        }
    }
}
