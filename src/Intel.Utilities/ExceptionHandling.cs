/*
 * Formats a reason and any exceptions into a timestamped text block and sends it to the Logger
 * trace call that matches the entry type. The single-exception and reason-only Log overloads wrap
 * their input in a list and forward it to the collection overload. That overload calls
 * BuildLogMessage and then switches on the type: Error and Warning have their own trace calls, and
 * every other type goes to plain Trace. DefaultFileName is the only shared state read here; it
 * drives DebugEnabled and is passed on by the reason-only overload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;

namespace Intel.Utilities
{
    public static class ExceptionHandling
    {
        public static string DefaultAppName = null;
        public static string DefaultFileName = null;

        private static object TheLock = new object();

        /// <summary>
        /// True exactly when DefaultFileName holds a non-null value; nothing else is checked.
        /// </summary>
        public static bool DebugEnabled
        {
            get
            {
                return ((ExceptionHandling.DefaultFileName != null) ? true : false);
            }
        }

        public static void Log(EventLogEntryType msg_type,
                               string reason,
                               ICollection<Exception> exceptions,
                               string app_name,
                               string file_name)
        {
            // The last argument is true when a file name is given, but BuildLogMessage replaces it
            // with true, so the file name does not change the text produced.
            string logMsg       = BuildLogMessage(msg_type, reason, exceptions, ((file_name!=null)?true:false));

            switch (msg_type)
            {
                case EventLogEntryType.Error:
                    Logger.TraceError(logMsg);
                    break;

                case EventLogEntryType.Warning:
                    Logger.TraceWarn(logMsg);
                    break;

                // Information, SuccessAudit and FailureAudit all end up in plain Trace.
                default:
                    Logger.Trace(logMsg);
                    break;
            }
        }

        public static void Log(EventLogEntryType msg_type,
                               string reason,
                               Exception exception,
                               string app_name,
                               string file_name)
        {
            // Wraps the single exception so the collection overload does the work; a null
            // exception still becomes a one-element list.
            List<Exception> exceptions = new List<Exception>(1);
            exceptions.Add(exception);
            Log( msg_type, reason, exceptions, app_name, file_name );
        }

        public static void Log(EventLogEntryType msg_type,
                               string reason)
        {
            // A null exception gives a list holding one null entry, so Count is 1. With a null
            // reason the headline therefore reads "Unspecified reason for exception(s).", while
            // the walk below finds no chain to print for that entry.
            Log(msg_type, reason, (Exception)null, null, ExceptionHandling.DefaultFileName);
        }

        // Helper, pulled out in case we need it for other uses/outputs.
        public static string BuildLogMessage(EventLogEntryType msg_type,
                                             string reason,
                                             ICollection<Exception> exceptions,
                                             bool log_exception_info
            )
        {
            // The argument is replaced with true here, so exception details are appended whenever
            // the collection has entries.
            log_exception_info = true;
            StringBuilder log_msg = new StringBuilder();
            log_msg.AppendFormat("------------------------------------------------------------------------------\r\n\r\n", msg_type);
            log_msg.AppendFormat("{0} : {1} : ",
                                 DateTime.Now.ToString("yyyy-MM-dd, HH:mm:ss.fffffff"),
                                 msg_type
                                 );

            // The headline is the reason if one is given; otherwise it is a generic text that
            // depends on whether any exceptions were passed.
            if (reason != null)
            {
                log_msg.AppendFormat("{0}\r\n", reason);
            }
            else
                if (exceptions != null && exceptions.Count > 0)
                {
                    log_msg.AppendFormat("Unspecified reason for exception(s).\r\n");
                }
                else
                {
                    log_msg.AppendFormat("Unspecified error.\r\n");
                }

            // log each exception - the inner exceptions are part of each outer one
            if (log_exception_info && exceptions != null && exceptions.Count > 0)
            {
                // x numbers the exceptions from 0 in collection order and advances for every
                // entry, including null ones that print nothing.
                int x = 0;
                foreach (Exception e in exceptions)
                {
                    Exception ex = null;

                    ex = e;
                    int nesting_level = 0;
                    // Process each level of exception's inner exceptions.
                    while (ex != null)
                    {
                        // Only the outermost exception of each chain gets the "#x" header, and
                        // inner ones are told apart by their Level value: an exception with one
                        // inner exception prints Level=0, then Level=1.
                        if (nesting_level == 0)
                        {
                            log_msg.AppendFormat("\r\nException #{0}\r\n\r\n", x);
                        }

                        // An exception that was never thrown has no stack trace, so it gets the
                        // shorter format.
                        if (ex.StackTrace != null)
                        {
                            log_msg.AppendFormat("(Level={0}, type=\"{1}\"):\r\n{2}\r\n\r\nStack Trace\r\n==>\r\n{3}\r\n<==\r\n",
                                                 nesting_level.ToString(),
                                                 ex.GetType(),
                                                 ex.Message,
                                                 ex.StackTrace);
                        }
                        else
                        {
                            log_msg.AppendFormat("(Level={0}, type=\"{1}\"):\r\n{2}\r\n",
                                                 nesting_level.ToString(),
                                                 ex.GetType(),
                                                 ex.Message);
                        }

                        if (ex.Source != null)
                        {
                            log_msg.AppendFormat("Source={0}\r\n", ex.Source);
                        }
                        else
                        {
                            // Keeps a blank line between levels when Source is missing.
                            log_msg.Append("\r\n");
                        }
                        
                        // Walk thru inner errors, if present.
                        ex = ex.InnerException;
                        nesting_level++;
                    }

                    x++;
                }
            }

            return log_msg.ToString();
        }
    }
}
