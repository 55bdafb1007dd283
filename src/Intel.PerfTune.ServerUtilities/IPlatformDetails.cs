

/*
 * Exposes the detected chipset and the PCI clock's source and ratio.
 */
namespace Intel.PerfTune.ServerUtilities
{
    public interface IPlatformDetails
    {
        PCIFrequencySource PCISource { get; }
        float PCIRatio { get; }
        ChipsetType Chipset { get; }
    }
}
