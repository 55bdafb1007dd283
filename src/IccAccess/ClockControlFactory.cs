using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.XTU.Common.Privileges;

namespace IccAccess
{
    /// <summary>
    /// A factory to make integrated clock controls for use throughout PTAT.
    /// </summary>
    public sealed class ClockControlFactory
    {
        #region Fields

        /// <summary>
        /// Guards clockControlList. Every lookup, insert, count change and removal happens under
        /// this one lock, so the reference counts stay consistent across threads.
        /// </summary>
        private static readonly object clockControlListLock = new object();

        /// <summary>
        /// This map tracks which clock controls are in memory and how many callers hold each of them.
        /// </summary>
        private static readonly Dictionary<IClockControl, int> clockControlList = new Dictionary<IClockControl, int>();
        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Prevents a default instance of the <see cref="ClockControlFactory" /> class from being created.
        /// </summary>
        private ClockControlFactory()
        {
        }
        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Gets the clock by <see cref="ClockUsage"/> the clock represents.
        /// </summary>
        /// <exception cref="IntegratedClockException">Thrown when an internal error goes wrong, possibly due to ICC, MEI, or PCI Bus errors.</exception>
        /// <exception cref="SecurityException">Thrown when the caller lacks administrative privileges.</exception>
        /// <param name="usage">The <see cref="ClockUsage"/> we want to get a clock by</param>
        /// <returns>A valid clock control, or null if there was no matching clock</returns>
        public static IClockControl GetClockByUsage(ClockUsage usage)
        {
            // Only administrators can get this control legally.
            if (!Privilege.IsAdmin)
            {
                LoggerBase<Logger>.TraceError(new StackFrame().GetMethod().Name + " was called without admin privileges.");
                throw new SecurityException("Caller must have administrative privileges.");
            }

            IClockControl result = null;

            // Search, creation and counting form one step under the lock. Two callers asking for
            // the same usage at once end up sharing one cached instance rather than each creating
            // a control for the same clock.
            lock (clockControlListLock)
            {
                // Clocks may expose multiple usages, so the first step is to iterate though existent clock controls to find a match
                bool usageFound = false;
                // The loop does not stop at the first match. If several cached clocks list the
                // usage, the last one enumerated is returned.
                foreach (KeyValuePair<IClockControl, int> clock in clockControlList)
                {
                    // This can throw on an ICC failure. The exception leaves the lock with no
                    // count changed.
                    ClockUsage[] supportedUsages = clock.Key.GetSupportedUsages();
                    for (int i = 0; i < supportedUsages.Length; i++)
                    {
                        if (usage == supportedUsages[i]) // found a clock matching usage
                        {
                            usageFound = true;
                            result = clock.Key;
                        }
                    }
                }

                if (!usageFound)
                {
                    uint clockIdMask = 0;
                    // The mask has one bit per clock id. Bit n set means clock id n serves this
                    // usage.
                    IccLibStatus status = NativeMethods.IccLibGetClockId(usage, ref clockIdMask);
                    if (status == IccLibStatus.Success)
                    {
                        // BitArray numbers bits from the lowest bit of the first byte, so on a
                        // little-endian machine index i is bit i of the mask. For example, a mask
                        // of 0x12 yields clock ids 1 and 4.
                        BitArray clockIds = new BitArray(BitConverter.GetBytes(clockIdMask));
                        List<IClockControl> clockControls = new List<IClockControl>();

                        // Create a clock control for every clock id set in the mask, in ascending order.
                        for (int i = 0; i < clockIds.Length; i++)
                        {
                            if (clockIds[i])
                            {
                                // The mask has 32 bits, so i runs 0 to 31 and the byte cast never
                                // truncates.
                                clockControls.Add(new ConcreteClockControl((byte)i));
                            }
                        }

                        if (clockControls.Count == 1)
                        {
                            result = clockControls[0];
                        }
                        else if (clockControls.Count > 0)
                        {
                            // Search through the list and find a mutable clock (anything that's not read only) if there is one.
                            int index = 0;
                            // IsReadOnly reads each candidate's range from the ICC lib, so any
                            // candidate can make this throw. The candidates not chosen are simply
                            // dropped.
                            for (; index < clockControls.Count && clockControls[index].IsReadOnly();)
                            {
                                ++index;
                            }

                            if (index < clockControls.Count)
                            {
                                result = clockControls[index];
                            }
                            else
                            {
                                // All clocks are read only, so fall back to the first one.
                                result = clockControls[0];
                            }
                        }
                    }
                    else if (status != IccLibStatus.ClockNotFound && status != IccLibStatus.InvalidParameters)
                    {
                        LoggerBase<Logger>.TraceError(new StackFrame().GetMethod().Name + " failed to get clock: " + status);
                        string message = "Failed to get clock: " + status;
                        throw UtilityMethods.MakeIccException(message, status);
                    }

                    // Cache the new clock so later callers share it.
                    if (result != null)
                    {
                        // A new entry starts at 0 and is raised to 1 below, the same path a cache
                        // hit takes.
                        clockControlList.Add(result, 0);
                    }
                }

                if (result != null)
                {
                    // Each successful call adds one. Each must be matched by exactly one
                    // ReleaseClock call.
                    clockControlList[result]++;
                }
            }

            // This is null when no clock serves the usage, including when the ICC lib reports
            // ClockNotFound or InvalidParameters. Nothing is counted in that case.
            return result;
        }

        /// <summary>
        /// Releases the clock specified by the caller.  Clocks must be released after use because they're exclusive rights.
        /// Please make sure to call ReleaseClock() for each matching Get* call.  Once every caller of GetClockByUsage() has released
        /// the clock, its write access is released as well.
        /// </summary>
        /// <param name="clock">The clock to release - this clock no longer allows other callers' settings until reacquired</param>
        /// <exception cref="System.ArgumentNullException">Thrown when the clock supplied is null</exception>
        /// <exception cref="IntegratedClockException">Thrown when an internal error goes wrong, possibly due to ICC, MEI, or PCI Bus errors.</exception>
        /// <exception cref="SecurityException">Thrown when the caller lacks administrative privileges.</exception>
        public static void ReleaseClock(IClockControl clock)
        {
            if (clock == null)
            {
                // Frame 1 is the method that called ReleaseClock, so the log names who passed
                // null.
                LoggerBase<Logger>.TraceError(new StackFrame().GetMethod().Name + " called with null clock.  Caller:" + new StackTrace().GetFrame(1).GetMethod().Name);
                throw new ArgumentNullException("clock");
            }

            // Only administrators can get this control legally.
            if (!Privilege.IsAdmin)
            {
                LoggerBase<Logger>.TraceError(new StackFrame().GetMethod().Name + " was called without admin privileges.");
                throw new SecurityException("Caller must have administrative privileges.");
            }

            lock (clockControlListLock)
            {
                // The clock must come from GetClockByUsage and still be counted. For any other
                // instance the dictionary indexer throws KeyNotFoundException.
                clockControlList[clock]--;

                if (clockControlList[clock] <= 0)
                {
                    // Only the last release gives up ICC write access and drops the entry. A later
                    // GetClockByUsage then creates a fresh control for that clock.
                    clock.ReleaseWriteAccess();
                    clockControlList.Remove(clock);
                }
            }
        }
        #endregion
    }
}
