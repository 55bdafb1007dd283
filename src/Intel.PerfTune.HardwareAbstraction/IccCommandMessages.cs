using System;
using System.Collections.Generic;
using Intel.PerfTune.CommonDefs;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using Intel.PerfTune.DriverWrappers;

namespace Intel.PerfTune.HardwareAbstraction
{

    /// <summary>
    /// Map CommonDefs ClockImplementationType to IccAccess ClockUsage, if one exists.
    /// </summary>
    /// <remarks>
    /// This is to support legacy APIs using the old values, centralized here to localize changes if those values
    /// ever change again.
    /// </remarks>
    internal static class IccClockUsageMapping
    {
        /// <summary>
        /// Map CommonDefs ClockImplementationType to IccAccess ClockUsage, if one exists.
        /// </summary>
        static Dictionary<ClockImplementationType, IccAccess.ClockUsage> usageMapping =
            new Dictionary<ClockImplementationType, IccAccess.ClockUsage>()
            {
                { ClockImplementationType.CPU, IccAccess.ClockUsage.CPU },
            };

        /// <summary>
        /// Indicate whether implementation type maps to an ICC Clock usage.
        /// </summary>
        /// <param name="implementationType">PT clock implementation type</param>
        /// <returns>true iff a mapping exists</returns>
        public static bool ClockUsageAvailable(ClockImplementationType implementationType)
        {
            // Only CPU has a mapping.
            return usageMapping.ContainsKey(implementationType);
        }

        /// <summary>
        /// Get IccAccess type from CommonDefs type.
        /// </summary>
        /// <param name="implementationType">PT clock implementation type</param>
        /// <returns>ICC Clock usage indicator</returns>
        public static IccAccess.ClockUsage GetClockUsage(ClockImplementationType implementationType)
        {
            // Throws KeyNotFoundException for any type without a mapping, so test with
            // ClockUsageAvailable first.
            return usageMapping[implementationType];
        }
    }

    /// <summary>
    /// Command messages used to communicate with the ICC hardware interface
    /// </summary>
    public abstract class BaseIccCommandMessage : BaseHardwareCommandMessage
    {
        /// <summary>
        /// The item ID of the associated setting item.
        /// </summary>
        protected ItemId m_ItemId;

        /// <summary>
        /// The ICC clock control used to interact with the ICC device.
        /// </summary>
        protected IccAccess.IClockControl m_ClockControl;

        #region constructors

        /// <summary>
        /// Create a BaseHardwareCommandMessage instance designated with the specific "context" id.
        /// </summary>
        /// <param name="itemId">PT ItemId of associated setting item</param>
        /// <param name="clkControl">ICC clock usage</param>
        /// <param name="cmdResponse">Response callback</param>
        /// <param name="exceptionContext">Context for MDD exception</param>
        public BaseIccCommandMessage(ItemId itemId, IccAccess.IClockControl clkControl, HardwareCommandResponse cmdResponse, Object exceptionContext)
            : base(exceptionContext)
        {
            m_ClockControl = clkControl;
            // Each message gets a new event id at construction, and that id is reported back with
            // its response.
            this.m_MessageId = EventIdGenerator.GenerateEventId();
            m_ResponseMethod = cmdResponse;
            m_ItemId = itemId;
            // The device starts out marked ready. The subclasses take their DeviceBusy path only
            // when this is false.
            m_DeviceReady = true;
        }

        #endregion constructors
    }

    /// <summary>
    /// Command message used to write ICC hardware values (frequency).
    /// </summary>
    public class IccWriteCommandMessage : BaseIccCommandMessage, IHardwareCommandMessage, IHardwareCommandProcessor
    {
        /// <summary>
        /// Clock setting to send to ICC.
        /// </summary>
        protected float clockSetting;

        #region Constructors

        /// <summary>
        /// Construct command message.
        /// </summary>
        /// <param name="itemId">item id to be written</param>
        /// <param name="clkControl">clock control object to be used to write ICC</param>
        /// <param name="clockSetting">Clock frequency setting in MHz</param>
        /// <param name="cmdResponse">Operation response Callback</param>
        /// <param name="exceptionContext">Context for exception generation</param>
        public IccWriteCommandMessage(ItemId itemId, IccAccess.IClockControl clkControl, float clockSetting,
            HardwareCommandResponse cmdResponse, Object exceptionContext)
            : base(itemId, clkControl, cmdResponse, exceptionContext)
        {
            this.clockSetting = clockSetting;
        } 

        #endregion Constructors

        #region IHardwareCommandProcessor implementation

        /// <summary>
        /// Process the hardware command to write ICC value (frequency).
        /// </summary>
        void IHardwareCommandProcessor.ProcessHardwareCommand()
        {
            // Every path, including exceptions, ends in one RespondWithContextSwitch call below.
            // The response value is a bool, true only when error is None, not the frequency
            // written.
            ErrorTypes error = ErrorTypes.None;
            IComparable value = null;
            Exception exceptionToThrow = null;

            try
            {
                Instrumentation.LoggerBase<Instrumentation.Core.Logger>.Trace("About to change ICC Value");

                if (this.m_DeviceReady)
                {
                    float setting = m_ClockControl.GetCurrentFrequency();
                    Instrumentation.LoggerBase<Instrumentation.Core.Logger>.Trace("Current ICC Frequency acquired: " + setting.ToString());

                    // No write happens when the frequency already matches, and that still counts
                    // as success. The comparison is exact on floats, so 100.0 against 100.00001
                    // still triggers a write.
                    if (setting != clockSetting)
                    {
                        setting = this.clockSetting;
                        Instrumentation.LoggerBase<Instrumentation.Core.Logger>.Trace("Clock setting frequency acquired: " + setting);
                        // SSC mode and percent are read back and passed through unchanged, so only
                        // the frequency changes.
                        IccAccess.SscMode ssc = m_ClockControl.GetCurrentSscMode();
                        Instrumentation.LoggerBase<Instrumentation.Core.Logger>.Trace("SSC Mode Acquired from ICC: " + ssc.ToString());
                        ushort sscPercent = m_ClockControl.GetCurrentSscPercent();
                        Instrumentation.LoggerBase<Instrumentation.Core.Logger>.Trace("SSC Percent Acquired from ICC: " + sscPercent);

                        // Write access is held only around the set call, and the finally releases
                        // it even if the set throws.
                        m_ClockControl.AcquireWriteAccess();

                        Instrumentation.LoggerBase<Instrumentation.Core.Logger>.Trace("Clock Control Write Access Acquired from ICC");

                        try
                        {
                            m_ClockControl.SetCurentSettings(setting, ssc, sscPercent);
                            Instrumentation.LoggerBase<Instrumentation.Core.Logger>.Trace("Done setting current settings");
                        }
                        finally
                        {
                            m_ClockControl.ReleaseWriteAccess();
                        }
                    }
                    else
                    {
                        // This is logged at error level, yet the outcome is reported as success.
                        Instrumentation.LoggerBase<Instrumentation.Core.Logger>.TraceError("Not changing ICC value since proposed value is same as current value");
                    }
                }
                else
                {
                    // The not-ready case is reported as DeviceBusy with its own exception, rather
                    // than as General_Exception.
                    error = ErrorTypes.DeviceBusy;
                    exceptionToThrow = new CommonDefs.HardwareException("ICC write command device not ready.");
                }
            }
            catch(Exception ex)
            {
                Instrumentation.LoggerBase<Instrumentation.Core.Logger>.TraceError("Exception occurred in ICC Abstraction: " + ex.ToString());

                // Any exception from the clock control, including from acquiring write access, is
                // wrapped and reported as General_Exception. It is not thrown to the processor
                // loop.
                error = ErrorTypes.General_Exception;
                exceptionToThrow = new CommonDefs.HardwareException("Unexpected error in ICC write command", ex);
            }

            // Prepare our response result to transfer back to the "value requestor:" (success or failure, whatever)
            value = (error == ErrorTypes.None);
            
            // Response result:
            HardwareCommandProcessor.RespondWithContextSwitch(m_ResponseMethod, this, m_MessageId.Value, error, value, exceptionToThrow);
        } 
        #endregion
    } //class IccWriteCommandMessage

    /// <summary>
    /// Command message used to read ICC hardware values (frequency).
    /// </summary>
    public class IccReadCommandMessage : BaseIccCommandMessage, IHardwareCommandMessage, IHardwareCommandProcessor
    {
        #region constructors

        /// <summary>
        /// Construct read message instance.
        /// </summary>
        /// <param name="itemId">item to be read</param>
        /// <param name="clkControl">Clock control object used to read ICC data</param>
        /// <param name="cmdResponse">response callback</param>
        /// <param name="exceptionContext">context for MDD exception</param>
        public IccReadCommandMessage(ItemId itemId, IccAccess.IClockControl clkControl, HardwareCommandResponse cmdResponse, Object exceptionContext)
            : base(itemId, clkControl, cmdResponse, exceptionContext)
        {
        }

        #endregion constructors

        #region IHardwareCommandProcessor members

        /// <summary>
        /// Process the read ICC hardware command.
        /// </summary>
        void IHardwareCommandProcessor.ProcessHardwareCommand()
        {
            ErrorTypes error = ErrorTypes.None;
            IComparable value = null;
            Exception exceptionToThrow = null;

            try
            {
                if (this.m_DeviceReady)
                {
                    // The response value is the current frequency as a boxed float, or null when
                    // the read fails.
                    value = m_ClockControl.GetCurrentFrequency();
                }
                else
                {
                    error = ErrorTypes.DeviceBusy;
                    exceptionToThrow = new CommonDefs.HardwareException("ICC read command device not ready.");
                }
            }
            catch (Exception ex)
            {
                // The failure is caught here and reported through the response callback rather
                // than rethrown.
                error = ErrorTypes.General_Exception;
                exceptionToThrow = new CommonDefs.HardwareException("Unexpected error in ICC read command", ex);
            }

            // If the response callback is null, an error here makes RespondWithContextSwitch throw
            // into the processor loop.
            HardwareCommandProcessor.RespondWithContextSwitch(this.m_ResponseMethod, this, m_MessageId.Value, error, value, exceptionToThrow);
        } 
        #endregion
    }
}
