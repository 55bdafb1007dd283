namespace PerfTuneCommon.DataClasses
{
    /// <summary>
    /// The value of one control in a tuning profile
    /// </summary>
    public class TuningItem
    {
        /// <summary>
        /// XmlSerializer needs a parameterless constructor to rebuild items from XML.
        /// </summary>
        public TuningItem()
        {
        }

        public TuningItem(string controlId, TuningValue value, bool enabled)
        {
            this.ControlId = controlId;
            this.ProposedValue = value;
            this.IsEnabled = enabled;
        }

        public string ControlId { get; set; }

        public TuningValue ProposedValue { get; set; }

        public bool IsEnabled { get; set; }
    }
}
