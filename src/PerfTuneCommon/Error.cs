using System;

namespace PerfTuneCommon
{
    /// <summary>
    /// Checks of what the client side expects, logged when they fail
    /// </summary>
    public static class Error
    {
        /// <summary>
        /// Logs and throws when the condition does not hold
        /// </summary>
        public static void Check(bool condition)
        {
            Check(condition, "Check failed");
        }

        /// <summary>
        /// Logs the message and throws when the condition does not hold
        /// </summary>
        public static void Check(bool condition, string message)
        {
            if (!condition)
            {
                // Logged before throwing, so the message is recorded even when a caller catches
                // the exception.
                Logging.LogError(message);
                throw new InvalidOperationException(message);
            }
        }

        /// <summary>
        /// Logs an error that the caller goes on from
        /// </summary>
        public static void Log(string message)
        {
            // Unlike Check, this never throws.
            Logging.LogError(message);
        }
    }
}
