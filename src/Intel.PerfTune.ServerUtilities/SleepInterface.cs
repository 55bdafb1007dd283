using System;
using System.Runtime.InteropServices;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;

namespace Intel.PerfTune.ServerUtilities
{
    /// <summary>
    /// The sleep manager: keeps the system from sleeping while a registered object works (the server while it
    /// initializes, an auto-tune session while it runs). The coverage belongs to the thread that registers,
    /// which unregisters when its work is done.
    /// </summary>
    public static class SleepInterface
    {
        #region Native

        /// <summary>
        /// With ES_CONTINUOUS the state holds until the next call on the same thread; without it
        /// the flags would only reset the idle timer once.
        /// </summary>
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint SetThreadExecutionState(uint esFlags);

        #endregion

        /// <summary>
        /// Keeps the system awake until <paramref name="listener"/> unregisters.
        /// </summary>
        public static void RegisterForSleepCoverage(object listener)
        {
            // The state belongs to the calling thread and is not counted per listener. One
            // unregister on that thread ends coverage for all.
            _SetExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED, "Sleep coverage started for {0}", listener);
        }

        /// <summary>
        /// Lets the system sleep again once <paramref name="listener"/> is done.
        /// </summary>
        public static void UnregisterForSleepCoverage(object listener)
        {
            // ES_CONTINUOUS alone clears the system-required flag set at registration. The
            // listener is used only in the log.
            _SetExecutionState(ES_CONTINUOUS, "Sleep coverage ended for {0}", listener);
        }

        /// <summary>
        /// Sets the thread's execution state; a failure is logged, the work goes on without coverage.
        /// </summary>
        private static void _SetExecutionState(uint flags, string message, object listener)
        {
            try
            {
                // Returns 0 on failure and the previous state otherwise.
                if (SetThreadExecutionState(flags) == 0)
                {
                    LoggerBase<Logger>.TraceWarn("SetThreadExecutionState failed: error {0}", Marshal.GetLastWin32Error());
                    return;
                }
                LoggerBase<Logger>.Trace(message, listener);
            }
            catch (Exception ex)
            {
                LoggerBase<Logger>.TraceWarn("SetThreadExecutionState is not available: {0}", ex.Message);
            }
        }
    }
}
