namespace Intel.PerfTune.Monitoring
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Permissions;
    using System.Threading;
    using Intel.PerfTune.Instrumentation;
    using Intel.PerfTune.Instrumentation.Core;
    using Intel.PerfTune.Plugins;
    using Intel.PerfTune.RemotingBoundary2;
    using Intel.Utilities;

    /// <summary>
    /// The monitoring service: joins the monitor implementations (the plug-ins' hardware monitors
    /// and the performance counters) and serves their monitors and values to clients.
    /// </summary>
    public sealed class HwMonitoring : MarshalByRefObject, IMonitoring, IHwMonitoringControl
    {
        #region Member Data

        /// <summary>
        /// How long a read waits for the implementations to answer, in milliseconds.
        /// </summary>
        private const int ReadTimeout = 2000;

        /// <summary>
        /// Lock object for synchronization.
        /// </summary>
        private object accessLock = new object();

        /// <summary>
        /// The monitor implementations.
        /// </summary>
        private List<IMonitoringImpl> monitoringImpls = new List<IMonitoringImpl>();

        /// <summary>
        /// The monitor descriptors of all implementations.
        /// </summary>
        private List<IMonitor> availableMonitors = new List<IMonitor>();

        /// <summary>
        /// The implementation that reads each monitor.
        /// </summary>
        private Dictionary<MonitorID, IMonitoringImpl> monitorOwners = new Dictionary<MonitorID, IMonitoringImpl>();

        /// <summary>
        /// The periodic reads registered by clients.
        /// </summary>
        private List<Registration> registrations = new List<Registration>();

        #endregion Member Data


        #region Public Methods

        /// <summary>
        /// Gathers the monitor implementations and their monitors.
        /// </summary>
        public void Initialize()
        {
            LoggerBase<Logger>.Trace("Initializing Hardware Monitoring.");

            // The counters are set up before accessLock is taken, so their slow setup does not
            // block readers of Monitors.
            PerfCounterImpl perfCounterImpl = new PerfCounterImpl();
            perfCounterImpl.Initialize();

            lock (accessLock)
            {
                // Plug-in monitors come first and performance counters last, which fixes the order
                // of the list that Monitors returns.
                monitoringImpls.AddRange(IoC.Resolve<IPluginManager>().Monitors);
                monitoringImpls.Add(perfCounterImpl);

                foreach (IMonitoringImpl impl in monitoringImpls)
                {
                    foreach (IMonitor monitor in impl.AvailableMonitors.Keys)
                    {
                        // A monitor ID offered by two implementations makes Add throw, and
                        // Initialize then stops with only the monitors gathered up to that point.
                        // A second Initialize call throws the same way.
                        monitorOwners.Add(monitor.ID, impl);
                        availableMonitors.Add(monitor);
                    }
                }
            }

            LoggerBase<Logger>.Trace("Hardware Monitoring initialized with {0} monitors.", availableMonitors.Count);
        }

        /// <summary>
        /// Stops the periodic reads and suspends the monitor implementations.
        /// </summary>
        public void StopHwMonitoring()
        {
            lock (accessLock)
            {
                // Disposing a timer does not wait for a tick that is already running. That tick
                // finds its registration gone from the list and delivers nothing.
                foreach (Registration registration in registrations)
                {
                    registration.Timer.Dispose();
                }
                registrations.Clear();

                foreach (IMonitoringImpl impl in monitoringImpls)
                {
                    impl.NotifyMonitorImplSuspend();
                }
            }

            LoggerBase<Logger>.Trace("Hardware Monitoring stopped.");
        }

        #endregion Public Methods


        #region IMonitoring Methods

        /// <summary>
        /// Gets the descriptors of the available monitors.
        /// </summary>
        public IList<IMonitor> Monitors
        {
            get
            {
                lock (accessLock)
                {
                    // Returns a copy, so callers can enumerate it without holding accessLock.
                    return availableMonitors.ToList();
                }
            }
        }

        /// <summary>
        /// Reads the given monitors once.
        /// </summary>
        /// <param name="monitors">Monitors to read.</param>
        /// <returns>The values read, by monitor.</returns>
        public MonitorEventArgs GetMonitorValues(IList<MonitorID> monitors)
        {
            return new MonitorEventArgs(ReadMonitors(monitors));
        }

        /// <summary>
        /// Calls the handler with the values of the given monitors every interval, until monitoring stops.
        /// </summary>
        /// <param name="monitors">Monitors to read.</param>
        /// <param name="handler">Handler to call with the values.</param>
        /// <param name="interval">Time between two reads.</param>
        public void Register(IList<MonitorID> monitors, EventHandler<MonitorEventArgs> handler, TimeSpan interval)
        {
            Registration registration = new Registration();
            // This copies the client's list, so later changes by the client do not alter what is
            // read.
            registration.Monitors = monitors.ToList();
            registration.Handler.EventHandler += handler;

            lock (accessLock)
            {
                // The timer is created and listed under the same lock. A tick that fires before
                // the Add finishes blocks on accessLock at delivery and then finds the
                // registration listed.
                registration.Timer = new Timer(RegistrationTick, registration, interval, interval);
                registrations.Add(registration);
            }
        }

        #endregion IMonitoring Methods


        #region Private Methods

        /// <summary>
        /// Reads monitors from their implementations and waits for the values.
        /// </summary>
        /// <param name="monitors">Monitors to read.</param>
        /// <returns>The values that arrived, by monitor.</returns>
        private IDictionary<MonitorID, IValue> ReadMonitors(IList<MonitorID> monitors)
        {
            ReadRequest request = new ReadRequest();
            List<IGrouping<IMonitoringImpl, MonitorID>> reads;

            lock (accessLock)
            {
                // Unknown IDs are logged and left out of the read. If every ID is unknown, the
                // result is empty without any wait.
                foreach (MonitorID monitor in monitors.Where(m => !monitorOwners.ContainsKey(m)))
                {
                    LoggerBase<Logger>.TraceWarn("HwMonitoring: Monitor {0} is not available.", monitor.ToString());
                }
                // Duplicates are dropped, and the remaining IDs are grouped so that each
                // implementation gets one call. Example: for [A, B, A, X], with A and B owned by P
                // and X unknown, P receives one call with [A, B] and Pending is 2.
                reads = monitors.Where(m => monitorOwners.ContainsKey(m)).Distinct().GroupBy(m => monitorOwners[m]).ToList();
                // Pending is set before any read starts because an implementation may answer
                // synchronously inside ReadMonitorValue.
                request.Pending = reads.Sum(r => r.Count());
            }

            // Reads run outside accessLock, so a slow implementation does not block Monitors,
            // Register or StopHwMonitoring.
            foreach (var read in reads)
            {
                try
                {
                    // A false return or an exception is only logged. Values that never arrive are
                    // simply missing from the result after the wait.
                    if (!read.Key.ReadMonitorValue(read.ToList(), request.ReadResponse))
                    {
                        LoggerBase<Logger>.TraceWarn("HwMonitoring: Not every monitor of {0} could be read.", read.Key.ToString());
                    }
                }
                catch (Exception error)
                {
                    LoggerBase<Logger>.TraceError("HwMonitoring: Error reading monitors. {0}", error.ToString());
                }
            }

            // This waits at most ReadTimeout (2000 ms) and returns whatever arrived, which may be
            // partial or empty.
            return request.WaitForValues(ReadTimeout);
        }

        /// <summary>
        /// Reads the monitors of a registration and hands their values to its handler.
        /// </summary>
        /// <param name="state">The registration.</param>
        private void RegistrationTick(object state)
        {
            // With an interval shorter than a read, for example 1 s against a 2000 ms timeout,
            // ticks overlap. The TryEnter below drops them instead of letting them queue.
            Registration registration = (Registration)state;

            // Skip a tick while the previous one still reads.
            if (Monitor.TryEnter(registration))
            {
                try
                {
                    IDictionary<MonitorID, IValue> values = ReadMonitors(registration.Monitors);

                    // No values once monitoring stopped.
                    lock (accessLock)
                    {
                        // An empty read is not delivered. The handler runs while accessLock is
                        // held, so a slow handler delays StopHwMonitoring, Register and every
                        // other delivery.
                        if (values.Count > 0 && registrations.Contains(registration))
                        {
                            registration.Handler.Invoke(this, new MonitorEventArgs(values));
                        }
                    }
                }
                catch (Exception error)
                {
                    LoggerBase<Logger>.TraceError("HwMonitoring: Error in periodic monitor read. {0}", error.ToString());
                }
                finally
                {
                    // Pairs with the successful TryEnter, so the next tick can read again even
                    // after an exception.
                    Monitor.Exit(registration);
                }
            }
        }

        #endregion Private Methods


        #region Internal Data Structures

        /// <summary>
        /// A periodic read registered by a client.
        /// </summary>
        private sealed class Registration
        {
            public IList<MonitorID> Monitors { get; set; }

            public SafeRemotingEventingHandler<MonitorEventArgs> Handler { get; } = new SafeRemotingEventingHandler<MonitorEventArgs>();

            public Timer Timer { get; set; }
        }

        /// <summary>
        /// Collects the values of one read as the implementations answer.
        /// </summary>
        private sealed class ReadRequest
        {
            private Dictionary<MonitorID, IValue> values = new Dictionary<MonitorID, IValue>();

            private ManualResetEvent done = new ManualResetEvent(false);

            /// <summary>
            /// Gets or sets the number of monitors whose values have not arrived yet.
            /// </summary>
            public int Pending { get; set; }

            /// <summary>
            /// Read response of the monitor implementations.
            /// </summary>
            public void ReadResponse(IMonitoringImpl impl, MonitorID monitor, ValueID value)
            {
                lock (values)
                {
                    if (!values.ContainsKey(monitor))
                    {
                        values.Add(monitor, new Value(value));
                        // Only the first value for each monitor counts down. A repeated answer
                        // neither overwrites the value nor counts twice.
                        if (--Pending <= 0)
                        {
                            done.Set();
                        }
                    }
                }
            }

            /// <summary>
            /// Waits until every value arrived or the time is up.
            /// </summary>
            /// <returns>The values that arrived.</returns>
            public IDictionary<MonitorID, IValue> WaitForValues(int timeout)
            {
                lock (values)
                {
                    // If every value already arrived synchronously, or none was requested, Pending
                    // is already zero. Setting the event here makes the wait return at once.
                    if (Pending <= 0)
                    {
                        done.Set();
                    }
                }

                // Answers that arrive after the timeout are still stored, but they do not appear
                // in the result returned here.
                if (!done.WaitOne(timeout))
                {
                    LoggerBase<Logger>.TraceWarn("HwMonitoring: Timed out waiting for monitor values.");
                }

                lock (values)
                {
                    // This is a copy, so late ReadResponse calls cannot change the dictionary the
                    // caller holds.
                    return new Dictionary<MonitorID, IValue>(values);
                }
            }
        }

        #endregion Internal Data Structures


        /// <summary>
        /// A null lease keeps this remoted object alive for the life of the application domain
        /// instead of letting remoting lifetime services release it.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
