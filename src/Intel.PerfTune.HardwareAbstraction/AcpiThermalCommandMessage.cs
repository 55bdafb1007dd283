/*
 * Wraps ACPI temperature, voltage and fan speed reads as hardware command messages that are
 * processed once and answer through a response callback. The shared base resolves the thermal
 * control from the IoC container, takes a fresh event id and the callback, and keeps a ready flag
 * that its Id and ResponseHandler setters recompute. Each concrete message stores the device id
 * given to its constructor and calls the matching control method when processed. It then boxes the
 * reading as IComparable and passes it, an error code and any wrapped exception to
 * HardwareCommandProcessor.RespondWithContextSwitch.
 */
using System;
using Intel.PerfTune.DriverWrappers;
using Intel.PerfTune.CommonDefs;
using Intel.Utilities;
using Intel.PerfTune.Instrumentation;


namespace Intel.PerfTune.HardwareAbstraction
{
    /// <summary>
    /// Base for the three ACPI read messages: it owns the control handle and the readiness rule but
    /// does no reading itself.
    /// </summary>
    public abstract class BaseAcpiThermalCommandMessage : BaseHardwareCommandMessage, IHardwareCommandMessage, IHardwareCommandProcessor
    {
        #region Private Datamemebers

        /// <summary>
        /// Resolved once per message in the constructor. A null here marks the message not ready
        /// only after one of the setters below runs, because the constructor sets the flag to true
        /// on its own.
        /// </summary>
        protected IAcpiThermalControl m_AcpiThermalControl;

        #endregion Private Datamemebers

        #region Properties

        /// <summary>
        /// Overridden only to recompute readiness after the base setter has stored the new id.
        /// </summary>
        public override EventId Id
        {
            set
            {
                base.Id = value;
                _CheckAndSetMemberInitialization();
            }
        }

        /// <summary>
        /// Same pattern as Id: a null handler makes the next processing take the not-ready branch.
        /// </summary>
        public override HardwareCommandResponse ResponseHandler
        {
            set
            {
                base.ResponseHandler = value;
                _CheckAndSetMemberInitialization();
            }
        }
        #endregion Properties

        #region Constructors

        /// <summary>
        /// m_DeviceReady starts true here. The null checks in _CheckAndSetMemberInitialization run
        /// only when Id or ResponseHandler is later assigned.
        /// </summary>
        public BaseAcpiThermalCommandMessage( HardwareCommandResponse cmdResponse, object exceptionContext)
            : base(exceptionContext)
        {
            // Resolve the DIs
            m_AcpiThermalControl = Intel.Utilities.IoC.Resolve<Intel.PerfTune.DriverWrappers.IAcpiThermalControl>();
            
            // Set Ids
            m_MessageId = CommonDefs.EventIdGenerator.GenerateEventId();

            // Set callback method
            m_ResponseMethod = cmdResponse;

            // Set Status as Device is Ready time being.
            m_DeviceReady = true;
        }
        #endregion Constructors

        /// <summary>
        /// Ready means the callback, the message id and the control are all non-null. The result is
        /// stored in m_DeviceReady and returned, and the ProcessHardwareCommand methods read only
        /// the stored flag.
        /// </summary>
        protected virtual bool _CheckAndSetMemberInitialization()
        {
            if ( 
                (null != m_ResponseMethod) &&
                (null != m_MessageId) &&
                (null != m_AcpiThermalControl)
               )
            {
                m_DeviceReady = true;
            }
            else
            {
                m_DeviceReady = false;
            }
            return m_DeviceReady;
        }
    }//end class BaseAcpiThermalCommandMessage

    /// <summary>
    /// Reads one temperature as a float from the device named by m_DeviceId.
    /// </summary>
    public class AcpiTemperatureReadCommandMessage : BaseAcpiThermalCommandMessage, IHardwareCommandMessage, IHardwareCommandProcessor
    {
         #region Private Datamemebers

        /// <summary>
        /// Device selector passed unchanged to IAcpiThermalControl.GetTemperature.
        /// </summary>
        protected UInt32 m_DeviceId;

        #endregion Private Datamemebers

        #region IHardwareCommandProcessor

        /// <summary>
        /// Explicit interface implementation, reachable only through an IHardwareCommandProcessor
        /// reference. Outcomes map as follows: a successful read gives ERROR_NONE with the float; a
        /// control exception gives ERROR_TYPE_RESOURCE_NOT_AVAILABLE with null data; a not-ready
        /// message gives ERROR_TYPE_UNEXPECTED; anything escaping those branches gives
        /// ERROR_TYPE_DEVICE_NOT_READY. The response call after the try blocks reports each of
        /// these outcomes.
        /// </summary>
        void IHardwareCommandProcessor.ProcessHardwareCommand()
        {
            // Setup of default initialization
            ErrorTypes error = ErrorTypes.ERROR_NONE;
            IComparable data = null;
            Exception hce = null;

            // Processing
            try
            {
                if (m_DeviceReady)
                {
                    try
                    {
                        float value;

                        // The out value is used only if the call returns normally; on an exception
                        // the catch below leaves data null.
                        m_AcpiThermalControl.GetTemperature( m_DeviceId, out value);
                        data = value;   // boxed as IComparable
                    }
                    catch (Exception e)
                    {
                        error = ErrorTypes.ERROR_TYPE_RESOURCE_NOT_AVAILABLE;
                        hce = new HardwareException("Unable to perform the requested operation - MSR -based Read", e);
                        data = null;
                    }
                }
                else
                {
                    error = ErrorTypes.ERROR_TYPE_UNEXPECTED;
                    hce = new HardwareException("Device not ready for MSR Read");
                    
                }
            }
            catch (Exception e)
            {
                error = ErrorTypes.ERROR_TYPE_DEVICE_NOT_READY;
                hce = new HardwareException("Unexpected error in MsrReadCommandMessage", e);
            }

            // API that will handle if the m_commandResponse method was null.
            HardwareCommandProcessor.RespondWithContextSwitch(m_ResponseMethod,
                                                              this,
                                                              m_MessageId.Value,
                                                              error,
                                                              data,
                                                              hce);
        }

        #endregion

        #region Constructors

        /// <summary>
        /// The device id is stored after the base constructor has resolved the control and
        /// generated the message id.
        /// </summary>
        public AcpiTemperatureReadCommandMessage(UInt32 DeviceId,
                                             HardwareCommandResponse cmdResponse,
                                             object exceptionContext)
            : base(cmdResponse,
                   exceptionContext)
        {
            this.m_DeviceId = DeviceId;
        }
        #endregion Constructors
    }//end class AcpiTemperatureReadCommandMessage

    /// <summary>
    /// Same flow as the temperature message, but it calls GetVoltage, which also yields a float.
    /// </summary>
    public class AcpiVoltageReadCommandMessage : BaseAcpiThermalCommandMessage, IHardwareCommandMessage, IHardwareCommandProcessor
    {
         #region Private Datamemebers

        /// <summary>
        /// Device selector passed unchanged to GetVoltage.
        /// </summary>
        protected UInt32 m_DeviceId;

        #endregion Private Datamemebers

        #region IHardwareCommandProcessor

        /// <summary>
        /// The error mapping matches the temperature message, and the consumer receives a boxed
        /// float on success.
        /// </summary>
        void IHardwareCommandProcessor.ProcessHardwareCommand()
        {
            // Setup of default initialization
            ErrorTypes error = ErrorTypes.ERROR_NONE;
            IComparable data = null;
            Exception hce = null;

            // Processing
            try
            {
                if (m_DeviceReady)
                {
                    try
                    {
                        float value;

                        m_AcpiThermalControl.GetVoltage( m_DeviceId, out value);
                        data = value;   // Boxed as IComparable
                    }
                    catch (Exception e)
                    {
                        error = ErrorTypes.ERROR_TYPE_RESOURCE_NOT_AVAILABLE;
                        hce = new HardwareException("Unable to perform the requested operation - ACPI voltage -based Read", e);
                        data = null;
                    }
                }
                else
                {
                    error = ErrorTypes.ERROR_TYPE_UNEXPECTED;
                    hce = new HardwareException("Device not ready for ACPI voltage Read");
                    
                }
            }
            catch (Exception e)
            {
                error = ErrorTypes.ERROR_TYPE_DEVICE_NOT_READY;
                hce = new HardwareException("Unexpected error in AcpiVoltageReadCommandMessage", e);
            }

            // API that will handle if the m_commandResponse method was null.
            HardwareCommandProcessor.RespondWithContextSwitch(m_ResponseMethod,
                                                              this,
                                                              m_MessageId.Value,
                                                              error,
                                                              data,
                                                              hce);
        }

        #endregion

        #region Constructors

        public AcpiVoltageReadCommandMessage(UInt32 DeviceId,
                                             HardwareCommandResponse cmdResponse,
                                             object exceptionContext)
            : base(cmdResponse,
                   exceptionContext)
        {
            this.m_DeviceId = DeviceId;
        }
        #endregion Constructors
    }//end class AcpiVoltageReadCommandMessage

    /// <summary>
    /// Fan speed arrives as UInt32, so a successful response carries a boxed uint rather than a
    /// float, and consumers must unbox to that type.
    /// </summary>
    public class AcpiFanspeedReadCommandMessage : BaseAcpiThermalCommandMessage, IHardwareCommandMessage, IHardwareCommandProcessor
    {
         #region Private Datamemebers

        /// <summary>
        /// Device selector passed unchanged to GetFanSpeed.
        /// </summary>
        protected UInt32 m_DeviceId;

        #endregion Private Datamemebers

        #region IHardwareCommandProcessor

        /// <summary>
        /// Apart from calling GetFanSpeed and the value type, the error mapping and response path
        /// are the same as in the voltage message.
        /// </summary>
        void IHardwareCommandProcessor.ProcessHardwareCommand()
        {
            // Setup of default initialization
            ErrorTypes error = ErrorTypes.ERROR_NONE;
            IComparable data = null;
            Exception hce = null;

            // Processing
            try
            {
                if (m_DeviceReady)
                {
                    try
                    {
                        UInt32 value;

                        m_AcpiThermalControl.GetFanSpeed( m_DeviceId, out value);
                        data = value;   // Boxed as IComparable
                    }
                    catch (Exception e)
                    {
                        error = ErrorTypes.ERROR_TYPE_RESOURCE_NOT_AVAILABLE;
                        hce = new HardwareException("Unable to perform the requested operation - ACPI voltage -based Read", e);
                        data = null;
                    }
                }
                else
                {
                    error = ErrorTypes.ERROR_TYPE_UNEXPECTED;
                    hce = new HardwareException("Device not ready for ACPI voltage Read");
                    
                }
            }
            catch (Exception e)
            {
                error = ErrorTypes.ERROR_TYPE_DEVICE_NOT_READY;
                hce = new HardwareException("Unexpected error in AcpiVoltageReadCommandMessage", e);
            }

            // API that will handle if the m_commandResponse method was null.
            HardwareCommandProcessor.RespondWithContextSwitch(m_ResponseMethod,
                                                              this,
                                                              m_MessageId.Value,
                                                              error,
                                                              data,
                                                              hce);
        }

        #endregion

        #region Constructors

        public AcpiFanspeedReadCommandMessage(UInt32 DeviceId,
                                             HardwareCommandResponse cmdResponse,
                                             object exceptionContext)
            : base(cmdResponse,
                   exceptionContext)
        {
            this.m_DeviceId = DeviceId;
        }
        #endregion Constructors
    }//end class AcpiFanspeedReadCommandMessage
}
