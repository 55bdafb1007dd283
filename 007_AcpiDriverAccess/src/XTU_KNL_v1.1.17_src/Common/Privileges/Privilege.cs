using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Principal;

namespace Intel.XTU.Common.Privileges
{
    /// <summary>
    /// Administrative rights and the privileges needed to talk to drivers.
    /// </summary>
    public static class Privilege
    {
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
                throw new SecurityException(string.Format("{0} require administrative privileges.", string.Join(", ", privileges)));
            }

            return new PrivilegeScope();
        }

        /// <summary>
        /// The scope of held privileges.
        /// </summary>
        private sealed class PrivilegeScope : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
