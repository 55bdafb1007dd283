using Intel.PerfTune.CommonDefs;

namespace Intel.PerfTune.DeviceData.Thermals
{
    /// <summary>
    /// Temperature usages (TempUsagesSensors numbers) the ACPI thermal device reports its temperature sensors under.
    /// </summary>
    internal enum TemperatureUsages : byte
    {
        ZoneOneTemperatureUsage = (byte)TempUsagesSensors.Temp_CPU_CORE,
        DualInlineMemoryModuleTemperatureUsage = (byte)TempUsagesSensors.Temp_MEM,
        Graphics = (byte)TempUsagesSensors.Temp_GPU,
        ExhaustFanSpeedUsage = (byte)TempUsagesSensors.Temp_SYS_OUTLET
    }
}
