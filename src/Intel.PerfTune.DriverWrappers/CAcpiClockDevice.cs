using System;
using System.Threading;
using Intel.PerfTune.Contracts;

namespace Intel.PerfTune.DriverWrappers
{
    /// <summary>
    /// Wrapper for an ACPI clock device.
    /// </summary>
    internal class CAcpiClockDevice : IAcpiClockDevice
    {
        #region [Fields]

        /// <summary>
        /// Hold a reference to the underling BIOSAccessLib clock device.
        /// </summary>
        private BiosAccessLib.IAcpiClockDevice acpiClockDevice = null;
        /// <summary>
        /// Per-instance lock that serializes every call into the wrapped device. Each wrapper has
        /// its own lock, so calls on different devices are not serialized against each other.
        /// </summary>
        private object synchLock = new Object();

        #endregion

        #region [Constructor]

        /// <summary>
        /// Instances are created by CBiosTableAccess, which skips construction when the library
        /// returns no device and caches the wrapper per implementation type.
        /// </summary>
        public CAcpiClockDevice(BiosAccessLib.AcpiClockDevice acpiClockDevice)
        {
            // Every member dereferences the stored device without a null check, so a non-null
            // argument is a precondition.
            Contract.Assert(null != acpiClockDevice, "acpiClockDevice is null");
            this.acpiClockDevice = acpiClockDevice;
        }

        #endregion

        #region [IAcpiClockDevice Members]

        /// <summary>
        /// Wrapper for the ImplementationType property of the underling BIOSAccessLib clock device.
        /// </summary>
        public byte ImplementationType
        {
            get
            {
                byte implementationType;
                // Enter sits outside the try so the finally never calls Exit on a lock that was
                // not taken.
                Monitor.Enter(synchLock);
                try
                {
                    implementationType = this.acpiClockDevice.ImplementationType;
                }
                finally
                {
                    Monitor.Exit(synchLock);
                }
                return implementationType; 
            }
        }

        /// <summary>
        /// Wrapper for the PciDerivedClock property of the underling BIOSAccessLib clock device.
        /// </summary>
        public bool PciDerivedClock
        {
            get
            {
                bool pciDerivedClock;
                Monitor.Enter(synchLock);
                try
                {
                    // Convert.ToBoolean maps a numeric flag to false only for zero; any other
                    // value reads as true.
                    pciDerivedClock = System.Convert.ToBoolean(this.acpiClockDevice.PciDerivedClock);
                }
                finally
                {
                    Monitor.Exit(synchLock);
                }
                return pciDerivedClock;
            }
        }

        /// <summary>
        /// Wrapper for the SettingEntryCount property of the underling BIOSAccessLib clock device.
        /// </summary>
        public ushort SettingEntryCount
        {
            get
            {
                ushort settingCount;
                Monitor.Enter(synchLock);
                try
                {
                    settingCount = this.acpiClockDevice.SettingEntryCount;
                }
                finally
                {
                    Monitor.Exit(synchLock);
                }

                return settingCount;
            }
        }

        /// <summary>
        /// Wrapper for the SettingPrecision property of the underling BIOSAccessLib clock device.
        /// </summary>
        public ushort SettingPrecision
        {
            get
            {
                ushort settingPrecision;
                Monitor.Enter(synchLock);
                try
                {
                    settingPrecision = this.acpiClockDevice.SettingPrecision;
                }
                finally
                {
                    Monitor.Exit(synchLock);
                }

                return settingPrecision; 
            }
        }

        /// <summary>
        /// Wrapper for the SupportsHardwareControlledMode property of the underling BIOSAccessLib clock device.
        /// </summary>
        public bool SupportsHardwareControlledMode
        {
            get
            {
                bool supportsHardwareControlledMode;
                Monitor.Enter(synchLock);
                try
                {
                    supportsHardwareControlledMode = System.Convert.ToBoolean(
                    this.acpiClockDevice.SupportsHardwareControlledMode);
                }
                finally
                {
                    Monitor.Exit(synchLock);
                }
                return supportsHardwareControlledMode; 
            }
        }

        /// <summary>
        /// Wrapper for the GetHardwareControlledModeSetting method of the underling BIOSAccessLib clock device.
        /// </summary>
        /// <param name="SettingValue"></param>
        /// <param name="settingData"></param>
        public void GetHardwareControlledModeSetting(out float SettingValue, out uint settingData)
        {
            Monitor.Enter(synchLock);
            try
            {
                // If the library call throws, the out values never reach the caller and the
                // finally still releases the lock.
                this.acpiClockDevice.GetHardwareControlledModeSetting(out SettingValue, out settingData);
            }
            finally
            {
                Monitor.Exit(synchLock);
            }
        }

        /// <summary>
        /// Wrapper for the GetPciRatio method of the underling BIOSAccessLib clock device.
        /// </summary>
        /// <param name="ratioMultiplier"></param>
        /// <param name="ratioDivider"></param>
        public void GetPciRatio(out byte ratioMultiplier, out byte ratioDivider)
        {
            Monitor.Enter(synchLock);
            try
            {
                this.acpiClockDevice.GetPciRatio(out ratioMultiplier, out ratioDivider);
            }
            finally
            {
                Monitor.Exit(synchLock);
            }
        }

        /// <summary>
        /// Wrapper for the GetSettingEntry method of the underling BIOSAccessLib clock device.
        /// </summary>
        /// <param name="Index"></param>
        /// <param name="SettingValue"></param>
        /// <param name="settingData"></param>
        public void GetSettingEntry(ushort Index, out float SettingValue, out uint settingData)
        {
            Monitor.Enter(synchLock);
            try
            {
                // Index is passed through unchecked; no bound against SettingEntryCount is applied
                // in this wrapper.
                this.acpiClockDevice.GetSettingEntry(Index, out SettingValue, out settingData);
            }
            finally
            {
                Monitor.Exit(synchLock);
            }
        }
        #endregion
    }
}
