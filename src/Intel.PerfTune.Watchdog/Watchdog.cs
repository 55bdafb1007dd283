/*
 * Keeps a hardware watchdog timer, resolved from an IoC container, fed for as long as registered
 * subsystems report that they are healthy. Init must run first: it detects the device, records
 * whether an earlier timeout happened, fits the requested timeout to the device's range and step,
 * builds a ping timer at half that timeout, checks boot-time enabling and subscribes to WMI power
 * events. Registering the first object starts the timer and unregistering the last one stops it.
 * Each ping asks the registered delegates and skips the hardware ping if one of them fails.
 * Suspend stops the timer, and resume restarts it if it was running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;

using Intel.PerfTune.Instrumentation;
using Intel.Utilities;
using Logger = Intel.PerfTune.Instrumentation.Core.Logger;

namespace Intel.PerfTune.Watchdog
{
    /// <summary>
    /// Values are the EventType codes of the WMI Win32_PowerManagementEvent class; only suspend and
    /// the two resume codes are acted on by the handler.
    /// </summary>
    internal enum PowerManagementEvent : ushort
    {
        EnteringSuspend = 4,
        ResumeFromSuspend = 7,
        PowerStatusChange = 10,
        OemEvent = 11,
        ResumeAutomatic = 18
    }

    /// <summary>
    /// Bits are OR-ed into the status field. WasReset and Timeout alias TimeoutOccurred, and
    /// TimerOnReset aliases Initialized. Init assigns NotSupported outright, which drops any bits
    /// set earlier.
    /// </summary>
    [Flags]
    public enum WatchdogStatus : uint
    {
        Initialized = 0x01,
        Running = 0x02,
        TimeoutOccurred = 0x04,
        EnabledForNextBoot = 0x08,
        WasReset = TimeoutOccurred,
        Timeout = TimeoutOccurred,
        TimerOnReset = Initialized,     // the timer is present and can reset a hung system

        NotSupported = 0x80
    }

    /// <summary>
    /// Returning false, or throwing, marks the registered object as unstable, and the hardware
    /// watchdog is not pinged on that tick.
    /// </summary>
    public delegate bool WatchDogTimerPingDelegate(IWatchdog sender, object obj);

    public interface IWatchdog
    {
        WatchdogStatus Status { get; }

        bool BootSupport { get; }

        void Init();

        void RegisterWatchdogTimerObject(object obj, WatchDogTimerPingDelegate pingDelegate);
        void RegisterWatchdogTimerObject(object obj);
        void UnregisterWatchdogTimerObject(object obj);

        void ForceWatchdogTimerStop();

        void EnableOnNextBoot();
    }

    public class Watchdog : IWatchdog
    {
        // Private Properties
        private WatchdogStatus status;

        /// <summary>
        /// Resolved in Init and also used as the lock that serialises device calls from the ping
        /// timer, the power handler and callers; every lock on it is reached only after Init has
        /// set it non-null.
        /// </summary>
        private Intel.XTU.Common.Watchdog.IWatchdog watchdogControl = null;
        /// <summary>
        /// Requested timeout of 10000 ms; Init replaces it with the value fitted to the device's
        /// capabilities.
        /// </summary>
        private uint watchdogTimeout = (uint)TimeSpan.FromSeconds(10).TotalMilliseconds;
        /// <summary>
        /// Requested boot timeout of 600000 ms; Init rounds it to the device step, or sets it to 0
        /// when it lies outside the device range.
        /// </summary>
        private uint bootTimeout = (uint)TimeSpan.FromMinutes(10).TotalMilliseconds;
        /// <summary>
        /// Set in Init to half the fitted timeout, with a floor of 1 ms.
        /// </summary>
        private uint pingInterval = 0;
        private bool bootSupport = false;

        private HighPriorityTimer pingTimer = null;

        private ManagementEventWatcher powerEventWatcher = null;

        /// <summary>
        /// Maps each covered object to its health delegate; a null delegate still counts towards
        /// start and stop but is never polled. The dictionary also serves as its own lock.
        /// </summary>
        Dictionary<object, WatchDogTimerPingDelegate> coverageRegistrations = new Dictionary<object, WatchDogTimerPingDelegate>();
        /// <summary>
        /// Captured on suspend from the Running bit and only rewritten on the next suspend.
        /// </summary>
        private bool startOnResume = false;

        // Private methods
        private uint CalculateTimeout(uint min, uint max, uint res, uint target)
        {
            // Clamps target into [min, max] and rounds down to a multiple of res above min. With
            // min 1000, max 255000 and res 1000, a target of 10500 gives 1000 + 1000 * (9500 /
            // 1000) = 10000; 500 gives 1000; 300000 gives 255000. A target equal to max takes the
            // rounding branch, so it may come back below max when max is not step-aligned.
            if (min > max)
                throw new ApplicationException("Invalid Watchdog timeout values: min > max");

            if (res == 0)
                throw new ApplicationException("Invalid Watchdog timeout values: resolution is zero");

            uint ret;
            if (target <= min)
            {
                ret = min;
            }
            else if (target > max)
            {
                ret = max;
            }
            else
            {
                ret = min + res * ((target - min) / res);
            }

            return ret;
        }


        /// <summary>
        /// Handles each Elapsed tick of pingTimer, so it runs roughly every pingInterval ms while
        /// the timer is enabled.
        /// </summary>
        private void Ping(object sender, DateTime signal_time)
        {
            try
            {
                // Starts as true, so with no registrations, or only null delegates, the device is
                // still pinged.
                bool bok = true;

                lock (coverageRegistrations)
                {
                    // The loop stops at the first failing delegate, and later delegates are not
                    // called on that tick.
                    foreach (KeyValuePair<object, WatchDogTimerPingDelegate> kvp in coverageRegistrations)
                    {
                        if (kvp.Value != null)
                        {
                            try
                            {
                                bok = kvp.Value(this, kvp.Key);
                            }
                            catch (Exception excp)
                            {
                                Logger.TraceError("Attemping to call a watchdog timer ping delegate threw an excpection. Assuming instability: WDT will not be pinged.");
                                Logger.TraceError(excp.ToString());

                                bok = false;
                            }
                        }

                        if (!bok)
                        {
                            Logger.TraceError("A watchdog ping delegate returned that its registered subsystem was unstable; the WDT will not be pinged.");
                            Logger.TraceError("Watchdog registration: {0}", kvp.Key.ToString());
                            break;
                        }
                    }
                }

                // Taking the device lock keeps the ping from interleaving with the device calls in
                // Start, Stop and EnableOnNextBoot.
                lock (watchdogControl)
                {
                    // The Running check skips the ping once Stop has cleared the bit, even if a
                    // tick is already in flight.
                    if (bok &&
                        (status & WatchdogStatus.Running) == WatchdogStatus.Running)
                    {
                        watchdogControl.Ping();
                    }
                }
            }
            catch (Exception excp)
            {
                Logger.TraceError("ERROR pinging the watchdog timer");
                Logger.TraceError(LogTools.ExceptionDump(excp));
            }
        }

        /// <summary>
        /// Runs on a WMI event thread, separately from the ping timer and from callers.
        /// </summary>
        private void PowerManagementEventHandler(object sender, EventArrivedEventArgs e)
        {
            Logger.Trace("Power management event received: starting handler.");

            try
            {
                // EventType arrives as a boxed value and is converted with InvariantCulture. Codes
                // that the enum does not name still cast and simply match no case.
                PowerManagementEvent eventType = (PowerManagementEvent)Convert.ToUInt16(e.NewEvent.Properties["EventType"].Value, CultureInfo.InvariantCulture);
                Logger.Trace("Power managment event handling {0}", eventType.ToString());

                switch (eventType)
                {
                    case PowerManagementEvent.EnteringSuspend:
                        lock (watchdogControl)
                        {
                            // Recorded before Stop clears the Running bit; otherwise resume could
                            // not tell whether to restart the timer.
                            startOnResume = ((status & WatchdogStatus.Running) == WatchdogStatus.Running);
                        }

                        Stop();
                        break;

                    case PowerManagementEvent.ResumeFromSuspend:
                    // Both manual and automatic resume restart the timer, so the device is started
                    // again when either arrives after a suspend that found it running.
                    case PowerManagementEvent.ResumeAutomatic:
                        if (startOnResume)
                        {
                            Start();
                        }
                        break;
                }
            }
            catch (Exception excp)
            {
                Logger.TraceError("Error in power management handler: {0}", excp.ToString());
            }

            Logger.Trace("Power managmenet event handling complete.");
        }


        /// <summary>
        /// Adding to an existing key only replaces its delegate. Start runs only when the
        /// dictionary was empty before this call.
        /// </summary>
        public void RegisterWatchdogTimerObject(object obj, WatchDogTimerPingDelegate pingDelegate)
        {
            bool first = false;

            // register the object
            lock (coverageRegistrations)
            {
                // obj must be non-null, because both ToString and the dictionary key reject null.
                Logger.Trace("Registering object for watchdog timer coverage: {0}", obj.ToString());
                // Measured before the insert, so re-registering the only object (count 1) does not
                // restart the timer.
                first = (coverageRegistrations.Count == 0);
                coverageRegistrations[obj] = pingDelegate;
            }

            // start the watchdog timer if it wasn't previously in use
            if (first)
            {
                Logger.Trace("First object for watchdog timer coverage registered, starting watchdog timer.");
                // Called outside the lock. If Init has not set Initialized, Start throws
                // InvalidOperationException after the registration has already been stored.
                Start();
            }
        }

        public void RegisterWatchdogTimerObject(object obj)
        {
            RegisterWatchdogTimerObject(obj, null);
        }

        public void UnregisterWatchdogTimerObject(object obj)
        {
            bool last = false;

            // unregister the object
            lock (coverageRegistrations)
            {
                Logger.Trace("Unregistering object from watchdog timer coverage: {0}", obj.ToString());
                // last is set only when something was actually removed, so unregistering an
                // unknown object from an empty dictionary does not call Stop.
                if (coverageRegistrations.Remove(obj) &&
                    coverageRegistrations.Count == 0)
                {
                    last = true;
                }
            }

            // stop the watchdog timer if there are no more registrations for it to cover
            if (last)
            {
                Logger.Trace("Last object for watchdog timer coverage unregistered, stopping watchdog timer.");
                Stop();
            }
        }

        /// <summary>
        /// Stops the device and the ping timer without clearing registrations. While any remain, a
        /// new registration does not restart the timer, because count is not zero.
        /// </summary>
        public void ForceWatchdogTimerStop()
        {
            Logger.Trace("Forcing the watchdog timer to stop.");
            Stop();

            // if (and this shouldn't ever happen) there were any objects using the timer, write an error to the logs
            int reg_count;
            lock (coverageRegistrations)
            {
                reg_count = coverageRegistrations.Count;
                if (reg_count > 0)
                {
                    // With one registration this logs "there is currently 1 active registration";
                    // with three, "there are currently 3 active registrations".
                    Logger.TraceError("The watchdog timer is being forced to stop, but there {0} currently {1} active registration{2}",
                                      (reg_count > 1) ? "are" : "is",
                                      reg_count,
                                      (reg_count > 1) ? "s" : "");
                }
            }
        }

        public WatchdogStatus Status
        {
            get { return status; }
        }

        /// <summary>
        /// Meaningful only after Init, which sets it from the device, or to false if that query
        /// throws.
        /// </summary>
        public bool BootSupport
        {
            get { return bootSupport; }
        }

        public void Init()
        {
            // Any nonzero status, including NotSupported, makes Init a no-op, so a failed
            // initialisation is not retried.
            if (status != 0)
            {
                Logger.Trace("Watchdog is already initialized");
                return;
            }

            Logger.Trace("Initializing watchdog");

            // get the watchdog
            try
            {
                try
                {
                    // A failure to resolve is treated the same as no device being present.
                    watchdogControl = Intel.Utilities.IoC.Resolve<Intel.XTU.Common.Watchdog.IWatchdog>();
                }
                catch
                {
                    watchdogControl = null;
                }

                if (watchdogControl == null ||
                    !watchdogControl.IsEnabled)
                {
                    Logger.TraceWarn("Watchdog is not present");
                    Logger.TraceWarn("The service may not have sufficient privileges to use the watchdog timer");

                    status = WatchdogStatus.NotSupported;
                    return;
                }
                else
                {
                    Logger.Trace("Watchdog timer is present.");
                }
            }
            catch (Exception excp)
            {
                Logger.TraceError("ERROR attempting to detect the presence of the watchdog timer:");
                Logger.TraceError(LogTools.ExceptionDump(excp));

                status = WatchdogStatus.NotSupported;
                return;
            }

            // determine if an unclaimed timeout occurred, and clear the flag since the watchdog is now claimed
            try
            {
                watchdogControl.Refresh();
                // Any device status other than Running is treated as an unclaimed earlier timeout,
                // and ClearStatus then acknowledges it.
                int state = (watchdogControl.Status == Intel.XTU.Common.Watchdog.StatusEnum.Running) ? 0 : 1;
                
                if (state != 0)
                {
                    status |= WatchdogStatus.TimeoutOccurred;
                    Logger.Trace("Flag indicating watchdog timeout occurance is set");
                }

                try
                {
                    // Device implementations without ClearStatus throw NotImplementedException,
                    // which is ignored so Init continues.
                    watchdogControl.ClearStatus();
                }
                catch (NotImplementedException) { }
            }
            catch (Exception excp)
            {
                Logger.TraceError("ERROR attempting to determine if a watchdog timeout occurred");
                Logger.TraceError(LogTools.ExceptionDump(excp));
            }

            // determine the minimum supported length of the timeout and the supported increment value
            uint minTimeout = 0;
            uint maxTimeout = 0;
            uint timeoutIncrement = 0;
            try
            {
                // If any of these queries throws, or CalculateTimeout rejects min > max or a zero
                // resolution, the whole watchdog is marked NotSupported.
                minTimeout = watchdogControl.MinimumTimeoutPeriod;
                maxTimeout = watchdogControl.MaximumTimeoutPeriod;
                timeoutIncrement = watchdogControl.TimeoutResolution;

                Logger.Trace("Timeout capabilities: min {0}, max {1}, resolution {2}",
                             minTimeout,
                             maxTimeout,
                             timeoutIncrement);

                // the actual watchdog timeout the watchdog will be loaded with is the requested timeout rounded down to a supported value within the supported range
                watchdogTimeout = CalculateTimeout(minTimeout, maxTimeout, timeoutIncrement, watchdogTimeout);

                Logger.Trace("Watchdog timeout value: {0} ms ",
                            watchdogTimeout);

                // the highpriority timer will be pinged at least twice as frequently as the watchdog timeout
                pingInterval = Math.Max(watchdogTimeout / 2, 1);

                // With a fitted timeout of 10000 ms the interval is 5000 ms; a fitted timeout of 1
                // ms gives 0, which Math.Max raises to 1.
                Logger.Trace("Ping interval: {0} ms ",
                             pingInterval);
            }
            catch (Exception excp)
            {
                Logger.TraceError("ERROR attempting to get the watchdog timeout and ping interval");
                Logger.TraceError(LogTools.ExceptionDump(excp));

                status = WatchdogStatus.NotSupported;
                return;
            }

            // create the ping timer
            pingTimer = new HighPriorityTimer();
            // AutoReset makes the timer repeat, and it stays disabled until Start enables it.
            pingTimer.Elapsed += new HighPriorityTimer.HighPriorityElapsedEventHandler(Ping);
            pingTimer.AutoReset = true;
            pingTimer.Enabled = false;
            pingTimer.Interval = pingInterval;

            // determine if the watchdog can be enabled on the next boot
            try
            {
                // The assignment stores the device capability in bootSupport as part of the test.
                if (bootSupport = watchdogControl.SupportsEnableBeforeOSLoad)
                {
                    Logger.Trace("BIOS can enable watchdog timer at boot");

                    // check that the timeout to be used for enabling at boot is equal to or between
                    // the minimum and maximum, and if it is, calculate the nearest allowable timeout
                    // since the WDT may only be able to support certain timeouts at the minimum or
                    // maximum, and increments in between
                    if (bootTimeout < minTimeout ||
                        bootTimeout > maxTimeout)
                    {
                        Logger.Trace("ERROR: the supported timeout range of [{0}, {1}] cannot support the boot timeout of {2}.",
                                     minTimeout,
                                     maxTimeout,
                                     bootTimeout);

                        // The range check runs before CalculateTimeout, so the boot timeout is
                        // only rounded to the step and never clamped. The 0 stored here is what
                        // EnableOnNextBoot later passes to the device.
                        bootTimeout = 0;
                    }
                    else
                    {
                        bootTimeout = CalculateTimeout(minTimeout, maxTimeout, timeoutIncrement, bootTimeout);

                        Logger.Trace("BIOS will use the boot timeout value of {0} ms",
                                     bootTimeout);
                    }
                }
                else
                {
                    Logger.Trace("BIOS cannot enable watchdog timer at boot");
                }
            }
            catch (Exception excp)
            {
                Logger.TraceError("ERROR attempting to determine if the watchdog timer can be enabled at boot");
                Logger.TraceError(LogTools.ExceptionDump(excp));

                bootSupport = false;
                bootTimeout = 0;
            }

            // subscribe to power management events
            try
            {
                // Failure here assigns NotSupported, which discards a TimeoutOccurred bit set
                // earlier.
                WqlEventQuery query = new WqlEventQuery("Win32_PowerManagementEvent");
                powerEventWatcher = new ManagementEventWatcher(query);
                powerEventWatcher.EventArrived += new EventArrivedEventHandler(PowerManagementEventHandler);
                powerEventWatcher.Start();
            }
            catch (Exception exc)
            {
                Logger.TraceError("Error attempting to subscribe to power management events. The watchdog timer cannot be supported without the ability to receive power management events.");
                Logger.TraceError(exc.ToString());
                status = WatchdogStatus.NotSupported;
                return;
            }

            Logger.Trace("Initialized watchdog");
            // OR-ed in so that a TimeoutOccurred bit found above is kept.
            status |= WatchdogStatus.Initialized;

            try
            {
                watchdogControl.Refresh();

                // A device already running at this point, for example one enabled at boot, is
                // marked Running so that the block below takes it over.
                if (watchdogControl.State == Intel.XTU.Common.Watchdog.StateEnum.Running)
                {
                    Logger.Trace("Watchdog timer is already running");
                    status |= WatchdogStatus.Running;
                }
            }
            catch (Exception excp)
            {
                Logger.TraceError("ERROR attempting to determine if the watchdog timer is running");
                Logger.TraceError(LogTools.ExceptionDump(excp));
            }

            if ((status & WatchdogStatus.Running) != 0)
            {
                if (bootSupport)
                {
                    // if the watchdog is not enabled, it can't be claimed; if it is already claimed
                    // by another process, it can't be claimed; if the system is not capable of
                    // enabling the watchdog before OS load, it can't be claimed
                    try
                    {
                        // Only attempted when boot enabling is supported; a failure is logged and
                        // Start still runs below.
                        watchdogControl.StartAfterPost(0);
                    }
                    catch (Exception excp)
                    {
                        Logger.TraceError("ERROR attempting to claim control of the watchdog timer");
                        Logger.TraceError(LogTools.ExceptionDump(excp));
                    }
                }
                else
                {
                    Logger.TraceWarn("Watchdog timer is already enabled but does not support being enabled at boot.");
                }

                // Running is set here, so Start first stops the device and then restarts it with
                // the fitted timeout and enables pinging.
                Start();
            }

            Logger.Trace("Initialization complete");
        }

        /// <summary>
        /// NotSupported returns quietly, while a missing Initialized bit throws. A failed device
        /// start is only logged: the ping timer is still enabled and Running is still set.
        /// </summary>
        private void Start()
        {
            // check availability
            if ((status & WatchdogStatus.NotSupported) == WatchdogStatus.NotSupported)
            {
                Logger.TraceWarn("Watchdog is not supported");
                return;
            }

            if ((status & WatchdogStatus.Initialized) != WatchdogStatus.Initialized)
            {
                string msg = "Watchdog is not initialized";
                Logger.TraceError(msg);
                throw new InvalidOperationException(msg);
            }

            Logger.Trace("Starting the watchdog");

            // if it is already running, stop it and restart it
            if ((status & WatchdogStatus.Running) == WatchdogStatus.Running)
            {
                Logger.Trace("Stopping the watchdog before restarting");
                // Restarting through Stop reloads the device with the current watchdogTimeout.
                Stop();
            }

            // start it
            lock (watchdogControl)
            {
                try
                {
                    watchdogControl.Start(watchdogTimeout, 0); //<- pretimeout isn't yet supported by IWatchdog
                }
                catch (Exception excp)
                {
                    Logger.TraceError("ERROR starting the watchdog timer");
                    Logger.TraceError(LogTools.ExceptionDump(excp));
                }
            }

            // start pinging the watchdog
            pingTimer.Enabled = true;

            // record that the watchdog has been started
            Logger.Trace("Started the watchdog");
            // Set last, so Ping ticks that arrive before this point skip the hardware ping.
            status |= WatchdogStatus.Running;
        }

        /// <summary>
        /// Refreshes the device state and calls Stop only when the device reports Running. The ping
        /// timer is disabled and the Running bit cleared even if the device call failed.
        /// </summary>
        private void Stop()
        {
            // check availability
            if ((status & WatchdogStatus.NotSupported) == WatchdogStatus.NotSupported)
            {
                Logger.TraceWarn("Watchdog is not supported");
                return;
            }

            if ((status & WatchdogStatus.Initialized) != WatchdogStatus.Initialized)
            {
                string msg = "Watchdog is not initialized";
                Logger.TraceWarn(msg);
                throw new InvalidOperationException(msg);
            }

            Logger.Trace("Stopping the watchdog");

            // stop it
            lock (watchdogControl)
            {
                try
                {
                    watchdogControl.Refresh();

                    if (watchdogControl.State == Intel.XTU.Common.Watchdog.StateEnum.Running)
                    {
                        watchdogControl.Stop();
                    }
                }
                catch (Exception excp)
                {
                    Logger.TraceError("ERROR stopping watchdog timer");
                    Logger.TraceError(LogTools.ExceptionDump(excp));
                }
            }

            // stop pinging
            pingTimer.Enabled = false;

            // record that the watchdog is no longer running
            Logger.Trace("Stopped the watchdog");
            // Clearing the bit stops in-flight Ping ticks from pinging the device again.
            status &= ~WatchdogStatus.Running;
        }

        /// <summary>
        /// Checks run in order: NotSupported returns, an uninitialised watchdog throws
        /// InvalidOperationException, and missing boot support throws NotSupportedException.
        /// </summary>
        public void EnableOnNextBoot()
        {
            if ((status & WatchdogStatus.NotSupported) == WatchdogStatus.NotSupported)
            {
                Logger.TraceWarn("Watchdog is not supported");
                return;
            }

            if ((status & WatchdogStatus.Initialized) != WatchdogStatus.Initialized)
            {
                string msg = "Watchdog is not initialized";
                Logger.TraceWarn(msg);
                throw new InvalidOperationException(msg);
            }

            if (!bootSupport)
            {
                string msg = "Watchdog does not support enabling at boot";
                Logger.TraceWarn(msg);
                throw new NotSupportedException(msg);
            }

            // The flag makes repeat calls no-ops; it is never cleared in this class.
            if ((status & WatchdogStatus.EnabledForNextBoot) == WatchdogStatus.EnabledForNextBoot)
            {
                Logger.Trace("Watchdog is already enabled for the next boot");
                return;
            }

            Logger.Trace("Enabling watchdog on next boot");

            lock (watchdogControl)
            {
                try
                {
                    // Passes bootTimeout, which is 0 when Init found it outside the device range.
                    watchdogControl.StartAfterPost(bootTimeout);
                }
                catch (Exception excp)
                {
                    Logger.TraceError("ERROR enabling the watchdog timer for next boot");
                    Logger.TraceError(LogTools.ExceptionDump(excp));
                }
            }

            Logger.Trace("Enabled watchdog on next boot");
            // Set even when StartAfterPost threw, because that failure is only logged.
            status |= WatchdogStatus.EnabledForNextBoot;
        }
    }
}
