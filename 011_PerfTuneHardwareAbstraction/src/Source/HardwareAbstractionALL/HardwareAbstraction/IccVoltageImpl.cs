using IccAccess;
using Intel.PerfTune.Utilities;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.DeviceData;
using Intel.PerfTune.Log;
using Intel.GenericParameters;
using Intel.GenericParameters.Input;
using Intel.GenericParameters.ReadOnly;

namespace Intel.PerfTune.HardwareAbstraction
{
    public enum VoltageImplementationType : byte
    {
        CPU = 0,
        MCH,
        FSB,
        ICH,
        MEMORY,
        IOH,
        QPI,
        UNCORE,
        CPU_VOLTAGE_OFFSET,
        PCH,
        CPU_PLL,
        CPU_IO,
    }
}
