namespace PerfTuneCommon.DataClasses
{
    /// <summary>
    /// A monitor with its range, thresholds and latest value
    /// </summary>
    public class BasicMonitor
    {
        /// <summary>
        /// Value is locked because a decimal is 128 bits and its reads and writes are not atomic,
        /// so an unlocked reader could see half an update. The other properties are not locked.
        /// </summary>
        private readonly object valueLock = new object();
        private decimal value;

        public string Id { get; set; }

        public string DisplayName { get; set; }

        public string Units { get; set; }

        public string FormatString { get; set; }

        public decimal Minimum { get; set; }

        public decimal Maximum { get; set; }

        public decimal LowWarningThreshold { get; set; }

        public decimal LowDangerThreshold { get; set; }

        public decimal HighWarningThreshold { get; set; }

        public decimal HighDangerThreshold { get; set; }

        /// <summary>
        /// The latest value read
        /// </summary>
        public decimal Value
        {
            get
            {
                lock (this.valueLock)
                {
                    return this.value;
                }
            }
        }

        /// <summary>
        /// Records a value read from the monitor
        /// </summary>
        public void UpdateValue(decimal newValue)
        {
            lock (this.valueLock)
            {
                this.value = newValue;
            }
        }
    }
}
