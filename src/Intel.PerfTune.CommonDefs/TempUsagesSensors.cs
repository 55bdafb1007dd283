/*
 * Byte-sized temperature sensor usages: the sensor kinds numbered 0 to 34, the reserved markers,
 * and the configuration-file usages placed in the gaps at 35 to 49 and 51 to 57.
 */
namespace Intel.PerfTune.CommonDefs
{
    public enum TempUsagesSensors : byte
    {
        Temp_UNKNOWN_OTHER = 0,

        Temp_CPU_CORE = 1,
        Temp_CPU_DIE = 2,
        Temp_ICH = 3,
        Temp_MCH = 4,
        Temp_VR = 5,
        Temp_MEM = 6,
        Temp_MOBO_AMBIENT = 7,
        Temp_SYS_AMBIENT = 8,
        Temp_CPU_INLET = 9,
        Temp_SYS_INLET = 10,
        Temp_SYS_OUTLET = 11,
        Temp_PSU = 12,
        Temp_PSU_INLET = 13,
        Temp_PSU_OUTLET = 14,
        Temp_HARD_DRIVE = 15,
        Temp_GPU = 16,

        /// <summary>
        /// Shares value 16 with Temp_GPU, so turning 16 back into a name can give either one.
        /// </summary>
        Reserved_Temp_QST_LAST = 16,

        Temp_SKIN = 17,
        Temp_OPTICAL_DISKDRIVE = 18,
        Temp_PCMCIA_SLOT = 19,
        Temp_PCH = 20,
        Temp_BATTERY = 21,
        Temp_CPU_CORE2 = 22,
        Temp_CPU_CORE3 = 23,
        Temp_CPU_CORE4 = 24,
        Temp_MEM2 = 25,
        Temp_MEM3 = 26,
        Temp_MEM4 = 27,
        Temp_MEM5 = 28,
        Temp_MEM6 = 29,
        Temp_MEM7 = 30,
        Temp_MEM8 = 31,
        Temp_SYS_AMBIENT2 = 32,
        Temp_SYS_AMBIENT3 = 33,
        Temp_SYS_AMBIENT4 = 34,

        /// <summary>
        /// Reserved marker at 50; the usage values below and above it skip 50, so none of them
        /// collides with this marker.
        /// </summary>
        Reserved_Temp_LAST = 50,

        // Thermal sensor usages of the configuration file. They get values of their own:
        // ManualTuneConfig keeps one entry per value of this enum.
        Core = 35,
        Cpu = 36,
        Hjt = 37,
        DimmG = 38,
        DimmM = 39,
        PCH = 40,
        PCIe = 41,
        SA = 42,
        Board = 43,
        System = 44,
        DIODE = 45,
        Monitor = 46,
        Sink = 47,
        Internal = 48,
        Battery = 49,
        /// <summary>
        /// Ambient starts at 51 because 50 is already taken by Reserved_Temp_LAST.
        /// </summary>
        Ambient = 51,
        Skin = 52,
        Eir = 53,
        BoardAmbient = 54,
        Chipset = 55,
        SKINSENSOR1 = 56,
        Max = 57,

        /// <summary>
        /// Aliases of existing values: Gpu is 16, Unknown_Accelerometer is 0, and MaximumValue is
        /// 16, not the largest value, 57.
        /// </summary>
        Gpu = Temp_GPU,
        Unknown_Accelerometer = Temp_UNKNOWN_OTHER,
        MaximumValue = Reserved_Temp_QST_LAST
    }
}
