/*
 * Counts processors by opening numbered registry subkeys under the CentralProcessor key, in order
 * from 0, until one fails to open.
 */
using Microsoft.Win32;
using System.Security.AccessControl;

namespace Intel.Utilities
{
    public static class CpuInfo
    {
        public static int GetNumCpus()
        {
            string key_name = @"HARDWARE\DESCRIPTION\System\CentralProcessor";
            int cpu_index = 0;

            RegistryKey key = Registry.LocalMachine.OpenSubKey(key_name);
            if (key != null)
            {
                int i = 0;
                // Subkeys must be consecutive: with 0, 1, 2 and 3 present, the loop stops when 4
                // fails to open and returns 4, and a gap ends the count early.
                RegistryKey subkey = key.OpenSubKey((i).ToString(),
                    RegistryKeyPermissionCheck.ReadSubTree,
                    RegistryRights.QueryValues | RegistryRights.EnumerateSubKeys | RegistryRights.ReadPermissions);
                while (subkey != null)
                {
                    i++;
                    subkey = key.OpenSubKey((i).ToString(),
                        RegistryKeyPermissionCheck.ReadSubTree,
                        RegistryRights.QueryValues | RegistryRights.EnumerateSubKeys | RegistryRights.ReadPermissions);
                }
                cpu_index = i;
            }
            // Returns 0 when the parent key cannot be opened.
            return cpu_index;
        }
    }
}
