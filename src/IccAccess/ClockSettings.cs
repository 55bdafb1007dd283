namespace IccAccess
{
    /// <summary>
    /// A structure liked to the ICC native API.
    /// </summary>
    internal struct ClockSettings
    {
        #region Fields

        /// <summary>
        /// Specification indicates this is a read/write field (to get/set frequency)
        /// </summary>
        internal ulong Frequency;

        /// <summary>
        /// Specification indicates this is a read/write field (to get/set SSC mode)
        /// </summary>
        internal SscMode Mode;

        /// <summary>
        /// Specification indicates this is a read/write field (to get/set SSC dither value)
        /// </summary>
        internal byte SscPercent;
        #endregion
    }
}
