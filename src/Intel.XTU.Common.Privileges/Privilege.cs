using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;

namespace Intel.XTU.Common.Privileges
{
    /// <summary>
    /// Administrative rights and the privileges needed to talk to drivers.
    /// </summary>
    public static class Privilege
    {
        #region Native

        private const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
        private const uint TOKEN_QUERY = 0x0008;
        private const uint SE_PRIVILEGE_ENABLED = 0x0002;
        private const int ERROR_NOT_ALL_ASSIGNED = 1300;

        /// <summary>TOKEN_PRIVILEGES: a count, then a LUID and its attributes for each privilege.</summary>
        private const int CountSize = 4, EntrySize = 12;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, IntPtr newState,
                                                         int bufferLength, IntPtr previousState, out int returnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        #endregion

        /// <summary>
        /// Gets a value indicating whether the process runs with administrative rights
        /// (a member of the Administrators role; under Mono on Unix, root).
        /// </summary>
        public static bool IsAdmin
        {
            get
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    // Checked on every access, so a new token is read each time.
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
        }

        /// <summary>
        /// Holds the named privileges for the scope of the returned object. They belong to an administrative
        /// process only; without administrative rights they cannot be held.
        /// </summary>
        /// <param name="privileges">The privilege names, e.g. "SeAuditPrivilege".</param>
        /// <returns>The scope; dispose it when the privileged work is done.</returns>
        /// <exception cref="SecurityException">The process lacks administrative rights.</exception>
        public static IDisposable ElevatePrivileges(IEnumerable<string> privileges)
        {
            if (!IsAdmin)
            {
                // The privileges are only enumerated here on the failure path. Otherwise ToList
                // enumerates them once.
                throw new SecurityException(string.Format("{0} require administrative privileges.", string.Join(", ", privileges)));
            }

            return new PrivilegeScope(privileges.ToList());
        }

        /// <summary>
        /// The scope of held privileges: enables them in the process token, and puts back their previous state
        /// when disposed.
        /// </summary>
        private sealed class PrivilegeScope : IDisposable
        {
            private IntPtr m_Token;
            private IntPtr m_PreviousState;

            public PrivilegeScope(IList<string> privileges)
            {
                // A count followed by one 12-byte entry per privilege. For two privileges, 4 + 12
                // * 2 = 28 bytes.
                int size = CountSize + EntrySize * privileges.Count;
                IntPtr newState = Marshal.AllocHGlobal(size);
                m_PreviousState = Marshal.AllocHGlobal(size);
                // A zero count lets Dispose restore safely if it runs before AdjustTokenPrivileges
                // fills this buffer.
                Marshal.WriteInt32(m_PreviousState, 0);
                try
                {
                    if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out m_Token))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    Marshal.WriteInt32(newState, privileges.Count);
                    for (int i = 0; i < privileges.Count; i++)
                    {
                        long luid;
                        if (!LookupPrivilegeValue(null, privileges[i], out luid))
                        {
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                        }
                        // The LUID is at 4 + 12 * i and its attributes 8 bytes after it.
                        Marshal.WriteInt64(newState, CountSize + EntrySize * i, luid);
                        Marshal.WriteInt32(newState, CountSize + EntrySize * i + 8, (int)SE_PRIVILEGE_ENABLED);
                    }
                    int returnLength;
                    // AdjustTokenPrivileges reports success even when some privileges were not
                    // granted. ERROR_NOT_ALL_ASSIGNED must be checked as well.
                    if (!AdjustTokenPrivileges(m_Token, false, newState, size, m_PreviousState, out returnLength) ||
                        Marshal.GetLastWin32Error() == ERROR_NOT_ALL_ASSIGNED)
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
                catch
                {
                    Dispose();
                    throw;
                }
                finally
                {
                    // Only newState is freed here. m_PreviousState is kept so Dispose can restore
                    // from it.
                    Marshal.FreeHGlobal(newState);
                }
            }

            public void Dispose()
            {
                if (m_Token != IntPtr.Zero)
                {
                    int returnLength;
                    // No previous state is requested, so the buffer length is 0.
                    AdjustTokenPrivileges(m_Token, false, m_PreviousState, 0, IntPtr.Zero, out returnLength);
                    CloseHandle(m_Token);
                    m_Token = IntPtr.Zero;
                }
                if (m_PreviousState != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(m_PreviousState);
                    m_PreviousState = IntPtr.Zero;
                }
            }
        }
    }
}
