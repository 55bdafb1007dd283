namespace Intel.PerfTune.CommonDefs
{
    /// <summary>
    /// Temperature zones of the fan controller; the configuration holds one temperature range per zone.
    /// </summary>
    public enum TemperatureZone
    {
        ProcessorHelperHot = 0,
        ProcessorHot,
        MemoryHot,
        ChassisHot,
        /// <summary>
        /// Max is 4, the count of zones before it, and is not a zone itself.
        /// </summary>
        Max
    }
}
