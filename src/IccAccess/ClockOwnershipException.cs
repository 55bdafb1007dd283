using System;

namespace IccAccess
{
    /// <summary>
    /// The caller does not own the clock it tried to change.
    /// </summary>
    public class ClockOwnershipException : IntegratedClockException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ClockOwnershipException" /> class.
        /// </summary>
        /// <param name="message">The message describing the failure, or null for the default message.</param>
        public ClockOwnershipException(string message)
            : base(message)
        {
        }
    }
}
