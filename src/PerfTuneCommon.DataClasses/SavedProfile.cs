using System;

namespace PerfTuneCommon.DataClasses
{
    /// <summary>
    /// A profile kept by the service's profile store
    /// </summary>
    public class SavedProfile
    {
        /// <summary>
        /// Unset dates read DateTime.MinValue, and an unset TuningProfile is null.
        /// </summary>
        public string Id { get; set; }

        public string Name { get; set; }

        public DateTime CreationDate { get; set; }

        public DateTime ModifiedDate { get; set; }

        public bool IsReadOnly { get; set; }

        public bool IsUserVisible { get; set; }

        public TuningProfile TuningProfile { get; set; }
    }
}
