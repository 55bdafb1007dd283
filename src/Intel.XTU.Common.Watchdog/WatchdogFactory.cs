/*
 * Detects a chipset watchdog timer by creating the driver wrapper and asking it whether the timer
 * is present. It returns a ChipsetWatchdog over that same wrapper, or null.
 */
using System;

using Intel.PerfTune.DriverWrappers;
using Intel.PerfTune.Instrumentation;
using Logger = Intel.PerfTune.Instrumentation.Core.Logger;

namespace Intel.XTU.Common.Watchdog
{
    public static class WatchdogFactory
    {
        /// <summary>
        /// Detects the system's watchdog timer.
        /// </summary>
        /// <returns>The watchdog timer, or null when there is none.</returns>
        public static IWatchdog GetWatchdog()
        {
            // Any failure, including failure to create the wrapper, is logged and treated as no
            // watchdog.
            try
            {
                IChipsetWdtControl chipsetWdtControl = new CChipsetWdtControl();

                int isPresent;
                chipsetWdtControl.WdtIsPresent(out isPresent);
                if (isPresent != 0)
                {
                    // The wrapper that was already queried is handed over, so no second one is
                    // created.
                    return new ChipsetWatchdog(chipsetWdtControl);
                }
            }
            catch (Exception excp)
            {
                Logger.TraceError("ERROR detecting the chipset watchdog timer");
                Logger.TraceError(LogTools.ExceptionDump(excp));
            }

            return null;
        }
    }
}
