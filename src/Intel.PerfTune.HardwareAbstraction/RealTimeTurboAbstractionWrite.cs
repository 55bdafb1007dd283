using System.Diagnostics.CodeAnalysis;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.DriverWrappers;
using Intel.Utilities;

namespace Intel.PerfTune.HardwareAbstraction
{
    /// <summary>
    /// Realtime turbo hardware abstraction constants
    /// </summary>
    internal static class RealTimeTurboAbstractionConstants
    {
        /// <summary>
        /// IO data width
        /// </summary>
        public const uint DataWidth = 8;

        #region Realtime Turbo Hardware Status
        /// <summary>
        /// The status is read from hardware at most once per process. After the first attempt,
        /// whether it succeeded or failed, the cached flag is returned.
        /// </summary>
        private static bool cacheComplete = false;
        private static bool rtTurboEnabled = false;

        /// <summary>
        /// Check the realtime turbo override status (status disabled -  0xFF)
        /// </summary>
        private static void CacheRealTimeTurboStatus()
        {
            if (!cacheComplete)
            {
                try
                {
                    IChipsetIoControl io = IoC.Resolve<IChipsetIoControl>();
                    // Read the realtime turbo status, if the value is 0xFF then realtime turbo is disabled. Otherwise it's enabled.
                    uint status = io.ReadMchbarOffset(MchBarOffset.RealTimeTurbo, DataWidth);
                    // Only exactly 0xFF counts as disabled; every other value, 0 included, marks
                    // real-time turbo as enabled.
                    if (status != (uint)0xFF)
                        rtTurboEnabled = true;
                }
                catch (System.Exception ex)
                {
                    Instrumentation.LoggerBase<Instrumentation.Core.Logger>.TraceWarn("Failed to read the real-time turbo turbo override status.");
                    Instrumentation.LoggerBase<Instrumentation.Core.Logger>.TraceWarn(ex.ToString());
                    // A failed read is treated as disabled.
                    rtTurboEnabled = false;
                }
                // Set on both the success and failure paths, so a failed read is never retried and
                // the platform stays reported as disabled.
                cacheComplete = true;
            }
        }

        /// <summary>
        /// Returns whether realtime turbo is enabled on the platform
        /// </summary>
        public static bool RealTimeTurboEnabled
        {
            get
            {
                // The first access performs the hardware read; later accesses return the cached
                // flag.
                CacheRealTimeTurboStatus();
                return rtTurboEnabled;
            }
        }
        #endregion

    }

    /// <summary>
    /// Write command message class for writing to realtime turbo hardware
    /// </summary>
    public class RealTimeTurboAbstractionWrite : BaseHardwareCommandMessage, IHardwareCommandMessage, IHardwareCommandProcessor
    {
        /// <summary>
        /// Stored unmasked; no narrowing to DataWidth is applied before the write.
        /// </summary>
        uint writeValue;

        /// <summary>
        /// Write command message constructor
        /// </summary>
        /// <param name="Value">value to write</param>
        /// <param name="cmdResponse">command response interface</param>
        /// <param name="exceptionContext">exception context</param>
        /// <returns>write message instance</returns>
        public RealTimeTurboAbstractionWrite(uint Value, HardwareCommandResponse cmdResponse, object exceptionContext)
            : base(exceptionContext)
        {
            Id = EventIdGenerator.GenerateEventId();
            writeValue = Value;
            m_ResponseMethod = cmdResponse;
            m_DeviceReady = true; // there is no initialization required for this command handler
        }

        /// <summary>
        /// Write command message.
        /// </summary>
        void IHardwareCommandProcessor.ProcessHardwareCommand()
        {
            ErrorTypes errorcode = ErrorTypes.None;
            System.IComparable returndata = null;
            System.Exception returnEx = null;
            try
            {
                // Resolve the IO interface
                IChipsetIoControl io = IoC.Resolve<IChipsetIoControl>();
                // Check if the device is instantiated.
                if (m_DeviceReady)
                {
                    // Any driver failure is caught below and reported as UnexpectedError, with
                    // returndata false.
                    io.WriteMchbarOffset(MchBarOffset.RealTimeTurbo, writeValue, RealTimeTurboAbstractionConstants.DataWidth);
                }
                else
                {
                    errorcode = ErrorTypes.DeviceNotReady;
                    returnEx = new CommonDefs.HardwareException("Real-time turbo abstraction write device not ready");
                }
            }
            catch (System.Exception ex)
            {
                errorcode = ErrorTypes.UnexpectedError;
                returnEx = new CommonDefs.HardwareException("Unexpected error in Real-time turbo abstraction write command message", ex);
            }

            // Checks for write success/failure. Write success is determined when the error code is None.
            returndata = (errorcode == ErrorTypes.None);
            // Sent on every path; returndata is a bool here, never null, unlike the memory-mapped
            // write.
            HardwareAbstraction.HardwareCommandProcessor.RespondWithContextSwitch(
                m_ResponseMethod,
                this,
                m_MessageId.Value,
                errorcode,
                returndata,
                returnEx);
        }

    }

}
