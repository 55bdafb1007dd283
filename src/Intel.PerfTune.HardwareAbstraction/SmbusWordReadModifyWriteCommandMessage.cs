/*
 * Performs an SMBus word read-modify-write, passing the address, the command and 16-bit AND and OR
 * masks to the driver. Readiness needs the base fields and both masks, and each mask setter reruns
 * that check. The callback reports success only as a boxed bool, true when retErr equals
 * ErrorTypes.Success, with no read or written value. Not ready maps to HardwareBadParam, a driver
 * exception to HardwareBadIo and any other exception to HardwareSoftware.
 */
using System;
using Intel.Utilities;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Contracts;
using Intel.PerfTune.DriverWrappers;

namespace Intel.PerfTune.HardwareAbstraction
{
    public class SmbusWordReadModifyWriteCommandMessage : BaseSmbusCommandMessage, IHardwareCommandMessage, IHardwareCommandProcessor
    {
        /// <summary>
        /// C'tor
        /// </summary>
        /// <param name="smbusAddress">smbus Device Address</param>
        /// <param name="smbusCommand">smbus Command to be performed</param>
        /// <param name="smbusAndMask">AND Mask Word</param>
        /// <param name="smbusOrMask">OR Mask Word</param>
        /// <param name="cmdResponse">Response Callback</param>
        /// <param name="exceptionContext">Context Handler</param>
        public SmbusWordReadModifyWriteCommandMessage(byte smbusAddress, byte smbusCommand, UInt16 smbusAndMask, 
            UInt16 smbusOrMask, HardwareCommandResponse cmdResponse, object exceptionContext)
            : base(smbusAddress, smbusCommand, cmdResponse, exceptionContext)
        {
            // Both masks are assigned before the readiness check, because it requires them
            // non-null.
            m_SmbusAndMask = smbusAndMask;
            m_SmbusOrMask = smbusOrMask;
            _CheckAndSetMemberInitialization();
        }

        /// <summary>
        /// Nullable so that an unset mask differs from a mask of 0 in the readiness check.
        /// </summary>
        protected System.UInt16? m_SmbusAndMask = null;
        protected System.UInt16? m_SmbusOrMask = null;

        /// <summary>
        /// Processor
        /// </summary>
        void IHardwareCommandProcessor.ProcessHardwareCommand()
        {
            ErrorTypes retErr = 0;

            IComparable retVal = null;
            Exception retException = null;
            try
            {
                if (m_DeviceReady)
                {
                    //Perform the Read, Modify and Write
                    try
                    {
                        // The .Value unwrapping happens inside the inner try, so a null field
                        // throws InvalidOperationException there and is reported as HardwareBadIo.
                        m_Smbus.WordReadModifyWrite(m_SmbusAddress.Value, m_SmbusCommand.Value, m_SmbusAndMask.Value,
                            m_SmbusOrMask.Value);

                    }
                    catch (Exception e)
                    {
                        retErr = ErrorTypes.HardwareBadIo;
                        retException = new HardwareException("Unable to perform the requested operation - Word Read Modify Write", e);
                    }
                }
                else
                {
                    retErr = ErrorTypes.HardwareBadParam;
                    retException = new HardwareException("SMBus device not ready for Word Read Modiy Write");
                }
            }
            catch (Exception e)
            {
                retErr = ErrorTypes.HardwareSoftware;
                retException = new HardwareException("Unexpected error in SMBus Word Read Modiy Write", e);
            }

            // The boxed bool is the sole result value passed to the callback.
            retVal = (IComparable)(retErr == ErrorTypes.Success);
            //trigger handler method
            HardwareCommandProcessor.RespondWithContextSwitch(m_ResponseMethod, this, m_MessageId.Value, retErr, retVal,
                                                              retException);
        }

        /// <summary>
        /// Only ever raises m_DeviceReady; it never resets it to false.
        /// </summary>
        protected override bool _CheckAndSetMemberInitialization()
        {
            if (m_SmbusAddress != null &&  m_SmbusCommand != null && m_ResponseMethod != null &&
                m_MessageId != null && m_SmbusAndMask != null && m_SmbusOrMask != null)
            {
                m_DeviceReady = true;
            }
            return m_DeviceReady;
        }

        #region Properties
        public UInt16 SmbusAndMask
        {
            // Throws InvalidOperationException while the mask is unset.
            get { return m_SmbusAndMask.Value; }
            set
            {
                m_SmbusAndMask = value;
                _CheckAndSetMemberInitialization();
            }
        }
        
        public UInt16 SmbusOrMask
        {
            get { return m_SmbusOrMask.Value; }
            set
            {
                m_SmbusOrMask = value;
                _CheckAndSetMemberInitialization();
            }
        }        
        #endregion Properties
    }
}
