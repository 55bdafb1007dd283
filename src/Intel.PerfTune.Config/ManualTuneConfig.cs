/*
 * Builds a serializable bundle of tuning limits and defaults for fans, temperature and voltage
 * sensors, the watchdog and throttle detection. The main constructor first sets the scalar
 * Default* values and allocates the zone and usage range arrays. It then calls _Init, which fills
 * the per-fan, per-fan-usage and per-temperature-usage limit dictionaries and marks each manual
 * tuning feature as available. The explicit_defaults flag decides whether those dictionary entries
 * copy the Default* numbers or stay null; the keys are added either way. Because _Init reads the
 * Default* fields, they must be set before it runs, and changing them afterwards does not update
 * entries already copied.
 */
using System;
using Intel.PerfTune.CommonDefs;
using Intel.Utilities;
namespace Intel.PerfTune.Config {
    #pragma warning disable 0429
    /// <summary>
    /// Holds public fields only, with no validation, so a loaded or edited instance can carry any
    /// values, including null limit entries and empty dictionaries.
    /// </summary>
    [Serializable]
    public class ManualTuneConfig {
    	#region Constructors
        /// <summary>
        /// With explicit_defaults true, every fan, fan-usage and temperature-usage entry gets
        /// concrete numbers. With false, the same keys exist but their values are null, while the
        /// Default* fields below still hold their numbers.
        /// </summary>
        public ManualTuneConfig(bool explicit_defaults) {
            // Thermal configuration data
            DefaultFanControllerDutyCycleMin = 15;
            DefaultFanControllerDutyCycleMax = 100;
            DefaultFanSpeedMax = 5000;
            DefaultDewPoint = 20;
            
            // These temperature defaults are copied by _Init into every TemperatureLimits entry,
            // but only when explicit_defaults is true.
            DefaultTempMonitorRelativeHecetaRangeMin = -128;
            DefaultTempMonitorAbsoluteHecetaRangeMin = -128;
            DefaultTempMonitorRelativeQstRangeMin = -128;
            DefaultTempMonitorAbsoluteQstRangeMin = -128;
            DefaultTempInputRelativeHecetaRangeMin = -128;
            DefaultTempInputAbsoluteHecetaRangeMin = -128;
            DefaultTempInputRelativeQstRangeMin = -128;
            DefaultTempInputAbsoluteQstRangeMin = -128;
            DefaultNormalMinDeltaFromNormalMax = -25;
            DefaultHighWarningDeltaFromNormalMax = 1.5f;
            DefaultTempMonitorRelativeHecetaRangeMax = 127;
            DefaultTempMonitorAbsoluteHecetaRangeMax = 127;
            // Unlike its neighbours, the relative QST upper limit is stored as a delta of 10 and
            // not as an absolute bound; the absolute QST maximum next to it is 127.
            DefaultTempMonitorRelativeQstRangeMaxDelta = 10 ;
            DefaultTempMonitorAbsoluteQstRangeMax = 127;
            DefaultTempInputRelativeHecetaRangeMax = 127;
            DefaultTempInputAbsoluteHecetaRangeMax = 127;
            
            // The array is sized by TemperatureZone.Max and only the four zones below get an
            // object; any other index would stay null, so indexing by zone must stay within these
            // four.
            ConfigZoneTemperatureRangeList = new ZoneTemperatureRangeData[(int)TemperatureZone.Max];
            
            ConfigZoneTemperatureRangeList[(int)TemperatureZone.ProcessorHelperHot] = new ZoneTemperatureRangeData();
            ConfigZoneTemperatureRangeList[(int)TemperatureZone.ProcessorHot] = new ZoneTemperatureRangeData();
            ConfigZoneTemperatureRangeList[(int)TemperatureZone.MemoryHot] = new ZoneTemperatureRangeData();
            ConfigZoneTemperatureRangeList[(int)TemperatureZone.ChassisHot] = new ZoneTemperatureRangeData();
            
            // Sized by TempUsagesSensors.Max, so there is one slot per enum value below Max; a
            // slot whose value is not assigned here stays null.
            ConfigUsageTemperatureRangeList = new UsageRangeData[(int)TempUsagesSensors.Max];
            
            ConfigUsageTemperatureRangeList[(int)TempUsagesSensors.Core              ] = new UsageRangeData();
            ConfigUsageTemperatureRangeList[(int)TempUsagesSensors.Cpu               ] = new UsageRangeData();
            ConfigUsageTemperatureRangeList[(int)TempUsagesSensors.Gpu               ] = new UsageRangeData();
            ConfigUsageTemperatureRangeList[(int)TempUsagesSensors.Hjt               ] = new UsageRangeData();
            ConfigUsageTemperatureRangeList[(int)TempUsagesSensors.DimmG             ] = new UsageRangeData();
            ConfigUsageTemperatureRangeList[(int)TempUsagesSensors.DimmM             ] = new UsageRangeData();
            ConfigUsageTemperatureRangeList[(int)TempUsagesSensors.PCH               ] = new UsageRangeData();
            ConfigUsageTemperatureRangeList[(int)TempUsagesSensors.PCIe              ] = new UsageRangeData();
            ConfigUsageTemperatureRangeList[(int)TempUsagesSensors.SA                ] = new UsageRangeData();
            ConfigUsageTemperatureRangeList[(int)TempUsagesSensors.Board             ] = new UsageRangeData();
            ConfigUsageTemperatureRangeList[(int)TempUsagesSensors.System            ] = new UsageRangeData();
            ConfigUsageTemperatureRangeList[(int)TempUsagesSensors.DIODE             ] = new UsageRangeData();
            ConfigUsageTemperatureRangeList[(int)TempUsagesSensors.Monitor           ] = new UsageRangeData();
            ConfigUsageTemperatureRangeList[(int)TempUsagesSensors.Sink              ] = new UsageRangeData();
            ConfigUsageTemperatureRangeList[(int)TempUsagesSensors.Internal          ] = new UsageRangeData();
            ConfigUsageTemperatureRangeList[(int)TempUsagesSensors.Battery           ] = new UsageRangeData();
            ConfigUsageTemperatureRangeList[(int)TempUsagesSensors.Ambient           ] = new UsageRangeData();
            ConfigUsageTemperatureRangeList[(int)TempUsagesSensors.Skin              ] = new UsageRangeData();
            ConfigUsageTemperatureRangeList[(int)TempUsagesSensors.Eir               ] = new UsageRangeData();
            ConfigUsageTemperatureRangeList[(int)TempUsagesSensors.BoardAmbient      ] = new UsageRangeData();
            ConfigUsageTemperatureRangeList[(int)TempUsagesSensors.Chipset           ] = new UsageRangeData();
            ConfigUsageTemperatureRangeList[(int)TempUsagesSensors.SKINSENSOR1       ] = new UsageRangeData();

            // Same pattern for voltages: sized by VoltageUsages.Max, and only the usages listed
            // below receive a UsageRangeData instance.
            ConfigUsageVoltageRangeList = new UsageRangeData[(int)VoltageUsages.Max];
            ConfigUsageVoltageRangeList[(int)VoltageUsages.Vcc                       ] = new UsageRangeData();
            ConfigUsageVoltageRangeList[(int)VoltageUsages.Vccp                      ] = new UsageRangeData();
            ConfigUsageVoltageRangeList[(int)VoltageUsages.Vccsa                     ] = new UsageRangeData();
            ConfigUsageVoltageRangeList[(int)VoltageUsages.PowerDefaultLine1         ] = new UsageRangeData();
            ConfigUsageVoltageRangeList[(int)VoltageUsages.PowerDefaultLine2         ] = new UsageRangeData();
            ConfigUsageVoltageRangeList[(int)VoltageUsages.PowerDefaultLine3         ] = new UsageRangeData();
            ConfigUsageVoltageRangeList[(int)VoltageUsages.PowerDefaultLine4         ] = new UsageRangeData();
            ConfigUsageVoltageRangeList[(int)VoltageUsages.PowerDefaultLine5         ] = new UsageRangeData();
            ConfigUsageVoltageRangeList[(int)VoltageUsages.PowerDefaultLine6         ] = new UsageRangeData();
            ConfigUsageVoltageRangeList[(int)VoltageUsages.PowerDefaultLine7         ] = new UsageRangeData();
            ConfigUsageVoltageRangeList[(int)VoltageUsages.PowerDefaultLine8         ] = new UsageRangeData();
            ConfigUsageVoltageRangeList[(int)VoltageUsages.PowerDefaultLine9         ] = new UsageRangeData();
            ConfigUsageVoltageRangeList[(int)VoltageUsages.PowerDefaultLine10        ] = new UsageRangeData();
            ConfigUsageVoltageRangeList[(int)VoltageUsages.PowerDefaultLine11        ] = new UsageRangeData();
            ConfigUsageVoltageRangeList[(int)VoltageUsages.PowerDefaultLine12        ] = new UsageRangeData();
            ConfigUsageVoltageRangeList[(int)VoltageUsages.Vsus                      ] = new UsageRangeData();
            
            // _Init sets this field again from its own argument, which is null from this
            // constructor, so both assignments end with null.
            TControlAbsolute = null;

            // The voltage margins are kept only as fields; _Init does not copy them into any
            // dictionary, so explicit_defaults has no effect on them.
            DefaultVoltageWarningMargin               = 0.175f;
            DefaultVoltageWarningDynamicLowEndMargin  = 0.3f;
            DefaultVoltageCriticalMargin        = 0.03f;
            DefaultUncoreVoltageWarningMargin   = 0.075f;
            DefaultUncoreVoltageCriticalMargin  = 0.075f;
            DefaultSiliconHighSideMargin  = 0.2f;
            DefaultVoltageMinLevel = 0.3f;
          
            DefaultWdtBootTimeout = 600;     // seconds

            ProcThrottleDetectionEnable = true;           // Enabled by default
            ProcThrottleMeterNormalMax = 2;               // % normal ATE hard failures
            ProcThrottleMeterDangerHigh = 10;             // % ATE hard failures considered very abnormal
            ProcThrottleSampleSize = 100;                 // Number of test iterations 
            ProcThrottleFlagThreshold = 5;                // % ATE hard failures protecting from 
                                                          // false positives


            EnablePowerEventSwitching = true;

            // Must stay after every Default* assignment above, because _Init copies those fields
            // into the limit dictionaries; moving it earlier would copy zeros instead.
            _Init(explicit_defaults, null);
        }
        /// <summary>
        /// Uses the null-valued form of the limit dictionaries. A parameterless public constructor
        /// also lets serializers that need one create instances.
        /// </summary>
        public ManualTuneConfig() :
            this(false)
        {
        }
        #pragma warning restore 0429

        /// <summary>
        /// Rebuilds every dictionary from scratch, so any earlier contents of FeatureAvailability,
        /// FanControllerLimits, MaxFanSpeeds, TemperatureLimits and QstTempUsageWeights are
        /// replaced.
        /// </summary>
        private void _Init(bool explicit_defaults, float? tcontrol_absolute) {
            TControlAbsolute = tcontrol_absolute;
			
			// Every value of the ManualTuning enum starts as available (true); callers that
			// disable a feature must do so after construction.
			FeatureAvailability = new SerializableDictionary<InputParameters.ManualTuning, bool>();
			Array arr = Enum.GetValues(typeof(InputParameters.ManualTuning));
			foreach (InputParameters.ManualTuning feat in arr) {
				FeatureAvailability.Add(feat, true);
			}
			
			// Keys are fan numbers 0 to _MaxFanControllers - 1, so with 8 controllers the keys run
			// 0 through 7, each with its own inner dictionary.
			this.FanControllerLimits = new SerializableDictionary<byte, SerializableDictionary<HardwareConfiguration.Limits, float?>>(_MaxFanControllers);
			for (byte fan_num = 0; fan_num < _MaxFanControllers; fan_num++) {
				float? duty_cycle_min = null;
				float? duty_cycle_max = null;
				// With explicit defaults each fan gets a duty cycle range of 15 to 100; otherwise
				// both ends stay null.
				if (explicit_defaults) {
					duty_cycle_min = DefaultFanControllerDutyCycleMin;
					duty_cycle_max = DefaultFanControllerDutyCycleMax;
				}
				// Each fan gets a separate inner dictionary, so editing one fan's limits does not
				// affect another's.
				SerializableDictionary<HardwareConfiguration.Limits, float?> limits = new SerializableDictionary<HardwareConfiguration.Limits, float?>(2);
				limits.Add(HardwareConfiguration.Limits.Thermals_FanController_DutyCycle_Min, duty_cycle_min);
				limits.Add(HardwareConfiguration.Limits.Thermals_FanController_DutyCycle_Max, duty_cycle_max);
				this.FanControllerLimits.Add(fan_num, limits);
			}
			
            Array fan_usages_array = Enum.GetValues(typeof(Intel.PerfTune.CommonDefs.FanUsages));
            this.MaxFanSpeeds = new SerializableDictionary<Intel.PerfTune.CommonDefs.FanUsages, ushort?>(fan_usages_array.Length);
            // MaxFanSpeeds ends up with one entry per real fan usage; a lookup for MaximumValue or
            // Unknown finds no key.
            foreach (Intel.PerfTune.CommonDefs.FanUsages fan_usage in fan_usages_array) {
            	// Skip the max value label and unknown as we only store 'real' fan usages
            	if (fan_usage != Intel.PerfTune.CommonDefs.FanUsages.MaximumValue && fan_usage != Intel.PerfTune.CommonDefs.FanUsages.Unknown) {
	            	ushort? max_speed = null;
					// With explicit defaults each fan usage gets 5000 from DefaultFanSpeedMax; the
					// ushort field type caps any default at 65535.
					if (explicit_defaults) {
						max_speed = DefaultFanSpeedMax;
					}
					this.MaxFanSpeeds.Add(fan_usage, max_speed);
		        }
            }
            
			Array temp_usage_array = Enum.GetValues(typeof(Intel.PerfTune.CommonDefs.TempUsagesSensors));
            this.TemperatureLimits = new SerializableDictionary<Intel.PerfTune.CommonDefs.TempUsagesSensors, SerializableDictionary<HardwareConfiguration.Limits, float?>>(temp_usage_array.Length);
            foreach (Intel.PerfTune.CommonDefs.TempUsagesSensors temp_usage in temp_usage_array) {
            	// Skip the max value label and unknown as we only store 'real' temp usages
            	if (temp_usage != Intel.PerfTune.CommonDefs.TempUsagesSensors.MaximumValue && temp_usage != Intel.PerfTune.CommonDefs.TempUsagesSensors.Unknown_Accelerometer) {
					// All sixteen limits start null and stay null unless explicit_defaults is
					// true.
					float? relative_heceta_range_min    = null; 
					float? absolute_heceta_range_min    = null; 
					float? relative_qst_range_min       = null; 
					float? absolute_qst_range_min       = null; 		
					float? input_relative_heceta_range_min    = null; 	
					float? input_absolute_heceta_range_min    = null; 	
					float? input_relative_qst_range_min       = null; 	
					float? input_absolute_qst_range_min       = null; 		
					float? normal_min_delta_from_normal_max   = null; 	
					float? high_max_delta_from_normal_max     = null;	
					float? relative_heceta_range_max          = null;
					float? absolute_heceta_range_max          = null;		
					float? relative_qst_range_max_delta       = null;	
					float? absolute_qst_range_max             = null;
					float? input_relative_heceta_range_max    = null;
					float? input_absolute_heceta_range_max    = null;
					// Worked values with explicit defaults: the range minimums become -128, the
					// monitor and input Heceta maximums and the absolute QST maximum become 127,
					// the relative QST max delta becomes 10, the normal-min delta becomes -25 and
					// the high-warning delta becomes 1.5.
					if (explicit_defaults) {
						relative_heceta_range_min = DefaultTempMonitorRelativeHecetaRangeMin;
						absolute_heceta_range_min = DefaultTempMonitorAbsoluteHecetaRangeMin;
						relative_qst_range_min = DefaultTempMonitorRelativeQstRangeMin;
						absolute_qst_range_min = DefaultTempMonitorAbsoluteQstRangeMin;
						input_relative_heceta_range_min = DefaultTempInputRelativeHecetaRangeMin;
						input_absolute_heceta_range_min = DefaultTempInputAbsoluteHecetaRangeMin;
						input_relative_qst_range_min = DefaultTempInputRelativeQstRangeMin;
						input_absolute_qst_range_min = DefaultTempInputAbsoluteQstRangeMin;
						normal_min_delta_from_normal_max = DefaultNormalMinDeltaFromNormalMax;
						high_max_delta_from_normal_max = DefaultHighWarningDeltaFromNormalMax;
						relative_heceta_range_max = DefaultTempMonitorRelativeHecetaRangeMax;
						absolute_heceta_range_max = DefaultTempMonitorAbsoluteHecetaRangeMax;
						relative_qst_range_max_delta = DefaultTempMonitorRelativeQstRangeMaxDelta;
						absolute_qst_range_max = DefaultTempMonitorAbsoluteQstRangeMax;
						input_relative_heceta_range_max = DefaultTempInputRelativeHecetaRangeMax;
						input_absolute_heceta_range_max = DefaultTempInputAbsoluteHecetaRangeMax;
					}

					// The capacity argument is only an initial size; the dictionary grows to hold
					// the sixteen entries added below. Each key is added once, so adding a key
					// twice here would throw.
					SerializableDictionary<HardwareConfiguration.Limits, float?> limits = new SerializableDictionary<HardwareConfiguration.Limits, float?>(5);
					limits.Add(HardwareConfiguration.Limits.Thermals_TempInput_QstAbsolute_RangeMin, input_absolute_qst_range_min);
					limits.Add(HardwareConfiguration.Limits.Thermals_TempMonitor_HecetaRelative_RangeMin, relative_heceta_range_min);
					limits.Add(HardwareConfiguration.Limits.Thermals_TempMonitor_HecetaAbsolute_RangeMin, absolute_heceta_range_min);
					limits.Add(HardwareConfiguration.Limits.Thermals_TempMonitor_QstRelative_RangeMin, relative_qst_range_min);
					limits.Add(HardwareConfiguration.Limits.Thermals_TempMonitor_QstAbsolute_RangeMin, absolute_qst_range_min);
					limits.Add(HardwareConfiguration.Limits.Thermals_TempInput_HecetaRelative_RangeMin, input_relative_heceta_range_min);
					limits.Add(HardwareConfiguration.Limits.Thermals_TempInput_HecetaAbsolute_RangeMin, input_absolute_heceta_range_min);
					limits.Add(HardwareConfiguration.Limits.Thermals_TempInput_QstRelative_RangeMin, input_relative_qst_range_min);
					limits.Add(HardwareConfiguration.Limits.Thermals_NormalMinDeltaFromNormalMax, normal_min_delta_from_normal_max);
					limits.Add(HardwareConfiguration.Limits.Thermals_HighWarningDeltaFromNormalMax, high_max_delta_from_normal_max);
					limits.Add(HardwareConfiguration.Limits.Thermals_TempMonitor_HecetaRelative_RangeMax, relative_heceta_range_max);
					limits.Add(HardwareConfiguration.Limits.Thermals_TempMonitor_HecetaAbsolute_RangeMax, absolute_heceta_range_max);
					limits.Add(HardwareConfiguration.Limits.Thermals_TempMonitorRelativeQstRangeMaxDelta, relative_qst_range_max_delta);
					limits.Add(HardwareConfiguration.Limits.Thermals_TempMonitor_QstAbsolute_RangeMax, absolute_qst_range_max);
					limits.Add(HardwareConfiguration.Limits.Thermals_TempInputRelativeHecetaRangeMax, input_relative_heceta_range_max);
					limits.Add(HardwareConfiguration.Limits.Thermals_TempInputAbsoluteHecetaRangeMax, input_absolute_heceta_range_max);
					// Each sensor usage gets its own limits dictionary, so changes to one sensor's
					// entries do not carry over to others.
					this.TemperatureLimits.Add(temp_usage, limits);
				}
			}
        
			// Left empty; no weights are added here, so readers must handle a missing target key.
			QstTempUsageWeights = new SerializableDictionary<byte, SerializableDictionary<TempUsagesSensors, byte>>(8);     // 8 possible target skin temps
        }
        #endregion Constructors

        #region Fields
        /// <summary>
        /// The explicit numbers fix each member's integer value, so a stored number keeps mapping
        /// to the same member even if the declaration order changes.
        /// </summary>
        [Serializable]
        public enum QstTargetTemperatureLimitType : int {                  // Which portion of the QST range the target temperature should equal
            NormalMin_To_NormalMax      = 0,
            QstNominal_To_NormalMax     = 1,
            NormalMin_To_QstNominal     = 2,
            RangeMin_To_HighWarning     = 3,
            RangeMin_To_RangeMax        = 4
        };

        /// <summary>
        /// Drives both the capacity and the key range of FanControllerLimits; a byte is enough
        /// because the loop counter only has to reach this value.
        /// </summary>
        private const byte _MaxFanControllers = 8;

        // Overall temperature-related data
        public float                    DefaultFanControllerDutyCycleMin;
        public float                    DefaultFanControllerDutyCycleMax;
        public UInt16                   DefaultFanSpeedMax;
        public float                    DefaultDewPoint;
        public float                    DefaultTempMonitorRelativeHecetaRangeMin;
        public float                    DefaultTempMonitorAbsoluteHecetaRangeMin;
        public float                    DefaultTempMonitorRelativeQstRangeMin;
        public float                    DefaultTempMonitorAbsoluteQstRangeMin;
        public float                    DefaultTempInputRelativeHecetaRangeMin;
        public float                    DefaultTempInputAbsoluteHecetaRangeMin;
        public float                    DefaultTempInputRelativeQstRangeMin;
        public float                    DefaultTempInputAbsoluteQstRangeMin;
        public float                    DefaultNormalMinDeltaFromNormalMax;    
        public float                    DefaultHighWarningDeltaFromNormalMax;  
        /// <summary>
        /// Neither this flag nor ThermalInputLimits is set in the constructor, so they start as
        /// false and NormalMin_To_NormalMax (0).
        /// </summary>
        public bool AggressiveThermalMonitorLimits;
        public QstTargetTemperatureLimitType ThermalInputLimits;
        public float                    DefaultTempMonitorRelativeHecetaRangeMax;
        public float                    DefaultTempMonitorAbsoluteHecetaRangeMax;
        public float                    DefaultTempMonitorRelativeQstRangeMaxDelta;
        public float                    DefaultTempMonitorAbsoluteQstRangeMax;
        public float                    DefaultTempInputRelativeHecetaRangeMax;
        public float                    DefaultTempInputAbsoluteHecetaRangeMax;
        /// <summary>
        /// Filled per zone in the constructor; entries are indexed by casting a TemperatureZone
        /// value to int.
        /// </summary>
        public ZoneTemperatureRangeData[]           ConfigZoneTemperatureRangeList;

        // Temperature and voltage usage-specific data
        public UsageRangeData[]         ConfigUsageTemperatureRangeList;
        public UsageRangeData[]         ConfigUsageVoltageRangeList;
 
        /// <summary>
        /// Nullable so that null can stand apart from any numeric setting; both constructors leave
        /// it null.
        /// </summary>
        public float? TControlAbsolute;
        
        /// <summary>
        /// Keyed by every ManualTuning enum value, all true after construction.
        /// </summary>
        public SerializableDictionary<InputParameters.ManualTuning, bool> FeatureAvailability;
        
        // Hardware Thermals Stuff
        public SerializableDictionary<byte, SerializableDictionary<HardwareConfiguration.Limits, float?>> FanControllerLimits;
        /// <summary>
        /// Null values mean no explicit maximum speed was set for that fan usage.
        /// </summary>
        public SerializableDictionary<Intel.PerfTune.CommonDefs.FanUsages, ushort?> MaxFanSpeeds;
        /// <summary>
        /// Outer key is the sensor usage and inner key the limit kind; a null inner value means no
        /// explicit limit.
        /// </summary>
        public SerializableDictionary<Intel.PerfTune.CommonDefs.TempUsagesSensors, SerializableDictionary<HardwareConfiguration.Limits, float?>> TemperatureLimits;
        /// <summary>
        /// Outer key is a byte index and inner values are byte weights per sensor usage; the
        /// constructor leaves it empty.
        /// </summary>
        public SerializableDictionary<byte, SerializableDictionary<Intel.PerfTune.CommonDefs.TempUsagesSensors, byte>> QstTempUsageWeights;
        
        // Overall voltage-related data
        public float                 DefaultVoltageWarningMargin;
        public float                 DefaultVoltageWarningDynamicLowEndMargin;
        public float                 DefaultVoltageCriticalMargin;
        public float                 DefaultUncoreVoltageWarningMargin;
        public float                 DefaultUncoreVoltageCriticalMargin;
        public float                 DefaultSiliconHighSideMargin;
        public float                 DefaultVoltageMinLevel;
        // Overall watchdog-related data
        public UInt32                DefaultWdtBootTimeout;
        /// <summary>
        /// These throttle detection settings come only from the constructor; _Init does not touch
        /// them.
        /// </summary>
        public bool                  ProcThrottleDetectionEnable;
        public float                 ProcThrottleMeterNormalMax;
        public float                 ProcThrottleMeterDangerHigh;
        public int                        ProcThrottleSampleSize;
        public float                      ProcThrottleFlagThreshold;

        /// <summary>
        /// Starts true from the main constructor and is not read or changed anywhere else in this
        /// class.
        /// </summary>
        public bool EnablePowerEventSwitching;
        #endregion Fields
    }
}
