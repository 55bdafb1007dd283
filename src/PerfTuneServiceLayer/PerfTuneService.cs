/*
 * Connects this process to the tuning service once and exposes the service's parts only after the
 * service reports that it has finished initializing. Instance creates the single object and runs
 * Connect under a lock. Connect registers a per-process IPC channel, obtains a remote proxy,
 * registers the process id, subscribes to initialization status events through an EventProxy, and
 * then waits up to one minute. OnInitializationStatus runs on the channel's threads and signals
 * the wait through a shared ManualResetEvent. Status records the outcome, and every part property
 * gates on it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using Intel.PerfTune.Config;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.ServerUtilities;
using PerfTuneCommon;

namespace PerfTuneServiceLayer
{
    /// <summary>
    /// The connection of this process to the tuning service: connects over the IPC channel, registers the
    /// process with the service and waits for the service to finish initializing. The service's parts are
    /// null until it is loaded.
    /// </summary>
    public class PerfTuneService
    {
        private const string ServiceChannel = "0";
        /// <summary>
        /// Connect waits at most this long, counting from just after it subscribes. Past that point
        /// Status becomes Failure.
        /// </summary>
        private static readonly TimeSpan InitializationTimeout = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Set once under instanceLock and never cleared. A failed connection therefore stays:
        /// later Instance calls return the same object with its failure Status and make no new
        /// attempt.
        /// </summary>
        private static PerfTuneService instance;
        private static readonly object instanceLock = new object();

        private IService service;
        /// <summary>
        /// Manual reset, so once a complete status sets it, it stays signalled, and a wait that
        /// starts after the signal still returns at once.
        /// </summary>
        private readonly ManualResetEvent initializationComplete = new ManualResetEvent(false);

        private PerfTuneService()
        {
            this.Status = ServiceStatus.None;
        }

        /// <summary>
        /// Gets the connection, connecting on first use.
        /// </summary>
        public static PerfTuneService Instance()
        {
            // The lock spans Connect, so a second thread calling Instance during a connection
            // blocks, up to the initialization timeout, until Status is settled.
            lock (instanceLock)
            {
                if (instance == null)
                {
                    instance = new PerfTuneService();
                    instance.Connect();
                }
                return instance;
            }
        }

        /// <summary>
        /// Whether the service is loaded, or why not.
        /// </summary>
        public ServiceStatus Status { get; private set; }

        /// <summary>
        /// Each part is fetched from the remote service on every get. It is null in any status but
        /// Loaded, including Loading, NoAppMutex and Failure.
        /// </summary>
        public ITuning Tuning
        {
            get { return this.Status == ServiceStatus.Loaded ? this.service.Tuning : null; }
        }

        public IMonitoring Monitoring
        {
            get { return this.Status == ServiceStatus.Loaded ? this.service.Monitoring : null; }
        }

        public ITesting Testing
        {
            get { return this.Status == ServiceStatus.Loaded ? this.service.Testing : null; }
        }

        public IProfileStore ProfileStore
        {
            get { return this.Status == ServiceStatus.Loaded ? this.service.ProfileStore : null; }
        }

        public IProfileManager ProfileManager
        {
            get { return this.Status == ServiceStatus.Loaded ? this.service.ProfileManager : null; }
        }

        public IPlatformInfo PlatformInfo
        {
            get { return this.Status == ServiceStatus.Loaded ? this.service.PlatformInfo : null; }
        }

        /// <summary>
        /// The service's metadata ("Instance", "Version").
        /// </summary>
        public IDictionary<string, string> Metadata
        {
            get { return this.Status == ServiceStatus.Loaded ? this.service.Metadata : null; }
        }

        /// <summary>
        /// Whether an auto-tune session is running (tuning is refused meanwhile).
        /// </summary>
        public bool IsAutoTuneRunning
        {
            get
            {
                // False when the service is not loaded (Tuning is null) or when its Tuning does
                // not implement IAutoTuning. Otherwise a non-null RunningAutoTune means a session
                // is running.
                IAutoTuning autoTuning = this.Tuning as IAutoTuning;
                return autoTuning != null && autoTuning.RunningAutoTune != null;
            }
        }

        private void Connect()
        {
            this.Status = ServiceStatus.Loading;
            try
            {
                // Registered first, so the proxy made below has an IPC channel to call through and
                // the service has one to call back on.
                RegisterClientChannel();

                string url = string.Format(CultureInfo.InvariantCulture, PerfTuneConfig.IpcUrlFormat,
                    PerfTuneConfig.PortNameValue, PerfTuneConfig.PortNameSeparator, ServiceChannel, typeof(IService));
                Logging.LogInfo("Connecting to the service at " + url);
                // GetObject only builds a proxy without contacting the service. The first real
                // call is RegisterProcess, so an unreachable service surfaces there as an
                // exception and ends in Failure below.
                this.service = (IService)Activator.GetObject(typeof(IService), url);
                this.service.RegisterProcess(Process.GetCurrentProcess().Id);

                // subscribe before looking, so that the completion cannot be missed
                EventProxy<InitializationStatusEventArgs> proxy = new EventProxy<InitializationStatusEventArgs>(this.OnInitializationStatus);
                this.service.InitializationStatus += proxy.ServerDelegate;

                DateTime deadline = DateTime.Now + InitializationTimeout;
                // Example: if completion arrives 20 seconds in, the wait wakes and Initialized is
                // true, so the loop ends and the status is Loaded. If it never arrives, remaining
                // reaches zero after 60 seconds and the status is Failure.
                while (!this.service.Initialized)
                {
                    TimeSpan remaining = deadline - DateTime.Now;
                    if (remaining <= TimeSpan.Zero)
                    {
                        // On timeout, the service's own collected errors are logged before the
                        // generic message.
                        foreach (string error in this.service.InitializationErrors)
                        {
                            Logging.LogError("Service initialization error: " + error);
                        }
                        Logging.LogError("The service did not complete its initialization");
                        this.Status = ServiceStatus.Failure;
                        return;
                    }
                    this.initializationComplete.WaitOne(remaining);
                }

                Logging.LogInfo("Connected to the service");
                this.Status = ServiceStatus.Loaded;
            }
            catch (PerfTuneAppMutexNotAcquiredException ex)
            {
                // This catch must stay ahead of the catch-all, as C# requires for the more
                // specific type. This case gets its own NoAppMutex status.
                Logging.LogException(ex, "The service could not acquire the application mutex");
                this.Status = ServiceStatus.NoAppMutex;
            }
            catch (Exception ex)
            {
                // Any other failure, including one thrown after service was assigned, leaves
                // Status at Failure, so no part property reaches the service.
                Logging.LogException(ex, "Exception occurred connecting to the service");
                this.Status = ServiceStatus.Failure;
            }
        }

        /// <summary>
        /// Registers this process's IPC channel: it calls the service and takes the service's event calls.
        /// </summary>
        private static void RegisterClientChannel()
        {
            int processId = Process.GetCurrentProcess().Id;
            Hashtable properties = new Hashtable();
            properties["name"] = "PerfTuneClient";
            // Example: process 1234 gets the port name PortNameValue, then "Client", the separator
            // and "1234". Each client process thus has its own port.
            properties["portName"] = string.Format(CultureInfo.InvariantCulture, "{0}Client{1}{2}",
                PerfTuneConfig.PortNameValue, PerfTuneConfig.PortNameSeparator, processId);

            BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
            // Full deserialization lets incoming calls carry delegates and object references. The
            // service needs this to invoke the EventProxy's delegate in this process.
            serverProvider.TypeFilterLevel = TypeFilterLevel.Full;
            IpcChannel channel = new IpcChannel(properties, new BinaryClientFormatterSinkProvider(), serverProvider);
            ChannelServices.RegisterChannel(channel, false);
            // the channel's port (a socket file under Mono) goes with the process
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => ChannelServices.UnregisterChannel(channel);
        }

        private void OnInitializationStatus(object sender, InitializationStatusEventArgs e)
        {
            // Runs on a channel thread, not the thread waiting in Connect. A status can be both an
            // error and complete, in which case it is logged as an error and still ends the wait.
            if (e.OccurredError)
            {
                Logging.LogError("Service initialization error: " + e.Message);
            }
            else if (!e.IsComplete)
            {
                Logging.LogInfo("Service initialization: " + e.Message);
            }

            if (e.IsComplete)
            {
                // Wakes the WaitOne in Connect, which then re-reads Initialized.
                this.initializationComplete.Set();
            }
        }
    }
}
