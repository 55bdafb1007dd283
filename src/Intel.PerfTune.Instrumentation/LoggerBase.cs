/*
 * Static logging front end with one copy of its state per closed type T. The static constructor
 * creates T, hands it to LoggerFactory and keeps the returned ILog. Every Trace, TraceError,
 * TraceWarn, TraceFatal and Debug overload ends in ProcessTrace, which normalises the text in
 * FixUpMessage, writes it to the ILog and then raises Listeners with the same text. Format
 * overloads wrap String.Format in a delegate that ProcessTrace invokes, always with the invariant
 * culture, and the Debug overloads vanish from callers built without LOGGINGDEBUG.
 */
namespace Intel.PerfTune.Instrumentation
{
    using System;
    using System.Threading;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;

    /// <summary>
    /// T supplies the provider GUID, name and ShowSource flag; because every member is static, each
    /// closed type such as LoggerBase&lt;Logger&gt; has its own Log, Info and listener list, shared
    /// by all callers of that type.
    /// </summary>
    [CLSCompliant(false)]
    public class LoggerBase<T> where T : ILoggerInfo, new()
    {
        #region Events

        /// <summary>
        /// Backing delegate for Listeners; it is read and replaced without a lock, so every change
        /// goes through Interlocked.CompareExchange.
        /// </summary>
        private static EventHandler<LoggerEventArgs> logListener;

        public static event EventHandler<LoggerEventArgs> Listeners
        {
            // Lock-free add: combine onto a snapshot and publish only if logListener still equals
            // that snapshot, else retry with the value CompareExchange returned. Example: two
            // threads both read null, one publishes, the other gets a non-null return, loops and
            // combines onto it, so neither handler is lost.
            add
            {
                EventHandler<LoggerEventArgs> handler = logListener;
                EventHandler<LoggerEventArgs> initialHandler;
                do
                {
                    initialHandler = handler;
                    handler = Interlocked.CompareExchange(ref logListener,
                        (EventHandler<LoggerEventArgs>)Delegate.Combine(initialHandler, value), initialHandler);
                }
                while (handler != initialHandler);
            }

            // Same retry loop with Delegate.Remove; removing a handler that was never added leaves
            // the list as it is, and removing the last one sets the field to null, which
            // OnLogMessage treats as no listeners.
            remove
            {
                EventHandler<LoggerEventArgs> handler = logListener;
                EventHandler<LoggerEventArgs> initialHandler;
                do
                {
                    initialHandler = handler;
                    handler = Interlocked.CompareExchange(ref logListener,
                        (EventHandler<LoggerEventArgs>)Delegate.Remove(initialHandler, value), initialHandler);
                }
                while (handler != initialHandler);
            }
        }

        /// <summary>
        /// Raised after the ILog write with the ILog instance as sender and the already fixed-up
        /// text; a handler that throws makes the exception propagate out of the trace call that
        /// raised it.
        /// </summary>
        private static void OnLogMessage(TraceLevel lvl, string msg)
        {
            // With no subscribers the event step does nothing.
            if (logListener != null)
            {
                logListener(Log, new LoggerEventArgs(lvl, msg));
            }
        }
        #endregion

        #region Internals
        
        /// <summary>
        /// Both are set once in the static constructor and then shared by every call on this closed
        /// type.
        /// </summary>
        private static ILog Log { get; set; }
        private static ILoggerInfo Info { get; set; }

        /// <summary>
        /// Runs once per closed type before its first static member is used. Info must exist before
        /// CreateLogger, which receives it. If T's constructor or the factory throws, the type
        /// initializer fails and every later call on this type throws TypeInitializationException.
        /// </summary>
        static LoggerBase() 
        {
            Info = new T();
            Log = LoggerFactory.CreateLogger(Info);
        }

        /// <summary>
        /// msg must not be null, since Trim dereferences it; the result replaces the caller's
        /// string through ref.
        /// </summary>
        private static void FixUpMessage(ref string msg)
        {
            // Replace makes one left-to-right pass, so a run of three newlines becomes two, not
            // one: the first pair collapses and the leftover newline stays.
            msg = msg.Trim().Replace(Environment.NewLine + Environment.NewLine, Environment.NewLine);
            if (Info.ShowSource)
            {
                string source = LogTools.GetSourceLine(3);
                // An empty source string means no prefix is added.
                if (source.Length > 0)
                {
                    source += ": ";
                    // Prefixes the first line and every line after a newline. Example: source "S"
                    // and text "a" + NewLine + "b" give "S: a" + NewLine + "S: b".
                    msg = source + msg.Replace(Environment.NewLine, Environment.NewLine + source);
                }
            }
        }

        /// <summary>
        /// Fix-up runs first so the ILog and the listeners receive identical text.
        /// </summary>
        private static void ProcessTrace(TraceLevel level, string msg)
        {
            FixUpMessage(ref msg);
            Log.Trace(level, msg);
            OnLogMessage(level, msg);
        }

        /// <summary>
        /// buildMsg is invoked on every call, whatever Log.Enabled or AllowedLevel say, so a bad
        /// format string throws its FormatException at the trace call itself.
        /// </summary>
        private static void ProcessTrace(TraceLevel level, Func<string> buildMsg)
        {
            string message = buildMsg();

            FixUpMessage(ref message);
            Log.Trace(level, message);
            OnLogMessage(level, message);
        }

        /// <summary>
        /// Calls to this method are removed unless DEBUG is defined. The Guid is built only to
        /// parse the string; a malformed string logs a fatal trace through this same logger and
        /// then fails Trace.Assert, while a null string throws ArgumentNullException, which is not
        /// caught here.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.Guid")]
        [Conditional("DEBUG")]
        private static void ValidateGuid(string guidString)
        {
            try
            {                
                new Guid(guidString);
            }
            catch (FormatException)
            {
                TraceFatal("\"{0}\" is an invalid GUID string!", guidString);
                System.Diagnostics.Trace.Assert(false, "Invalid GUID string!");
            }
        }

        #endregion

        #region Log stuff

        /// <summary>
        /// Only reports the ILog's state; none of the trace methods here check it before building
        /// or writing a message.
        /// </summary>
        public static bool Enabled
        {
            get
            {
                return Log.Enabled;
            }
        }

        /// <summary>
        /// Reads and writes go straight to the shared ILog, so a change affects every caller of
        /// this closed type.
        /// </summary>
        public static TraceLevel AllowedLevel
        {
            get { return Log.AllowedLevel; }
            set { Log.AllowedLevel = value; }
        }
        #endregion

        #region Traces (always compiled in)

        /// <summary>
        /// Information-level overloads: a plain string goes to ProcessTrace as it is, while the
        /// format overloads wrap String.Format in a delegate.
        /// </summary>
        public static void Trace(string msg)
        {
            ProcessTrace(TraceLevel.Information, msg);
        }

        /// <summary>
        /// The builder runs inside ProcessTrace, on the calling thread, before fix-up.
        /// </summary>
        public static void Trace(Func<string> msgBuilder)
        {
            ProcessTrace(TraceLevel.Information, msgBuilder);
        }

        /// <summary>
        /// arg0 is captured by the anonymous method; with the invariant culture, Trace("{0}", 1.5)
        /// gives "1.5" whatever the thread culture is.
        /// </summary>
        public static void Trace(string format, object arg0)
        {
            ProcessTrace(TraceLevel.Information, delegate()
                {
                    return String.Format(CultureInfo.InvariantCulture, format, arg0);
                });
        }

        /// <summary>
        /// args is passed as the whole argument array, so {0}, {1} and so on index into it, and an
        /// index past its end throws FormatException.
        /// </summary>
        public static void Trace(string format, params object[] args)
        {
            ProcessTrace(TraceLevel.Information, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, args);
            });
        }

        public static void Trace(string format, object arg0, object arg1)
        {
            ProcessTrace(TraceLevel.Information, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, arg0, arg1);
            });
        }

        public static void Trace(string format, object arg0, object arg1, object arg2)
        {
            ProcessTrace(TraceLevel.Information, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, arg0, arg1, arg2);
            });
        }

        /// <summary>
        /// Same shapes as Trace but at TraceLevel.Error.
        /// </summary>
        public static void TraceError(string msg)
        {
            ProcessTrace(TraceLevel.Error, msg);
        }

        public static void TraceError(Func<string> msgBuilder)
        {
            ProcessTrace(TraceLevel.Error, msgBuilder);
        }

        public static void TraceError(string format, object arg0)
        {
            ProcessTrace(TraceLevel.Error, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, arg0);
            });
        }

        public static void TraceError(string format, params object[] args)
        {
            ProcessTrace(TraceLevel.Error, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, args);
            });
        }

        public static void TraceError(string format, object arg0, object arg1)
        {
            ProcessTrace(TraceLevel.Error, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, arg0, arg1);
            });
        }

        public static void TraceError(string format, object arg0, object arg1, object arg2)
        {
            ProcessTrace(TraceLevel.Error, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, arg0, arg1, arg2);
            });
        }

        /// <summary>
        /// Same shapes as Trace but at TraceLevel.Warning.
        /// </summary>
        public static void TraceWarn(string msg)
        {
            ProcessTrace(TraceLevel.Warning, msg);
        }

        public static void TraceWarn(Func<string> msgBuilder)
        {
            ProcessTrace(TraceLevel.Warning, msgBuilder);
        }

        public static void TraceWarn(string format, object arg0)
        {
            ProcessTrace(TraceLevel.Warning, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, arg0);
            });
        }

        public static void TraceWarn(string format, params object[] args)
        {
            ProcessTrace(TraceLevel.Warning, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, args);
            });
        }

        public static void TraceWarn(string format, object arg0, object arg1)
        {
            ProcessTrace(TraceLevel.Warning, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, arg0, arg1);
            });
        }

        public static void TraceWarn(string format, object arg0, object arg1, object arg2)
        {
            ProcessTrace(TraceLevel.Warning, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, arg0, arg1, arg2);
            });
        }

        /// <summary>
        /// Same shapes as Trace but at TraceLevel.Fatal; ValidateGuid reports a malformed GUID
        /// through these overloads.
        /// </summary>
        public static void TraceFatal(string msg)
        {
            ProcessTrace(TraceLevel.Fatal, msg);
        }

        public static void TraceFatal(Func<string> msgBuilder)
        {
            ProcessTrace(TraceLevel.Fatal, msgBuilder);
        }

        public static void TraceFatal(string format, object arg0)
        {
            ProcessTrace(TraceLevel.Fatal, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, arg0);
            });
        }

        public static void TraceFatal(string format, params object[] args)
        {
            ProcessTrace(TraceLevel.Fatal, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, args);
            });
        }

        public static void TraceFatal(string format, object arg0, object arg1)
        {
            ProcessTrace(TraceLevel.Fatal, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, arg0, arg1);
            });
        }

        public static void TraceFatal(string format, object arg0, object arg1, object arg2)
        {
            ProcessTrace(TraceLevel.Fatal, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, arg0, arg1, arg2);
            });
        }
        #endregion

        #region Debug traces (compiled out depending on configuration)

        /// <summary>
        /// Conditional removes each call, including the evaluation of its arguments, from callers
        /// compiled without LOGGINGDEBUG, though the method itself still exists; the level used is
        /// Information, the same as Trace.
        /// </summary>
        [Conditional("LOGGINGDEBUG")]
        public static void Debug(string msg)
        {
            ProcessTrace(TraceLevel.Information, msg);
        }

        [Conditional("LOGGINGDEBUG")]
        public static void Debug(Func<string> msgBuilder)
        {
            ProcessTrace(TraceLevel.Information, msgBuilder);
        }

        [Conditional("LOGGINGDEBUG")]
        public static void Debug(string format, object arg0)
        {
            ProcessTrace(TraceLevel.Information, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, arg0);
            });
        }

        [Conditional("LOGGINGDEBUG")]
        public static void Debug(string format, params object[] args)
        {
            ProcessTrace(TraceLevel.Information, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, args);
            });
        }

        [Conditional("LOGGINGDEBUG")]
        public static void Debug(string format, object arg0, object arg1)
        {
            ProcessTrace(TraceLevel.Information, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, arg0, arg1);
            });
        }
        [Conditional("LOGGINGDEBUG")]
        public static void Debug(string format, object arg0, object arg1, object arg2)
        {
            ProcessTrace(TraceLevel.Information, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, arg0, arg1, arg2);
            });
        }

        /// <summary>
        /// Error-level twin of Debug, dropped from callers compiled without LOGGINGDEBUG.
        /// </summary>
        [Conditional("LOGGINGDEBUG")]
        public static void DebugError(string msg)
        {
            ProcessTrace(TraceLevel.Error, msg);
        }

        [Conditional("LOGGINGDEBUG")]
        public static void DebugError(Func<string> msgBuilder)
        {
            ProcessTrace(TraceLevel.Error, msgBuilder);
        }

        [Conditional("LOGGINGDEBUG")]
        public static void DebugError(string format, object arg0)
        {
            ProcessTrace(TraceLevel.Error, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, arg0);
            });
        }

        [Conditional("LOGGINGDEBUG")]
        public static void DebugError(string format, params object[] args)
        {
            ProcessTrace(TraceLevel.Error, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, args);
            });
        }

        [Conditional("LOGGINGDEBUG")]
        public static void DebugError(string format, object arg0, object arg1)
        {
            ProcessTrace(TraceLevel.Error, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, arg0, arg1);
            });
        }

        [Conditional("LOGGINGDEBUG")]
        public static void DebugError(string format, object arg0, object arg1, object arg2)
        {
            ProcessTrace(TraceLevel.Error, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, arg0, arg1, arg2);
            });
        }

        /// <summary>
        /// Warning-level twin of Debug, dropped from callers compiled without LOGGINGDEBUG.
        /// </summary>
        [Conditional("LOGGINGDEBUG")]
        public static void DebugWarn(string msg)
        {
            ProcessTrace(TraceLevel.Warning, msg);
        }

        [Conditional("LOGGINGDEBUG")]
        public static void DebugWarn(Func<string> msgBuilder)
        {
            ProcessTrace(TraceLevel.Warning, msgBuilder);
        }

        [Conditional("LOGGINGDEBUG")]
        public static void DebugWarn(string format, object arg0)
        {
            ProcessTrace(TraceLevel.Warning, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, arg0);
            });
        }

        [Conditional("LOGGINGDEBUG")]
        public static void DebugWarn(string format, params object[] args)
        {
            ProcessTrace(TraceLevel.Warning, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, args);
            });
        }

        [Conditional("LOGGINGDEBUG")]
        public static void DebugWarn(string format, object arg0, object arg1)
        {
            ProcessTrace(TraceLevel.Warning, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, arg0, arg1);
            });
        }

        [Conditional("LOGGINGDEBUG")]
        public static void DebugWarn(string format, object arg0, object arg1, object arg2)
        {
            ProcessTrace(TraceLevel.Warning, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, arg0, arg1, arg2);
            });
        }

        /// <summary>
        /// Fatal-level twin of Debug, dropped from callers compiled without LOGGINGDEBUG; the text
        /// still passes through the same fix-up and listeners when it is compiled in.
        /// </summary>
        [Conditional("LOGGINGDEBUG")]
        public static void DebugFatal(string msg)
        {
            ProcessTrace(TraceLevel.Fatal, msg);
        }

        [Conditional("LOGGINGDEBUG")]
        public static void DebugFatal(Func<string> msgBuilder)
        {
            ProcessTrace(TraceLevel.Fatal, msgBuilder);
        }

        [Conditional("LOGGINGDEBUG")]
        public static void DebugFatal(string format, object arg0)
        {
            ProcessTrace(TraceLevel.Fatal, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, arg0);
            });
        }

        [Conditional("LOGGINGDEBUG")]
        public static void DebugFatal(string format, params object[] args)
        {
            ProcessTrace(TraceLevel.Fatal, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, args);
            });
        }

        [Conditional("LOGGINGDEBUG")]
        public static void DebugFatal(string format, object arg0, object arg1)
        {
            ProcessTrace(TraceLevel.Fatal, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, arg0, arg1);
            });
        }

        [Conditional("LOGGINGDEBUG")]
        public static void DebugFatal(string format, object arg0, object arg1, object arg2)
        {
            ProcessTrace(TraceLevel.Fatal, delegate()
            {
                return String.Format(CultureInfo.InvariantCulture, format, arg0, arg1, arg2);
            });
        }
        #endregion
    }
}
