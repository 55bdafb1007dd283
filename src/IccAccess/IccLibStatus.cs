namespace IccAccess
{
    /// <summary>
    /// Status results from the IccLibApi.
    /// </summary>
    internal enum IccLibStatus : int
    {
        /// <summary>
        /// The call has succeeded
        /// </summary>
        Success = 0,

        /// <summary>
        /// The call was passed invalid parameters
        /// </summary>
        InvalidParameters = 1,

        /// <summary>
        /// The clock number was not a valid clock
        /// </summary>
        InvalidClockNumber = 2,

        /// <summary>
        /// The call does not own the clock
        /// </summary>
        ClockNotOwned = 3,

        /// <summary>
        /// The call does not own the next boot change
        /// </summary>
        NextBootChangeNotOwned = 4,

        /// <summary>
        /// The clock was not found
        /// </summary>
        ClockNotFound = 5,

        /// <summary>
        /// The frequency value is not a multiple of the stepping or is 0 for spec version 3.x
        /// </summary>
        InvalidFrequencyValue = 6,

        /// <summary>
        /// The frequency value is less than minimum for non-BCLK clock
        /// </summary>
        FrequencyTooLow = 7,

        /// <summary>
        /// The frequency value is more than max for non-BCLK clock
        /// </summary>
        FrequencyTooHigh = 8,

        /// <summary>
        /// The clock is not BCLK and frequency != 0 while sscPercent != 0
        /// </summary>
        FrequencyMustHaveZeroSsc = 9,

        /// <summary>
        /// The clock modifications are not allowed
        /// </summary>
        SscChangeNotAllowed = 10,

        /// <summary>
        /// The mode passed is not a valid mode
        /// </summary>
        InvalidSscMode = 11,

        /// <summary>
        /// The BIOS dos not not support the SSC mode requested
        /// </summary>
        SscModeNotSupported = 12,

        /// <summary>
        /// The SSC percent is out of range
        /// </summary>
        SscOutOfRange = 13,

        /// <summary>
        /// The SSC percent is above the maximum allowed for clock and mode
        /// </summary>
        SscTooHigh = 14,

        /// <summary>
        /// The SSC percent is below the minimum allowed for clock and mode
        /// </summary>
        SscTooLow = 15,

        /// <summary>
        /// The existing frequency values do not allow SSC
        /// </summary>
        SscChangeNotAllowedSscDisabled = 16,

        /// <summary>
        /// Modification of current settings are not allowed for this clock
        /// </summary>
        DynamicChangeNotAllowed = 17,

        /// <summary>
        /// Next boot request is not set properly as it does not contain dependent changes for next boot
        /// </summary>
        IncompatibleBootRequestExists = 18,

        /// <summary>
        /// Overclocking is not enabled by SOC config lock 
        /// </summary>
        RegisterIsLocked = 19,

        /// <summary>
        /// MEI driver failed to intialize. Possibly due to driver failure
        /// </summary>
        MeiInitializationFailed = 20,

        /// <summary>
        /// Connecting to the MEI driver failed. Possibly due to driver failure
        /// </summary>
        MeiConnectionFailed = 21,

        /// <summary>
        /// The firmware returned an unexpected error
        /// </summary>
        UnexpectedFirmwareError = 22,

        /// <summary>
        /// The platform does not support overclocking
        /// </summary>
        UnsupportedHardware = 23,

        /// <summary>
        /// The clock was disabled due to failed programming
        /// </summary>
        ClockDisabledFailedProgramming = 24,

        /// <summary>
        /// An unspecified error has occurred.  This could be anything!
        /// </summary>
        UnspecifiedError = 0xFFFF
    }
}
