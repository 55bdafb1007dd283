/*
 * Defines a hardware configuration type that holds only an empty constructor and a nested
 * enumeration naming thermal limits, in which two extra names alias the fan duty-cycle bounds.
 */
using System.Xml.Serialization;
using Intel.PerfTune;

namespace Intel.PerfTune.Config
{
    public class HardwareConfiguration
    {
        public HardwareConfiguration()
        {
        }

        /// <summary>
        /// Members take implicit sequential values from zero, so inserting one mid-list shifts
        /// every later value, and any stored or serialized numbers would then point at different
        /// limits; Thermals_TempInputAbsoluteHecetaRangeMax is 18.
        /// </summary>
        public enum Limits
        {
            Thermals_FanController_DutyCycle_Min,
            Thermals_FanController_DutyCycle_Max,
            Thermals_MaxFanSpeed,
            Thermals_TempMonitor_HecetaRelative_RangeMin,
            Thermals_TempMonitor_HecetaAbsolute_RangeMin,
            Thermals_TempMonitor_QstRelative_RangeMin,
            Thermals_TempMonitor_QstAbsolute_RangeMin,
            Thermals_TempInput_HecetaRelative_RangeMin,
            Thermals_TempInput_HecetaAbsolute_RangeMin,
            Thermals_TempInput_QstRelative_RangeMin,
            Thermals_TempInput_QstAbsolute_RangeMin,

            Thermals_NormalMinDeltaFromNormalMax,
            Thermals_HighWarningDeltaFromNormalMax,

            Thermals_TempMonitor_HecetaRelative_RangeMax,
            Thermals_TempMonitor_HecetaAbsolute_RangeMax,
            Thermals_TempMonitorRelativeQstRangeMaxDelta,
            Thermals_TempMonitor_QstAbsolute_RangeMax,

            Thermals_TempInputRelativeHecetaRangeMax,
            Thermals_TempInputAbsoluteHecetaRangeMax,

            // limits of a fan controller's duty cycle (ManualTuneConfig.FanControllerLimits)
            LowerLimit = Thermals_FanController_DutyCycle_Min,
            /// <summary>
            /// LowerLimit equals 0 and UpperLimit equals 1, sharing values with the duty-cycle
            /// entries, so converting 0 or 1 back to a name may yield either alias.
            /// </summary>
            UpperLimit = Thermals_FanController_DutyCycle_Max
        }
    }
}
