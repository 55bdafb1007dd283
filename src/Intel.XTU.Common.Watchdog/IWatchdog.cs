namespace Intel.XTU.Common.Watchdog
{
    /// <summary>
    /// A hardware watchdog timer: once started, it resets the system unless pinged within its timeout.
    /// Status and State hold what the last Refresh read from the hardware.
    /// </summary>
    public interface IWatchdog
    {
        /// <summary>The kind of watchdog timer (for the log).</summary>
        string WatchdogType { get; }

        /// <summary>Whether the watchdog timer is present and usable.</summary>
        bool IsEnabled { get; }

        /// <summary>Whether the system kept running (no timeout since the status was cleared).</summary>
        StatusEnum Status { get; }

        /// <summary>Whether the timer is counting down.</summary>
        StateEnum State { get; }

        /// <summary>
        /// These three are the smallest timeout, the largest timeout and the step the timer
        /// accepts, as the driver reports them.
        /// </summary>
        uint MinimumTimeoutPeriod { get; }

        uint MaximumTimeoutPeriod { get; }

        uint TimeoutResolution { get; }

        /// <summary>Whether the BIOS can start the timer before the operating system loads.</summary>
        bool SupportsEnableBeforeOSLoad { get; }

        /// <summary>Reads the status and state from the hardware.</summary>
        void Refresh();

        /// <summary>Clears a recorded timeout.</summary>
        void ClearStatus();

        /// <summary>
        /// Has the BIOS start the timer after POST on the next boot with the given timeout (ms);
        /// 0 asks for no start at boot and claims a timer the BIOS started at this boot.
        /// </summary>
        void StartAfterPost(uint timeout);

        /// <summary>Starts the timer with the given timeout (ms); the pretimeout is not supported.</summary>
        void Start(uint timeout, uint pretimeout);

        /// <summary>
        /// Stops the countdown; a recorded timeout stays in Status until ClearStatus.
        /// </summary>
        void Stop();

        /// <summary>
        /// While State is Running, this must come within the timeout or the system resets.
        /// </summary>
        void Ping();
    }
}
