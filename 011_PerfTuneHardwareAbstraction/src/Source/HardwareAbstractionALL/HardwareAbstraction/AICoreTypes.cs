using System;

namespace Intel.PerfTune.HardwareAbstraction
{
    public enum ClockImplementationType : byte
    {
        HOST = 0,
        PCI_EXPRESS,
        PCI,
    }

    public enum SmbusVoltageValueWidth : byte
    {
        Byte = 0,
        Word,
    }

    public enum BiosImplementationType : byte
    {
        MAX_NON_TURBO_RATIO = 0,
        HOST_CLOCK_FREQUENCY,
        CPU_VOLTAGE,
        FSB_VOLTAGE,
        MCH_VOLTAGE,
        MEMORY_VOLTAGE,
        MEMORY_FREQUENCY,
        CAS_LATENCY,
        TRCD_LATENCY,
        TRP_LATENCY,
        TRAS_LATENCY,
        TWR_LATENCY,
        TRD_LATENCY,
        PCI_EXPRESS_FREQUENCY,
        PCI_FREQUENCY,
        REFERENCE_FREQUENCY,
        ICH_VOLTAGE,
        IOH_VOLTAGE,
        QPI_VOLTAGE,
        MEMORY_MULTIPLIER,
        QPI_MULTIPLIER,
    
        TRFC_LATENCY,
        TRRD_LATENCY,
        TWTR_LATENCY,
        COMMAND_RATE,
        TRTP_LATENCY,
        TURBO_MODE_ENABLE,
        TURBO_MODE_CURRENT_MAX,
        TURBO_MODE_POWER_MAX,

        TURBO_MODE_ONE_CORE_MAX_RATIO,
        TURBO_MODE_TWO_CORE_MAX_RATIO,
        TURBO_MODE_THREE_CORE_MAX_RATIO,
        TURBO_MODE_FOUR_CORE_MAX_RATIO,
    
        PLL_SWITCH,

        DYNAMIC_CPU_VOLTAGE_OFFSET,
        CPU_VR_CURRENT_LIMIT_OVERRIDE,
    
        UNCORE_MULTIPLIER,
    
        UNCORE_VOLTAGE,
        PCH_VOLTAGE,
    
        TRC_LATENCY,
        TFAW_LATENCY,

        EIST_ENABLE,

        TURBO_MODE_FIVE_CORE_MAX_RATIO,
        TURBO_MODE_SIX_CORE_MAX_RATIO,

        TREFI_LATENCY,
        TCWL_LATENCY,

        TURBO_MODE_MAX_CPU_VOLTAGE,
        TURBO_MODE_PACKAGE_SHORT_POWER_LIMIT,
        TURBO_MODE_PACKAGE_EXTENDED_POWER_LIMIT,
        TURBO_MODE_PACKAGE_SHORT_POWER_ENABLE,
        TURBO_MODE_PACKAGE_POWER_LOCK,

        IA_CORE_POWER_LIMIT,
        IA_CORE_POWER_ENABLE,
        IA_CORE_POWER_LOCK,
    
        GFX_CORE_POWER_LIMIT,
        GFX_CORE_POWER_ENABLE,
        GFX_CORE_POWER_LOCK,
    
        IA_CORE_CURRENT_MAX,
        GFX_CORE_CURRENT_MAX,
    
        GFX_TURBO_RATIO_LIMIT,
    
        GFX_CORE_VOLTAGE,
    
        CPU_PLL_VOLTAGE,
        CPU_IO_VOLTAGE,
    
        RUNTIME_TURBO_OVERRIDE,
        RESERVED_0x40,
    
        INTERNAL_PLL_OVERVOLTAGE
    }

    public enum DeviceType : uint
    {
        Voltage = 1,
        Clock = 2
    };

    public enum BiosDataType : byte
    {
        DATA_TYPE_NONE = 0,
        DATA_TYPE_MHZ,
        DATA_TYPE_GHZ,
        DATA_TYPE_VOLTS,
        DATA_TYPE_CLOCKS,
        DATA_TYPE_ENABLE,
        DATA_TYPE_DISABLE,
        DATA_TYPE_AMPS,
        DATA_TYPE_WATTS
    }

}
