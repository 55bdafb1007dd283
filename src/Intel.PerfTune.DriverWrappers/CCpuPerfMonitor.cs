using System;
using Intel.PerfTune.Instrumentation.Core;
using ChipsetAccessLib;

namespace Intel.PerfTune.DriverWrappers
{
    /// <summary>
    /// Wrapper object to encapsulate the CPU performance monitor object.
    /// </summary>
    public class CCpuPerfMonitor : ICpuPerfMonitor
    {
        #region [Fields]

        /// <summary>
        /// The ChipsetAccessLib library object being wrapped.
        /// </summary>
        private ChipsetAccessLib.ICpuPerfMonitor cpuPerfMonitor = null;
        /// <summary>
        /// Every call into the COM object takes this one lock, so at most one call per wrapper runs
        /// at a time.
        /// </summary>
        private object synchLock = new object();

        #endregion

        #region [Constructor]

        /// <summary>
        /// Constructor the class wraps the COM object for some hardware.
        /// </summary>
        public CCpuPerfMonitor()
        {
            // A creation failure is logged and rethrown, so no wrapper without a COM object is
            // ever returned.
            try
            {
                cpuPerfMonitor = new ChipsetAccessLib.CpuPerfMonitorClass();
            }
            catch (System.Exception e)
            {
                Logger.TraceError("Could not create CPU performance monitoring control COM object.");
                Logger.TraceError(e.ToString());
                throw;
            }
        }

        #endregion

        #region [ICpuPerfMonitor Members]

        /// <summary>
        /// Wraps the ChipsetAccessLib's active core count property.
        /// </summary>
        public System.UInt32 ActiveCoreCount
        {
            get {
                UInt32 coreCount;
                lock (this.synchLock)
                {
                    // The value is copied out under the lock and returned after the lock is
                    // released.
                    coreCount = this.cpuPerfMonitor.ActiveCoreCount;
                }
                return coreCount; 
            }
        }

        /// <summary>
        /// Wraps the ChipsetAccessLib's active logical processor count property.
        /// </summary>
        public System.UInt32 ActiveLogicalProcCount
        {
            get { 
                uint logicalProcCount;
                lock (this.synchLock)
                {
                    logicalProcCount = this.cpuPerfMonitor.ActiveLogicalProcCount;
                }
                return logicalProcCount; 
            }
        }

        /// <summary>
        /// Wraps the ChipsetAccessLib's enabled monitors property.
        /// </summary>
        public CpuMonEnum EnabledMonitors
        {
            get {
                CpuMonEnum monitor;
                lock (this.synchLock)
                {
                    // The casts between the two CpuMonEnum types rely on their members having
                    // matching underlying values.
                    monitor = (CpuMonEnum)this.cpuPerfMonitor.EnabledMonitors;
                }
                return monitor; 
            }
        }

        /// <summary>
        /// Wraps the ChipsetAccessLib's throttle persent property.
        /// </summary>
        public System.Single ThrottlePercent
        {
            get { 
                float throttlePercent;
                lock (this.synchLock)
                {
                    throttlePercent = this.cpuPerfMonitor.ThrottlePercent;
                }
                return throttlePercent; 
            }
        }

        /// <summary>
        /// Wraps the ChipsetAccessLib's TurboBoost frequency property.
        /// </summary>
        public System.UInt64 TurboBoostFrequency
        {
            get
            {
                ulong turboBoostFrequency;

                lock (this.synchLock)
                {
                    turboBoostFrequency = this.cpuPerfMonitor.TurboBoostFrequency;
                }
                return turboBoostFrequency;
            }
        }

        /// <summary>
        /// Wraps the ChipsetAccessLib's ReadCpuThermals method.
        /// </summary>
        /// <returns></returns>
        public Array ReadCpuThermals()
        {
            System.Array thermals;
            lock (this.synchLock)
            {
                // The array from the COM object is returned as is, without copying or conversion.
                thermals = this.cpuPerfMonitor.ReadCpuThermals();
            }
            return thermals;
        }

		 /// <summary>
        /// Wraps the ChipsetAccessLib's graphics frequency property.
        /// </summary>
		public System.UInt64 GraphicsFrequency
        {
            get
            {
                ulong graphFreq;

                lock (this.synchLock)
                {
                    graphFreq = this.cpuPerfMonitor.GraphicsFrequency;
                }
                return graphFreq;
            }
        }

        /// <summary>
        /// Wraps the ChipsetAccessLib's StartMonitor method.
        /// </summary>
        /// <param name="cpuMonType"></param>
        public void StartMonitor(CpuMonEnum cpuMonType)
        {
            lock (this.synchLock)
            {
                this.cpuPerfMonitor.StartMonitor((ChipsetAccessLib.CpuMonEnum)cpuMonType);
            }
        }

        /// <summary>
        /// Wraps the ChipsetAccessLib's StopMonitor method.
        /// </summary>
        public void StopMonitor()
        {
            lock (this.synchLock)
            {
                this.cpuPerfMonitor.StopMonitor();
            }
        }
        #endregion
    }
}
