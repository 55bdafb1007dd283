using System;
using Intel.PerfTune.CommonDefs;

namespace Intel.PerfTune.HardwareAbstraction
{
    public abstract class BaseHardwareCommandMessage :  IHardwareCommandMessage, IHardwareCommandProcessor
    {
        /// <summary>
        /// Only ever set to true in these classes; nothing here clears it.
        /// </summary>
        protected bool m_DeviceReady = false;
        protected HardwareCommandResponse m_ResponseMethod = null;
        protected object m_ExceptionContext = null;

        /// <summary>
        /// m_MessageId is created either by the Bios-Based classes (new-up) or 
        /// a non-derived calss via the property
        /// </summary>
        protected EventId? m_MessageId = null;
        internal BaseHardwareCommandMessage(object exceptionContext)
        {
            m_ExceptionContext = exceptionContext;
        }
        public virtual EventId Id
        {
            // Throws InvalidOperationException if no id was assigned, either by a derived
            // constructor or by this setter.
            get { return m_MessageId.Value; }
            set { m_MessageId = value; } 
        }
        /// <summary>
        /// Encapsulates access to the response method so that the Ids are checked to ensure
        /// consistency.
        /// </summary>
        public virtual HardwareCommandResponse ResponseHandler 
        { 
            // Unlike the BIOS subclass override, this setter leaves readiness unchanged.
            set {m_ResponseMethod = value ;}
        }
        #region IHardwareCommandProcessor Members
        void IHardwareCommandProcessor.ProcessHardwareCommand()
        {
            // Both branches throw, so this base implementation never processes a command;
            // readiness only changes the message.
            if (m_DeviceReady )
            {
                throw new Exception("ProcessHardwareCommand must be implemented for this CommandMessage");
            }
            else
            {
                throw new Exception("Device not ready.  Regardless, ProcessHardwareCommand must be implemented for this CommandMessage");
            }
        }
        public bool DeviceReady
        {
            get { return  m_DeviceReady; }
        }
        public object ExceptionContext
        {
            get { return m_ExceptionContext; }
        }
        #endregion
    }
}
