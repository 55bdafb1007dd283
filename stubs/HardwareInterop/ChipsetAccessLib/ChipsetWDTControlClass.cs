// Stand-in for ChipsetAccessLib.ChipsetWDTControlClass (COM interop, Intel chipset access library): the PCH TCO
// watchdog timer of the simulated machine (capabilities in stubs/platform.xml, <chipset><watchdog>).
// Started, it counts down from its timeout; a ping reloads it; if it runs out it stops and records the
// timeout (where the real machine would reset). If platform.xml says the BIOS armed it at boot
// (bootTimeoutSeconds), it runs from the start until claimed. The state is shared by the process.
using System;
using System.Diagnostics;
using System.Xml.Linq;
using HardwareInterop;

namespace ChipsetAccessLib
{
    public class ChipsetWDTControlClass : IChipsetWDTControl
    {
        private static readonly object sync = new object();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static readonly Lazy<XElement> description = new Lazy<XElement>(
            () => PlatformFile.Section("chipset").Element("watchdog") ?? new XElement("watchdog", new XAttribute("present", "0")));

        private static bool initialized;
        private static bool running;
        private static bool timedOut;
        private static bool startedByBios;
        private static uint timeoutMs;
        private static uint reloadMs;
        private static uint nextBootSeconds;
        private static TimeSpan lastReload;

        /// <summary>Takes the timer over from the BIOS: a countdown the BIOS started at boot ends.</summary>
        public void ClaimWdtControl()
        {
            lock (sync)
            {
                Present();
                Update();
                if (startedByBios)
                    running = false;
                startedByBios = false;
            }
        }

        /// <summary>
        /// Asks the BIOS to start the watchdog after POST on the next boot (0 cancels the request);
        /// the request is kept for a next boot, which the simulation does not reach.
        /// </summary>
        public void RequestBiosToOsWdt(uint TimeRequestInSeconds)
        {
            lock (sync)
            {
                Present();
                if (PlatformFile.Number(description.Value, "biosToOsSupport", 0) == 0)
                    throw PlatformFile.Fault("The BIOS does not support starting the watchdog before the OS loads");
                nextBootSeconds = TimeRequestInSeconds;
            }
        }

        public void WdtGetBiosToOsSupport(out int BiosToOsSupport)
        {
            BiosToOsSupport = (int)PlatformFile.Number(description.Value, "biosToOsSupport", 0);
        }

        public void WdtGetTimeOutCapabilities(out uint MinTimeOutInMs, out uint MaxTimeOutInMs, out uint TimeOutResolution)
        {
            MinTimeOutInMs = (uint)PlatformFile.Number(description.Value, "minTimeoutMs", 0);
            MaxTimeOutInMs = (uint)PlatformFile.Number(description.Value, "maxTimeoutMs", 0);
            TimeOutResolution = (uint)PlatformFile.Number(description.Value, "resolutionMs", 1);
        }

        public void WdtIsPresent(out int IsPresent)
        {
            IsPresent = (int)PlatformFile.Number(description.Value, "present", 0);
        }

        public void WdtIsRunning(out int IsRunning, out uint TimeOutMs, out uint ReloadTimeInMs)
        {
            lock (sync)
            {
                Update();
                IsRunning = running ? 1 : 0;
                TimeOutMs = timeoutMs;
                ReloadTimeInMs = reloadMs;
            }
        }

        /// <summary>Reloads the running timer; a ping after it ran out comes too late.</summary>
        public void WdtPing()
        {
            lock (sync)
            {
                Present();
                Update();
                if (running)
                    lastReload = clock.Elapsed;
            }
        }

        /// <summary>Starts the timer; the timeout is rounded down to the timer's resolution within its limits.</summary>
        public void WdtStart(uint TimeOutInMs, uint ReloadPeriodInMs)
        {
            lock (sync)
            {
                Present();
                uint min, max, resolution;
                WdtGetTimeOutCapabilities(out min, out max, out resolution);
                if (TimeOutInMs < min || TimeOutInMs > max)
                    throw PlatformFile.Fault("Watchdog timeout {0} ms is outside {1}..{2} ms", TimeOutInMs, min, max);
                timeoutMs = min + resolution * ((TimeOutInMs - min) / resolution);
                reloadMs = ReloadPeriodInMs;
                running = true;
                startedByBios = false;
                lastReload = clock.Elapsed;
            }
        }

        public void WdtStop()
        {
            lock (sync)
            {
                Present();
                Update();
                running = false;
            }
        }

        /// <summary>Whether the timer ran out (at this boot, or the previous one per platform.xml); ClearState clears it.</summary>
        public void WdtTimeoutOccurred(out int WDTTimeout, int ClearState)
        {
            lock (sync)
            {
                Update();
                WDTTimeout = timedOut ? 1 : 0;
                if (ClearState != 0)
                    timedOut = false;
            }
        }

        private static void Present()
        {
            if (PlatformFile.Number(description.Value, "present", 0) == 0)
                throw PlatformFile.Fault("No watchdog timer on this platform");
        }

        private static void Update()
        {
            if (!initialized)
            {
                timedOut = PlatformFile.Number(description.Value, "timeoutOccurred", 0) != 0;
                uint bootSeconds = (uint)PlatformFile.Number(description.Value, "bootTimeoutSeconds", 0);
                if (bootSeconds != 0)
                {
                    running = startedByBios = true;
                    timeoutMs = bootSeconds * 1000;
                    lastReload = TimeSpan.Zero;
                }
                initialized = true;
            }
            if (running && (clock.Elapsed - lastReload).TotalMilliseconds > timeoutMs)
            {
                running = false;
                timedOut = true;
            }
        }
    }
}
