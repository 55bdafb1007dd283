/*
 * Numbers voltage sources as a byte enum, from CPU at 0 to CPU_IO at 11. The pc-prefixed members
 * are aliases that reuse those values, so pcCmVolt equals MEMORY (4), and converting either one to
 * a string may give either name.
 */
using IccAccess;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.DeviceData;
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

        // names used by device detection (the voltage items of the ItemId each one is keyed by)
        pcVccVolt = CPU,
        pcVsaVolt = MCH,
        pcEdramVolt = FSB,
        pcCcmVolt = ICH,
        pcCmVolt = MEMORY,
        pcDimmVolt = IOH,
        pcVccPCoreVolt = QPI,
        pcVccPGtVolt = UNCORE,
        pcVccPLlcVolt = CPU_VOLTAGE_OFFSET,
        pcVccPMemVolt = PCH,
        pcVccPSaVolt = CPU_PLL,
        pcCcmExtVolt = CPU_IO,
    }
}
