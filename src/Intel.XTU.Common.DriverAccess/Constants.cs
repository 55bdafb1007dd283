namespace Intel.XTU.Common.DriverAccess
{
    /// <summary>
    /// Constants and helpers for talking to Windows kernel drivers.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Builds an I/O control code, as the CTL_CODE macro of the Windows DDK does.
        /// </summary>
        /// <param name="deviceType">The device type (FILE_DEVICE_*).</param>
        /// <param name="function">The function number.</param>
        /// <param name="method">The buffering method (METHOD_*).</param>
        /// <param name="access">The required access (FILE_*_ACCESS).</param>
        /// <returns>The I/O control code.</returns>
        public static uint CTL_CODE(uint deviceType, uint function, uint method, uint access)
        {
            // Example: device type 0x22, function 0x800, METHOD_BUFFERED (0) and FILE_ANY_ACCESS
            // (0) give 0x222000. Fields are not masked, so function must stay below 0x1000 and
            // method and access below 4.
            return (deviceType << 16) | (access << 14) | (function << 2) | method;
        }
    }
}
