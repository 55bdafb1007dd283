using Intel.PerfTune.HardwareAbstraction;

namespace Intel.PerfTune.DeviceData.Thermals
{
    /// <summary>
    /// BIOS setting devices (by BIOS implementation type) whose default voltage sets the ranges of the Heceta voltage monitors.
    /// </summary>
    internal enum BiosSettingDeviceType : byte
    {
        /// <summary>
        /// The values reuse the BiosImplementationType codes, so a cast to byte yields the BIOS
        /// table's own device code.
        /// </summary>
        VccpVoltage = (byte)BiosImplementationType.CPU_VOLTAGE,
        LowVoltage = (byte)BiosImplementationType.FSB_VOLTAGE,
        CoreVoltage = (byte)BiosImplementationType.MCH_VOLTAGE
    }
}
