/*
 * Adapts BiosAccessLib device interfaces to the contract interfaces of the same names, with one
 * wrapper per device object. These wrappers do not create their own COM object; they receive an
 * existing library reference through the constructor, assert it is non-null and keep it in a
 * readonly field, so the target never changes after construction. Each property getter and method
 * enters the instance's lock and makes exactly one call on the wrapped reference, passing
 * out-parameters and return values straight back. Arrays come back as untyped System.Array, so
 * their element types and lengths are whatever the library supplies.
 */
using System;
using Intel.PerfTune.Contracts;
using BiosAccessLib;
using Instrument = Intel.PerfTune.Instrumentation;

namespace Intel.PerfTune.DriverWrappers
{
    #region BiosAccess wrappers

    /// <summary>
    /// Declared with no access modifier, so the class is internal and only code in this assembly
    /// can create it.
    /// </summary>
    class CHecetaThermalDevice : IHecetaThermalDevice
    {
        private readonly BiosAccessLib.IHecetaThermalDevice hecetaThermalDevice;

        /// <summary>
        /// There is one lock per wrapper. Calls through this instance run one at a time, but a
        /// second wrapper around the same library object has its own lock and is not serialized
        /// against this one.
        /// </summary>
        private object synchLock = new object();

        public CHecetaThermalDevice(BiosAccessLib.IHecetaThermalDevice hecetaThermalDevice)
        {
            // Rejects a null reference at construction. The field is readonly, so a stored null
            // could never be replaced and every later call would throw NullReferenceException.
            Contract.Assert(hecetaThermalDevice != null, "Heceta thermal device argument is null");

            this.hecetaThermalDevice = hecetaThermalDevice;
        }

        #region IHecetaThermalDevice Members

        public void GetCpuFanData(out byte PwmAssignment, out byte TachAssignment)
        {
            lock (synchLock)
            {
                hecetaThermalDevice.GetCpuFanData(out PwmAssignment, out TachAssignment);
            }
        }

        public void GetFanTachUsage(byte TachIndex, out byte FanTachUsage)
        {
            lock (synchLock)
            {
                hecetaThermalDevice.GetFanTachUsage(TachIndex, out FanTachUsage);
            }
        }

        public void GetFrontChassisFanData(out byte PwmAssignment, out byte TachAssignment)
        {
            lock (synchLock)
            {
                hecetaThermalDevice.GetFrontChassisFanData(out PwmAssignment, out TachAssignment);
            }
        }

        public void GetMemoryFanData(out byte PwmAssignment, out byte TachAssignment)
        {
            lock (synchLock)
            {
                hecetaThermalDevice.GetMemoryFanData(out PwmAssignment, out TachAssignment);
            }
        }

        /// <summary>
        /// Enabled comes back as an int rather than a bool, and FanUsages as an untyped Array that
        /// the caller has to cast to its element type.
        /// </summary>
        public void GetPwmInfo(byte PwmIndex, out int Enabled, out Array FanUsages)
        {
            lock (synchLock)
            {
                hecetaThermalDevice.GetPwmInfo(PwmIndex, out Enabled, out FanUsages);
            }
        }

        public void GetRearChassisFanData(out byte PwmAssignment, out byte TachAssignment)
        {
            lock (synchLock)
            {
                hecetaThermalDevice.GetRearChassisFanData(out PwmAssignment, out TachAssignment);
            }
        }

        public void GetSmbusAddress(out byte SmbusAddress)
        {
            lock (synchLock)
            {
                hecetaThermalDevice.GetSmbusAddress(out SmbusAddress);
            }
        }

        public void GetTControlTemp(out float TControlTemp)
        {
            lock (synchLock)
            {
                hecetaThermalDevice.GetTControlTemp(out TControlTemp);
            }
        }

        /// <summary>
        /// Enabled is returned as an int, as in GetPwmInfo, and is passed through unconverted.
        /// </summary>
        public void GetTempUsage(byte ZoneIndex, out int Enabled, out byte TempUsage)
        {
            lock (synchLock)
            {
                hecetaThermalDevice.GetTempUsage(ZoneIndex, out Enabled, out TempUsage);
            }
        }

        public void GetVoltageRegulatorFanData(out byte PwmAssignment, out byte TachAssignment)
        {
            lock (synchLock)
            {
                hecetaThermalDevice.GetVoltageRegulatorFanData(out PwmAssignment, out TachAssignment);
            }
        }

        #endregion
    }

    /// <summary>
    /// Follows the same pattern as the thermal wrapper: a readonly library reference, a
    /// per-instance lock and one forwarded call per member.
    /// </summary>
    class CSmbusVoltageDevice : ISmbusVoltageDevice
    {
        private readonly BiosAccessLib.ISmbusVoltageDevice smbusVoltageDevice;

        private object synchLock = new object();

        public CSmbusVoltageDevice(BiosAccessLib.ISmbusVoltageDevice smbusVoltageDevice)
        {
            // Every property and method dereferences the readonly field, so a null device is
            // rejected here, at construction.
            Contract.Assert(smbusVoltageDevice != null, "Provided SMBus voltage device reference is null");

            this.smbusVoltageDevice = smbusVoltageDevice;
        }

        public byte DevicePrecision
        {
            get
            {
                lock (synchLock)
                {
                    return smbusVoltageDevice.DevicePrecision;
                }
            }
        }

        public uint SettingsEntryCount
        {
            get
            {
                lock (synchLock)
                {
                    return smbusVoltageDevice.SettingsEntryCount;
                }
            }
        }

        public byte SmbusAddress
        {
            get
            {
                lock (synchLock)
                {
                    return smbusVoltageDevice.SmbusAddress;
                }
            }
        }

        /// <summary>
        /// Returns the library's int unchanged, whereas the ACPI voltage wrapper converts its
        /// counterpart to bool.
        /// </summary>
        public int SupportsHardwareControlledMode
        {
            get
            {
                lock (synchLock)
                {
                    return smbusVoltageDevice.SupportsHardwareControlledMode;
                }
            }
        }

        public byte ValueWidthEnumeration
        {
            get
            {
                lock (synchLock)
                {
                    return smbusVoltageDevice.ValueWidthEnumeration;
                }
            }
        }

        /// <summary>
        /// All five outputs are produced by one library call made under the lock. They are never
        /// assembled from separate calls that another thread on this instance could interleave.
        /// </summary>
        public void GetByteHwControlledModeEntry(out float Value, out Array SmbusCmd, out Array dataAndMask, out Array dataOrMask, out Array IgnoreOnRead)
        {
            lock (synchLock)
            {
                smbusVoltageDevice.GetByteHwControlledModeEntry(out Value, out SmbusCmd, out dataAndMask, out dataOrMask, out IgnoreOnRead);
            }
        }

        /// <summary>
        /// This wrapper does not check Index against SettingsEntryCount. Reading the count and then
        /// the entry takes the lock twice, so another caller on this instance can run in between.
        /// </summary>
        public void GetByteSettingEntry(uint Index, out float Value, out Array SmbusCmd, out Array dataAndMask, out Array dataOrMask)
        {
            lock (synchLock)
            {
                smbusVoltageDevice.GetByteSettingEntry(Index, out Value, out SmbusCmd, out dataAndMask, out dataOrMask);
            }
        }

        /// <summary>
        /// The Ex variant returns the same four outputs as GetByteSettingEntry plus an IgnoreOnRead
        /// array.
        /// </summary>
        public void GetByteSettingEntryEx(uint Index, out float Value, out Array SmbusCmd, out Array dataAndMask, out Array dataOrMask, out Array IgnoreOnRead)
        {
            lock (synchLock)
            {
                smbusVoltageDevice.GetByteSettingEntryEx(Index, out Value, out SmbusCmd, out dataAndMask, out dataOrMask, out IgnoreOnRead);
            }
        }

        /// <summary>
        /// Word-width counterpart of GetByteHwControlledModeEntry, with the same five outputs.
        /// </summary>
        public void GetWordHwControlledModeEntry(out float Value, out Array SmbusCmd, out Array dataAndMask, out Array dataOrMask, out Array IgnoreOnRead)
        {
            lock (synchLock)
            {
                smbusVoltageDevice.GetWordHwControlledModeEntry(out Value, out SmbusCmd, out dataAndMask, out dataOrMask, out IgnoreOnRead);
            }
        }

        public void GetWordSettingEntry(uint Index, out float Value, out Array SmbusCmd, out Array dataAndMask, out Array dataOrMask)
        {
            lock (synchLock)
            {
                smbusVoltageDevice.GetWordSettingEntry(Index, out Value, out SmbusCmd, out dataAndMask, out dataOrMask);
            }
        }

        public void GetWordSettingEntryEx(uint Index, out float Value, out Array SmbusCmd, out Array dataAndMask, out Array dataOrMask, out Array IgnoreOnRead)
        {
            lock (synchLock)
            {
                smbusVoltageDevice.GetWordSettingEntryEx(Index, out Value, out SmbusCmd, out dataAndMask, out dataOrMask, out IgnoreOnRead);
            }
        }
    }

    #endregion
}
