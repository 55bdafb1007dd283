namespace Intel.XTU.Common.DriverAccess
{
    /// <summary>
    /// Interface for access to a kernel driver through its device.
    /// </summary>
    public interface IAccessDriver
    {
        /// <summary>
        /// Gets a value indicating whether the driver's device is open for access.
        /// </summary>
        bool CanAccess { get; }

        /// <summary>
        /// Issues an IOCTL that takes no input and returns a 32-bit value.
        /// </summary>
        /// <param name="ioControlCode">The IOCTL to issue.</param>
        /// <param name="output">The value the driver returned.</param>
        /// <exception cref="DriverAccessException">The driver could not be reached or refused the IOCTL.</exception>
        void DeviceIoControl(uint ioControlCode, out uint output);

        /// <summary>
        /// Issues an IOCTL with an input structure and reads back an output structure.
        /// </summary>
        /// <typeparam name="TIn">Type of the input buffer.</typeparam>
        /// <typeparam name="TOut">Type of the output buffer.</typeparam>
        /// <param name="ioControlCode">The IOCTL to issue.</param>
        /// <param name="input">The input passed to the driver.</param>
        /// <param name="output">The output the driver returned.</param>
        /// <exception cref="DriverAccessException">The driver could not be reached or refused the IOCTL.</exception>
        void DeviceIoControl<TIn, TOut>(uint ioControlCode, TIn input, out TOut output);
    }
}
