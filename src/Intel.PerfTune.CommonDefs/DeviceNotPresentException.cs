using System;

namespace Intel.PerfTune.CommonDefs
{
    /// <summary>
    /// The device for a requested item is not present or not supported.
    /// </summary>
    public class DeviceNotPresentException : Exception
    {
        public DeviceNotPresentException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Wraps the lower-level failure as InnerException so its cause and stack trace stay with
        /// the report.
        /// </summary>
        public DeviceNotPresentException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
