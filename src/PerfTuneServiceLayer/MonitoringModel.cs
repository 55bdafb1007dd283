/*
 * Builds a list of monitor descriptions from the service's monitors plus two locally measured
 * ones: CPU from GetSystemTimes, and used memory from a perfmon counter. A background thread keeps
 * their values current. GetAvailableMonitors builds the list once under a lock and caches it.
 * RunThread maps each entry by Id and, once a second, pushes fresh service values and the two
 * local readings into those same BasicMonitor objects through UpdateValue. Start launches the
 * thread, and Stop clears the running flag and joins it; when a poll fails and OnLostConnection
 * has a handler, polling ends and the event is raised on a separate thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Intel.PerfTune.RemotingBoundary2;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;
using PerfTuneCommon.Interfaces;
using System.Diagnostics;
using System.Threading;

namespace PerfTuneServiceLayer
{
    public class MonitoringModel : IMonitoringModel
    {
        /// <summary>
        /// Ids of the two locally measured monitors; RunThread looks them up in its Id map to
        /// decide whether to refresh them, and they share that map's keys with service monitor Ids.
        /// </summary>
        private const string CPUPerfmonMonitor = "CPUPerfmonMonitor";
        private const string MemoryPerfmonMonitor = "MemoryPerfmonMonitor";

        /// <summary>
        /// Cumulative idle and kernel-plus-user times, in FILETIME 100-nanosecond ticks, from the
        /// last reading GetCpuUsage accepted; both start at zero, so the first reading averages
        /// usage since the system started.
        /// </summary>
        private ulong lastIdleTime;
        private ulong lastSystemTime;

        /// <summary>
        /// Win32 call returning cumulative idle, kernel and user time summed over all processors;
        /// kernel time already includes idle time, which GetCpuUsage relies on.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1414:MarkBooleanPInvokeArgumentsWithMarshalAs")]
        static extern bool GetSystemTimes(out System.Runtime.InteropServices.ComTypes.FILETIME lpIdleTime, out System.Runtime.InteropServices.ComTypes.FILETIME lpKernelTime, out System.Runtime.InteropServices.ComTypes.FILETIME lpUserTime);
      
        private static int GetIdleTime()
        {
            System.Runtime.InteropServices.ComTypes.FILETIME idleTime;
            System.Runtime.InteropServices.ComTypes.FILETIME kernelTime;
            System.Runtime.InteropServices.ComTypes.FILETIME userTime;
            GetSystemTimes(out idleTime, out kernelTime, out userTime);

            unchecked
            {
                ulong millis = (((ulong)idleTime.dwHighDateTime << 32) + (uint)idleTime.dwLowDateTime) / 10000;
                return (int)millis;
            }
        }

        /// <summary>
        /// Joins the two 32-bit halves into one 64-bit tick count; the low half is cast to uint
        /// first because the field is a signed int, and a low word with its top bit set would
        /// otherwise sign-extend and overwrite the high bits.
        /// </summary>
        public ulong ConvertFileTime(System.Runtime.InteropServices.ComTypes.FILETIME fileTime)
        {
            return ((ulong)fileTime.dwHighDateTime << 32) + (uint)fileTime.dwLowDateTime;
        }
      
        /// <summary>
        /// Returns the percentage of non-idle time since the previous accepted reading; because
        /// kernel time contains idle time, busy time is (kernel + user) minus idle, e.g. idle
        /// advancing 300 ticks while the total advances 1000 gives (1000 - 300) / 1000 * 100 = 70,
        /// and any exception yields 0.
        /// </summary>
        private decimal GetCpuUsage()
        {
            try
            {
                GetSystemTimes(out System.Runtime.InteropServices.ComTypes.FILETIME idleTime, out System.Runtime.InteropServices.ComTypes.FILETIME kernelTime, out System.Runtime.InteropServices.ComTypes.FILETIME userTime);
                unchecked
                {
                    ulong idle = ConvertFileTime(idleTime);
                    ulong user = ConvertFileTime(userTime);
                    ulong kernel = ConvertFileTime(kernelTime);

                    ulong system = kernel + user;

                    ulong idleDifference = idle - lastIdleTime;
                    ulong systemDifference = system - lastSystemTime;

                    // Zero elapsed time would divide by zero, and idle exceeding the total cannot
                    // give a valid percentage; both return 0 and leave the baseline unchanged, so
                    // the next call measures from the older reading.
                    if (idleDifference > systemDifference || systemDifference == 0)
                    {
                        return 0;
                    }
                    
                    // The divisor is cast to decimal so the fraction survives; in ulong arithmetic
                    // anything below 100 percent would become 0.
                    decimal cpuUsage = (systemDifference - idleDifference) / (decimal)systemDifference * 100;
                 
                    lastIdleTime = idle;
                    lastSystemTime = system;

                    return cpuUsage;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Takes the monitoring interface from the service singleton; the monitor definitions and
        /// every poll come through this one reference.
        /// </summary>
        public MonitoringModel()
        {
            this.perfTuneMonitoring = PerfTuneService.Instance().Monitoring;
            Error.Check(this.perfTuneMonitoring != null, "Monitoring instance was null");

            if (this.OnMonitorDataChanged != null)
            {
                this.OnMonitorDataChanged(this, new MonitorDataEventArgs());
            }
        }
        /// <summary>
        /// Raised at most once per polling thread, from a thread started for it, when a poll
        /// throws.
        /// </summary>
        public event Action OnLostConnection;

        public event MonitorDataChangedHandler OnMonitorDataChanged;
        
        IMonitoring perfTuneMonitoring;

        /// <summary>
        /// Memory\Available MBytes counter, created by SetupPerfmonCounters on the polling thread
        /// and null until then.
        /// </summary>
        PerformanceCounter memoryCounter;

        /// <summary>
        /// Cached monitor list, null until the first GetAvailableMonitors call; every caller gets
        /// this same instance, and the polling thread updates its BasicMonitor objects in place.
        /// </summary>
        List<BasicMonitor> monitors;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public List<BasicMonitor> GetAvailableMonitors()
        {
            try
            {
                // Locking makes concurrent first calls build the list only once.
                lock (this)
                {
                    if (this.monitors == null)
                    {
                        monitors = new List<BasicMonitor>();

                        Error.Check(this.perfTuneMonitoring.Monitors != null, "Monitors on perftunemonitoring was null");

                        // The two local monitors are added before the loop, so they head the list
                        // ahead of the service monitors.
                        if (GetCPUMonitor() != null)
                        {
                            monitors.Add(GetCPUMonitor());    
                        }

                        if (GetMemoryMonitor() != null)
                        {
                            monitors.Add(GetMemoryMonitor());
                        }

                        foreach (IMonitor currentMonitor in this.perfTuneMonitoring.Monitors)
                        {
                            if (currentMonitor == null)
                            {
                                Logging.LogError("Null monitor in list");
                                continue;
                            }

                            //edge case to handle 2600 where on a fresh install of the software
                            //we don't display voltage monitors
                            if (currentMonitor.Metadata == null)
                            {
                                Logging.LogError("Metadata is null on monitor: " + currentMonitor.ID.ToString());
                                continue;
                            }
                            // These three voltage monitors are left out; values the service still
                            // returns for them find no entry in RunThread's map and are dropped.
                            if (currentMonitor.ID.ToString() == "IOH_VOLTAGE_MONITOR" ||
                                currentMonitor.ID.ToString() == "PCH_VOLTAGE_MONITOR" ||
                                currentMonitor.ID.ToString() == "MEMORY_VOLTAGE_MONITOR")   
                            {
                                Logging.LogError("Skipping monitor init for monitor: " + currentMonitor.ID.ToString());
                                continue;
                            }

                            Error.Check(currentMonitor.ID != null, "Id is null");
                            Error.Check(currentMonitor.Min != null,"Min is null: " + currentMonitor.ID.ToString());
                            Error.Check(currentMonitor.Max != null, "Max is null: " + currentMonitor.ID.ToString());
                            

                            BasicMonitor bmon = new BasicMonitor();
                            bmon.Id = currentMonitor.ID.ToString();
                            if (currentMonitor.Metadata != null)
                            {	
                                // A null name falls back to the Id and null units to an empty
                                // string, while FormatString is copied as is, null included.
                                bmon.DisplayName = currentMonitor.Metadata["Name"] ?? bmon.Id;
                                bmon.Units = currentMonitor.Metadata["Units"] ?? string.Empty;
                                bmon.FormatString = currentMonitor.Metadata["FormatString"];
                            }
                            else
                            {
                                bmon.FormatString = "{0}";
                            }
                        
                            // Null range limits become 0.
                            bmon.Minimum = currentMonitor.Min.Operand ?? 0;
                            bmon.Maximum = currentMonitor.Max.Operand ?? 0;

                            if (currentMonitor.Thresholds != null)
                            {
                                foreach (EnThreshold e in currentMonitor.Thresholds.Keys)
                                {
                                    IValue currentThreshold = currentMonitor.Thresholds[e];
                                    if (currentThreshold == null)
                                    {
                                        continue;
                                    }
                                    // Thresholds without a value are skipped, so that property is
                                    // not set from the service.
                                    if (!currentThreshold.Operand.HasValue)
                                    {
                                        continue;
                                    }
                                    // Each threshold kind fills its own property; any other key
                                    // moves on to the next one.
                                    switch (e)
                                    {
                                        case EnThreshold.HighWarn:
                                            bmon.HighWarningThreshold = currentThreshold.Operand ?? 0;
                                            break;
                                        case EnThreshold.HighDanger:
                                            bmon.HighDangerThreshold = currentThreshold.Operand ?? 0;
                                            break;
                                        case EnThreshold.LowWarn:
                                            bmon.LowWarningThreshold = currentThreshold.Operand ?? 0;
                                            break;
                                        case EnThreshold.LowDanger:
                                            bmon.LowDangerThreshold = currentThreshold.Operand ?? 0;
                                            break;
                                        default:
                                            continue;
                                    }
                                }
                            }
                            else
                            {
                                // With no threshold table, warning and danger levels sit on the
                                // range ends, e.g. Min 0 and Max 1.5 give low thresholds of 0 and
                                // high thresholds of 1.5.
                                Logging.LogError("No thresholds found for monitor: " + bmon.Id);
                                bmon.HighDangerThreshold = bmon.Maximum;
                                bmon.HighWarningThreshold = bmon.Maximum;
                                bmon.LowDangerThreshold = bmon.Minimum;
                                bmon.LowWarningThreshold = bmon.Minimum;
                            }

                            this.monitors.Add(bmon);
                        }
                    }
                }

                // Exceptions are logged and rethrown, so callers, including RunThread at start-up,
                // still receive them.
                return this.monitors;
            }
            catch (Exception e)
            {
                Logging.LogException(e, "Exception occurred getting available monitors");
                throw;
            }
        }

        public List<MonitorData> GetMonitorData(List<string> monitorIds)
        {
            List<MonitorData> ret_val = new List<MonitorData>();

            return ret_val;
        }

        public MonitorData GetMonitorData(string monitorId)
        {
            return default(MonitorData);
        }

        /// <summary>
        /// Set by Start and cleared by Stop; Start refuses only when this is non-null and
        /// isThreadRunning is true.
        /// </summary>
        System.Threading.Thread pollingThread;
        
        public void Start()
        {
            lock (this)
            {
                // A thread that stopped itself after a failed poll has already cleared
                // isThreadRunning, so Start then launches a fresh one.
                if (this.pollingThread != null && this.isThreadRunning)
                {
                    return;
                }

                this.isThreadRunning = true;
                this.pollingThread = new System.Threading.Thread(RunThread);
                this.pollingThread.Start();
            }
        }

        /// <summary>
        /// Clears the flag the loop checks and waits for the thread to finish its current pass,
        /// which can include a one-second sleep.
        /// </summary>
        public void Stop()
        {
            if (!this.isThreadRunning)
            {
                return;
            }
            if (this.pollingThread == null)
            {
                return;
            }
            this.isThreadRunning = false;
            this.pollingThread.Join();
            this.pollingThread = null;
        }

        /// <summary>
        /// Runs the Windows lodctr tool with /r, which rebuilds the performance counter settings,
        /// in a hidden window and waits at most five seconds; a process still running after that is
        /// left running, and failures are only logged.
        /// </summary>
        private void AttemptRestorePerfmon()
        {
            try
            {
                using (System.Diagnostics.Process lodctrProcess = new System.Diagnostics.Process())
                {
                    lodctrProcess.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    lodctrProcess.StartInfo.FileName = "lodctr";
                    lodctrProcess.StartInfo.Arguments = "/r";
                    lodctrProcess.Start();
                    lodctrProcess.WaitForExit(5000);
                }
            }
            catch (Exception e)
            {
                Logging.LogException(e);
            }
        }

        /// <summary>
        /// Loop condition for RunThread: Start sets it, and Stop or the thread itself after a
        /// failed poll clears it.
        /// </summary>
        private bool isThreadRunning;

        /// <summary>
        /// Creates the available-memory counter; if that throws, it repairs perfmon through
        /// AttemptRestorePerfmon and tries once more, returning false only when both attempts fail.
        /// </summary>
        private bool SetupPerfmonCounters()
        {
            try
            {
                this.memoryCounter = new PerformanceCounter("Memory", "Available MBytes");
            }
            catch (Exception e)
            {
                Logging.LogException(e, "Exception initialization cpu counter");
                try
                {
                    AttemptRestorePerfmon();
                    this.memoryCounter = new PerformanceCounter("Memory", "Available MBytes");
                }
                catch (Exception e2)
                {
                    Logging.LogException(e2, "Attempt to re-iniitalize perfcounter monitor failed");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Fixed 0-100 percent monitor with its thresholds at the range ends.
        /// </summary>
        private BasicMonitor GetCPUMonitor()
        {
           return new BasicMonitor()
            {
                Id = CPUPerfmonMonitor,
                LowDangerThreshold = 0,
                LowWarningThreshold = 0,
                HighDangerThreshold = 100,
                HighWarningThreshold = 100,
                DisplayName = "CPU Utilization",
                Units = "%",
                Minimum = 0,
                Maximum = 100,
                FormatString = "0"
            };
        }

        /// <summary>
        /// Total physical memory in MB, read lazily by GetMemoryMonitor and cached, with zero
        /// meaning not yet read; RunThread subtracts the available-memory reading from it to report
        /// memory in use.
        /// </summary>
        decimal availableSystemMemory = 0;
        private BasicMonitor GetMemoryMonitor()
        {
            BasicMonitor bmon = new BasicMonitor();
            bmon.Id = MemoryPerfmonMonitor;
            bmon.LowDangerThreshold = 0;
            bmon.LowWarningThreshold = 0;
            bmon.DisplayName = "Memory Utilization";
            bmon.Units = " MB";
            bmon.Minimum = 0;
            bmon.FormatString = "0";

            if (this.availableSystemMemory == 0)
            {
                Microsoft.VisualBasic.Devices.ComputerInfo info = new Microsoft.VisualBasic.Devices.ComputerInfo();
                // Integer division drops the remainder, e.g. 17,179,869,184 bytes / 1024 / 1024 =
                // 16384 MB.
                this.availableSystemMemory = (decimal)(info.TotalPhysicalMemory / 1024 / 1024); //bytes to MB  
            }

            // The high thresholds and the maximum equal total memory, so the monitor spans zero to
            // all of RAM.
            bmon.HighDangerThreshold = this.availableSystemMemory;
            bmon.HighWarningThreshold = this.availableSystemMemory;

             bmon.Maximum = this.availableSystemMemory;
            return bmon;
        }

        /// <summary>
        /// Body of the polling thread; it runs until isThreadRunning is cleared, or until a poll
        /// fails while OnLostConnection has a handler.
        /// </summary>
        private void RunThread()
        {
            bool perfmonCPUIsWorking = true;
            bool perfmonMemoryIsWorking = true;
            // If the memory counter can't be created, both local monitors go unrefreshed, CPU
            // included, even though the CPU reading doesn't use the counter.
            if (!SetupPerfmonCounters())
            {
                perfmonCPUIsWorking = false;
                perfmonMemoryIsWorking = false;
            }
            IList<MonitorID> monitorsToQuery = new List<MonitorID>();

            Dictionary<string, BasicMonitor> monitorDataMap = new Dictionary<string, BasicMonitor>();

            // Keys the cached BasicMonitor objects by Id so each polled value is written straight
            // into the shared instances; Dictionary.Add throws if two of them share an Id.
            List<BasicMonitor> availableMonitors = this.GetAvailableMonitors();
            foreach (BasicMonitor bmon in availableMonitors)
            {
                monitorDataMap.Add(bmon.Id, bmon);
                monitorsToQuery.Add(new MonitorID(bmon.Id));
            }

            List<MonitorID> allMonitors = new List<MonitorID>();
            try
            {
                // Asks for every service monitor, including the three skipped voltage ones; if
                // this throws, polling still proceeds with an empty list.
                allMonitors = (from v in this.perfTuneMonitoring.Monitors
                              select v.ID).ToList();
            }
            catch(Exception e)
            {
                Logging.LogException(e, "Exception getting initial monitors");
            }

            while (this.isThreadRunning)
            {
                // Sleeping before each poll sets a one-second period, so the first values arrive
                // about a second after start.
                System.Threading.Thread.Sleep(1000);
                try
                {
                    MonitorEventArgs monitorData = this.perfTuneMonitoring.GetMonitorValues(allMonitors);
                    Error.Check(monitorData != null);

                    foreach (MonitorID mid in monitorData.Values.Keys)
                    {
                        Error.Check(mid != null);

                        IValue value = monitorData.Values[mid];

                        Error.Check(value != null);
                        // Values whose Id has no BasicMonitor are ignored, and a null operand is
                        // written as 0.
                        if (monitorDataMap.ContainsKey(mid.ToString()))
                        {
                            BasicMonitor monitor = monitorDataMap[mid.ToString()];
                            if (monitor != null && monitorDataMap.ContainsKey(mid.ToString()))
                            {
                                monitor.UpdateValue(value.Operand ?? 0);
                            }
                        }
                    }

                    // The local monitors are refreshed after the service values, each behind its
                    // own flag, so a failure disables only that monitor for the rest of this
                    // thread's life.
                    if (monitorDataMap.ContainsKey(CPUPerfmonMonitor))
                    {
                        try
                        {
                            if (perfmonCPUIsWorking)
                            {
                                decimal cpu = this.GetCpuUsage();
                                monitorDataMap[CPUPerfmonMonitor].UpdateValue(cpu);
                            }
                        }
                        catch (Exception e)
                        {
                            perfmonCPUIsWorking = false;
                            Logging.LogException(e, "Exception querying CPUCounter");
                        }
                    }
                    if (monitorDataMap.ContainsKey(MemoryPerfmonMonitor))
                    {
                        try
                        {
                            if (perfmonMemoryIsWorking)
                            {
                                // Used memory is total MB minus available MB, e.g. 16384 - 4096 =
                                // 12288.
                                double memory = (double)availableSystemMemory - memoryCounter.NextValue();
                                monitorDataMap[MemoryPerfmonMonitor].UpdateValue((decimal)memory);
                            }
                        }
                        catch (Exception e)
                        {
                            perfmonMemoryIsWorking = false;
                            Logging.LogException(e, "Exception querying Memory Counter");
                        }
                    }
                }
                //we cannot tell a failure by the message type, it's always a MonitorCommunicationException. 
                catch (Exception e)
                {
                    // Without a handler the loop keeps retrying every second; with one, the thread
                    // clears its own running flag, raises the event on a new thread and exits.
                    Logging.LogException(e, "Exception occurred polling monitors");
                    if (this.OnLostConnection != null)
                    {
                        this.isThreadRunning = false;
                        System.Threading.Thread thread = new Thread(new ThreadStart(() => { OnLostConnection(); }));
                        thread.Start();
                        break;
                    }
                }
            }
        }
    }
}
