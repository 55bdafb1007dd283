/*
 * Attaches knob dependency resolvers to a knob dictionary and implements them, so that changing
 * one tuning knob adjusts the knobs that depend on it. Configure walks the static resolvers table
 * and hands each present knob its delegate. Each resolver then takes the shared State by reference
 * and reads a controlling knob's Proposed value, falling back to Active, where an Operand of 1
 * means on. From that it rewrites the Enabled and Proposed fields of related knobs, and in some
 * cases Active, Boot, Default, Valid and Errors. ResolvePackageShortEnable finishes by calling
 * ResolveTDPWritable, and the turbo-ratio and memory/uncore resolvers use state.LastProposal to
 * tell which knob the user just changed. The CODE_ANALYSIS symbol keeps the SuppressMessage
 * attributes below in the compiled output.
 */
#define CODE_ANALYSIS

namespace Intel.PerfTune.Plugins
{
    using Intel.PerfTune.RemotingBoundary2;
    using Intel.PerfTune.ServerUtilities;
    using Intel.PerfTune.ServerUtilities.ProcessorDetails;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using Intel.PerfTune.Instrumentation;
    using Intel.PerfTune.Instrumentation.Core;
    using Intel.PerfTune.Knobs;
    using Knob = Intel.PerfTune.Knobs.Knob;
    using Intel.PerfTune.Contracts;
    using Intel.Utilities;

    /// <summary>
    /// Configurator for knob dependencies.
    /// </summary>
    public static class DependencyConfigurator
    {
        /// <summary>
        /// Stores resolvers for each applicable knob.
        /// </summary>
        private static Dictionary<KnobID, DependencyResolver> resolvers = new Dictionary<KnobID, DependencyResolver>
        {
            { new KnobID("TurboModeEnable"), new DependencyResolver(ResolveTurboModeEnable) },
            { new KnobID("MaxTurboRatio1Core"), new DependencyResolver(ResolveMaxTurboRatios) },
            { new KnobID("MaxTurboRatio2Core"), new DependencyResolver(ResolveMaxTurboRatios) },
            { new KnobID("MaxTurboRatio3Core"), new DependencyResolver(ResolveMaxTurboRatios) },
            { new KnobID("MaxTurboRatio4Core"), new DependencyResolver(ResolveMaxTurboRatios) },
            { new KnobID("MaxTurboRatio5Core"), new DependencyResolver(ResolveMaxTurboRatios) },
            { new KnobID("MaxTurboRatio6Core"), new DependencyResolver(ResolveMaxTurboRatios) },
            { new KnobID("MaxTurboRatio7Core"), new DependencyResolver(ResolveMaxTurboRatios) },
            { new KnobID("MaxTurboRatio8Core"), new DependencyResolver(ResolveMaxTurboRatios) },
            { new KnobID("MemoryMultiplier"), new DependencyResolver(ResolveMemoryAndUncore) },
            { new KnobID("UncoreMultiplier"), new DependencyResolver(ResolveMemoryAndUncore) },
            { new KnobID("TurboModePkgPowerLock"), new DependencyResolver(ResolvePackageRunTimeEnable) },
            { new KnobID("TurboModePkgShortEnable"), new DependencyResolver(ResolvePackageShortEnable) },
            { new KnobID("TurboModeIACorePowerLimitEnabled"), new DependencyResolver(ResolveIACoreEnable) },
            { new KnobID("TurboModeGfxCorePowerLimitEnabled"), new DependencyResolver(ResolveGfxCoreEnable) },
            { new KnobID("CPUCoreVoltage"), new DependencyResolver(ResolveTurboVoltage) },
            { new KnobID("TurboModeMaxCPUVoltage"), new DependencyResolver(ResolveTurboVoltage) },
            { new KnobID("TurboModePowerShortMax"), new DependencyResolver(ResolveTDPWritable) },
            { new KnobID("TurboModePowerExtendedMax"), new DependencyResolver(ResolveTDPWritable) }
        };

        /// <summary>
        /// Configures the resolvers for the specified knobs.
        /// </summary>
        /// <param name="knobs">The current knobs.</param>
        public static void Configure(ref IDictionary<KnobID, PerfTune.Knobs.Knob> knobs)
        {
            // A knob missing from the dictionary is skipped, and a knob not in the table keeps
            // whatever resolver it already had. Several keys share one delegate: all eight
            // MaxTurboRatio knobs map to ResolveMaxTurboRatios, so a change to any of them
            // rechecks the whole ratio chain.
            foreach (var k in resolvers)
            {
                if (knobs.ContainsKey(k.Key))
                {
                    // Assigning here replaces any resolver previously attached to this knob. The
                    // ref parameter itself is never reassigned; only the knob entries change.
                    knobs[k.Key].ResolveDependencies = k.Value;
                }
            }
        }

        /// <summary>
        /// Disables the package TDP knobs if the package TDP settings are locked and no lock knob is available.
        /// </summary>
        /// <param name="state">The current state of the knobs.</param>
        public static void ResolveTDPWritable(ref State state)
        {
            // The list includes TurboModePkgShortEnable itself, so a lock disables the
            // short-window switch as well as the two power limits.
            List<KnobID> tdpKnobIDs = new List<KnobID>
            {
                new KnobID("TurboModePkgShortEnable"),
                new KnobID("TurboModePowerShortMax"),
                new KnobID("TurboModePowerExtendedMax")
            };

            // Only the Haswell family is checked; on any other family the method returns without
            // touching the state.
            ProcessorFamily processorFamily = IoC.Resolve<IMsrWrapper>().ProcessorFamily;
            if (processorFamily != ProcessorFamily.Haswell)
            {
                return;
            }

            // When the lock knob is present, ResolvePackageRunTimeEnable manages the lock through
            // it, so nothing is disabled here.
            KnobID tdpWritable = new KnobID("TurboModePkgPowerLock");
            if (state.Knobs.ContainsKey(tdpWritable))
            {
                return;
            }

            // The decision rests on the processor's reported TDP lock, not on any knob value in
            // the state.
            if (!ProcessorDetails.TdpSettingsInfo.IsTdpPackageLocked)
            {
                return;
            }

            foreach (KnobID tdpKnobId in tdpKnobIDs)
            {
                if (state.Knobs.ContainsKey(tdpKnobId))
                {
                    // Only Enabled is cleared; any Proposed value already set on these knobs is
                    // left in place.
                    state.Knobs[tdpKnobId].Enabled = false;
                }
            }
        }

        /// <summary>
        /// Disables the TurboModePkgPowerLock knob and proposes its "false" value if it is active and any Package Power Limit knob has a proposed value.
        /// </summary>
        /// <param name="state">The current state of the knobs.</param>
        public static void ResolvePackageRunTimeEnable(ref State state)
        {
            // Get the knobids and values of the knobs
            List<KnobID> pkgTurboIDs = new List<KnobID>
            {
                new KnobID("TurboModePkgShortEnable"),
                new KnobID("TurboModePowerShortMax"),
                new KnobID("TurboModePowerExtendedMax")
            };

            KnobID turboPkgRunEnableID = new KnobID("TurboModePkgPowerLock");
            // The "false" value is the single supported value whose Operand is non-null and not 1;
            // a null Operand counts as 1. Single throws when there is not exactly one such value.
            KnobValue turboPkgRunEnableFalse = state.Knobs[turboPkgRunEnableID].SupportedValues.Single(v => (v.Operand ?? 1) != 1);

            // Check if the turboPkgRunEnable flag is "true".
            if (state.Knobs.ContainsKey(turboPkgRunEnableID) && state.Knobs[turboPkgRunEnableID].Active != turboPkgRunEnableFalse)
            {
                // Check if any Package Power Limit knob has a proposed value.
                foreach (KnobID pkgTurboItems in pkgTurboIDs)
                {
                    // One proposed power-limit knob is enough, so the loop stops at the first
                    // match.
                    if (state.Knobs.ContainsKey(pkgTurboItems) && state.Knobs[pkgTurboItems].Proposed != null)
                    {
                        // Disable the lock knob and propose its "false" value.
                        state.Knobs[turboPkgRunEnableID].Enabled = false;
                        // This method only ever clears Enabled on the lock knob; nothing in it
                        // sets Enabled back to true once the proposals are withdrawn.
                        state.Knobs[turboPkgRunEnableID].Proposed = turboPkgRunEnableFalse;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Disables the Turbo Voltage knob if the Operating Voltage knob proposed value does not match the default.
        /// </summary>
        /// <param name="state">The current state of the knobs.</param>
        public static void ResolveTurboVoltage(ref State state)
        {
            KnobID ratio79VoltID = new KnobID("TurboModeMaxCPUVoltage");
            KnobID voltageID = new KnobID("CPUCoreVoltage");
            // Both voltage knobs must be present; with only one of them there is nothing to
            // resolve.
            if (!state.Knobs.ContainsKey(voltageID) || !state.Knobs.ContainsKey(ratio79VoltID))
            {
                return;
            }

            KnobData voltageKnob = state.Knobs[voltageID];
            KnobData ratio79VoltKnob = state.Knobs[ratio79VoltID];
            Contract.Assert(ratio79VoltKnob != null, "Turbo voltage knob should not be null if it is in the state dictionary");
            Contract.Assert(voltageKnob != null, "Core voltage knob should not be null if it is in the state dictionary");

            // Even after the asserts, this check still returns quietly, so a null entry never
            // reaches the property reads below.
            if (voltageKnob == null || ratio79VoltKnob == null)
            {
                return;
            }

            Contract.Assert(voltageKnob.Default != null, "Core Voltage default value should not be null");
            Contract.Assert(voltageKnob.Active != null, "Core Voltage active value should not be null");

            // Enabled is reset to true on every run, so a turbo voltage knob disabled by an
            // earlier pass comes back once the core voltage returns to its default.
            ratio79VoltKnob.Enabled = true;
            // A pending proposal takes precedence over the active value. Example: Default Operand
            // 0 and Proposed Operand 5 make CompareTo non-zero, so the turbo voltage is proposed
            // back to its default and disabled.
            KnobValue voltageKnobProposedValue = voltageKnob.Proposed ?? voltageKnob.Active;
            if (voltageKnob.Default != null && voltageKnobProposedValue != null && voltageKnob.Default.CompareTo(voltageKnobProposedValue) != 0)
            {
                // Proposing the default means any pending turbo voltage change is discarded, not
                // just locked out.
                state.Knobs[ratio79VoltID].Proposed = state.Knobs[ratio79VoltID].Default;
                ratio79VoltKnob.Enabled = false;
            }

            // The final Enabled decision is also written through the dictionary entry.
            state.Knobs[ratio79VoltID].Enabled = ratio79VoltKnob.Enabled;
        }

        /// <summary>
        /// Dpendency resolver function for package short knobs.
        /// </summary>
        /// <param name="state">Current state of the knobs</param>
        public static void ResolvePackageShortEnable(ref State state)
        {
            // Resolves the dependency for shortpack enable knob.
            // Get the knobids and values of the knobs
            List<KnobID> pkgTurboShortIDs = new List<KnobID>
            {
                new KnobID("TurboModePowerShortMax")
            };

            // Only one dependent, TurboModePowerShortMax, is controlled here; the list form keeps
            // the loop shape used by the other resolvers.
            KnobID shortPkgEnableID = new KnobID("TurboModePkgShortEnable");
            bool shortPkgEnable;
            if (state.Knobs.ContainsKey(shortPkgEnableID))
            {
                // This reads whether the short-enable knob itself is editable, not its value; the
                // value is checked only when the knob is editable.
                shortPkgEnable = state.Knobs[shortPkgEnableID].Enabled;
                foreach (KnobID pkgTDPSettings in pkgTurboShortIDs)
                {
                    if (state.Knobs.ContainsKey(pkgTDPSettings))
                    {
                        if (shortPkgEnable)
                        {
                            // Example: short enable editable with Proposed Operand 0 disables
                            // TurboModePowerShortMax; with Operand 1 it is enabled.
                            KnobValue shortPkgValue = state.Knobs[shortPkgEnableID].Proposed ?? state.Knobs[shortPkgEnableID].Active;
                            state.Knobs[pkgTDPSettings].Enabled = shortPkgValue.Operand == 1;
                        }
                        else
                        {
                            // A non-editable short-enable switch always makes its dependent
                            // non-editable, whatever its value.
                            state.Knobs[pkgTDPSettings].Enabled = shortPkgEnable;
                        }
                    }
                }
            }

            // Calling ResolveTDPWritable last lets a Haswell package lock override the Enabled
            // flags just set. It runs even when the short-enable knob is absent from the state.
            ResolveTDPWritable(ref state);
        }

        /// <summary>
        /// Dependency resolver function for IA core knobs.
        /// </summary>
        /// <param name="state">Current state of the knobs</param>
        public static void ResolveIACoreEnable(ref State state)
        {
            // Resolves the dependency for IA enable knob.
            try
            {
                // Get the knobids and values of the knobs
                List<KnobID> iaPPLValues = new List<KnobID>
                {
                    new KnobID("TurboModeIACoreTimeWindow"),
                    new KnobID("TurboModeIACorePowerMax")
                };

                // The enable flag must be in the state; without it the dependent knobs are left
                // untouched.
                KnobID iaPPLEnableID = new KnobID("TurboModeIACorePowerLimitEnabled");
                if (state.Knobs.ContainsKey(iaPPLEnableID))
                {
                    KnobValue iaEnableValue;

                    // Check if IA PPL Enabled is "false" and overrides the dependent knobs if the enable flag is "false". 
                    foreach (KnobID iaPPLKnobId in iaPPLValues)
                    {
                        if (state.Knobs.ContainsKey(iaPPLKnobId))
                        {
                            // The flag is re-read for each dependent, but it is the same knob each
                            // time, so both dependents get the same result.
                            iaEnableValue = state.Knobs[iaPPLEnableID].Proposed ?? state.Knobs[iaPPLEnableID].Active;
                            // Only an Operand of exactly 1 enables the dependents; 0, any other
                            // number or a null Operand disables them. Their Proposed values are
                            // not reset.
                            state.Knobs[iaPPLKnobId].Enabled = iaEnableValue.Operand == 1;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception is logged and swallowed, so a dependent updated before the failure
                // keeps its new Enabled value.
                LoggerBase<Logger>.TraceError("Error resolving IA core TDP: " + e.ToString());
            }
        }

        /// <summary>
        /// Dependency resolver function for Gfx core knobs.
        /// </summary>
        /// <param name="state">Current state of the knobs</param>
        public static void ResolveGfxCoreEnable(ref State state)
        {
            // Resolves the dependency for Gfx enable knob.
            try
            {
                // Get the knobids and values of the knobs
                List<KnobID> gfxPPLValues = new List<KnobID>
                {
                    new KnobID("TurboModeGfxCoreTimeWindow"),
                    new KnobID("TurboModeGfxPowerMax")
                };

                // This mirrors ResolveIACoreEnable for the graphics power-limit knobs; it has the
                // same Operand == 1 rule and the same catch-and-log handling.
                KnobID gfxPPLEnableID = new KnobID("TurboModeGfxCorePowerLimitEnabled");
                if (state.Knobs.ContainsKey(gfxPPLEnableID))
                {
                    KnobValue gfxEnableValue;

                    // Check if GFX PPL Enabled is "false" and overrides the dependent knobs if the enable flag is "false". 
                    foreach (KnobID gfxPPLKnobId in gfxPPLValues)
                    {
                        if (state.Knobs.ContainsKey(gfxPPLKnobId))
                        {
                            gfxEnableValue = state.Knobs[gfxPPLEnableID].Proposed ?? state.Knobs[gfxPPLEnableID].Active;
                            // Dependents are enabled only when the flag's pending or active
                            // Operand equals 1.
                            state.Knobs[gfxPPLKnobId].Enabled = gfxEnableValue.Operand == 1;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure leaves the state partly updated and is only traced.
                LoggerBase<Logger>.TraceError("Error resolving Gfx TDP: " + e.ToString());
            }
        }

        /// <summary>
        /// Dependency resolver function for turbo and EIST knobs.
        /// </summary>
        /// <param name="state">Current state of the knobs</param>
        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1502:AvoidExcessiveComplexity")]
        public static void ResolveTurboModeEnable(ref State state)
        {
            // Resolves the dependency for turbo enable knob.
            KnobID eistID = new KnobID("EISTEnable");
            // EISTEnable gates turbo, and TurboModeEnable in turn gates the overclocking knobs
            // listed next.
            KnobID turboID = new KnobID("TurboModeEnable");

            // These knobs follow the turbo switch directly: they are disabled when turbo is
            // unavailable, and their proposals reset to defaults when turbo is off.
            List<KnobID> turboOCKnobIDs = new List<KnobID>
            {
                new KnobID("TurboCurrentLimiter"),
                new KnobID("MaxTurboRatio1Core"),
                new KnobID("MaxTurboRatio2Core"),
                new KnobID("MaxTurboRatio3Core"),
                new KnobID("MaxTurboRatio4Core"),
                new KnobID("MaxTurboRatio5Core"),
                new KnobID("MaxTurboRatio6Core"),
                new KnobID("TurboModePkgShortEnable"),
                new KnobID("TurboModePowerShortMax"),
                new KnobID("TurboModePowerExtendedMax"),
                new KnobID("TurboModeMaxCPUVoltage"),
                new KnobID("RuntimeTurboOverride")
            };

            // These limits also depend on TurboCurrentLimiter, so their Enabled flag is computed
            // separately further down.
            List<KnobID> powerCurrentLimitsTolock = new List<KnobID>
            {
                new KnobID("TurboPowerMax"),
                new KnobID("TurboCurrentMax")
            };

            // Error metadata key to indicate that EIST is disabled
            string eistDependencyKey = "EISTDependency";

            // When EIST is in the state, its pending or active Operand decides whether turbo and
            // every dependent knob may be edited.
            if (state.Knobs.ContainsKey(eistID))
            {
                KnobValue eistValue = state.Knobs[eistID].Proposed ?? state.Knobs[eistID].Active;
                bool eistEnabled = eistValue.Operand == 1;

                if (state.Knobs.ContainsKey(turboID))
                {
                    state.Knobs[turboID].Enabled = eistEnabled;
                    if (!eistEnabled)
                    {
                        // With EIST off, turbo is proposed to its single non-1 supported value;
                        // Single throws unless exactly one such value exists.
                        KnobValue disabledTurboValue = state.Knobs[turboID].SupportedValues.Single(v => v.Operand != 1);
                        state.Knobs[turboID].Proposed = disabledTurboValue;
                    }
                }

                // Every dependent, including the power and current limits, first takes EIST's
                // state. The turbo block below may override this when turbo itself stays enabled.
                foreach (KnobID turboOCKnobId in turboOCKnobIDs.Concat(powerCurrentLimitsTolock))
                {
                    if (state.Knobs.ContainsKey(turboOCKnobId))
                    {
                        state.Knobs[turboOCKnobId].Enabled = eistEnabled;
                    }
                }
            }
            else if (!ProcessorDetails.IsEISTEnabled() && state.Knobs.ContainsKey(turboID) && state.Knobs[turboID].Configuration.Metadata.ContainsKey(eistDependencyKey))
            {
                // If eist is also disabled in bios, the resolver will be called when applying active knobs
                // because eist will not be in the state dictionary.
                // Disable turbo knob (and override knob values with defaults).
                state.Knobs[turboID].Enabled = false;
                KnobValue disabledTurboValue = state.Knobs[turboID].SupportedValues.Single(v => v.Operand != 1);
                // Active, Boot and Default are all forced to the off value, not just Proposed, so
                // every view of the knob shows turbo as off.
                state.Knobs[turboID].Active = disabledTurboValue;
                state.Knobs[turboID].Boot = disabledTurboValue;
                state.Knobs[turboID].Default = disabledTurboValue;

                // Add error to Turbo knob metadata.
                state.Knobs[turboID].Configuration.Metadata["Error"] = state.Knobs[turboID].Configuration.Metadata[eistDependencyKey];
            }

            // The EISTDependency entry is removed on every run that has the turbo knob, so the
            // error-copy branch above can fire only once for each time the entry is set.
            if (state.Knobs.ContainsKey(turboID))
            {
                if (state.Knobs[turboID].Configuration.Metadata.ContainsKey(eistDependencyKey))
                {
                    state.Knobs[turboID].Configuration.Metadata.Remove(eistDependencyKey);
                }

                // If EIST disabled turbo above, this block is skipped and the dependents keep the
                // disabled flags from the EIST loop.
                if (state.Knobs[turboID].Enabled)
                {
                    KnobValue turboValue = state.Knobs[turboID].Proposed ?? state.Knobs[turboID].Active;
                    bool turboEnabled = turboValue.Operand == 1;

                    // When turbo is off, each dependent's proposal is reset to its default and the
                    // knob is disabled; when turbo is on, the dependents are only re-enabled.
                    foreach (KnobID turboOCKnobId in turboOCKnobIDs)
                    {
                        if (state.Knobs.ContainsKey(turboOCKnobId))
                        {
                            if (!turboEnabled)
                            {
                                state.Knobs[turboOCKnobId].Proposed = state.Knobs[turboOCKnobId].Default;
                            }

                            state.Knobs[turboOCKnobId].Enabled = turboEnabled;
                        }
                    }

                    KnobID turboCurrentId = new KnobID("TurboCurrentLimiter");
                    bool turboCurrentEnabled = false;

                    if (state.Knobs.ContainsKey(turboCurrentId))
                    {
                        KnobValue turboCurrentValue = state.Knobs[turboCurrentId].Proposed ?? state.Knobs[turboCurrentId].Active;
                        // Any non-zero Operand means the current limiter is on; a null Operand
                        // converts to false.
                        turboCurrentEnabled = Convert.ToBoolean(turboCurrentValue.Operand, CultureInfo.InvariantCulture);
                    }

                    foreach (KnobID powerCurrentLimit in powerCurrentLimitsTolock)
                    {
                        if (state.Knobs.ContainsKey(powerCurrentLimit))
                        {
                            if (!turboEnabled)
                            {
                                state.Knobs[powerCurrentLimit].Proposed = state.Knobs[powerCurrentLimit].Default;
                            }

                            // Example: turbo on with the limiter Operand at 1 disables
                            // TurboPowerMax and TurboCurrentMax; with the limiter at 0 both become
                            // editable.
                            state.Knobs[powerCurrentLimit].Enabled = turboEnabled && !turboCurrentEnabled;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Dependency resolver function for maximum turbo ratio limit knobs.
        /// </summary>
        /// <param name="state">Current state of the knobs</param>
        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1502:AvoidExcessiveComplexity")]
        public static void ResolveMaxTurboRatios(ref State state)
        {
            // Dependency resolver function for maximum turbo ratio limit knobs.
            try
            {
                // Resolves the dependency for core 1 to core 8
                List<KnobID> turboRatioValues = new List<KnobID>
                {
                    new KnobID("MaxTurboRatio1Core"),
                    new KnobID("MaxTurboRatio2Core"),
                    new KnobID("MaxTurboRatio3Core"),
                    new KnobID("MaxTurboRatio4Core"),
                    new KnobID("MaxTurboRatio5Core"),
                    new KnobID("MaxTurboRatio6Core"),
                    new KnobID("MaxTurboRatio7Core"),
                    new KnobID("MaxTurboRatio8Core")
                };

                // Start with the largest value so the first ratio never counts as invalid
                KnobValue previousValue = new KnobValue(int.MaxValue, new ValueID(int.MaxValue), int.MaxValue);

                // Check if any of the proposed max turbo ratios are greater than their next lower core count counterpart.
                bool hasInvalidProposed = false;
                // The ratios must not increase from 1-core to 8-core. Absent knobs are skipped, so
                // each present knob is compared with the last present one. Example: 1Core 40 and
                // 2Core 42 fails the check, because a null Operand counts as 0.
                foreach (KnobID ratioId in turboRatioValues)
                {
                    if (state.Knobs.ContainsKey(ratioId))
                    {
                        var value = state.Knobs[ratioId].Proposed ?? state.Knobs[ratioId].Active;
                        if ((value.Operand ?? 0) > (previousValue.Operand ?? 0))
                        {
                            hasInvalidProposed = true;
                            break;
                        }

                        // The previous value only advances past valid knobs, and the loop stops at
                        // the first violation.
                        previousValue = value;
                    }
                }

                if (hasInvalidProposed)
                {
                    // now that a "bad" knob has been selected then determine if the proposed value needs to be changed to match 
                    // the active settings or adjusted down.
                    KnobID baselineID = turboRatioValues[0];
                    // The baseline is the first ratio found in LastProposal in 1-core-to-8-core
                    // order. It falls back to 1Core when there is no last proposal or none of the
                    // ratios appear in it.
                    if (state.LastProposal != null)
                    {
                        foreach (KnobID id in turboRatioValues)
                        {
                            if (state.LastProposal.ContainsKey(id))
                            {
                                baselineID = id;
                                break;
                            }
                        }
                    }

                    // first go lower and adjust for either the baseline or down
                    var lowerKnobs = turboRatioValues.Where(r => r.CompareTo(baselineID) < 0).OrderByDescending(r => r);
                    // The baseline knob is read directly by the indexer; if it is absent, the
                    // exception goes to the catch below and is logged.
                    var value = state.Knobs[baselineID].Proposed ?? state.Knobs[baselineID].Active;
                    decimal limit = Convert.ToDecimal(value.Operand, CultureInfo.InvariantCulture);

                    // The walk goes outward from the baseline toward fewer cores, and the order
                    // comes from KnobID.CompareTo. Each knob below the running limit is raised,
                    // and the limit then follows that knob's value.
                    foreach (KnobID ratioId in lowerKnobs)
                    {
                        if (state.Knobs.ContainsKey(ratioId))
                        {
                            value = state.Knobs[ratioId].Proposed ?? state.Knobs[ratioId].Active;
                            decimal current = Convert.ToDecimal(value.Operand, CultureInfo.InvariantCulture);
                            if (current < limit)
                            {
                                // The chosen value is the first supported value, in list order,
                                // whose Operand is at least the limit. If none matches, the next
                                // line's Operand read throws into the catch.
                                state.Knobs[ratioId].Proposed = state.Knobs[ratioId].SupportedValues.FirstOrDefault<KnobValue>(v => v.Operand.Value >= limit);
                                current = Convert.ToDecimal(state.Knobs[ratioId].Proposed.Operand, CultureInfo.InvariantCulture);
                            }

                            // Example: baseline 3Core at 45 and 2Core at 43 raises 2Core to the
                            // first supported value of 45 or more. 1Core is then compared against
                            // that new value.
                            limit = current;
                        }
                    }

                    // Now go higher and change proposed to lock or go down to lock
                    var higherKnobs = turboRatioValues.Where(r => r.CompareTo(baselineID) > 0).OrderBy(r => r);
                    value = state.Knobs[baselineID].Proposed ?? state.Knobs[baselineID].Active;
                    limit = Convert.ToDecimal(value.Operand, CultureInfo.InvariantCulture);

                    // The walk goes toward more cores, and any knob above the running limit is
                    // lowered. Example: baseline 3Core at 38 and 4Core at 40 lowers 4Core to the
                    // last supported value at or below 38.
                    foreach (KnobID ratioId in higherKnobs)
                    {
                        if (state.Knobs.ContainsKey(ratioId))
                        {
                            value = state.Knobs[ratioId].Proposed ?? state.Knobs[ratioId].Active;
                            decimal current = Convert.ToDecimal(value.Operand, CultureInfo.InvariantCulture);
                            if (current > limit)
                            {
                                // This takes the last supported value in list order with an
                                // Operand no greater than the limit; if none exists, the following
                                // line throws into the catch.
                                state.Knobs[ratioId].Proposed = state.Knobs[ratioId].SupportedValues.LastOrDefault<KnobValue>(v => v.Operand.Value <= limit);
                                current = Convert.ToDecimal(state.Knobs[ratioId].Proposed.Operand, CultureInfo.InvariantCulture);
                            }

                            limit = current;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so ratios adjusted before the failure keep
                // their new proposals.
                LoggerBase<Logger>.TraceError("Exception resolving turbo ratios: " + e.ToString());
            }
        }

        /// <summary>
        /// Dependency resolver function for Memory Multiplier and Uncore Multiplier knobs.
        /// </summary>
        /// <param name="state">Current state of the knobs</param>
        public static void ResolveMemoryAndUncore(ref State state)
        {
            // Dependency resolver function for Memory Multiplier and Uncore Multiplier knobs.
            KnobID memoryMultiplierID = new KnobID("MemoryMultiplier");
            KnobID uncoreMultiplierID = new KnobID("UncoreMultiplier");
            // XMP counts as a memory change because it sets the memory multiplier too.
            KnobID xmpID = new KnobID("XMP");

            // Require all knobs.
            if (state.Knobs.ContainsKey(memoryMultiplierID) && state.Knobs.ContainsKey(uncoreMultiplierID))
            {
                // Resolves the dependency of the two knobs against each other so they 
                // don't get overwritten if they are being changed at the same time.
                KnobValue memoryMultiplier = state.Knobs[memoryMultiplierID].Proposed ?? state.Knobs[memoryMultiplierID].Active;
                KnobValue uncoreMultiplier = state.Knobs[uncoreMultiplierID].Proposed ?? state.Knobs[uncoreMultiplierID].Active;

                // Both multipliers are compared as floats, and a null Operand converts to 0.
                float memoryMultiplierValue = Convert.ToSingle(memoryMultiplier.Operand, CultureInfo.InvariantCulture);
                float uncoreMultiplierValue = Convert.ToSingle(uncoreMultiplier.Operand, CultureInfo.InvariantCulture);
                // A conflict exists when memory exceeds the maximum allowed for the current
                // uncore, or uncore is below the minimum required for the current memory.
                if (memoryMultiplierValue > ProcessorDetails.GetMaximumMemoryMultiplier(uncoreMultiplierValue) ||
                    uncoreMultiplierValue < ProcessorDetails.GetMinimumUncoreMultiplier(memoryMultiplierValue))
                {
                    // A memory or XMP entry in LastProposal means the memory side changed, so
                    // uncore is the knob to adjust.
                    if ((state.LastProposal != null) && (state.LastProposal.ContainsKey(memoryMultiplierID) || state.LastProposal.ContainsKey(xmpID)))
                    {
                        if (state.LastProposal.ContainsKey(uncoreMultiplierID))
                        {
                            // When both sides were changed in the same proposal, neither is
                            // adjusted. The state is marked invalid, with one error per violated
                            // bound.
                            state.Valid = false;
                            if (memoryMultiplierValue > ProcessorDetails.GetMaximumMemoryMultiplier(uncoreMultiplierValue))
                            {
                                state.Errors[memoryMultiplierID] = LogTools.Format(
                                    "{0} {1} is greater than the maximum supported value of {2} when {3} is {4}",
                                    memoryMultiplierID, memoryMultiplierValue, ProcessorDetails.GetMaximumMemoryMultiplier(uncoreMultiplierValue),
                                    uncoreMultiplierID, uncoreMultiplierValue);
                            }

                            if (uncoreMultiplierValue < ProcessorDetails.GetMinimumUncoreMultiplier(memoryMultiplierValue))
                            {
                                state.Errors[uncoreMultiplierID] = LogTools.Format(
                                    "{0} {1} is less than the minimum supported value of {2} when {3} is {4}",
                                    uncoreMultiplierID, uncoreMultiplierValue, ProcessorDetails.GetMinimumUncoreMultiplier(memoryMultiplierValue),
                                    memoryMultiplierID, memoryMultiplierValue);
                            }

                            return;
                        }

                        // Only memory changed, so uncore is proposed to the smallest supported
                        // value that meets the minimum required for the chosen memory multiplier.
                        state.Knobs[uncoreMultiplierID].Proposed =
                            state.Knobs[uncoreMultiplierID]
                            .SupportedValues
                            .Where(
                                v => Convert.ToSingle(v.Operand, CultureInfo.InvariantCulture) >=
                                    ProcessorDetails.GetMinimumUncoreMultiplier(memoryMultiplierValue))
                            .Min();
                        return;
                    }

                    if (state.LastProposal != null && state.LastProposal.ContainsKey(uncoreMultiplierID))
                    {
                        // Only uncore changed, so memory is proposed to the largest supported
                        // value within the maximum allowed for the chosen uncore multiplier.
                        state.Knobs[memoryMultiplierID].Proposed =
                                        state.Knobs[memoryMultiplierID]
                                        .SupportedValues
                                        .Where(
                                            v => Convert.ToSingle(v.Operand, CultureInfo.InvariantCulture) <=
                                                ProcessorDetails.GetMaximumMemoryMultiplier(uncoreMultiplierValue))
                                        .Max();
                        return;
                    }

                    // With no last proposal, or one naming neither knob, nothing is adjusted. The
                    // state is marked invalid and the error is recorded under each knob that
                    // breaks its bound; both can be set.
                    state.Valid = false;
                    if (memoryMultiplierValue > ProcessorDetails.GetMaximumMemoryMultiplier(uncoreMultiplierValue))
                    {
                        state.Errors[memoryMultiplierID] = LogTools.Format(
                            "{0} {1} is greater than the maximum supported value of {2} when {3} is {4}",
                            memoryMultiplierID, memoryMultiplierValue, ProcessorDetails.GetMaximumMemoryMultiplier(uncoreMultiplierValue), uncoreMultiplierID, uncoreMultiplierValue);
                    }

                    // This check is independent of the memory check above, so one conflict can
                    // produce two errors.
                    if (uncoreMultiplierValue < ProcessorDetails.GetMinimumUncoreMultiplier(memoryMultiplierValue))
                    {
                        state.Errors[uncoreMultiplierID] = LogTools.Format(
                            "{0} {1} is less than the minimum supported value of {2} when {3} is {4}",
                            uncoreMultiplierID, uncoreMultiplierValue, ProcessorDetails.GetMinimumUncoreMultiplier(memoryMultiplierValue), memoryMultiplierID, memoryMultiplierValue);
                    }
                }
            }
        }
    }
}
