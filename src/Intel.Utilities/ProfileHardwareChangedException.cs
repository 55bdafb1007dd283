/*
 * Exception with a message constructor and a message-plus-inner-exception constructor, adding no
 * fields or behavior of its own.
 */
using System;

namespace Intel.Utilities
{
    public class ProfileHardwareChangedException : Exception
    {
        public ProfileHardwareChangedException(string message)
            : base(message)
        {
        }

        public ProfileHardwareChangedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
