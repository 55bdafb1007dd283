using BiosAccessLib;
using Intel.PerfTune.Instrumentation.Core;

namespace Intel.PerfTune.DriverWrappers
{
    /// <summary>
    /// Wrapper object to encapsulate the ACPI thermal device object.
    /// </summary>
    public class CAcpiThermalDevice : IAcpiThermalDevice
    {
        #region [Fields]

        /// <summary>
        /// The BIOSAccessLib library object being wrapped.
        /// </summary>
        private BiosAccessLib.ACPIThermalDevice acpiThermalDevice = null;
        /// <summary>
        /// Serializes calls into this instance's COM object; the lock statements below follow the
        /// same Enter/Exit pattern the other wrappers spell out.
        /// </summary>
        private object synchLock = new object();

        #endregion

        #region [Constructor]

        /// <summary>
        /// Constructor for the class wraps the COM object for some hardware.
        /// </summary>
        public CAcpiThermalDevice()
        {
            try
            {
                // This class creates its own library object, so each instance holds a separate COM
                // object and a separate lock.
                acpiThermalDevice = new BiosAccessLib.ACPIThermalDeviceClass();
            }
            catch (System.Exception e)
            {
                // The failure is logged and rethrown with a bare throw so callers get the original
                // exception and stack trace; no instance is returned.
                Logger.TraceError("Could not create ACPI thermal device COM object.");
                Logger.TraceError(e.ToString());
                throw;
            }
        }

        #endregion

        #region [IAcpiThermalDevice Members]

        /// <summary>
        /// Wraps the BIOSAccessLib Get Fan device data method.
        /// </summary>
        /// <param name="UsageId"></param>
        /// <param name="FanDeviceIds"></param>
        public void GetFanDeviceData(
            uint UsageId,
            out System.Array FanDeviceIds)
        {
            // The call goes through the library interface cast; the returned array is untyped and
            // handed back to the caller as is.
            lock (this.synchLock)
            {
                ((BiosAccessLib.IACPIThermalDevice)this.acpiThermalDevice).GetFanDeviceData(
                        UsageId,
                        out FanDeviceIds);
            }
        }

        /// <summary>
        /// Wraps the BIOSAccessLib Get temperature device data method.
        /// </summary>
        /// <param name="UsageId"></param>
        /// <param name="TemperatureDeviceIds"></param>
        public void GetTemperatureDeviceData(
            uint UsageId,
            out System.Array TemperatureDeviceIds)
        {
            lock (this.synchLock)
            {
                ((BiosAccessLib.IACPIThermalDevice)this.acpiThermalDevice).GetTemperatureDeviceData(
                    UsageId,
                    out TemperatureDeviceIds);
            }
        }

        /// <summary>
        /// Wraps the BIOSAccessLib Get voltage device data method.
        /// </summary>
        /// <param name="UsageId"></param>
        /// <param name="VoltageDeviceIds"></param>
        public void GetVoltageDeviceData(
            uint UsageId,
            out System.Array VoltageDeviceIds)
        {            
            lock (this.synchLock)
            {
                ((BiosAccessLib.IACPIThermalDevice)this.acpiThermalDevice).GetVoltageDeviceData(
                        UsageId,
                        out VoltageDeviceIds);
            }
        }
        #endregion
    }
}
