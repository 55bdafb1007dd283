/*
 * Exception for a failed kernel driver access, carrying a message and optionally the exception
 * that caused it.
 */
using System;

namespace Intel.XTU.Common.DriverAccess
{
    /// <summary>
    /// Access to a kernel driver failed.
    /// </summary>
    public class DriverAccessException : Exception
    {
        public DriverAccessException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Keeps the underlying exception as InnerException.
        /// </summary>
        public DriverAccessException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
