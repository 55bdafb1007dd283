/*
 * Restarting takes two calls in order: ModifyAccessTokenForShutdown enables the shutdown privilege
 * in this process's token, and Reboot then asks Windows to restart, which it refuses without that
 * privilege. Each method logs a failure and rethrows it, with Win32 failures carried as a
 * Win32Exception holding the last error code.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;

namespace Intel.Utilities
{
    /// <summary>
    /// Restarts the system for settings that take effect at boot.
    /// </summary>
    public static class Shutdown
    {
        #region Native

        /// <summary>
        /// Adjust is needed to enable a privilege; query is asked for along with it.
        /// </summary>
        private const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
        private const uint TOKEN_QUERY = 0x0008;
        private const uint SE_PRIVILEGE_ENABLED = 0x0002;
        private const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
        /// <summary>
        /// AdjustTokenPrivileges reports success even when the token does not hold the privilege;
        /// this last-error code is the only sign of it.
        /// </summary>
        private const int ERROR_NOT_ALL_ASSIGNED = 1300;

        // SHTDN_REASON_FLAG_PLANNED | SHTDN_REASON_MAJOR_APPLICATION | SHTDN_REASON_MINOR_RECONFIG
        private const uint ShutdownReason = 0x80000000 | 0x00040000 | 0x00000004;

        /// <summary>
        /// One LUID_AND_ATTRIBUTES entry inlined; Pack = 4 places Luid at offset 4 and Attributes
        /// at 12, as in the native 16-byte layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TOKEN_PRIVILEGES
        {
            public uint PrivilegeCount;
            public long Luid;
            public uint Attributes;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TOKEN_PRIVILEGES newState,
                                                         uint bufferLength, IntPtr previousState, IntPtr returnLength);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool InitiateSystemShutdownEx(string machineName, string message, uint timeout,
                                                            bool forceAppsClosed, bool rebootAfterShutdown, uint reason);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        #endregion

        /// <summary>
        /// Enables the shutdown privilege in the process's access token.
        /// </summary>
        public static void ModifyAccessTokenForShutdown()
        {
            try
            {
                IntPtr token;
                if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                try
                {
                    TOKEN_PRIVILEGES privileges = new TOKEN_PRIVILEGES();
                    privileges.PrivilegeCount = 1;
                    privileges.Attributes = SE_PRIVILEGE_ENABLED;
                    // Short-circuit order: the lookup fills Luid before the adjust uses it, and
                    // the last error is checked even after a successful adjust.
                    if (!LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, out privileges.Luid) ||
                        !AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero) ||
                        Marshal.GetLastWin32Error() == ERROR_NOT_ALL_ASSIGNED)
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
                finally
                {
                    // The token handle is closed whether or not enabling succeeded.
                    CloseHandle(token);
                }
            }
            catch (Exception ex)
            {
                LoggerBase<Logger>.TraceError("Could not enable the shutdown privilege: {0}", ex.Message);
                // Rethrown after logging, so the failure still reaches the caller.
                throw;
            }
        }

        /// <summary>
        /// Restarts the system now, closing applications.
        /// </summary>
        public static void Reboot()
        {
            try
            {
                LoggerBase<Logger>.Trace("Rebooting the system");
                // Local machine, no message, no delay, applications forced closed, restart after
                // shutdown.
                if (!InitiateSystemShutdownEx(null, null, 0, true, true, ShutdownReason))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            catch (Exception ex)
            {
                LoggerBase<Logger>.TraceError("Could not reboot the system: {0}", ex.Message);
                // Rethrown so the caller learns the restart did not start.
                throw;
            }
        }
    }
}
