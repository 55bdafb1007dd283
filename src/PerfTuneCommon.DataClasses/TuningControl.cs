using System.Collections.Generic;

namespace PerfTuneCommon.DataClasses
{
    /// <summary>
    /// A tuning control (a knob of the service) with its values
    /// </summary>
    public class TuningControl
    {
        public TuningControl()
        {
            // Starts as an empty list so values can be added without a null check; the setter can
            // still replace it with null.
            this.PossibleValues = new List<TuningValue>();
        }

        public string Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Category { get; set; }

        /// <summary>
        /// The error or warning the knob's metadata holds
        /// </summary>
        public string Error { get; set; }

        public string FormatString { get; set; }

        /// <summary>
        /// The fan controllers or zones the control belongs to
        /// </summary>
        public string RelatedControls { get; set; }

        public string RelatedFans { get; set; }

        /// <summary>
        /// Reads None when never set.
        /// </summary>
        public ControlType ControlType { get; set; }

        public bool Hidden { get; set; }

        public bool IsEnabled { get; set; }

        public bool IsSettable { get; set; }

        public bool IsRebootRequired { get; set; }

        public bool AllowForceReboot { get; set; }

        /// <summary>
        /// The four values below are null until set, and nothing here ties them to PossibleValues.
        /// </summary>
        public TuningValue ActiveValue { get; set; }

        public TuningValue BootValue { get; set; }

        public TuningValue DefaultValue { get; set; }

        public TuningValue ProposedValue { get; set; }

        /// <summary>
        /// The values the control may be set to
        /// </summary>
        public List<TuningValue> PossibleValues { get; set; }
    }
}
