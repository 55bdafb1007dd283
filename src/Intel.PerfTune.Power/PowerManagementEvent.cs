namespace Intel.PerfTune.Power
{
    /// <summary>
    /// The EventType of the operating system's Win32_PowerManagementEvent.
    /// </summary>
    public enum PowerManagementEvent : ushort
    {
        /// <summary>
        /// These values must equal the WMI EventType codes, because the raw number is cast straight
        /// to this enum.
        /// </summary>
        EnteringSuspend = 4,
        ResumeFromSuspend = 7,
        PowerStatusChange = 10,
        OemEvent = 11,
        ResumeAutomatic = 18
    }
}
