/*
 * Defines Heceta hardware monitor settings that turn setting values into SMBus byte-read and
 * read-modify-write messages for the device's registers, and decode the bytes read back. A generic
 * discrete base holds a fixed list of supported values and builds read messages for temperature
 * ranges, operating mode and hysteresis. Its subclasses supply apply messages and decoding for
 * zone temperature range and operating mode. The continuous fan, PWM, minimum and all-on
 * temperature settings only validate their ItemId and record which fan or temperature usages they
 * cover. Register addresses, zone mapping and value tables come from the shared
 * HecetaInfo.TheHeceta instance, and every message goes to HecetaInfo.TheHecetaSmbusAddress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.HardwareAbstraction;
using Intel.PerfTune.DeviceData.Thermals;
using System.Collections.ObjectModel;
using Intel.GenericParameters.Input;
using Intel.GenericParameters.ReadOnly;
using Intel.Utilities;

namespace Intel.PerfTune.DeviceData
{
    /// <summary>
    /// Discrete setting, where all possible values are known in advance since they're defined in the device
    /// specification.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal abstract class HecetaDiscreteSetting<T> : BaseItemData<T>, IInitializedDiscreteSetting<T>
        where T : struct, IComparable
    {
        /// <summary>
        /// Filled once by the constructor and never changed afterwards, which is why the change
        /// events below refuse subscribers.
        /// </summary>
        private List<T> m_SupportedValues = new List<T>();

        /// <summary>
        /// CTOR.
        /// </summary>
        /// <param name="allowed_vals">Values that the hardware supports for this setting.</param>
        /// <param name="item_id">ID of the setting.</param>
        /// <param name="value_writable">Whether value of setting can change.</param>
        /// <param name="reboot_required">Whether setting requires a reboot for the change to apply.</param>
        public HecetaDiscreteSetting(IEnumerable<T> allowed_vals, ItemId item_id, bool value_writable, bool reboot_required)
            : base(item_id, value_writable, reboot_required, SettingModes.Normal, ParameterConstraintTypes.ListOfChoices)
        {
            // AddRange enumerates allowed_vals immediately, so the list is a snapshot and later
            // changes to the source collection are not seen; a null allowed_vals throws here.
            m_SupportedValues.AddRange(allowed_vals);
        }

        #region IInitializedDiscreteSetting<T>

        /// <summary>
        /// Heceta settings get read one byte at a time.
        /// </summary>
        public override List<IHardwareCommandMessage> GetReadMessage(HardwareCommandResponse hwResponse, Object exceptionContext)
        {
            Byte cmd_code;
            Byte index;
            List<IHardwareCommandMessage> read_messages = new List<IHardwareCommandMessage>();
            // For temperature range items, the item's offset from ZONE_1_TEMP_RANGE is a
            // temperature usage, which the device mapping turns into a 1-based zone number.
            if ((IdOfItem >= ItemId.ZONE_1_TEMP_RANGE) && (IdOfItem <= ItemId.ZONE_4_TEMP_RANGE))
            {
                Byte temp_usage_index = (Byte)(IdOfItem - ItemId.ZONE_1_TEMP_RANGE);
                // Subtracting 1 makes the zone 0-based: a usage mapped to zone 2 gives index 1 and
                // reads register RegisterAddressZone1TempRange + 1.
                index = (Byte)(HecetaInfo.TheHeceta.MappingTempUsageToZoneIndex[temp_usage_index] - 1);

                // Only indices 0 to 3 pass, so only zones 1 to 4 can be read.
                if (index >= 4)
                {
                    throw new Exception("Invalid Zone Index");
                }

                // Zone 4 has its own register constant rather than base plus 3, so it is tested on
                // the raw zone number before the offset form is used for zones 1 to 3.
                if (HecetaInfo.TheHeceta.MappingTempUsageToZoneIndex[temp_usage_index] == 4)
                {
                    cmd_code = (Byte)HecetaInfo.Constants.RegisterAddressZone4TempRange;
                }
                else
                {
                    cmd_code = (Byte)((Byte)HecetaInfo.Constants.RegisterAddressZone1TempRange + index);
                }

                // SMBus Read Byte Command
                read_messages.Add(new SmbusByteReadCommandMessage(HecetaInfo.TheHecetaSmbusAddress, cmd_code, hwResponse, exceptionContext));
            }
            else if (IdOfItem == ItemId.OPERATING_MODE)
            {
                // Operating mode reads three consecutive PWM configuration registers, one per fan
                // controller; HecetaOperatingModeSetting.GetValueFromData can decode these three
                // bytes passed together as an object array.
                for (UInt16 i = 0; i < 3; ++i)
                {
                    cmd_code = (Byte)((Byte)HecetaInfo.Constants.RegisterAddressPwmConfiguration + i); // Command Code for Algorithm States
                    read_messages.Add(new SmbusByteReadCommandMessage(HecetaInfo.TheHecetaSmbusAddress, cmd_code, hwResponse, exceptionContext));
                }
            }
            else if ((IdOfItem >= ItemId.ZONE_HYSTERESIS_1) && (IdOfItem <= ItemId.ZONE_HYSTERESIS_4))
            {
                // All four hysteresis items read this same register; no per-zone offset is
                // applied.
                cmd_code = 0x62;
                // SMBus Read Byte Command
                read_messages.Add(new SmbusByteReadCommandMessage(HecetaInfo.TheHecetaSmbusAddress, cmd_code, hwResponse, exceptionContext));
            }
            else
            {
                // Any other ItemId is rejected rather than producing an empty message list.
                throw new Exception("Unhandled ItemId: " + IdOfItem);
            }
            return read_messages;
        }

        /// <summary>
        /// This function is not supported by this class.  If it is not overriden in a subclass, it will
        /// throw an exception.
        /// </summary>
        /// <param name="hardwareData"></param>
        /// <returns></returns>
        public override T GetValueFromData(Object hardwareData)
        {
            // HecetaZoneTempRangeSetting and HecetaOperatingModeSetting override this to decode
            // their register bytes.
            throw new Exception("Caller must specify the specific HecetaDiscreteSetting class for GetValueFromData.");
        }

        /// <summary>
        /// This function is not supported by this class.  If it is not overriden in a subclass, it will
        /// throw an exception.
        /// </summary>
        /// <param name="appliedSetting"></param>
        /// <param name="hwResponse"></param>
        /// <param name="exceptionContext"></param>
        /// <returns></returns>
        public virtual List<IHardwareCommandMessage> GetApplyMessage(T appliedSetting, HardwareCommandResponse hwResponse, Object exceptionContext)
        {
            // HecetaOperatingModeSetting overrides this typed overload; HecetaZoneTempRangeSetting
            // instead declares its own float overload and overrides the Object overload to reach
            // it.
            throw new Exception("Caller must specify the specific HecetaDiscreteSetting class for GetApplyMessage.");
        }

        /// <summary>
        /// Heceta does not support commit messages; this always throws an exception.
        /// </summary>
        /// <param name="commitSetting"></param>
        /// <returns></returns>
        public List<IHardwareCommandMessage> GetCommitMessage(T commitSetting, HardwareCommandResponse hwResponse, Object exceptionContext)
        {
            throw new Exception("Heceta does not support COMMIT messages.");
        }

         /// <summary>
        /// Forwards to the typed overload, which always throws an exception.
        /// </summary>
        /// <param name="commitSetting"></param>
        /// <returns></returns>
        public List<IHardwareCommandMessage> GetCommitMessage(Object commitSetting, HardwareCommandResponse hwResponse, Object exceptionContext)
        {
            // A null or non-T commitSetting fails in the unboxing cast before the typed overload
            // is reached.
            return GetCommitMessage ((T)commitSetting, hwResponse, exceptionContext);
        }

        /// <summary>
        /// This function is not supported by this class.  If it is not overriden in a subclass, it will
        /// throw an exception.
        /// </summary>
        /// <param name="appliedSetting"></param>
        /// <param name="hwResponse"></param>
        /// <param name="exceptionContext"></param>
        /// <returns></returns>
        public virtual List<IHardwareCommandMessage> GetApplyMessage(Object appliedSetting, HardwareCommandResponse hwResponse, Object exceptionContext)
        {
            // Unboxes to T and dispatches virtually, so a subclass override of the typed overload
            // is what actually runs.
            return GetApplyMessage((T)appliedSetting, hwResponse, exceptionContext);
        }

        /// <summary>
        /// Values supported by this setting.
        /// </summary>
        public ReadOnlyCollection<T> SupportedValues { get { return m_SupportedValues.AsReadOnly(); } }
        /// <summary>
        /// Converts the typed values to IComparable through TypeHelperFunctions.CopyCollection on
        /// each call, so both views report the same values.
        /// </summary>
        ReadOnlyCollection<IComparable> IInitializedDiscreteSetting.SupportedValues { get { return TypeHelperFunctions.CopyCollection<IComparable, T>(SupportedValues).AsReadOnly(); } }

        /// <summary>
        /// Supported values are fixed at construction, so merging in other values is refused.
        /// </summary>
        void IInitializedDiscreteSetting.UnionSupportedValues(ReadOnlyCollection<IComparable> values) { throw new Exception("This function is not supported by this implementation."); }

        #region IParameterReaderDiscrete
        /// <summary>
        /// Forwards to the explicit IInitializedDiscreteSetting implementation, so both interfaces
        /// expose the same IComparable view.
        /// </summary>
        ReadOnlyCollection<IComparable> IParameterReaderDiscrete.SupportedValues { get { return ((IInitializedDiscreteSetting)this).SupportedValues; } }
        /// <summary>
        /// SupportedValues is not allowed to change via this interface, since it can't with Heceta. If an attempt is made to 
        /// subscribe to this event, an exception is always thrown.
        /// </summary>
        event DelegatePropertyChanged<IParameterReaderDiscrete, ReadOnlyCollection<IComparable>> IParameterReaderDiscrete.OnSupportedValuesChanged { add { throw new Exception("This method is intentionally not implemented. SupportedValues cannot change."); } remove { throw new Exception("This method is intentionally not implemented. SupportedValues cannot change."); } }
        #endregion IParameterReaderDiscrete

        #region IParameterReaderDiscrete<T>

        /// <summary>
        /// SupportedValues is not allowed to change via this interface, since it can't with Heceta. If an attempt is made to 
        /// subscribe to this event, an exception is always thrown.
        /// </summary>
        public event DelegatePropertyChanged<IParameterReaderDiscrete<T>, ReadOnlyCollection<T>> OnSupportedValuesChanged { add { throw new Exception("This method is intentionally not implemented. SupportedValues cannot change."); } remove { throw new Exception("This method is intentionally not implemented. SupportedValues cannot change."); } }

        #endregion IParameterReaderDiscrete<T>
        #endregion IInitializedDiscreteSetting<T>
    }

    /// <summary>
    /// Continuous fan controller setting that also carries the fan usage codes it applies to, while
    /// the base class holds the numeric minimum and maximum.
    /// </summary>
    internal class HecetaFanControllerSetting : HecetaDataContinuousNumericSetting, IInitializedFanControllerConfigSetting
    {
        /// <summary>
        /// Kept by reference: the constructor stores the caller's array without copying, and Clone
        /// passes the same array on, so clones share it.
        /// </summary>
        private Byte[] m_FanUsages;

        #region CTORS
        /// <summary>
        /// Continuous fan controller setting, together with the fan usages it applies to.
        /// </summary>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <param name="item_id"></param>
        public HecetaFanControllerSetting (float min, float max, ItemId item_id, bool value_writable, bool reboot_required, Byte[] fan_usages)
            : base (min, max, item_id, value_writable, reboot_required)
        {
            // The ItemId range is enforced only when the object is exactly this type, which lets
            // HecetaAutoFanControllerSetting reuse this constructor with PWM ItemIds and run its
            // own check.
            if (GetType() == typeof(HecetaFanControllerSetting))
            {
                if ((item_id < ItemId.FAN_1_TEMP_USAGE) || (item_id > ItemId.FAN_3_TEMP_USAGE))
                {
                    throw new ArgumentException("item_id of " + item_id + " is not valid for this class.", "item_id");
                }
            }

            // Fan Usage values within the device
            Byte min_fan_usage_val = 0;
            // Each usage code must lie in 0 to 13, and fan_usages must not be null since it is
            // enumerated here.
            Byte max_fan_usage_val = 13;
            foreach (Byte i in fan_usages)
            {
                if ((i < min_fan_usage_val) || (i > max_fan_usage_val))
                {
                    throw new ArgumentException("fan_usages contains an invalid fan usage: " + i, "fan_usages");
                }
            }
            
            m_FanUsages = fan_usages;
        }

        /// <summary>
        /// Returns the stored array itself, so changes made through it affect this setting and any
        /// clones.
        /// </summary>
        public Byte[] FanUsages
        {
            get { return m_FanUsages; }
        }
        #endregion CTORS

        public override Object Clone()
        {
            // Rebuilding through the constructor runs the ItemId and usage checks again on the
            // copy.
            HecetaFanControllerSetting s = new HecetaFanControllerSetting(Minimum, Maximum, IdOfItem, IsValueWritable, IsRebootRequired, FanUsages);
            return s;
        }
    }
    
    /// <summary>
    /// Fan controller setting for Auto fan mode, adding the temperature usages that drive the fan.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance")]
    internal class HecetaAutoFanControllerSetting : HecetaFanControllerSetting, IInitializedHecetaAutoFanControllerConfigSetting
    {
        /// <summary>
        /// Neither validated nor copied by the constructor; it may be null.
        /// </summary>
        private Byte[] m_TempUsages; // For controlling the fan in the Auto Fan mode.

        #region CTORS

        public HecetaAutoFanControllerSetting(float min, float max, ItemId item_id, bool value_writable, bool reboot_required, Byte[] fan_usages, Byte[] temp_usages)
            : base(min, max, item_id, value_writable, reboot_required, fan_usages)
        {
            // The check runs only for the exact type, and the ItemId must fall in either the PWM
            // minimum range or the PWM maximum range; the base check is skipped because GetType()
            // is not HecetaFanControllerSetting.
            if (GetType() == typeof(HecetaAutoFanControllerSetting))
            {
                if (((item_id < ItemId.FAN_1_PWM_MIN) || (item_id > ItemId.FAN_3_PWM_MIN)) &&
                     ((item_id < ItemId.FAN_1_PWM_MAX) || (item_id > ItemId.FAN_3_PWM_MAX)))
                {
                    throw new ArgumentException("item_id of " + item_id + " is not valid for this class.", "item_id");
                }
            }
            m_TempUsages = temp_usages;
        }

        public Byte[] TempUsages
        {
            get { return m_TempUsages; }
        }
        #endregion

        public override Object Clone()
        {
            // Both usage arrays are passed by reference, so the clone shares them.
            return new HecetaAutoFanControllerSetting(Minimum, Maximum, IdOfItem, IsValueWritable, IsRebootRequired, FanUsages, TempUsages);
        }
    }

    /// <summary>
    /// Zone minimum temperature setting whose ItemId fixes the temperature usage it belongs to.
    /// </summary>
    internal class HecetaZoneMinTempSetting : HecetaDataContinuousNumericSetting, IInitializedHecetaMinTempSetting
    {
        #region CTORS

        public HecetaZoneMinTempSetting(float min, float max, ItemId item_id, bool value_writable, bool reboot_required)
            : base(min, max, item_id, value_writable, reboot_required)
        {
            if ((item_id < ItemId.ZONE_MIN_TEMP_1) || (item_id > ItemId.ZONE_MIN_TEMP_4))
            {
                throw new ArgumentException("item_id of " + item_id + " is not valid for this class.", "item_id");
            }

            // The usage is the offset from ZONE_MIN_TEMP_1, so ZONE_MIN_TEMP_1 itself gives 0; the
            // range check above keeps it within the ZONE_MIN_TEMP items.
            m_TempUsage = (Byte)(item_id - ItemId.ZONE_MIN_TEMP_1);
        }
        #endregion // CTORS

        public Byte TempUsage
        {
            get { return m_TempUsage; }
        }
        private Byte m_TempUsage;
    }

    /// <summary>
    /// Same pattern as the minimum temperature setting, applied to the zone all-on temperatures.
    /// </summary>
    internal class HecetaZoneAllOnTempSetting : HecetaDataContinuousNumericSetting, IInitializedAllOnTempSetting
    {
        #region CTORS

        public HecetaZoneAllOnTempSetting(float min, float max, ItemId item_id, bool value_writable, bool reboot_required)
            : base(min, max, item_id, value_writable, reboot_required)
        {
            if ((item_id < ItemId.ZONE_ALLON_TEMP_1) || (item_id > ItemId.ZONE_ALLON_TEMP_4))
            {
                throw new ArgumentException("item_id of " + item_id + " is not valid for this class.", "item_id");
            }

            // Offset from ZONE_ALLON_TEMP_1, so the first all-on item gives usage 0.
            m_TempUsage = (Byte)(item_id - ItemId.ZONE_ALLON_TEMP_1);
        }
        #endregion // CTORS

        public Byte TempUsage
        {
            get { return m_TempUsage; }
        }
        private Byte m_TempUsage;
    }

    /// <summary>
    /// Discrete zone temperature range setting whose value lives in the high nibble of a zone range
    /// register.
    /// </summary>
    internal class HecetaZoneTempRangeSetting : HecetaDiscreteSetting<float>, IInitializedHecetaTempRangeSetting
    {
        #region CTORS

        /// <summary>
        /// Supported values come from AllowedTempRanges, read each time an instance is constructed.
        /// </summary>
        public HecetaZoneTempRangeSetting(ItemId item_id, bool value_writable, bool reboot_required)
            : base(HecetaInfo.TheHeceta.AllowedTempRanges.Values, item_id, value_writable, reboot_required)
        {
            // Check if the ItemID is valid within the device.
            if ((item_id < ItemId.ZONE_1_TEMP_RANGE) || (item_id > ItemId.ZONE_4_TEMP_RANGE))
            {
                throw new ArgumentException("item_id of " + item_id + " is not valid for this class.", "item_id");
            }

            // The same temperature usage index that GetReadMessage and GetApplyMessage feed into
            // MappingTempUsageToZoneIndex.
            m_TempUsage = (Byte)(item_id - ItemId.ZONE_1_TEMP_RANGE);
        }
        #endregion CTORS

        /// <summary>
        /// Restores the last stored value at initialization: the disk store's current value for
        /// this ItemId is replayed as an apply message, and when nothing is stored no messages are
        /// sent.
        /// </summary>
        public override List<IHardwareCommandMessage> GetInitializationMessage(HardwareCommandResponse hwResponse, Object exceptionContext)
        {
            List<IHardwareCommandMessage> messages;

            IComparable appliedValue = IoC.Resolve<IDiskStoreDevice>().ReadCurrentValue(this.IdOfItem);

            if (appliedValue != null)
            {
                // The stored value must unbox as a float; a value boxed as another numeric type
                // fails this cast.
                messages = GetApplyMessage((float)appliedValue, hwResponse, exceptionContext);
            }
            else
            {
                messages = new List<IHardwareCommandMessage>();
            }

            return messages;
        }

        public Byte TempUsage
        {
            get { return m_TempUsage; }
        }
        private Byte m_TempUsage;

        /// <summary>
        /// Overridden so calls through the Object overload reach the float version below instead of
        /// the base typed overload, which throws.
        /// </summary>
        public override List<IHardwareCommandMessage> GetApplyMessage(Object appliedSetting, HardwareCommandResponse hwResponse, Object exceptionContext)
        {
            return GetApplyMessage((float) appliedSetting, hwResponse, exceptionContext);
        }

        /// <summary>
        /// A new method rather than an override of the base typed overload; it builds one
        /// read-modify-write message for the zone's range register.
        /// </summary>
        public List<IHardwareCommandMessage> GetApplyMessage(float appliedSetting, HardwareCommandResponse hwResponse, Object exceptionContext)
        {
            Byte zone_base_command;
            Byte zone_and_command;
            Byte zone_index;
            Byte zone_or_command;
            List<IHardwareCommandMessage> messages = new List<IHardwareCommandMessage>();

            if ((IdOfItem >= ItemId.ZONE_1_TEMP_RANGE) && (IdOfItem <= ItemId.ZONE_4_TEMP_RANGE))
            {
                // 0xf0 is passed as the AND mask and the range code, shifted into the high nibble,
                // as the OR value; GetValueFromData reads the same nibble back.
                zone_and_command = 0xf0;
                // Example: a range whose code in RangeToRanx is 3 gives an OR value of 0x30.
                zone_or_command = (Byte)(HecetaInfo.TheHeceta.RangeToRanx[appliedSetting] << 4);

                // Convert the ItemId to a zone_index
                Byte temp_usage_index = (Byte)(IdOfItem - ItemId.ZONE_1_TEMP_RANGE);
                // Same zone mapping, index check and register choice as GetReadMessage, so the
                // value is written to the register that is later read back.
                zone_index = (Byte)(HecetaInfo.TheHeceta.MappingTempUsageToZoneIndex[temp_usage_index] - 1);

                // Check if the zone index is valid for the device
                if (zone_index >= 4)
                {
                    throw new Exception("Invalid Zone Index");
                }

                // Check the zone_base_command for Virtual Zone
                if (HecetaInfo.TheHeceta.MappingTempUsageToZoneIndex[temp_usage_index] == 4)
                {
                    zone_base_command = (Byte)HecetaInfo.Constants.RegisterAddressZone4TempRange;
                }
                else
                {
                    zone_base_command = (Byte)((Byte)HecetaInfo.Constants.RegisterAddressZone1TempRange + zone_index); // Command Code for Zone Temp Range Values
                }
            }
            else
            {
                throw new Exception("Unhandled ItemId: " + IdOfItem);
            }

            // SMBus Read-Modify-Write Byte Command
            messages.Add(new SmbusByteReadModifyWriteCommandMessage(HecetaInfo.TheHecetaSmbusAddress, zone_base_command, zone_and_command, zone_or_command, hwResponse, exceptionContext));
            return messages;
        }

        public override float GetValueFromData(Object hardwareData) 
        {
            float range;

            // zones 1-4 have the AutoScaling Range in the high nibble
            if ((IdOfItem >= ItemId.ZONE_1_TEMP_RANGE) && (IdOfItem <= ItemId.ZONE_4_TEMP_RANGE))
            {
                // Keeps only the high nibble: for a read byte of 0x3A, (0x3A & 0xf0) >> 4 gives 3,
                // which RanxToRange turns back into a range; hardwareData must be a boxed byte.
                Byte range_byte = (Byte)((((Byte)hardwareData) & 0xf0) >> 4) ;
                range = HecetaInfo.TheHeceta.RanxToRange[range_byte];
            }
            else
            {
                throw new Exception ("Unhandled ItemId: " + IdOfItem);
            }
            return range; 
        }
        
        public override Object Clone()
        {
            // The constructor fetches AllowedTempRanges again rather than copying this instance's
            // supported values.
            HecetaZoneTempRangeSetting t = new HecetaZoneTempRangeSetting(IdOfItem, IsValueWritable, IsRebootRequired);
            return t;
        }
    }

    /// <summary>
    /// Discrete operating mode setting covering all three fan controllers at once, read and written
    /// through their PWM configuration registers.
    /// </summary>
    internal class HecetaOperatingModeSetting : HecetaDiscreteSetting<ThermalControlMode>, IInitializedHecetaOperatingModeSetting
    {
        #region CTORS

        public HecetaOperatingModeSetting(ItemId item_id, bool value_writable, bool reboot_required)
            : base(HecetaInfo.TheHeceta.AllowedOperatingModes.Values, item_id, value_writable, reboot_required)
        {
            if (item_id != ItemId.OPERATING_MODE)
            {
                throw new ArgumentException("item_id of " + item_id + " is not valid for this class.", "item_id");
            }
        }
        #endregion CTORS

        public override List<IHardwareCommandMessage> GetInitializationMessage(HardwareCommandResponse hwResponse, Object exceptionContext)
        {
            List<IHardwareCommandMessage> messages;

            // As with the temperature range, a stored value is replayed at initialization and
            // nothing is sent when none is stored.
            IComparable appliedValue = IoC.Resolve<IDiskStoreDevice>().ReadCurrentValue(this.IdOfItem);
            
            if (appliedValue != null)
            {
                // The stored value is converted to ThermalControlMode and cast to Object so the
                // Object overload is chosen; that overload unboxes it and dispatches to the typed
                // override below.
                messages = GetApplyMessage ((Object)TypeHelperFunctions.ConvertNumericIComparable (typeof(ThermalControlMode), appliedValue), hwResponse, exceptionContext);
            }
            else
            {
                messages = new List<IHardwareCommandMessage>();
            }

            return messages;
        }

        /// <summary>
        /// Emits one read-modify-write per fan controller, three messages in all, or six when the
        /// vendor is Andigilog.
        /// </summary>
        public override List<IHardwareCommandMessage> GetApplyMessage(ThermalControlMode appliedSetting, HardwareCommandResponse hwResponse, Object exceptionContext)
        {
            Byte fan_mode;
            Byte mask;
            Byte cmd_code;
            List<IHardwareCommandMessage> messages = new List<IHardwareCommandMessage>();

            if (IdOfItem == ItemId.OPERATING_MODE)
            {
                for (Byte i = 0; i < 3; ++i)
                {
                    mask = (Byte)HecetaInfo.Constants.MaskPwmConfiguration;

                    // Set selected mod to Manual mode
                    if (appliedSetting == ThermalControlMode.Manual)
                    {
                        fan_mode = (Byte)HecetaInfo.Constants.PwmManualControl;
                    }

                    // Set selected mode to Auto mode
                    else if (appliedSetting == ThermalControlMode.Auto)
                    {
                        // Auto mode uses a per-controller code from
                        // MappingFanControllerToAutoModeSetting, keyed by the 1-based controller
                        // number i + 1.
                        fan_mode = HecetaInfo.TheHeceta.MappingFanControllerToAutoModeSetting[(Byte)(i + 1)];
                    }
                    else
                    {
                        // Any other mode throws inside the loop, so no partial message list is
                        // returned.
                        throw new HardwareException("Unsupported ThermalControlMode was requested to be applied!");
                    }

                    // Controller i uses the register i above RegisterAddressPwmConfiguration, the
                    // same registers GetReadMessage reads.
                    cmd_code = (Byte)((Byte)HecetaInfo.Constants.RegisterAddressPwmConfiguration + i); // Command Code for Algorithm States

                    // SMBus Read-Modify-Write Byte Command
                    messages.Add(new SmbusByteReadModifyWriteCommandMessage(HecetaInfo.TheHecetaSmbusAddress, cmd_code, mask, fan_mode, hwResponse, exceptionContext));

                    // If Andigilog device make sure that the Smartfan controller (smartctl) is disabled too
                    if (HecetaInfo.TheHecetaVendor == HecetaInfo.HecetaVendor.ANDIGILOG)
                    {
                        // A second message for each controller: register 0x30 + i with a full 0xff
                        // mask and the OR value at index i of m_OrMaskForAndigilog.
                        mask = 0xff;
                        cmd_code = (Byte)(0x30 + i);
                        fan_mode = HecetaDataContinuousNumericSetting.m_OrMaskForAndigilog[i];
                        messages.Add(new SmbusByteReadModifyWriteCommandMessage(HecetaInfo.TheHecetaSmbusAddress, cmd_code, mask, fan_mode, hwResponse, exceptionContext));
                    }
                }
            }
            else
            {
                throw new Exception("Unhandled ItemId: " + IdOfItem);
            }

            return messages;
        }

        /// <summary>
        /// Decodes either a single boxed byte or an object array of boxed bytes, such as the three
        /// PWM configuration reads.
        /// </summary>
        public override ThermalControlMode GetValueFromData(Object hardwareData)
        {
            ThermalControlMode mode_of_operation;
            Byte fan_mode;
            Boolean manual_mode = false;
            Boolean auto_mode = false;

            // Manual is the starting result, so an empty array decodes as Manual.
            mode_of_operation = ThermalControlMode.Manual;
            Object[] obj_array = hardwareData as Object[] ;
            Byte[] byte_array;
            if (obj_array == null)
            {
                byte[] data = { (Byte)hardwareData };
                byte_array = data;
            }
            else
            {
                byte_array = new byte[obj_array.Length];
                // Array.CopyTo unboxes each element into the byte array and throws if any element
                // is not a boxed byte.
                obj_array.CopyTo(byte_array, 0);
            }

            if (IdOfItem == ItemId.OPERATING_MODE)
            {
                for (int i = 0; i < byte_array.Length; ++i)
                {
                    // Only the bits in MaskPwmConfiguration count; any masked value other than
                    // PwmManualControl is treated as Auto, whatever auto code it holds.
                    fan_mode = (Byte)(byte_array[i] & (Byte)HecetaInfo.Constants.MaskPwmConfiguration);

                    // Fan controller in manual mode
                    if (fan_mode == (Byte)HecetaInfo.Constants.PwmManualControl)
                    {
                        manual_mode = true;
                        mode_of_operation = ThermalControlMode.Manual;
                    }

                    // Fan controller in auto mode
                    else
                    {
                        auto_mode = true;
                        mode_of_operation = ThermalControlMode.Auto;
                    }
                }
            }
            else
            {
                throw new Exception("Unhandled ItemId: " + IdOfItem);
            }

            // All controllers must agree: Manual, Manual, Auto sets both flags and throws, while
            // three Auto codes return Auto.
            if (manual_mode && auto_mode)
            {
                throw new Exception("Mismatched modes for different Fan Controllers!  This is an unsupported configuration.");
            }
            return mode_of_operation;
        }

        public override Object Clone()
        {
            // Rebuilt through the constructor, which reads AllowedOperatingModes again and
            // rechecks the ItemId.
            HecetaOperatingModeSetting o = new HecetaOperatingModeSetting(IdOfItem, IsValueWritable, IsRebootRequired);
            return o;
        }
    }
}
