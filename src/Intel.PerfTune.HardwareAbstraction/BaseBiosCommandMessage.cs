/*
 * Common base for BIOS command messages. The constructor resolves the BIOS setting control,
 * assigns a fresh event id, stores the response callback and implementation type, and marks the
 * message ready. The Id and ResponseHandler setters re-run the readiness check after changing
 * their value.
 */
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.DriverWrappers;
using Intel.Utilities;

namespace Intel.PerfTune.HardwareAbstraction
{
    /// <summary>
    /// Read and Write for BIOS (via bios driver).
    /// </summary>
    public abstract class BaseBiosCommandMessage : BaseHardwareCommandMessage
    {
        protected IBiosSettingControl m_Bios = null;
        protected BiosImplementationType? m_BiosImplementationType = null;

        /// <summary>
        /// Only ever raises m_DeviceReady to true, and only when type, callback and id are all
        /// present. It never clears the flag, so a message that was ready stays ready.
        /// </summary>
        protected virtual bool _CheckAndSetMemberInitialization()
        {
            if (m_BiosImplementationType.HasValue
                && m_ResponseMethod != null 
                && m_MessageId.HasValue 
               )
            {
                m_DeviceReady = true;
            }
            return m_DeviceReady;
        }
        public override EventId Id
        {
            set
            {
                base.Id = value;
                _CheckAndSetMemberInitialization();
            }
        }
        public override HardwareCommandResponse ResponseHandler
        {
            set
            {
                base.ResponseHandler = value;
                _CheckAndSetMemberInitialization();
            }
        }

        public BaseBiosCommandMessage(BiosImplementationType biosImplementationType, HardwareCommandResponse cmdResponse, object exceptionContext)
            : base(exceptionContext)
        {
            //Most common set
            m_Bios = IoC.Resolve<IBiosSettingControl>();
            m_MessageId = EventIdGenerator.GenerateEventId();
            m_ResponseMethod = cmdResponse;
            m_BiosImplementationType = biosImplementationType;
            m_DeviceReady = true;
        }
    }
}
