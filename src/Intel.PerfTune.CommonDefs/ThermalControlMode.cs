/*
 * Fan control modes stored as a byte; the XmlEnum attributes fix the names XmlSerializer uses for
 * them.
 */
using System.Xml.Serialization;

namespace Intel.PerfTune.CommonDefs
{
    public enum ThermalControlMode : byte
    {
        [XmlEnum(Name = "DutyCycle")]
        DutyCycle = 0,                    //DC Mode
        [XmlEnum(Name = "HecetaTemperature")]
        HecetaTemperature = 1,    //HCTA Mode

        /// <summary>
        /// Aliases that reuse the two values and add no modes.
        /// </summary>
        Manual = DutyCycle,
        ModeNormal = DutyCycle,
        Auto = HecetaTemperature,
        ModeAutomatic = HecetaTemperature
    }
}
