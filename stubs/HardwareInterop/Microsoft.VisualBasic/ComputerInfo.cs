// Stand-in for Microsoft.VisualBasic.Devices.ComputerInfo (Microsoft.VisualBasic.dll, which Debian's Mono
// lacks): the memory figures the callers read, from this machine's /proc/meminfo.
using System;
using System.IO;

namespace Microsoft.VisualBasic.Devices
{
    public class ComputerInfo
    {
        /// <summary>Total physical memory in bytes (MemTotal).</summary>
        public ulong TotalPhysicalMemory
        {
            get { return MemInfo("MemTotal"); }
        }

        /// <summary>Physical memory available to programs in bytes (MemAvailable).</summary>
        public ulong AvailablePhysicalMemory
        {
            get { return MemInfo("MemAvailable"); }
        }

        private static ulong MemInfo(string field)
        {
            foreach (string line in File.ReadAllLines("/proc/meminfo"))
            {
                // e.g. "MemTotal:       16314652 kB"
                string[] parts = line.Split(new[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2 && parts[0] == field)
                    return ulong.Parse(parts[1]) * (parts.Length > 2 && parts[2] == "kB" ? 1024UL : 1UL);
            }
            throw new InvalidOperationException(field + " is not in /proc/meminfo");
        }
    }
}
