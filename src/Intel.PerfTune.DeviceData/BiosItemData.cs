using System;
using System.Collections.Generic;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.HardwareAbstraction;
using Intel.PerfTune.Contracts;
using Intel.PerfTune.Instrumentation.Core;
using System.Collections.ObjectModel;
using Intel.GenericParameters.Input;
using Intel.GenericParameters.ReadOnly;
using Intel.Utilities;

namespace Intel.PerfTune.DeviceData
{
    /// <summary>
    /// This class provides the basic settings for BIOS interfaces
    /// </summary>
    public class BiosItemData<T> : ISettingItemData<T>, IItemData<T>, ISettingItemData, IItemData,
        IInitializedDiscreteSetting<T>, IParameterInputDiscrete<T>, IParameterReaderDiscrete<T>, IParameterReaderDiscrete,
        IInitializedSetting<T>, IParameterInput<T>, IParameterReader<T>, IInitializedDiscreteSetting, IInitializedSetting,
        IParameterInput, IParameterReader, ICloneable
        where T : struct, System.IComparable
    {
        /// <summary>
        /// Simple structure to hold the supported BIOS settings
        /// </summary>
        protected struct Settings
        {
            /// <summary>
            /// This is the unsigned short value sent to the BIOS
            /// </summary>
            public ushort BiosSetting;
            /// <summary>
            /// This is the value corresponding to the bios setting
            /// </summary>
            public T Value;

            /// <summary>
            /// Constructor setting the members to their values
            /// </summary>
            /// <param name="biosSetting">unsigned short to sent to the BIOS</param>
            /// <param name="value">Corresponding value for the BiosSetting</param>
            public Settings(ushort biosSetting, T value)
            {
                BiosSetting = biosSetting;
                Value = value;
            }
        }

        /// <summary>
        /// These represent the settings supported by this BIOS item
        /// </summary>
        protected List<Settings> m_Settings = new List<Settings>();

        /// <summary>
        /// The Id of this IBiosItemData
        /// </summary>
        protected ItemId m_IdOfItem;
        /// <summary>
        /// If true, the value of this BIOS item can be set
        /// </summary>
        protected bool m_ValueWritable;
        /// <summary>
        /// If true, this BIOS item requires a reboot.
        /// </summary>
        protected bool m_RebootRequired;
        /// <summary>
        /// If hardware controlled mode is supported, this is the value that represents it
        /// </summary>
        protected IComparable m_AutomaticModeSetting = null;
        /// <summary>
        /// This is the current mode for the BIOS Item
        /// </summary>
        protected SettingModes m_Mode;
        /// <summary>
        /// This is the value read from the BIOS for the system default
        /// </summary>
        protected ushort? m_DefaultSetting = null;
        /// <summary>
        /// This is the value read from the BIOS for the value at boot
        /// </summary>
        protected ushort? m_AtBootSetting = null;
        /// <summary>
        /// This is true when the setting at next boot is hardware controlled mode
        /// </summary>
        protected bool m_AtBootSettingAutomatic = false;
        /// <summary>
        /// This is true when the setting is in hardware controlled mode
        /// </summary>
        protected bool m_ValueSettingAutomatic = false;
        /// <summary>
        /// This is the precision for the values as reported by the device
        /// </summary>
        protected ushort m_DevicePrecision;
        /// <summary>
        /// This is the data type used to retrieve or set the BIOS data
        /// </summary>
        protected BiosDataType? m_DataType = null;
        /// <summary>
        /// This is the BIOS implementation type
        /// </summary>
        protected BiosImplementationType? m_ImplementationType = null;
        /// <summary>
        /// This is populated after all required data has been retrieved
        /// </summary>
        protected bool m_DeviceReady = false;
        /// <summary>
        /// This is the current value of this knob
        /// </summary>
        protected T m_CurrentValue;
        /// <summary>
        /// This is the system default value
        /// </summary>
        protected T? m_SystemDefaultValue = null;
        /// <summary>
        /// This is the value at next boot
        /// </summary>
        protected T? m_ValueOnBoot = null;
        /// <summary>
        /// This lock is used to keep thread safety on updating and accessing the Setting List
        /// </summary>
        protected object m_Lock = new object();
        /// <summary>
        /// This determins if the event should be fired for commit
        /// </summary>
        protected  bool m_CommitSupported = false;
        /// <summary>
        /// This determins if the event should be fired for apply
        /// </summary>
        protected  bool m_ApplySupported = false;

        #region Constructors

        /// <summary>
        /// Initializes the class members to the passed in values
        /// </summary>
        /// <param name="idOfItem">The Bios item ID</param>
        /// <param name="valueWritable">True if the Bios item value is writable, otherwise false</param>
        /// <param name="rebootRequired">True if the device must reboot after setting the value</param>
        public BiosItemData(ItemId idOfItem, bool valueWritable, bool rebootRequired)
        {
            m_IdOfItem = idOfItem;
            m_ValueWritable = valueWritable;
            m_RebootRequired = rebootRequired;
            // Mode starts as Standard, and nothing in this class changes it afterwards.
            m_Mode = SettingModes.Standard;
        }
        #endregion Constructors
        #region Public Methods
        /// <summary>
        /// Data set after reading the device precision
        /// </summary>
        /// <param name="devicePrecision">Value of the device precision read from BIOS</param>
        public void LoadDevicePrecision(ushort devicePrecision)
        {
            m_DevicePrecision = devicePrecision;
        }

        /// <summary>
        /// Data set after reading whether automatic mode is supported
        /// </summary>
        /// <param name="automaticModeSupported">Value of true if automatic mode is supported, false otherwise</param>
        public void LoadAutomaticModeSupport(bool automaticModeSupported)
        {
            // Passing false leaves any previously stored automatic-mode setting in place rather
            // than clearing it.
            if (automaticModeSupported == true)
            {
                IComparable automaticMode = null;
                if (m_SystemDefaultValue.HasValue == true)
                {
                    automaticMode = m_SystemDefaultValue.Value;
                }
                // The automatic-mode marker wraps whatever system default is known at this moment,
                // so LoadDefaultSetting must already have resolved a value; called earlier, the
                // marker wraps null and is not rebuilt later.
                m_AutomaticModeSetting = new HardwareControlledModeSetting(automaticMode);
            }
        }
        
        /// <summary>
        /// Data set after completing the InitializationComplete for retrieving supported settings
        /// </summary>
        /// <param name="setting">The BIOS setting value</param>
        /// <param name="value">The proper corresponding value for the BIOS setting</param>
        public void LoadNewSettingValuePair(ushort setting, T value)
        {
            Settings SettingInstance;

            lock (m_Lock)
            {
                SettingInstance = new Settings(setting, value);
                // Entries are appended in arrival order, and that order is the order of
                // SupportedValues. Duplicates are not filtered.
                m_Settings.Add(SettingInstance);

                // Readiness can flip to true as soon as the first pair arrives, provided the other
                // required data is already loaded.
                _CheckAndSetInitialization();
            }

            // Listeners are notified once per loaded pair, so during loading they see the list
            // grow one entry at a time.
            if (m_EventOnSupportedValuesChanged != null)
            {
                m_EventOnSupportedValuesChanged(this, ((IParameterReaderDiscrete)this).SupportedValues);
            }
            if (OnSupportedValuesChanged != null)
            {
                OnSupportedValuesChanged(this, SupportedValues);
            }
        }

        /// <summary>
        /// Data set after completing the InitializationComplete for retrieving supported settings
        /// </summary>
        /// <param name="setting">The BIOS setting value</param>
        /// <param name="value">The proper corresponding value for the BIOS setting</param>
        /// <param name="index">The index into the settings list to update</param>
        public void LoadSettingValuePair(ushort setting, T value, int index)
        {
            Settings SettingInstance;

            lock (m_Lock)
            {
                SettingInstance = new Settings(setting, value);
                // The index must already exist in the list; this replaces an entry and cannot
                // append, so an out-of-range index throws ArgumentOutOfRangeException.
                m_Settings[index] = SettingInstance;

                _CheckAndSetInitialization();
            }

            if (m_EventOnSupportedValuesChanged != null)
            {
                m_EventOnSupportedValuesChanged(this, ((IParameterReaderDiscrete)this).SupportedValues);
            }
            if (OnSupportedValuesChanged != null)
            {
                OnSupportedValuesChanged(this, SupportedValues);
            }

        }

        /// <summary>
        /// Data set after completing the Hardware Write command for reading the SystemDefault
        /// </summary>
        /// <param name="defaultData">The BIOS setting that represent System Default</param>
        public void LoadDefaultSetting(ushort defaultData)
        {
            lock (m_Lock)
            {
                // The raw default is recorded even if no setting matches it, and readiness depends
                // only on this raw value. Settings must be loaded first for m_SystemDefaultValue
                // to resolve; it is not recomputed when pairs are added later.
                m_DefaultSetting = defaultData;
                // loop over match default setting to its corresponding value to BIOS
                for (int ii = 0; ii < m_Settings.Count; ++ii)
                {
                    // There is no break, so if two entries share a BIOS setting, the last one
                    // wins. With no match, the previous default value is kept.
                    if (m_Settings[ii].BiosSetting == defaultData)
                    {
                        m_SystemDefaultValue = m_Settings[ii].Value;
                    }
                }

                _CheckAndSetInitialization();
            }
        }

        /// <summary>
        /// Data set after completing the Hardware Write command for reading the Value at Boot
        /// </summary>
        /// <param name="settingAtBoot">The BIOS setting that represent Setting at the next Boot</param>
        /// <param name="automaticMode">The BIOS setting that represent HardwareControlled</param>
        public void LoadValueAtBoot(ushort settingAtBoot, bool automaticMode)
        {
            lock (m_Lock)
            {
                m_AtBootSetting = settingAtBoot;

                // loop over match default setting to its corresponding value to BIOS
                for (int ii = 0; ii < m_Settings.Count; ++ii)
                {
                    // With no matching entry, m_ValueOnBoot keeps its previous value, possibly
                    // null.
                    if (m_Settings[ii].BiosSetting == settingAtBoot)
                    {
                        m_ValueOnBoot = m_Settings[ii].Value;
                    }
                }

                // The automatic flag is stored independently of the numeric boot value. The
                // ValueOnBoot getter checks the flag first, so a resolved numeric value is hidden
                // while it is set.
                m_AtBootSettingAutomatic = automaticMode;

                _CheckAndSetInitialization();
            }
        }

        /// <summary>
        /// This is the BIOS data type
        /// </summary>
        /// <param name="biosDataType">the BIOS data type</param>
        public virtual void LoadBiosDataType(BiosDataType biosDataType)
        {
            m_DataType = biosDataType;
            _CheckAndSetInitialization();
        }

        /// <summary>
        /// This is the BIOS implementaion type
        /// </summary>
        /// <param name="implementationType">the BIOS implementation type</param>
        public virtual void LoadBiosImplementationType(BiosImplementationType implementationType)
        {
            m_ImplementationType = implementationType;
            _CheckAndSetInitialization();
        }
        #endregion Public Methods
        #region Protected Methods
        /// <summary>
        /// Function to check all the values read from BIOS and make sure we have valid values 
        /// </summary>
        /// <returns>True if we have valid data, false otherwise</returns>
        protected bool _CheckAndSetInitialization()
        {
            // Readiness needs the data type, the default setting, the implementation type and at
            // least one setting pair. Precision, the boot value and automatic support are not
            // required. Once set, m_DeviceReady is never set back to false, even if
            // UnionSupportedValues later empties the list.
            if (m_DataType.HasValue
                    && m_DefaultSetting.HasValue
                    && m_ImplementationType.HasValue
                    && m_Settings.Count > 0
                )
            {
                m_DeviceReady = true;
            }
            return m_DeviceReady;
        }

        /// <summary>
        /// Function to return the matching instance in our list of settings
        /// </summary>
        /// <param name="localValue">Value to search for</param>
        /// <returns>Setting instance on success, exception on failure</returns>
        protected Settings GetInstance(T localValue)
        {
            // Equality is decided by CompareTo returning zero, and the first matching entry is
            // returned.
            Settings item;
            lock (m_Lock)
            {
                foreach (Settings i in m_Settings)
                {
                    T temp = i.Value;
                    if (temp.CompareTo(localValue) == 0)
                    {
                        item = i;
                        return item;
                    }
                }
            }
            // if the code goes here, that means the Value not found in Settings List
            // print out the data of passed value and the data of settings list dump
            Logger.TraceError(String.Format("Attempt to find matching value failed for id: {0} value: {1} ", m_IdOfItem, localValue.ToString()));
            Logger.TraceError("Type for Get Instance value was: "+localValue.GetType());

            Logger.TraceError("Current Settings List");
            // print out the data of value, because this is a value type 
            foreach (Settings temp in m_Settings)
            {
                Logger.TraceError(String.Format("Bios Item: {0} Value: {1} Type: {2}", temp.BiosSetting, temp.Value,temp.GetType()));
            }

            Logger.TraceError("End Current Settings List");

            // if the code goes here, that means the Value not found in Settings List
            throw new System.Exception("Value not found in Settings List.");
        }
        #endregion Protected Methods
        #region ICloneable methods
        /// <summary>
        /// clones the BIOS data
        /// </summary>
        /// <returns>a new BIOS item data object</returns>
        public virtual object Clone()
        {
            // Only the identity, writable and reboot flags are passed on. The clone has no
            // settings, mode data or readiness, so its read and commit calls throw until it is
            // loaded again.
            BiosItemData<T> Clone = new BiosItemData<T>(this.IdOfItem, this.IsValueWritable, this.IsRebootRequired);

            //This does not copy over the dynamic objects. These are built at Initialization.
            return Clone;
        }
        #endregion ICloneable methods

        #region IParameterInputDiscrete methods        
 
        /// <summary>
        /// Gets or sets the parameter value.
        /// </summary>
        IComparable IParameterInput.Value
        {
            get 
            { 
                // The automatic flag takes priority over the stored numeric value.
                if (m_ValueSettingAutomatic == true)
                {
                    return m_AutomaticModeSetting;
                }
                return (IComparable)Value; 
            }
            set 
            {
                // Choosing automatic mode leaves m_CurrentValue untouched and raises no
                // value-changed event; the stored value reappears once automatic mode is cleared.
                if (value is HardwareControlledModeSetting)
                {
                    Contract.Assert(m_AutomaticModeSetting != null, "Attempting to assign value as hardware controlled mode, but setting does not support it.");
                    m_ValueSettingAutomatic = true;
                }
                else
                {
                    m_ValueSettingAutomatic = false;
                    // The unbox needs a boxed T exactly; a boxed value of another numeric type
                    // throws InvalidCastException.
                    Value = (T)value;
                }
            }
        }

        event DelegatePropertyChanged<IParameterInput, bool> IParameterInput.OnIsValueWritableChanged
        {
            // Subscribing or unsubscribing throws, so callers must not attach to this event.
            add { throw new System.Exception("This method is intentionally not implemented."); }
            remove { throw new System.Exception("This method is intentionally not implemented."); }
        }
        #endregion IParameterInputDiscrete methods
        #region IParameterReaderDiscrete Implementation
        /// <summary>
        /// Gets the parameter type.
        /// </summary>
        Type IParameterReader.DataType
        {
            get { return typeof(T); }
        }

        /// <summary>
        /// Gets the parameter value.
        /// </summary>
        IComparable IParameterReader.Value
        {
            // The reader delegates to the input property, so readers also see the automatic-mode
            // marker.
            get { return ((IParameterInput)this).Value; }
        }

        /// <summary>
        /// Informs listeners the Value has changed
        /// </summary>
        event DelegatePropertyChanged<IParameterReader<T>, T> IParameterReader<T>.OnValueChanged
        {
            add { m_EventOnValueChanged += value; }
            remove { m_EventOnValueChanged -= value; }
        }

        /// <summary>
        /// Informs listeners the Value has changed
        /// </summary>
        event DelegatePropertyChanged<IParameterReader, IComparable> IParameterReader.OnValueChanged
        {
            add { m_EventOnValueChanged2 += value; }
            remove { m_EventOnValueChanged2 -= value; }
        }
        #endregion IParameterReaderDiscrete Implementation
        #region IParameterInputDiscrete<T> implementation
        /// <summary>
        /// Gets the Id of this item
        /// </summary>
        public ItemId IdOfItem
        {
            get { return m_IdOfItem; }
        }

        /// <summary>
        /// Gets the value of IsValueWritable
        /// </summary>
        public bool IsValueWritable
        {
            get { return m_ValueWritable; }
        }

        /// <summary>
        /// Gets the value of IsRebootRequired
        /// </summary>
        public bool IsRebootRequired
        {
            get { return m_RebootRequired; }
        }

        /// <summary>
        /// Gets the device mode.
        /// </summary>
        public SettingModes Mode
        {
            get
            {
                return m_Mode;
            }
        }

        /// <summary>
        /// Gets the value of ParameterConstraintTypes
        /// </summary>
        public ParameterConstraintTypes ConstraintType
        {
            get { return ParameterConstraintTypes.Discrete; }
        }

        /// <summary>
        /// Gets number of Settings
        /// </summary>
        public int SettingsCount
        {
            get
            {
                int count;
                lock (m_Lock)
                {
                    count = m_Settings.Count;
                }
                return count;
            }
        }

        /// <summary>
        /// Gets or sets the value of the BIOS item
        /// </summary>
        public T Value
        {
            get 
            { 
                return m_CurrentValue;
            }
            set  
            {
                // raise an event if we indeed have a new value
                bool valueChanged = false;
                // Assigning an equal value raises no events. Because m_CurrentValue starts as
                // default(T), a first assignment of default(T) is silent.
                if (value.CompareTo(m_CurrentValue) != 0)
                {
                    m_CurrentValue = value;
                    valueChanged = true;
                }
                
                // raise the event outside of the if check, but only if the value has changed
                if (valueChanged == true)
                {
                    // The typed listeners are notified before the IComparable listeners, and both
                    // receive the new value.
                    if (m_EventOnValueChanged != null)
                    {
                        m_EventOnValueChanged(this, value);
                    }
                }
                // raise the event outside of the if check, but only if the value has changed
                if (valueChanged == true)
                {
                    if (m_EventOnValueChanged2 != null)
                    {
                        m_EventOnValueChanged2(this, value);
                    }
                }
            
            }
        }
        #endregion IParameterInputDiscrete<T> implementation

        #region IItemData methods
        /// <summary>
        /// Returns a list of messages that are to be sent to the Virtual Device to commit the Item.
        /// </summary>
        /// <param name="commitSetting">The setting being committed</param>
        /// <param name="hwResponse">Reponse delegate</param>
        /// <param name="exceptionContext">HardwareInterface Exception Context</param>
        /// <returns>The list of hardware messages</returns>
        public List<IHardwareCommandMessage> GetCommitMessage(object commitSetting, HardwareCommandResponse hwResponse, object exceptionContext)
        {
            // Commit messages can only be built once all required BIOS data has been loaded.
            if (m_DeviceReady == true)
            {
                List<IHardwareCommandMessage> ReturnPacket = new List<IHardwareCommandMessage>(1);

                IHardwareCommandMessage messageToSend;

                // This is an exact type match, unlike the "is" checks in the Value setter and
                // GetValueFromData. A null commitSetting falls through to the else branch, where
                // unboxing null to T throws.
                if (commitSetting != null && commitSetting.GetType() == typeof(HardwareControlledModeSetting))
                {
                    Contract.Assert(m_AutomaticModeSetting != null, "Attempting to commit automatic mode on a setting that does not support it.");
                    messageToSend = new BiosWriteAutomaticCommandMessage(m_ImplementationType.Value, hwResponse, exceptionContext);
                }
                else
                {
                    // GetInstance throws if the value is not in the settings list, so only
                    // supported values can be committed. m_ImplementationType.Value cannot be null
                    // here because readiness requires it.
                    Settings SettingInstance = GetInstance((T)commitSetting);
                    messageToSend = new BiosWriteSettingsCommandMessage(m_ImplementationType.Value, SettingInstance.BiosSetting, hwResponse, exceptionContext);
                }
                ReturnPacket.Add(messageToSend);

                return ReturnPacket;
            }
            else
                throw new System.Exception("BiosItemData is not fully initialized for " + m_IdOfItem.ToString());
        }

        /// <summary>
        /// NO LONGER SUPPORTED
        /// Returns a list of messages that are to be sent to the Virtual Device to commit the Item.
        /// </summary>
        /// <param name="commitSetting">The setting being committed</param>
        /// <param name="hwResponse">Reponse delegate</param>
        /// <param name="exceptionContext">HardwareInterface Exception Context</param>
        /// <returns>The list of hardware messages</returns>
        public List<IHardwareCommandMessage> GetCommitMessage(T commitSetting, HardwareCommandResponse hwResponse, object exceptionContext)
        {
            // A call whose argument is statically typed as T binds to this overload rather than
            // the object one, so callers must pass the value as object to reach the working
            // implementation.
            throw (new NotSupportedException("Use object based value GetCommitMessage implementaiton; this implementation is no longer supported."));
        }

        /// <summary>
        /// Returns a list of messages that are to be sent to the Virtual Device to read the Item.
        /// </summary>
        /// <param name="hwResponse">Reponse delegate</param>
        /// <param name="exceptionContext">HardwareInterface Exception Context</param>
        /// <returns>The list of hardware messages</returns>
        public List<IHardwareCommandMessage> GetReadMessage(HardwareCommandResponse hwResponse, object exceptionContext)
        {
            if (m_DeviceReady == true)
            {
                // A single read message is built from the implementation type only; the item's own
                // setting is not part of it.
                List<IHardwareCommandMessage> ReturnPacket = new List<IHardwareCommandMessage>() { new BiosReadSettingsCommandMessage(m_ImplementationType.Value, hwResponse, exceptionContext) };

                return ReturnPacket;
            }
           
            throw new System.Exception("BiosItemData is not fully initialized for " + m_IdOfItem.ToString());
        }

        /// <summary>
        /// Extract the data portion needed from the Hardware message.
        /// </summary>
        /// <param name="HardwareData">The hardware message containing the data.</param>
        /// <returns> The Extracted data.</returns>
        IComparable IItemData.GetValueFromData(object HardwareData)
        {
            // Only this interface path recognises the automatic-mode marker; the public typed
            // overload would reject it as the wrong type.
            if (HardwareData is HardwareControlledModeSetting)
            {
                Contract.Assert(m_AutomaticModeSetting != null, "Attempting to retrieve automatic mode value from data when setting does not support automatic mode.");
                return m_AutomaticModeSetting;
            }
            return GetValueFromData(HardwareData);
        }

        /// <summary>
        /// Extract the data portion needed from the Hardware message.
        /// </summary>
        /// <param name="HardwareData">The hardware message containing the data.</param>
        /// <returns> The Extracted data.</returns>
        public T GetValueFromData(object HardwareData)
        {
            ushort localHardwareData;
            try
            {
                // Unboxing requires a boxed ushort exactly; any other type, including a boxed int,
                // is reported with this message. The type check runs before the readiness check.
                localHardwareData = (ushort)HardwareData;
            }
            catch
            {
                throw new System.Exception("The HardwareData passed to GetValueFromData on the BiosItemData interface was of the incorrect type");
            }

            if (m_DeviceReady == true)
            {
                lock (m_Lock)
                {
                    // loop over matching bios item to its corresponding value
                    for (int ii = 0; ii < m_Settings.Count; ++ii)
                    {
                        // The first entry with a matching BIOS setting wins.
                        if (m_Settings[ii].BiosSetting == localHardwareData)
                        {
                            return m_Settings[ii].Value;
                        }
                    }
                }
                throw new System.Exception("The requested data was not found in the BIOS Item data set");
            }

            throw new System.Exception("BiosItemData is not fully initialized for " + m_IdOfItem.ToString());
        }

        /// <summary>
        /// Return a list of messages required to initialize this Item.
        /// </summary>
        /// <param name="hwResponse">Reponse delegate.</param>
        /// <param name="exceptionContext">HardwareInterface Exception Context</param>
        /// <returns> The list of hardware messages.</returns>
        public List<IHardwareCommandMessage> GetInitializationMessage(HardwareCommandResponse hwResponse, object exceptionContext)
        {
            // No BIOS implementation yet supported initializing single BIOS item, 
            // so we don't need to send initialization messages for this object.
            return (new List<IHardwareCommandMessage>());
        }

       
        List<IHardwareCommandMessage> ISettingItemData.GetApplyMessage(object appliedSetting, HardwareCommandResponse hwResponse, object exceptionContext)
        {
            // The cast runs first, so a wrongly typed setting throws InvalidCastException before
            // the unsupported-Apply exception is reached.
            return GetApplyMessage((T)appliedSetting, hwResponse, exceptionContext);
        }

        /// <summary>
        /// This function is NOT USED by the BIOS Virtual Device.
        /// This class must implement the interface, as it is called to check on the supported messages and support this device.
        /// Returns a list of messages that are to be sent to the Virtual Device to commit the Item.
        /// </summary>
        /// <param name="appliedSetting">The setting being committed</param>
        /// <param name="hwResponse">Reponse delegate</param>
        /// <param name="exceptionContext">HardwareInterface Exception Context</param>
        /// <returns>The list of hardware messages</returns>
        public List<IHardwareCommandMessage> GetApplyMessage(T appliedSetting, HardwareCommandResponse hwResponse, object exceptionContext)
        {
            // Every call throws, whatever the argument.
            throw new System.Exception("The BIOS Virtual Device does not support Apply messages");
        }
        #endregion IItemData methods
        #region IParameterReaderDiscrete<T> Implementation
        /// <summary>
        /// The collection of supported values.
        /// </summary>
        ReadOnlyCollection<IComparable> IParameterReaderDiscrete.SupportedValues
        {
            get { return ((IInitializedDiscreteSetting)this).SupportedValues; }
        }
        #endregion IParameterReaderDiscrete<T> Implementation
        #region IParameterReaderDiscrete Implementation
        /// <summary>
        /// Informs listeners a Collection of supported parameter values has changed
        /// </summary>
        event DelegatePropertyChanged<IParameterReaderDiscrete, ReadOnlyCollection<IComparable>> IParameterReaderDiscrete.OnSupportedValuesChanged
        {
            add { m_EventOnSupportedValuesChanged += value; }
            remove { m_EventOnSupportedValuesChanged -= value; }
        }
       
        #endregion  IParameterReaderDiscrete Implementation

        #region IParameterReaderDiscrete<T> implementation
        /// <summary>
        /// The collection of supported values.
        /// </summary>
        public ReadOnlyCollection<T> SupportedValues 
        {
            get
            {
                // We need to count and construct this list while locking out the list being updated
                // by the property initialization complete.
                lock (m_Lock)
                {
                    // This is a snapshot copy taken under the lock; entries loaded later do not
                    // appear in a list already returned.
                    List<T> returnList = new List<T>(m_Settings.Count);
                    foreach (Settings setting in m_Settings)
                    {
                        returnList.Add(setting.Value);
                    }
                    return returnList.AsReadOnly();
                }
            }
        }

        /// <summary>
        /// Informs listeners the supported values have changed
        /// </summary>
        public event DelegatePropertyChanged<IParameterReaderDiscrete<T>, ReadOnlyCollection<T>> OnSupportedValuesChanged;
        #endregion IParameterReader implementation

        #region IInitializedDiscreteSetting Methods
        /// <summary>
        /// Assign the union of the values passed in to the SupportedValues list.  If any values don't exist, ignore them.
        /// </summary>
        /// <param name="values">List of values to now have as supported values.</param>
        void IInitializedDiscreteSetting.UnionSupportedValues(ReadOnlyCollection<IComparable> values)
        {
            List<Settings> newSettings;
            lock (m_Lock)
            {
                // A null or empty list is rejected rather than treated as "keep nothing".
                if (values == null || values.Count <= 0)
                {
                    throw new ArgumentException("UnionSupportedValues values list is empty or null.");
                }

                newSettings = new List<Settings>();
                foreach (Settings orig in m_Settings)
                {
                    // Contains compares boxed values with Equals, so entries must be boxed as T;
                    // for example, a boxed int 5 does not match a ushort 5. The result keeps only
                    // existing entries whose value appears, in their original order. Settings
                    // {0→A, 1→B, 2→C} with values {C, A, D} become {0→A, 2→C}.
                    if (values.Contains(orig.Value))
                    {
                        newSettings.Add(new Settings(orig.BiosSetting, orig.Value));
                    }
                }

                // The list reference is swapped inside the lock rather than edited in place. The
                // result may be empty without clearing readiness.
                m_Settings = newSettings;
            }

            // Events are raised after the lock is released, so handlers do not run while the list
            // lock is held.
            if (m_EventOnSupportedValuesChanged != null)
            {
                m_EventOnSupportedValuesChanged(this, ((IParameterReaderDiscrete)this).SupportedValues);
            }
            if (OnSupportedValuesChanged != null)
            {
                OnSupportedValuesChanged(this, SupportedValues);
            }
        }

        /// <summary>
        /// The collection of supported values.
        /// </summary>
        ReadOnlyCollection<IComparable> IInitializedDiscreteSetting.SupportedValues
        {
            get 
            {
                // We need to count and construct this list while locking out the list being updated
                // by the property initialization complete.
                lock (m_Lock)
                {
                    // This builds the same snapshot as the typed SupportedValues, with each value
                    // boxed as IComparable.
                    List<IComparable> returnList = new List<IComparable>(m_Settings.Count);
                    foreach (Settings setting in m_Settings)
                    {
                        returnList.Add(setting.Value);
                    }
                    return returnList.AsReadOnly();
                }
            }
        }
        #endregion IInitializedDiscreteSetting Methods

        #region IInitializedSetting Methods
        /// <summary>
        /// Gets or sets the system default value
        /// </summary>
        IComparable IInitializedSetting.SystemDefaultValue
        {
            get 
            {
                // When automatic mode is supported, its marker is reported as the system default
                // instead of the numeric default.
                IComparable systemDefault = m_AutomaticModeSetting;
                if (systemDefault == null && m_SystemDefaultValue != null)
                {
                    systemDefault = m_SystemDefaultValue.Value;
                }

                return systemDefault;
            }
            set 
            {
                // When an automatic-mode setting exists, assignments are ignored without any
                // error.
                if (m_AutomaticModeSetting == null)
                {
                    // The value must be a boxed T exactly, or the unbox throws.
                    m_SystemDefaultValue = (T)value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the value on next boot property.
        /// </summary>
        IComparable IInitializedSetting.ValueOnBoot
        {
            get 
            {
                if (m_AtBootSettingAutomatic == true)
                {
                    return m_AutomaticModeSetting;
                }
                // Boxing an empty nullable gives null, so callers get null until a boot value has
                // been resolved.
                return (IComparable)m_ValueOnBoot;
            }
            set 
            {
                // The marker is honoured only when automatic mode is supported and the type
                // matches exactly; anything else goes to the numeric branch.
                if (value != null && m_AutomaticModeSetting != null && value.GetType() == typeof(HardwareControlledModeSetting))
                {
                    m_AtBootSettingAutomatic = true;
                }
                else
                {
                    m_AtBootSettingAutomatic = false;
                    // Unlike the Value setter, the value is passed through
                    // TypeHelperFunctions.ConvertNumericIComparable before the cast rather than
                    // unboxed directly.
                    m_ValueOnBoot = (T)TypeHelperFunctions.ConvertNumericIComparable(typeof(T), value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the hardware controlled mode value
        /// </summary>
        IComparable IInitializedSetting.HardwareControlledModeValue
        {
            get
            {
                return m_AutomaticModeSetting;
            }
            set
            {
                // Setting null disables the automatic-mode branches in the Value,
                // SystemDefaultValue and ValueOnBoot accessors.
                m_AutomaticModeSetting = value;
            }
        }

        /// <summary>
        /// This value is true if a reboot is required and hardware controlled mode is set.
        /// </summary>
        bool IInitializedSetting.HardwareControlledModeRequiresReboot
        {
            get
            {
                // This returns the item's reboot flag regardless of the current mode.
                return m_RebootRequired;
            }
        }

        /// <summary>
        /// Read only property for the value precision
        /// </summary>
        ushort IInitializedSetting.Precision
        {
            get { return m_DevicePrecision; }
        }
        #endregion IInitializedSetting Methods

        #region IBiosItemData
        /// <summary>
        /// This determins if the event should be fired for commit
        /// </summary>
        public bool CommitSupported
        {
            get
            {
                return m_CommitSupported;
            }
            set
            {
                m_CommitSupported = value;
            }
        }

        /// <summary>
        /// This determins if the event should be fired for apply
        /// </summary>
        public bool ApplySupported
        {

            get
            {
                return m_ApplySupported;
            }
            set
            {
                m_ApplySupported = value;
            }
        }
        /// <summary>
        /// member to store and fire the event for value change
        /// </summary>
        private DelegatePropertyChanged<IParameterReader<T>, T> m_EventOnValueChanged;
        /// <summary>
        /// member to store and fire the event for value change
        /// </summary>
        private DelegatePropertyChanged<IParameterReader, IComparable> m_EventOnValueChanged2;

        /// <summary>
        /// member to store and fire the event for support value change
        /// </summary>
        private DelegatePropertyChanged<IParameterReaderDiscrete, ReadOnlyCollection<IComparable>> m_EventOnSupportedValuesChanged;
        #endregion IParameterReader<T>

    }
}
