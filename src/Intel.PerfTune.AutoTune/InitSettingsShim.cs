using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Intel.GenericParameters.Input;
using Intel.GenericParameters.ReadOnly;
using System.Collections.ObjectModel;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.RemotingBoundary2;

namespace Intel.PerfTune.AutoTune
{
    /// <summary>
    /// Helper class to translate our implementation of IAutoTuneInitializedSetting to the actual autotune IInitializedSetting interface
    /// </summary>
    internal class InitSettingsWrapper : IInitializedDiscreteSetting
    {
        /// <summary>
        /// Category paths are matched exactly in IsMemoryKnob, so knobs in deeper subcategories of
        /// these paths do not count as memory knobs.
        /// </summary>
        private const string MemoryTimingCategoryPath = "Memory.Timings";
        private const string MemoryCategoryPath = "Memory";

        private KnobID setting;
        private ITuning tuning;
        /// <summary>
        /// Pairs each supported operand with its ValueID. The list keeps the knob's own order, plus
        /// the hardware-controlled-mode value if the knob has one.
        /// </summary>
        private List<KeyValuePair<IComparable, ValueID>> supportedValCollection = new List<KeyValuePair<IComparable, ValueID>>();


        /// <summary>
        /// Snapshots the supported values when the wrapper is built. Any exception, such as the
        /// knob ID being absent from the current state, is logged and swallowed. The wrapper is
        /// still created, and its list may be empty or only partly filled.
        /// </summary>
        public InitSettingsWrapper(ITuning tuningInterface, KnobID knobId)
        {
            try
            {
                setting = knobId;
                tuning = tuningInterface;
                foreach (IValue val in tuning.CurrentState.Knobs[setting].Values.Supported)
                {
                    supportedValCollection.Add(new KeyValuePair<IComparable, ValueID>((IComparable)val.Operand.Value, val.ID));
                }
                //correctly insert the hcm value at the correct place
                if (this.Knob.Values.HardwareControlledMode != null)
                {
                    decimal hcmOp = this.Knob.Values.HardwareControlledMode.Operand.Value;
                    KeyValuePair<IComparable, ValueID> hcmKeyValuePair = new KeyValuePair<IComparable, ValueID>(hcmOp, this.Knob.Values.HardwareControlledMode.ID);
                    //first try to see if this setting is not in the supported list. Some settings do have an HCM mode in their lists
                    if (!supportedValCollection.Exists(v => v.Key.CompareTo(hcmOp) == 0))
                    {
                        // With zero or one entries, the sort direction cannot be detected, so the
                        // value is simply appended.
                        if (supportedValCollection.Count > 1)
                        {
                            int insertionIndex = -1;
                            //CheckIfSortedListIsAscending
                            if (supportedValCollection[0].Key.CompareTo(supportedValCollection[1].Key) < 0)
                            {
                                // Ascending list: insert before the first key that is greater than
                                // or equal to the value. For example, 8 goes into [4, 6, 10] at
                                // index 2. -1 means the value exceeds every key, so it goes last.
                                insertionIndex = supportedValCollection.FindIndex(val => hcmOp.CompareTo(val.Key) <= 0);
                                if (insertionIndex == -1)
                                {
                                    supportedValCollection.Add(hcmKeyValuePair);
                                    // Returning here ends the constructor, which is correct only
                                    // while nothing follows the insertion logic.
                                    return;
                                }
                            }
                            else
                            {
                                insertionIndex = supportedValCollection.FindIndex(val => hcmOp.CompareTo(val.Key) >= 0);
                                if (insertionIndex == -1)
                                {
                                    supportedValCollection.Insert(0, hcmKeyValuePair);
                                    return;
                                }
                            }

                            if (insertionIndex >= 0 && insertionIndex <= supportedValCollection.Count)
                            {
                                supportedValCollection.Insert(insertionIndex, hcmKeyValuePair);
                            }
                            else
                            {
                                LoggerBase<Logger>.TraceError("Invalid index for insertion, index: "
                                    + insertionIndex + " Collection Size: " + supportedValCollection.Count);
                            }
                        }
                        else
                        {
                            supportedValCollection.Add(hcmKeyValuePair);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LoggerBase<Logger>.TraceError("Exception created supported value list: " + e.ToString()
                    + " : "+knobId.ToString());
            }
        }
        /// <summary>
        /// Make a new copy of this wrapper object with the same knob/outcome collection
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // Rebuilds the list from the tuning state as it is now instead of copying this
            // instance's list. A clone therefore reflects supported values at clone time.
            return new InitSettingsWrapper(tuning, setting);
        }

        public KnobID Setting
        {
            get { return this.setting; }
        }

        public IKnob Knob
        {
            // Every knob-backed property reads tuning.CurrentState on each access, so values are
            // live rather than cached, unlike the supported value list.
            get { return tuning.CurrentState.Knobs[setting]; }
        }

        /// <summary>
        /// Whether the knob requires a reboot for the writable values to take effect
        /// </summary>
        public bool IsRebootRequired
        {
            get { return tuning.CurrentState.Knobs[setting].Control.RebootRequired; }
        }

        /// <summary>
        /// Mode that the setting is in
        /// </summary>
        public SettingModes Mode
        {
            get { return SettingModes.Manual; }
        }

        /// <summary>
        /// The setting value that is present after a reboot
        /// </summary>
        public IComparable SystemDefaultValue
        {
            get { return (IComparable)tuning.CurrentState.Knobs[setting].Values.Default.Operand; }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// The setting value that is programmed when PerfTune is ran
        /// </summary>
        public IComparable ValueOnBoot
        {
            get { return (IComparable)tuning.CurrentState.Knobs[setting].Values.Boot.Operand; }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// The hardware controlled mode value, set only if the setting defines it.
        /// </summary>
        public IComparable HardwareControlledModeValue { get { return null; } set { } }

        /// <summary>
        /// If the setting defines a hardware controlled mode and it requires a reboot.
        /// </summary>
        public bool HardwareControlledModeRequiresReboot { get { return false; } }

        /// <summary>
        /// The number of decimal places that the value of the setting has in its internal representation
        /// (e.g. 4 for a double when the value is stored as a decimal, while exposing a decimal number, 0 for a double when the value is an index between 0 and n-1).
        /// The internal representation is typically stored in an integer type in memory or the registers. The precision is used to account for this.
        /// </summary>
        public ushort Precision
        {
            get { return 0; }
        }

        /// <summary>
        /// Whether the current runtime supports being applied if necessary
        /// This will be false if the setting requires a reboot
        /// </summary>
        public bool ApplySupported
        {
            // Always the inverse of IsRebootRequired.
            get { return !tuning.CurrentState.Knobs[setting].Control.RebootRequired; }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Whether the current runtime supports being committed if necessary
        /// </summary>
        public bool CommitSupported
        {
            get { return true; }
            set { throw new NotSupportedException(); }
        }

        public bool IsValueWritable
        {
            get { return tuning.CurrentState.Knobs[setting].Control.Settable; }
        }

        public IComparable Value
        {
            get { return (IComparable)tuning.CurrentState.Knobs[setting].Values.Active.Operand; }
            set { throw new NotSupportedException(); }
        }

        public event DelegatePropertyChanged<IParameterInput, bool> OnIsValueWritableChanged
        {
            add { throw new NotSupportedException(); }
            remove { throw new NotSupportedException(); }
        }

        public Type DataType
        {
            get { return tuning.CurrentState.Knobs[setting].Values.Active.ID.NaturalType; }
        }

        public ParameterConstraintTypes ConstraintType
        {
            get { return ParameterConstraintTypes.Discrete; }
        }

        public event DelegatePropertyChanged<IParameterReader, IComparable> OnValueChanged
        {
            add { throw new NotSupportedException(); }
            remove { throw new NotSupportedException(); }
        }

        public ReadOnlyCollection<IComparable> SupportedValues
        {
            get
            {
                // A new read-only copy is built on every call, so callers cannot change the
                // internal list.
                IEnumerable<IComparable> translatedCollection = supportedValCollection.Select(v => v.Key);
                return translatedCollection.ToList().AsReadOnly();
            }
        }

        public ValueID TranslateSupportedValue(IComparable value)
        {
            // When nothing matches, FirstOrDefault yields a default pair, and the result is
            // default(ValueID) rather than an exception.
            return supportedValCollection.Where(v => v.Key.CompareTo(value) == 0).FirstOrDefault().Value;
        }

        public bool IsMemoryKnob
        {
            get
            {
                bool val = false;
                // A knob with no category is never a memory knob.
                if (this.tuning.CurrentState.Knobs[setting].Control.Category != null)
                {
                    switch (this.tuning.CurrentState.Knobs[setting].Control.Category.Path)
                    {
                        case MemoryTimingCategoryPath:
                        case MemoryCategoryPath:
                            val = true;
                            break;
                    }
                }
                return val;
            }
        }

        public IComparable LastComittedValue
        {
            get
            {
                // Falls back to the active value when the knob has no committed value.
                IComparable val = this.Value;
                if (this.tuning.CurrentState.Knobs[setting].Values.Committed != null)
                {
                    val = (IComparable)this.tuning.CurrentState.Knobs[setting].Values.Committed.Operand;
                }
                return val;
            }
        }

        public void UnionSupportedValues(ReadOnlyCollection<IComparable> values)
        {
            throw new NotSupportedException();
        }
    }
}
