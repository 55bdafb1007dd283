namespace PerfTuneCommon.DataClasses
{
    /// <summary>
    /// The XMP memory profile control, with the two profiles the memory offers
    /// </summary>
    public class XmpTuningControl : TuningControl
    {
        /// <summary>
        /// The IsSupported flags default to false and the strings to null until filled in.
        /// </summary>
        public string Profile1 { get; set; }

        public string Platform1 { get; set; }

        public bool Profile1IsSupported { get; set; }

        public string Profile2 { get; set; }

        public string Platform2 { get; set; }

        public bool Profile2IsSupported { get; set; }
    }
}
