/*
 * Creates the BiosAccessLib table-access COM object and exposes its platform addresses, SMI values
 * and device lookups behind a single object lock. Simple properties and get_ControlType forward
 * each call under the lock and return a copied value. Each GetXxxDevice method is a lazy cache:
 * under the lock it looks up the byte implementation type in that device kind's dictionary, and on
 * a miss asks the library, wraps a non-null result in the matching wrapper class and stores the
 * entry. Later calls for the same type then return the same wrapper instance, and all its callers
 * share that wrapper's lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BiosAccessLib;
using Intel.PerfTune.Contracts;
using Intel.PerfTune.Instrumentation.Core;

namespace Intel.PerfTune.DriverWrappers
{
    /// <summary>
    /// Wrapper object to encapsulate the platform BIOSAccess object.
    /// </summary>
    public class CBiosTableAccess : IBiosTableAccess
    {
        #region [Fields]

        /// <summary>
        /// The platform BIOSAccessLib library we're encapsulating.
        /// </summary>
        private readonly BiosAccessLib.IBiosTableAccess biosTableAccess = null;

        /// <summary>
        /// Collections to keep track of instances of objects that keep track of the different
        /// types of devices our platform supports.
        /// </summary>
        private Dictionary<byte, IBiosSettingDevice> biosSettingDevices = new Dictionary<byte, IBiosSettingDevice>();
        /// <summary>
        /// Every dictionary is keyed by implementation type and may hold null, meaning the library
        /// returned no device for that type; a key is added only while synchLock is held and only
        /// after TryGetValue missed, so Add never meets a duplicate key.
        /// </summary>
        private Dictionary<byte, IGpioVoltageDevice> gpioVoltageDevices = new Dictionary<byte, IGpioVoltageDevice>();
        private Dictionary<byte, IHecetaThermalDevice> hecetaThermalDevices = new Dictionary<byte, IHecetaThermalDevice>();
        private Dictionary<byte, ISmbusClockDevice> smbusClockDevices = new Dictionary<byte, ISmbusClockDevice>();
        private Dictionary<byte, ISmbusVoltageDevice> smbusVoltageDevices = new Dictionary<byte, ISmbusVoltageDevice>();
        private Dictionary<byte, IAcpiVoltageDevice> acpiVoltageDevices = new Dictionary<byte, IAcpiVoltageDevice>();
        private Dictionary<byte, IAcpiClockDevice> acpiClockDevices = new Dictionary<byte, IAcpiClockDevice>();

        /// <summary>
        /// One lock guards the COM object and all seven caches, so a slow device lookup also blocks
        /// property reads on this instance.
        /// </summary>
        private Object synchLock = new Object();

        #endregion

        #region [Constructor]

        public CBiosTableAccess()
        {
            // If the COM class cannot be created, the message and exception text are logged and
            // the same exception is rethrown with its stack, so no instance is ever returned with
            // biosTableAccess left null.
            try
            {
                biosTableAccess = new BiosAccessLib.BiosTableAccessClass();
            }
            catch (Exception e)
            {
                Logger.TraceError("Unable to create the BIOS table access COM object.");
                Logger.TraceError(e.ToString());
                throw;
            }
        }

        #endregion

        #region [IBiosTableAccess Members]

        /// <summary>
        /// Wrapper for the BiosAccessLib MCH base address property.
        /// </summary>
        public UInt32 MchBaseAddress
        {
            get
            {
                uint mchBaseAddress;

                Monitor.Enter(synchLock);

                try
                {
                    mchBaseAddress = this.biosTableAccess.MchBaseAddress;
                }
                finally
                {
                    Monitor.Exit(synchLock);
                }

                return mchBaseAddress;
            }
        }

        /// <summary>
        /// Wrapper for the BiosAccessLib control type method.
        /// </summary>
        /// <param name="DeviceType"></param>
        /// <param name="ImplementationType"></param>
        /// <returns></returns>
        public byte get_ControlType(byte DeviceType, byte ImplementationType)
        {
            byte controlType;

            Monitor.Enter(synchLock);

            try
            {
                // Nothing is cached here, unlike the device lookups, so every call reaches the
                // library with both the device type and the implementation type.
                controlType = this.biosTableAccess.get_ControlType(DeviceType, ImplementationType);
            }
            finally
            {
                Monitor.Exit(synchLock);
            }

            return controlType;
        }

        /// <summary>
        /// Wrapper for the BiosAccessLib SMI command value property.
        /// </summary>
        public byte SmiCommandValue
        {
            get
            {
                byte smiCommandValue;
                Monitor.Enter(synchLock);
                try
                {
                    smiCommandValue = this.biosTableAccess.SmiCommandValue;
                }
                finally
                {
                    Monitor.Exit(synchLock);
                }

                return smiCommandValue;
            }
        }

        /// <summary>
        /// Wrapper for the BiosAccessLib SMI port property.
        /// </summary>
        public byte SmiPort
        {
            get
            {
                byte smiPort;
                Monitor.Enter(synchLock);
                try
                {
                    smiPort = this.biosTableAccess.SmiPort;
                }
                finally
                {
                    Monitor.Exit(synchLock);
                }

                return smiPort;
            }
        }

        /// <summary>
        /// Wrapper for the BiosAccessLib TCO base address property.
        /// </summary>
        public UInt32 TcoBaseAddress
        {
            get
            {
                uint tcoBaseAddress;

                Monitor.Enter(synchLock);

                try
                {
                    tcoBaseAddress = this.biosTableAccess.TcoBaseAddress;
                }
                finally
                {
                    Monitor.Exit(synchLock);
                }

                return tcoBaseAddress;
            }
        }

        /// <summary>
        /// Wrapper for the BiosAccessLib get ACPI clock device method.
        /// </summary>
        /// <param name="ImplementationType"></param>
        /// <returns></returns>
        public IAcpiClockDevice GetAcpiClockDevice(byte ImplementationType)
        {
            IAcpiClockDevice returnedDevice = null;

            Monitor.Enter(synchLock);

            try
            {
                // A hit returns the stored entry, which may be null; for example, if the first
                // call for type 3 got no device, every later call for 3 returns null without
                // asking the library again.
                if (!acpiClockDevices.TryGetValue(ImplementationType, out returnedDevice))
                {
                    BiosAccessLib.AcpiClockDevice platformDevice = null;

                    // If the library throws, nothing is added and the exception propagates after
                    // the lock is released, so a later call for the same type asks again.
                    biosTableAccess.GetAcpiClockDevice(ImplementationType, out platformDevice);

                    if (null != platformDevice)
                    {
                        // The wrapper is built only for a non-null device, which keeps the wrapper
                        // constructor's null assertion satisfied.
                        returnedDevice = new CAcpiClockDevice(platformDevice);
                    }
                    // Stored even when null, so a missing device is remembered for the lifetime of
                    // this object.
                    acpiClockDevices.Add(ImplementationType, returnedDevice);
                }
            }
            finally{
                Monitor.Exit(synchLock);
            }
            return returnedDevice;
        }

        /// <summary>
        /// Wrapper for the BiosAccessLib get ACPI voltage device method.
        /// </summary>
        /// <param name="ImplementationType"></param>
        /// <returns></returns>
        public IAcpiVoltageDevice GetAcpiVoltageDevice(byte ImplementationType)
        {
            IAcpiVoltageDevice returnedDevice = null;

            Monitor.Enter(synchLock);

            try
            {
                // Same lookup-then-create pattern as GetAcpiClockDevice; a cached entry, including
                // a cached null, is returned unchanged.
                if (!acpiVoltageDevices.TryGetValue(ImplementationType, out returnedDevice))
                {
                    BiosAccessLib.AcpiVoltageDevice platformDevice = null;

                    biosTableAccess.GetAcpiVoltageDevice(ImplementationType, out platformDevice);

                    if (null != platformDevice)
                    {
                        returnedDevice = new CAcpiVoltageDevice(platformDevice);
                    }
                    acpiVoltageDevices.Add(ImplementationType, returnedDevice);
                }
            }
            finally{
                Monitor.Exit(synchLock);
            }
            return returnedDevice;
        }

        /// <summary>
        /// Wrapper for the BiosAccessLib get BIOS setting device method.
        /// </summary>
        /// <param name="ImplementationType"></param>
        /// <returns></returns>
        public IBiosSettingDevice GetBiosSettingDevice(byte ImplementationType)
        {
            IBiosSettingDevice returnedDevice = null;
            
            Monitor.Enter(synchLock);

            try
            {
                // The cache lets every caller for one implementation type share a single
                // CBiosSettingDevice and therefore that wrapper's lock.
                if (!biosSettingDevices.TryGetValue(ImplementationType, out returnedDevice))
                {

                    BiosAccessLib.BiosSettingDevice platformDevice = null;

                    this.biosTableAccess.GetBiosSettingDevice(ImplementationType, out platformDevice);
               
                    if (null != platformDevice)
                    {
                        returnedDevice = new CBiosSettingDevice(platformDevice);
                    }
                    // Stored even when null, so repeated requests for a type without a setting
                    // device cost only a dictionary lookup.
                    biosSettingDevices.Add(ImplementationType, returnedDevice);
                }
            }
            finally{
                Monitor.Exit(synchLock);
            }

            return returnedDevice;
        }

        /// <summary>
        /// Wrapper for the BiosAccessLib get GPIO voltage device method.
        /// </summary>
        /// <param name="ImplementationType"></param>
        /// <returns></returns>
        public IGpioVoltageDevice GetGpioVoltageDevice(byte ImplementationType)
        {
            IGpioVoltageDevice returnedDevice = null;

            Monitor.Enter(synchLock);

            try
            {
                // Same cache-on-miss pattern; a null result from the library is stored and
                // returned on later calls.
                if ( !gpioVoltageDevices.TryGetValue(ImplementationType, out returnedDevice) )
                {
                    BiosAccessLib.GpioVoltageDevice platformDevice = null;

                    this.biosTableAccess.GetGpioVoltageDevice(ImplementationType, out platformDevice);

                    if (null != platformDevice)
                    {
                        returnedDevice = new CGpioVoltageDevice(platformDevice);
                    }
                    gpioVoltageDevices.Add(ImplementationType, returnedDevice);
                }
            }
            finally{   
                Monitor.Exit(synchLock);
            }

            return returnedDevice;
        }

        /// <summary>
        /// Wrapper for the BiosAccessLib get heceta thermal device method.
        /// </summary>
        /// <param name="ImplementationType"></param>
        /// <returns></returns>
        public IHecetaThermalDevice GetHecetaThermalDevice(byte ImplementationType)
        {
            IHecetaThermalDevice returnedDevice = null;

            Monitor.Enter(synchLock);

            try
            {
                // Same cache-on-miss pattern; the library is asked at most once per implementation
                // type unless its call throws.
                if ( !hecetaThermalDevices.TryGetValue(ImplementationType, out returnedDevice) )
                {
                    BiosAccessLib.HecetaThermalDevice platformDevice = null;

                    biosTableAccess.GetHecetaThermalDevice(ImplementationType, out platformDevice);

                    if (null != platformDevice)
                    {
                        returnedDevice = new CHecetaThermalDevice(platformDevice);
                    }
                    hecetaThermalDevices.Add(ImplementationType, returnedDevice);
                }
            }
            finally{   
                Monitor.Exit(synchLock);
            }

            return returnedDevice;
        }

        /// <summary>
        /// Wrapper for the BiosAccessLib get SMBus voltage device method.
        /// </summary>
        /// <param name="ImplementationType"></param>
        /// <returns></returns>
        public ISmbusVoltageDevice GetSmbusVoltageDevice(byte ImplementationType)
        {
            ISmbusVoltageDevice returnedDevice = null;
            Monitor.Enter(synchLock);

            try
            {
                // Same cache-on-miss pattern as the other lookups, including caching a null
                // result.
                if (!smbusVoltageDevices.TryGetValue(ImplementationType, out returnedDevice))
                {
                    BiosAccessLib.SmbusVoltageDevice platformDevice = null;

                    this.biosTableAccess.GetSmbusVoltageDevice(ImplementationType, out platformDevice);

                    if (null != platformDevice)
                    {
                        returnedDevice = new CSmbusVoltageDevice(platformDevice);
                    }
                    smbusVoltageDevices.Add(ImplementationType, returnedDevice);
                }
            }
            finally
            {   
                Monitor.Exit(synchLock);
            }

            return returnedDevice;
        }

        /// <summary>
        /// Wrapper for the BiosAccessLib get SMBus clock device method.
        /// </summary>
        /// <param name="ImplementationType"></param>
        /// <returns></returns>
        public ISmbusClockDevice GetSmbusClockDevice(byte ImplementationType)
        {
            ISmbusClockDevice returnedDevice = null;
            Monitor.Enter(synchLock);

            try
            {
                if (!smbusClockDevices.TryGetValue(ImplementationType, out returnedDevice))
                {
                    BiosAccessLib.SmbusClockDevice platformDevice = null;

                    // Unlike the other lookups, a failure here is caught and logged instead of
                    // thrown; because the Add sits inside the try, nothing is cached, the method
                    // returns null, and a later call for the same type asks the library again.
                    try
                    {
                        biosTableAccess.GetSmbusClockDevice(ImplementationType, out platformDevice);

                        if (null != platformDevice)
                        {
                            // If this constructor throws, returnedDevice keeps the null set by the
                            // missed TryGetValue, so the caller still gets null.
                            returnedDevice = new CSmbusClockDevice(platformDevice);
                        }
                        smbusClockDevices.Add(ImplementationType, returnedDevice);
                    }
                    catch (Exception e)
                    {
                        Logger.TraceError("Exception occurredd getting SMBus Clock Device: " + e.ToString());
                    }
                }
            }
            finally
            {
                Monitor.Exit(synchLock);
            }

            return returnedDevice;
        }

        /// <summary>
        /// Wrapper for the BiosAccessLib stub tables method.
        /// </summary>
        /// <param name="acpiTable"></param>
        /// <param name="spttTable"></param>
        /// <param name="biosSettingTable"></param>
        public void StubTables(string acpiTable, string spttTable, string biosSettingTable)
        {
            Monitor.Enter(synchLock);
            try
            {
                // The three strings go to the library unchanged; the device caches are left as
                // they are, so later GetXxxDevice calls keep returning wrappers already stored for
                // a type.
                this.biosTableAccess.StubTables(acpiTable, spttTable, biosSettingTable);
            }
            finally{
                Monitor.Exit(synchLock);
            }
        }

        #endregion
    }
}
