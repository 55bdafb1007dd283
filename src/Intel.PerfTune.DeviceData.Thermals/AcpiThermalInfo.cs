/*
 * Builds the monitoring ranges (min, max, nominal and warning limits) for fan speed, temperature
 * and voltage usages that an ACPI thermal device reports, and keeps one shared instance of them.
 * GetAcpiThermalInfo creates that instance lazily; the constructor stores the device in a static
 * field, settles on a configuration and calls _RefreshInfo. _RefreshInfo clears the inherited
 * collections under a lock and then fills them for fans, temperatures and voltages, in that order.
 * Each usage is probed through _IsDevicePresent, and its limits come either from a user-defined
 * config entry or from computed defaults. The class also fills lookup tables that map register
 * range codes to temperature spans, and offers conversions between duty-cycle bytes and
 * percentages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Intel.PerfTune.Config;
using Intel.PerfTune.CommonDefs;
using Intel.Utilities;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.DriverWrappers;

namespace Intel.PerfTune.DeviceData.Thermals
{
    /// <summary>
    /// Relies on members inherited from BaseThermalInfo (m_Lock, m_Config, Ranges, IsWritable,
    /// RebootRequired, _AddRange, _GetTempDefaults, _GetTempLimits); each refresh writes its
    /// results into those inherited collections.
    /// </summary>
    internal class AcpiThermalInfo : BaseThermalInfo
    {

        #region Enums
        /// <summary>
        /// Selects which device query _IsDevicePresent issues: temperature, voltage or fan data.
        /// </summary>
        public enum AcpiThermalDeviceEnumeration : byte
        {
            ENUM_ACPI_THERMAL_TEMPERATURE_DEVICES = 0, // maps to CpuDimm, SA, PCH, and Exhaust Temp usages
            ENUM_ACPI_THERMAL_VOLTAGE_DEVICES,
            ENUM_ACPI_THERMAL_FAN_DEVICES              // Fan speed and duty cycle since fans do not have usages
        }

        /// <summary>
        /// Register addresses, bit masks and limits stored as byte values. Several names share a
        /// value (RegisterAddressConfiguration and RegisterConfiguration are both 0x40;
        /// MaskZoneRANx and MaskReplaceLowerNibble are both 0xf0), so casting a byte back to this
        /// enum gives no unique name.
        /// </summary>
        public enum Constants : byte
        {
            MaxHecetaPwmCount = 3,
            MaxHecetaZones = 4,
            MaxPwmZoneAssociations = 3,
            MaxFanTachometerCount = 4,
            MaxVoltageMonitors = 5,
            VoltageMonitorOffset_2_5V = 0,
            VoltageMonitorOffset_Vccp = 1,
            VoltageMonitorOffset_3_3V = 2,
            VoltageMonitorOffset_5_0V = 3,
            VoltageMonitorOffset_12_V = 4,

            RegisterAddressPwmConfiguration = 0x5c,
            RegisterAddressLowHighVoltage = 0x44,
            RegisterAddressZone1LowHighTemp = 0x4e,
            RegisterAddressZone4LowHighTemp = 0x34,
            RegisterAddressZone4TempLimit = 0x3b,
            RegisterAddressZone4AbsTempLimit = 0x3d,
            RegisterAddressConfiguration = 0x40,
            RegisterAddressPwm1CurrentDutyCycle = 0x30,
            RegisterAddressPwm1MinDutyCycle = 0x64,
            RegisterAddressPwm1MaxDutyCycle = 0x38,
            RegisterAddressZone1MinTemp = 0x67,
            RegisterAddressZone1AbsTemp = 0x6a,
            RegisterAddressZone1TempRange = 0x5F,
            RegisterAddressFanTach1Lsb = 0x28,
            RegisterAddressZone1CurrentTemp = 0x25,
            NumTempMonitorsFromRegisterAddressZone1CurrentTemp = 3,
            RegisterAddressZone4CurrentTemp = 0x33,
            RegisterAddressVoltage_2_5 = 0x20,
            RegisterAddressVoltage_Vccp = 0x21,
            RegisterAddressVoltage_3_3 = 0x22,
            RegisterAddressVoltage_5_0 = 0x23,
            RegisterAddressVoltage_12 = 0x24,

            RegisterVersionStepping = 0x3F,
            RegisterConfiguration = 0x40,
            RegisterMinOffMode = 0x62,

            /// <summary>
            /// The masks and settings below are bit patterns; the binary form beside each shows
            /// which bits it touches.
            /// </summary>
            MaskPwmConfiguration = 0xE0,            // 1110 0000
            PwmConfigurationZone0 = 0x20,           // 0010 0000
            PwmConfigurationZone1 = 0x40,           // 0100 0000
            PwmConfigurationZone2 = 0x80,           // 1000 0000

            MaskZoneRANx = 0xf0,                    // 1111 0000
            MaskReplaceEntireByte = 0x00,           // 0000 0000
            MaskReplaceUpperNibble = 0x0f,          // 0000 1111
            MaskReplaceLowerNibble = 0xf0,          // 1111 0000

            VoltageByteMaximum = 0xFF,              // 1111 1111
            VoltageByteNominal = 0xC0,              // 1100 0000
            MaskPwmConfigZoneAlt = 0xe8,            // 1110 1000
            PwmAutoControlledByZone1 = 0x00,        // 0000 0000
            PwmAutoControlledByZone2 = 0x20,        // 0010 0000
            PwmAutoControlledByZone3 = 0x40,        // 0100 0000
            PwmOutputOnFull = 0x60,                 // 0110 0000
            PwmOff = 0x80,                          // 1000 0000
            PwmAutoControlledByZones23 = 0xa0,      // 1010 0000
            PwmAutoControlledByZones123 = 0xc0,     // 1100 0000
            PwmManualControl = 0xe0,                // 1110 0000
            PwmAutoControlledByZone4 = 0x08,        // 0000 1000
            PwmAutoControlledByZones1234 = 0x28,    // 0010 1000
            PwmAltFull1 = 0x48,                     // 0100 1000
            PwmAltFull2 = 0x68,                     // 0110 1000

            Pwm1MinMode = 0x20,                     // 0010 0000
            Pwm1OffMode = 0x00,                     // 0000 0000
            Pwm1MinOffModeMask = 0xdf,              // 1101 1111
            Pwm2MinMode = 0x40,                     // 0100 0000
            Pwm2OffMode = 0x00,                     // 0000 0000
            Pwm2MinOffModeMask = 0xbf,              // 1011 1111
            Pwm3MinMode = 0x80,                     // 1000 0000
            Pwm3OffMode = 0x00,                     // 0000 0000
            Pwm3MinOffModeMask = 0x7f,              // 0111 1111

            CpuZone = 0x01,
        }
        #endregion

        #region Consts
        public const int NumMicrosecondsPerSecond = 60000000;
        public const double FanTachPeriod = 11.111000;
        public const int FanTachPulses = 2;
        /// <summary>
        /// Inclusive upper bounds for the usage-id loops, which count from 1.
        /// </summary>
        private const byte MAX_TEMEPARTURE_USAGES = 35;
        private const byte MAX_VOLTAGE_USAGES = 20;
        private const byte MAX_FAN_USAGES = 20;

        #endregion

        #region Data
        /// <summary>
        /// Singleton slot set by GetAcpiThermalInfo; it stays null if construction threw.
        /// </summary>
        public static AcpiThermalInfo TheAcpiThermalInfo = null;
        /// <summary>
        /// Static so that the static _IsDevicePresent can query the device; the constructor must
        /// set it before _RefreshInfo runs any probe.
        /// </summary>
        private static IAcpiThermalDevice TheAcpiThermalDevice = null;
        #endregion

        #region Constructor
        /// <summary>
        /// A null config is replaced by a new ManualTuneConfig(false) so that later code can read
        /// m_Config without null checks. Any exception thrown during _RefreshInfo leaves the
        /// constructor and is caught in GetAcpiThermalInfo.
        /// </summary>
        private AcpiThermalInfo(ManualTuneConfig config, IAcpiThermalDevice AcpiThermalDevice)
        {
            TheAcpiThermalDevice = AcpiThermalDevice;
            if (config == null)
            {
                m_Config = new ManualTuneConfig(false);
            }
            else
            {
                m_Config = config;
            }
            _RefreshInfo();
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Rebuilds all ranges while holding m_Lock, so no reader sees a half-filled collection.
        /// The clears remove stale entries before the fan, temperature and voltage passes add fresh
        /// ones.
        /// </summary>
        private void _RefreshInfo()
        {
            lock (m_Lock)
            {
                Ranges.Clear();
                IsWritable.Clear();
                RebootRequired.Clear();
                _SetFanSpeedInfo();
                _SetTempInfo();
                _SetVoltageInfo();
            }
        }

        private void _SetFanSpeedInfo()
        {
            // Probes fan usage ids 1 through MAX_FAN_USAGES with device index 0, so a fan counts
            // as present as soon as its data array has at least one element.
            for (byte usageid = 1; usageid <= MAX_FAN_USAGES; usageid++)
            {
                bool isPresent = true;

                // _IsDevicePresent already returns false on failure; this outer catch also maps
                // any other exception to "not present", so one bad fan never stops the loop.
                try
                {
                    isPresent = _IsDevicePresent(usageid, AcpiThermalDeviceEnumeration.ENUM_ACPI_THERMAL_FAN_DEVICES, 0);
                }
                catch
                {
                    isPresent = false;
                }
                if (isPresent)
                {
                    FanUsages FanUsageid = (FanUsages)usageid;
                    UInt16 usageMax;

                    // A config entry counts only when its key exists and its value is non-null.
                    // Otherwise DefaultFanSpeedMax applies, so each present fan gets a range from
                    // 0 up to a configured or default maximum.
                    if (m_Config.MaxFanSpeeds.ContainsKey(FanUsageid) && m_Config.MaxFanSpeeds[FanUsageid] != null)
                    {
                        usageMax = (UInt16)m_Config.MaxFanSpeeds[FanUsageid];
                    }
                    else
                    {
                        usageMax = m_Config.DefaultFanSpeedMax;
                    }

                    // The item id is offset from FanSpeedUsageMin by the usage id, e.g. usage 3
                    // becomes FanSpeedUsageMin + 3. The last two arguments bound the fan item ids.
                    _AddRange(ItemId.FanSpeedUsageMin + usageid, new MonitorRange<UInt16>(0, usageMax),
                        ItemId.FanSpeedUsageMin, ItemId.FanSpeedUsageMax);

                }
            }
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private void _SetTempInfo()
        {
            // Walks temperature item ids TempUsageMin + 1 through TempUsageMin +
            // MAX_TEMEPARTURE_USAGES. The switch turns some item ids into a shared usage plus a
            // device index: the four zone items map to ZoneOneTemperatureUsage with indices 0 to
            // 3, the CPU DIMM items to the DIMM usage with 0 to 3, and the GPU items to Graphics
            // with 0 to 7.
            for (byte i = 1; i <= MAX_TEMEPARTURE_USAGES; i++)
            {
                byte usageid = i;
                byte deviceindex;
                switch (ItemId.TempUsageMin + i)
                {
                    case ItemId.TempZone1OnboardUsage:
                        usageid = (byte)TemperatureUsages.ZoneOneTemperatureUsage;
                        deviceindex = 0;
                        break;
                    case ItemId.TempZone2OffboardIn:
                        usageid = (byte)TemperatureUsages.ZoneOneTemperatureUsage;
                        deviceindex = 1;
                        break;
                    case ItemId.TempZone3ThermistorIn:
                        usageid = (byte)TemperatureUsages.ZoneOneTemperatureUsage;
                        deviceindex = 2;
                        break;
                    case ItemId.TempZone4ThermistorOut:
                        usageid = (byte)TemperatureUsages.ZoneOneTemperatureUsage;
                        deviceindex = 3;
                        break;
                    case ItemId.TempCpuDimm1:
                        usageid = (byte)TemperatureUsages.DualInlineMemoryModuleTemperatureUsage;
                        deviceindex = 0;
                        break;
                    case ItemId.TempCpuDimm2:
                        usageid = (byte)TemperatureUsages.DualInlineMemoryModuleTemperatureUsage;
                        deviceindex = 1;
                        break;
                    case ItemId.TempCpuDimm3:
                        usageid = (byte)TemperatureUsages.DualInlineMemoryModuleTemperatureUsage;
                        deviceindex = 2;
                        break;
                    case ItemId.TempCpuDimm4:
                        usageid = (byte)TemperatureUsages.DualInlineMemoryModuleTemperatureUsage;
                        deviceindex = 3;
                        break;
                    case ItemId.TempGpuId:
                        usageid = (byte)TemperatureUsages.Graphics;
                        deviceindex = 0;
                        break;
                    case ItemId.TempGpuDimm1:
                        usageid = (byte)TemperatureUsages.Graphics;
                        deviceindex = 1;
                        break;
                    case ItemId.TempGpuDimm2:
                        usageid = (byte)TemperatureUsages.Graphics;
                        deviceindex = 2;
                        break;
                    case ItemId.TempGpuDimm3:
                        usageid = (byte)TemperatureUsages.Graphics;
                        deviceindex = 3;
                        break;
                    case ItemId.TempGpuDimm4:
                        usageid = (byte)TemperatureUsages.Graphics;
                        deviceindex = 4;
                        break;
                    case ItemId.TempGpuDimm5:
                        usageid = (byte)TemperatureUsages.Graphics;
                        deviceindex = 5;
                        break;
                    case ItemId.TempGpuDimm6:
                        usageid = (byte)TemperatureUsages.Graphics;
                        deviceindex = 6;
                        break;
                    case ItemId.TempGpuDimm7:
                        usageid = (byte)TemperatureUsages.Graphics;
                        deviceindex = 7;
                        break;
                    // Any other item id keeps its loop counter as the usage id and probes device
                    // index 0.
                    default:
                        deviceindex = 0;
                        break;
                }


                bool isPresent = _IsDevicePresent(usageid, AcpiThermalDeviceEnumeration.ENUM_ACPI_THERMAL_TEMPERATURE_DEVICES, deviceindex);

                isPresent = true;

                if (isPresent)
                {
                    // Only item ids up to TempHeceta4AuxOut get a range, matching the upper bound
                    // passed to _AddRange below.
                    if (ItemId.TempUsageMin + i <= ItemId.TempHeceta4AuxOut) //hardcoded fix to avoid potential exception
                    {
                        float rMin;
                        float rMax;
                        float nMin;
                        float nMax;
                        float wMax;
                        string errmess = "";
                        bool relative = false;
                        UsageRangeData usrd = new UsageRangeData();
                        bool customuserangevalid = false;
                        // The config list is indexed by the mapped usage id minus one, so items
                        // that share a usage (for example TempCpuDimm1 to TempCpuDimm4) all read
                        // the same config entry. Usage ids past the end of the list skip the
                        // config lookup.
                        if (usageid <= m_Config.ConfigUsageTemperatureRangeList.Length)
                        {
                            usrd = m_Config.ConfigUsageTemperatureRangeList[usageid - 1];
                            // A config entry is used only when at least one of its fields is
                            // nonzero and it passes validation against the absolute limits, since
                            // relative is false here.
                            if (UsageRangeDataIsDefined(usrd) && TemperatureRangeDataIsValid(usrd, relative, ref errmess))
                                customuserangevalid = true;
                        }
                        if (customuserangevalid)
                        {
                            rMin = usrd.RangeMin;
                            rMax = usrd.RangeMax;
                            nMin = usrd.NominalMin;
                            nMax = usrd.NominalMax;
                            wMax = usrd.HighWarningThreshold;
                        }
                        else
                        {
                            float defMin = 0F;
                            float defNominalMax = 85F;
                            float defWarningMax = 95F;
                            float defCriticalMax = 105F;
                            float wMin = 0F;
                            float cMax;
                            // The out parameters overwrite the local defaults with the values for
                            // this usage, and _GetTempLimits then turns them into range, nominal
                            // and warning limits.
                            _GetTempDefaults(usageid, out defNominalMax, out defWarningMax, out defCriticalMax);
                            _GetTempLimits(usageid, (float?)wMin, relative, defMin, defNominalMax, defWarningMax, defCriticalMax, out rMin, out rMax, out nMin, out nMax, out wMax, out cMax);

                            UsageRangeData computedRange = new UsageRangeData();
                            computedRange.RangeMin = rMin;
                            computedRange.RangeMax = rMax;
                            computedRange.NominalMin = nMin;
                            computedRange.NominalMax = nMax;
                            computedRange.HighWarningThreshold = wMax;
                            errmess = "";
                            // A computed range that fails validation is only logged; the code
                            // below still adds it.
                            if (!TemperatureRangeDataIsValid(computedRange, relative, ref errmess))
                            {
                                string logMessage = string.Format("Error determining valid temperature range values for zone {0} - {1}", i.ToString(), errmess);
                                Exception rangeException = new Exception(errmess);
                                ExceptionHandling.Log(EventLogEntryType.Error, logMessage, rangeException, ExceptionHandling.DefaultAppName, ExceptionHandling.DefaultFileName);
                            }
                        }
                        // The low warning limit is set to rMin, so a temperature range has only a
                        // high warning threshold of its own.
                        _AddRange(ItemId.TempUsageMin + i, new MonitorRange<float>(rMin, rMax, nMin, nMax, rMin, wMax),
                            ItemId.TempUsageMin, ItemId.TempHeceta4AuxOut);
                    }
                }
            }

            // setup static Ranx Temp/Range values

            _AddRanxMapping(0x00, 2.0F);
            // Sixteen range codes, 0x00 to 0x0F, each mapped to a temperature span from 2.0 to
            // 80.0. Because _AddRanxMapping uses Dictionary.Add, these mappings can be filled only
            // once per instance, and _RefreshInfo does not clear them.
            _AddRanxMapping(0x01, 2.5F);
            _AddRanxMapping(0x02, 3.33F);
            _AddRanxMapping(0x03, 4.0F);
            _AddRanxMapping(0x04, 5.0F);
            _AddRanxMapping(0x05, 6.67F);
            _AddRanxMapping(0x06, 8.0F);
            _AddRanxMapping(0x07, 10.0F);
            _AddRanxMapping(0x08, 13.33F);
            _AddRanxMapping(0x09, 16.0F);
            _AddRanxMapping(0x0A, 20.0F);
            _AddRanxMapping(0x0B, 26.67F);
            _AddRanxMapping(0x0C, 32.0F);
            _AddRanxMapping(0x0D, 40.0F);
            _AddRanxMapping(0x0E, 53.33F);
            _AddRanxMapping(0x0F, 80.0F);
        }

        /// <summary>
        /// First checks the range ends against the relative or absolute limits from config; those
        /// messages are appended. It then checks the ordering RangeMin &lt;= NominalMin &lt;=
        /// NominalMax &lt;= HighWarningThreshold &lt;= RangeMax, with RangeMin &lt;= RangeMax as
        /// well. The ordering checks form an else-if chain and assign messageString instead of
        /// appending, so only the first ordering failure is reported and it replaces any earlier
        /// limit message. Example: 0, 10, 85, 95, 105 passes the ordering checks; a warning of 110
        /// with RangeMax 105 fails.
        /// </summary>
        private bool TemperatureRangeDataIsValid(UsageRangeData rangeData, bool relative, ref string messageString)
        {
            bool result = true;

            if (relative)
            {

                if (rangeData.RangeMin < m_Config.DefaultTempMonitorRelativeHecetaRangeMin)
                {
                    result = false;
                    messageString = messageString + string.Format("Range min ({0}) is less than range min limit ({1})",
                        rangeData.RangeMin.ToString(), m_Config.DefaultTempMonitorRelativeHecetaRangeMin.ToString());
                }

                if (rangeData.RangeMax > m_Config.DefaultTempMonitorRelativeHecetaRangeMax)
                {
                    result = false;
                    messageString = messageString + string.Format("Range max ({0}) is greater than range max limit ({1})",
                        rangeData.RangeMax.ToString(), m_Config.DefaultTempMonitorRelativeHecetaRangeMax.ToString());
                }
            }
            else
            {
                if (rangeData.RangeMin < m_Config.DefaultTempMonitorAbsoluteHecetaRangeMin)
                {
                    result = false;
                    messageString = messageString + string.Format("Range min ({0}) is less than range min limit ({1})",
                        rangeData.RangeMin.ToString(), m_Config.DefaultTempMonitorAbsoluteHecetaRangeMin.ToString());
                }

                if (rangeData.RangeMax > m_Config.DefaultTempMonitorAbsoluteHecetaRangeMax)
                {
                    result = false;
                    messageString = messageString + string.Format("Range max ({0}) is greater than range max limit ({1})",
                        rangeData.RangeMax.ToString(), m_Config.DefaultTempMonitorAbsoluteHecetaRangeMax.ToString());
                }
            }

            // Ordering is checked whatever the outcome of the limit checks above, so result can be
            // false for more than one reason while the message names only the ordering problem.
            if (rangeData.RangeMin > rangeData.RangeMax || rangeData.RangeMin > rangeData.NominalMin)
            {
                result = false;
                messageString = string.Format("Range min ({0}) not less than range max ({1}) and less than nominal min ({2})",
                    rangeData.RangeMin.ToString(), rangeData.RangeMax.ToString(), rangeData.NominalMin.ToString());
            }

            else if (rangeData.NominalMin > rangeData.NominalMax)
            {
                result = false;
                messageString = string.Format("Range nominal min ({0}) not less than nominal max ({1})",
                    rangeData.NominalMin.ToString(), rangeData.NominalMax.ToString());
            }

            else if (rangeData.NominalMax > rangeData.RangeMax)
            {
                result = false;
                messageString = string.Format("Range nominal max ({0}) not less than range max ({1})",
                    rangeData.NominalMax.ToString(), rangeData.RangeMax.ToString());
            }

            else if (rangeData.HighWarningThreshold < rangeData.NominalMax || rangeData.HighWarningThreshold > rangeData.RangeMax)
            {
                result = false;
                messageString = string.Format("Range high warning ({0}) not greater than nominal max ({1}) and less than range max ({2})",
                    rangeData.HighWarningThreshold.ToString(), rangeData.NominalMax.ToString(), rangeData.RangeMax.ToString());
            }

            return result;

        }

        /// <summary>
        /// A range counts as defined when any of its five fields is nonzero; an all-zero entry
        /// means no user setting.
        /// </summary>
        private bool UsageRangeDataIsDefined(UsageRangeData rangeData)
        {
            bool result = false;

            if (!rangeData.RangeMin.Equals(0.0F))
                result = true;
            else if (!rangeData.RangeMax.Equals(0.0F))
                result = true;
            else if (!rangeData.NominalMin.Equals(0.0F))
                result = true;
            else if (!rangeData.NominalMax.Equals(0.0F))
                result = true;
            else if (!rangeData.HighWarningThreshold.Equals(0.0F))
                result = true;

            return result;
        }


        /// <summary>
        /// Keeps the forward and reverse maps consistent and records the span in AllowedTempRanges.
        /// A repeated code or span makes Add throw.
        /// </summary>
        private void _AddRanxMapping(byte ranx, float range)
        {
            RanxToRange.Add(ranx, range);
            RangeToRanx.Add(range, ranx);
            AllowedTempRanges.Add(range, range);
        }

        /// <summary>
        /// Returns the nominal target for each voltage item; the four DIMM items all use 1.1. Any
        /// item not listed throws, so callers must pass only the items handled here.
        /// </summary>
        private static float _GetFloatTargetVoltage(ItemId id)
        {
            switch (id)
            {
                case ItemId.Voltage12V: return 12.0F;
                case ItemId.VoltageNeg12V: return -12.0F;
                case ItemId.Voltage5V: return 5.0F;
                case ItemId.Voltage5V2: return 5.0F;
                case ItemId.VoltageNeg5V: return -5.0F;
                case ItemId.Voltage3_3V: return 3.3F;
                case ItemId.Voltage2_5V: return 2.5F;
                case ItemId.Voltage1_5V: return 1.5F;
                case ItemId.VoltagePrimaryDIMM1_8V:
                case ItemId.VoltagePrimaryDIMM1_1V:
                case ItemId.VoltageDIMM2_5:
                case ItemId.VoltageDIMM0_75:
                    return 1.1F;
                case ItemId.VoltageCacheVCC: return 12.0F;
                case ItemId.VoltagePCH1_1V: return 1.05F;
                case ItemId.VoltagePCH3_3V: return 3.3F;
                case ItemId.VoltageVccio: return 1.5F;
                case ItemId.VoltageVccioDdrDll: return 1.15F;
                case ItemId.VoltageVccioDdrCkWl: return 1.1F;
                case ItemId.VoltageAtomCoreVcc: return 1.105F;
                default: throw new Exception("Invalid ItemId. Can't process Voltage defaults");
            }
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Maps the usage index i to a voltage item id and rejects ids outside Voltage12V to
        /// VoltageAtomCoreVcc before looking up the target voltage.
        /// </summary>
        private void _GetVoltageRanges(byte i, out float rmin, out float rmax, out float nmin, out float nmax, out float wlow, out float whigh)
        {
            ItemId id = (ItemId)((int)ItemId.VoltageUsageMin + i);
            if (id < ItemId.Voltage12V || id > ItemId.VoltageAtomCoreVcc)
                throw new ArgumentException("Unhandled voltage type");
            // determine target voltage
            float target = _GetFloatTargetVoltage(id);

            // get user defined or hardcoded defaults from config file
            UsageRangeData urd = new UsageRangeData();
            // A custom config entry needs only one nonzero field; unlike temperatures it is not
            // validated. Its RangeMin also serves as the low warning limit.
            bool customuserangevalid = false;
            if (i <= m_Config.ConfigUsageVoltageRangeList.Length)
            {
                urd = m_Config.ConfigUsageVoltageRangeList[i - 1];
                if (UsageRangeDataIsDefined(urd)) customuserangevalid = true;
            }
            if (customuserangevalid)
            {
                rmin = urd.RangeMin;
                rmax = urd.RangeMax;
                nmin = urd.NominalMin;
                nmax = urd.NominalMax;
                whigh = urd.HighWarningThreshold;
                wlow = urd.RangeMin;
                return;
            }

            // Positive targets take one of three rules. DIMM and PCH1_1V items get nominal limits
            // of target ± warning margin, a low warning at target minus (warning + critical), a
            // high warning from the silicon high-side margin, and range ends rounded to one
            // decimal. Vccio uses fixed values. Every other item gets ±5% for all three limit
            // pairs: 12.0 gives 11.4 and 12.6.
            if (target > 0)
            {
                // determine monitor margins using the target voltage and static constants
                if ((id == ItemId.VoltagePrimaryDIMM1_8V) || (id == ItemId.VoltagePrimaryDIMM1_1V) || (id == ItemId.VoltageDIMM2_5) || (id == ItemId.VoltageDIMM0_75) || (id == ItemId.VoltagePCH1_1V))
                {
                    // all these voltages use warning and critical
                    wlow = (target - target * (this.m_Config.DefaultVoltageWarningMargin + this.m_Config.DefaultVoltageCriticalMargin));
                    nmin = (target - target * this.m_Config.DefaultVoltageWarningMargin);
                    nmax = (target + target * this.m_Config.DefaultVoltageWarningMargin);
                    whigh = (target + target * this.m_Config.DefaultSiliconHighSideMargin);

                    // calculate the upper and lower safety limits depending on high or low range
                    rmin = (float)Math.Round((target - target * ((float)0.20f + this.m_Config.DefaultVoltageWarningMargin + this.m_Config.DefaultVoltageCriticalMargin)), 1, MidpointRounding.ToEven);
                    rmax = (float)Math.Round((target + target * ((float)0.50f + this.m_Config.DefaultVoltageWarningMargin + this.m_Config.DefaultVoltageCriticalMargin)), 1, MidpointRounding.ToEven);
                    return;

                }
                else if (id == ItemId.VoltageVccio)
                {
                    // Vccio keeps fixed limits instead of margins, and its low warning equals its
                    // nominal minimum of 1.45.
                    rmin = (float)1.4;
                    nmin = wlow = (float)1.45;
                    nmax = (float)1.7;
                    whigh = (float)1.8;
                    rmax = (float)1.9;
                    return;
                }
                else rmin = wlow = nmin = (target - target * (0.05f)); rmax = whigh = nmax = (target + target * 0.05f);
            }
            else
            {
                // For negative targets the same formulas are used with the signs swapped, so ±5%
                // of -12.0 gives rmin -12.6 and rmax -11.4. In the final else, the rmax assignment
                // sits outside that else but is reached only on that path, because every other
                // branch returns first.
                if ((id == ItemId.VoltagePrimaryDIMM1_8V) || (id == ItemId.VoltagePrimaryDIMM1_1V) || (id == ItemId.VoltageDIMM2_5) || (id == ItemId.VoltageDIMM0_75) || (id == ItemId.VoltagePCH1_1V))
                {
                    // all these voltages use warning and critical
                    wlow = (target + target * (this.m_Config.DefaultVoltageWarningMargin + this.m_Config.DefaultVoltageCriticalMargin));
                    nmin = (target + target * this.m_Config.DefaultVoltageWarningMargin);
                    nmax = (target - target * this.m_Config.DefaultVoltageWarningMargin);
                    whigh = (target - target * this.m_Config.DefaultSiliconHighSideMargin);

                    // calculate the upper and lower safety limits depending on high or low range
                    rmin = (float)Math.Round((target + target * ((float)0.20f + this.m_Config.DefaultVoltageWarningMargin + this.m_Config.DefaultVoltageCriticalMargin)), 1, MidpointRounding.ToEven);
                    rmax = (float)Math.Round((target - target * ((float)0.50f + this.m_Config.DefaultVoltageWarningMargin + this.m_Config.DefaultVoltageCriticalMargin)), 1, MidpointRounding.ToEven);
                    return;

                }
                else rmin = wlow = nmin = (target + target * (0.05f)); rmax = whigh = nmax = (target - target * 0.05f);
            }
        }


        private void _SetVoltageInfo()
        {
            // Voltage usage ids 1 through MAX_VOLTAGE_USAGES are probed at device index 0. For a
            // present usage whose item id has no target, _GetVoltageRanges throws; that exception
            // leaves the constructor, and GetAcpiThermalInfo logs it and returns null.
            for (byte i = 1; i <= MAX_VOLTAGE_USAGES; i++)
            {
                bool isPresent = _IsDevicePresent(i, AcpiThermalDeviceEnumeration.ENUM_ACPI_THERMAL_VOLTAGE_DEVICES, 0);

                if (isPresent)
                {
                    float rmin;
                    float rmax;
                    float wlow;
                    float whigh;
                    float nmin;
                    float nmax;
                    _GetVoltageRanges(i, out rmin, out rmax, out nmin, out nmax, out wlow, out whigh);
                    // Unlike temperatures, voltages carry separate low and high warning limits
                    // taken from _GetVoltageRanges.
                    _AddRange(ItemId.VoltageUsageMin + i, new MonitorRange<float>(rmin, rmax, nmin, nmax, wlow, whigh),
                        ItemId.VoltageUsageMin, ItemId.VoltageAtomCoreVcc);
                }

            }
        }

        #endregion

        #region Public Static Methods
        /// <summary>
        /// Queries the device for the array that matches the enumeration type. A usage is present
        /// when that array is non-null and has more than deviceindex elements: a two-element array
        /// makes index 1 present and index 2 absent. Any exception from the device yields false.
        /// </summary>
        public static bool _IsDevicePresent(uint usageid, AcpiThermalDeviceEnumeration EnumerationType, int deviceindex)
        {
            bool ret = false;

            try
            {

                switch ((AcpiThermalDeviceEnumeration)EnumerationType)
                {
                    case AcpiThermalDeviceEnumeration.ENUM_ACPI_THERMAL_TEMPERATURE_DEVICES:
                        {
                            Array outdataarray = null;
                            TheAcpiThermalDevice.GetTemperatureDeviceData(usageid, out outdataarray);
                            if ((outdataarray != null) && (outdataarray.Length > deviceindex))
                            {
                                ret = true;
                            }
                            else if (usageid == (uint)TemperatureUsages.ExhaustFanSpeedUsage)
                            {
                                break;
                            }

                        }
                        break;
                    case AcpiThermalDeviceEnumeration.ENUM_ACPI_THERMAL_VOLTAGE_DEVICES:
                        {
                            Array outdataarray = null;
                            TheAcpiThermalDevice.GetVoltageDeviceData(usageid, out outdataarray);
                            if ((outdataarray != null) && (outdataarray.Length > deviceindex))
                            {
                                ret = true;
                            }
                        }
                        break;
                    case AcpiThermalDeviceEnumeration.ENUM_ACPI_THERMAL_FAN_DEVICES:
                        {
                            Array outdataarray = null;
                            TheAcpiThermalDevice.GetFanDeviceData(usageid, out outdataarray);
                            if ((outdataarray != null) && (outdataarray.Length > deviceindex))
                            {
                                ret = true;
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
            catch
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Creates the instance on the first call only; later calls return it and ignore their
        /// arguments. If construction throws, the error is logged, null is returned, and the next
        /// call tries again.
        /// </summary>
        public static AcpiThermalInfo GetAcpiThermalInfo(ManualTuneConfig config, IAcpiThermalDevice TheAcpiThermalDevice)
        {
            if (TheAcpiThermalInfo == null)
            {
                try
                {
                    TheAcpiThermalInfo = new AcpiThermalInfo(config, TheAcpiThermalDevice);

                }
                catch (Exception ex)
                {
                    LoggerBase<Logger>.TraceError("Issues detected during ACPI thermal initialization");
                    LoggerBase<Logger>.TraceError(ex.ToString());
                    TheAcpiThermalInfo = null;
                }
            }
            return TheAcpiThermalInfo;
        }
        #endregion

        /// <summary>
        /// Keeps the byte's numeric value unchanged, so results run from 0 to 255.
        /// </summary>
        public static float ConvertTemperatureByteToFloat(byte temperature)
        {
            return ((float)temperature);
        }

        /// <summary>
        /// Scales 0 to 255 onto 0 to 100 and rounds: 128 gives 50.196, then 50.
        /// </summary>
        public static float ConvertByteToFloat(byte dutyCycle)
        {
            return (float)Math.Round(((double)dutyCycle / (double)255 * 100.0));
        }

        /// <summary>
        /// Scales 0 to 100 onto 0 to 255 and truncates through the byte cast: 50 gives 127.5, then
        /// 127. A round trip is therefore lossy (128 → 50 → 127).
        /// </summary>
        public static byte ConvertFloatToByte(float dutyCycle)
        {
            return (byte)(dutyCycle / 100 * 255);
        }


        #region Readonly Lookup Tables

        // maps FanController RegisterAddress to temperature usages
        // ex. PWM1 ramps based on Zone1 which contains temperature UsageIds <Txx, Txx, and Txx>
        public readonly IDictionary<byte, byte[]> MappingFanControllerToTempUsages = new Dictionary<byte, byte[]>();

        // this maps from PWM controller register to the ACPI method call returning fan mode
        // note that if fan mode automatic is not defined in the table, it is disabled (ex PWM3)
        public readonly IDictionary<byte, byte> MappingFanControllerToAutoModeSetting = new Dictionary<byte, byte>();

        // this maps from the fan usage to the hardware ACPI method getter
        public readonly IDictionary<byte, byte> MappingFanUsageToFanIndex = new Dictionary<byte, byte>();

        // heceta range maps - global across sensors
        public readonly IDictionary<byte, float> RanxToRange = new Dictionary<byte, float>();
        /// <summary>
        /// Reverse of RanxToRange. Its float keys must match exactly, so a lookup needs the same
        /// float literal, such as 3.33F.
        /// </summary>
        public readonly IDictionary<float, byte> RangeToRanx = new Dictionary<float, byte>();

        /// <summary>
        /// Keys and values are both the span, and sorting by key keeps the allowed spans in
        /// ascending order from 2.0 to 80.0.
        /// </summary>
        public readonly SortedList<float, float> AllowedTempRanges = new SortedList<float, float>();
        public readonly SortedList<float, ThermalControlMode> AllowedOperatingModes = new SortedList<float, ThermalControlMode>(); // frequency min and operating mode (best_efficiency, etc.)
        public readonly SortedList<ItemId, List<bool>> AllowedOffModes = new SortedList<ItemId, List<bool>>(); // AutoFan 1,2,3 and corresp OffMode booleans

        // thermal zone map lookups
        public readonly IDictionary<byte, byte> MappingTempUsageToZoneIndex = new Dictionary<byte, byte>();
        public readonly IDictionary<byte, byte> MappingZoneIndexToTempUsage = new Dictionary<byte, byte>();

        #endregion
    }
}
