/*
 * Adapts the chipset watchdog driver wrapper to IWatchdog by passing each call straight to the
 * wrapped IChipsetWdtControl. Presence and capability properties query the driver on every read.
 * Status and State are cached fields: Refresh sets both, ClearStatus resets Status, and neither
 * changes otherwise. Callers therefore call Refresh before reading them. Timeouts arrive in
 * milliseconds, and StartAfterPost turns them into whole units of 1000 for the BIOS request.
 */
using Intel.PerfTune.DriverWrappers;

namespace Intel.XTU.Common.Watchdog
{
    /// <summary>
    /// The chipset's watchdog timer, through the chipset watchdog driver.
    /// </summary>
    public class ChipsetWatchdog : IWatchdog
    {
        private IChipsetWdtControl wdtControl;
        /// <summary>
        /// Holds the last reading until Refresh runs again; it starts as Running, meaning no
        /// timeout is recorded.
        /// </summary>
        private StatusEnum status = StatusEnum.Running;
        private StateEnum state = StateEnum.Stopped;

        public ChipsetWatchdog(IChipsetWdtControl wdtControl)
        {
            this.wdtControl = wdtControl;
        }

        public string WatchdogType
        {
            get { return "Chipset"; }
        }

        public bool IsEnabled
        {
            get
            {
                int isPresent;
                wdtControl.WdtIsPresent(out isPresent);
                return isPresent != 0;
            }
        }

        public StatusEnum Status
        {
            get { return status; }
        }

        public StateEnum State
        {
            get { return state; }
        }

        /// <summary>
        /// Each timeout property makes its own capabilities query and keeps one of the three
        /// results.
        /// </summary>
        public uint MinimumTimeoutPeriod
        {
            get
            {
                uint min, max, res;
                wdtControl.WdtGetTimeOutCapabilities(out min, out max, out res);
                return min;
            }
        }

        public uint MaximumTimeoutPeriod
        {
            get
            {
                uint min, max, res;
                wdtControl.WdtGetTimeOutCapabilities(out min, out max, out res);
                return max;
            }
        }

        public uint TimeoutResolution
        {
            get
            {
                uint min, max, res;
                wdtControl.WdtGetTimeOutCapabilities(out min, out max, out res);
                return res;
            }
        }

        public bool SupportsEnableBeforeOSLoad
        {
            get
            {
                int support;
                wdtControl.WdtGetBiosToOsSupport(out support);
                return support != 0;
            }
        }

        public void Refresh()
        {
            int timeout;
            // Passing 0 here and 1 in ClearStatus is the only difference between the two timeout
            // queries.
            wdtControl.WdtTimeoutOccurred(out timeout, 0);
            status = (timeout != 0) ? StatusEnum.TimeoutOccurred : StatusEnum.Running;

            int isRunning;
            uint timeoutMs, reloadMs;
            wdtControl.WdtIsRunning(out isRunning, out timeoutMs, out reloadMs);
            // Only the running flag decides State.
            state = (isRunning != 0) ? StateEnum.Running : StateEnum.Stopped;
        }

        public void ClearStatus()
        {
            int timeout;
            wdtControl.WdtTimeoutOccurred(out timeout, 1);
            status = StatusEnum.Running;
        }

        public void StartAfterPost(uint timeout)
        {
            // Divides by 1000, rounding up: 1500 becomes 2, 1 becomes 1, and 0 stays 0.
            wdtControl.RequestBiosToOsWdt((timeout + 999) / 1000);
            // A zero request also claims control of a timer the BIOS started at this boot.
            if (timeout == 0)
            {
                wdtControl.ClaimWdtControl();
            }
        }

        public void Start(uint timeout, uint pretimeout)
        {
            // The timeout goes as both driver arguments; pretimeout is not passed on.
            wdtControl.WdtStart(timeout, timeout);
        }

        public void Stop()
        {
            wdtControl.WdtStop();
        }

        public void Ping()
        {
            wdtControl.WdtPing();
        }
    }
}
