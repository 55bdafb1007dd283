namespace Intel.PerfTune.Instrumentation
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// Helpers that build the text of trace lines.
    /// </summary>
    public static class LogTools
    {
        public static string Format(string format, params object[] args)
        {
            // Invariant culture makes numbers and dates look the same on every machine; 1.5 never
            // becomes "1,5".
            return String.Format(CultureInfo.InvariantCulture, format, args);
        }

        /// <summary>
        /// The exception with its type, message and stack, and the same for each inner exception.
        /// </summary>
        public static string ExceptionDump(Exception exception)
        {
            var dump = new StringBuilder();
            for (Exception e = exception; e != null; e = e.InnerException)
            {
                // The separator goes only between entries, so the outermost exception comes first
                // with no marker.
                if (dump.Length > 0)
                {
                    dump.AppendLine("--- inner exception ---");
                }

                dump.AppendFormat(CultureInfo.InvariantCulture, "{0}: {1}", e.GetType().FullName, e.Message).AppendLine();
                // Null for an exception that was created but never thrown.
                if (e.StackTrace != null)
                {
                    dump.AppendLine(e.StackTrace);
                }
            }

            return dump.ToString();
        }

        /// <summary>
        /// The method <paramref name="skipFrames"/> frames up from the one that calls this, as "Type.Method".
        /// </summary>
        public static string GetSourceLine(int skipFrames)
        {
            // The +1 skips this method's own frame, so skipFrames 0 names the direct caller.
            var frame = new StackFrame(skipFrames + 1, true);
            var method = frame.GetMethod();
            // Null when the requested depth is past the top of the stack.
            if (method == null)
            {
                return String.Empty;
            }

            string source = method.DeclaringType != null ? method.DeclaringType.Name + "." + method.Name : method.Name;
            // Zero when no line information is available, and the result is then just
            // "Type.Method"; otherwise it looks like "Type.Method(42)".
            if (frame.GetFileLineNumber() > 0)
            {
                source += String.Format(CultureInfo.InvariantCulture, "({0})", frame.GetFileLineNumber());
            }

            return source;
        }

        public static string GetStackTrace()
        {
            // 1 skips this method's own frame.
            return new StackTrace(1, true).ToString();
        }
    }
}
