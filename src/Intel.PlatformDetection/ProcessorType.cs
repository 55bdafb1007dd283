/*
 * Lists processor types numbered implicitly from Sandybridge (0) to MERRIFIELD (18), followed by
 * aliases that reuse those values.
 */
namespace Intel.PlatformDetection {
    public enum ProcessorType {
        Sandybridge,
        Bloomfield,
        LynnfieldClarkfield,
        Gulftown,
        Clarkdale,
        Other,
        Unknown,
        SandyBridge_Corporate,
        SandyBridge_Embedded,
        SandyBridge_EP,
        SandyBridge_EX,
        SnbMobile,
        IvyBridge_Client,
        IvyBridge_Corporate,
        IvyBridge_Embedded,
        Haswell_Client,
        Broadwell_Client,
        ClientLakeRefresh,
        MERRIFIELD,

        /// <summary>
        /// Aliases add no values, e.g. Snb equals 0 and Jkt equals 9, so ToString may return either
        /// name.
        /// </summary>
        SandyBridge_Client = Sandybridge,
        Snb = Sandybridge,
        Jkt = SandyBridge_EP,
        Ivb = IvyBridge_Client,
        Nhm = Bloomfield,
        Lynnfield = LynnfieldClarkfield
    }
}
