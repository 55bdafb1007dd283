/*
 * Signals a failed hardware command, carrying a message and, through the second constructor, the
 * exception that caused it.
 */
using System;

namespace Intel.PerfTune.CommonDefs
{
    /// <summary>
    /// A hardware command failed.
    /// </summary>
    public class HardwareException : Exception
    {
        public HardwareException(string message)
            : base(message)
        {
        }

        public HardwareException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
