namespace Intel.XTU.Common.AcpiDriverAccess
{
    ///<summary>
    /// Interface for all ACPI Driver classes
    /// </summary>
    public interface IAcpiDriver
    {

        /// <summary>
        /// Gets a value indicating whether the driver is enabled.
        /// </summary>
        bool IsEnabled { get; }

        /// <summary>
        /// Returns the sampling period in milliseconds.
        /// </summary>
        /// <returns>Return the sampling period in milliseconds.</returns>
        uint GetSamplingPeriod();

        /// <summary>
        /// Reads a value from the ACPI Device.
        /// </summary>
        /// <param name="deviceType">The device you want to read from.</param>
        /// <param name="implementationType">The type of the read</param>
        /// <returns>The read value</returns>
        uint Read(uint deviceType, uint implementationType);

        /// <summary>
        /// Writes a value to the ACPI Device.
        /// </summary>
        /// <param name="deviceType">The device you want to write to.</param>
        /// <param name="implementationType">The type of the write</param>
        /// <param name="value">The value to be written.</param>
        void Write(uint deviceType, uint implementationType, uint value);
    }
}
