/*
 * Builds SMBus read commands for Heceta temperature, voltage and fan-status readings, and serves
 * as the shared base for the monitor classes that decode the replies. The constructors accept only
 * item ids that fall inside the fixed ItemId ranges for temperatures, voltages and, with the
 * seven-argument form, fan status. GetReadMessage maps an accepted id to one or two byte reads at
 * HecetaInfo.TheHecetaSmbusAddress. The matching subclass's GetValueFromData then turns the
 * returned bytes into a value. Monitors need no setup traffic, and the base GetValueFromData and
 * Clone throw, so a concrete subclass has to supply both.
 */
using System;
using System.Collections.Generic;

using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.HardwareAbstraction;
using Intel.PerfTune.DeviceData.Thermals;

namespace Intel.PerfTune.DeviceData
{
    /// <summary>
    /// T must be a comparable value type. HecetaFanSpeedMonitor uses ushort for RPM, and
    /// HecetaTempVoltageMonitor uses float for temperatures and voltages.
    /// </summary>
    abstract class HecetaDataMonitor<T> : MonitorItemData<T> where T : struct, IComparable
    {
        /// <param name="item_id">Identification of this item.</param>
        /// <param name="range_min">Absolute minimum of the range of coordinated value pair</param>
        /// <param name="range_max">Absolute maximum of the range of coordinated value pair</param>
        public HecetaDataMonitor(ItemId item_id, T range_min, T range_max)
            : base(item_id, range_min, range_max)
        {
            // The nested ifs act as an AND: the exception fires only when the id lies outside the
            // temperature range and also outside the voltage range. This three-argument form does
            // not admit the fan-status range; the seven-argument constructor below does.
            if (item_id < ItemId.SPEC_HECETA_Call_FOR_HE_TEMP || item_id > ItemId.SPEC_HECETA_TEMP_24)
                if (item_id < ItemId.SPEC_HECETA_VDD_33_TRAY_BAY_1_5_TEMP || item_id > ItemId.SPEC_HECETA_POWER_GOOD_VDD_12)
            {
                throw new ArgumentException("item_id is not valid for this class: " + item_id.ToString(), "item_id");
            }
        }

        /// <param name="item_id">Identification of this item.</param>
        /// <param name="range_min">Absolute minimum of the range of coordinated value pair</param>
        /// <param name="range_max">Absolute maximum of the range of coordinated value pair</param>
        /// <param name="normal_min">Normal start of the range of coordinated value pair</param>
        /// <param name="normal_max">Normal end of the range of coordinated value pair</param>
        /// <param name="warning_danger_low">Warning start of the range of coordinated value pair</param>
        /// <param name="warning_danger_high">Warning end of the range of coordinated value pair</param>
        public HecetaDataMonitor(ItemId item_id, T range_min, T range_max, T normal_min, T normal_max,
                                 T warning_danger_low, T warning_danger_high)
            : base(item_id, range_min, range_max, normal_min, normal_max, warning_danger_low, warning_danger_high)
        {
            // An id is rejected only when it lies outside all three ranges: temperature, voltage
            // and fan status. The base constructor has already run with the same arguments before
            // this check.
            if (item_id < ItemId.SPEC_HECETA_Call_FOR_HE_TEMP || item_id > ItemId.SPEC_HECETA_TEMP_24)
                if (item_id < ItemId.SPEC_HECETA_VDD_33_TRAY_BAY_1_5_TEMP || item_id > ItemId.SPEC_HECETA_POWER_GOOD_VDD_12)
                    if (item_id < ItemId.SPEC_HECETA_FAN_1_STAT_BIT_5 || item_id > ItemId.SPEC_HECETA_FAN_8_STAT_BIT_1_0)
                    {
                        throw new ArgumentException("item_id is not valid for this class: " + item_id.ToString(), "item_id");
                    }
        }

        /// <summary>
        /// Monitors only read, so no registers are written before the first read, and an empty list
        /// is returned.
        /// </summary>
        public override List<IHardwareCommandMessage> GetInitializationMessage(HardwareCommandResponse hwResponse, object exceptionContext)
        {
            return new List<IHardwareCommandMessage>();
        }

        public override List<IHardwareCommandMessage> GetReadMessage(HardwareCommandResponse hwResponse,
                                                                     Object exceptionContext)
        {
            List<IHardwareCommandMessage> rv = new List<IHardwareCommandMessage>();

            // The branch is chosen by the id range. Each branch builds commands for its kind of
            // reading, and any id outside the three ranges falls through to the final throw.
            if (IdOfItem >= ItemId.SPEC_HECETA_FAN_1_STAT_BIT_5 && IdOfItem <= ItemId.SPEC_HECETA_FAN_8_STAT_BIT_1_0)
            {
                // The offset from FAN_1_STAT_BIT_5 indexes MappingFanUsageToFanIndex, which holds
                // 1-based fan numbers. Subtracting 1 gives the 0-based index used for register
                // arithmetic.
                byte fan_index = (byte)(HecetaInfo.TheHeceta.MappingFanUsageToFanIndex[(byte)(IdOfItem - ItemId.SPEC_HECETA_FAN_1_STAT_BIT_5)] - 1);
                // Each fan's tachometer uses two consecutive registers starting at
                // RegisterAddressFanTach1Lsb, so fan index 2 reads base+4 and then base+5. The
                // low-byte read is added first, and HecetaFanSpeedMonitor decodes element 0 as LSB
                // and element 1 as MSB.
                rv.Add(new SmbusByteReadCommandMessage(HecetaInfo.TheHecetaSmbusAddress,
                                                       (byte)((byte)HecetaInfo.Constants.RegisterAddressFanTach1Lsb + (byte)(fan_index * 2)),
                                                       hwResponse, exceptionContext));
                rv.Add(new SmbusByteReadCommandMessage(HecetaInfo.TheHecetaSmbusAddress,
                                                       (byte)((byte)HecetaInfo.Constants.RegisterAddressFanTach1Lsb + (byte)((fan_index * 2) + 1)),
                                                       hwResponse, exceptionContext));
            }
            else if (IdOfItem >= ItemId.SPEC_HECETA_Call_FOR_HE_TEMP && IdOfItem <= ItemId.SPEC_HECETA_TEMP_24)
            {
                // Temperature ids are offsets from Call_FOR_HE_TEMP. MappingTempUsageToZoneIndex
                // turns each offset into a 1-based zone number, and subtracting 1 makes it
                // 0-based.
                byte zone_index = (byte)(HecetaInfo.TheHeceta.MappingTempUsageToZoneIndex[(byte)(IdOfItem - ItemId.SPEC_HECETA_Call_FOR_HE_TEMP)] - 1);

                // Zones 1 to 3 have consecutive current-temperature registers, so zone index 2
                // reads Zone1CurrentTemp + 2. Any index of 3 or more reads the single
                // Zone4CurrentTemp register.
                if (zone_index < 3)
                {
                    rv.Add(new SmbusByteReadCommandMessage(HecetaInfo.TheHecetaSmbusAddress,
                                                           (byte)((byte)HecetaInfo.Constants.RegisterAddressZone1CurrentTemp + zone_index), hwResponse,
                                                           exceptionContext));
                }
                else
                {
                    rv.Add(new SmbusByteReadCommandMessage(HecetaInfo.TheHecetaSmbusAddress,
                                                           (byte)HecetaInfo.Constants.RegisterAddressZone4CurrentTemp, hwResponse, exceptionContext));
                }
            }
            else if (IdOfItem >= ItemId.SPEC_HECETA_VDD_33_TRAY_BAY_1_5_TEMP && IdOfItem <= ItemId.SPEC_HECETA_POWER_GOOD_VDD_12)
            {
                // Voltage ids are matched as fixed offsets from VDD_33_TRAY_BAY_1_5_TEMP. Each
                // listed offset reads exactly one register, and every other offset in the range
                // reaches the default and throws.
                switch (IdOfItem)
                {
                    case ItemId.SPEC_HECETA_VDD_33_TRAY_BAY_1_5_TEMP + 1:
                        rv.Add(new SmbusByteReadCommandMessage(HecetaInfo.TheHecetaSmbusAddress,
                                                               (byte)HecetaInfo.Constants.RegisterAddressVoltage_12, hwResponse, exceptionContext));
                        break;
                    case ItemId.SPEC_HECETA_VDD_33_TRAY_BAY_1_5_TEMP + 3:
                        rv.Add(new SmbusByteReadCommandMessage(HecetaInfo.TheHecetaSmbusAddress,
                                                               (byte)HecetaInfo.Constants.RegisterAddressVoltage_5_0, hwResponse, exceptionContext));
                        break;
                    case ItemId.SPEC_HECETA_VDD_33_TRAY_BAY_1_5_TEMP + 6:
                        rv.Add(new SmbusByteReadCommandMessage(HecetaInfo.TheHecetaSmbusAddress,
                                                               (byte)HecetaInfo.Constants.RegisterAddressVoltage_3_3, hwResponse, exceptionContext));
                        break;
                    case ItemId.SPEC_HECETA_VDD_33_TRAY_BAY_1_5_TEMP + 9:
                        rv.Add(new SmbusByteReadCommandMessage(HecetaInfo.TheHecetaSmbusAddress,
                                                               (byte)HecetaInfo.Constants.RegisterAddressVoltage_Vccp, hwResponse, exceptionContext));
                        break;
                    // Offsets 14 and 18 both read the Voltage_2_5 register.
                    case ItemId.SPEC_HECETA_VDD_33_TRAY_BAY_1_5_TEMP + 14:
                    case ItemId.SPEC_HECETA_VDD_33_TRAY_BAY_1_5_TEMP + 18:
                        rv.Add(new SmbusByteReadCommandMessage(HecetaInfo.TheHecetaSmbusAddress,
                                                               (byte)HecetaInfo.Constants.RegisterAddressVoltage_2_5, hwResponse, exceptionContext));
                        break;
                    // Offset 17 depends on the detected vendor. Only ONSEMI parts get the
                    // Voltage_Uncore read; other vendors throw instead of returning an empty list.
                    case ItemId.SPEC_HECETA_VDD_33_TRAY_BAY_1_5_TEMP + 17:
                        if (HecetaInfo.TheHecetaVendor == HecetaInfo.HecetaVendor.ONSEMI)
                        {
                            rv.Add(new SmbusByteReadCommandMessage(HecetaInfo.TheHecetaSmbusAddress,
                                                                   (byte)HecetaInfo.Constants.RegisterAddressVoltage_Uncore, hwResponse,
                                                                   exceptionContext));
                        }
                        else
                        {
                            throw new Exception(IdOfItem.ToString() + " is not handled for non-OnSemi Heceta parts");
                        }
                        break;
                    default:
                        throw new Exception("Unhandled ItemId: " + IdOfItem.ToString());
                }
            }
            else
            {
                // Ids accepted by either constructor always land in one of the three branches
                // above.
                throw new Exception("Unhandled ItemId: " + IdOfItem.ToString());
            }

            return rv;
        }

        /// <summary>
        /// Decoding depends on whether the reading is a fan, temperature or voltage, so each
        /// subclass overrides this method; the base version always throws.
        /// </summary>
        public override T GetValueFromData(Object hardwareData)
        {
            throw new Exception("GetValueFromData() must be overridden");
        }

        /// <summary>
        /// Each subclass must rebuild itself with its own constructor, so the base Clone only
        /// throws.
        /// </summary>
        public override Object Clone()
        {
            throw new Exception("Clone() must be overridden");
        }
    }
}
