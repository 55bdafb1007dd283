/*
 * Declares the hardware queries a platform detector answers: Xtu support, integrated graphics
 * presence, Sandy Bridge desktop or mobile, platform and processor kinds, and descriptive memory,
 * platform, motherboard and CPU strings.
 */
namespace Intel.PlatformDetection
{
    /// <summary>
    /// Interface for Platform Detection
    /// </summary>
    public interface IPlatformDetection
    {
        bool IsXtuSupported();

        bool IsIntegratedGraphicsPresent();

        bool IsSandybridgeDesktop
        {
            get;
        }

        bool IsSandybridgeMobile
        {
            get;
        }

        Platform GetPlatformType();

        ProcessorType GetProcessorType();

        string GetMemoryString();

        string GetPlatformString();

        string GetMotherboardString();

        string GetCpuString();
    }
}
