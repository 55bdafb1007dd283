/*
 * Wraps two ChipsetAccessLib COM objects, one for I/O access and one for the watchdog timer, and
 * each wrapper creates its object in its constructor. Construction failures are logged and
 * rethrown, so a wrapper either holds a live COM object or does not exist. After that, every
 * operation enters the instance's lock and forwards a single call, passing addresses, ports, masks
 * and widths through unchanged. The two MCHBAR methods convert the MchBarOffset enum to uint, and
 * ReadMchbarOffset is the only method that turns the library's out parameter into a return value.
 */
using System;
using Intel.PerfTune.Contracts;
using ChipsetAccessLib;
using Instrument = Intel.PerfTune.Instrumentation;

namespace Intel.PerfTune.DriverWrappers
{
    /// <summary>
    /// Provides access to the COM-based ChipsetIoControl interface.
    /// </summary>
    /// <remarks>
    /// All methods are thread-safe.
    /// </remarks>
    public class CChipsetIoControl : IChipsetIoControl
    {
        /// <summary>
        /// The <see cref="ChipsetAccessLib.ChipsetIoControl" /> object members wrapped by this class.
        /// </summary>
        private ChipsetIoControl chipsetIoControl;

        /// <summary>
        /// Per-instance lock: it serializes calls made through this wrapper only, and another
        /// CChipsetIoControl owns its own COM object and its own lock.
        /// </summary>
        private object synchLock = new object();

        /// <summary>
        /// Instantiates the <see cref="ChipsetAccessLib.ChipsetIoControl" /> object.
        /// </summary>
        public CChipsetIoControl()
        {
            // Logs twice and then rethrows with throw; which records the failure while keeping the
            // original exception and stack for the caller.
            try
            {
                chipsetIoControl = new ChipsetIoControlClass();
            }
            catch (Exception ex)
            {
                Instrument.LoggerBase<Instrument.Core.Logger>.TraceError("Could not create chipset IO control COM object.");
                Instrument.LoggerBase<Instrument.Core.Logger>.TraceError(ex.ToString());
                throw;
            }
        }

        #region IChipsetIoControl Members

        /// <summary>
        /// The field's declared type ChipsetIoControl is cast to ChipsetAccessLib.IChipsetIoControl
        /// before each member is invoked.
        /// </summary>
        public void MemoryMappedIoRead(uint Address, uint DataWidth, out uint Value)
        {
            lock (synchLock)
            {
                ((ChipsetAccessLib.IChipsetIoControl)chipsetIoControl).MemoryMappedIoRead(Address, DataWidth, out Value);
            }
        }

        /// <summary>
        /// The read-modify-write is a single library call inside the lock. A separate read and
        /// write through this wrapper would instead let another caller on the instance run between
        /// them.
        /// </summary>
        public void MemoryMappedIoReadModifyWrite(uint Address, uint AndMask, uint OrMask, uint DataWidth)
        {
            lock (synchLock)
            {
                ((ChipsetAccessLib.IChipsetIoControl)chipsetIoControl).MemoryMappedIoReadModifyWrite(Address, AndMask, OrMask, DataWidth);
            }
        }

        public void MemoryMappedIoWrite(uint Address, uint Value, uint DataWidth)
        {
            lock (synchLock)
            {
                ((ChipsetAccessLib.IChipsetIoControl)chipsetIoControl).MemoryMappedIoWrite(Address, Value, DataWidth);
            }
        }

        /// <summary>
        /// The index port, index value and data port go to the library in one call rather than as
        /// separate port operations. No other call through this wrapper can run while that call is
        /// in progress.
        /// </summary>
        public void PortIndexIoRead(uint IndexPort, uint IndexValue, uint DataPort, uint DataWidth, out uint Value)
        {
            lock (synchLock)
            {
                ((ChipsetAccessLib.IChipsetIoControl)chipsetIoControl).PortIndexIoRead(IndexPort, IndexValue, DataPort, DataWidth, out Value);
            }
        }

        /// <summary>
        /// Combines the index/data addressing of PortIndexIoRead with the AND and OR masks of the
        /// read-modify-write calls, all in one locked call.
        /// </summary>
        public void PortIndexIoReadModifyWrite(uint IndexPort, uint IndexValue, uint DataPort, uint AndMask, uint OrMask, uint DataWidth)
        {
            lock (synchLock)
            {
                ((ChipsetAccessLib.IChipsetIoControl)chipsetIoControl).PortIndexIoReadModifyWrite(IndexPort, IndexValue, DataPort, AndMask, OrMask, DataWidth);
            }
        }

        public void PortIndexIoWrite(uint IndexPort, uint IndexValue, uint DataPort, uint Value, uint DataWidth)
        {
            lock (synchLock)
            {
                ((ChipsetAccessLib.IChipsetIoControl)chipsetIoControl).PortIndexIoWrite(IndexPort, IndexValue, DataPort, Value, DataWidth);
            }
        }

        public void PortIoRead(uint DataPort, uint DataWidth, out uint Value)
        {
            lock (synchLock)
            {
                ((ChipsetAccessLib.IChipsetIoControl)chipsetIoControl).PortIoRead(DataPort, DataWidth, out Value);
            }
        }

        /// <summary>
        /// Direct-port counterpart of MemoryMappedIoReadModifyWrite: one locked call applies both
        /// masks.
        /// </summary>
        public void PortIoReadModifyWrite(uint DataPort, uint AndMask, uint OrMask, uint DataWidth)
        {
            lock (synchLock)
            {
                ((ChipsetAccessLib.IChipsetIoControl)chipsetIoControl).PortIoReadModifyWrite(DataPort, AndMask, OrMask, DataWidth);
            }
        }

        public void PortIoWrite(uint DataPort, uint Value, uint DataWidth)
        {
            lock (synchLock)
            {
                ((ChipsetAccessLib.IChipsetIoControl)chipsetIoControl).PortIoWrite(DataPort, Value, DataWidth);
            }
        }

        /// <summary>
        /// The library's out parameter lands in a local declared outside the lock, so it can be
        /// returned after the lock is released. The enum is cast to uint before it is passed to the
        /// COM call.
        /// </summary>
        public uint ReadMchbarOffset(MchBarOffset offset, uint DataWidth)
        {
            uint value;

            lock (synchLock)
            {
                ((ChipsetAccessLib.IChipsetIoControl)chipsetIoControl).ReadMchbarOffset((uint)offset, DataWidth, out value);
            }

            return value;
        }

        /// <summary>
        /// The enum is converted with a plain cast, so any MchBarOffset value, including one with
        /// no named member, is forwarded as its number.
        /// </summary>
        public void WriteMchbarOffset(MchBarOffset offset, uint Value, uint DataWidth)
        {
            lock (synchLock)
            {
                ((ChipsetAccessLib.IChipsetIoControl)chipsetIoControl).WriteMchbarOffset((uint)offset, Value, DataWidth);
            }
        }

        #endregion
    }

    /// <summary>
    /// Provides access to the COM-based ChipsetWdtControl interface.
    /// </summary>
    /// <remarks>
    /// All methods are thread-safe.
    /// </remarks>
    public class CChipsetWdtControl : IChipsetWdtControl
    {
        /// <summary>
        /// The <see cref="ChipsetAccessLib.IChipsetWDTControl" /> object members wrapped by this class.
        /// </summary>
        private ChipsetAccessLib.IChipsetWDTControl chipsetWdtControl;

        /// <summary>
        /// This lock is separate from the I/O wrapper's, so this wrapper does not serialize
        /// watchdog calls against chipset I/O calls.
        /// </summary>
        private object synchLock = new object();

        /// <summary>
        /// Instantiates the <see cref="ChipsetAccessLib.ChipsetWDTControl" /> object.
        /// </summary>
        public CChipsetWdtControl()
        {
            try
            {
                // Unlike CChipsetIoControl, the field is typed as the library interface, so the
                // methods below call it without a cast.
                chipsetWdtControl = new ChipsetWDTControlClass();
            }
            catch (Exception ex)
            {
                Instrument.LoggerBase<Instrument.Core.Logger>.TraceError("Could not create the chipset WDT control COM object.");
                Instrument.LoggerBase<Instrument.Core.Logger>.TraceError(ex.ToString());
                throw;
            }
        }

        #region IChipsetWDTControl Members

        public void ClaimWdtControl()
        {
            lock (synchLock)
            {
                chipsetWdtControl.ClaimWdtControl();
            }
        }

        /// <summary>
        /// This method takes seconds, while WdtStart, WdtGetTimeOutCapabilities and WdtIsRunning
        /// use milliseconds; this wrapper does no conversion between them.
        /// </summary>
        public void RequestBiosToOsWdt(uint TimeRequestInSeconds)
        {
            lock (synchLock)
            {
                chipsetWdtControl.RequestBiosToOsWdt(TimeRequestInSeconds);
            }
        }

        public void WdtGetBiosToOsSupport(out int BiosToOsSupport)
        {
            lock (synchLock)
            {
                chipsetWdtControl.WdtGetBiosToOsSupport(out BiosToOsSupport);
            }
        }

        public void WdtGetTimeOutCapabilities(out uint MinTimeOutInMs, out uint MaxTimeOutInMs, out uint TimeOutResolution)
        {
            lock (synchLock)
            {
                chipsetWdtControl.WdtGetTimeOutCapabilities(out MinTimeOutInMs, out MaxTimeOutInMs, out TimeOutResolution);
            }
        }

        public void WdtIsPresent(out int IsPresent)
        {
            lock (synchLock)
            {
                chipsetWdtControl.WdtIsPresent(out IsPresent);
            }
        }

        /// <summary>
        /// All three status values come from one locked call, so they are read together rather than
        /// across interleaved calls.
        /// </summary>
        public void WdtIsRunning(out int IsRunning, out uint TimeOutMs, out uint ReloadTimeInMs)
        {
            lock (synchLock)
            {
                chipsetWdtControl.WdtIsRunning(out IsRunning, out TimeOutMs, out ReloadTimeInMs);
            }
        }

        public void WdtPing()
        {
            lock (synchLock)
            {
                chipsetWdtControl.WdtPing();
            }
        }

        public void WdtStart(uint TimeOutInMs, uint ReloadPeriodInMs)
        {
            lock (synchLock)
            {
                chipsetWdtControl.WdtStart(TimeOutInMs, ReloadPeriodInMs);
            }
        }

        public void WdtStop()
        {
            lock (synchLock)
            {
                chipsetWdtControl.WdtStop();
            }
        }

        /// <summary>
        /// ClearState is an int passed straight through, and WDTTimeout comes back as an int, not a
        /// bool.
        /// </summary>
        public void WdtTimeoutOccurred(out int WDTTimeout, int ClearState)
        {
            lock (synchLock)
            {
                chipsetWdtControl.WdtTimeoutOccurred(out WDTTimeout, ClearState);
            }
        }

        #endregion
    }
}
