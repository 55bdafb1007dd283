

namespace Intel.PerfTune.ServerUtilities
{
    /// <summary>
    /// UNDEFINED is 0 and the rest number by order (PCI 1, HostClockFrequency 2, PCIe 3), so
    /// inserting a member renumbers those after it.
    /// </summary>
    public enum PCIFrequencySource
    {
        UNDEFINED = 0,
        PCI,
        HostClockFrequency, // 2
        PCIe,    // 3

        /// <summary>
        /// Aliases hold the same value as the member they name, so they compare equal, and ToString
        /// may return either name.
        /// </summary>
        HCF = HostClockFrequency,
        PCIE = PCIe
    }

    /// <summary>
    /// TYLERSBURG is set to 1 explicitly. IBEX_PEAK follows X58, an alias of 1, so it is 2, and
    /// COUGAR_POINT is 3.
    /// </summary>
    public enum ChipsetType : uint
    {
        UNKNOWN = 0,
        TYLERSBURG = 1, // = 1
        X58 = TYLERSBURG,
        IBEX_PEAK,  // = 2
        COUGAR_POINT,   // = 3

        /// <summary>
        /// These aliases reuse existing values; a value printed or parsed by name cannot tell them
        /// apart from the member they equal.
        /// </summary>
        IOH = TYLERSBURG,
        Five_Series = IBEX_PEAK,
        Six_Series = COUGAR_POINT,
        PCH = COUGAR_POINT
    }

    // MSRs that we may want to read or manipulate directly and are 64-bit. See the processor's EDS for
    // register definitions and appropriate handling.
    public enum MsrAddressCodeEnum
    {
        /// <summary>
        /// None is 0 and every other member is numbered by its position, so inserting or reordering
        /// members renumbers all that follow.
        /// </summary>
        None,
        TurboModeAvailable,
        TurboModeEnable,
        TurboMode1CoreRatioLimit,
        TurboMode2CoreRatioLimit,
        TurboMode3CoreRatioLimit,
        TurboMode4CoreRatioLimit,
        TurboMode5CoreRatioLimit,
        TurboMode6CoreRatioLimit,
        TurboModePowerCurrentMaxSetting,
        TurboModePowerMaxValue,
        TurboModeCurrentMaxValue,
        RatioLimitProgrammable,
        PerfGlobalControl,
        FixedCtrControl,
        FixedCtr1,
        FixedCtr2,
        MaxNonTurboRatio,
        IA32ThermStatus,
        MicrocodeUpdateSig,
        CoreThreadCount,
        IA32TemperatureTarget,
        TCCOffsetProgrammable,
        OverclockingBinsSupported,

        // Below represent settable MSRs from CPStress v1.2.0 and are used to replace direct register
        // manipulation with MSR writes. The typical pattern is to do a ReadModifyWrite operation where we pass the AND
        // 64-bit register mask and an OR 64-bit register mask across the MSR.
        TCCOffset,//    MSR == 00000x1A0 AND    = 0xFFFFFFFFC0FFFFFF, OR    = (bTemperature & 0x3F) << 24
        IACoreCurrentLimitLock,//   MSR == 0x00000601 AND   = 0xFEFFFFFFFFFFFFFF, OR    = (1 << 56)
        /// <summary>
        /// Worked number: 25 W times 8 is 200, which is written into bits 31 to 46, the bits the
        /// AND mask clears.
        /// </summary>
        IACoreCurrentLimit,//  MSR == 0x00000601 AND   = 0xFFFF80007FFFFFFF, OR    = ((((ulong)bPowerLimitInWatts * 8) & 0x0000FFFF) << 31)
        GfxCoreCurrentLimitLock,//  MSR == 0x00000602 AND   = 0xFEFFFFFFFFFFFFFF, OR    = (1L << 56)
        GfxCoreCurrentLimit,// MSR == 0x00000602 AND   = 0xFFFF80007FFFFFFF, OR    = ((((ulong)bPowerLimitInWatts * 8) & 0x0000FFFF) << 31)
        PackageTimeUnit,// MSR == 0x00000606 AND   = 0xFFFFFFFFFFF0FFFF, OR    = 0x000F0000
        PackageEnergyUnit,//    MSR == 0x00000606 AND   = 0xFFFFFFFFFFFF1FFF, OR    = 0x00001F00
        PackagePowerUnit,// MSR == 0x00000606 AND   = 0xFFFFFFFFFFFFFFF0, OR    = 0x00000008

        PkgTurboPowerLimitLock,//   MSR == 0x00000610 AND   = 0xFEFFFFFFFFFFFFFF, OR    = (bLockNonZero ? 0x1L << 56 : 0x0)
        PkgShortWinTdpEnable,//MSR == 0x00000610 AND   = 0xFFFEFFFFFFFFFFFF, OR    = (bShortWinEnable ? 0x1L << 48 : 0x0)
        PkgShortWinTdpLimit,//MSR == 0x00000610 AND   = 0xFFFF80007FFFFFFF, OR    = ((bShortWinPowerLimit & 0x1FFF) << 31)
        PkgExtWinTdpTime,//  MSR == 0x00000610 AND   = 0xFF9FFFFFFFFFFFFF, OR    = ((bExtWinTimeInSec & 0x3) << 49)
        PkgExtWinTdpEnable,//    MSR == 0x00000610 AND   = 0xFF7FFFFFFFFFFFFF, OR    = (bExtWinEnable ? 0x1L << 47 : 0x0)
        PkgExtWinTdpLimit,//  MSR == 0x00000610 AND   = 0xFFFFFFFFF000FFFF, OR    = ((ulong)((bExtWinPowerLimit & 0x1FFF) << 17))

        PkgTimeLimitMax,// MSR == 0x0000614 AND    = 0xFFFE00FFFFFFFFFF, OR    = (((ulong)bTimeMax & 0x7F) << 40)
        PkgPowerLimitMax,//  MSR == 0x00000614 AND   = 0xFFFFFFFFFFFE8000, OR    = ((ulong)bPowerMax & 0x7FFF)
        PkgPowerLimitMin,// MSR == 0x00000614 AND   = 0x8001FFFFFFFFFFFF, OR    = ((ulong)bPowerMin & 0x7FFF) << 32
        PkgTdpLimit,//  MSR == 0x00000614 AND   = 0xFFFFFFFFFFFF0000, OR    = (ulong)bTdpToSet & 0xFFFF)

        IACoreTurboPowerLimitLock,//    MSR == 0x00000638 AND   = 0xFEFFFFFFFFFFFFFF, OR    = (bLockNonZero ? 0x1L << 56 : 0x0)
        IACorePowerLimitTime,// MSR == 0x00000638 AND   = 0xFFFFFF80FFFFFFFF, OR    = (((ulong)bTimeInSec & 0x7F) << 32)
        IACorePowerLimitEnable,//   MSR == 0x00000638 AND   = 0xFFFFFFFFFFFEFFFF, OR    = (bPowerLimitEnable ? 0x1L << 16 : 0x0)
        IACoreTurboPowerLimitMax,//  MSR == 0x00000638 AND  = 0xFFFFFFFFFFFF7FFF, OR    = ((ulong)bLimitIaCore & 0xEFFF)
        IACoreEnergyCount,// MSR == 0x00000638 ReadMsr(msr, &ulMSR)

        GfxCoreTurboPowerLimitLock,//   MSR == 0x00000640 AND   = 0xFEFFFFFFFFFFFFFF, OR = (bLockNonZero ? 0x1L << 56 : 0x0)
        GfxCorePowerLimitTime, //MSR == 0x00000640 AND   = 0xFFFFFF80FFFFFFFF, OR    = (((ulong)bTimeInSec & 0x7F) << 32)
        GfxCorePowerLimitEnable, //   MSR == 0x00000640 AND   = 0xFFFFFFFFFFFEFFFF, OR    = (bPowerLimitEnable ? 0x1L << 16 : 0x0UL)
        GfxCoreTurboPowerLimitMax,  //  MSR == 0x00000640 AND   = 0xFFFFFFFFFFFF7FFF, OR    = ((ulong)bLimitGfxCore & 0xEFFF)
        GfxCoreEnergyCount,// MSR == 0x00000640 ReadMsr(msr, &ulMSR)

        PowerLimitEnable,//     MSR == 0x00000065F AND  = 0xFFFFFFFFFFFEFFFF, OR   = (ulong)(bPowerLimitEnable ? 0x1L << 16 : 0x0)
        TurboPowerLimit, //      MSR == 0x00000065F AND   = 0xFFFFFFFEFFFF0000, OR    = (ulong)(bTurboPowerLimit & 0xFFFF)

        // MSR names of the processor item detection
        MISC_ENABLE_MSR = TurboModeEnable,
        /// <summary>
        /// Each name below takes the value of the member it is set to, so it adds no new entry and
        /// shares that member's number.
        /// </summary>
        TURBO_RATIO_LIMIT_MSR = TurboMode1CoreRatioLimit,
        TURBO_RATIO_LIMIT_2_MSR = TurboMode2CoreRatioLimit,
        TURBO_RATIO_LIMIT_3_MSR = TurboMode3CoreRatioLimit,
        TURBO_RATIO_LIMIT_4_MSR = TurboMode4CoreRatioLimit,
        TURBO_RATIO_LIMIT_5_MSR = TurboMode5CoreRatioLimit,
        TURBO_RATIO_LIMIT_6_MSR = TurboMode6CoreRatioLimit,
        HWP_REQUEST_MSR = TurboModeCurrentMaxValue,
        HWP_REQUEST_PERFORMANCE_MSR = TurboModePowerMaxValue,
        HWP_CAPABILITIES_MSR = MaxNonTurboRatio,
        /// <summary>
        /// These names do not match the members they equal, e.g. MSR_POWER_CTL equals
        /// PkgTurboPowerLimitLock; code using them gets the assigned member.
        /// </summary>
        MSR_DRAM_POWER_LIMIT = PkgShortWinTdpLimit,
        MSR_PACKAGE_POWER_LIMIT = PkgShortWinTdpEnable,
        MSR_DRAM_POWER_LIMIT_LOCK = PkgExtWinTdpEnable,
        MSR_POWER_CTL = PkgTurboPowerLimitLock,
        MSR_PP0_POWER_LIMIT = IACoreTurboPowerLimitMax,
        MSR_PP0_TIME_WINDOW = IACorePowerLimitTime,
        MSR_PP0_POWER_LIMIT_LOCK = IACoreTurboPowerLimitLock,
        MSR_PP1_POWER_LIMIT = GfxCoreTurboPowerLimitMax,
        MSR_PP1_TIME_WINDOW = GfxCorePowerLimitTime,
        MSR_PACKAGE_POWER_LIMIT_UNIT = GfxCoreTurboPowerLimitLock
    };
}
