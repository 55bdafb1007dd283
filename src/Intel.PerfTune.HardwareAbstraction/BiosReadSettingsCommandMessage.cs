/*
 * Three BIOS command messages share one pattern. If the message is ready, each calls the BIOS
 * setting control for the implementation type cast to a byte, maps any failure to an error type
 * and exception, and passes the result to HardwareCommandProcessor.RespondWithContextSwitch. The
 * read reports the setting's bits or a hardware-controlled marker, and the automatic write puts
 * the setting into automatic mode. The settings write stores one ushort value and, when debugging
 * is enabled, reads it back to confirm it. Both writes report success as a bool.
 */
using Intel.PerfTune.CommonDefs;
using Intel.Utilities;
using System;
using System.Diagnostics;
using System.Text;

namespace Intel.PerfTune.HardwareAbstraction
{
    public class BiosReadSettingsCommandMessage : BaseBiosCommandMessage, IHardwareCommandMessage, IHardwareCommandProcessor
    {
        void IHardwareCommandProcessor.ProcessHardwareCommand()
        {
            ErrorTypes errorType = ErrorTypes.NoException;
            IComparable messageReturnObject = null;
            Exception exception = null;

            try
            {
                if (m_DeviceReady)
                {
                    try
                    {
                        ushort pwBits;
                        // The raw 16-bit value becomes the result unless the automatic-mode check
                        // below replaces it.
                        m_Bios.ReadSetting((byte)m_BiosImplementationType.Value, out pwBits);
                        messageReturnObject = pwBits;

                        int hwCAutomatic;
                        m_Bios.ReadSettingAutomaticMode((byte)m_BiosImplementationType.Value, out hwCAutomatic);
                        // Any nonzero flag counts as automatic, and the result then becomes a
                        // HardwareControlledModeSetting. For example, bits 0x20 with flag 1 report
                        // the marker, not 0x20.
                        if (Convert.ToBoolean(hwCAutomatic))
                        {
                            messageReturnObject = new HardwareControlledModeSetting();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure leaves the result as set so far: null if the first read
                        // failed, or the bits if only the mode read failed.
                        errorType = ErrorTypes.HardwareException;
                        exception = new HardwareException("Unable to perform the requested operation - BIOS Read", ex);
                    }
                }
                else //Not ready
                {
                    errorType = ErrorTypes.NotReady;
                    exception = new HardwareException("BIOS not ready for Read");
                }
            }
            catch (Exception ex)
            {
                errorType = ErrorTypes.GeneralException;
                exception = new HardwareException("Unexpected error in BiosReadSettingsCommandMessage", ex);
            }

            //Get response
            HardwareCommandProcessor.RespondWithContextSwitch(m_ResponseMethod, this, m_MessageId.Value, errorType, messageReturnObject, exception);
        }

        public BiosReadSettingsCommandMessage(BiosImplementationType biosImplementationType, HardwareCommandResponse cmdResponse, object exceptionContext)
            : base(biosImplementationType, cmdResponse, exceptionContext)
        {
        }
    }

    public class BiosWriteAutomaticCommandMessage :  BaseBiosCommandMessage, IHardwareCommandMessage, IHardwareCommandProcessor
    {
        void IHardwareCommandProcessor.ProcessHardwareCommand()
        {
            ErrorTypes errorType = ErrorTypes.NoException;
            Exception exception = null;

            // There is no outer try here, so only the block around the BIOS call is guarded.
            if (m_DeviceReady)
            {
                try
                {
                    m_Bios.WriteSettingAutomatic((byte)m_BiosImplementationType.Value);
                }
                catch (Exception ex)
                {
                    errorType = ErrorTypes.HardwareException;
                    exception = new HardwareException("Unable to perform the requested operation - BIOS Write Automatic", ex);
                }
            }
            else //Not ready
            {
                errorType = ErrorTypes.NotReady;
                exception = new HardwareException("Device was not ready.");
            }

            // True only when the write ran without error; the bool is sent even on failure,
            // together with the exception.
            IComparable messageReturnObject = (errorType == ErrorTypes.NoException);

            //Get response
            HardwareCommandProcessor.RespondWithContextSwitch(m_ResponseMethod, this, m_MessageId.Value, errorType, messageReturnObject, exception);

        }

        public BiosWriteAutomaticCommandMessage(BiosImplementationType biosImplementationType, HardwareCommandResponse cmdResponse, object exceptionContext)
            : base(biosImplementationType, cmdResponse, exceptionContext)
        {
        }
    }

    public class BiosWriteSettingsCommandMessage : BaseBiosCommandMessage, IHardwareCommandMessage, IHardwareCommandProcessor
    {

        /// <summary>
        /// Value to write; if it is null, processing reports NotReady.
        /// </summary>
        protected ushort? m_BiosSettingValue = null;

        /// <summary>
        /// Setting this re-runs the readiness check, but a null value cannot clear readiness that
        /// is already set.
        /// </summary>
        public ushort? BiosSettingValue
        {
            set
            {
                m_BiosSettingValue = value;
                _CheckAndSetMemberInitialization();
            }
        }
        void IHardwareCommandProcessor.ProcessHardwareCommand()
        {
            ErrorTypes errorType = ErrorTypes.NoException;
            IComparable messageReturnObject = null;
            Exception exception = null;
            // Collects message text. On write failure it holds the formatted request; in debug
            // mode the read-back comparison is appended to it.
            StringBuilder readConfirmContext = new StringBuilder();
            try
            {
                if (m_DeviceReady)
                {
                    try
                    {
                        ushort readConfirmResult;
                        if (m_BiosSettingValue != null)
                        {
                            try
                            {
                                // A failure here skips the read-back below, since that step runs
                                // only while exception is still null.
                                m_Bios.WriteSetting((byte)m_BiosImplementationType.Value, m_BiosSettingValue.Value);
                            } 
                            catch (Exception ex)
                            {
                                errorType = ErrorTypes.HardwareException;
                                readConfirmContext.AppendFormat("Unable to perform the requested operation - BIOS Write ({0}, {1})", (byte)m_BiosImplementationType.Value, m_BiosSettingValue.Value);
                                exception = new HardwareException(readConfirmContext.ToString(), ex);
                            }
                            // Read-back runs only when ExceptionHandling.DebugEnabled is set;
                            // otherwise a write that did not throw counts as success without
                            // confirmation.
                            if (exception == null && ExceptionHandling.DebugEnabled)
                            {
                                try
                                {
                                    m_Bios.ReadSetting((byte)m_BiosImplementationType.Value, out readConfirmResult);
                                    // Example: writing 5 and reading back 4 sets
                                    // RegisterConfirmFailed, so the final result is false even
                                    // though the write call returned normally.
                                    if (m_BiosSettingValue.Value != readConfirmResult)
                                    { 
                                        readConfirmContext.AppendFormat("BIOS {0} Write Error: request={1} readconfirm={2}.", 
                                                                m_BiosImplementationType.Value, 
                                                                m_BiosSettingValue.Value,
                                                                readConfirmResult);
                                        errorType = ErrorTypes.RegisterConfirmFailed;
                                        exception = new HardwareException(readConfirmContext.ToString(), null);
                                    }
                                    else
                                    { //Debug mode
                                        readConfirmContext.AppendFormat("BIOS {0} Write OK: request={1} readconfirm={2}.", 
                                                                m_BiosImplementationType.Value, 
                                                                m_BiosSettingValue.Value,
                                                                readConfirmResult);
                                        // A matching read-back only logs an information entry and
                                        // leaves errorType at NoException.
                                        ExceptionHandling.Log(EventLogEntryType.Information, readConfirmContext.ToString(), (Exception)null, null, ExceptionHandling.DefaultFileName);

                                    }
                                }
                                catch(Exception ex)
                                {
                                    errorType = ErrorTypes.RegisterConfirmFailed;
                                    exception = new HardwareException("Unable to perform the requested operation - BIOS Write Read Confirm", ex);
                                }
                            }
                        }
                        else //Bios Setting is null
                        {
                            // Reached when BiosSettingValue was set to null after construction,
                            // since the constructor stores a non-null value and readiness stays
                            // set.
                            errorType = ErrorTypes.NotReady;
                            readConfirmContext.AppendFormat("Unable to perform the requested operation - BIOS Write ({0}, {1})", (byte)m_BiosImplementationType.Value, "null");
                            exception = new HardwareException(readConfirmContext.ToString(), null);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Unexpected errors from this block are classed as NotReady, not as
                        // HardwareException.
                        errorType = ErrorTypes.NotReady;
                        exception = new HardwareException("Unable to perform the requested operation - BIOS Write. Unexpected error.", ex);
                    }
                }
                else //Not ready
                {
                    errorType = ErrorTypes.NotReady;
                    exception = new HardwareException("BIOS not ready for Write");
                }

            }
            catch (Exception ex)
            {
                errorType = ErrorTypes.GeneralException;
                exception = new HardwareException("Unexpected error in BiosWriteSettingsCommandMessage", ex);
            }

            // Success is judged from errorType alone, so NotReady and RegisterConfirmFailed both
            // report false.
            messageReturnObject = (errorType == ErrorTypes.NoException);
            //Get respons
            HardwareCommandProcessor.RespondWithContextSwitch(m_ResponseMethod, this, m_MessageId.Value, errorType, messageReturnObject, exception);
 
        }

        /// <summary>
        /// Adds the setting value to the base conditions; like the base, it only ever sets
        /// readiness to true.
        /// </summary>
        protected override bool _CheckAndSetMemberInitialization()
        {
            if (m_BiosImplementationType.HasValue
                && m_ResponseMethod != null
                && m_MessageId.HasValue
                && m_BiosSettingValue.HasValue
                )
            {
                m_DeviceReady = true;
            }
            return m_DeviceReady;
        }

        public BiosWriteSettingsCommandMessage(BiosImplementationType biosImplementationType, 
                                               ushort biosSettingValue,
                                               HardwareCommandResponse cmdResponse, object exceptionContext)
            :base(biosImplementationType, cmdResponse, exceptionContext)
        {
            m_BiosSettingValue = biosSettingValue;
            // The base constructor has already marked the message ready, so this call cannot
            // change readiness here.
            _CheckAndSetMemberInitialization();
        }
    }
}
