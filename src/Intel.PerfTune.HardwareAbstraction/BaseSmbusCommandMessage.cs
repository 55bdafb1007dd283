/*
 * Base for SMBus command messages. It resolves the SMBus control from the IoC container, stores
 * the device address and command byte, generates a message id and keeps the response callback. The
 * nullable fields let readiness checks tell set parts from unset ones. Every setter calls
 * _CheckAndSetMemberInitialization so that m_DeviceReady follows. Derived processors test
 * m_DeviceReady before touching the bus.
 */
using Intel.Utilities;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.DriverWrappers;
using Intel.PerfTune.Contracts;

namespace Intel.PerfTune.HardwareAbstraction
{
    public abstract class BaseSmbusCommandMessage : BaseHardwareCommandMessage, IHardwareCommandMessage
    {
        protected ISmbusControl m_Smbus;
        protected byte? m_SmbusAddress = null;
        protected byte? m_SmbusCommand = null;

        /// <summary>
        /// C'tor
        /// </summary>
        /// <param name="smbusAddress">smbus Device Address</param>
        /// <param name="smbusCommand">smbus Command to be performed</param>
        /// <param name="cmdResponse">Response Callback</param>
        /// <param name="exceptionContext">Context Handler</param>
        public BaseSmbusCommandMessage(byte smbusAddress, byte smbusCommand, HardwareCommandResponse cmdResponse
            , object exceptionContext)
            :base(exceptionContext)
        {
            m_Smbus = IoC.Resolve<ISmbusControl>();
            m_SmbusAddress = smbusAddress;
            m_SmbusCommand = smbusCommand;
            m_MessageId = EventIdGenerator.GenerateEventId();
            m_ResponseMethod = cmdResponse;
            // The constructor marks the message ready right after address, command, id and
            // callback are assigned.
            m_DeviceReady = true;
        }

        /// <summary>
        /// Only ever sets m_DeviceReady to true, never back to false, and returns the current flag.
        /// Overrides add their own required fields to the condition.
        /// </summary>
        protected virtual bool _CheckAndSetMemberInitialization()
        {
            if (m_SmbusAddress != null && m_SmbusCommand != null && m_ResponseMethod != null &&
                m_MessageId != null)
            {
                m_DeviceReady = true;
            }
            return m_DeviceReady;
        }

        /// <summary>
        /// smbus id
        /// </summary>
        public override EventId Id
        {
            set
            {
                // Each setter stores the value through the base and then reruns the readiness
                // check.
                base.Id = value;
                _CheckAndSetMemberInitialization();
            }
        }

        /// <summary>
        /// response handler callback
        /// </summary>
        public override HardwareCommandResponse ResponseHandler
        {
            set
            {
                base.ResponseHandler = value;
                _CheckAndSetMemberInitialization();
            }
        }

        #region Other Properties
        public virtual byte SmbusAddress
        {
            // Reading .Value throws InvalidOperationException if the field is null.
            get { return m_SmbusAddress.Value; }
            set
            {
                m_SmbusAddress = value;
                _CheckAndSetMemberInitialization();
            }
        }

        public virtual byte SmbusCommand
        {
            get { return m_SmbusCommand.Value; }
            set
            {
                m_SmbusCommand = value;
                _CheckAndSetMemberInitialization();
            }
        }
        #endregion Other Properties
    }
}
