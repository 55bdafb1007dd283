/*
 * Mutable, serializable knob record in the tuning state that serves as its own IKnob, IKnobValues
 * and IKnobControl, so one object backs all three views. Values are stored as KnobValue properties
 * and exposed as IValue through explicit members. Identity, metadata, properties and category come
 * from the attached KnobConfiguration. Hash and CheckHash let callers detect a change between two
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// The run-time data of a knob, kept in the tuning state.
    /// </summary>
    [Serializable]
    public class KnobData : IKnob, IKnobValues, IKnobControl
    {
        public KnobData()
        {
            // A new knob is enabled and has no supported values; Settable stays false and every
            // value stays null until assigned.
            SupportedValues = new List<KnobValue>();
            Enabled = true;
        }

        /// <summary>
        /// Must be set before IKnob.ID or the IKnobControl metadata, properties or category are
        /// read, because those members dereference it.
        /// </summary>
        public KnobConfiguration Configuration { get; set; }

        public KnobValue Active { get; set; }

        public KnobValue Proposed { get; set; }

        public KnobValue Boot { get; set; }

        public KnobValue Default { get; set; }

        public KnobValue Committed { get; set; }

        public KnobValue HardwareControlledMode { get; set; }

        public List<KnobValue> SupportedValues { get; set; }

        public ushort Precision { get; set; }

        public bool Settable { get; set; }

        public bool Enabled { get; set; }

        public bool RebootRequired { get; set; }

        public bool HardwareControlledModeRequiresReboot { get; set; }

        /// <summary>
        /// The knob can be applied but not committed.
        /// </summary>
        public bool ApplyOnly { get; set; }

        /// <summary>
        /// Order of activation within a transaction (lower first).
        /// </summary>
        public int ActivationOrder { get; set; }

        /// <summary>
        /// A hash of what a proposal may change: the active and proposed values, enabled and settable.
        /// </summary>
        public int Hash
        {
            get
            {
                // A present value adds 1 plus its hash, so a value hashing to 0 still differs from
                // null, which adds 0. With both values null, Enabled true and Settable false, the
                // hash is 15699888.
                int hash = 17;
                hash = (hash * 31) + (Active == null ? 0 : 1 + Active.GetHashCode());
                hash = (hash * 31) + (Proposed == null ? 0 : 1 + Proposed.GetHashCode());
                hash = (hash * 31) + (Enabled ? 1 : 0);
                hash = (hash * 31) + (Settable ? 1 : 0);
                return hash;
            }
        }

        /// <summary>
        /// Whether the knob still has the given hash, i.e. did not change.
        /// </summary>
        public bool CheckHash(int hash)
        {
            // Only the four hashed members count, so a change to Boot, Committed or Configuration
            // leaves this true; equal hashes do not prove the knob is unchanged.
            return Hash == hash;
        }

        #region IKnob

        KnobID IKnob.ID
        {
            get { return Configuration.ID; }
        }

        IKnobValues IKnob.Values
        {
            // Values and Control return this same object, so later changes to the knob show
            // through them.
            get { return this; }
        }

        IKnobControl IKnob.Control
        {
            get { return this; }
        }

        #endregion

        #region IKnobValues

        IValue IKnobValues.Active
        {
            get { return Active; }
        }

        IValue IKnobValues.Proposed
        {
            get { return Proposed; }
        }

        IValue IKnobValues.Boot
        {
            get { return Boot; }
        }

        IValue IKnobValues.Default
        {
            get { return Default; }
        }

        IValue IKnobValues.Committed
        {
            get { return Committed; }
        }

        IValue IKnobValues.HardwareControlledMode
        {
            get { return HardwareControlledMode; }
        }

        IList<IValue> IKnobValues.Supported
        {
            // Builds a new list on each read, so adding to the result leaves SupportedValues
            // unchanged.
            get { return SupportedValues.Cast<IValue>().ToList(); }
        }

        #endregion

        #region IKnobControl

        IDictionary<string, string> IKnobControl.Metadata
        {
            // Metadata, properties and category are forwarded from Configuration rather than
            // stored on the knob.
            get { return Configuration.Metadata; }
        }

        IDictionary<string, string> IKnobControl.Properties
        {
            get { return Configuration.Properties; }
        }

        ICategory IKnobControl.Category
        {
            get { return Configuration.Category; }
        }

        #endregion
    }
}
