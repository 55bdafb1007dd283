/*
 * Holds one hardware setting as a list of value/hardware-data pairs, plus a current value, bounds,
 * an optional automatic (hardware-controlled) entry, and boot and default values. It exposes all
 * of these through many typed and untyped parameter interfaces. Loader methods fill or replace
 * pairs under m_Lock, then raise the supported-values notification after the lock is released. The
 * untyped Value, SystemDefaultValue and ValueOnBoot setters recognise a
 * HardwareControlledModeSetting marker and switch to reporting the automatic value instead of a
 * number. Subclasses convert hardware data and build the command messages, and GetInstance maps a
 * chosen value back to its stored pair.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Intel.GenericParameters.Input;
using Intel.GenericParameters.ReadOnly;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Contracts;
using Intel.PerfTune.HardwareAbstraction;
using Intel.Utilities;
using LoggerCore = Intel.PerfTune.Instrumentation.LoggerBase<Intel.PerfTune.Instrumentation.Core.Logger>;

namespace Intel.PerfTune.DeviceData
{
    /// <summary>
    /// Base class for settings read from the hardware, pairing each supported value with its hardware setting data.
    /// </summary>
    public abstract class GenericSettingItemData<S, T> :
        ISettingItemData<T>, IItemData<T>, ISettingItemData, IItemData,
        IInitializedContinuousSetting<T>, IParameterInputContinuousNumeric<T>, IParameterReaderContinuousNumeric<T>, IParameterReaderContinuousNumeric, IInitializedContinuousSetting,
        IInitializedDiscreteSetting<T>, IParameterInputDiscrete<T>, IParameterReaderDiscrete<T>, IParameterReaderDiscrete,
        IInitializedSetting<T>, IParameterInput<T>, IParameterReader<T>,
        IDiscreteSettingOperations, IInitializedDiscreteSetting, IInitializedSetting, IParameterInput, IParameterReader,
        ICloneable
        where T : struct, IComparable
    {
        #region Fields

        /// <summary>
        /// Last value assigned through Value; entering automatic mode leaves it untouched, so it
        /// still holds the previous number.
        /// </summary>
        protected T m_CurrentValue;
        /// <summary>
        /// When true, the untyped Value getters return m_AutoModeSettingValue instead of
        /// m_CurrentValue; only the untyped Value setter sets or clears it.
        /// </summary>
        protected bool m_CurrentValueAutomatic;

        protected ItemId m_IdOfItem;
        protected bool m_ValueWritable;
        protected bool m_RebootRequired;
        /// <summary>
        /// Decides which loaders are allowed (only Discrete) and which ConstraintType is reported.
        /// </summary>
        protected SettingModes m_Mode;

        /// <summary>
        /// Discrete candidates in load order, guarded by m_Lock; UnionSupportedValues replaces the
        /// whole list instance instead of editing it in place.
        /// </summary>
        protected List<GenericValueDataPair> m_Settings = new List<GenericValueDataPair>();
        /// <summary>
        /// Hardware data for the automatic entry, filled by LoadAutoModeData; it stays null when
        /// only HardwareControlledModeValue was assigned, which is exactly what
        /// HardwareControlledModeRequiresReboot tests.
        /// </summary>
        protected GenericValueDataPair m_AutoModeSetting;
        /// <summary>
        /// Marker object reported while automatic; it must be non-null before any setter accepts a
        /// HardwareControlledModeSetting.
        /// </summary>
        protected IComparable m_AutoModeSettingValue;

        protected ushort m_DevicePrecision;

        protected bool m_DeviceReady;
        protected int m_CurrentIndex;

        protected T m_Min;
        protected T m_Max;

        /// <summary>
        /// Null means no default was loaded, in which case SystemDefaultValue reports null for
        /// writable items and the current value for read-only ones.
        /// </summary>
        protected T? m_SystemDefaultValue;
        private bool m_SystemDefaultValueAutomatic;
        /// <summary>
        /// Same null fallback as m_SystemDefaultValue, applied to the value on boot.
        /// </summary>
        protected T? m_ValueOnBoot;
        private bool m_ValueOnBootAutomatic;

        protected bool m_CommitSupported;
        protected bool m_ApplySupported;
        #endregion
        /// <summary>
        /// Ties one candidate value to the hardware data of type S needed to select it; lookups in
        /// this class match pairs by Value through CompareTo.
        /// </summary>
        protected class GenericValueDataPair
        {
            public S GenericSettingHardwareData;
            public T Value;

            public GenericValueDataPair(S setting, T value)
            {
                GenericSettingHardwareData = setting;
                Value = value;
            }
        };
        /// <summary>
        /// Guards m_Settings and the automatic pair; the loaders release it before raising the
        /// supported-values notification.
        /// </summary>
        protected Object m_Lock = new Object();
        /// <summary>
        /// Creates a setting item for the given id.
        /// </summary>
        /// <param name="idOfItem"></param>
        /// <param name="valueWritable"></param>
        /// <param name="rebootRequired"></param>
        /// <param name="mode">Type of setting</param>
        public GenericSettingItemData(ItemId idOfItem, bool valueWritable, bool rebootRequired, SettingModes mode)
        {
            m_IdOfItem = idOfItem;

            m_ValueWritable = valueWritable;
            m_RebootRequired = rebootRequired;
            m_Mode = mode;
        }

        /// <summary>
        /// Empties the candidate list without raising the supported-values notification and leaves
        /// the automatic pair in place.
        /// </summary>
        public void ClearSettings()
        {
            m_Settings.Clear();
        }

        public abstract object Clone();

        /// <summary>
        /// Adds a realtime setting to the list of runnable settings
        /// </summary>
        /// <param name="setting"></param>
        public virtual void LoadNewSettingValuePair(S setting, T value)
        {
            // Mode check and append share one lock, so SupportedValues, which copies under the
            // same lock, sees the list either before or after the append.
            lock (m_Lock)
            {
                if (m_Mode != SettingModes.Discrete)
                {
                    throw new InvalidOperationException("LoadNewSettingValuePair() is not valid if m_Mode != SettingsMode.Discrete");
                }
                GenericValueDataPair v = new GenericValueDataPair(setting, value);
                // No duplicate check: loading the same value twice lists it twice in
                // SupportedValues, and GetInstance returns the first matching pair.
                m_Settings.Add(v);
            }

            if (m_SupportedValuesChangedHandler != null)
            {
                // Raised with a fresh boxed snapshot; after loading 800, 900 and 1000 in turn,
                // handlers see [800], then [800, 900], then [800, 900, 1000].
                m_SupportedValuesChangedHandler(this, ((IParameterReaderDiscrete)this).SupportedValues);
            }
        }

        public virtual void LoadAutoModeData(S setting, T value)
        {
            lock (m_Lock)
            {
                if (m_Mode != SettingModes.Discrete)
                {
                    throw new InvalidOperationException("LoadAutoModeData() is not valid if m_Mode != SettingsMode.Discrete");
                }

                // Overwrites any earlier automatic pair; the candidate list is not touched and no
                // supported-values notification is raised.
                m_AutoModeSetting = new GenericValueDataPair(setting, value);
                // Wraps the value in the marker type that the untyped setters test for by exact
                // GetType.
                m_AutoModeSettingValue = new HardwareControlledModeSetting(value);
            }
        }

        /// <summary>
        /// Updates auto mode data when a realtime setting is removed based on a comparison to the passed in value. Contract assert if item not found
        /// </summary>
        /// <param name="settingValue"></param>
        public void UpdateAutoModeData(IComparable settingValue)
        {
            lock (m_Lock)
            {
                // Matches by T.CompareTo against the boxed argument, taking the first pair that
                // compares equal.
                GenericValueDataPair v = m_Settings.Find(delegate(GenericValueDataPair pair)
                {
                    return (pair.Value.CompareTo(settingValue) == 0);
                });
                Contract.Assert(v != null, String.Format("Could not find corresponding real-time setting of value {0}", settingValue));

                // Runs while m_Lock is already held; C# lock is re-entrant on the same thread, so
                // the nested lock does not block. The unboxing cast needs settingValue to be a
                // boxed T.
                LoadAutoModeData(v.GenericSettingHardwareData, (T)settingValue);

                // Moves the value out of the discrete list: candidates [0, 1, 2] with settingValue
                // 0 leave [1, 2] and an automatic pair for 0, with no supported-values
                // notification.
                m_Settings.Remove(v);
            }
        }

        /// <summary>
        /// Stored as given and only reported through IInitializedSetting.Precision.
        /// </summary>
        public virtual void LoadDevicePrecision(ushort devicePrecision)
        {
            m_DevicePrecision = devicePrecision;
            return;
        }

        public virtual void LoadSettingValuePair(S setting, T value, int index)
        {
            lock (m_Lock)
            {
                if (m_Mode != SettingModes.Discrete)
                {
                    throw new InvalidOperationException("LoadSettingValuePair() is not valid if m_Mode != SettingsMode.Discrete");
                }
                GenericValueDataPair v = new GenericValueDataPair(setting, value);
                // Replaces an existing slot; index must lie in 0..Count-1, otherwise the List
                // indexer throws ArgumentOutOfRangeException, so pairs have to be appended with
                // LoadNewSettingValuePair first.
                m_Settings[index] = v;
            }

            if (m_SupportedValuesChangedHandler != null)
            {
                m_SupportedValuesChangedHandler(this, ((IParameterReaderDiscrete)this).SupportedValues);
            }
        }

        /// <summary>
        /// Subclasses decode hardware data into T; the untyped IItemData version boxes this result.
        /// </summary>
        public abstract T GetValueFromData(object hardwareData);

        #region IParameter<T> Members
        public ItemId IdOfItem
        {
            get { return m_IdOfItem; }
        }

        public bool IsValueWritable
        {
            get { return m_ValueWritable; }
        }

        public bool IsRebootRequired
        {
            get { return m_RebootRequired; }
        }

        public SettingModes Mode
        {
            get { return m_Mode; }
        }
        /// <summary>
        /// Discrete gives WriteConstraintDiscrete, Continuous gives WriteConstraintContinuous, and
        /// any other mode reports no write constraint.
        /// </summary>
        public ParameterConstraintTypes ConstraintType
        {
            get
            {
                switch (m_Mode)
                {
                    case SettingModes.Discrete:
                        return ParameterConstraintTypes.WriteConstraintDiscrete;
                    case SettingModes.Continuous:
                        return ParameterConstraintTypes.WriteConstraintContinuous;
                    default:
                        return ParameterConstraintTypes.NoWriteConstraint;
                }
            }
        }

        public T Value
        {
            get { return m_CurrentValue; }
            // Notifies only on a real change judged by CompareTo: with current 5, setting 5 raises
            // nothing, while setting 7 stores 7 and raises the value-changed event with 7. The
            // automatic flag is not touched here.
            set
            {
                bool valueChanged = false;

                if (value.CompareTo(m_CurrentValue) != 0)
                {
                    m_CurrentValue = value;
                    valueChanged = true;
                }

                if (valueChanged && m_ValueChangedHandler != null)
                {
                    m_ValueChangedHandler(this, value);
                }
            }
        }

        /// <summary>
        /// Untyped view used by the parameter framework; it is the only path that enters or leaves
        /// automatic mode.
        /// </summary>
        IComparable IParameterInput.Value
        {
            get
            {
                if(m_CurrentValueAutomatic)
                {
                    return m_AutoModeSettingValue;
                }
                return Value;
            }
            set
            {
                if (value != null)
                {
                    // Exact type test; a marker given before any automatic value exists falls
                    // through to the cast to T, which throws InvalidCastException because the
                    // marker is not a T.
                    if ((m_AutoModeSettingValue != null) && (value.GetType() == typeof(HardwareControlledModeSetting)))
                    {
                        // Entering automatic mode keeps m_CurrentValue and raises no value-changed
                        // event.
                        m_CurrentValueAutomatic = true;
                        return;
                    }
                }
                m_CurrentValueAutomatic = false;
                // Clears automatic mode, then unboxes. The argument must be a boxed T: an int for
                // a float item throws, and so does null. It then goes through the typed setter, so
                // change detection still applies.
                Value = (T)value;
            }
        }

        IComparable IItemData.GetValueFromData(object hardwareData)
        {
            return (IComparable)GetValueFromData(hardwareData);
        }

        Type IParameterReader.DataType
        {
            get
            {
                return typeof(T);
            }
        }
        /// <summary>
        /// Forwards to the input view, so readers also see the automatic marker rather than the
        /// stored number while automatic.
        /// </summary>
        IComparable IParameterReader.Value
        {
            get
            {
                return ((IParameterInput)this).Value;
            }
        }

        /// <summary>
        /// Subscribing or unsubscribing throws, as with every event below whose accessors throw;
        /// only the untyped OnValueChanged and OnSupportedValuesChanged accept handlers.
        /// </summary>
        event DelegatePropertyChanged<IParameterInput, bool> IParameterInput.OnIsValueWritableChanged
        {
            add{ throw new Exception("This method is intentionally not implemented."); }
            remove { throw new Exception("This method is intentionally not implemented."); }
        }

        event DelegatePropertyChanged<IParameterReader<T>, T> IParameterReader<T>.OnValueChanged
        {
            add { throw new Exception("This method is intentionally not implemented."); }
            remove { throw new Exception("This method is intentionally not implemented."); }
        }

        #endregion

        #region IInitializedContinuousSetting<T> Members

        public T Minimum
        {
            get { return m_Min; }
        }

        public T Maximum
        {
            get { return m_Max; }
        }

        IComparable IInitializedContinuousSetting.Minimum
        {
            get { return m_Min; }
        }

        IComparable IInitializedContinuousSetting.Maximum
        {
            get { return m_Max; }
        }

        event DelegatePropertyChanged<IParameterReaderContinuousNumeric<T>, T> IParameterReaderContinuousNumeric<T>.OnMinimumChanged
        {
            add { throw new Exception("This method is intentionally not implemented."); }
            remove { throw new Exception("This method is intentionally not implemented."); }
        }
        event DelegatePropertyChanged<IParameterReaderContinuousNumeric<T>, T> IParameterReaderContinuousNumeric<T>.OnMaximumChanged
        {
            add { throw new Exception("This method is intentionally not implemented."); }
            remove { throw new Exception("This method is intentionally not implemented."); }
        }

        #endregion

        #region IInitializedDiscreteSetting<T> Members
        
        /// <summary>
        /// Delegates to the IInitializedDiscreteSetting view, which builds the boxed snapshot.
        /// </summary>
        ReadOnlyCollection<IComparable> IParameterReaderDiscrete.SupportedValues
        {
            get { return ((IInitializedDiscreteSetting)this).SupportedValues; }
        }

        event DelegatePropertyChanged<IParameterReaderDiscrete<T>, System.Collections.ObjectModel.ReadOnlyCollection<T>> IParameterReaderDiscrete<T>.OnSupportedValuesChanged
        {
            add { throw new Exception("This method is intentionally not implemented."); }
            remove { throw new Exception("This method is intentionally not implemented."); }
        }

        /// <summary>
        /// Copies the values under m_Lock into a new list, so the returned read-only collection is
        /// a snapshot that later loads, removals or unions do not change.
        /// </summary>
        public ReadOnlyCollection<T> SupportedValues
        {
            get {
                List<T> values;
                ReadOnlyCollection<T> readOnlyCollection;
                lock (m_Lock)
                {
                    values = new List<T>(m_Settings.Count);
                    foreach(GenericValueDataPair gsvdp in m_Settings)
                    {
                        values.Add(gsvdp.Value);
                    }
                    readOnlyCollection = values.AsReadOnly();
                }
                return readOnlyCollection;
            }
        }

        /// <summary>
        /// Keeps only existing pairs whose value appears in values, and values not already present
        /// are not added; current [1, 2, 3] with values [2, 3, 4] becomes [2, 3].
        /// </summary>
        void IInitializedDiscreteSetting.UnionSupportedValues(ReadOnlyCollection<IComparable> values)
        {
            List<GenericValueDataPair> tmpSettings;
            lock (m_Lock)
            {
                // A null or empty list is rejected before any candidate is dropped.
                if (values == null || values.Count <= 0)
                {
                    throw new ArgumentException("UnionSupportedValues values list is empty or null.");
                }
                tmpSettings = new List<GenericValueDataPair>();
                foreach(GenericValueDataPair s in m_Settings)
                {
                    // Contains compares with Equals on boxed values, so an entry must be the same
                    // type as T to match; a boxed int 2 does not match a float 2.
                    if(values.Contains(s.Value))
                    {
                        tmpSettings.Add(new GenericValueDataPair(s.GenericSettingHardwareData, s.Value));
                    }
                }
                // The rebuilt list of copied pairs is swapped in whole while still under the lock.
                m_Settings = tmpSettings;
            }

            if (m_SupportedValuesChangedHandler != null)
            {
                m_SupportedValuesChangedHandler(this, ((IParameterReaderDiscrete)this).SupportedValues);
            }
        }

        /// <summary>
        /// Same snapshot as the typed SupportedValues with each value boxed to IComparable; this is
        /// what the supported-values notification carries.
        /// </summary>
        ReadOnlyCollection<IComparable> IInitializedDiscreteSetting.SupportedValues
        {
            get
            {
                List<IComparable> values;
                ReadOnlyCollection<IComparable> readOnlyCollection;
                lock (m_Lock)
                {
                    values = new List<IComparable>(m_Settings.Count);
                    foreach (GenericValueDataPair gsvdp in m_Settings)
                    {
                        values.Add(gsvdp.Value);
                    }
                    readOnlyCollection = values.AsReadOnly();
                }
                return readOnlyCollection;
            }
        }
        #endregion

        #region IInitializedSetting members
        
        IComparable IInitializedSetting.SystemDefaultValue
        {
            // The marker is accepted only once an automatic value exists; any other value clears
            // the automatic flag and is converted by TypeHelperFunctions.ConvertNumericIComparable
            // before the cast to T.
            set
            {
                if (value != null)
                {
                    if ((m_AutoModeSettingValue != null) && (value.GetType() == typeof(HardwareControlledModeSetting)))
                    {
                        m_SystemDefaultValueAutomatic = true;
                        return;
                    }
                }
                m_SystemDefaultValueAutomatic = false;
                m_SystemDefaultValue = (T) TypeHelperFunctions.ConvertNumericIComparable(typeof(T), value);
            }
            // Resolution order is the automatic marker first, then the loaded default, and if
            // nothing was loaded, null for writable items and the current value otherwise; a
            // read-only item with current 42 and no default reports 42.
            get
            {
                if (m_SystemDefaultValueAutomatic)
                {
                    return m_AutoModeSettingValue;
                }
                if (!m_SystemDefaultValue.HasValue)
                {
                    return m_ValueWritable ? null : (IComparable)Value;
                }
                return m_SystemDefaultValue.Value;
            }
        }

        /// <summary>
        /// Same rules as SystemDefaultValue, backed by m_ValueOnBoot and its own automatic flag.
        /// </summary>
        IComparable IInitializedSetting.ValueOnBoot
        {
            set
            {
                if (value != null)
                {
                    if ((m_AutoModeSettingValue != null) && (value.GetType() == typeof(HardwareControlledModeSetting)))
                    {
                        m_ValueOnBootAutomatic = true;
                        return;
                    }
                }
                m_ValueOnBootAutomatic = false;
                m_ValueOnBoot = (T)TypeHelperFunctions.ConvertNumericIComparable(typeof(T), value);
            }
            get 
            {
                if (m_ValueOnBootAutomatic)
                {
                    return m_AutoModeSettingValue;
                }
                if (!m_ValueOnBoot.HasValue)
                {
                    return m_ValueWritable?null:(IComparable)Value;
                }
                return m_ValueOnBoot.Value;
            }  
        }

        /// <summary>
        /// True only when an automatic value exists but no automatic hardware pair was loaded,
        /// meaning the marker came through HardwareControlledModeValue rather than LoadAutoModeData
        /// or UpdateAutoModeData.
        /// </summary>
        bool IInitializedSetting.HardwareControlledModeRequiresReboot
        {
            get { return ((m_AutoModeSettingValue != null) && m_AutoModeSetting == null); }
        }

        /// <summary>
        /// Assigning enables the marker checks in the untyped setters without supplying hardware
        /// data; assigning null disables them, but automatic flags already set stay set.
        /// </summary>
        IComparable IInitializedSetting.HardwareControlledModeValue
        {
            set
            {
                m_AutoModeSettingValue = value;
            }
            get
            {
                return m_AutoModeSettingValue;
            }
        }

        ushort IInitializedSetting.Precision { get { return m_DevicePrecision; } }
        #endregion

        public bool CommitSupported
        {
            get { return m_CommitSupported; }
            set { m_CommitSupported = value; }
        }

        public bool ApplySupported
        {
            get { return m_ApplySupported; }
            set { m_ApplySupported = value; }
        }

        #region IParameterReaderContinuous Members

        IComparable IParameterReaderContinuousNumeric.Minimum
        {
            get { return Minimum; }
        }

        IComparable IParameterReaderContinuousNumeric.Maximum
        {
            get { return Maximum; }
        }

        event DelegatePropertyChanged<IParameterReaderContinuousNumeric, IComparable> IParameterReaderContinuousNumeric.OnMinimumChanged
        {
            add { throw new Exception("This event is intentionally not implemented. Minimum cannot change"); }
            remove { throw new Exception("This event is intentionally not implemented. Minimum cannot change"); }
        }

        event DelegatePropertyChanged<IParameterReaderContinuousNumeric, IComparable> IParameterReaderContinuousNumeric.OnMaximumChanged
        {
            add { throw new Exception("This event is intentionally not implemented. Maximum cannot change"); }
            remove { throw new Exception("This event is intentionally not implemented. Maximum cannot change"); }
        }

        /// <summary>
        /// Backing delegate invoked directly by the typed Value setter.
        /// </summary>
        private DelegatePropertyChanged<IParameterReader, IComparable> m_ValueChangedHandler;
        /// <summary>
        /// Lock-free add and remove: each accessor reads the delegate, builds a combined or reduced
        /// copy, and installs it with Interlocked.CompareExchange only if the field still holds
        /// what was read, so concurrent subscriptions are not lost.
        /// </summary>
        private event DelegatePropertyChanged<IParameterReader, IComparable> m_EventOnValueChanged
        {
            add
            {
                DelegatePropertyChanged<IParameterReader, IComparable> oldHandler = m_ValueChangedHandler;
                DelegatePropertyChanged<IParameterReader, IComparable> exchangedHandler;
                do
                {
                    exchangedHandler = oldHandler;
                    DelegatePropertyChanged<IParameterReader, IComparable> newHandler = (DelegatePropertyChanged<IParameterReader, IComparable>)
                        System.Delegate.Combine(exchangedHandler, value);
                    // CompareExchange returns what the field held; if that differs from
                    // exchangedHandler, another thread changed it meanwhile and the loop retries
                    // from that newer delegate.
                    oldHandler = System.Threading.Interlocked.CompareExchange<DelegatePropertyChanged<IParameterReader, IComparable>>(ref m_ValueChangedHandler, newHandler, exchangedHandler);
                }
                while (oldHandler != exchangedHandler);
            }
            remove
            {
                DelegatePropertyChanged<IParameterReader, IComparable> oldHandler = m_ValueChangedHandler;
                DelegatePropertyChanged<IParameterReader, IComparable> exchangedHandler;
                do
                {
                    exchangedHandler = oldHandler;
                    DelegatePropertyChanged<IParameterReader, IComparable> newHandler = (DelegatePropertyChanged<IParameterReader, IComparable>)
                         System.Delegate.Remove(exchangedHandler, value);
                    oldHandler = System.Threading.Interlocked.CompareExchange<DelegatePropertyChanged<IParameterReader, IComparable>>(ref m_ValueChangedHandler, newHandler, exchangedHandler);
                }
                while (oldHandler != exchangedHandler);
            }
        }
        /// <summary>
        /// Forwards to the private event so subscriptions go through the compare-exchange loop.
        /// </summary>
        event DelegatePropertyChanged<IParameterReader, IComparable> IParameterReader.OnValueChanged
        {
            add { m_EventOnValueChanged += value; }
            remove { m_EventOnValueChanged -= value; }
        }

        #endregion

        #region IParameterReaderDiscrete Members

        /// <summary>
        /// Backing delegate invoked by the loaders and UnionSupportedValues with a boxed snapshot
        /// of the candidates.
        /// </summary>
        private DelegatePropertyChanged<IParameterReaderDiscrete, ReadOnlyCollection<IComparable>> m_SupportedValuesChangedHandler;
        /// <summary>
        /// Same compare-exchange pattern as m_EventOnValueChanged.
        /// </summary>
        private event DelegatePropertyChanged<IParameterReaderDiscrete, ReadOnlyCollection<IComparable>> m_EventOnSupportedValuesChanged
        {
            add
            {
                DelegatePropertyChanged<IParameterReaderDiscrete, ReadOnlyCollection<IComparable>> oldHandler = m_SupportedValuesChangedHandler;
                DelegatePropertyChanged<IParameterReaderDiscrete, ReadOnlyCollection<IComparable>> exchangedHandler;
                do
                {
                    exchangedHandler = oldHandler;
                    DelegatePropertyChanged<IParameterReaderDiscrete, ReadOnlyCollection<IComparable>> newHandler = (DelegatePropertyChanged<IParameterReaderDiscrete, ReadOnlyCollection<IComparable>>)
                        System.Delegate.Combine(exchangedHandler, value);
                    oldHandler = System.Threading.Interlocked.CompareExchange<DelegatePropertyChanged<IParameterReaderDiscrete, ReadOnlyCollection<IComparable>>>(ref m_SupportedValuesChangedHandler, newHandler, exchangedHandler);
                }
                while (oldHandler != exchangedHandler);
            }
            remove
            {
                DelegatePropertyChanged<IParameterReaderDiscrete, ReadOnlyCollection<IComparable>> oldHandler = m_SupportedValuesChangedHandler;
                DelegatePropertyChanged<IParameterReaderDiscrete, ReadOnlyCollection<IComparable>> exchangedHandler;
                do
                {
                    exchangedHandler = oldHandler;
                    DelegatePropertyChanged<IParameterReaderDiscrete, ReadOnlyCollection<IComparable>> newHandler = (DelegatePropertyChanged<IParameterReaderDiscrete, ReadOnlyCollection<IComparable>>)System.Delegate.Remove(exchangedHandler, value);
                    oldHandler = System.Threading.Interlocked.CompareExchange<DelegatePropertyChanged<IParameterReaderDiscrete, ReadOnlyCollection<IComparable>>>(ref m_SupportedValuesChangedHandler, newHandler, exchangedHandler);
                }
                while (oldHandler != exchangedHandler);
            }
        }
        event DelegatePropertyChanged<IParameterReaderDiscrete, ReadOnlyCollection<IComparable>> IParameterReaderDiscrete.OnSupportedValuesChanged
        {
            add { m_EventOnSupportedValuesChanged += value; }
            remove { m_EventOnSupportedValuesChanged -= value; }
        }

        #endregion

        /// <summary>
        /// Maps a chosen value back to its stored pair so subclasses can fetch the hardware data
        /// for a message; only Discrete items can be looked up, and any other mode throws
        /// InvalidOperationException.
        /// </summary>
        protected GenericValueDataPair GetInstance(T localValue)
        {
            GenericValueDataPair inst = null;
            switch (m_Mode)
            {
                case SettingModes.Discrete:
                    lock (m_Lock) // Lock so that the settings list doesn't change while it is searched
                    {
                        foreach(GenericValueDataPair tmp in m_Settings)
                        {
                            // First match by CompareTo wins; returning from inside the lock
                            // releases it.
                            if (tmp.Value.CompareTo(localValue) == 0)
                            {
                                return tmp;
                            }
                        }
                    }
                    break;
                default:
                    throw new InvalidOperationException("Unhandled SettingsMode");
            }
            // if it gets here then the Value was not found. LOG error to determine if the bug is on our end or in the driver.
            LoggerCore.TraceError(String.Format("Attempt to find matching REALTIME value failed for id: {0} value: {1} ", IdOfItem, localValue.ToString()));
            LoggerCore.TraceError("Type for Get Instance value was: " + localValue.GetType());
            LoggerCore.TraceError("Current Settings List");
            foreach (GenericValueDataPair tmp in m_Settings)
            {
                LoggerCore.TraceError(String.Format("Realtime Item: {0} Value: {1} Type: {2}", tmp.GenericSettingHardwareData, tmp.Value, tmp.GetType()));
            }
            LoggerCore.TraceError("End Current Settings List");
            // A miss ends in this general Exception; asking for 950 with candidates [800, 900,
            // 1000] logs three items and then throws.
            throw new Exception("Value not found in Settings List.");
        }
        #region ISettingItemData<T> Members

        /// <summary>
        /// Untyped commit entry point: it unboxes to T and defers to the subclass's typed
        /// GetCommitMessage, so commitSetting must be a boxed T.
        /// </summary>
        List<IHardwareCommandMessage> ISettingItemData.GetCommitMessage(object commitSetting, HardwareCommandResponse hwResponse, Object exceptionContext)
        {
            return GetCommitMessage((T)commitSetting, hwResponse, exceptionContext);
        }

        /// <summary>
        /// Both apply overloads are abstract, so, unlike commit, no unboxing is done here and each
        /// subclass handles the untyped form itself.
        /// </summary>
        public abstract List<IHardwareCommandMessage> GetApplyMessage(object appliedSetting, HardwareCommandResponse hwResponse, Object exceptionContext);
        public abstract List<IHardwareCommandMessage> GetApplyMessage(T appliedSetting, HardwareCommandResponse hwResponse, Object exceptionContext);
        public abstract List<IHardwareCommandMessage> GetInitializationMessage(HardwareCommandResponse hwResponse, Object exceptionContext);
        public abstract List<IHardwareCommandMessage> GetReadMessage(HardwareCommandResponse hwResponse, Object exceptionContext);

        public abstract List<IHardwareCommandMessage> GetCommitMessage(T commitSetting, HardwareCommandResponse hwResponse, Object exceptionContext);

        #endregion
    }
}
