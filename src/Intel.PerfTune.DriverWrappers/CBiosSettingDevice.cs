/*
 * Wraps one BiosAccessLib setting device so that its property reads and setting-entry lookups each
 * run while holding a per-instance lock. Every member follows the same pattern: enter synchLock,
 * read from the wrapped object, release the lock in a finally block so a failing library call
 * still frees it, and return the value copied into a local. CBiosTableAccess.GetBiosSettingDevice
 * creates these wrappers and caches one per implementation type, so every caller asking for that
 * type shares this instance and its lock.
 */
using System;
using System.Threading;
using Intel.PerfTune.Contracts;

namespace Intel.PerfTune.DriverWrappers
{
    /// <summary>
    /// Wrapper object to encapsulate a bios setting device.
    /// </summary>
    internal class CBiosSettingDevice : IBiosSettingDevice
    {

        #region [Fields]

        /// <summary>
        /// The BiosAccessLib library object being wrapped.
        /// </summary>
        private readonly BiosAccessLib.IBiosSettingDevice biosSettingDevice = null;

        /// <summary>
        /// Serializes calls on this one wrapped device only; other device wrappers and the
        /// table-access object each have their own lock.
        /// </summary>
        private object synchLock = new Object();

        #endregion

        #region [Constructor]

        public CBiosSettingDevice(BiosAccessLib.IBiosSettingDevice biosSettingDevice)
        {   
            // The stored reference has no null fallback, so every member depends on a non-null
            // device here; the caller shown only constructs this wrapper after checking the
            // library result for null.
            Contract.Assert(null != biosSettingDevice, "BiosSettingDevice argument is null.");
            this.biosSettingDevice = biosSettingDevice;
        }

        #endregion
            
        #region [IBiosSettingDevice Members]

        /// <summary>
        /// Wrapper for Intel BiosAccessLib Default setting property.
        /// </summary>
        public ushort DefaultSetting
        {
            get {
                ushort defaultSetting;
                Monitor.Enter(synchLock);
                try
                {
                    defaultSetting = this.biosSettingDevice.DefaultSetting;
                }
                finally
                {
                    Monitor.Exit(synchLock);
                }
                // The value is returned only after Monitor.Exit, so the lock is never held while
                // the caller uses the result.
                return defaultSetting; 
            }
        }

        /// <summary>
        /// Wrapper for the BiosAccessLib Settings count property.
        /// </summary>
        public ushort SettingEntryCount
        {
            get
            {
                ushort settingEntryCount;
                Monitor.Enter(synchLock);
                try
                {
                    settingEntryCount = this.biosSettingDevice.SettingEntryCount;
                }
                finally
                {
                    Monitor.Exit(synchLock);
                }
                return settingEntryCount; 
            }
        }

        /// <summary>
        /// Wrapper for the BiosAccessLib GetSettingEntry method.
        /// </summary>
        /// <param name="Index"></param>
        /// <param name="Value"></param>
        /// <param name="DataTypeEnumeration"></param>
        public void GetSettingEntry(ushort Index, out float Value,
            out byte DataTypeEnumeration)
        {
            Monitor.Enter(synchLock);
            try
            {
                // Index is forwarded without any range check against SettingEntryCount, so an
                // out-of-range index is handled entirely by the library; both out values are set
                // before the lock is released.
                this.biosSettingDevice.GetSettingEntry(Index, out Value,
                    out DataTypeEnumeration);
            }
            finally
            {
                Monitor.Exit(synchLock);
            }
        }

        /// <summary>
        /// Wrapper for the BiosAccessLib device precision property.
        /// </summary>
        public ushort DevicePrecision
        {
            get
            {
                ushort devicePrecision;
                Monitor.Enter(synchLock);
                try
                {
                    devicePrecision = this.biosSettingDevice.DevicePrecision;
                }
                finally
                {
                    Monitor.Exit(synchLock);
                }
                return devicePrecision;
            }
        }

        /// <summary>
        /// Wrapper for the BiosAccessLib hw controlled mode property.
        /// </summary>
        public int SupportsHardwareControlledMode
        {
            get
            {
                int supportsHardwareControlledMode;
                Monitor.Enter(synchLock);
                try
                {
                    // Returned as the library's raw int, with no conversion to bool as
                    // CAcpiClockDevice does, so callers interpret the integer themselves.
                    supportsHardwareControlledMode = this.biosSettingDevice.SupportsHardwareControlledMode;
                }
                finally
                {
                    Monitor.Exit(synchLock);
                }
                return supportsHardwareControlledMode;
            }
        }

        #endregion

    }
}
