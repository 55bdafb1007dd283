/*
 * Wraps an operating-mode setting as a knob with byte values. It also enables or disables other
 * knobs in a State according to whether this knob's value selects automatic mode. Initialize
 * copies boot, default, active and supported values from the setting. ResolveCoolingMode,
 * installed in the constructor, reads this knob's current value. It then flips Enabled on every
 * knob whose configuration has a Mode property.
 */
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.ServerUtilities;
using System;
using Intel.PerfTune.Metadata;

namespace Intel.PerfTune.Knobs
{
    public class CoolingModeKnob : VanillaKnob
    {
        public CoolingModeKnob(KnobConfiguration config) : base(config)
        {
            // Makes ResolveCoolingMode the routine that ResolveDependencies runs for this knob.
            ResolveDependencies = ResolveCoolingMode;
        }

        /// <summary>
        /// Returns false and changes nothing when initset is null. Otherwise it overwrites ID and
        /// all Data fields from initset.
        /// </summary>
        public bool Initialize(ItemId id, IInitializedHecetaOperatingModeSetting initset)
        {
            if (initset == null)
            {
                return false;
            }

            initSetting = initset;
            ID = id;
            Data.Boot = new KnobValue(typeof(byte), (byte)initset.ValueOnBoot);
            Data.Default = new KnobValue(typeof(byte), (byte)initset.SystemDefaultValue);
            Data.Active = new KnobValue(typeof(byte), (byte)initset.Value);
            // Clears any earlier proposal, so ResolveCoolingMode falls back to Active until a new
            // value is proposed.
            Data.Proposed = null;
            Data.Settable = initset.IsValueWritable;
            Data.RebootRequired = initset.IsRebootRequired;
            // ApplyOnly is the inverse of CommitSupported.
            Data.ApplyOnly = !initset.CommitSupported;
            if (initset != null)
            {
                // Null entries are logged and skipped. Each other entry must be a boxed byte, or
                // the unboxing cast below throws.
                foreach (IComparable item in initset.SupportedValues)
                {
                    if (item == null)
                    {
                        LoggerBase<Logger>.TraceWarn("Null SupportedValues entry in IInitializedDiscreteSetting");
                        continue;
                    }
                    KnobValue newval = new KnobValue(typeof(byte), (byte)item);
                    Data.SupportedValues.Add(newval);
                }
            }
            return true;
        }

        public void ResolveCoolingMode(ref State state)
        {
            // If this knob is absent from state, no other knob is touched.
            if (state.Knobs.ContainsKey(Data.Configuration.ID))
            {
                // A pending Proposed value wins over Active, so dependents follow the value about
                // to be applied.
                KnobValue val = state.Knobs[Data.Configuration.ID].Proposed ?? state.Knobs[Data.Configuration.ID].Active;
                // Only an operand of exactly 1 means automatic. For example, 0 or 2 both give
                // manual, which enables the Manual knobs and disables the Automatic ones.
                bool automatic = val.Operand == 1;
                foreach (KnobData knob in state.Knobs.Values)
                {
                    if (knob.Configuration.Properties.ContainsKey("Mode"))
                    {
                        switch (knob.Configuration.Properties["Mode"])
                        {
                            case "Manual":
                                knob.Enabled = !automatic;
                                break;
                            case "Automatic":
                                knob.Enabled = automatic;
                                break;
                            default: // don't touch unknown values
                                break;
                        }
                    }
                }
            }
        }
    }
}
