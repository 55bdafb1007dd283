/*
 * Reads CPU and memory utilization from Windows performance counters and publishes them as
 * monitors. Initialize resolves the configurator under a lock and then builds three kinds of
 * monitor: a total CPU monitor, one monitor per logical CPU, and a memory monitor. Each monitor is
 * stored in initializedMonitors with its descriptor, a read delegate, an optional delegate
 * argument and its last value. A monitor that fails to set up is logged and left out, so the
 * others still work. AvailableMonitors returns a snapshot of the last values, while
 * ReadMonitorValue reads fresh values under the lock and then reports them through the callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

using Intel.PerfTune.RemotingBoundary2;
using Intel.Utilities;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PlatformDetection;

namespace Intel.PerfTune.Monitoring
{
    public sealed class PerfCounterImpl : IMonitoringImpl
    {
        /// <summary>
        /// Takes one opaque argument: per-CPU monitors receive their CPU index, and the total CPU
        /// and memory monitors ignore it and get null.
        /// </summary>
        private delegate ValueID ReadCurrentValue(object args);

        /// <summary>
        /// Holds what is needed to read one monitor. CurrentValue is the last successful reading,
        /// which AvailableMonitors returns without sampling again.
        /// </summary>
        private sealed class MonitorInfo
        {
            public IMonitor MonitorDescriptor { get; set; }
            public ValueID CurrentValue { get; set; }
            public ReadCurrentValue ReadDelegate { get; set; }
            public object DelegateArgs { get; set; }
        }

        /// <summary>
        /// Guards initializedMonitors and the counters it reads through; Initialize,
        /// AvailableMonitors and ReadMonitorValue all take it.
        /// </summary>
        private object syncLock = new object();
        /// <summary>
        /// The per-CPU read lambda indexes this list by CPU number, so position i must hold the
        /// counter for instance i. This holds because the list is cleared first and then filled in
        /// loop order.
        /// </summary>
        private List<PerformanceCounter> perThreadCpuUtilCounters = new List<PerformanceCounter>();
        /// <summary>
        /// Filled only by the three initializers. Before Initialize runs it is empty, so every read
        /// is reported as unknown and fails.
        /// </summary>
        private Dictionary<MonitorID, MonitorInfo> initializedMonitors = new Dictionary<MonitorID, MonitorInfo>();
        /// <summary>
        /// Formatted with the zero-based CPU index; for example, index 2 gives
        /// "CpuThread2UtilizationMonitor".
        /// </summary>
        private const string PerThreadUtilMonitorIDTemplate = "CpuThread{0}UtilizationMonitor";

        /// <summary>
        /// Set only after all three initializers have run, so a later Initialize call does nothing,
        /// even for monitors whose setup failed.
        /// </summary>
        private bool isInitialized;

        /// <summary>
        /// Each initializer dereferences this inside its own try block, so if resolution yields
        /// null, those monitors fail and are skipped.
        /// </summary>
        private IMonitorConfigurator monitorConfigurator;

        /// <summary>
        /// Performance counters
        /// </summary>
        private PerformanceCounter cpuUtilCounter;
        /// <summary>
        /// Samples the "Available MBytes" counter. It is reset to null when the memory monitor
        /// fails to set up.
        /// </summary>
        private PerformanceCounter memUtilCounter;

        // we compute amount of physical memory from WMI
        // this number will be used to compute total memory as follows:
        // total_memory - available_memory = used_memory
        // unfortunately, there is no perfect way to get the exact amount of 
        // physical memory used as computed by the Task Manager.
        private double totalAvailableMemory;

        /// <summary>
        /// Default ctor.
        /// </summary>
        public PerfCounterImpl()
        {
            this.isInitialized = false;
        }

        /// <summary>
        /// This method initializes and starts the monitoring mechanism.
        /// </summary>
        public void Initialize()
        {
            lock (this.syncLock)
            {
                // The check sits inside the lock so that concurrent first calls cannot register
                // the same monitor IDs twice; a duplicate Dictionary.Add would throw.
                if (!this.isInitialized)
                {
                    Logger.Trace("Initializing PerfCounterImpl Monitors.");
                    Logger.Trace("About to resolve MonitorConfigurator via IOC");
                    this.monitorConfigurator
                        = IoC.Resolve<IMonitorConfigurator>();
                    Logger.Trace("MonitorConfigurator resolved");

                    // initialize the CPU utilization monitor
                    Logger.Trace("Initializating CPU Monitor");
                    // Each initializer catches its own exceptions, so a failure in one, such as a
                    // missing counter category, does not stop the ones after it.
                    InitializeCpuUtilizationMonitor();

                    // initialize the Per Thread CPU utilization monitor
                    Logger.Trace("Initializging Initializing Per Thread CPU Monitor");
                    InitializePerThreadCpuUtilizationMonitor();

                    // initialize the memory utilization monitor
                    Logger.Trace("Initializatin Memory monitor");
                    InitializeMemoryUtilizationMonitor();

                    Logger.Trace("Done Initializing perf tune monitors");

                    this.isInitialized = true;
                }
            }
        }

        private void InitializePerThreadCpuUtilizationMonitor()
        {
            // Collects the IDs registered so far so the catch block can roll back a partial set.
            // For example, if the counter for CPU 3 throws, the monitors for CPUs 0 to 2 are
            // removed and no per-CPU monitor stays registered.
            List<MonitorID> cpuMonitors = new List<MonitorID>();
            try
            {
                // Clearing the list keeps each counter's list index equal to its CPU number.
                perThreadCpuUtilCounters.Clear();

                MonitorData monitorData
                    = this.monitorConfigurator.GetMonitorData(new MonitorID("PerThreadCpuUtilizationMonitor"));

                // The fallback template sets no ID because each clone below gets its own.
                if (monitorData == null)
                {
                    Logger.TraceWarn("No monitor metadata found for the Per-Core CPU Utilization Monitor.");
                    monitorData = new MonitorData();

                    monitorData.Category = new Category("Processor");
                    monitorData.Metadata = new Dictionary<string, string>();
                }

                // These limits and thresholds replace anything the configurator supplied, fixing
                // every per-CPU monitor to a 0 to 100 percent range.
                monitorData.Min = new Value(new ValueID(0d));
                monitorData.Max = new Value(new ValueID(100d));

                monitorData.Thresholds = new Dictionary<EnThreshold, IValue>();
                monitorData.Thresholds.Add(EnThreshold.Low, new Value(new ValueID(0d)));
                monitorData.Thresholds.Add(EnThreshold.Low_Ok, new Value(new ValueID(0d)));
                monitorData.Thresholds.Add(EnThreshold.High, new Value(new ValueID(100d)));
                monitorData.Thresholds.Add(EnThreshold.High_Ok, new Value(new ValueID(100d)));

                for (int i = 0; i < CpuInfo.GetNumCpus(); i++)
                {
                    // Each CPU works on a clone, so setting its ID and formatting its metadata
                    // leave the shared template's ID unchanged for the next iteration.
                    MonitorData perThreadMonitorData = (MonitorData)monitorData.Clone();
                    perThreadMonitorData.ID = new MonitorID(
                        string.Format(CultureInfo.InvariantCulture, PerThreadUtilMonitorIDTemplate, i));
                    string tmpstr;
                    // Name and Description are used as format strings with a one-based CPU number;
                    // for index 0, "Thread {0}" becomes "Thread 1".
                    if (perThreadMonitorData.Metadata.TryGetValue("Name", out tmpstr))
                    {
                        perThreadMonitorData.Metadata["Name"] = string.Format(CultureInfo.InvariantCulture, tmpstr, i + 1);
                    }
                    if (perThreadMonitorData.Metadata.TryGetValue("Description", out tmpstr))
                    {
                        perThreadMonitorData.Metadata["Description"] = string.Format(CultureInfo.InvariantCulture, tmpstr, i + 1);
                    }
                    
                    // The instance name is the zero-based CPU index as text, and the final true
                    // opens the counter read-only.
                    perThreadCpuUtilCounters.Add(new PerformanceCounter("Processor", "% Processor Time", i.ToString(CultureInfo.InvariantCulture), true));

                    this.initializedMonitors.Add(perThreadMonitorData.ID, new MonitorInfo());
                    this.initializedMonitors[perThreadMonitorData.ID].MonitorDescriptor = perThreadMonitorData;
                    
                    // The lambda does not capture i. It unboxes the index from its argument, which
                    // comes from DelegateArgs.
                    this.initializedMonitors[perThreadMonitorData.ID].ReadDelegate = (object args) =>
                        {
                            int? cpuNum = args as int?;
                            return new ValueID(this.perThreadCpuUtilCounters[cpuNum.Value].NextValue());
                        };
                    // Boxing i here stores a separate copy for each monitor, so every entry keeps
                    // its own CPU index after the loop moves on.
                    this.initializedMonitors[perThreadMonitorData.ID].DelegateArgs = i;

                    // Takes an initial sample. Rate counters such as "% Processor Time" need two
                    // samples, so the first NextValue typically returns 0 and primes later reads.
                    this.initializedMonitors[perThreadMonitorData.ID].CurrentValue
                        = this.initializedMonitors[perThreadMonitorData.ID].ReadDelegate(
                                initializedMonitors[perThreadMonitorData.ID].DelegateArgs);

                    // The ID is recorded only after its entry exists, so the rollback removes
                    // exactly what was added.
                    cpuMonitors.Add(perThreadMonitorData.ID);
                }
            }
            catch (Exception e)
            {
                Logger.TraceError("Error initializing Per-Core CPU Utilization Monitors: {0}", e.ToString());

                foreach (var monID in cpuMonitors)
                {
                    this.initializedMonitors.Remove(monID);
                }
            }
        }
        /// <summary>
        /// Registers a used-memory monitor, computed as total physical megabytes minus available
        /// megabytes.
        /// </summary>
        private void InitializeMemoryUtilizationMonitor()
        {
            MonitorID monitorName = new MonitorID("MemoryUtilizationMonitor");
            try
            {
                this.memUtilCounter = new PerformanceCounter("Memory", "Available MBytes", true);
                totalAvailableMemory =
                    WmiQuery.GetPropertyValue<double>("Win32_ComputerSystem", "TotalPhysicalMemory");
                // Converts bytes to megabytes to match the "Available MBytes" counter; for
                // example, 8589934592 bytes becomes 8192.
                totalAvailableMemory = totalAvailableMemory / 1024 / 1024;

                MonitorData monitorData 
                    = this.monitorConfigurator.GetMonitorData(monitorName);
                if (monitorData == null)
                {
                    Logger.TraceWarn("No monitor metadata found for the Memory utilization monitor.");
                    monitorData = new MonitorData();

                    monitorData.ID = monitorName;
                    monitorData.Category = new Category("Memory");
                    monitorData.Metadata = new Dictionary<string, string>();
                }

                // Max and the High thresholds follow the machine's physical memory rather than a
                // fixed percentage.
                monitorData.Max = new Value(new ValueID(totalAvailableMemory));
                monitorData.Min = new Value(new ValueID(0));

                monitorData.Thresholds = new Dictionary<EnThreshold, IValue>();
                monitorData.Thresholds.Add(EnThreshold.Low, new Value(new ValueID(0d)));
                monitorData.Thresholds.Add(EnThreshold.Low_Ok, new Value(new ValueID(0d)));
                monitorData.Thresholds.Add(EnThreshold.High, new Value(new ValueID(totalAvailableMemory)));
                monitorData.Thresholds.Add(EnThreshold.High_Ok, new Value(new ValueID(totalAvailableMemory)));
                
                // A trial read checks that the counter and the WMI total agree. If the reading's
                // Normalized value is negative, the exception sends control to the catch, and the
                // monitor is never registered.
                ValueID currentValue = this.MemoryUtilReadDelegate(null);
                if (currentValue.Normalized < 0)
                {
                    throw new InvalidOperationException("Memory utilization number does not match with retrieved total physical memory measurement.");
                }

                this.initializedMonitors.Add(monitorData.ID, new MonitorInfo());
                this.initializedMonitors[monitorData.ID].MonitorDescriptor = monitorData;
                this.initializedMonitors[monitorData.ID].CurrentValue = currentValue;
                // No DelegateArgs is set because MemoryUtilReadDelegate ignores its argument.
                this.initializedMonitors[monitorData.ID].ReadDelegate = this.MemoryUtilReadDelegate;
            }
            catch (Exception e)
            {
                // swallow exception; we won't support this monitor.
                Logger.TraceError("Error initializing Memory Utilization Monitor: {0}", e.ToString());
                // After a failure the counter field is cleared and any entry under this ID is
                // removed.
                this.memUtilCounter = null;
                if ((this.initializedMonitors != null) && (monitorName != null))
                {
                    this.initializedMonitors.Remove(monitorName);
                }
            }
        }

        /// <summary>
        /// Uses the "_Total" instance, a single figure across all processors.
        /// </summary>
        private void InitializeCpuUtilizationMonitor()
        {
            MonitorID monitorName = new MonitorID("CpuUtilizationMonitor");
            try
            {
                this.cpuUtilCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total", true);
                if (this.cpuUtilCounter != null)
                {
                    // we have a CPU counter; initialize the CPU Monitor
                    MonitorData monitorData 
                        = this.monitorConfigurator.GetMonitorData(monitorName);
                    if (monitorData == null)
                    {
                        Logger.TraceWarn("No monitor metadata found for the CPU utilization monitor.");
                        monitorData = new MonitorData();

                        monitorData.ID = monitorName;
                        monitorData.Category = new Category("Processor");
                        monitorData.Metadata = new Dictionary<string, string>();
                    }

                    monitorData.Max = new Value(new ValueID(100d));
                    monitorData.Min = new Value(new ValueID(0d));

                    monitorData.Thresholds = new Dictionary<EnThreshold, IValue>();
                    monitorData.Thresholds.Add(EnThreshold.Low, new Value(new ValueID(0d)));
                    monitorData.Thresholds.Add(EnThreshold.Low_Ok, new Value(new ValueID(0d)));
                    monitorData.Thresholds.Add(EnThreshold.High, new Value(new ValueID(100d)));
                    monitorData.Thresholds.Add(EnThreshold.High_Ok, new Value(new ValueID(100d)));

                    // An initial sample primes the rate counter in the same way as the per-CPU
                    // monitors.
                    ValueID currentValue = this.CpuUtilReadDelegate(null);

                    this.initializedMonitors.Add(monitorData.ID, new MonitorInfo());
                    this.initializedMonitors[monitorData.ID].MonitorDescriptor = monitorData;
                    this.initializedMonitors[monitorData.ID].CurrentValue = currentValue;
                    this.initializedMonitors[monitorData.ID].ReadDelegate = this.CpuUtilReadDelegate;
                }
            }
            catch (Exception e)
            {
                // swallow exception; we won't support this monitor.
                Logger.TraceError("Error initializing CPU Utilization Monitor: {0}", e.ToString());
                this.cpuUtilCounter = null;
                if ((this.initializedMonitors != null) && (monitorName != null))
                {
                    this.initializedMonitors.Remove(monitorName);
                }
            }
        }

        /// <summary>
        /// Returns the available monitors.
        /// </summary>
        public IDictionary<IMonitor, ValueID> AvailableMonitors
        {
            get
            {
                IDictionary<IMonitor, ValueID> avlMonitors;
                lock (this.syncLock)
                {
                    // The copy is built under the lock and wrapped read-only, so callers can
                    // enumerate it while reads continue. Its values are the last readings, not
                    // fresh samples.
                    avlMonitors = new ReadOnlyDictionary<IMonitor, ValueID>(this.initializedMonitors.ToDictionary(
                        u => u.Value.MonitorDescriptor, v => v.Value.CurrentValue));
                }
                return avlMonitors;
            }
        }

        /// <summary>
        /// Reads the Memory Utilization counter.
        /// </summary>
        private ValueID MemoryUtilReadDelegate(object args)
        {
            // For example, a total of 8192 MB with 3072 MB available gives 5120 MB used.
            return new ValueID(totalAvailableMemory - memUtilCounter.NextValue());
        }

        /// <summary>
        /// Reads the CPU Utilization counter.
        /// </summary>
        private ValueID CpuUtilReadDelegate(object args)
        {
            return new ValueID(cpuUtilCounter.NextValue());
        }


        /// <summary>
        /// Notification by the Monitoring Service that no subscribers are 
        /// interested in this implementation's values, and that it should
        /// reduce it's sampling frequency or go to sleep until the provider
        /// indicates that the implementation should be resumed.
        /// </summary>
        public void NotifyMonitorImplSuspend()
        {
            // nothing to do here (we are polling with quite a small overhead)
        }

        /// <summary>
        /// Notification by the Monitoring Manager that some subscribers are 
        /// interested in this implementation's values, and that it should
        /// increase her sampling frequency.
        /// </summary>
        public void NotifyMonitorImplResume()
        {
            // nothing to do here (we are polling with quite a small overhead)
        }

        /// <summary>
        /// Read the specified value, and return it's current value.
        /// </summary>
        public bool ReadMonitorValue(IList<MonitorID> monitors, MonitoringImplReadResponse readCallback)
        {
            if (readCallback == null)
            {
                throw new ArgumentNullException("callback");
            }
            if (monitors == null)
            {
                throw new ArgumentNullException("monitors");
            }
            if (monitors.Count == 0)
            {
                throw new ArgumentException("Monitors list should not be empty.", "monitors");
            }

            // Becomes false if any requested monitor is unknown or its read throws. The remaining
            // monitors are still read and reported.
            bool result = true;
            Dictionary<MonitorID, ValueID> readValues = 
                new Dictionary<MonitorID, ValueID>();

            // Reads are serialized with Initialize and AvailableMonitors so that counters and
            // CurrentValue are not accessed concurrently.
            lock (this.syncLock)
            {
                foreach (var monitor in monitors)
                {
                    MonitorInfo monitorInfo;
                    if (this.initializedMonitors.TryGetValue(monitor, out monitorInfo))
                    {
                        try
                        {
                            // Storing the fresh value means AvailableMonitors reports it as well.
                            ValueID currentValue = monitorInfo.ReadDelegate(monitorInfo.DelegateArgs);
                            monitorInfo.CurrentValue = currentValue;

                            // If an ID is listed twice, it is read twice. The second Add then
                            // throws, the catch sets the result to false, and only the first value
                            // reaches the callback.
                            readValues.Add(monitor, currentValue);
                        }
                        catch (Exception e)
                        {
                            Logger.TraceError("Could not read monitor {0}, an exception was thrown: {1}",
                                monitor.ToString(), e.ToString());
                            result = false;
                        }
                    }
                    else
                    {
                        Logger.TraceError("Could not read requested monitor {0}; that monitor is not serviced by this ({1}) implementation.", monitor.ToString(), this.ToString());
                        result = false;
                    }
                }
            }

            // The callback runs after the lock is released, so slow callback code does not block
            // other readers. Only monitors read without error are reported.
            foreach (var read in readValues)
            {
                readCallback(this, read.Key, read.Value);
            }


            return result;
        }
    }
}
