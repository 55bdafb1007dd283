/*
 * Decodes single-byte Heceta temperature and voltage readings into floats, leaving the scaling to
 * HecetaInfo. For these ids the inherited GetReadMessage issues one byte read, and construction is
 * also inherited from HecetaDataMonitor.
 */
using System;

using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.HardwareAbstraction;
using Intel.PerfTune.DeviceData.Thermals;

namespace Intel.PerfTune.DeviceData
{
    class HecetaTempVoltageMonitor : HecetaDataMonitor<float>
    {
        public HecetaTempVoltageMonitor(ItemId item_id, float range_min, float range_max) :
            base(item_id, range_min, range_max)
        {
        }

        public HecetaTempVoltageMonitor(ItemId item_id, float range_min, float range_max,
                                        float normal_min, float normal_max, float warning_danger_low, float warning_danger_high)
            : base(item_id, range_min, range_max, normal_min, normal_max, warning_danger_low, warning_danger_high)
        {
        }

        public override float GetValueFromData(Object hardwareData)
        {
            float value;

            if (IdOfItem >= ItemId.SPEC_HECETA_Call_FOR_HE_TEMP && IdOfItem <= ItemId.SPEC_HECETA_TEMP_24)
            {
                // Only TEMP_1 and TEMP_2 are decoded as signed bytes; every other temperature id
                // is treated as unsigned.
                bool is_signed = (int)IdOfItem == (int)ItemId.SPEC_HECETA_TEMP_2 || 
                    (int)IdOfItem == (int)ItemId.SPEC_HECETA_TEMP_1;

                value = HecetaInfo.ConvertTemperatureByteToFloat((byte)hardwareData, is_signed);
            }
            else if (IdOfItem >= ItemId.SPEC_HECETA_VDD_33_TRAY_BAY_1_5_TEMP && IdOfItem <= ItemId.SPEC_HECETA_POWER_GOOD_VDD_12)
            {
                // Unlike temperatures, the voltage conversion is given the item id together with
                // the raw byte.
                value = HecetaInfo.ConvertVoltageByteToFloat(IdOfItem, (byte)hardwareData);
            }
            else
            {
                throw new Exception("Unhandled ItemId: " + IdOfItem.ToString());
            }

            return value;
        }

        /// <summary>
        /// The clone copies range, normal bounds and warning thresholds through the seven-argument
        /// constructor, which accepts the same id ranges as the original.
        /// </summary>
        public override Object Clone()
        {
            return new HecetaTempVoltageMonitor(IdOfItem, Minimum, Maximum, NormalMin, NormalMax,
                                                      LowWarningThreshold, HighWarningThreshold);
        }
    }
}
