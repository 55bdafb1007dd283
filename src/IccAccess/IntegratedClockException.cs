using System;

namespace IccAccess
{
    /// <summary>
    /// An integrated clock (ICC) operation failed, possibly due to ICC, MEI, or PCI Bus errors.
    /// </summary>
    public class IntegratedClockException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IntegratedClockException" /> class.
        /// </summary>
        /// <param name="message">The message describing the failure, or null for the default message.</param>
        public IntegratedClockException(string message)
            : base(message)
        {
        }
    }
}
