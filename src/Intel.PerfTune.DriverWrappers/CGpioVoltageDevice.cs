using System;
using System.Threading;
using Intel.PerfTune.Contracts;

namespace Intel.PerfTune.DriverWrappers
{
    /// <summary>
    /// Wrapper for a GPIO voltage device.
    /// </summary>
    internal class CGpioVoltageDevice : IGpioVoltageDevice
    {
        #region [Fields]

        /// <summary>
        /// Hold a reference to the platform object which we encapsulate.
        /// </summary>
        private readonly BiosAccessLib.IGpioVoltageDevice gpioVoltageDevice = null;
        /// <summary>
        /// Per-instance lock. The instance is cached by CBiosTableAccess, so every caller of the
        /// same GPIO voltage device shares it.
        /// </summary>
        private Object synchLock = new Object();

        #endregion

        #region [Constructor]

        /// <summary>
        /// Create an instance with a needed platform-provided object.
        /// </summary>
        /// <param name="gpioVoltageDevice"></param>
        public CGpioVoltageDevice(BiosAccessLib.IGpioVoltageDevice gpioVoltageDevice)
        {
            // Members dereference the stored device without a null check, so a non-null argument
            // is a precondition.
            Contract.Assert(null != gpioVoltageDevice, "GPIO voltage device argument is null");
            this.gpioVoltageDevice = gpioVoltageDevice;
        }

        #endregion

        #region [IGpioVoltageDevice Members]

        /// <summary>
        /// Wrapper for Intel BiosAccessLib Device precision property.
        /// </summary>
        public byte DevicePrecision
        {
            get
            {
                byte devicePrecision;
                Monitor.Enter(synchLock);
                try
                {
                    devicePrecision = this.gpioVoltageDevice.DevicePrecision;
                }
                finally
                {
                    Monitor.Exit(synchLock);
                }
                return devicePrecision;
            }
        }

        /// <summary>
        /// Wrapper for Intel BiosAccessLib Settings count property.
        /// </summary>
        public ushort SettingEntryCount
        {
            get
            {
                ushort settingsCount;
                Monitor.Enter(synchLock);
                try
                {
                    settingsCount = this.gpioVoltageDevice.SettingEntryCount;
                }
                finally
                {
                    Monitor.Exit(synchLock);
                }
                return settingsCount;
            }
        }

        /// <summary>
        /// Wrapper for Intel BiosAccessLib Supports hardware controlled mode property.
        /// </summary>
        public int SupportsHardwareControlledMode
        {
            get
            {
                int supportsHardwareControlledMode;
                Monitor.Enter(synchLock);
                try
                {
                    // Left as the library's int, not converted to bool; callers compare against
                    // zero themselves.
                    supportsHardwareControlledMode = this.gpioVoltageDevice.SupportsHardwareControlledMode;
                }
                finally
                {
                    Monitor.Exit(synchLock);
                }
                return supportsHardwareControlledMode;
            }
        }

        /// <summary>
        /// Wrapper for Intel BiosAccessLib Get GPIO voltage data method.
        /// </summary>
        public void GetGpioVoltageData(
            out UInt32 BaseAddress,
            out Byte IoType,
            out Boolean UseIndexPort,
            out UInt32 IndexPort,
            out byte dataWidth
            )
        {
            Monitor.Enter(synchLock);
            try
            {
                // All five values come from one library call under the lock, so they are never
                // mixed from separate calls.
                this.gpioVoltageDevice.GetGpioVoltageData(
                    out BaseAddress,
                    out IoType,
                    out UseIndexPort,
                    out IndexPort,
                    out dataWidth);
            }
            finally
            {
                Monitor.Exit(synchLock);
            }
        }

        /// <summary>
        /// Wrapper for Intel BiosAccessLib Voltage override info property.
        /// </summary>
        public Byte VoltageOverrideInfo
        {
            get
            {
                byte voltageOverrideInfo;
                Monitor.Enter(synchLock);
                try
                {
                    // Passed on as the raw byte; no bits are interpreted in this wrapper.
                    voltageOverrideInfo = this.gpioVoltageDevice.VoltageOverrideInfo;
                }
                finally
                {
                    Monitor.Exit(synchLock);
                }
                return voltageOverrideInfo;
            }
        }

        /// <summary>
        /// Wrapper for Intel BiosAccessLib GetHwControlledModeSettingEntry method.
        /// </summary>
        public void GetHwControlledModeSettingEntry(
            out Single Value,
            out ushort valueEntryCount
            )
        {
            Monitor.Enter(synchLock);
            try
            {
                // Value and valueEntryCount come back together from one call.
                this.gpioVoltageDevice.GetHwControlledModeSettingEntry(
                    out Value,
                    out valueEntryCount);
            }
            finally
            {
                Monitor.Exit(synchLock);
            }
        }

        /// <summary>
        /// Wrapper for Intel BiosAccessLib Get hw controlled mode value entry method.
        /// </summary>
        public void GetHwControlledModeValueEntry(
            ushort Index,
            out uint offset,
            out uint dataAndMask,
            out uint dataOrMask
            )
        {
            Monitor.Enter(synchLock);
            try
            {
                // Index is not checked against any count here; the library decides what an
                // out-of-range index does.
                this.gpioVoltageDevice.GetHwControlledModeValueEntry(
                    Index,
                    out offset,
                    out dataAndMask,
                    out dataOrMask);
            }
            finally
            {
                Monitor.Exit(synchLock);
            }
        }

        /// <summary>
        /// Wraps the Intel BiosAccessLib GetSettingEntry method.
        /// </summary>
        /// <param name="Index"></param>
        /// <param name="Value"></param>
        /// <param name="valueEntryCount"></param>
        public void GetSettingEntry(ushort Index,
            out Single Value,
            out ushort valueEntryCount)
        {
            Monitor.Enter(synchLock);
            try
            {
                // Index is passed through unchecked, and both out values come from the same call.
                this.gpioVoltageDevice.GetSettingEntry(Index, out Value, out valueEntryCount);
            }
            finally
            {
                Monitor.Exit(synchLock);
            }
        }

        /// <summary>
        /// Wraps the Intel BiosAccessLib GetValueEntry method.
        /// </summary>
        /// <param name="SettingIndex"></param>
        /// <param name="ValueIndex"></param>
        /// <param name="addressOffset"></param>
        /// <param name="dataAndMask"></param>
        /// <param name="dataOrMask"></param>
        public void GetValueEntry(
            ushort SettingIndex,
            byte ValueIndex,
            out uint addressOffset,
            out uint dataAndMask,
            out uint dataOrMask
            )
        {
            Monitor.Enter(synchLock);
            try
            {
                // SettingIndex and ValueIndex are passed unchecked. The three outputs come from
                // one call, so the offset and both masks always belong to the same entry.
                this.gpioVoltageDevice.GetValueEntry(
                   SettingIndex,
                   ValueIndex,
                   out addressOffset,
                   out dataAndMask,
                   out dataOrMask);
            }
            finally
            {
                Monitor.Exit(synchLock);
            }
        }

        #endregion
    }
}
