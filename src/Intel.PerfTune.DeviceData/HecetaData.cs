/*
 * Maps thermal items (fan speeds, fan speed controls, fan modes, zone temperatures and zone
 * limits) onto single-byte SMBus registers of the device at HecetaInfo.TheHecetaSmbusAddress. Each
 * item id is matched against five id ranges. For fan items its offset within the range picks the
 * register address; for zone items the entry of HecetaInfo.TheHeceta.MappingTempUsageToZoneIndex
 * picks it. The result is a one-message list that reads, or read-modify-writes, that byte. Raw
 * bytes and floats are converted by HecetaInfo helpers, with temperatures handled by separate
 * conversions. The setting subclass adds apply and initialization paths that replay a value saved
 * in the disk store, and it keeps a static per-controller byte array shared by all its instances.
 */
using System;
using System.Collections.Generic;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Instrumentation.Core;
using Intel.GenericParameters.ReadOnly;
using Intel.GenericParameters.Input;
using Intel.PerfTune.HardwareAbstraction;
using Intel.Utilities;
using Intel.PerfTune.DeviceData.Thermals;

namespace Intel.PerfTune.DeviceData
{
    //This Data is here to serve live Heceta data up very much like that which is read from the the CPUID instruction, but not as rigidly.
    // Time values must be in milliseconds
    // Frequency values must be in MHz
    #region Numeric Classes

    internal class HecetaDataContinuousNumeric : NumericRangeData<float>
    {
        /// <summary>
        /// Items start in Automatic mode; min and max bound every later assignment to Value.
        /// </summary>
        public HecetaDataContinuousNumeric(float min, float max, ItemId item_id, bool value_writable, bool reboot_required)
            : base(item_id, value_writable, reboot_required, SettingModes.Automatic)
        {
            m_Minimum = min;
            m_Maximum = max;
        }

        /// <summary>
        /// Produces no messages, so initializing a monitored item leaves the device registers
        /// untouched.
        /// </summary>
        public override List<IHardwareCommandMessage> GetInitializationMessage(HardwareCommandResponse hwResponse, Object exceptionContext)
        {
            List<IHardwareCommandMessage> listOfMessages;
            listOfMessages = new List<IHardwareCommandMessage>();
            //The hardware Controller mode will be set, if supported, at the time the configuration is applied
            return listOfMessages;
        }

        public override float Value
        {
            get
            {
                return base.Value;
            }
            set
            {
                // Both bounds are inclusive: with a range of 0 to 100, 100 is accepted and 100.5
                // throws, leaving the stored value unchanged.
                if ((value < Minimum) || (value > Maximum))
                    throw new System.InvalidOperationException("Value set is outside of the range of acceptable values");
                base.Value = value;
            }
        }

        /// <summary>
        /// Chooses one register address from the item id and returns a single SMBus byte read of
        /// it. The five id ranges are checked in order and the first match wins; ids outside all of
        /// them throw.
        /// </summary>
        public override List<IHardwareCommandMessage> GetReadMessage(HardwareCommandResponse hwResponse, Object exceptionContext)
        {
            List<IHardwareCommandMessage> listOfMessages;
            listOfMessages = new List<IHardwareCommandMessage>();


            byte index; // to be used to compute the register address
            byte LedgerAddress;

            // Check IdOfItem is in the range of Fan Speeds
            if (((int)IdOfItem >= (int)ItemId.Thermals_Controls_Fan_Speed_Controller_1_FanInput_1) && ((int)IdOfItem <= (int)ItemId.Thermals_Controls_Fan_Speed_Controller_3_FanInput_2))
            {
                // The offset is taken one below the range start, and the byte cast wraps a
                // negative result. The range's first id therefore gives 255 and fails the check
                // below, and ids four or more past the start fail as well. For example, the id two
                // past the start gives index 1 and address 49.
                index = (byte)((int)IdOfItem - (int)ItemId.Thermals_Controls_Fan_Speed_Controller_1_FanInput_1 - 1);

                if (index >= 3)
                    throw new Exception("Invalid Fan Controller");

                //This is a read of a Fan Speed
                LedgerAddress = (byte)(48 + index);
            }
            // Check IdOfItem is in the range of Fan Control
            else if (((int)IdOfItem >= (int)ItemId.Thermals_Controls_Fan_Speed_Controller_1_Fan_1_Speed_Control) && ((int)IdOfItem <= (int)ItemId.Thermals_Controls_Fan_Speed_Controller_3_Fan_2_Speed_Control))
            {
                // Same offset rule as the fan speed branch, based at 100: the id three past the
                // start gives index 2 and address 102.
                index = (byte)((int)IdOfItem - (int)ItemId.Thermals_Controls_Fan_Speed_Controller_1_Fan_1_Speed_Control - 1);

                if (index >= 3)
                    throw new Exception("Invalid Fan Controller");

                LedgerAddress = (byte)(100 + index);
            }
            // Check IdOfItem is in the range of Fan Mode
            else if (((int)IdOfItem >= (int)ItemId.Thermals_Controls_Fan_Mode_Controller_1_Fan_1) && ((int)IdOfItem <= (int)ItemId.Thermals_Controls_Fan_Mode_Controller_3_Fan_2))
            {
                // Same offset rule based at 56, giving addresses 56 to 58.
                index = (byte)((int)IdOfItem - (int)ItemId.Thermals_Controls_Fan_Mode_Controller_1_Fan_1 - 1);

                if (index >= 3)
                    throw new Exception("Invalid Fan Controller");

                LedgerAddress = (byte)(56 + index);
            }// Check IdOfItem is in the range of Zone Temperatures
            else if (((int)IdOfItem >= (int)ItemId.Thermals_Monitor_Zone_1_Temperature_1) && ((int)IdOfItem <= (int)ItemId.Thermals_Monitor_Zone_Last_Temperature_1))
            {
                // Zone items are not addressed by their own offset. The offset selects an entry in
                // the device's usage-to-zone map, and that zone number picks the address; only
                // zone numbers 1 to 4 pass the check.
                byte ID = (byte)((int)IdOfItem - (int)ItemId.Thermals_Monitor_Zone_1_Temperature_1);
                index = (byte)(HecetaInfo.TheHeceta.MappingTempUsageToZoneIndex[ID] - 1);

                if (index >= 4)
                    throw new Exception("Invalid Zone Index");

                // send this request to the HECETA_MON_ZONE_PROCESSOR ledger
                if (HecetaInfo.TheHeceta.MappingTempUsageToZoneIndex[ID] == 4)
                    LedgerAddress = 59;
                else
                    LedgerAddress = (byte)(103 + index);
            }// Check IdOfItem is in the range of Zone Limit
            else if (((int)IdOfItem >= (int)ItemId.Thermals_Monitor_Zone_1_Limit_1) && ((int)IdOfItem <= (int)ItemId.Thermals_Monitor_Zone_Last_Limit_1))
            {
                // Same mapping as the zone temperatures, with zone 4 at 61 and zones 1 to 3 at 106
                // to 108.
                byte ID = (byte)((int)IdOfItem - (int)ItemId.Thermals_Monitor_Zone_1_Limit_1);
                index = (byte)(HecetaInfo.TheHeceta.MappingTempUsageToZoneIndex[ID] - 1);

                if (index >= 4)
                    throw new Exception("Invalid Zone Index");

                // send this request to the HECETA_MON_ZONE_PROCESSOR ledger
                if (HecetaInfo.TheHeceta.MappingTempUsageToZoneIndex[ID] == 4)
                    LedgerAddress = 61;
                else
                    LedgerAddress = (byte)(106 + index);
            }
            else
                throw new Exception("Unhandled ItemId: " + IdOfItem);

            IHardwareCommandMessage messageRead;
            messageRead = new SmbusByteReadCommandMessage( HecetaInfo.TheHecetaSmbusAddress, LedgerAddress, hwResponse, exceptionContext);
            listOfMessages.Add(messageRead);

            return listOfMessages;
        }

        /// <summary>
        /// Converts a raw register byte back into a float, using the same id ranges as
        /// GetReadMessage. hardwareData must be a boxed byte; any other boxed type throws
        /// InvalidCastException on the unbox.
        /// </summary>
        public override float GetValueFromData(Object hardwareData)
        {
            float value;

            // Check IdOfItem is in the range of Fan Speed
            if (((int)IdOfItem >= (int)ItemId.Thermals_Controls_Fan_Speed_Controller_1_FanInput_1) && ((int)IdOfItem <= (int)ItemId.Thermals_Controls_Fan_Speed_Controller_3_FanInput_2))
            {
                // Fan speed, control and mode bytes all use the same plain byte-to-float
                // conversion, so this branch and the next differ only in which ids they accept.
                value = HecetaInfo.ConvertByteToFloat((byte)hardwareData);
            }
            // Check IdOfItem is in the range of Fan Control || Fan Mode
            else if ((((int)IdOfItem >= (int)ItemId.Thermals_Controls_Fan_Speed_Controller_1_Fan_1_Speed_Control) && ((int)IdOfItem <= (int)ItemId.Thermals_Controls_Fan_Speed_Controller_3_Fan_2_Speed_Control)) ||
                     (((int)IdOfItem >= (int)ItemId.Thermals_Controls_Fan_Mode_Controller_1_Fan_1) && ((int)IdOfItem <= (int)ItemId.Thermals_Controls_Fan_Mode_Controller_3_Fan_2)))
            {
                value = HecetaInfo.ConvertByteToFloat((byte)hardwareData);
            }
            // Check IdOfItem is in the range of Zone Temperatures || Zone Limit
            else if ((((int)IdOfItem >= (int)ItemId.Thermals_Monitor_Zone_1_Temperature_1) && ((int)IdOfItem <= (int)ItemId.Thermals_Monitor_Zone_Last_Temperature_1)) ||
                     (((int)IdOfItem >= (int)ItemId.Thermals_Monitor_Zone_1_Limit_1) && ((int)IdOfItem <= (int)ItemId.Thermals_Monitor_Zone_Last_Limit_1)))
            {
                // Temperatures and limits use a separate conversion whose second argument is true
                // only for the processor 1 and 2 temperature and limit items, and false for every
                // other zone.
                value = HecetaInfo.ConvertTemperatureByteToFloat((byte)hardwareData, (((IdOfItem == ItemId.Thermals_Monitor_Zone_Processor_1_Temperature_1) ||
                                                                                       (IdOfItem == ItemId.Thermals_Monitor_Zone_Processor_2_Temperature_1) ||
                                                                                       (IdOfItem == ItemId.Thermals_Monitor_Zone_Processor_1_Limit_1) ||
                                                                                       (IdOfItem == ItemId.Thermals_Monitor_Zone_Processor_2_Limit_1))));
            }
            else
                throw new Exception("Unhandled ItemId: " + IdOfItem);

            return value;
        }

        /// <summary>
        /// Copies the range, id and flags only; the current value is not passed to the new
        /// instance.
        /// </summary>
        public override object Clone()
        {
            return new HecetaDataContinuousNumeric(this.Minimum, this.Maximum, this.IdOfItem, this.IsValueWritable, this.IsRebootRequired);
        }

    }

    /// <summary>
    /// Adds writing to the monitored items: values can be applied to the same registers the base
    /// class reads, and a value saved in the disk store is reapplied at initialization. Commit is
    /// rejected.
    /// </summary>
    internal class HecetaDataContinuousNumericSetting : HecetaDataContinuousNumeric, ISettingItemData<float>
    {
        //Used to initialize the Heceta with the original OrMask if user changes the RPM
        //on other fans for an Andigilog device
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1504:ReviewMisleadingFieldNames")]
        public static byte[] m_OrMaskForAndigilog = new byte[3];
        public HecetaDataContinuousNumericSetting(float min, float max, ItemId item_id, bool value_writable, bool reboot_required)
            : base(min, max, item_id, value_writable, reboot_required)
        {
            for (byte ii = 0; ii < 3; ii++)
            {
                m_OrMaskForAndigilog[ii] = 0xFF;
            }
        }

        public override List<IHardwareCommandMessage> GetInitializationMessage(HardwareCommandResponse hwResponse, Object exceptionContext)
        {
            IComparable ValueAtBoot = IoC.Resolve<IDiskStoreDevice>().ReadCurrentValue(this.IdOfItem);
            List<IHardwareCommandMessage> listOfMessages;
            
            // A stored value must be a boxed float, because the cast below unboxes it; null means
            // there is nothing to restore, and an empty list is returned.
            if (ValueAtBoot != null)
            {
                //Call to 'GetApplyMessage' because the 'ValueAtBoot' is for current value and not default.
                listOfMessages = this.GetApplyMessage((float)ValueAtBoot, hwResponse, exceptionContext);
            }
            else
                listOfMessages = new List<IHardwareCommandMessage>();
            //The hardware Controller mode will be set, if supported, at the time the configuration is applied
            return listOfMessages;
        }


        /// <summary>
        /// Picks the register exactly as GetReadMessage does and converts the setting to a byte,
        /// the reverse direction of GetValueFromData. It then returns one SMBus read-modify-write
        /// of that register, passing OrMask and the converted byte; OrMask is 0xFF in every branch.
        /// </summary>
        public List<IHardwareCommandMessage> GetApplyMessage(float appliedSetting, HardwareCommandResponse hwResponse, Object exceptionContext)
        {
            List<IHardwareCommandMessage> listOfMessages;


            byte index; // to be used to compute the register address
            byte LedgerAddress;
            byte OrMask = 0xFF, FanSpeedByte = 0xFF;

            // Check IdOfItem is in the range of Fan Speeds
            if (((int)IdOfItem >= (int)ItemId.Thermals_Controls_Fan_Speed_Controller_1_FanInput_1) && ((int)IdOfItem <= (int)ItemId.Thermals_Controls_Fan_Speed_Controller_3_FanInput_2))
            {
                OrMask = 0xFF;
                FanSpeedByte = HecetaInfo.ConvertFloatToByte(appliedSetting);

                index = (byte)((int)IdOfItem - (int)ItemId.Thermals_Controls_Fan_Speed_Controller_1_FanInput_1 - 1);

                if (index >= 3)
                    throw new Exception("Invalid Fan Controller");

                // For the ANDIGILOG vendor, the converted byte is also recorded in the shared
                // static array at this controller's index; an apply to index 1 updates entry 1 as
                // seen by all instances.
                if (HecetaInfo.TheHecetaVendor == HecetaInfo.HecetaVendor.ANDIGILOG)
                {
                    m_OrMaskForAndigilog[index] = FanSpeedByte;
                }

                //This is a write to the FanSpeed Target Register
                LedgerAddress = (byte)(48 + index);
            }
            // Check IdOfItem is in the range of Fan Control
            else if (((int)IdOfItem >= (int)ItemId.Thermals_Controls_Fan_Speed_Controller_1_Fan_1_Speed_Control) && ((int)IdOfItem <= (int)ItemId.Thermals_Controls_Fan_Speed_Controller_3_Fan_2_Speed_Control))
            {
                OrMask = 0xFF;
                FanSpeedByte = HecetaInfo.ConvertFloatToByte(appliedSetting);

                index = (byte)((int)IdOfItem - (int)ItemId.Thermals_Controls_Fan_Speed_Controller_1_Fan_1_Speed_Control - 1);

                if (index >= 3)
                    throw new Exception("Invalid Fan Controller");

                LedgerAddress = (byte)(100 + index);
            }
            // Check IdOfItem is in the range of Fan Mode
            else if (((int)IdOfItem >= (int)ItemId.Thermals_Controls_Fan_Mode_Controller_1_Fan_1) && ((int)IdOfItem <= (int)ItemId.Thermals_Controls_Fan_Mode_Controller_3_Fan_2))
            {
                OrMask = 0xFF;
                FanSpeedByte = HecetaInfo.ConvertFloatToByte(appliedSetting);

                index = (byte)((int)IdOfItem - (int)ItemId.Thermals_Controls_Fan_Mode_Controller_1_Fan_1 - 1);

                if (index >= 3)
                    throw new Exception("Invalid Fan Controller");

                LedgerAddress = (byte)(56 + index);
            }// Check IdOfItem is in the range of Zone Temperatures
            else if (((int)IdOfItem >= (int)ItemId.Thermals_Monitor_Zone_1_Temperature_1) && ((int)IdOfItem <= (int)ItemId.Thermals_Monitor_Zone_Last_Temperature_1))
            {
                OrMask = 0xFF;
                // The byte encoding depends on this item's entry in RelativeTemperatureItems,
                // whereas the read path decides its conversion by whether the item is a processor
                // zone.
                FanSpeedByte = HecetaInfo.ConvertTemperatureFloatToByte(appliedSetting, HecetaInfo.TheHeceta.RelativeTemperatureItems[IdOfItem]);

                byte ID = (byte)((int)IdOfItem - (int)ItemId.Thermals_Monitor_Zone_1_Temperature_1);
                index = (byte)(HecetaInfo.TheHeceta.MappingTempUsageToZoneIndex[ID] - 1);

                if (index >= 4)
                    throw new Exception("Invalid Zone Index");

                // send this request to the HECETA_MON_ZONE_PROCESSOR ledger
                if (HecetaInfo.TheHeceta.MappingTempUsageToZoneIndex[ID] == 4)
                    LedgerAddress = 59;
                else
                    LedgerAddress = (byte)(103 + index);
            }// Check IdOfItem is in the range of Zone Limit
            else if (((int)IdOfItem >= (int)ItemId.Thermals_Monitor_Zone_1_Limit_1) && ((int)IdOfItem <= (int)ItemId.Thermals_Monitor_Zone_Last_Limit_1))
            {
                OrMask = 0xFF;
                FanSpeedByte = HecetaInfo.ConvertTemperatureFloatToByte(appliedSetting, HecetaInfo.TheHeceta.RelativeTemperatureItems[IdOfItem]);

                byte ID = (byte)((int)IdOfItem - (int)ItemId.Thermals_Monitor_Zone_1_Limit_1);
                index = (byte)(HecetaInfo.TheHeceta.MappingTempUsageToZoneIndex[ID] - 1);

                if (index >= 4)
                    throw new Exception("Invalid Zone Index");

                // send this request to the HECETA_MON_ZONE_PROCESSOR ledger
                if (HecetaInfo.TheHeceta.MappingTempUsageToZoneIndex[ID] == 4)
                    LedgerAddress = 61;
                else
                    LedgerAddress = (byte)(106 + index);
            }
            else
                throw new Exception("Unhandled ItemId: " + IdOfItem);

            listOfMessages = new List<IHardwareCommandMessage>();
            IHardwareCommandMessage messageWrite;
            messageWrite = new SmbusByteReadModifyWriteCommandMessage(HecetaInfo.TheHecetaSmbusAddress, LedgerAddress, OrMask, FanSpeedByte, hwResponse, exceptionContext);

            listOfMessages.Add(messageWrite);

            return listOfMessages;
        }

        /// <summary>
        /// Every value is rejected; both commit overloads end here and throw, so these settings can
        /// only be applied.
        /// </summary>
        public List<IHardwareCommandMessage> GetCommitMessage(float commitSetting, HardwareCommandResponse hwResponse, Object exceptionContext)
        {
            throw new Exception("Heceta does not support COMMIT messages.");
        }

        public List<IHardwareCommandMessage> GetCommitMessage(Object commitSetting, HardwareCommandResponse hwResponse, Object exceptionContext)
        {
            return GetCommitMessage((float)commitSetting, hwResponse, exceptionContext);
        }


        /// <summary>
        /// The untyped overload unboxes, so appliedSetting must be a boxed float; a boxed double or
        /// int throws InvalidCastException.
        /// </summary>
        public List<IHardwareCommandMessage> GetApplyMessage(Object appliedSetting, HardwareCommandResponse hwResponse, Object exceptionContext)
        {
            return GetApplyMessage((float)appliedSetting, hwResponse, exceptionContext);
        }

        /// <summary>
        /// Creating the new instance also resets the shared Andigilog byte array to 0xFF through
        /// the constructor.
        /// </summary>
        public override object Clone()
        {
            return new HecetaDataContinuousNumericSetting(this.Minimum, this.Maximum, this.IdOfItem, this.IsValueWritable, this.IsRebootRequired);
        }
    }
    #endregion 

    #region Discrete Classes

    #endregion 
}
