/*
 * Wraps two hardware-access back ends behind the contract interfaces and serializes every call on
 * an instance with a private lock. CAcpiThermalControl creates a BiosAccessLib COM object in its
 * constructor and forwards fan-speed, temperature and voltage reads to it. CAcpiControl gets a
 * driver from DriverFactory when it is constructed and forwards availability checks, reads and
 * writes to that driver. Neither class adds logic beyond the lock: arguments and results pass
 * through unchanged, and exceptions from the back end reach the caller.
 */
using System;
using Intel.PerfTune.Contracts;
using Instrument = Intel.PerfTune.Instrumentation;
using Intel.XTU.Common.AcpiDriverAccess;

namespace Intel.PerfTune.DriverWrappers
{
    /// <summary>
    /// COM wrapper for ACPI Thermal Control
    /// </summary>
    public class CAcpiThermalControl : IAcpiThermalControl
    {
        private BiosAccessLib.ACPIThermalControl acpiThermalControl;

        /// <summary>
        /// Guards the COM object for this instance only, so two wrappers do not block each other.
        /// </summary>
        private object synchLock = new object();

        /// <summary>
        /// Instantiates the <see cref="BiosAccessLib.ACPIThermalControl" /> object.
        /// </summary>
        public CAcpiThermalControl()
        {
            // If the COM object cannot be created, the failure is logged as two trace errors, the
            // message first and then the full exception text. It is then rethrown with throw; so
            // the original stack trace is kept and no half-built wrapper is returned.
            try
            {
                acpiThermalControl = new BiosAccessLib.ACPIThermalControlClass();
            }
            catch (Exception ex)
            {
                Instrument.LoggerBase<Instrument.Core.Logger>.TraceError("Could not create ACPI thermal control COM object.");
                Instrument.LoggerBase<Instrument.Core.Logger>.TraceError(ex.ToString());
                throw;
            }
        }

        #region IAcpiMonitor Members

        public void GetFanSpeed(uint DeviceId, out uint CurrentValue)
        {
            lock (synchLock)
            {
                ((BiosAccessLib.IACPIThermalControl)acpiThermalControl).GetFanSpeed(DeviceId, out CurrentValue);
            }
        }

        public void GetTemperature(uint DeviceId, out float CurrentValue)
        {
            lock (synchLock)
            {
                ((BiosAccessLib.IACPIThermalControl)acpiThermalControl).GetTemperature(DeviceId, out CurrentValue);
            }
        }

        public void GetVoltage(uint DeviceId, out float CurrentValue)
        {
            lock (synchLock)
            {
                ((BiosAccessLib.IACPIThermalControl)acpiThermalControl).GetVoltage(DeviceId, out CurrentValue);
            }
        }

        #endregion
    }

    /// <summary>
    /// Thread-safe wrapper for the ACPI driver.
    /// </summary>
    public class CAcpiControl : IAcpiControl
    {
        /// <summary>
        /// As a field initializer this runs before the constructor body, so a failure in GetDriver
        /// aborts construction and is not logged here.
        /// </summary>
        private IAcpiDriver acpiDriver = DriverFactory.GetDriver();

        private object synchLock = new object();

        public CAcpiControl()
        {
        }

        #region IAcpiMonitor Members

        /// <summary>
        /// Gets a value indicating whether the drivers are acccessible or not.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                // The lock is taken even for this read so the IsEnabled check cannot interleave
                // with a Read or Write on the same instance.
                lock (synchLock)
                {
                    return acpiDriver.IsEnabled;
                }
            }
        }

        public void AcpiRead(uint deviceType, uint implementationType, out uint value)
        {
            lock (synchLock)
            {
                value = acpiDriver.Read(deviceType, implementationType);
            }
        }

        public void AcpiWrite(uint deviceType, uint implementationType, uint value)
        {
            lock (synchLock)
            {
                acpiDriver.Write(deviceType, implementationType, value);
            }
        }

        #endregion
    }
}
