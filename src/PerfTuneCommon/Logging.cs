using System;

using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.RemotingBoundry;

namespace PerfTuneCommon
{
    /// <summary>
    /// Logging for the client side of the tuning utility
    /// </summary>
    public static class Logging
    {
        /// <summary>
        /// Logs an error
        /// </summary>
        public static void LogError (string message)
        {
            LoggerBase<Logger>.TraceError(message);
        }

        /// <summary>
        /// Logs an information message
        /// </summary>
        public static void LogInfo (string message)
        {
            // Same output as Trace.
            LoggerBase<Logger>.Trace(message);
        }

        /// <summary>
        /// Logs an exception
        /// </summary>
        public static void LogException (Exception e)
        {
            // The exception is passed as an argument, so its full ToString text, stack trace
            // included, is logged and any braces in it are not read as format items.
            LoggerBase<Logger>.TraceError("{0}", e);
        }

        /// <summary>
        /// Logs an exception with a message describing what failed
        /// </summary>
        public static void LogException (Exception e, string message)
        {
            LoggerBase<Logger>.TraceError("{0}: {1}", message, e);
        }

        /// <summary>
        /// Logs a trace message
        /// </summary>
        public static void Trace (string message)
        {
            LoggerBase<Logger>.Trace(message);
        }
    }
}
