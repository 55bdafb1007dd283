/*
 * Watches the operating system's power management events through WMI and passes each event type to
 * the overridable ProcessPowerEvent, which in this base only logs it. Derived classes report what
 * they learn by setting PowerMode and BatteryState. Each setter stores the new value and raises
 * its event only when it differs from the current one. Dispose stops the watcher.
 */
using System;
using System.Globalization;
using System.Management;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.RemotingBoundary2;

namespace Intel.PerfTune.Power
{
    /// <summary>
    /// Base of the power managers: hears the operating system's power management events (handed to
    /// ProcessPowerEvent) and raises PowerModeChanged / BatteryStateChanged when PowerMode / BatteryState change.
    /// </summary>
    public abstract class PowerManagerBase : IPowerManager, IDisposable
    {
        /// <summary>
        /// Null when subscribing failed or after Dispose; Dispose checks for this.
        /// </summary>
        private ManagementEventWatcher powerEventWatcher;
        private PowerModeInfo powerMode;
        private BatteryStateInfo batteryState;

        protected PowerManagerBase()
        {
            try
            {
                // Any failure to create, subscribe or start is logged and leaves the object
                // without events rather than failing construction.
                powerEventWatcher = new ManagementEventWatcher(new WqlEventQuery("Win32_PowerManagementEvent"));
                powerEventWatcher.EventArrived += PowerManagementEventHandler;
                powerEventWatcher.Start();
            }
            catch (Exception ex)
            {
                Logger.TraceError("Cannot subscribe to power management events: {0}", LogTools.ExceptionDump(ex));
                powerEventWatcher = null;
            }
        }

        public event EventHandler<PowerModeChangeEventArgs> PowerModeChanged;

        public event EventHandler<BatteryStateChangeEventArgs> BatteryStateChanged;

        public PowerModeInfo PowerMode
        {
            get { return powerMode; }
            protected set
            {
                // The field is updated before the event is raised, so handlers reading PowerMode
                // see the new value. The handler is copied to a local so that a subscriber removed
                // between the null check and the call cannot cause a NullReferenceException.
                if (powerMode != value)
                {
                    Logger.Trace("Power mode changed from {0} to {1}", powerMode, value);
                    powerMode = value;
                    EventHandler<PowerModeChangeEventArgs> handler = PowerModeChanged;
                    if (handler != null)
                    {
                        handler(this, new PowerModeChangeEventArgs(value));
                    }
                }
            }
        }

        public BatteryStateInfo BatteryState
        {
            get { return batteryState; }
            protected set
            {
                // Same pattern as PowerMode: only a real change is logged, stored and reported.
                if (batteryState != value)
                {
                    Logger.Trace("Battery state changed from {0} to {1}", batteryState, value);
                    batteryState = value;
                    EventHandler<BatteryStateChangeEventArgs> handler = BatteryStateChanged;
                    if (handler != null)
                    {
                        handler(this, new BatteryStateChangeEventArgs(value));
                    }
                }
            }
        }

        private void PowerManagementEventHandler(object sender, EventArrivedEventArgs e)
        {
            try
            {
                // EventType arrives as a WMI property, is converted to ushort and then cast. A
                // code not listed in PowerManagementEvent therefore still reaches
                // ProcessPowerEvent as a bare number. Exceptions from the conversion or from an
                // override are caught, so none escapes into the watcher's event thread.
                ProcessPowerEvent((PowerManagementEvent)Convert.ToUInt16(e.NewEvent.Properties["EventType"].Value, CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                Logger.TraceError("Error handling a power management event: {0}", LogTools.ExceptionDump(ex));
            }
        }

        /// <summary>
        /// Handles a power management event of the operating system.
        /// </summary>
        protected virtual void ProcessPowerEvent(PowerManagementEvent pme)
        {
            Logger.Trace("Power management event: {0}", pme);
        }

        protected virtual void Dispose(bool explicitDisposing)
        {
            // Only explicit disposal stops the watcher; a second Dispose finds it null and does
            // nothing.
            if (explicitDisposing && powerEventWatcher != null)
            {
                powerEventWatcher.Stop();
                powerEventWatcher = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
