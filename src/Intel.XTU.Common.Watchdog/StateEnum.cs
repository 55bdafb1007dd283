namespace Intel.XTU.Common.Watchdog
{
    /// <summary>
    /// Whether the watchdog timer is counting down.
    /// </summary>
    public enum StateEnum
    {
        /// <summary>
        /// Stopped is 0, the default for an unset field.
        /// </summary>
        Stopped,
        Running
    }
}
