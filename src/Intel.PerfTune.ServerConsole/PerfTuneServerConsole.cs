/*
 * Starts and stops a PerfTuneServer from a console host, logging to both the trace log and the
 * console. Main hooks an unhandled-exception logger and marks launch progress. It then creates and
 * starts the server on the lazily built singleton, and reports the outcome to subscribers of
 * OnServerStarted. ServerConsoleStop stops the server that Main stored on the singleton and clears
 * the launch progress, so Main must run first. Defining CODE_ANALYSIS keeps the SuppressMessage
 * attributes below, which are conditional on that symbol.
 */
#define CODE_ANALYSIS
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;


using Intel.PerfTune.Instrumentation.Core; // Error Logger;
using Intel.PerfTune.Server;
using Intel.PerfTune.ServerConsole.Properties;
using Intel.Utilities;

namespace Intel.PerfTune.ServerConsole
{
    /// <summary>A singleton to start the XTU PerfTuneServer from the console.</summary>
    /// <remarks>Does not depend on any particular UI subsystem, e.g. Win Forms or WPF;
    /// and maintains a clean separation of concerns.</remarks>
    public sealed class PerfTuneServerConsole
    {
        private const string CONFIG = "config";
        private const string CLIENT_PATH = "clientpath";
        private const string CLIENT_TYPE = "clienttype";
        private const string REBOOT = "reboot";
        private const string EXECUTABLE = "perftuneserverconsole.exe";
        private const string DEBUG_SET = "debug";
        private const string REGISTRY_ENTRY_PATH = @"SOFTWARE\Intel\XTUservice";

        /// <summary>
        /// Subscribers receive true only when the server was created and Start returned without
        /// throwing.
        /// </summary>
        public delegate void DelegateServerStarted(bool success);
        private static DelegateServerStarted _cbServerStarted;
        /// <summary>
        /// Every console message is also traced, so console output and the log stay in step.
        /// </summary>
        public static void WriteLine(string str)
        {
            Logger.Trace(str);
            Console.WriteLine(str);
        }
        public static void WriteLine(string str, object obj)
        {
            // AppendFormat inserts obj at {0}, so a stray brace in str causes a FormatException.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendFormat(str, obj);
            WriteLine(sb.ToString());
        }

        /// <summary>The callback function set by the external app.</summary>
        public static event DelegateServerStarted OnServerStarted
        {
            add
            {
                // Lock-free add: it combines the handler with the delegate it last read.
                // CompareExchange stores the result only if the field still holds that delegate.
                // Otherwise the loop retries with the newer value it returned. If two threads add
                // A and B at once, one swap fails and retries on top of the other, so neither
                // handler is lost.
                DelegateServerStarted comparand,
                                      cbEvent = _cbServerStarted;

                do
                {
                    comparand = cbEvent;

                    DelegateServerStarted mcbEvent = (DelegateServerStarted)Delegate.Combine(comparand, value);
                    cbEvent = System.Threading.Interlocked.CompareExchange<DelegateServerStarted>(ref _cbServerStarted,
                                                                                                mcbEvent, comparand);
                } while (cbEvent != comparand);
            }
            remove
            {
                DelegateServerStarted comparand,
                                      cbEvent = _cbServerStarted;

                do
                {
                    comparand = cbEvent;

                    // Delegate.Remove drops the last occurrence of value and returns null when the
                    // list becomes empty. The same compare-and-retry loop as add keeps concurrent
                    // removals from overwriting each other.
                    DelegateServerStarted mcbEvent = (DelegateServerStarted)Delegate.Remove(comparand, value);
                    cbEvent = System.Threading.Interlocked.CompareExchange<DelegateServerStarted>(ref _cbServerStarted,
                                                                                                mcbEvent, comparand);
                } while (cbEvent != comparand);
            }
        }

        private static object sync = new object();
        /// <summary>
        /// Volatile makes a thread that skips the lock see a fully constructed instance.
        /// </summary>
        static volatile PerfTuneServerConsole instance;
        public static PerfTuneServerConsole Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (sync)
                    {
                        // Checked again inside the lock because another thread may have created
                        // the instance while this one waited.
                        if (instance == null)
                        {
                            instance = new PerfTuneServerConsole();
                        }
                    }
                }

                return instance;
            }
        }
        private PerfTuneServer m_PerfTuneServer;

        /// <summary>
        /// The object parameter fits single-argument thread or callback signatures. It must hold a
        /// string array, or the cast throws InvalidCastException.
        /// </summary>
        public static void AlternateMain(Object test)
        {
            Main((string[])test);
        }

        /// <summary>The callback for unhandled exceptions.</summary>
        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The as-cast yields null when the thrown object does not derive from Exception, and
            // the else branch handles that case.
            Exception exc = e.ExceptionObject as Exception;

            Logger.TraceError("UNHANDLED EXCEPTION ENCOUNTERED");
            Logger.TraceError("IsTerminating: {0}", e.IsTerminating);
            if (exc != null)
            {
                Logger.TraceError("Exception:");
                Logger.TraceError(exc.ToString());
            }
            else
            {
                string excType = "<null>";
                if (e.ExceptionObject != null)
                    excType = e.ExceptionObject.GetType().ToString();

                Logger.TraceError("Unhandled exception provided ExceptionObject was unrecognized type: {0}", excType);
            }
        }

        /// <summary>The static entry point to the console mode (apart from Main()).</summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Reflection.Assembly.LoadFile")]
        public static void Main(String[] args)
        {
            bool bServerStarted = false;

            WriteLine("XTU Server starting...");


            Logger.Trace("Registering unhandled exception tracer.");
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

            // Marks the launch as in progress. ServerConsoleStop clears it again.
            XtuServiceLaunchProgress.UpdateProgressInfo(true);

            List<Exception> exceptionsList = new List<Exception>();
            try
            {
                // The server is kept on the singleton so that ServerConsoleStop can reach the same
                // object later.
                Instance.m_PerfTuneServer = new PerfTuneServer();
                Instance.m_PerfTuneServer.Start(null);
                bServerStarted = true;
                WriteLine("XTU Server started.");
            }
            catch (Exception e)
            {
                bServerStarted = false;
                exceptionsList.Add(e);
                Logger.TraceError(Resources.FAIL_UnexpectedErrorStarting);
                Logger.TraceError(e.ToString());
            }
            finally
            {
                // Running in finally means subscribers hear the result on both success and
                // failure, including false after an exception.
                Logger.Trace("Sending server start signal: {0}", bServerStarted);
                if (_cbServerStarted != null)
                    _cbServerStarted(bServerStarted);
            }
        }

        /// <summary>Clears the progress info.</summary>
        /// <param name="ignored"><b>Ignored.</b></param>
        private static void _ClearLaunchProgress(object ignored)
        {
            XtuServiceLaunchProgress.ClearProgressInfo();
        }

        public static void ServerConsoleStop()
        {
            try
            {
                PerfTuneServerConsole mInstance = Instance;
                if (mInstance != null)
                    mInstance.m_PerfTuneServer.Stop();
                // This runs only if Stop did not throw, so a failed stop leaves the launch
                // progress set and is just logged.
                _ClearLaunchProgress(null);
            }
            catch (Exception ex)
            {

                Logger.TraceError(Resources.FAIL_UnexpectedErrorStopping);
                Logger.TraceError(ex.ToString());
            }
            // Printed whether or not stopping succeeded.
            WriteLine("XTU Server stopped.");
        }
    }
}
