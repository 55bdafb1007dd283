/*
 * Adapts two more BiosAccessLib device interfaces, an ACPI voltage device and an SMBus clock
 * device, to the contract interfaces. Each wrapper takes the library reference in its constructor
 * and asserts it is non-null. After that, every property read and method call goes through a
 * per-instance lock and forwards one library call. Values pass through unchanged except
 * SupportsHardwareControlledMode, which the voltage wrapper converts to bool. Table entries are
 * fetched by index, and the entry counts are exposed as separate properties.
 */
using System;
using Intel.PerfTune.Contracts;
using BiosAccessLib;
using Instrument = Intel.PerfTune.Instrumentation;

namespace Intel.PerfTune.DriverWrappers
{
    #region CommonLib wrappers

    /// <summary>
    /// The reference field here is not readonly, unlike the other device wrappers, but nothing in
    /// this class reassigns it after the constructor.
    /// </summary>
    class CAcpiVoltageDevice : IAcpiVoltageDevice
    {
        private BiosAccessLib.IAcpiVoltageDevice acpiVoltageDevice;

        /// <summary>
        /// The lock covers this wrapper only, so separate wrappers around one library object are
        /// not serialized against each other.
        /// </summary>
        private object synchLock = new object();

        public CAcpiVoltageDevice(BiosAccessLib.IAcpiVoltageDevice acpiVoltageDevice)
        {
            Contract.Assert(acpiVoltageDevice != null, "acpiVoltageDevice is null");

            this.acpiVoltageDevice = acpiVoltageDevice;
        }

        public byte ImplementationType
        {
            get
            {
                lock (synchLock)
                {
                    return acpiVoltageDevice.ImplementationType;
                }
            }
        }

        public ushort DevicePrecision
        {
            get
            {
                lock (synchLock)
                {
                    return acpiVoltageDevice.DevicePrecision;
                }
            }
        }

        public ushort SettingEntryCount
        {
            get
            {
                lock (synchLock)
                {
                    return acpiVoltageDevice.SettingEntryCount;
                }
            }
        }

        public bool SupportsHardwareControlledMode
        {
            get
            {
                lock (synchLock)
                {
                    // For a numeric value, Convert.ToBoolean gives true when it is nonzero and
                    // false when it is zero, so 1 becomes true and 0 becomes false. The SMBus
                    // voltage wrapper returns its counterpart as a raw int instead.
                    return Convert.ToBoolean(acpiVoltageDevice.SupportsHardwareControlledMode);
                }
            }
        }

        public void GetHardwareControlModeSetting(out float SettingValue, out uint settingData)
        {
            lock (synchLock)
            {
                acpiVoltageDevice.GetHardwareControlModeSetting(out SettingValue, out settingData);
            }
        }

        /// <summary>
        /// SettingIndex is passed to the library without a check against SettingEntryCount. Reading
        /// the count and then the entry takes the lock twice, so other callers on this instance can
        /// run in between.
        /// </summary>
        public void GetSettingEntry(ushort SettingIndex, out float SettingValue, out uint settingData)
        {
            lock (synchLock)
            {
                acpiVoltageDevice.GetSettingEntry(SettingIndex, out SettingValue, out settingData);
            }
        }
    }

    /// <summary>
    /// Uses the same per-instance lock and readonly reference as CSmbusVoltageDevice, here around a
    /// clock device.
    /// </summary>
    class CSmbusClockDevice : ISmbusClockDevice
    {
        private readonly BiosAccessLib.ISmbusClockDevice smbusClockDevice;

        private object synchLock = new object();

        public CSmbusClockDevice(BiosAccessLib.ISmbusClockDevice smbusClockDevice)
        {
            // The reference is checked only here, and members dereference the field with no
            // further null checks.
            Contract.Assert(smbusClockDevice != null, "Provided SMBus clock device reference is null");

            this.smbusClockDevice = smbusClockDevice;
        }


        public byte BlockByteCount
        {
            get
            {
                lock (synchLock)
                {
                    return smbusClockDevice.BlockByteCount;
                }
            }
        }

        public float PciClockRatio
        {
            get
            {
                lock (synchLock)
                {
                    return smbusClockDevice.PciClockRatio;
                }
            }
        }

        public bool PciDerivedClock
        {
            get
            {
                lock (synchLock)
                {
                    // Returned as a bool directly, without the Convert.ToBoolean step the voltage
                    // wrapper uses for SupportsHardwareControlledMode.
                    return smbusClockDevice.PciDerivedClock;
                }
            }
        }

        public ushort SettingsEntryCount
        {
            get
            {
                lock (synchLock)
                {
                    return smbusClockDevice.SettingsEntryCount;
                }
            }
        }

        public byte SmbusAddress
        {
            get
            {
                lock (synchLock)
                {
                    return smbusClockDevice.SmbusAddress;
                }
            }
        }

        public byte DevicePrecision
        {
            get
            {
                lock (synchLock)
                {
                    return smbusClockDevice.DevicePrecision;
                }
            }
        }

        public void GetAutoModeInfo(out float SettingValue, out Array IndexBytes, out Array AndMask, out Array OrMask)
        {
            lock (synchLock)
            {
                smbusClockDevice.GetAutoModeInfo(out SettingValue, out IndexBytes, out AndMask, out OrMask);
            }
        }

        /// <summary>
        /// The Ex variant returns the four outputs of GetAutoModeInfo plus an IgnoreOnRead array,
        /// all from one locked call.
        /// </summary>
        public void GetAutoModeInfoEx(out float SettingValue, out Array IndexBytes, out Array AndMask, out Array OrMask, out Array IgnoreOnRead)
        {
            lock (synchLock)
            {
                smbusClockDevice.GetAutoModeInfoEx(out SettingValue, out IndexBytes, out AndMask, out OrMask, out IgnoreOnRead);
            }
        }

        /// <summary>
        /// Returns single bytes rather than the arrays that the other clock entry methods return.
        /// </summary>
        public void GetInitByteCountData(out byte Location, out byte AndMask, out byte OrMask)
        {
            lock (synchLock)
            {
                smbusClockDevice.GetInitByteCountData(out Location, out AndMask, out OrMask);
            }
        }

        /// <summary>
        /// DataValueEntryCount comes back from the same call as the three arrays, so the count and
        /// the arrays are obtained together under the lock.
        /// </summary>
        public void GetSettingEntry(ushort Index, out float Value, out ushort DataValueEntryCount, out Array BlockByteIndex, out Array dataAndMask, out Array dataOrMask)
        {
            lock (synchLock)
            {
                smbusClockDevice.GetSettingEntry(Index, out Value, out DataValueEntryCount, out BlockByteIndex, out dataAndMask, out dataOrMask);
            }
        }

        /// <summary>
        /// Same as GetSettingEntry plus IgnoreOnRead; Index is a ushort, matching the type of
        /// SettingsEntryCount.
        /// </summary>
        public void GetSettingEntryEx(ushort Index, out float Value, out ushort DataValueEntryCount, out Array BlockByteIndex, out Array dataAndMask, out Array dataOrMask, out Array IgnoreOnRead)
        {
            lock (synchLock)
            {
                smbusClockDevice.GetSettingEntryEx(Index, out Value, out DataValueEntryCount, out BlockByteIndex, out dataAndMask, out dataOrMask, out IgnoreOnRead);
            }
        }
    }

    #endregion
}
