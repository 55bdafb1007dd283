/*
 * Keeps per-item thermal metadata tables and helpers that fill them. The fan controller helpers
 * build a duty-cycle range for one controller index from m_Config. They use the defaults when the
 * controller has no mapped fans, and otherwise take the largest configured limits over its fans.
 * The helpers then register that range, marked writable and needing no reboot, under each setting
 * id offset by the index. The temperature helpers turn a usage index into default non-critical,
 * critical and non-recoverable thresholds, and turn those into range, normal and warning limits.
 * m_Config must be set before any fan controller helper runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Config;

namespace Intel.PerfTune.DeviceData.Thermals
{
    class BaseThermalInfo
    {
        /// <summary>
        /// Maps a fan controller index to the fan ids it drives. A missing or empty entry makes
        /// _EnableFanController use the configured default duty cycle.
        /// </summary>
        public readonly IDictionary<byte, byte[]> MappingFanControllerToFans = new Dictionary<byte, byte[]>();

        /// <summary>
        /// Filled only through _AddRange, which uses Dictionary.Add, so registering the same ItemId
        /// twice throws ArgumentException.
        /// </summary>
        public readonly IDictionary<ItemId, IRange> Ranges = new Dictionary<ItemId, IRange>();
        public readonly IDictionary<ItemId, bool> IsWritable = new Dictionary<ItemId, bool>();
        public readonly IDictionary<ItemId, bool> RebootRequired = new Dictionary<ItemId, bool>();

        public readonly IDictionary<ItemId, bool> IsRelativeTemp = new Dictionary<ItemId, bool>();
        public readonly Dictionary<TempUsagesSensors, float> NormalMaxTemps = new Dictionary<TempUsagesSensors, float>();

        protected ManualTuneConfig m_Config;
        protected object m_Lock = new object();

        /// <summary>
        /// Both bounds are inclusive, so an id equal to min_id or max_id is accepted. An id outside
        /// the bounds throws before Ranges is touched, which leaves the table unchanged.
        /// </summary>
        protected void _AddRange(ItemId id, IRange range, ItemId min_id, ItemId max_id)
        {
            if (id < min_id)
            {
                throw new System.ArgumentException("id must be within [min_id,max_id]");
            }

            if (id > max_id) 
            {
                throw new System.ArgumentException("id must be within [min_id,max_id]");
            }

            this.Ranges.Add(id, range);
        }

        /// <summary>
        /// The range is added first, so a bad or duplicate id throws from _AddRange before
        /// IsWritable or RebootRequired gain an entry.
        /// </summary>
        protected void _EnableFanController(ItemId id, MonitorRange<float> range)
        {
            _AddRange(id, range, ItemId.FanControl1, ItemId.FanControlMax);
            IsWritable.Add(id, true);
            RebootRequired.Add(id, false);
        }

        /// <summary>
        /// The index i is added to each base id in fan_controller_settings, so the settings for
        /// controller 2 are registered at base + 2, all sharing one range object.
        /// </summary>
        protected void _EnableFanController(byte i, IEnumerable<ItemId> fan_controller_settings)
        {
            // Both start at 0 and only ever grow in the loop, so a negative configured limit still
            // yields at least 0.
            float dutymin = 0;
            float dutymax = 0;
            
            if (!MappingFanControllerToFans.ContainsKey(i) || MappingFanControllerToFans[i].Length == 0)
            {
                dutymin = m_Config.DefaultFanControllerDutyCycleMin;
                dutymax = m_Config.DefaultFanControllerDutyCycleMax;
            }
            else
            {
                // The limits are looked up by the controller index i on every pass, and each pass
                // keeps the larger of the current and new values. The result is the largest lower
                // and upper limit seen.
                foreach (byte fanid in MappingFanControllerToFans[i])
                {
                    float? dmin, dmax;

                    if (!m_Config.FanControllerLimits.ContainsKey(i))
                    {
                        dmin = m_Config.DefaultFanControllerDutyCycleMin;
                        dmax = m_Config.DefaultFanControllerDutyCycleMax;
                    }
                    else
                    {
                        IDictionary<Config.HardwareConfiguration.Limits, float?> l = m_Config.FanControllerLimits[i];

                        // A missing key falls back to the default. A key that is present with a
                        // null value makes dmin.Value below throw InvalidOperationException.
                        dmin = l.ContainsKey(Config.HardwareConfiguration.Limits.LowerLimit) ?
                                m_Config.FanControllerLimits[i][Config.HardwareConfiguration.Limits.LowerLimit] :
                                (float?)m_Config.DefaultFanControllerDutyCycleMin;

                        dmax = l.ContainsKey(Config.HardwareConfiguration.Limits.UpperLimit) ?
                                m_Config.FanControllerLimits[i][Config.HardwareConfiguration.Limits.UpperLimit] :
                                (float?)m_Config.DefaultFanControllerDutyCycleMax;
                    }

                    // Example: a configured lower limit of 20 and upper limit of 80 give dutymin
                    // 20 and dutymax 80 after the first pass.
                    dutymin = dmin.Value > dutymin ? dmin.Value : dutymin;
                    dutymax = dmax.Value > dutymax ? dmax.Value : dutymax;
                }
            }

            // Only the low end of dutymin and the high end of dutymax are clamped, keeping the
            // range inside 0..100 percent.
            if (dutymin < 0f) dutymin = 0f;
            if (dutymax > 100f) dutymax = 100f;

            MonitorRange<float> range = new MonitorRange<float>(dutymin, dutymax);

            foreach (ItemId f in fan_controller_settings)
            {
                _EnableFanController(f + i, range);
            }
        }

        protected enum _Thresholds : int
        { 
            NormalMax, NormalMin, RangeMax, RangeMinLWarning, HWarning, Nominal,
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        protected void _GetTempDefaults(byte tempusage, out float noncrit, out float crit, out float nre)
        {
            // The usage byte is an offset from TempSensorInternalUsageSlot0, and the sum is
            // matched against named sensor ids. In every case noncrit < crit < nre, and the three
            // values are 10 apart or 5 apart.
            switch (ItemId.TempSensorInternalUsageSlot0 + tempusage)
            {
                case ItemId.TempSensorBoard:
                case ItemId.TempSensorInternalUsageSlot21:
                case ItemId.TempSensorInternalUsageSlot22:
                case ItemId.TempSensorInternalUsageSlot23:
                    noncrit = 85;
                    crit = 95;
                    nre = 105;
                    break;
                case ItemId.TempSensorSkinVmax:
                    noncrit = 85;
                    crit = 95;
                    nre = 105;
                    break;
                case ItemId.TempSensorFan:
                    noncrit = 100;
                    crit = 110;
                    nre = 120;
                    break;
                case ItemId.TempSensorGenuinexTJMax:
                    noncrit = 80;
                    crit = 90;
                    nre = 100;
                    break;
                case ItemId.TempSensorPackage:
                    noncrit = 85;
                    crit = 95;
                    nre = 105;
                    break;
                case ItemId.TempSensorDIMM0:
                case ItemId.TempSensorInternalUsageSlot24:
                case ItemId.TempSensorInternalUsageSlot25:
                case ItemId.TempSensorInternalUsageSlot26:
                case ItemId.TempSensorInternalUsageSlot27:
                case ItemId.TempSensorInternalUsageSlot28:
                case ItemId.TempSensorInternalUsageSlot29:
                case ItemId.TempSensorInternalUsageSlot30:
                    noncrit = 65;
                    crit = 75;
                    nre = 85;
                    break;
                case ItemId.TempSensorI2CInternalSensor:
                    noncrit = 80;
                    crit = 90;
                    nre = 100;
                    break;
                case ItemId.TempSensorGPU:
                case ItemId.TempSensorInternalUsageSlot31:
                case ItemId.TempSensorInternalUsageSlot32:
                case ItemId.TempSensorInternalUsageSlot33:
                    noncrit = 65;
                    crit = 75;
                    nre = 85;
                    break;
                case ItemId.TempSensorPCH:
                    noncrit = 65;
                    crit = 75;
                    nre = 85;
                    break;
                case ItemId.TempSensorSkinT1:
                    noncrit = 50;
                    crit = 55;
                    nre = 60;
                    break;
                case ItemId.TempSensorSaPostmem_Margin_SA:
                    noncrit = 80;
                    crit = 85;
                    nre = 90;
                    break;
                case ItemId.TempSensorSkinT2:
                    noncrit = 50;
                    crit = 55;
                    nre = 60;
                    break;
                case ItemId.TempSensorSkin2T1:
                    noncrit = 50;
                    crit = 55;
                    nre = 60;
                    break;
                case ItemId.TempSensorSaPage_Temp0:
                    noncrit = 70;
                    crit = 80;
                    nre = 90;
                    break;
                case ItemId.TempSensorSaPage_Temp1:
                    noncrit = 70;
                    crit = 80;
                    nre = 90;
                    break;
                case ItemId.TempSensorGTSAPPMFE_SA:
                    noncrit = 85;
                    crit = 95;
                    nre = 105;
                    break;
                case ItemId.TempSensorSkin2T2:
                    noncrit = 50;
                    crit = 55;
                    nre = 60;
                    break;
                case ItemId.TempSensorSaRmtTempDDR_TS0:
                    noncrit = 70;
                    crit = 80;
                    nre = 90;
                    break;
                case ItemId.TempSensorSaRmtTempDDR_TS1:
                    noncrit = 70;
                    crit = 80;
                    nre = 90;
                    break;
                case ItemId.TempSensorSaRmtTempDDR_3_2_TS1:
                    noncrit = 100;
                    crit = 110;
                    nre = 120;
                    break;
                case ItemId.TempSensorPcieM2_2280_SSD:
                    noncrit = 65;
                    crit = 75;
                    nre = 85;
                    break;
                default:
                    // Any usage without listed defaults throws, so callers may pass only usages
                    // covered by the cases above.
                    throw new Exception("Invalid ItemId. Can't process temperature defaults");
            }
        }

        /// <summary>
        /// nre, crit and noncrit feed the limits directly, and nominal is kept only if it lies in
        /// the middle third of the normal band. Example with normal_min null, relative false,
        /// nominal 50, noncrit 85, crit 95 and nre 105: nmin = 50, nmax = 85, hwt = 95, rmax = 127,
        /// rng ≈ 11.67. Since 50 &lt; 61.67, final_nominal becomes 67.5.
        /// </summary>
        protected void _GetTempLimits(byte temp_usage, float? normal_min, bool relative, float nominal, float noncrit, float crit, float nre, out float rmin, out float rmax, out float nmin, out float nmax, out float hwt, out float final_nominal)
        {
            rmin = -128;  // The lowest temperature supported

            //thermal sensor for nominal current expectes the nominal value to be in the middle of a range
            //so it sets expected manually
            nmin = normal_min.HasValue ? Math.Min(Math.Min(normal_min.Value, noncrit), nominal) : Math.Min(noncrit, nominal);  
            // Widening nmax to include nominal keeps nominal inside [nmin, nmax], just as nmin was
            // lowered to reach it.
            nmax = Math.Max(noncrit, nominal);
            // The hardware warning uses whichever of the critical and non-recoverable values is
            // lower.
            hwt = Math.Min(crit, nre);
            // A relative temperature is read against a reference, so its range tops out at 0.
            // Absolute readings may reach 127.
            rmax = relative ? 0 : 127;  // max temp is 127C for absolute
            float rng = (nmax - nmin) / 3;
            // When nmin equals nmax, rng is 0 and nominal equals both ends, so nominal is kept as
            // it is.
            final_nominal = (nominal >= nmin + rng) && (nominal <= nmax - rng) ? nominal : ((nmin + nmax) / 2);
        }
    }
}
