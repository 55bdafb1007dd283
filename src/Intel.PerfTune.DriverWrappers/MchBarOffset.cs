/*
 * Offsets for IChipsetIoControl MCHBAR access; RealTimeTurbo aliases value 1.
 */
namespace Intel.PerfTune.DriverWrappers
{
    public enum MchBarOffset : uint
    {
        TurboGraphicsFrequency = 0,
        RealTimeMaxTurboRatio = 1,
        RealTimeTurbo = RealTimeMaxTurboRatio
    }
}
