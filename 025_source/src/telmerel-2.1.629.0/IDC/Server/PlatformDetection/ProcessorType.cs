namespace Intel.PlatformDetection {
    public enum ProcessorType {
        Sandybridge,
        Bloomfield,
        LynnfieldClarkfield,
        Gulftown,
        Clarkdale,
        Other,
        Unknown
    }
}
