using System.Collections.Generic;
using Intel.PerfTune.Knobs;
using Intel.PerfTune.RemotingBoundary2;
using Intel.GenericParameters;
using Intel.GenericParameters.ReadOnly;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;

namespace Intel.PerfTune.Plugins
{
    public static class DerivedConfigurator
    {
        #region speed knob init
        //a single method that will initialize all the speed knobs simultaneously
        //it runs at knob registration time
        //the idea is to collect the relavent virtual devices to setup the knob 
        //and the write parameter.
        private static Dictionary<KnobID, KnobID[]> speedKnobIds = new Dictionary<KnobID, KnobID[]>() 
        {
            {new KnobID("MaxNonTurboCPUSpeed"), new KnobID[] {new KnobID("HostClockFrequency"), new KnobID("MaxNonTurboRatio")} },
            {new KnobID("MaxTurboCPUSpeed"), new KnobID[] {new KnobID("HostClockFrequency"), new KnobID("MaxTurboRatio1Core")} },
            {new KnobID("QPISpeed"), new KnobID[] {new KnobID("HostClockFrequency"), new KnobID("QPIMultiplier")} },
            {new KnobID("MemorySpeed"), new KnobID[] {new KnobID("HostClockFrequency"), new KnobID("MemoryMultiplier")}},
            {new KnobID("UncoreSpeed"), new KnobID[] {new KnobID("HostClockFrequency"), new KnobID("UncoreMultiplier")} }
        };

        /// <summary>
        /// Adds the derived speed knobs, each built from the knobs it lists as sources. A derived
        /// knob is added only when its Initialize call against the current knobs returns true. Add
        /// throws on a key already in knobs.
        /// </summary>
        public static void Configure(IKnobConfigurator configurator, ref IDictionary<KnobID, Knob> knobs)
        {
            KnobConfiguration c;
            foreach (KeyValuePair<KnobID, KnobID[]> k in speedKnobIds)
            {                
                c = configurator.GetConfiguration(k.Key);
                SpeedKnob mysk = new SpeedKnob(c, k.Value);
                // If Initialize returns false, that speed knob is left out and nothing else is
                // affected.
                if (mysk.Initialize(knobs))
                    knobs.Add(k.Key, mysk);                                                
            }
            
            /* BELOW IS ADDING SPECIAL HANDLING FOR WHEN THE RUNTIME TURBO HAS ITS OWN WAY PARAMS < PARMETER TURBO RATIO
             * In this scenario, we want to use the RuntimeTurboOverride instead of MaxTurboRatio1Core in deriving MaxTurboCPUSpeed
             * Ideally we want to modify the configurator to allow for any value (with its own suffix)  of a semi-dynamic structure      
             * to be examined at the virt knob init. for now special handling works.  */

            if (knobs.ContainsKey(new KnobID("RuntimeTurboOverride")))
            {
                //now add the new knob
                KnobID kid = new KnobID("MaxTurboCPUSpeed");
                // This runs after the loop, so a MaxTurboCPUSpeed derived from
                // RuntimeTurboOverride takes precedence over the MaxTurboRatio1Core one.
                KnobConfiguration c2 = configurator.GetConfiguration(kid);
                SpeedKnob mysk2 = new SpeedKnob(c2, new KnobID[] 
                { new KnobID("HostClockFrequency"), new KnobID("RuntimeTurboOverride") });

                // The indexer rather than Add, because the loop may already have stored
                // MaxTurboCPUSpeed. If this Initialize fails, the knob from the loop is kept.
                if (mysk2.Initialize(knobs))
                    knobs[kid] = mysk2;
            }

            KnobID intelGfxKnobValue = new KnobID("IGfxSpeed");
            {
                KnobConfiguration integratedGfxKnobConfiguration = configurator.GetConfiguration(intelGfxKnobValue);
                {
                    IntegratedGraphicsSpeedKnob igsk = new IntegratedGraphicsSpeedKnob(
                        integratedGfxKnobConfiguration,
                        new KnobID[] { new KnobID("HostClockFrequency"), new KnobID("GfxTurboRatioLimit") }
                        );
                    if (igsk.Initialize(knobs))
                    {
                        // Add throws if IGfxSpeed is already in knobs.
                        knobs.Add(intelGfxKnobValue, igsk);
                    }

                    KnobID pciKnobValue = new KnobID("PCIFreq");
                    // PCIFreq is derived only when no knob of that ID exists, which also keeps Add
                    // below from throwing on a duplicate.
                    if (!knobs.ContainsKey(pciKnobValue))
                    {
                        PCIDerivedKnob pcif = new PCIDerivedKnob(configurator.GetConfiguration(pciKnobValue));
                        if (pcif.Initialize(knobs))
                            knobs.Add(pciKnobValue, pcif);
                    }
                }
            }

            #endregion
        }
    }
}
