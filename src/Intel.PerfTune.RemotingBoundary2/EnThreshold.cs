namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// Monitor thresholds, from low to high: danger, warning, expected range, warning, danger.
    /// </summary>
    public enum EnThreshold
    {
        /// <summary>
        /// The values 0 to 5 ascend from low to high, so thresholds can be ordered by value.
        /// </summary>
        LowDanger,
        LowWarn,
        ExpectedMinimum,
        ExpectedMaximum,
        HighWarn,
        HighDanger,

        /// <summary>
        /// Aliases share values, so Low and LowDanger are the same dictionary key.
        /// </summary>
        Low = LowDanger,
        Low_Ok = LowWarn,
        LowWarningThreshold = LowWarn,
        HighWarningThreshold = HighWarn,
        High_Ok = HighWarn,
        High = HighDanger,
    }
}
