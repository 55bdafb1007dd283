/*
 * Sets the activation order of voltage, ratio and memory-timing knobs from the direction of each
 * knob's proposed change. Configure attaches OrderKnobs as the Order delegate of each listed knob
 * present in the dictionary. When that delegate runs, it computes ActivationOrder for every listed
 * knob in the State that has a proposed value, then sets State.Ordered so the work is done once
 * per State.
 */
using System;
using System.Collections.Generic;
using Intel.PerfTune.Knobs;
using Intel.PerfTune.RemotingBoundary2;

namespace Intel.PerfTune.Plugins
{
    public static class OrderConfigurator
    {
        #region Order Ranking 
        /// <summary>
        /// Maps each ordered knob to its category; knobs not listed here are never given the
        /// delegate and never have their order touched.
        /// </summary>
        static Dictionary<KnobID, OrderConfigurator.KnobOrderType> orderTypes = new Dictionary<KnobID, OrderConfigurator.KnobOrderType>{
        {new KnobID("CPUCoreVoltage"), KnobOrderType.Voltage},
        {new KnobID("UncoreVoltage"), KnobOrderType.Voltage},
        {new KnobID("MemoryVoltage"), KnobOrderType.Voltage},
        {new KnobID("PCHVoltage"), KnobOrderType.Voltage},
        {new KnobID("ICHVoltage"),KnobOrderType.Voltage},
        {new KnobID("IOHVoltage"),KnobOrderType.Voltage},
        {new KnobID("QPIVoltage"),KnobOrderType.Voltage},

        {new KnobID("MaxNonTurboRatio"), KnobOrderType.Ratio},
        {new KnobID("MaxTurboRatio1Core"), KnobOrderType.Ratio},
        {new KnobID("MaxTurboRatio2Core"), KnobOrderType.Ratio},
        {new KnobID("MaxTurboRatio3Core"), KnobOrderType.Ratio},
        {new KnobID("MaxTurboRatio4Core"), KnobOrderType.Ratio},
        {new KnobID("MaxTurboRatio5Core"), KnobOrderType.Ratio},
        {new KnobID("MaxTurboRatio6Core"), KnobOrderType.Ratio},
        {new KnobID("MemoryMultiplier"), KnobOrderType.Ratio},
        { new KnobID("UncoreMultiplier"), KnobOrderType.Ratio},
        {new KnobID("QPIMultiplier"),KnobOrderType.Ratio},

        {new KnobID("tCL"), KnobOrderType.MemoryTiming},
        {new KnobID("tRCD"), KnobOrderType.MemoryTiming},
        {new KnobID("tRP"), KnobOrderType.MemoryTiming},
        {new KnobID("tRAS"), KnobOrderType.MemoryTiming},
        {new KnobID("CMDRate"), KnobOrderType.MemoryTiming},
        {new KnobID("tWR"), KnobOrderType.MemoryTiming},
        {new KnobID("tRFC"), KnobOrderType.MemoryTiming},
        {new KnobID("tRRD"), KnobOrderType.MemoryTiming},
        {new KnobID("tFAW"), KnobOrderType.MemoryTiming},
        {new KnobID("tRC"), KnobOrderType.MemoryTiming},
        {new KnobID("tWTR"), KnobOrderType.MemoryTiming},
        {new KnobID("tRTP"), KnobOrderType.MemoryTiming}
        };

        private enum KnobOrderType
        { Voltage, Ratio, MemoryTiming }

        /// <summary>
        /// Ids in the table that are missing from knobs are skipped, so any subset of the listed
        /// knobs can be present.
        /// </summary>
        public static void Configure(ref IDictionary<KnobID, Knob> knobs)
        {
            foreach (KnobID type in orderTypes.Keys)
            {
                if (knobs.ContainsKey(type))
                {
                    knobs[type].Order = OrderKnobs;
                }
            }
        }

        /// <summary>
        /// Math.Sign reduces CompareTo to -1, 0 or 1, and the category scales it. A raised voltage
        /// gives -2 and a lowered one +2; a raised ratio gives +1 and a lowered one -1; a raised
        /// timing gives -1. An unchanged value gives 0 in every category.
        /// </summary>
        public static void OrderKnobs(ref State state)
        {
            //set value based on volt or ratio
            if (!state.Ordered)
            {
                foreach (KnobID knob in orderTypes.Keys)
                {
                    // Knobs without a proposed value keep whatever ActivationOrder they already
                    // had.
                    if (state.Knobs.ContainsKey(knob) && state.Knobs[knob].Proposed != null)
                    {
                        switch (orderTypes[knob])
                        {
                            case OrderConfigurator.KnobOrderType.Voltage:
                                state.Knobs[knob].ActivationOrder = -2 * Math.Sign(state.Knobs[knob].Proposed.CompareTo(state.Knobs[knob].Active)); break;
                            case OrderConfigurator.KnobOrderType.Ratio:
                                state.Knobs[knob].ActivationOrder = 1 * Math.Sign(state.Knobs[knob].Proposed.CompareTo(state.Knobs[knob].Active)); break;
                            case OrderConfigurator.KnobOrderType.MemoryTiming:
                                state.Knobs[knob].ActivationOrder = -1 * Math.Sign(state.Knobs[knob].Proposed.CompareTo(state.Knobs[knob].Active)); break;
                            default: break;
                        }
                    }
                }
                // Every listed knob shares this same delegate, so the flag keeps later calls on
                // the same State from recomputing the orders.
                state.Ordered = true;
            }
        }

        #endregion
    }
}
