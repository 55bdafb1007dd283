namespace Intel.PerfTune.Testing
{
    using System.Runtime.InteropServices;
    using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

    /// <summary>
    /// Measures the processor utilization of the whole system between two readings,
    /// from the system's idle, kernel and user times.
    /// </summary>
    internal sealed class CpuUtilization
    {
        /// <summary>
        /// Readings from the last successful call. Both start at zero, so the first result covers
        /// the time since boot.
        /// </summary>
        private ulong m_LastIdleTime;
        private ulong m_LastSystemTime;

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetSystemTimes(out FILETIME lpIdleTime, out FILETIME lpKernelTime, out FILETIME lpUserTime);

        private static ulong ConvertFileTime(FILETIME fileTime)
        {
            // The halves are signed ints. Casting the low half to uint keeps it from
            // sign-extending into the high half, so a low half of -1 adds 0xFFFFFFFF.
            return ((ulong)fileTime.dwHighDateTime << 32) + (uint)fileTime.dwLowDateTime;
        }

        /// <summary>
        /// Gets the processor utilization, in percent, since the previous call (since boot on the first call).
        /// </summary>
        /// <returns>
        /// The utilization in percent; 0 when the system times cannot be read.
        /// </returns>
        public decimal GetCpuUsage()
        {
            try
            {
                FILETIME idleTime;
                FILETIME kernelTime;
                FILETIME userTime;
                if (!GetSystemTimes(out idleTime, out kernelTime, out userTime))
                {
                    return 0;
                }

                unchecked
                {
                    ulong idle = ConvertFileTime(idleTime);
                    ulong system = ConvertFileTime(kernelTime) + ConvertFileTime(userTime);

                    ulong idleDifference = idle - m_LastIdleTime;
                    ulong systemDifference = system - m_LastSystemTime;

                    // Idle time above total time is not a valid reading, and a zero total would
                    // divide by zero. Both return 0 and keep the old baseline.
                    if (idleDifference > systemDifference || systemDifference == 0)
                    {
                        return 0;
                    }

                    // Kernel time from GetSystemTimes includes idle time, so busy = total - idle.
                    // For example, total 1000 and idle 250 gives 75.
                    decimal cpuUsage = (systemDifference - idleDifference) / (decimal)systemDifference * 100;

                    m_LastIdleTime = idle;
                    m_LastSystemTime = system;

                    return cpuUsage;
                }
            }
            catch
            {
                return 0;
            }
        }
    }
}
