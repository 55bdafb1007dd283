using System;

namespace Intel.PerfTune.DeviceData
{
    /// <summary>
    /// Base interface for device data
    /// </summary>
    public interface IIoItemData 
    {
        /// <summary>
        /// Load the device data from the given Legacy Port I/O
        /// </summary>
        void LoadLegacyPortIoData(uint dataPort);

        /// <summary>
        /// Load the device data from the given Legacy Port Index I/O
        /// </summary>
        void LoadLegacyPortIndexIoData(uint dataPort, uint indexPort);

        /// <summary>
        /// Load the device data from the given memory mapped address range
        /// </summary>
        void LoadMemoryMappedIoData(uint baseAddress);
    }

    /// <summary>
    /// Hold value ranges
    /// </summary>
    public interface IRange
    {
        /// <summary>
        /// Typed as object so one interface fits any value type; callers must cast to the
        /// implementation's stored type.
        /// </summary>
        object Minimum
        { get; }

        object Maximum
        { get; }

        object NormalMin
        { get; }

        object NormalMax
        { get; }

        /// <summary>
        /// Thresholds are untyped too; compare them only after that same cast.
        /// </summary>
        object LowDangerWarningThreshold
        { get; }

        object HighDangerWarningThreshold
        { get; }
    }

}
