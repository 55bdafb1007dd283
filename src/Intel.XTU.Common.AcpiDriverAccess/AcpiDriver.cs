using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Intel.XTU.Common.DriverAccess;
using Intel.XTU.Common.Privileges;

namespace Intel.XTU.Common.AcpiDriverAccess
{
    /// <summary>
    /// Structure for ACPI IOCTL call down to PTM ACPI device.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    internal struct PTM_ACPI_CDRD
    {
        /// <summary>
        /// Input.
        /// </summary>
        [FieldOffset(0)] public uint DeviceType;

        /// <summary>
        /// Input.
        /// </summary>
        [FieldOffset(4)] public uint ImplementationType;
    }

    /// <summary>
    /// Structure for ACPI IOCTL call down to PTM ACPI device.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    internal struct PTM_ACPI_CDWR
    {
        /// <summary>
        /// Input.
        /// </summary>
        [FieldOffset(0)] public uint DeviceType;

        /// <summary>
        /// Input.
        /// </summary>
        [FieldOffset(4)] public uint ImplementationType;

        /// <summary>
        /// Input.
        /// </summary>
        [FieldOffset(8)] public uint Value;
    }

    /// <summary>
    /// Structures for ACPI IOCTL return from PTM ACPI device.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    internal struct PTM_ACPI_CDRD_RET
    {
        /// <summary>
        /// Output.
        /// </summary>
        [FieldOffset(0)] public uint ErrorCode;

        /// <summary>
        /// Output.
        /// </summary>
        [FieldOffset(4)] public uint CurrentValue;
    }

    /// <summary>
    /// This class provides access to the PTM ACPI driver running on Windows.
    /// </summary>
    internal class AcpiDriver : IAcpiDriver
    {
        #region "Constants and Variables"

        /// <summary>
        /// DEVICE_ICT_SYMBOLIC_NAME
        /// </summary>
        private const string DEVICENAME = @"\\.\ICTDev";

        /// <summary>
        /// The privileges we need to be able to interact with the driver
        /// </summary>
        private IEnumerable<string> privileges = new string[] { "SeAuditPrivilege" };

        /// <summary>
        /// The driver interface we use
        /// </summary>
        private IAccessDriver driver;
        #endregion

        /// <summary>
        /// Gets the table of IOCTL function calls supported by the driver.
        /// </summary>
        /// <value>The IOCTL function dictionary.</value>
        public IDictionary<string, uint> IoCtlFunctionDictionary { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the AcpiDriver class.
        /// </summary>
        public AcpiDriver(IDictionary<string, uint> functionDictionary)
        {
            // Stored as given. Each method looks up its IOCTL code by key inside its try block, so
            // a missing key surfaces as DriverAccessException.
            IoCtlFunctionDictionary = functionDictionary;

            try
            {
                // Open the driver
                this.driver = new AccessDriver(DEVICENAME);

                // CanAccess is queried while the privileges are raised, which lasts only for this
                // using block.
                using (Privilege.ElevatePrivileges(privileges))
                {
                    this.IsEnabled = this.driver.CanAccess;
                }
            }
            catch
            {
                // Any failure while opening the device or raising privileges leaves the instance
                // disabled instead of throwing. If the open itself failed, driver stays null and
                // later calls fail inside their try blocks.
                this.IsEnabled = false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the driver is enabled.
        /// </summary>
        /// <value><c>true</c> if this driver is enabled; otherwise, <c>false</c>.</value>
        public bool IsEnabled { get; protected set; }

        /// <summary>
        /// Returns the sampling period in milliseconds.
        /// </summary>
        /// <returns>Return the sampling period in milliseconds.</returns>
        /// <exception cref="DriverAccessException"></exception>
        public uint GetSamplingPeriod()
        {
            uint outValue;

            // Privilege elevation sits outside the try, so only failures of the lookup or the
            // IOCTL itself are wrapped in DriverAccessException.
            using (Privilege.ElevatePrivileges(privileges))
            {
                try
                {
                    this.driver.DeviceIoControl(this.IoCtlFunctionDictionary["IOCTL_GET_SAMPLING_PERIOD"], out outValue);

                    return outValue;
                }
                catch (Exception e)
                {
                    throw new DriverAccessException("GetSamplingPeriod: Unable to Get Sampling Period.", e);
                }
            }
        }

        /// <summary>
        /// Reads a value from the ACPI Device.
        /// </summary>
        /// <param name="deviceType">The device you want to read from.</param>
        /// <param name="implementationType">The type of the read</param>
        /// <returns>The read value</returns>
        /// <exception cref="DriverAccessException"></exception>
        public uint Read(uint deviceType, uint implementationType)
        {
            PTM_ACPI_CDRD_RET cdRetRd;
            // Sent as 8 bytes, with DeviceType at offset 0 and ImplementationType at offset 4, as
            // PTM_ACPI_CDRD lays them out.
            PTM_ACPI_CDRD inBuffer = new PTM_ACPI_CDRD { DeviceType = deviceType, ImplementationType = implementationType };

            using (Privilege.ElevatePrivileges(privileges))
            {
                try
                {
                    this.driver.DeviceIoControl(this.IoCtlFunctionDictionary["IOCTL_CONTROL_DEVICE_READ"], inBuffer, out cdRetRd);
                }
                catch (Exception e)
                {
                    throw new DriverAccessException("Read: Unable to issue a read to the driver.", e);
                }
            }

            // Only an ErrorCode of 0 counts as success. Otherwise CurrentValue is discarded and
            // the code goes into the message, e.g. 5 gives "...failed with return value 5".
            if (cdRetRd.ErrorCode == 0)
            {
                return cdRetRd.CurrentValue;
            }

            throw new DriverAccessException(string.Format("IOCTL_CONTROL_DEVICE_READ call failed with return value {0}", cdRetRd.ErrorCode));
        }

        /// <summary>
        /// Writes a value to the ACPI Device.
        /// </summary>
        /// <param name="deviceType">The device you want to write to.</param>
        /// <param name="implementationType">The type of the write</param>
        /// <param name="value">The value to be written.</param>
        /// <exception cref="DriverAccessException"></exception>
        public void Write(uint deviceType, uint implementationType, uint value)
        {
            uint cdRetWr = uint.MaxValue;
            // Sent as 12 bytes, with the value to write at offset 8 after the same two fields Read
            // sends.
            PTM_ACPI_CDWR inBuffer = new PTM_ACPI_CDWR { DeviceType = deviceType, ImplementationType = implementationType, Value = value };

            using (Privilege.ElevatePrivileges(privileges))
            {
                try
                {
                    // Unlike Read, the reply is a bare uint status rather than PTM_ACPI_CDRD_RET.
                    this.driver.DeviceIoControl(this.IoCtlFunctionDictionary["IOCTL_CONTROL_DEVICE_WRITE"], inBuffer, out cdRetWr);
                }
                catch (Exception e)
                {
                    throw new DriverAccessException("Read: Unable to issue a write command to the driver.", e);
                }
            }

            // Any nonzero status is a failure; 0 is the only success value.
            if (cdRetWr != 0)
            {
                throw new DriverAccessException(string.Format("IOCTL_CONTROL_DEVICE_WRITE call failed with return value {0}", cdRetWr));
            }
        }
    }
}
