namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// The power source of the system.
    /// </summary>
    public enum PowerModeInfo
    {
        PML_Unknown = 0,
        PML_PowerAC = 1,
        PML_PowerDC = 2,

        /// <summary>
        /// Aliases share values, so Enum.ToString may give either name for them.
        /// </summary>
        Ac = PML_PowerAC,
        Battery = PML_PowerDC,
    }
}
