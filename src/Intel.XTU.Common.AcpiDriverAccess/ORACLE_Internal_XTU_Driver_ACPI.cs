using System.Collections.Generic;
using Intel.XTU.Common.DriverAccess;

namespace Intel.XTU.Common.AcpiDriverAccess
{
    /// <summary>
    /// Delegate for a function that matches Constants.CTL_CODE.
    /// </summary>
    /// <param name="function">Unique function call name.</param>
    /// <returns>Integer value for control code.</returns>
    internal delegate uint ControlCodeDelegate(uint function);

    /// <summary>
    /// A factory class to provide the ACPI driver.
    /// </summary>
    public static class DriverFactory
    {
        #region "Constants"

        private static uint CTL_CODE(uint function)
        {
            return Constants.CTL_CODE(0x22, function, 0, 0);
        }
        #endregion

        #region "Variables"
        private static object semaphor = new object();
        private static IAcpiDriver driver = null;

        #endregion

        /// <summary>
        /// Creates one shared driver on first call. The second null check inside the lock keeps
        /// concurrent first callers from building more than one.
        /// </summary>
        public static IAcpiDriver GetDriver()
        {
            if (driver == null)
            {
                IDictionary<string, uint> ioctlMap = new Dictionary<string, uint>
                {
                    {"IOCTL_GET_SAMPLING_PERIOD", CTL_CODE(0x800)},
                    {"IOCTL_CONTROL_DEVICE_READ", CTL_CODE(0x80D)},
                    {"IOCTL_CONTROL_DEVICE_WRITE", CTL_CODE(0x80E)}
                };

                lock (semaphor)
                {
                    if (driver == null)
                    {
                        // Even a driver that failed to open is cached, with IsEnabled false, and
                        // returned on every later call.
                        driver = new AcpiDriver(ioctlMap);
                    }
                }
            }
            return driver;
        }

    }
}
