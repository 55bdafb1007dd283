namespace IccAccess
{
    /// <summary>
    /// Spread spectrum clocking mode as defined by the hardware specification
    /// </summary>
    public enum SscMode : int
    {
        /// <summary>
        /// Spread spectrum is off
        /// </summary>
        None = 0,

        /// <summary>
        /// Clock is programmed to run at a higher frequency for spectrum edge spikes (EMI/RFI)
        /// </summary>
        Up = 1,

        /// <summary>
        /// Clock is programmed to run centered about frequency for spectrum edge spikes (EMI/RFI)
        /// </summary>
        Center = 2,

        /// <summary>
        /// Clock is programmed to run at a lowered frequency for spectrum edge spikes (EMI/RFI)
        /// </summary>
        Down = 4
    }
}
