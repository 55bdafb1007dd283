using System.Xml.Serialization;

namespace PerfTuneCommon.DataClasses
{
    /// <summary>
    /// One value of a tuning control, as shown and as the service knows it
    /// </summary>
    public class TuningValue
    {
        /// <summary>
        /// The value formatted for display (units, enumeration name, "*" for hardware controlled)
        /// </summary>
        public string Display { get; set; }

        /// <summary>
        /// Whether the value is the hardware controlled ("Auto") value
        /// </summary>
        public bool IsAuto { get; set; }

        /// <summary>
        /// The numeric value
        /// </summary>
        public decimal RawValue { get; set; }

        /// <summary>
        /// The service's identifier of the value (a ValueID), proposed back to the service as it is
        /// </summary>
        [XmlIgnore]
        public object Value { get; set; }
    }
}
