/*
 * Returns a log that appends each allowed trace line to a text file named after the provider, in
 * the directory of the assembly holding LoggerFactory. Each line carries local time, managed
 * thread id, level and message, and write errors drop the line silently.
 */
namespace Intel.PerfTune.Instrumentation
{
    using System;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// Creates the log of a trace provider: a text file named after the provider, beside this library.
    /// </summary>
    public static class LoggerFactory
    {
        public static ILog CreateLogger(ILoggerInfo info)
        {
            // For example, provider name "Monitoring" gives "Monitoring.log" in that directory.
            return new FileLog(Path.Combine(Path.GetDirectoryName(typeof(LoggerFactory).Assembly.Location), info.ProviderName + ".log"));
        }

        private class FileLog : ILog
        {
            private readonly object m_lock = new object();
            private readonly string m_path;

            public FileLog(string path)
            {
                m_path = path;
                // Information is the lowest TraceLevel, so a new log writes every level.
                AllowedLevel = TraceLevel.Information;
            }

            public bool Enabled
            {
                get { return true; }
            }

            public TraceLevel AllowedLevel { get; set; }

            public void Trace(TraceLevel level, string msg)
            {
                // Levels compare by enum order: with AllowedLevel Warning, Information is dropped
                // and Warning, Error and Fatal are written.
                if (level < AllowedLevel)
                {
                    return;
                }

                string line = String.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}{4}",
                    DateTime.Now, System.Threading.Thread.CurrentThread.ManagedThreadId, level, msg, Environment.NewLine);
                // Serializes appends through this instance only; two FileLog objects with the same
                // path do not share this lock.
                lock (m_lock)
                {
                    try
                    {
                        // IO and access errors are caught, so the line is lost without throwing to
                        // the caller.
                        File.AppendAllText(m_path, line);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }
    }
}
