/*
 * Finds a hardware monitor chip on the SMBus and builds the ranges, writability flags and lookup
 * maps that describe its fan controllers, fan tachometers, temperature zones and voltage monitors.
 * GetHecetaInfo creates the single shared instance. The constructor resolves the SMBus and BIOS
 * table services, publishes the instance in TheHeceta and calls _RefreshInfo, which probes the
 * chip and then runs the state, fan controller, fan speed, temperature and voltage steps in that
 * order. Earlier steps fill the PECI flags, vendor and fan and zone maps that later steps read.
 * Any failure surfaces as DeviceNotPresentException, and GetHecetaInfo logs it and returns null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Serialization;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Config;
using Intel.PerfTune.DriverWrappers;
using Intel.PerfTune.HardwareAbstraction.Properties;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.ServerUtilities.ProcessorDetails;
using Intel.PlatformDetection;
using Intel.Utilities;

namespace Intel.PerfTune.DeviceData.Thermals
{
    /// <summary>
    /// Used as a process-wide singleton: the constructor refuses to run while TheHeceta is set, and
    /// the static temperature converters read the PECI flag through TheHeceta, so an instance must
    /// exist before they are called.
    /// </summary>
    class HecetaInfo : BaseThermalInfo
    {
        // This section  contains the enumerations that would make it impossible to imbed literals in the code and would
        // be much easier to figure out from a developer's perspective than unrelated sets of named constants

        public enum Constants : byte
        {
            //size constants:
            MaxHecetaPwmCount = 3,
            /// <summary>
            /// Zones are numbered 1..MaxHecetaZones and PWMs 1..MaxHecetaPwmCount in the loops
            /// below, while voltage monitor offsets run from 0 to MaxVoltageMonitors - 1.
            /// </summary>
            MaxHecetaZones = 4,
            MaxPwmZoneAssociations = 3,
            MaxFanTachometerCount = 4,
            MaxVoltageMonitors = 6,

            // Voltage Monitor Offsets
            VoltageMonitorOffset_2_5V = 0,
            VoltageMonitorOffset_Vccp = 1,
            VoltageMonitorOffset_3_3V = 2,
            VoltageMonitorOffset_5_0V = 3,
            VoltageMonitorOffset_12_V = 4,
            VoltageMonitorOffset_Uncore = 5,

            // phase 1 initialization register constants
            RegisterAddressPwmConfiguration = 0x5C,
            RegisterAddressLowHighVoltage = 0x44,
            RegisterAddressZone1LowHighTemp = 0x4E,
            RegisterAddressZone4LowHighTemp = 0x34,
            RegisterAddressZone4TempLimit = 0x3B,
            RegisterAddressZone4AbsTempLimit = 0x3D,
            RegisterAddressConfiguration = 0x40,

            // phase 2 initialization register constants
            RegisterAddressPwm1CurrentDutyCycle = 0x30,
            RegisterAddressPwm1MinDutyCycle = 0x64,
            RegisterAddressPwm1MaxDutyCycle = 0x38,
            RegisterAddressZone1MinTemp = 0x67,
            /// <summary>
            /// Several names share one value (0x3B, 0x3C and 0x3D each appear twice), which enums
            /// allow. The code mostly casts these members to byte, so aliased names address the
            /// same register.
            /// </summary>
            RegisterAddressPeciMinTemp = 0x3B,
            RegisterAddressZone1AbsTemp = 0x6A,
            RegisterAddressPeciAbsTemp = 0x3D,
            RegisterAddressZone1TempRange = 0x5F,
            RegisterAddressZone4TempRange = 0x3C,
            RegisterAddressPeciTempRange = 0x3C,
            RegisterAddressFanTach1Lsb = 0x28,

            // normal operations register constants
            RegisterAddressZone1CurrentTemp = 0x25,
            NumTempMonitorsFromRegisterAddressZone1CurrentTemp = 0x03,
            RegisterAddressZone4CurrentTemp = 0x33,
            RegisterAddressVoltage_2_5 = 0x20,
            RegisterAddressVoltage_Vccp = 0x21,
            RegisterAddressVoltage_3_3 = 0x22,
            RegisterAddressVoltage_5_0 = 0x23,
            RegisterAddressVoltage_12 = 0x24,
            RegisterAddressVoltage_Uncore = 0x1E,
            RegisterAddressVendorId = 0x3E,
            RegisterPeciConfiguration = 0x36,
            RegisterVersionStepping = 0x3F,

            // Batch enable constants
            RegisterConfiguration = 0x40,
            RegisterMinOffMode = 0x62,
            PeciConfigurationReplaceBitMask = 0x10,
            PeciConfigurationReplaceMode = 0x10,
            /// <summary>
            /// 0xE8 keeps bits 7, 6, 5 and 3 of a PWM configuration register, the bits the Pwm*
            /// mode values below are built from; for example a raw 0x62 masks to 0x60, which is
            /// PwmOutputOnFull.
            /// </summary>
            MaskPwmConfiguration = 0xE8,
            PwmConfigurationZone0 = 0x20,
            PwmConfigurationZone1 = 0x40,
            PwmConfigurationZone2 = 0x80,

            // bit mask to zero out the upper nibble of the Zone RANx value
            MaskZoneRANx = 0xF0,
            MaskReplaceEntireByte = 0xFF,
            MaskReplaceUpperNibble = 0xF0,
            MaskReplaceLowerNibble = 0x0F,

            VoltageByteMaximum = 0xFF,
            VoltageByteNominal = 0xC0,

            // PWM Configuration Bit Masks decoding from named bit fields to Configuration Settings
            MaskPwmConfigZoneAlt = 0xE8,
            PwmAutoControlledByZone1 = 0x00,
            PwmAutoControlledByZone2 = 0x20,
            PwmAutoControlledByZone3 = 0x40,
            PwmOutputOnFull = 0x60,
            PwmOff = 0x80,
            PwmAutoControlledByZones23 = 0xA0,
            PwmAutoControlledByZones123 = 0xC0,
            PwmManualControl = 0xE0,
            /// <summary>
            /// The zone 4 modes use bit 3, which the 0xE8 mask keeps, so 0x28 (zones 1-4) stays
            /// distinct from 0x20 (zone 2) after masking.
            /// </summary>
            PwmAutoControlledByZone4 = 0x08,
            PwmAutoControlledByZones1234 = 0x28,
            PwmAltFull1 = 0x48,
            PwmAltFull2 = 0x68,

            // PWM Minimum Off Mode Decode Constants
            Pwm1MinMode = 0x20,
            Pwm1OffMode = 0x00,
            /// <summary>
            /// Each PWM owns one bit of the min/off mode register 0x62. Its mask and its Min value
            /// are the same bit and its Off value is 0, so a masked write of the Min value changes
            /// only that PWM's bit.
            /// </summary>
            Pwm1MinOffModeMask = 0x20,
            Pwm2MinMode = 0x40,
            Pwm2OffMode = 0x00,
            Pwm2MinOffModeMask = 0x40,
            Pwm3MinMode = 0x80,
            Pwm3OffMode = 0x00,
            Pwm3MinOffModeMask = 0x80,

            /// <summary>
            /// Both values are compared against zone numbers (1..4) collected in
            /// _SetFanControllerInfo, not against temp usages.
            /// </summary>
            CpuZone = 0x04,
            LegacyCpuZone = 0x01,

            LockedBit = 0x02,

            // Vendor Identifiers
            VendorIdentifierSmsc = 0x5C,
            VendorIdentifierNational = 0x01,
            VendorIdentifierOnSemi = 0x41,
            VendorIdentifierAndigilog = 0x61,

            // Temperature Zone Usages
            TempUsageCpuCore = 0x01,
            TempUsageCpuDie = 0x02
        }

        public enum HecetaVendor
        {
            UNKNOWN = 0,
            SMSC = 1,
            NATIONAL = 2,
            ONSEMI = 3,
            ANDIGILOG = 4
        }
        //End Enumerations Section

        #region Member fields
        // mapping of fan controller id to temp usages (ids from gtuaccess.h)
        public readonly IDictionary<byte, byte[]> MappingFanControllerToTempUsages = new Dictionary<byte, byte[]>();

        // mapping fan controller id to the 4 configuration register bits of each zone id
        public readonly IDictionary<byte, byte> MappingFanControllerToAutoModeSetting = new Dictionary<byte, byte>();

        // mapping fan index to fan usage
        public readonly IDictionary<byte, byte> MappingFanUsageToFanIndex = new Dictionary<byte, byte>();

        // mapping of range value (RANx in data manual terms) to the temp range
        public readonly IDictionary<byte, float> RanxToRange = new Dictionary<byte, float>();

        // mapping of temp range to range value (RANx in data manual terms)
        public readonly IDictionary<float, byte> RangeToRanx = new Dictionary<float, byte>();

        // allowed temp ranges
        public readonly SortedList<float, float> AllowedTempRanges = new SortedList<float, float>();

        // allowed operating modes
        public readonly SortedList<float, ThermalControlMode> AllowedOperatingModes = new SortedList<float, ThermalControlMode>();

        // supported offmodes.  the outer key is the id of the fan controller.
        public readonly SortedList<ItemId, List<bool>> AllowedOffModes = new SortedList<ItemId, List<bool>>();

        // mapping of temp usages (ids from gtuaccess.h) to zone index (aka RTDx in the heceta data manual)
        public readonly IDictionary<byte, byte> MappingTempUsageToZoneIndex = new Dictionary<byte, byte>();

        // mapping of zone index (RTDx in the data manual) to temp usage (ids from gtuaccess.h)
        public readonly IDictionary<byte, byte> MappingZoneIndexToTempUsage = new Dictionary<byte, byte>();

        /// <summary>
        /// Filled in _SetTempInfo with one entry per registered temperature threshold item; the
        /// value is the isRelative flag used when that item's range was built. Add throws on a
        /// repeated item.
        /// </summary>
        public readonly IDictionary<ItemId, bool> RelativeTemperatureItems = new Dictionary<ItemId, bool>();


        //Source code begins here
        public static HecetaInfo TheHeceta;
        /// <summary>
        /// These handles are static, so the static converters and every instance method share them.
        /// The constructor sets all three.
        /// </summary>
        private static IHecetaThermalDevice TheHecetaThermalDevice;
        private static IBiosTableAccess TheBiosTables;
        private static ISmbusControl TheSmbusDevice;

        /// <summary>
        /// Set from the device in _RefreshInfo before any register access; every ByteRead and
        /// ByteReadModifyWrite in this class targets this address.
        /// </summary>
        public static byte TheHecetaSmbusAddress = 0;
        /// <summary>
        /// Both flags start false and are set only in _SetHecetaStateInfo. _SetFanControllerInfo,
        /// _SetTempInfo and the temperature converters read them, which is why the state step runs
        /// first.
        /// </summary>
        public bool PeciSupportedAndEnabled = false;
        public bool PeciReplaceMode = false;
        /// <summary>
        /// Set from the vendor ID register in _SetHecetaStateInfo; _GetVoltageMonitorUsage exposes
        /// the uncore voltage item only for one specific vendor value.
        /// </summary>
        public static HecetaVendor TheHecetaVendor = HecetaVendor.UNKNOWN;

        //Constructors
        private HecetaInfo(ManualTuneConfig config, IHecetaThermalDevice heceta_device)
        {
            // The constructor is private, and GetHecetaInfo calls it only while TheHeceta is null;
            // this check rejects any other path that would replace the shared instance.
            if (TheHeceta != null)
                throw new InvalidOperationException("Cannot instantiate multiple instance of QstInfo.");

            TheHecetaThermalDevice = heceta_device;
            // A resolution failure is turned into null so that the explicit null check below
            // reports it as DeviceNotPresentException rather than as the container's own
            // exception.
            try
            {
                TheSmbusDevice = IoC.Resolve<ISmbusControl>();
            }
            catch
            {
                TheSmbusDevice = null;
            }
            // A null BIOS table service is not rejected here. Only the voltage steps dereference
            // it later, and a failure there is wrapped by _RefreshInfo.
            try
            {
                TheBiosTables = IoC.Resolve<IBiosTableAccess>();
            }
            catch
            {
                TheBiosTables = null;
            }

            // The device check runs after the service lookups, so a null device still rejects
            // construction even when both services resolved.
            if (TheHecetaThermalDevice == null)
                throw new DeviceNotPresentException("Heceta is not available");

            if (TheSmbusDevice == null)
                throw new DeviceNotPresentException("SMBus(Heceta) is not available");

            // A null config is replaced by a default ManualTuneConfig, so every later m_Config
            // access can assume a non-null object.
            if (config == null)
                m_Config = new ManualTuneConfig(false);
            else
                m_Config = config;

            // TheHeceta must be published before _RefreshInfo runs, because
            // ConvertTemperatureByteToFloat, which _SetTempInfo calls, reads
            // TheHeceta.PeciSupportedAndEnabled.
            TheHeceta = this;
            _RefreshInfo();
           
        }
        /// <summary>
        /// Returns the shared instance and creates it on the first call. Once an instance exists,
        /// config and heceta_device are ignored. A failed construction is logged and yields null,
        /// and because TheHeceta is reset, the next call tries again.
        /// </summary>
        public static HecetaInfo GetHecetaInfo(ManualTuneConfig config, IHecetaThermalDevice heceta_device)
        {
            if (TheHeceta == null)
            {
                try
                {
                    TheHeceta = new HecetaInfo(config, heceta_device);
                }
                catch (Exception e)
                {
                    Logger.TraceError("Issues detected during Heceta Initialization");
                    Logger.TraceError(e.ToString());
                    // The constructor assigns TheHeceta before refreshing, so without this reset a
                    // refresh failure would leave a partly initialized instance published.
                    TheHeceta = null;
                }
            }
            return TheHeceta;
        }

        // Ths constants are used to identify the following values in arguments to several functions.
        public const byte Pwm1 = 0x01;	// identification for CPU Fan registers
        public const byte Pwm2 = 0x02;	// identification for Chassis Fan registers
        public const byte Pwm3 = 0x03;	// identification for GFX Fan registers
        // refactor ends


        public const Int32 NumMicrosecondsPerSecond = 60000000; // 60 million Microseconds per minute
        public const Double FanTachPeriod = 11.111; // 11.111 microseconds per pulse according to Heceta HW manual

        public const Int32 FanTachPulses = 2; // 2 Pulses per revolution according to Heceta HW manual

        /// <summary>
        /// Compared with the raw absolute-limit byte in _SetTempInfo. When the byte equals 0x80,
        /// the absolute-limit adjustment of the thresholds is skipped.
        /// </summary>
        private const byte AllOnDisabled = 0x80;

        /// <summary>
        /// Registers one discovered PWM. It passes the three auto-threshold ItemIds to the
        /// two-argument overload, then marks the control-mode item writable without a reboot. That
        /// item is ThermalControlModeCPU plus the PWM number, so PWMs 1..3 use consecutive ItemIds.
        /// </summary>
        private void _EnableFanController(Byte i)
        {
            var minMaxItemIds = new List<ItemId>(4);
            minMaxItemIds.Add(ItemId.ThermalAutoThresholdCpuDie);
            minMaxItemIds.Add(ItemId.ThermalAutoThresholdChassis);
            minMaxItemIds.Add(ItemId.ThermalAutoThresholdGraphics);
            _EnableFanController(i, minMaxItemIds);
            IsWritable.Add((ItemId)((Byte)ItemId.ThermalControlModeCPU + i), true);
            RebootRequired.Add((ItemId)((Byte)ItemId.ThermalControlModeCPU + i), false);
        }


        /// <summary>
        /// The shown body returns true for every index, so a tachometer's presence in
        /// _SetFanSpeedInfo depends only on whether GetFanTachUsage throws.
        /// </summary>
        bool _IsFanPresent(Byte fan_index)
        {
            byte fan_mask = (byte)(fan_index - 1);
            return true;
        }

        /// <summary>
        /// Checks the lock bit and maps zones 1..4 to temp usages. For each PWM 1..3 that the
        /// device reports, it records the fans, the masked auto-mode setting, the temp usages of
        /// the zones the PWM follows and its allowed off modes. It ends by registering the global
        /// control-mode item with its two operating modes.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private void _SetFanControllerInfo()
        {
            Byte config_data;

            // This read is not guarded, so an SMBus failure propagates to _RefreshInfo, which
            // wraps it.
            TheSmbusDevice.ByteRead(TheHecetaSmbusAddress, (byte)Constants.RegisterConfiguration, out config_data);
            // If the 0x02 bit is 1 in this register, it means that the HW is locked and not accessible.  If this is the case, throw an exception
            // to halt the ladder.
            if ((config_data & (Byte)Constants.LockedBit) != 0)
            {
                throw new DeviceNotPresentException("The Heceta device is locked via the configuration register!  This precludes the application from using the Heceta");
            }

            // Zones are mapped only when found is nonzero. Dictionary.Add throws on a repeated
            // key, so two zones that report the same usage stop initialization.
            for (Byte i = (byte)1; i <= (Byte)Constants.MaxHecetaZones; ++i)
            {
                Byte temp_usage;
                Int32 found;

                TheHecetaThermalDevice.GetTempUsage(i, out found, out temp_usage);
                if (found != 0)
                {
                    MappingTempUsageToZoneIndex.Add(temp_usage, i);
                    MappingZoneIndexToTempUsage.Add(i, temp_usage);
                }
            }

            for (Byte i = 0; i < (Byte)Constants.MaxHecetaPwmCount; ++i)
            {
                Byte fan_index = (Byte)(i + 1);
                Int32 fan_found = 0;
                Boolean fan_found_bool = false;
                Array zone_array = null;

                // An exception from GetPwmInfo is treated the same as a PWM that is not found.
                try
                {
                    TheHecetaThermalDevice.GetPwmInfo(fan_index, out fan_found, out zone_array);
                    fan_found_bool = (fan_found != 0) ? true : false;
                }
                catch
                {
                    fan_found_bool = false;
                    zone_array = null;
                }

                // A PWM needs both a nonzero found flag and a fan array. Otherwise it gets no fan,
                // mode, usage or off-mode entries, and its control-mode item is never made
                // writable.
                if (fan_found_bool && (zone_array != null))
                {
                    _EnableFanController(fan_index);
                    // Copies the untyped array into a byte[] of fan indices; Array.CopyTo throws
                    // if the elements cannot be stored as bytes.
                    Byte[] fans = new byte[zone_array.Length];
                    zone_array.CopyTo(fans, 0);
                    MappingFanControllerToFans.Add(fan_index, fans);

                    Byte fan_mode_register = (Byte)Constants.RegisterAddressPwmConfiguration;
                    Byte data;
                    try
                    {
                        // PWM configuration registers are consecutive, so PWMs 1, 2 and 3 read
                        // 0x5C, 0x5D and 0x5E. A failed read counts as 0, which masks to
                        // PwmAutoControlledByZone1.
                        TheSmbusDevice.ByteRead(TheHecetaSmbusAddress, (Byte)(fan_mode_register + i), out data);
                    }
                    catch
                    {
                        data = 0;
                    }

                    List<byte> zone_ids = new List<byte>(4);
                    List<byte> temp_usages = new List<byte>(4);
                    // Only the 0xE8 bits select the mode. The stored setting is this masked value
                    // unless the default branch below replaces it.
                    byte fan_mode = (byte)(data & (byte)Constants.MaskPwmConfiguration);
                    MappingFanControllerToAutoModeSetting.Add(fan_index, fan_mode);
                    switch ((Constants)fan_mode)
                    {
                        case Constants.PwmAutoControlledByZone1:
                            zone_ids.Add(1);
                            break;
                        case Constants.PwmAutoControlledByZone2:
                            zone_ids.Add(2);
                            break;
                        case Constants.PwmAutoControlledByZone3:
                            zone_ids.Add(3);
                            break;
                        case Constants.PwmAutoControlledByZone4:
                            zone_ids.Add(4);
                            break;
                        case Constants.PwmAutoControlledByZones123:
                            zone_ids.Add(1); zone_ids.Add(2); zone_ids.Add(3);
                            break;
                        case Constants.PwmAutoControlledByZones1234:
                            zone_ids.Add(1); zone_ids.Add(2); zone_ids.Add(3); zone_ids.Add(4);
                            break;
                        case Constants.PwmAutoControlledByZones23:
                            zone_ids.Add(2); zone_ids.Add(3);
                            break;
                        // Full-on, off, manual, the alternate full modes and any other masked
                        // value name no zones. The PWM is then tied to the zone with its own
                        // number, and its stored setting is rewritten to match; for example, PWM 2
                        // reading 0xE0 is recorded as 0x20 with zone 2.
                        default:
                            switch (fan_index)
                            {
                                case Pwm1:
                                    zone_ids.Add(1);
                                    MappingFanControllerToAutoModeSetting[fan_index] = (byte)Constants.PwmAutoControlledByZone1;
                                    break;
                                case Pwm2:
                                    zone_ids.Add(2);
                                    MappingFanControllerToAutoModeSetting[fan_index] = (byte)Constants.PwmAutoControlledByZone2;
                                    break;
                                case Pwm3:
                                    zone_ids.Add(3);
                                    MappingFanControllerToAutoModeSetting[fan_index] = (byte)Constants.PwmAutoControlledByZone3;
                                    break;
                                default:
                                    throw new Exception("Attemption to map an unknown Fan Controller!");
                            }
                            break;
                    }

                    // Zones with no discovered temp usage are skipped, so the array stored below
                    // can be shorter than zone_ids or even empty.
                    foreach (byte mapping in zone_ids)
                    {
                        if (MappingZoneIndexToTempUsage.ContainsKey(mapping))
                        {
                            temp_usages.Add(MappingZoneIndexToTempUsage[mapping]);
                        }
                    }

                    byte[] controller_temp_usages = new byte[temp_usages.Count];
                    temp_usages.CopyTo(controller_temp_usages);
                    MappingFanControllerToTempUsages.Add(fan_index, controller_temp_usages);

                    if (PeciSupportedAndEnabled && PeciReplaceMode && zone_ids.Contains((byte)Constants.LegacyCpuZone) || zone_ids.Contains((byte)Constants.CpuZone))
                    {
                        // In this branch the allowed off-mode list holds only false, and the PWM's
                        // bit in register 0x62 is set to its Min value. The matching Off value
                        // would be 0.
                        var modes = new List<bool>();
                        modes.Add(false);
                        AllowedOffModes.Add((ItemId)(((Byte)ItemId.ThermalControlModeCPU) + fan_index), modes);
                        switch (fan_index)
                        {
                            case Pwm1:
                                TheSmbusDevice.ByteReadModifyWrite(TheHecetaSmbusAddress, (byte)Constants.RegisterMinOffMode, (byte)Constants.Pwm1MinOffModeMask, (byte)Constants.Pwm1MinMode);
                                break;
                            case Pwm2:
                                TheSmbusDevice.ByteReadModifyWrite(TheHecetaSmbusAddress, (byte)Constants.RegisterMinOffMode, (byte)Constants.Pwm2MinOffModeMask, (byte)Constants.Pwm2MinMode);
                                break;
                            case Pwm3:
                                TheSmbusDevice.ByteReadModifyWrite(TheHecetaSmbusAddress, (byte)Constants.RegisterMinOffMode, (byte)Constants.Pwm3MinOffModeMask, (byte)Constants.Pwm3MinMode);
                                break;
                            default:
                                throw new Exception("Unsupported Fan Controller attempting OffMode initialization.");
                        }
                    }
                    else
                    {
                        // Every other found PWM lists both true and false as allowed off modes,
                        // and register 0x62 is left untouched.
                        var modes = new List<bool>();
                        modes.Add(true);
                        modes.Add(false);
                        AllowedOffModes.Add((ItemId)(((Byte)ItemId.ThermalControlModeCPU) + fan_index), modes);
                    }
                }
            }

            // finally, add the blanket mode setting capability
            RebootRequired.Add(ItemId.ThermalControlModeActive, false);
            IsWritable.Add(ItemId.ThermalControlModeActive, true);
            // Keyed by the numeric setting: 0 selects automatic control and 1 selects normal
            // control.
            AllowedOperatingModes.Add(0.0f, ThermalControlMode.ModeAutomatic);
            AllowedOperatingModes.Add(1.0f, ThermalControlMode.ModeNormal);
        }


        /// <summary>
        /// Walks tachometers 1..4. Each present tachometer gets a fan-speed range keyed by its
        /// usage and an entry in MappingFanUsageToFanIndex. When a tachometer is absent, each
        /// controller's fan list is filtered against that map.
        /// </summary>
        private void _SetFanSpeedInfo()
        {
            byte usage = 0;

            for (Byte i = 1; i <= (Byte)Constants.MaxFanTachometerCount; ++i)
            {
                Boolean present = true;
                try
                {
                    TheHecetaThermalDevice.GetFanTachUsage(i, out usage);
                    present = _IsFanPresent(i);
                }
                catch
                {
                    present = false;
                }

                if (present)
                {
                    FanUsages fan_usage = (FanUsages)usage;
                    // The maximum RPM comes from the config's entry for this usage when it exists
                    // and is non-null, and otherwise from DefaultFanSpeedMax. The range minimum is
                    // 0.
                    UInt16 max = (m_Config.MaxFanSpeeds.ContainsKey(fan_usage) && m_Config.MaxFanSpeeds[fan_usage] != null)
                        ? (UInt16)m_Config.MaxFanSpeeds[fan_usage] : m_Config.DefaultFanSpeedMax;
                    // The fan-speed item is FanSpeedCPU offset by the usage byte, so usage 0 is
                    // FanSpeedCPU itself and usage 2 is two ItemIds later.
                    _AddRange((ItemId)(((byte)ItemId.FanSpeedCPU) + usage), new MonitorRange<UInt16>(0, max), ItemId.FanSpeedCPU, ItemId.FanSpeedSysIO3rd);

                    // Add throws if two tachometers report the same usage, and the exception ends
                    // initialization through _RefreshInfo.
                    MappingFanUsageToFanIndex.Add(usage, i);
                }
                else
                {
                    // A fan is kept when it has no usage-to-index entry or when _IsFanPresent
                    // accepts the mapped index. A filtered list replaces the old one only when it
                    // is nonempty, so this loop never leaves a controller with an empty array.
                    var invalid = new List<byte>();
                    foreach (byte key in MappingFanControllerToFans.Keys)
                    {
                        var value = MappingFanControllerToFans[key];
                        var valid = new List<byte>();
                        foreach (Byte fan_index in value)
                        {
                            if (!MappingFanUsageToFanIndex.ContainsKey(fan_index) || _IsFanPresent(MappingFanUsageToFanIndex[fan_index]))
                            {
                                valid.Add(fan_index);
                            }
                        }

                        if (valid.Count > 0)
                        {
                            value = new byte[valid.Count];
                            valid.CopyTo(value);
                            MappingFanControllerToFans[key] = value;
                        }
                        else
                        {
                            invalid.Add(key);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Builds the RANx table, then derives five thresholds for each zone that has a temp usage.
        /// The thresholds come from a valid config entry or from the chip's registers. The method
        /// registers the actual, nominal and hysteresis items for that usage, plus the minimum item
        /// when the absolute limit is enabled.
        /// </summary>
        void _SetTempInfo()
        {
            // The 16 entries cover every 4-bit RANx code, so the upper-nibble lookup below cannot
            // miss. For absolute zones the range value is added to the zone's limit to form the
            // nominal max.
            _AddRanxMapping(0x00, 2.000F);
            _AddRanxMapping(0x01, 2.500F);
            _AddRanxMapping(0x02, 3.33F);
            _AddRanxMapping(0x03, 4.000F);
            _AddRanxMapping(0x04, 5.000F);
            _AddRanxMapping(0x05, 6.67F);
            _AddRanxMapping(0x06, 8.000F);
            _AddRanxMapping(0x07, 10.00F);
            _AddRanxMapping(0x08, 13.33F);
            _AddRanxMapping(0x09, 16.00F);
            _AddRanxMapping(0x0A, 20.00F);
            _AddRanxMapping(0x0B, 26.67F);
            _AddRanxMapping(0x0C, 32.00F);
            _AddRanxMapping(0x0D, 40.00F);
            _AddRanxMapping(0x0E, 53.33F);
            _AddRanxMapping(0x0F, 80.00F);


            StringBuilder sb;

            for (Byte i = (Byte)1; i <= (Byte)Constants.MaxHecetaZones; ++i)
            {
                Byte temp_usage = 0;
                Int32 found;
                Boolean MinAbsChanged = false;

                // This is the same per-zone usage lookup as in _SetFanControllerInfo, so the same
                // zones pass the found check here.
                TheHecetaThermalDevice.GetTempUsage(i, out found, out temp_usage);
                if (found != 0)
                {
                    float rmin;
                    float rmax;
                    float nmin;
                    float nmax;

                    float hwt;
                    string messageString = "";
                    bool isRelative = false;


                    // Only CPU usages can be relative, and only when PECI is enabled. In that case
                    // zone 1 is relative in replace mode and zone 4 otherwise, and every other
                    // zone is read as absolute.
                    if ((temp_usage == (Byte)Constants.TempUsageCpuCore) || (temp_usage == (Byte)Constants.TempUsageCpuDie))
                    {
                        if (PeciSupportedAndEnabled)
                        {
                            if (PeciReplaceMode && (i == 1))
                                isRelative = true;
                            else if (!PeciReplaceMode && (i == 4))
                                isRelative = true;
                        }
                    }
                    // if a configuration file was available, up the configured thermal values
                    var rangeData = new ZoneTemperatureRangeData();

                    //Use default data for missing items and Range 4 to maintain previous behavior
                    bool isValid = false;
                    // Config entries are indexed by zone number minus one. A zone with no entry,
                    // an all-zero entry or an entry that fails the validity checks uses values
                    // derived from the chip registers instead.
                    if (i <= m_Config.ConfigZoneTemperatureRangeList.Length)
                    {
                        rangeData = m_Config.ConfigZoneTemperatureRangeList[i - 1];
                        if (ZoneRangeDataIsDefined(rangeData) && TemperatureRangeDataIsValid(rangeData, isRelative, ref messageString))
                        {
                            isValid = true;
                        }
                    }

                    if (isValid)
                    {
                        // RangeMin and RangeMax go to nmin and nmax, and NominalMin and NominalMax
                        // go to rmin and rmax. The register path below fills the same variables,
                        // and all of them feed the same MonitorRange calls.
                        nmin = rangeData.RangeMin;
                        nmax = rangeData.RangeMax;
                        rmin = rangeData.NominalMin;
                        rmax = rangeData.NominalMax;
                        hwt = rangeData.HighWarningThreshold;
                    }
                    else
                    {
                        Byte nmin_hi_low_reg;
                        Byte nmax_abs_reg;
                        Byte hwt_hi_abs_reg;
                        Byte ranx_temp_off_reg;

                        // Zones 1-3 use evenly spaced registers. For example, zone 2 reads
                        // low/high from 0x50/0x51, the limit from 0x69, the absolute limit from
                        // 0x6C and RANx from 0x60. Zone 4 uses fixed addresses of its own.
                        if (i < 4)
                        {
                            nmin_hi_low_reg = (Byte)(Constants.RegisterAddressZone1LowHighTemp + (Byte)((i - 1) * 2));
                            nmax_abs_reg = (Byte)(Constants.RegisterAddressZone1MinTemp + (Byte)((i - 1) * 2));
                            hwt_hi_abs_reg = (Byte)(Constants.RegisterAddressZone1AbsTemp + (Byte)((i - 1) * 2));
                            ranx_temp_off_reg = (Byte)(Constants.RegisterAddressZone1TempRange + (Byte)(i - 1));
                        }
                        else
                        {
                            nmin_hi_low_reg = (Byte)Constants.RegisterAddressZone4LowHighTemp;
                            nmax_abs_reg = (Byte)Constants.RegisterAddressZone4TempLimit;
                            hwt_hi_abs_reg = (Byte)Constants.RegisterAddressZone4AbsTempLimit;
                            ranx_temp_off_reg = (Byte)Constants.RegisterAddressZone4TempRange;
                        }


                        Byte nmin_cfg;
                        TheSmbusDevice.ByteRead(TheHecetaSmbusAddress, nmin_hi_low_reg, out nmin_cfg);
                        Byte nmax_cfg;
                        // The high temperature sits in the register right after the low
                        // temperature.
                        TheSmbusDevice.ByteRead(TheHecetaSmbusAddress, (Byte)(nmin_hi_low_reg + 1), out nmax_cfg);
                        Byte ranx_total;
                        TheSmbusDevice.ByteRead(TheHecetaSmbusAddress, ranx_temp_off_reg, out ranx_total);
                        // RANx is the upper nibble: a raw 0x9A shifts to 9, which maps to a 16.0
                        // degree range.
                        ranx_total = (Byte)(ranx_total >> 4);
                        float ranx = RanxToRange[ranx_total];


                        // Each register holds a signed byte. For relative zones with PECI enabled,
                        // the converter adds TemperatureSensorBase to it.
                        float tempNMin = ConvertTemperatureByteToFloat(nmin_cfg, isRelative);
                        float tempNMax = ConvertTemperatureByteToFloat(nmax_cfg, isRelative);

                        Byte ranx_offset, nmax_temp_off_reg;
                        TheSmbusDevice.ByteRead(TheHecetaSmbusAddress, hwt_hi_abs_reg, out ranx_offset);
                        TheSmbusDevice.ByteRead(TheHecetaSmbusAddress, nmax_abs_reg, out nmax_temp_off_reg);
                        // offsetByte is the zone's temperature limit and offsetByte2 is its
                        // absolute limit, both in degrees after conversion.
                        float offsetByte = ConvertTemperatureByteToFloat(nmax_temp_off_reg, isRelative);
                        float offsetByte2 = ConvertTemperatureByteToFloat(ranx_offset, isRelative);

                        sb = new StringBuilder();
                        sb.AppendFormat("Heceta Raw ( TempUsage={0} Relative={1}, TempLimit={2}, TempRange={3}, LowTemp={4}, HighTemp={5}, AbsTempLimit={6} )", temp_usage, isRelative, offsetByte, ranx, tempNMin, tempNMax, ranx_offset);
                        ExceptionHandling.Log(EventLogEntryType.Information, sb.ToString());

                        // first run through table entry 
                        // first, find nmin and nmax

                        nmin = Math.Min(tempNMin, offsetByte);

                        // The range min is the lower of the low temperature and the limit, and the
                        // nominal min starts equal to it; a low of 40 with a limit of 60 gives 40
                        // for both.
                        rmin = nmin;

                        // next, find rmax

                        if (isRelative)
                        {
                            float tcontroltemp; // = float that stores the max temperature value that the processor can reach without going into a fault condition.
                            // For relative zones, the nominal max is the TControl value shifted by
                            // TemperatureSensorBase. The warning is 75% of TControl rounded down
                            // plus the base, so TControl 20 gives an offset of 15 before the base
                            // is added.
                            TheHecetaThermalDevice.GetTControlTemp(out tcontroltemp);
                            rmax = tcontroltemp + ProcessorDetails.TemperatureSensorBase;
                            hwt = ((float)Math.Floor(tcontroltemp * 0.75) + ProcessorDetails.TemperatureSensorBase);
                        }
                        else
                        {
                            // For absolute zones, the nominal max is the limit plus the RANx
                            // range, and the warning starts at 100; a limit of 60 with a range of
                            // 20 gives 80.
                            rmax = offsetByte + ranx;
                            hwt = 100.0F;
                        }

                        float warningThreshold;
                        // A raw absolute-limit byte of 0x80 skips this block. MinAbsChanged then
                        // stays false, and no minimum-threshold item is registered for the zone.
                        if (ranx_offset != AllOnDisabled)
                        {
                            // next run through table entry
                            warningThreshold = offsetByte2 - ((offsetByte2 - offsetByte) * 0.1F);
                            // The warning point lies 10% of the way back from the absolute limit
                            // toward the limit, so limit 60 and absolute 100 give 96, which caps
                            // the nominal max. The high warning is then raised to at least the
                            // absolute limit and the nominal max.
                            rmax = Math.Min(warningThreshold, rmax);
                            hwt = Math.Max(offsetByte2, hwt);
                            hwt = Math.Max(rmax, hwt);
                            MinAbsChanged = true;
                        }
                        // NMax is not changeable by anything that is writable, but it should not be less than the new values
                        nmax = Math.Max(tempNMax, hwt);

                        // force NMin and NMax into line with the other computed threshold
                        if (nmin > rmin)
                        {
                            // These checks only log and never stop initialization. The two clamps
                            // that follow are what adjust rmax.
                            ExceptionHandling.Log(EventLogEntryType.Warning, Resources.WARN_ThermalZoneRminNmin);
                        }
                        if (rmin > rmax)
                        {
                            ExceptionHandling.Log(EventLogEntryType.Warning, Resources.WARN_ThermalZoneNminNmax);
                        }
                        if (rmax > hwt)
                        {
                            ExceptionHandling.Log(EventLogEntryType.Warning, Resources.WARN_ThermalZoneNmaxHwt);
                        }
                        if (hwt > nmax)
                        {
                            ExceptionHandling.Log(EventLogEntryType.Warning, Resources.WARN_ThermalZoneHwtRmax);
                        }

                        // rmax is first capped at hwt and then raised to rmin, so rmin wins when
                        // the two conflict. For example, with rmax 80 and hwt 100, rmin 40 leaves
                        // 80, while rmin 90 gives 90.
                        rmax = Math.Min(hwt, rmax);
                        rmax = Math.Max(rmax, rmin); //NMAX: Limit overclock range of non-cpu temp if needed

                        sb = new StringBuilder();
                        sb.AppendFormat("Heceta Derived Thresholds ( TempUsage={0} rmin={1}, nmin={2}, nmax={3}, hwt={4}, rmax={5} )", temp_usage, nmin, rmin, rmax, hwt, nmax);
                        ExceptionHandling.Log(EventLogEntryType.Information, sb.ToString());


                        // The derived values are checked with the same rules as config data. A
                        // failure is only logged as an error, and the values are still registered
                        // below.
                        var tempRangeValues = new ZoneTemperatureRangeData();
                        tempRangeValues.RangeMin = nmin;
                        tempRangeValues.RangeMax = nmax;
                        tempRangeValues.NominalMin = rmin;
                        tempRangeValues.NominalMax = rmax;
                        tempRangeValues.HighWarningThreshold = hwt;
                        messageString = "";
                        if (!TemperatureRangeDataIsValid(tempRangeValues, isRelative, ref messageString))
                        {
                            string errorString = string.Format("Error determining valid temperature range values for zone {0} - {1}", i.ToString(), messageString);
                            Exception exception = new Exception(messageString);
                            ExceptionHandling.Log(EventLogEntryType.Error, errorString, exception, ExceptionHandling.DefaultAppName, ExceptionHandling.DefaultFileName);
                        }
                    }

                    // Items are offset by the temp usage byte, so each usage gets its own actual,
                    // nominal, hysteresis and minimum ItemIds. The actual and nominal items
                    // receive identical MonitorRange values.
                    _AddRange((ItemId)(((byte)ItemId.ThermalAutoThresholdActual) + temp_usage), new MonitorRange<float>(nmin, nmax, rmin, rmax, nmin, hwt), ItemId.ThermalAutoThresholdActual, ItemId.ThermalAutoAlgorithmFanMax);
                    _AddRange((ItemId)(((byte)ItemId.ThermalAutoThresholdActualNominal) + temp_usage), new MonitorRange<float>(nmin, nmax, rmin, rmax, nmin, hwt), ItemId.ThermalAutoThresholdActualNominal, ItemId.ThermalAutoSafetyGuardbandRight);
                    RelativeTemperatureItems.Add((ItemId)(((byte)ItemId.ThermalAutoThresholdActual) + temp_usage), isRelative);
                    RelativeTemperatureItems.Add((ItemId)(((byte)ItemId.ThermalAutoThresholdActualNominal) + temp_usage), isRelative);
                    RebootRequired.Add((ItemId)((byte)ItemId.ThermalAutoThresholdActual + temp_usage), false);
                    IsWritable.Add((ItemId)((byte)ItemId.ThermalAutoThresholdActual + temp_usage), true);
                    RebootRequired.Add((ItemId)((byte)ItemId.ThermalAutoThresholdHysteresis + temp_usage), false);
                    IsWritable.Add((ItemId)((byte)ItemId.ThermalAutoThresholdHysteresis + temp_usage), true);


                    if (MinAbsChanged)
                    {
                        // MinAbsChanged is set only on the register path, so zones whose
                        // thresholds come from config never get the minimum-threshold item.
                        _AddRange((ItemId)(((byte)ItemId.ThermalAutoThresholdMinimum) + temp_usage), new MonitorRange<float>(nmin, nmax, rmin, rmax, nmin, hwt), ItemId.ThermalAutoThresholdMinimum, ItemId.ThermalAutoThresholdMaximum);
                        RelativeTemperatureItems.Add((ItemId)(((byte)ItemId.ThermalAutoThresholdMinimum) + temp_usage), isRelative);
                        RebootRequired.Add((ItemId)((byte)ItemId.ThermalAutoThresholdMinimum + temp_usage), false);
                        IsWritable.Add((ItemId)((byte)ItemId.ThermalAutoThresholdMinimum + temp_usage), true);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when the range limits fall outside the configured relative or absolute
        /// bounds, or when the values are out of order. A passing set satisfies RangeMin ≤
        /// NominalMin ≤ NominalMax ≤ HighWarningThreshold ≤ RangeMax, and the ordering checks stop
        /// at the first violation.
        /// </summary>
        bool TemperatureRangeDataIsValid(ZoneTemperatureRangeData rangeData, bool relative, ref string messageString)
        {
            bool retVal = true;

            // Relative and absolute zones are held to separate config limits on RangeMin and
            // RangeMax. The ordering rules below apply to both.
            if (relative)
            {
                if (rangeData.RangeMin < m_Config.DefaultTempMonitorRelativeHecetaRangeMin)
                {
                    retVal = false;
                    messageString += string.Format("Range min ({0}) is less than range min limit ({1})", rangeData.RangeMin.ToString(), m_Config.DefaultTempMonitorRelativeHecetaRangeMin.ToString());
                }
                if (rangeData.RangeMax > m_Config.DefaultTempMonitorRelativeHecetaRangeMax)
                {
                    retVal = false;
                    messageString += string.Format("Range max ({0}) is greater than range max limit ({1})", rangeData.RangeMax.ToString(), m_Config.DefaultTempMonitorRelativeHecetaRangeMax.ToString());
                }
            }
            else
            {   //Not Relative
                if (rangeData.RangeMin < m_Config.DefaultTempMonitorAbsoluteHecetaRangeMin)
                {
                    retVal = false;
                    messageString += string.Format("Range min ({0}) is less than range min limit ({1})", rangeData.RangeMin.ToString(), m_Config.DefaultTempMonitorAbsoluteHecetaRangeMin.ToString());
                }
                if (rangeData.RangeMax > m_Config.DefaultTempMonitorAbsoluteHecetaRangeMax)
                {
                    retVal = false;
                    messageString += string.Format("Range max ({0}) is greater than range max limit ({1})", rangeData.RangeMax.ToString(), m_Config.DefaultTempMonitorAbsoluteHecetaRangeMax.ToString());
                }
            }

            // used by both Heceta and non-Heceta temperatures
            if (rangeData.RangeMin > rangeData.RangeMax || rangeData.RangeMin > rangeData.NominalMin) 
            {
                retVal = false;
                messageString = string.Format("Range min ({0}) not less than range max ({1}) and less than nominal min ({2})", rangeData.RangeMin.ToString(), rangeData.RangeMax.ToString(), rangeData.NominalMin.ToString());
            }
            else if (rangeData.NominalMin > rangeData.NominalMax)
            {
                retVal = false; 
                messageString = string.Format("Range nominal min ({0}) not less than nominal max ({1})", rangeData.NominalMin.ToString(), rangeData.NominalMax.ToString());
            }
            else if (rangeData.NominalMax > rangeData.RangeMax)
            {
                retVal = false;   
                messageString = string.Format("Range nominal max ({0}) not less than range max ({1})", rangeData.NominalMax.ToString(), rangeData.RangeMax.ToString());
            }
            else if (rangeData.HighWarningThreshold < rangeData.NominalMax || rangeData.HighWarningThreshold > rangeData.RangeMax)
            {
                retVal = false;
                messageString = string.Format("Range high warning ({0}) not greater than nominal max ({1}) and less than range max ({2})", rangeData.HighWarningThreshold.ToString(), rangeData.NominalMax.ToString(), rangeData.RangeMax.ToString());
            }
            
            return retVal;
        }

        /// <summary>
        /// An entry counts as defined when any of its five values is nonzero, so an all-zero entry
        /// is treated as absent. Equals(0f) is also true for negative zero, while a NaN field
        /// counts as defined.
        /// </summary>
        bool ZoneRangeDataIsDefined(ZoneTemperatureRangeData rangeData)
        {
            bool retVal = false; 

            if(!rangeData.RangeMin.Equals(0f))
            {
                retVal = true; 
            }
            else if(!rangeData.RangeMax.Equals(0f))
            {
                retVal = true;
            }
            else if (!rangeData.NominalMin.Equals(0f))
            {
                retVal = true;
            }
            else if (!rangeData.NominalMax.Equals(0f))
            {
                retVal = true;
            }
            else if (!rangeData.HighWarningThreshold.Equals(0f))
            {
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Bit 2 of the version/stepping register gates the PECI checks. When that bit is set, bit
        /// 4 of the configuration register sets PeciSupportedAndEnabled and bit 4 of the PECI
        /// configuration register sets PeciReplaceMode; when it is clear, both flags keep their
        /// prior values. The vendor is read from register 0x3E in either case.
        /// </summary>
        void _SetHecetaStateInfo()
        {
            Byte addr = (Byte)Constants.RegisterVersionStepping; Byte temp;
            TheSmbusDevice.ByteRead(TheHecetaSmbusAddress, addr, out temp);
            int t = Convert.ToInt16(temp);
            int e = t & 0x04;
            if (e == 0x4)
            {
                addr = (Byte)Constants.RegisterConfiguration;
                TheSmbusDevice.ByteRead(TheHecetaSmbusAddress, addr, out temp);
                e = temp & (Byte)Constants.PeciConfigurationReplaceBitMask;
                if (e == (Byte)Constants.PeciConfigurationReplaceBitMask)
                {
                    PeciSupportedAndEnabled = true;
                }
                addr = (Byte)Constants.RegisterPeciConfiguration;
                TheSmbusDevice.ByteRead(TheHecetaSmbusAddress, addr, out temp);
                e = temp & (Byte)Constants.PeciConfigurationReplaceBitMask;
                if (e == (Byte)Constants.PeciConfigurationReplaceBitMask)
                {
                    PeciReplaceMode = true;
                }
            }

            addr = (Byte)Constants.RegisterAddressVendorId;
            TheSmbusDevice.ByteRead(TheHecetaSmbusAddress, addr, out temp);

            switch (temp)
            {
                case (Byte)Constants.VendorIdentifierAndigilog:
                    TheHecetaVendor = HecetaVendor.ANDIGILOG;
                    break;
                case (Byte)Constants.VendorIdentifierNational:
                    TheHecetaVendor = HecetaVendor.NATIONAL;
                    break;
                case (Byte)Constants.VendorIdentifierOnSemi:
                    TheHecetaVendor = HecetaVendor.ONSEMI;
                    break;
                case (Byte)Constants.VendorIdentifierSmsc:
                    TheHecetaVendor = HecetaVendor.SMSC;
                    break;
                default:
                    TheHecetaVendor = HecetaVendor.UNKNOWN;
                    break;
            }
        }

        /// <summary>
        /// Keeps the two inverse maps and the sorted list of ranges in step. Add throws if a code
        /// or a range repeats.
        /// </summary>
        void _AddRanxMapping(Byte ranx, float range)
        {
            RanxToRange.Add(ranx, range);
            RangeToRanx.Add(range, ranx);
            AllowedTempRanges.Add(range, range);
        }

        /// <summary>
        /// Returns the ItemId monitored at voltage offset i, or null when the required BIOS device
        /// or vendor is absent. Offset 0 reports the 2.5V item when a core-voltage device exists,
        /// and otherwise the low-voltage item when a low-voltage device exists. Offsets outside
        /// 0..5 throw.
        /// </summary>
        ItemId? _GetVoltageMonitorUsage(Byte i)
        {
            ItemId? item = null;
            switch (i)
            {
                case (byte)Constants.VoltageMonitorOffset_Vccp:
                    // If the constructor could not resolve the BIOS tables, this dereference
                    // throws, and _RefreshInfo wraps the exception as DeviceNotPresentException.
                    if (HecetaInfo.TheBiosTables.GetBiosSettingDevice((byte)BiosSettingDeviceType.VccpVoltage) != null)
                    {
                        item = ItemId.ThermalAutoThresholdHighVccp;
                    }
                    break;
                case (byte)Constants.VoltageMonitorOffset_5_0V:
                    item = ItemId.ThermalAutoThresholdHighVccIO;
                    break;
                case (byte)Constants.VoltageMonitorOffset_3_3V:
                    item = ItemId.ThermalAutoThresholdHigh3_3V;
                    break;
                case (byte)Constants.VoltageMonitorOffset_2_5V:
                    IBiosSettingDevice low_voltage_device = HecetaInfo.TheBiosTables.GetBiosSettingDevice((byte)BiosSettingDeviceType.CoreVoltage);
                    if (low_voltage_device != null)
                    {
                        item = ItemId.ThermalAutoThresholdHigh2_5V;
                    }
                    else
                    {
                        low_voltage_device = HecetaInfo.TheBiosTables.GetBiosSettingDevice((byte)BiosSettingDeviceType.LowVoltage);
                        if (low_voltage_device != null)
                        {
                            item = ItemId.ThermalAutoThresholdHippoHigh;
                        }
                    }
                    break;
                case (byte)Constants.VoltageMonitorOffset_12_V:
                    item = ItemId.ThermalAutoThresholdHigh12V;
                    break;
                case (byte)Constants.VoltageMonitorOffset_Uncore:
                    if (TheHecetaVendor == HecetaVendor.ONSEMI)
                    {
                        item = ItemId.ThermalAutoThresholdHighUncore;
                    }
                    break;
                default:
                    throw new ArgumentException("Unhandled voltage type");
            }
            return item;
        }
        /// <summary>
        /// Full-scale voltage for each item, so register byte 255 equals this value. Cclk and any
        /// unlisted item throw.
        /// </summary>
        static float _GetFloatMaxVoltage(ItemId id)
        {
            switch (id)
            {
                case ItemId.ThermalAutoThresholdHigh12V:
                    return 16.0f;
                case ItemId.ThermalAutoThresholdHighVccIO:
                    return 6.66f;
                case ItemId.ThermalAutoThresholdHigh3_3V:
                    return 4.4f;
                case ItemId.ThermalAutoThresholdHighUncore:
                    return 2.25f;
                case ItemId.ThermalAutoThresholdHippoHigh:
                case ItemId.ThermalAutoThresholdHigh2_5V:
                    return 3.33f;
                case ItemId.ThermalAutoThresholdHighVccp:
                    return 3.0f;
                case ItemId.ThermalAutoThresholdHighCclk:
                default:
                    throw new Exception("Invalid ItemId");
            }
        }

        /// <summary>
        /// Nominal target voltage for items whose target is fixed. Vccp throws here because
        /// _GetVoltageRanges takes its target from the BIOS. The uncore target depends on the
        /// processor type, which is resolved on each call: one type gets 1.1 V and every other type
        /// gets 1.15 V.
        /// </summary>
        static float _GetFloatTargetVoltage(ItemId id)
        {
            switch (id)
            {
                case ItemId.ThermalAutoThresholdHigh12V:
                    return 12.0f;
                case ItemId.ThermalAutoThresholdHighVccIO:
                    return 5f;
                case ItemId.ThermalAutoThresholdHigh3_3V:
                    return 3.3f;
                case ItemId.ThermalAutoThresholdHighUncore:
                    ProcessorType type = IoC.Resolve<IPlatformDetection>().GetProcessorType();
                    if (type == ProcessorType.MERRIFIELD)
                    {
                        return 1.1f;
                    }
                    else
                    {
                        return 1.15f;
                    }
                case ItemId.ThermalAutoThresholdHippoHigh:
                case ItemId.ThermalAutoThresholdHigh2_5V:
                    return 2.5f;
                case ItemId.ThermalAutoThresholdHighVccp:
                    throw new Exception("Processor Voltage IDs are not supported by the GetFloatTargetVoltage method");
                default:
                    throw new Exception("Invalid ItemId");
            }
        }

        /// <summary>
        /// Scales the voltage linearly against the item's full scale and truncates the result: 12 V
        /// on the 16 V scale gives 12/16*255 = 191.25, stored as 191.
        /// </summary>
        public static byte ConvertFloatToVoltageByte(ItemId id, float voltage)
        {
            float max = _GetFloatMaxVoltage(id);
            return (Byte)(((float)(voltage / max)) * (float)Constants.VoltageByteMaximum);
        }
        /// <summary>
        /// This is the inverse scaling, so quantization shows: byte 191 on the 16 V scale reads
        /// back as 16*191/255, about 11.98 V.
        /// </summary>
        public static float ConvertVoltageByteToFloat(ItemId id, byte voltage)
        {
            float max = _GetFloatMaxVoltage(id);
            return max * voltage / (byte)Constants.VoltageByteMaximum;
        }
        /// <summary>
        /// Reinterprets the byte as signed, so 0xF6 reads as -10. TemperatureSensorBase is added
        /// only when PECI is enabled and is_cpu is true. The method dereferences TheHeceta, so an
        /// instance must already exist.
        /// </summary>
        public static float ConvertTemperatureByteToFloat(byte temperature, bool is_cpu)
        {
            sbyte signed_t = (sbyte)temperature;
            if (TheHeceta.PeciSupportedAndEnabled)
            {
                if (is_cpu)
                {
                    return (float)ProcessorDetails.TemperatureSensorBase + (float)signed_t;
                }
            }
            return signed_t;
        }

        /// <summary>
        /// Subtracts the base for PECI CPU readings, truncates toward zero to a signed byte and
        /// returns its two's-complement bits; for example, -10.7 becomes -10, returned as 0xF6.
        /// </summary>
        public static byte ConvertTemperatureFloatToByte(float temperature, bool is_cpu)
        {
            sbyte signed_t;
            if (TheHeceta.PeciSupportedAndEnabled && is_cpu == true)
            {
                signed_t = (sbyte)(temperature - ProcessorDetails.TemperatureSensorBase);
            }
            else
            {
                signed_t = (sbyte)temperature;
            }
            return (Byte)signed_t;

        }

        /// <summary>
        /// Each tach count is 11.111 µs, so data 1000 gives 11111 µs per pulse, about 5400 pulses
        /// per 60,000,000 µs, and with 2 pulses per revolution about 2700 RPM, truncated.
        /// </summary>
        public static ushort ConvertFanTachDataToRPM(ushort data)
        {
            double microsecondsPerPulse = (data * FanTachPeriod);
            double pulsesPerSecond = HecetaInfo.NumMicrosecondsPerSecond / microsecondsPerPulse;
            double revolutionsPerMinute = pulsesPerSecond / HecetaInfo.FanTachPulses; // 2 pulses per revolution
            return (ushort)revolutionsPerMinute;
        }

        /// <summary>
        /// Maps a 0-255 duty byte to a rounded percent: 128 gives 50.196, which rounds to 50.
        /// </summary>
        public static float ConvertByteToFloat(byte dutyCycle)
        {
            return (float)Math.Round((((double)dutyCycle / (byte)Constants.MaskReplaceEntireByte) * 100));
        }

        /// <summary>
        /// Maps a percent back to a byte by truncating, so 50 gives 127.5, stored as 127, which
        /// ConvertByteToFloat reads back as 50.
        /// </summary>
        public static byte ConvertFloatToByte(float dutyCycle)
        {
            return (byte)((dutyCycle / 100.0f) * (byte)Constants.MaskReplaceEntireByte);
        }

        /// <summary>
        /// Computes six bounds for one voltage item. Vccp starts from its BIOS default setting, and
        /// the low-voltage and 2.5V items start from theirs with a 1.25 V fallback; all three use
        /// plain margins. Uncore and the remaining items start from _GetFloatTargetVoltage and pass
        /// their warning bounds through the 8-bit register scale.
        /// </summary>
        private void _GetVoltageRanges(ItemId id, Byte i, out float rmin, out float rmax, out float nmin, out float nmax, out float wlow, out float whigh)
        {
            byte max_byte_value = 0;
            byte min_byte_value = 0;


            switch (id)
            {
                case (ItemId.ThermalAutoThresholdHighVccp):
                    {
                        float cpuVoltage;
                        IBiosSettingDevice low_voltage_device = HecetaInfo.TheBiosTables.GetBiosSettingDevice((byte)BiosSettingDeviceType.VccpVoltage);
                        byte setting_code;
                        // No null check is needed for the Vccp device, because
                        // _GetVoltageMonitorUsage returns this item only when the device exists.
                        low_voltage_device.GetSettingEntry(low_voltage_device.DefaultSetting, out cpuVoltage, out setting_code);

                        ExceptionHandling.Log(EventLogEntryType.Information, "Target CPU Voltage = " + cpuVoltage.ToString());
                        // The low warning uses the dynamic low-end margin plus the critical
                        // margin, and the high warning uses the silicon high-side margin. With 1.2
                        // V and every margin at 0.05, this gives wlow 1.08, nmin 1.14, nmax 1.26
                        // and whigh 1.26.
                        wlow = cpuVoltage - (cpuVoltage * (m_Config.DefaultVoltageWarningDynamicLowEndMargin + m_Config.DefaultVoltageCriticalMargin));
                        nmin = cpuVoltage - (cpuVoltage * m_Config.DefaultVoltageWarningDynamicLowEndMargin);
                        nmax = cpuVoltage + (cpuVoltage * m_Config.DefaultVoltageWarningMargin);
                        whigh = cpuVoltage + (cpuVoltage * m_Config.DefaultSiliconHighSideMargin);

                        // The outer limits add an extra 0.2 below and 0.5 above the margins, then
                        // round to one decimal with banker's rounding. With 1.2 V and margins of
                        // 0.05, 0.84 becomes 0.8 and 1.92 becomes 1.9.
                        rmin = (float)Math.Round((cpuVoltage - (cpuVoltage * (0.2f + m_Config.DefaultVoltageWarningDynamicLowEndMargin + m_Config.DefaultVoltageCriticalMargin))), 1, MidpointRounding.ToEven);
                        rmax = (float)Math.Round((cpuVoltage + (cpuVoltage * (0.5f + m_Config.DefaultVoltageWarningMargin + m_Config.DefaultVoltageCriticalMargin))), 1, MidpointRounding.ToEven);
                        break;
                    }
                case (ItemId.ThermalAutoThresholdHippoHigh):
                    {
                        float lpVoltage = 0f;
                        IBiosSettingDevice low_voltage_device = HecetaInfo.TheBiosTables.GetBiosSettingDevice((byte)BiosSettingDeviceType.LowVoltage);
                        if (low_voltage_device != null)
                        {
                            byte setting_code;
                            low_voltage_device.GetSettingEntry(low_voltage_device.DefaultSetting, out lpVoltage, out setting_code);
                        }
                        else
                        {
                            // Without a low-voltage BIOS device the target falls back to 1.25 V,
                            // and the bounds are computed from that.
                            lpVoltage = 1.25f;
                        }
                        wlow = lpVoltage - (lpVoltage * (m_Config.DefaultVoltageWarningMargin + m_Config.DefaultVoltageCriticalMargin));
                        nmin = lpVoltage - (lpVoltage * m_Config.DefaultVoltageWarningMargin);
                        nmax = lpVoltage + (lpVoltage * m_Config.DefaultVoltageWarningMargin);
                        whigh = lpVoltage + (lpVoltage * m_Config.DefaultSiliconHighSideMargin);

                        rmin = (float)Math.Round((lpVoltage - (lpVoltage * (0.2f + m_Config.DefaultVoltageWarningMargin + m_Config.DefaultVoltageCriticalMargin))), 1, MidpointRounding.ToEven);
                        rmax = (float)Math.Round((lpVoltage + (lpVoltage * (0.5f + m_Config.DefaultVoltageWarningMargin + m_Config.DefaultVoltageCriticalMargin))), 1, MidpointRounding.ToEven);
                        break;
                    }
                case (ItemId.ThermalAutoThresholdHigh2_5V):
                    {
                        float coreVoltage;
                        IBiosSettingDevice low_voltage_device = HecetaInfo.TheBiosTables.GetBiosSettingDevice((byte)BiosSettingDeviceType.CoreVoltage);
                        if (low_voltage_device != null)
                        {
                            byte setting_code;
                            low_voltage_device.GetSettingEntry(low_voltage_device.DefaultSetting, out coreVoltage, out setting_code);
                        }
                        else
                        {
                            coreVoltage = 1.25f;
                        }
                        wlow = coreVoltage - (coreVoltage * (m_Config.DefaultVoltageWarningMargin + m_Config.DefaultVoltageCriticalMargin));
                        nmin = coreVoltage - (coreVoltage * m_Config.DefaultVoltageWarningMargin);
                        nmax = coreVoltage + (coreVoltage * m_Config.DefaultVoltageWarningMargin);
                        whigh = coreVoltage + (coreVoltage * m_Config.DefaultSiliconHighSideMargin);

                        rmin = (float)Math.Round((coreVoltage - (coreVoltage * (0.2f + m_Config.DefaultVoltageWarningMargin + m_Config.DefaultVoltageCriticalMargin))), 1, MidpointRounding.ToEven);
                        rmax = (float)Math.Round((coreVoltage + (coreVoltage * (0.5f + m_Config.DefaultVoltageWarningMargin + m_Config.DefaultVoltageCriticalMargin))), 1, MidpointRounding.ToEven);
                        break;
                    }
                case (ItemId.ThermalAutoThresholdHighUncore):
                    {
                        float uncore_target = _GetFloatTargetVoltage(id);
                        // Uncore uses its own pair of margins, and its outer limits add 0.15
                        // instead of 0.2 on each side.
                        min_byte_value = ConvertFloatToVoltageByte(id, uncore_target - (uncore_target * (m_Config.DefaultUncoreVoltageWarningMargin + m_Config.DefaultUncoreVoltageCriticalMargin)));
                        max_byte_value = ConvertFloatToVoltageByte(id, uncore_target + (uncore_target * (m_Config.DefaultUncoreVoltageWarningMargin + m_Config.DefaultUncoreVoltageCriticalMargin)));
                        // These throw only when the margin sum is negative enough to put the lower
                        // bound byte above the target byte, or the upper bound byte below it.
                        if (ConvertFloatToVoltageByte(id, uncore_target) < min_byte_value)
                        {
                            throw new Exception("target voltage lower than lower limit");
                        }
                        if (ConvertFloatToVoltageByte(id, uncore_target) > max_byte_value)
                        {
                            throw new Exception("target voltage higher than upper limit");
                        }

                        // The warning bounds are quantized to the register byte, so they can
                        // differ slightly from the exact margin values.
                        wlow = ConvertVoltageByteToFloat(id, min_byte_value);
                        whigh = ConvertVoltageByteToFloat(id, max_byte_value);
                        nmin = uncore_target - (uncore_target * m_Config.DefaultUncoreVoltageWarningMargin);
                        nmax = uncore_target + (uncore_target * m_Config.DefaultUncoreVoltageWarningMargin);
                        rmin = (float)Math.Round((uncore_target - (uncore_target * (0.15f + m_Config.DefaultUncoreVoltageWarningMargin + m_Config.DefaultUncoreVoltageCriticalMargin))), 1, MidpointRounding.ToEven);
                        rmax = (float)Math.Round((uncore_target + (uncore_target * (0.15f + m_Config.DefaultUncoreVoltageWarningMargin + m_Config.DefaultUncoreVoltageCriticalMargin))), 1, MidpointRounding.ToEven);
                        break;
                    }
                default:
                    {
                        float main_target = _GetFloatTargetVoltage(id);
                        min_byte_value = ConvertFloatToVoltageByte(id, main_target - (main_target * (m_Config.DefaultVoltageWarningMargin + m_Config.DefaultVoltageCriticalMargin)));
                        max_byte_value = ConvertFloatToVoltageByte(id, main_target + (main_target * (m_Config.DefaultVoltageWarningMargin + m_Config.DefaultVoltageCriticalMargin)));
                        if (ConvertFloatToVoltageByte(id, main_target) < min_byte_value)
                        {
                            throw new Exception("target voltage lower than lower limit");
                        }
                        if (ConvertFloatToVoltageByte(id, main_target) > max_byte_value)
                        {
                            throw new Exception("target voltage higher than upper limit");
                        }

                        // For example, 3.3 V with a margin sum of 0.1 gives 3.63 V, which is byte
                        // 210 on the 4.4 V scale and reads back as about 3.62 V.
                        wlow = ConvertVoltageByteToFloat(id, min_byte_value);
                        whigh = ConvertVoltageByteToFloat(id, max_byte_value);
                        nmin = main_target - (main_target * m_Config.DefaultVoltageWarningMargin);
                        nmax = main_target + (main_target * m_Config.DefaultVoltageWarningMargin);
                        // For example, 12 V with a margin sum of 0.1 gives outer limits of 12 ±
                        // 12*0.3, which is 8.4 and 15.6.
                        rmin = (float)Math.Round((main_target - (main_target * (0.2f + m_Config.DefaultVoltageWarningMargin + m_Config.DefaultVoltageCriticalMargin))), 1, MidpointRounding.ToEven);
                        rmax = (float)Math.Round((main_target + (main_target * (0.2f + m_Config.DefaultVoltageWarningMargin + m_Config.DefaultVoltageCriticalMargin))), 1, MidpointRounding.ToEven);
                        break;
                    }

            }

        }

        /// <summary>
        /// Walks offsets 0..5, skips any offset without an item, and registers each remaining
        /// item's six bounds. Here the outer limits come first and the warning bounds last.
        /// </summary>
        private void _SetVoltageInfo()
        {
            for (Byte i = 0; i < (Byte)Constants.MaxVoltageMonitors; ++i)
            {
                ItemId? id = _GetVoltageMonitorUsage(i);
                if (id != null)
                {
                    float rmin;
                    float rmax;
                    float nmin;
                    float nmax;
                    float wlow;
                    float whigh;
                    _GetVoltageRanges(id.Value, i, out rmin, out rmax, out nmin, out nmax, out wlow, out whigh);
                    _AddRange(id.Value, new MonitorRange<float>(rmin, rmax, nmin, nmax, wlow, whigh), ItemId.ThermalAutoThresholdProcessor, ItemId.ThermalAutoThresholdVoltageLast);
                }
            }
        }
        #endregion


        #region Refactor
        /// <summary>
        /// Under the base-class lock, clears the ranges, per-fan maps and flag tables, then fetches
        /// the SMBus address and probes the chip. It then runs the five setup steps in dependency
        /// order. Both a failed probe and a failure inside the steps surface as
        /// DeviceNotPresentException carrying the address in hex.
        /// </summary>
        void _RefreshInfo()
        {
            lock (m_Lock)
            {
                Ranges.Clear();

                MappingFanControllerToFans.Clear();
                MappingFanControllerToTempUsages.Clear();
                MappingFanUsageToFanIndex.Clear();
                IsWritable.Clear();
                RebootRequired.Clear();
                TheHecetaThermalDevice.GetSmbusAddress(out TheHecetaSmbusAddress);

                Byte data;
                try
                {
                    // A read of the configuration register confirms that a device answers at the
                    // reported address before any setup step touches it.
                    TheSmbusDevice.ByteRead(TheHecetaSmbusAddress, (Byte)Constants.RegisterConfiguration, out data);
                }
                catch (Exception e)
                {
                    throw new DeviceNotPresentException("The Heceta device cannot be found at the reported address: " + TheHecetaSmbusAddress.ToString("X2"), e);
                }

                try
                {
                    // The state step must come first for the PECI and vendor flags. The fan
                    // controller step must precede the fan speed step, which filters
                    // MappingFanControllerToFans.
                    _SetHecetaStateInfo();
                    _SetFanControllerInfo();
                    _SetFanSpeedInfo();
                    _SetTempInfo();
                    _SetVoltageInfo();
                }
                catch (Exception e)
                {
                    throw new DeviceNotPresentException("Failed to initialize Heceta information: " + TheHecetaSmbusAddress.ToString("X2"), e);
                }
            }
        }
        #endregion
    }
}
