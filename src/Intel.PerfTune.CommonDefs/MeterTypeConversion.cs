/*
 * Maps temperature, fan and voltage usage enums onto one shared MeterTypes numbering and back.
 * Temperature values convert unchanged, fan values are offset by 51 and voltage values by 77. Each
 * reverse conversion range-checks its input and throws ArgumentException outside its block.
 */
using System;
using Intel.PerfTune.Server;
using Intel.PerfTune.ServerUtilities;
using Intel.PerfTune.ServerUtilities.ProcessorDetails;

namespace Intel.PerfTune.CommonDefs
{
    public static class MeterTypeConversion
    {
        public static MeterTypes FromTempUsage(TempUsagesSensors temp_usage_sensor)
        {
            return (MeterTypes)temp_usage_sensor;
        }


        public static MeterTypes FromFanUsage(FanUsages fan_usage)
        {
            // Offsets into the fan block; e.g. a fan usage with value 2 becomes meter type 53.
            return (MeterTypes)(51 + fan_usage);
        }


        public static MeterTypes FromVoltageUsage(VoltageUsages voltage_usage)
        {
            return (MeterTypes)(77 + voltage_usage);
        }


        public static TempUsagesSensors ToTempUsage(MeterTypes meter_type)
        {
            // Temperature meter types occupy 0 through Temp_CPU_DTS_Worst inclusive, so the cast
            // back keeps the number unchanged.
            if (meter_type < 0 || meter_type > MeterTypes.Temp_CPU_DTS_Worst)
            {
                throw new ArgumentException("meter_type must begin with Temp_");
            }

            return (TempUsagesSensors)meter_type;
        }


        public static FanUsages ToFanUsage(MeterTypes meter_type)
        {
            if (meter_type < MeterTypes.Fan_CPU || meter_type > MeterTypes.Fan_Rear_3)
            {
                throw new ArgumentException("meter_type must begin with Fan_");
            }

            // Subtracts Fan_CPU rather than the literal 51, giving a zero-based fan index.
            return (FanUsages)(meter_type - MeterTypes.Fan_CPU);
        }


        public static VoltageUsages ToVoltageUsage(MeterTypes meter_type)
        {
            if (meter_type < MeterTypes.Voltage_CPU_Package || meter_type > MeterTypes.Voltage_CPU_IA_Cores)
            {
                throw new ArgumentException("meter_type must begin with Voltage_");
            }

            return (VoltageUsages)(meter_type - MeterTypes.Voltage_CPU_Package);
        }
    }
}
