namespace PerfTuneCommon.DataClasses
{
    /// <summary>
    /// How a tuning control is shown (from the knob's "ControlType" property)
    /// </summary>
    public enum ControlType
    {
        /// <summary>
        /// None is 0, so a control whose type was never set reads as None.
        /// </summary>
        None,
        Range,
        Toggle,
        ReadOnly
    }
}
