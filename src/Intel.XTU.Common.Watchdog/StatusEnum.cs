namespace Intel.XTU.Common.Watchdog
{
    /// <summary>
    /// What the watchdog timer recorded: the system kept running, or a timeout occurred.
    /// </summary>
    public enum StatusEnum
    {
        /// <summary>
        /// Running means no timeout was recorded, not that the timer is counting down.
        /// </summary>
        Running,
        TimeoutOccurred
    }
}
