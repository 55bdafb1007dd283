using System;

namespace IccAccess
{
    /// <summary>
    /// The Intel Management Engine Interface (MEI) or the firmware behind it failed or does not support the request.
    /// </summary>
    public class MeiException : IntegratedClockException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MeiException" /> class.
        /// </summary>
        /// <param name="message">The message describing the failure, or null for the default message.</param>
        public MeiException(string message)
            : base(message)
        {
        }
    }
}
