/*
 * Turns the two tachometer bytes fetched by HecetaDataMonitor.GetReadMessage into a fan speed in
 * RPM for the fan-status item ids. Construction and read-command generation are inherited from the
 * base class.
 */
using System;

using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.HardwareAbstraction;

namespace Intel.PerfTune.DeviceData
{
    class HecetaFanSpeedMonitor : HecetaDataMonitor<ushort>
    {
        public HecetaFanSpeedMonitor(ItemId item_id, ushort range_min, ushort range_max) :
            base(item_id, range_min, range_max)
        {
        }

        public HecetaFanSpeedMonitor(ItemId item_id, ushort range_min, ushort range_max,
                                    ushort normal_min, ushort normal_max, ushort warning_danger_low, ushort warning_danger_high)
            : base(item_id, range_min, range_max, normal_min, normal_max, warning_danger_low, warning_danger_high)
        {
        }

        // Decode TACH value into RPM
        public override ushort GetValueFromData(Object hardwareData)
        {
            if (IdOfItem >= ItemId.SPEC_HECETA_FAN_1_STAT_BIT_5 && IdOfItem <= ItemId.SPEC_HECETA_FAN_8_STAT_BIT_1_0)
            {
                // The raw data arrives as an array of two boxed bytes, with the LSB at element 0
                // and the MSB at element 1, in the same order as the two reads.
                object[] tachData = (object[])hardwareData;

                // Validity check
                if ((byte)tachData[0] == 0xFF && (byte)tachData[1] == 0xFF)
                {
                    // When both bytes are 0xFF, the method reports 0 RPM instead of converting the
                    // count.
                    return 0;
                }

                // The count is assembled from MSB and LSB and then halved. For example, LSB 0x10
                // and MSB 0x02 give 0x0210 = 528, which becomes 264 before the RPM conversion.
                ushort tachValue = (ushort)((((byte)tachData[1] << 8) | (byte)tachData[0]) / 2);

                return Intel.PerfTune.DeviceData.Thermals.HecetaInfo.ConvertFanTachDataToRPM(tachValue);
            }
            else
            {
                throw new Exception("Unhandled ItemId: " + IdOfItem.ToString());
            }
        }

        /// <summary>
        /// The clone carries over range, normal bounds and warning thresholds through the
        /// seven-argument constructor, the only one that accepts fan-status ids.
        /// </summary>
        public override Object Clone()
        {
            return new HecetaFanSpeedMonitor(IdOfItem, Minimum, Maximum, NormalMin, NormalMax,
                                                      LowWarningThreshold, HighWarningThreshold);
        }
    }
}
