namespace IccAccess
{
    /// <summary>
    /// A structure liked to the ICC native API.
    /// </summary>
    internal struct ClockRange
    {
        #region Fields

        /// <summary>
        /// Specification indicates this is minimum "operating" freq
        /// </summary>
        internal ulong FrequencyMinimum;

        /// <summary>
        /// Specification indicates this is max "operating" freq
        /// </summary>
        internal ulong FrequencyMaximum;

        /// <summary>
        /// Specification indicates whether mode/percent can be changed
        /// </summary>
        internal byte SscChangeAllowed;

        /// <summary>
        /// Specification indicates high mode support
        /// </summary>
        internal byte SscUpAllowed;

        /// <summary>
        /// Specification indicates centered mode support
        /// </summary>
        internal byte SscCenterAllowed;

        /// <summary>
        /// Specification indicates low mode support
        /// </summary>
        internal byte SscDownAllowed;

        /// <summary>
        /// Specification indicates maximum SSC percent that can be used (approx. 0 to 1.5%)
        /// </summary>
        internal byte SscPercentMax;

        /// <summary>
        /// Specification indicates "what functional devices can this clock run any usage for"
        /// </summary>
        internal ushort Usage;
        #endregion
    }
}
