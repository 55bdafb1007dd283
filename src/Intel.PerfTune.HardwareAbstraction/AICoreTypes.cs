/*
 * Declares byte- and uint-backed enumerations that name clock sources, SMBus voltage value widths,
 * BIOS setting kinds, device categories and BIOS value units. Most members are numbered implicitly
 * from 0, so each value depends on its position. The clock and BIOS setting enumerations also
 * carry alias members that reuse existing values instead of adding new ones, so code that compares
 * or switches on these values cannot tell an alias from the member it points to.
 */
using System;

namespace Intel.PerfTune.HardwareAbstraction
{
    /// <summary>
    /// HOST, PCI_EXPRESS and PCI take 0, 1 and 2, and the aliases after them add no new values:
    /// MemClock == PCI is true, and a switch cannot have case labels for both.
    /// </summary>
    public enum ClockImplementationType : byte
    {
        HOST = 0,
        PCI_EXPRESS,
        PCI,

        // names used by device detection and the ICC clock mapping
        CPU = HOST,
        FsbClock = HOST,
        MemPciClock = PCI_EXPRESS,
        MemClock = PCI,
    }

    /// <summary>
    /// Byte is 0, so a default-initialized field of this type reads as Byte.
    /// </summary>
    public enum SmbusVoltageValueWidth : byte
    {
        Byte = 0,
        Word,
    }

    /// <summary>
    /// Values follow declaration order: MAX_NON_TURBO_RATIO is 0, CPU_VOLTAGE is 2 and
    /// INTERNAL_PLL_OVERVOLTAGE is 65, which is below the byte limit of 255. Inserting a member
    /// before the alias block shifts every later value and every alias bound to one of them.
    /// </summary>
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
        /// <summary>
        /// Sixty-four members come before this one, so it is 64 (0x40). Removing it would move
        /// INTERNAL_PLL_OVERVOLTAGE down from 65.
        /// </summary>
        RESERVED_0x40,
    
        INTERNAL_PLL_OVERVOLTAGE,

        // names used by device detection (the setting items of the ItemId each one is keyed by)
        pcBoostBiosBoostEnable = TURBO_MODE_ENABLE,
        pcBurstMode = TURBO_MODE_PACKAGE_SHORT_POWER_ENABLE,
        pcFastStringEnable = PLL_SWITCH,
        pcEnhancedSpeedStepEnable = EIST_ENABLE,
        pcPerEnergyPrefEnable = CPU_VR_CURRENT_LIMIT_OVERRIDE,
        pcC1E = IA_CORE_POWER_ENABLE,
        pcC3State = GFX_CORE_POWER_LOCK,
        pcC6C7State = TURBO_MODE_PACKAGE_POWER_LOCK,
        pcTTStateStatus = IA_CORE_POWER_LOCK,
        pcVParasitEnable = INTERNAL_PLL_OVERVOLTAGE,
        pcPciE0Enable = GFX_CORE_POWER_ENABLE,

        pcVccVoltage = CPU_VOLTAGE,
        pcVsaVoltage = MCH_VOLTAGE,
        pcEdramVoltage = FSB_VOLTAGE,
        pcCcmVoltage = ICH_VOLTAGE,
        pcCmVoltage = MEMORY_VOLTAGE,
        pcDimmVoltage = IOH_VOLTAGE,
        pcFsbClock = HOST_CLOCK_FREQUENCY,
        pcMemClock = PCI_FREQUENCY,
        pcPciE0Frequency = MEMORY_FREQUENCY,
        /// <summary>
        /// Bound to 0, the same value as MAX_NON_TURBO_RATIO and default(BiosImplementationType),
        /// so an uninitialized value also compares equal to this alias.
        /// </summary>
        pcPciE0Frequency2 = MAX_NON_TURBO_RATIO,
        pcCPllBandWidth = UNCORE_MULTIPLIER,
        pcDmiPllBandWidth = QPI_MULTIPLIER,
        pcIccMax = IA_CORE_CURRENT_MAX,
        pcGPllBandWidth = MEMORY_MULTIPLIER,
        pcGraphicsFrequency = GFX_TURBO_RATIO_LIMIT,
        pcMRCReferenceClock = REFERENCE_FREQUENCY,
        pcBoostThreshold1Max = TURBO_MODE_ONE_CORE_MAX_RATIO,
        pcBoostThreshold2Max = TURBO_MODE_TWO_CORE_MAX_RATIO,
        pcBoostThreshold1Min = TURBO_MODE_THREE_CORE_MAX_RATIO,
        pcBoostThreshold2Min = TURBO_MODE_FOUR_CORE_MAX_RATIO,
        pcBoostClkFreq = GFX_CORE_CURRENT_MAX,
        pcVidDropLimit = GFX_CORE_VOLTAGE,
        pcNormalBurstRatioOffset = TURBO_MODE_FIVE_CORE_MAX_RATIO,
        pcBurstRatioOffset = TURBO_MODE_SIX_CORE_MAX_RATIO,
        pcVccPMemCurrLim = TURBO_MODE_CURRENT_MAX,
        pcCurrLimitExt = TURBO_MODE_MAX_CPU_VOLTAGE,
        pcPackagePl1PowerLimit = TURBO_MODE_PACKAGE_EXTENDED_POWER_LIMIT,
        pcVccPCoreVoltage = QPI_VOLTAGE,
        pcVccPGtVoltage = UNCORE_VOLTAGE,
        pcVccPLlcVoltage = DYNAMIC_CPU_VOLTAGE_OFFSET,
        pcPPLimit = IA_CORE_POWER_LIMIT,
        pcPP1PowerLimit = GFX_CORE_POWER_LIMIT,
        pcVccPMemVoltage = PCH_VOLTAGE,
        pcVccPSaVoltage = CPU_PLL_VOLTAGE,
        pcCcmExtVoltage = CPU_IO_VOLTAGE,
        pcIaCoreTemperature = RUNTIME_TURBO_OVERRIDE,
        pcMemPciClock = PCI_EXPRESS_FREQUENCY,
        pcSAPl4PowerLimit = TURBO_MODE_POWER_MAX,
        pcPackagePl2PowerLimit = TURBO_MODE_PACKAGE_SHORT_POWER_LIMIT,

        /// <summary>
        /// These aliases reuse the memory timing values, so pcTurboEnable takes CAS_LATENCY's 7.
        /// Enum.ToString on such a value may return either name, so names read back from a value
        /// cannot tell the two apart.
        /// </summary>
        pcTurboEnable = CAS_LATENCY,
        pcActiveProcessorCores = TRCD_LATENCY,
        pcCoherencyFabLimit = TRP_LATENCY,
        pcNumCoreLimit00100 = TRAS_LATENCY,
        pcNumCoreLimit00101 = COMMAND_RATE,
        pcNumCoreLimit00110 = TWR_LATENCY,
        pcNumCoreLimit00111 = TRD_LATENCY,
        pcDeeprRenderTurboC0DeltaRatio = TRFC_LATENCY,
        pcDeeprRenderTurboC0DeltaRatioMax = TRRD_LATENCY,
        pcDeeprRenderTurboC0DeltaRatioMin = TWTR_LATENCY,
        pcRenderTurboC0DeltaRatio = TRTP_LATENCY,
        pcOverclockingDisableVidDrop = TFAW_LATENCY,
        pcOverclockingStatsRecording = TRC_LATENCY,
        pcVDSlope = TREFI_LATENCY,
        pcDieTempMax = TCWL_LATENCY
    }

    /// <summary>
    /// No member is 0, so default(DeviceType), or any zero cast to this type, matches no named
    /// member, and Enum.IsDefined returns false for it.
    /// </summary>
    public enum DeviceType : uint
    {
        Voltage = 1,
        Clock = 2
    };

    /// <summary>
    /// DATA_TYPE_NONE is 0, and the units run in declaration order from MHz at 1 to watts at 8.
    /// </summary>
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
