#define CODE_ANALYSIS

using System;
using System.IO;
using System.Reflection;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Principal;
using System.Threading;
using Intel.PerfTune.AutoTune;
using Intel.PerfTune.DriverWrappers;
using Intel.PerfTune.Config;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.Knobs;
using Intel.PerfTune.Monitoring;
using Intel.PerfTune.Plugins;
using Intel.PerfTune.Power;
using Intel.PerfTune.Metadata;
using Intel.PerfTune.Watchdog;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.RemotingServer;
using Intel.PerfTune.Server.Properties;
using Intel.PerfTune.ServerUtilities;
using Intel.PerfTune.ServerUtilities.ProcessorDetails;
using Intel.PerfTune.ServerUtilities.XMP;
using Intel.PerfTune.HardwareAbstraction;
using Intel.PerfTune.SysInfo;
using Intel.PerfTune.Testing;
using Intel.Utilities;
using Intel.PerfTune.Tuning;
using Intel.PerfTune.VirtualDevices;
using Intel.PlatformDetection;
using Intel.XTU.Common.Watchdog;
using IoC = Intel.Utilities.IoC;                      // For all of these services, IoC.Resolve<SomethingOrOther> returns a service object.

namespace Intel.PerfTune.Server
{
    /// <summary>
    /// The PerfTune service includes the bulk of the functionality associated with the XTU functionality.  It
    /// responds to commands sent to it by one of the client applications instantiated by XTU users.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public class PerfTuneServer
    {
        #region Fields and constants

        /// <summary>
        /// This is the delay (in ms) after receiving reboot notification to when the reboot is actually issued
        /// </summary>
        private const uint RebootDelay = 5000;

        /// <summary>
        /// This is what defines the APP name installed in the installer.
        /// This cannot be changed without the installer also being updated.
        /// </summary>
        public static string AppName = Properties.Resources.ServiceName;

        /// <summary>
        /// PerfTune configuration file object
        /// </summary>
        protected PerfTuneConfig m_Configuration;

        /// <summary>
        /// Kept so that Stop can shut it down; it stays null if _Init ends before it is created.
        /// </summary>
        protected VirtualDeviceCommandProcessor m_VdCommandProcessor;

        /// <summary>
        /// Path to configuration file.
        /// </summary>
        protected string m_UserConfigFile;

        /// <summary>
        /// Indicates that the user config file was successfully located.
        /// </summary>
        protected bool m_UserConfigFilePresent;

        /// <summary>
        /// Profile agent.
        /// </summary>
        protected Profiles.Agent m_ProfileAgent;

        /// <summary>
        /// PerfTune profile store
        /// </summary>
        public class PerfTuneProfileStore : Profiles.ProfileStore
        {
            /// <summary>
            /// Profiles are stored in a "Profiles" folder under the application directory.
            /// </summary>
            public PerfTuneProfileStore()
                : base(Path.Combine(
                        Utilities.DirectoryLookup.ApplicationDirectory(),
                        "Profiles"), false)
            {
            }
        }
        #endregion

        /// <summary>
        /// Validates and loads the configuration data.
        /// If the user config file cannot be located, one is created from the default template.
        /// </summary>
        protected virtual void _LoadConfigurationData()
        {
            // A null path is treated the same as a missing file.
            if ((m_UserConfigFile != null) && File.Exists(m_UserConfigFile))
            {
                // Retrieve st configuration settings from file. Users may over-ride the default configuration.
                m_Configuration = PerfTuneConfig.LoadConfiguration(m_UserConfigFile);
            }
            else
            {
                // The file is written with a separate default instance; m_Configuration is a
                // different object with the same defaults.
                m_Configuration = new PerfTuneConfig();

                //if user config file could not be located then copy in the PerfTuneConfig defaults.
                PerfTuneConfig.SaveConfiguration(m_UserConfigFile, new PerfTuneConfig());
            }
        }

        /// <summary>
        /// Initialize all sub-systems.
        /// NOTE: The sequence of initialization determines success. Changes in order can cause
        /// subtle problems to appear.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        private void _Init()
        {
            // Falls back to defaults when no configuration has been loaded.
            if (m_Configuration == null)
            {
                m_Configuration = new PerfTuneConfig();
            }

            // The finally block releases the mutex and leaves sleep coverage on every exit,
            // including the early returns. Exceptions are logged and not rethrown, so Start still
            // returns true.
            try
            {
                //register with the sleep manager as a sleep listener
                SleepInterface.RegisterForSleepCoverage(this);

                XtuServiceLaunchProgress.UpdateProgressInfo(false);

                LoggerBase<Logger>.Trace("Service Initialization Starting");
                LoggerBase<Logger>.Trace("XTU Version {0}", Assembly.GetEntryAssembly().GetName().Version);
                LoggerBase<Logger>.Trace("Registering Driver Wrappers");
                IoC.RegisterSingleton<IAcpiControl, CAcpiControl>();
                IoC.RegisterSingleton<IBiosSettingControl, CBiosSettingControl>();
                IoC.RegisterSingleton<IBiosTableAccess, CBiosTableAccess>();
                IoC.RegisterSingleton<IAcpiThermalDevice, CAcpiThermalDevice>();
                IoC.RegisterSingleton<IAcpiThermalControl, CAcpiThermalControl>();
                IoC.RegisterSingleton<ISmbusControl, CSmbusControl>();
                IoC.RegisterSingleton<IChipsetIoControl, CChipsetIoControl>();
                IoC.RegisterSingleton<ICpuPerfMonitor, CCpuPerfMonitor>();

                // Surfacing the Msr wrapper to the common IOC framework
                IoC.RegisterSingleton<IMsrWrapper, MsrWrapper>();

                // No watchdog may be present; it is registered only when one is returned.
                var watchdog = WatchdogFactory.GetWatchdog();
                if (watchdog == null)
                {
                    LoggerBase<Instrumentation.Core.Logger>.Trace("No watchdog timer detected.");
                }
                else
                {
                    LoggerBase<Instrumentation.Core.Logger>.Trace("Watchdog Timer Detected - Implementation Type = {0}", watchdog.WatchdogType);
                    IoC.RegisterInstance(watchdog);
                }

                LoggerBase<Instrumentation.Core.Logger>.Trace("Registering Utility Classes");
                IoC.RegisterSingleton<IServiceInitShutdownNotice, ServiceInitShutdownNotice>();

                LoggerBase<Instrumentation.Core.Logger>.Trace("Initializing Remoting Server");
                // Initialize remoting server and the initializer interface.
                var remotingServer = new PerfTuneRemotingServer();
                // One object is registered under four interfaces, so the remoting facade, the
                // initializer and client tracking share the same state.
                IoC.RegisterInstance(typeof(IRemotingServer), remotingServer);
                IoC.RegisterInstance(typeof(IPerfTuneInitializer), remotingServer);
                IoC.RegisterInstance(typeof(IService), remotingServer);
                IoC.RegisterInstance(typeof(IRemotingClientTracking), remotingServer);
                // Channels open before the platform checks, so a client can connect and read
                // errors such as "UnsupportedPlatform". If they fail to open, the exception is
                // logged in the outer catch and initialization ends.
                IoC.Resolve<IRemotingServer>().Start();

                var initializer = IoC.Resolve<IPerfTuneInitializer>();

                // Register GUID and version.
                initializer.Metadata.Add("Instance", Guid.NewGuid().ToString());
                // "Instance" is a new GUID on every service start. Add throws on a duplicate key,
                // so these keys must not already be present.
                initializer.Metadata.Add("Version", Assembly.GetExecutingAssembly().GetName().Version.ToString());

                // Platform detection needs to happen ASAP, it also initializes processor specific data used in many places.
                // This is also extremely fast so XTU service shouldn't be delayed.
                // InitializePlugin and InitKeypMap depends on it, no more dependences than just this since it's a singleton.
                LoggerBase<Instrumentation.Core.Logger>.Trace("Initializing Platform Detection");
                IoC.RegisterInstance(typeof(IPlatformDetection), new PlatformDetection.PlatformDetection());
                // Returns without calling CompleteInitialization, so Initialized stays false and
                // the service getters return null.
                if (!IoC.Resolve<IPlatformDetection>().IsXtuSupported())
                {
                    initializer.UpdateError("UnsupportedPlatform");
                    return;
                }

                // Attempts to launch XTU on unknown part numbers should also fail
                if (ProcessorDetails.IsNonUnlockedClarkdale())
                {
                    LoggerBase<Logger>.TraceError("Attempt to launch XTU on Clarkdale non-k part");
                    initializer.UpdateError("UnsupportedPlatform");
                    return;
                }

                LoggerBase<Logger>.Trace("Done verifying platform support");
                initializer.UpdateProgress("Platform Support Verified");
                LoggerBase<Logger>.Trace("Platform support event sent");
                PluginManager pluginManager;
                AutoTuneManager autotuneManager;
                TransactionManager transactionManager;
                HwMonitoring hwMonitoring;
                // If the lock is not acquired, only "AppMutexNotAcquired" is reported.
                // RegisterProcess then rejects every client that connects.
                if (PerfTuneAppMutex.AcquireLock())
                {
                    LoggerBase<Logger>.Trace("Mutex Lock Acquired");
                    IoC.Resolve<IServiceInitShutdownNotice>().SendInitializationNotice();
                    LoggerBase<Logger>.Trace("Done sending service init shutdown notice");
                    IoC.RegisterInstance(typeof(IDiskStoreDevice), new DiskStoreDevice());

                    LoggerBase<Logger>.Trace("Initializing Watchdog");
                    IoC.RegisterInstance(typeof(Watchdog.IWatchdog), new Watchdog.Watchdog());
                    IoC.Resolve<Watchdog.IWatchdog>().Init();

                    var watchdogStatus = IoC.Resolve<Watchdog.IWatchdog>().Status;
                    // The status is a flag set, so each bit is reported on its own and several
                    // errors can be recorded. None of them stops initialization.
                    if ((watchdogStatus & WatchdogStatus.NotSupported) == WatchdogStatus.NotSupported)
                    {
                        initializer.UpdateError("WatchdogNotSupported");
                    }
                    if ((watchdogStatus & WatchdogStatus.Timeout) == WatchdogStatus.Timeout)
                    {
                        initializer.UpdateError("WatchdogTimeout");
                    }
                    if ((watchdogStatus & WatchdogStatus.Running) == WatchdogStatus.Running)
                    {
                        initializer.UpdateError("WatchdogRunning");
                    }
                    initializer.UpdateProgress("Watchdog Initialized");

                    LoggerBase<Logger>.Trace("Initializing Metadata Manager");
                    IoC.RegisterSingleton<IMetadataManager, MetadataManager>();
                    initializer.UpdateProgress("Metadata Manager Initialized");

                    LoggerBase<Logger>.Trace("Initializing Platform Info");
                    IoC.RegisterInstance(typeof(IPlatformInfo), new PlatformInfo());
                    initializer.UpdateProgress("Platform Information Initialized");

                    // Platform Details creates, and thus initializes, XmpSupport
                    LoggerBase<Logger>.Trace("Creating PlatformDetails");
                    IoC.RegisterInstance(typeof(IPlatformDetails), new PlatformDetails());
                    initializer.UpdateProgress("Platform Details Initialized");

                    LoggerBase<Logger>.Trace("Registering Power Management");
                    IoC.RegisterInstance<IPowerManager>(PowerManageFactory.CreateInstance());
                    initializer.UpdateProgress("Power Manager Initialized");

                    LoggerBase<Logger>.Trace("Creating and initializing XMP Support");
                    IoC.RegisterInstance(typeof(IXmpSupport), new XmpSupport());
                    IoC.Resolve<IXmpSupport>().Init();
                    initializer.UpdateProgress("XMP Support Initialized");

                    // Create VdCommands processor
                    LoggerBase<Logger>.Trace("Creating Virtual Device Command Processor");
                    m_VdCommandProcessor = new VirtualDeviceCommandProcessor(m_Configuration);
                    IoC.RegisterInstance(typeof(IVirtualDeviceCommandProcessor), m_VdCommandProcessor);
                    initializer.UpdateProgress("Virtual Device Command Processor Initialized");

                    LoggerBase<Logger>.Trace("Registering Knob Configurator");
                    IoC.RegisterSingleton<IKnobConfigurator, KnobConfigurator>();

                    LoggerBase<Logger>.Trace("Registering Monitor Configurator");
                    IoC.RegisterSingleton<IMonitorConfigurator, MonitorConfigurator>();

                    LoggerBase<Logger>.Trace("Registering Plugin Manager");
                    // Registered under both interfaces before Init scans for plug-ins.
                    pluginManager = new PluginManager();
                    IoC.RegisterInstance((IPluginManager)pluginManager);
                    IoC.RegisterInstance((IKnobAssociations)pluginManager);
                    /* Scan the plugin directory to find available Plug-ins. */
                    pluginManager.Init();
                    initializer.UpdateProgress("Plug-in Manager Initialized");

                    LoggerBase<Logger>.Trace("Registering Profile Store");
                    IoC.RegisterSingleton<IProfileStore, PerfTuneProfileStore>();
                    initializer.UpdateProgress("Profile Store Initialized");

                    LoggerBase<Logger>.Trace("Creating Auto-Tune Manager");
                    // The auto-tune manager is registered here but initialized last, just before
                    // completion.
                    autotuneManager = new AutoTuneManager();
                    IoC.RegisterInstance(typeof(IAutoTuning), autotuneManager);
                    IoC.RegisterInstance(typeof(IAutoTuneManager), autotuneManager);
                    
                    LoggerBase<Logger>.Trace("Initializing Transaction Manager");
                    transactionManager = new TransactionManager();
                    IoC.RegisterInstance(typeof(ITuning), transactionManager);
                    IoC.RegisterInstance(typeof(ITuningInternal), transactionManager);
                    IoC.RegisterInstance(typeof(ITransactionManager), transactionManager);
                    IoC.Resolve<ITransactionManager>().Init();
                    initializer.UpdateProgress("Transaction Manager Initialized");

                    LoggerBase<Logger>.Trace("Registering Profile Manager");
                    IoC.RegisterSingleton<IProfileManager, Profiles.XtuProfileManager>();
                    initializer.UpdateProgress("Profile Manager Initialized");

                    LoggerBase<Logger>.Trace("Initializing Hardware Monitoring");
                    hwMonitoring = new HwMonitoring();
                    // Unlike most other services, monitoring is initialized before it is
                    // registered.
                    hwMonitoring.Initialize();
                    IoC.RegisterInstance(typeof(IMonitoring), hwMonitoring);
                    IoC.RegisterInstance(typeof(IHwMonitoringControl), hwMonitoring);
                    initializer.UpdateProgress("Hardware Monitoring Initialized");

                    LoggerBase<Logger>.Trace("Initializing Test Manager");
                    IoC.RegisterInstance(typeof(ITesting), new TestManager());
                    initializer.UpdateProgress("Test Manager Initialized");

                    LoggerBase<Logger>.Trace("Initializing Profile Agent");
                    m_ProfileAgent = new Profiles.Agent();

                    LoggerBase<Logger>.Trace("Initializing Auto-Tune Manager");
                    // Ensure Auto-Tune is fully initialize before the main UI is displayed as any UI call
                    // before its initialization will utilize the default standard XmlSerializer instead of using
                    // PTXmlSerializer.
                    IoC.Resolve<IAutoTuneManager>().Initialize();
                    initializer.UpdateProgress("Auto-Tune Initialized");

                    // Every service that the remoting getters resolve is registered before this
                    // point, so none of them returns null once Initialized is true.
                    IoC.Resolve<IPerfTuneInitializer>().CompleteInitialization();
                    // Data is persisted only after initialization has been reported complete.
                    IoC.Resolve<IDiskStoreDevice>().PersistData();
                }
                else
                {
                    LoggerBase<Logger>.TraceError("Could not acquire the performance tuning application mutex lock; initialization canceled.");
                    // This exact string is what PerfTuneRemotingServer.RegisterProcess checks for.
                    initializer.UpdateError("AppMutexNotAcquired");
                }
            }
            catch (Exception ex)
            {
                // Logged and not rethrown; the finally block and the completion log entry still
                // run.
                LoggerBase<Instrumentation.Core.Logger>.TraceError("Exception occurred in PerfTuneServer: " +
                                                                   ex.ToString());
            }
            finally
            {
                // release the global application mutex
                PerfTuneAppMutex.ReleaseLock();
                // Unregister from the sleep manager
                SleepInterface.UnregisterForSleepCoverage(this);
            }

            // Written after every attempt, including failed and unsupported ones.
            ExceptionHandling.Log(System.Diagnostics.EventLogEntryType.Information,
                                  "Service Initialization completed.", (Exception)null, null, ExceptionHandling.DefaultFileName);
        }

        /// <summary>
        /// Reboots the system; failures are logged.
        /// </summary>
        private void _OnRebootTimerCallback(object obj)
        {
            try
            {
                // The process token is adjusted before Reboot is requested.
                Shutdown.ModifyAccessTokenForShutdown();
                Shutdown.Reboot();
            }
            catch (Exception ex)
            {
                ExceptionHandling.Log(System.Diagnostics.EventLogEntryType.Error, "Failed to reboot the system", ex,
                                      ExceptionHandling.DefaultAppName, ExceptionHandling.DefaultFileName);
            }
        }

        protected object m_Lock = new object();

        /// <summary>
        /// Constructor.
        /// </summary>
        public PerfTuneServer()
        {
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        /// <param name="preferred_client_type">Type of the preferred client.</param>
        /// <returns>true if OK</returns>
        public virtual bool Start(Type preferred_client_type)
        {
            // Serializes concurrent Start calls; _Init reports its failures through logs and
            // initializer errors, not through the return value.
            lock (m_Lock)
            {
                _Init();
            }
            return true;
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public virtual void Stop()
        {
            // Each shutdown step is isolated, so a failure in one still lets the later steps run.
            try
            {
                var transactionManager = IoC.Resolve<ITransactionManager>();
                transactionManager.Shutdown();
            }
            catch
            {
            }

            if (m_VdCommandProcessor != null)
            {
                m_VdCommandProcessor.Shutdown();
            }

            //Send service shutdown notice
            IoC.Resolve<IServiceInitShutdownNotice>().SendShutdownNotice();

            try
            {
                var remotingServer = IoC.Resolve<IRemotingServer>();
                remotingServer.Stop();
            }
            catch
            {
            }

            try
            {
                var monitorCtrl = IoC.Resolve<IHwMonitoringControl>();
                monitorCtrl.StopHwMonitoring();
            }
            catch
            {
            }

            try
            {
                var watchdog = IoC.Resolve<Watchdog.IWatchdog>();
                watchdog.ForceWatchdogTimerStop();
            }
            catch
            {
            }

            // The mutex control thread is shut down before the IoC container is cleaned up.
            PerfTuneAppMutex.ShutdownMutexControlThread();
            // After cleanup every registration is gone, so nothing may be resolved until _Init
            // runs again.
            IoC.CleanUp();
        }
    }
}
