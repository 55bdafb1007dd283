using System;
using System.Collections.Generic;
using System.Linq;
using Intel.PerfTune.RemotingBoundary2;

namespace Intel.PerfTune.Knobs
{
    /// <summary>
    /// Provides an interface for manipulating and interrogating Configurable Knobs on a 
    /// System under test.
    /// The Knob class provides the functionality for interrogating, modifying, and managing 
    /// the dependencies between knobs and monitorable sources. It defines methods for 
    /// validating/proposing/setting proposed values to the underlying knob, 
    /// capturing run-time information about the knob, and resolve inter-knob or inter-object
    /// dependencies.
    /// </summary>
    public abstract class Knob
    {
        //Default dependency resolver
        static void DefaultDependencyResolver(ref State state) { return; }
        /// <summary>
        /// Both delegates default to no-ops. Derived knobs replace them in their constructor, and
        /// being public fields, callers can also replace them.
        /// </summary>
        public DependencyResolver ResolveDependencies = DefaultDependencyResolver;

        //Default orderer
        static void DefaultOrderer(ref State state) { return; }
        public Orderer Order = DefaultOrderer;

        /// <summary>
        /// constructor.
        /// </summary>
        /// <param name="config">
        /// Complete Knob run-time information. The input is used to create an internal data 
        /// structure that also holds dependency information.
        /// </param>
        public Knob(KnobConfiguration config)
        {
            // Data exists before any subclass constructor body runs, so subclasses may use
            // Data.Configuration right away.
            Data = new KnobData();
            Data.Configuration = config;
        }

        /// <summary>
        /// Validate and initialize a knob.
        /// The method will ensure that the Knob instance has been properly constructed 
        /// and can be Set (proposed).
        /// </summary>
        /// <param proposed="proposed">
        /// Proposed Knob setting.
        /// </param>
        /// <returns>
        /// Validate the integrity of the Knob's internal construction, including data, 
        /// dependency specifiers, and ordering structures.
        /// If all is well, the method will return true. Otherwise, it will return false.
        /// Successful initialize() call enables use of the proposedSet() method.
        /// </returns>
        public abstract bool Validate(ValueID value);

        /// <summary>
        /// Propose a new value to the Knob.
        /// note: Calls to Propose() do not alter the Active knob setting, but instead provides
        /// a means of initializing knob.proposed value. For a Knob object to perform a knob-setting
        /// operation, a call to its Activate method must be made.
        /// </summary>
        /// <param proposed="proposed">
        /// Proposed Knob setting.
        /// </param>
        public abstract void Propose(ValueID value);

        /// <summary>
        /// Setting the Knob causes the proposed value to become the active value.
        /// </summary>
        /// <param proposed="proposed">
        /// Proposed Knob setting.
        /// </param>
        public abstract void Activate(bool commit);

        /// <summary>
        /// Knob run-time information.
        /// </summary>
        public KnobData Data { get; set; }
    }

    /// <summary>
    /// Provides an interface for DerivedKnobs that are dependent upon other knobs
    /// in a client's knob collection.
    /// </summary>
    public abstract class DerivedKnob : Knob
    {
        /// <summary>
        /// DerivedKnob initialization function.
        /// N.B. : This method must be called exactly *once* after construction, and after all other
        /// non-DerivedKnobs have been constructed.
        /// </summary>
        /// <param name="knobs">
        /// Reference to the Geopm Knobs.Knobs collection object.
        /// </param>
        /// <returns>
        /// Returns a boolean indicating success or failure.
        /// </returns>
        public abstract bool Initialize(IDictionary<KnobID, Knob> knobs);

        /// <summary>
        /// Derived knobs are computed from other knobs, and their Validate and Propose always throw
        /// NotSupportedException.
        /// </summary>
        public DerivedKnob(KnobConfiguration config) : base(config) { }

        // N.B. : DerivedKnobs are not settable, and are not a point of system 
        // configuration management
        /// <summary>
        /// Validate and initialize a knob. Do not use.
        /// </summary>
        /// <param proposed="proposed">
        /// proposed Knob setting.
        /// </param>
        public override bool Validate(ValueID value)
        {
            string errorString = "DerivedKnob does not support Validate()";
            Instrumentation.LoggerBase<Instrumentation.Core.Logger>.TraceError(errorString);
            throw new NotSupportedException(errorString);
        }

        /// <summary>
        /// Propose a new value to the Knob. Do not use.
        /// note: Calls to Propose() do not alter the Active knob setting, but instead provides
        /// a means of initializing knob.proposed value. For a Knob object to perform a knob-setting
        /// operation, a call to its Activate method must be made.
        /// </summary>
        /// <param proposed="proposed">
        /// Proposed Knob setting.
        /// </param>
        public override void Propose(ValueID value)
        {
            string errorString = "DerivedKnob does not support Propose()";
            Instrumentation.LoggerBase<Instrumentation.Core.Logger>.TraceError(errorString);
            throw new NotSupportedException(errorString);
        }

        /// <summary>
        /// Setting the Knob causes the proposed value to become the active value.
        /// </summary>
        /// <param name="commit">Commit (as opposed to activating) the Knob's value.
        /// Under normal circumstances, Committing a value indirectly activates it, while
        /// activating a value does not.
        /// </param>
        public override void Activate(bool commit)
        {
            // Commit fills Committed and leaves Active unchanged, while apply fills Active.
            // Proposed is cleared either way, so activating again without a new proposal stores
            // null.
            if (commit)
            {
                Data.Committed = Data.Proposed;
            }
            else
            {
                Data.Active = Data.Proposed;
            }

            // always deactivate the proposal after an Activation call
            Data.Proposed = null;
        }
    }

    /// <summary>
    /// Represents a Speed Knob, which is derived via the product of a frequency and a multiplier.
    /// </summary>
    public class SpeedKnob : DerivedKnob
    {
        private KnobID frequencyID;
        private KnobID ratioID;

        public SpeedKnob(KnobConfiguration config, KnobID[] factors) : base(config)
        {
            // Any other number of factors leaves both IDs null. The constructor still succeeds,
            // and Initialize then returns false. Factor 0 is the frequency and factor 1 is the
            // ratio.
            if (factors.Count() == 2)
            {
                frequencyID = factors[0];
                ratioID = factors[1];
            }

            ResolveDependencies = ResolveSpeed;
        }

        /// <summary>
        /// Calculates the speed as the product of a frequency and a ratio.
        /// </summary>
        virtual protected KnobValue CalculateSpeed(KnobValue frequency, KnobValue ratio)
        {
            // For example, a frequency of 100 and a ratio of 36 give 3600.
            return new KnobValue(typeof(decimal), frequency.Operand * ratio.Operand);
        }

        public override bool Initialize(IDictionary<KnobID, Knob> knobs)
        {
            // if we haven't received valid knob IDs, bail
            if (frequencyID == null || ratioID == null) { return false; }

            //these should be valid knobs in all circumstances
            if (!knobs.ContainsKey(frequencyID) || !knobs.ContainsKey(ratioID)) { return false; }

            // Uses the finer of the two precisions, e.g. 1 and 2 give 2.
            this.Data.Precision = Math.Max(knobs[frequencyID].Data.Precision, knobs[ratioID].Data.Precision);

            //calculate Boot, Default and Active values
            this.Data.Boot = CalculateSpeed(knobs[frequencyID].Data.Boot, knobs[ratioID].Data.Boot);
            // The factor knobs must already have their Boot, Default and Active values, because a
            // null operand throws inside CalculateSpeed.
            this.Data.Default = CalculateSpeed(knobs[frequencyID].Data.Default, knobs[ratioID].Data.Default);
            this.Data.Active = CalculateSpeed(knobs[frequencyID].Data.Active, knobs[ratioID].Data.Active);

            this.Data.Proposed = null;
            // Never settable, since the DerivedKnob Validate and Propose throw.
            this.Data.Settable = false;

            return true;
        }

        /// <summary>
        /// Called by Dependency Manager.
        /// </summary>
        /// <param name="state">
        /// Current knob state.
        /// </param>
        public void ResolveSpeed(ref State state)
        {
            // nominal: we do not resolve knob speed from a proposal only
            var proposedFrequency = state.Knobs[frequencyID].Proposed;
            // A factor without a proposal falls back to its Active value. For example, a proposed
            // ratio of 40 with an active frequency of 100 proposes 4000. With no proposal on
            // either factor, this knob's Proposed is left as it was, not cleared.
            var proposedRatio = state.Knobs[ratioID].Proposed;
            
            if (proposedFrequency == null && proposedRatio == null) { return; }

            var frequency = proposedFrequency ?? state.Knobs[frequencyID].Active;
            var ratio = proposedRatio ?? state.Knobs[ratioID].Active;

            this.Data.Proposed = CalculateSpeed(frequency, ratio);
        }
    }

    /// <summary>
    /// Represents a Speed DerivedKnob for Integrated Graphics.
    /// </summary>
    public class IntegratedGraphicsSpeedKnob : SpeedKnob
    {
        public IntegratedGraphicsSpeedKnob(KnobConfiguration config, KnobID[] factors)
            : base(config, factors)
        {
        }

        override protected KnobValue CalculateSpeed(KnobValue frequency, KnobValue ratio)
        {
            // Dividing by 1.0M leaves the product's value unchanged, e.g. 400 times 3 still gives
            // 1200.
            return new KnobValue(typeof(decimal), (frequency.Operand * ratio.Operand) / 1.0M);
        }
    }

    /// <summary>
    /// Represents a Level 1 Derived Knob that is fully specified via a DerivedKnob model.
    /// </summary>
    public class PCIDerivedKnob : DerivedKnob
    {
        private KnobID derivedFrom;
        /// <summary>
        /// Stays 0 until Initialize reads PCIRatio from the platform, so frequencies calculated
        /// before that are 0.
        /// </summary>
        private decimal ratio = 0.0M;

        private static KnobID hcfID = new KnobID("HostClockFrequency");
        private static KnobID pcieID = new KnobID("PCIeFreq");

        public PCIDerivedKnob(KnobConfiguration config)
            : base(config)
        {
            ResolveDependencies = ResolveFrequency;
        }

        private KnobValue CalculateFrequency(KnobValue derivedFromFrequency)
        {
            // The result is tagged as float although the product is computed with a decimal ratio,
            // e.g. a source value of 100 and a ratio of 0.25 give 25.
            return new KnobValue(typeof(float), derivedFromFrequency.Operand * ratio);
        }
        
        /// <summary>
        /// DerivedKnob initialization function.
        /// N.B. : This method must be called exactly *once* after construction, and after all other
        /// non-DerivedKnobs have been constructed.
        /// </summary>
        /// <param name="knobs">
        /// Reference to the Geopm Knobs.Knobs collection object.
        /// </param>
        /// <returns>
        /// Returns a boolean indicating success or failure.
        /// </returns>
        public override bool Initialize(IDictionary<KnobID, Knob> knobs)
        {
            var platform = Utilities.IoC.Resolve<ServerUtilities.IPlatformDetails>();
            // An unrecognised PCI source returns false and leaves derivedFrom null.
            switch (platform.PCISource)
            {
                case ServerUtilities.PCIFrequencySource.HCF:
                    {
                        derivedFrom = hcfID;
                        ratio = Convert.ToDecimal(platform.PCIRatio);
                        break;
                    }

                case ServerUtilities.PCIFrequencySource.PCIE:
                    {
                        derivedFrom = pcieID;
                        ratio = Convert.ToDecimal(platform.PCIRatio);
                        break;
                    }

                default:
                    {
                        return false;
                    }
            }

            //these should be valid knobs in all circumstances
            if (!knobs.ContainsKey(derivedFrom)) { return false; }

            //Precision
            this.Data.Precision = knobs[derivedFrom].Data.Precision;

            //calculate Boot, Default and Active values
            this.Data.Boot = CalculateFrequency(knobs[derivedFrom].Data.Boot);
            this.Data.Default = CalculateFrequency(knobs[derivedFrom].Data.Default);
            this.Data.Active = CalculateFrequency(knobs[derivedFrom].Data.Active);

            this.Data.Proposed = null;
            this.Data.Settable = false;

            return true;
        }

        /// <summary>
        /// Called by Dependency Manager.
        /// </summary>
        /// <param name="state">
        /// Current knob state.
        /// </param>
        public void ResolveFrequency(ref State state)
        {
            //lazy evaluation
            // if the source knob has an outstanding change proposed, acknowledge it and depend on it for our value
            if (state.Knobs[derivedFrom].Proposed == null) { return; }
            // Without a proposal on the source knob, this knob's own proposal is left unchanged.
            this.Data.Proposed = CalculateFrequency(state.Knobs[derivedFrom].Proposed);
        }
    }
}
