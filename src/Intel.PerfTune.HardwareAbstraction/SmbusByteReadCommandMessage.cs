/*
 * Reads one byte from an SMBus device at the stored address and command and reports it through the
 * response callback. On success the byte is boxed as the result. A driver exception becomes
 * HardwareBadIo, a message that is not ready becomes HardwareBadParam, and any other exception
 * becomes HardwareSoftware. The callback always fires with the message id, the error kind, the
 * value or null, and the exception.
 */
using System;
using Intel.Utilities;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Contracts;
using Intel.PerfTune.DriverWrappers;

namespace Intel.PerfTune.HardwareAbstraction
{
    public class SmbusByteReadCommandMessage : BaseSmbusCommandMessage, IHardwareCommandMessage, IHardwareCommandProcessor
    {
        /// <summary>
        /// C'tor
        /// </summary>
        /// <param name="smbusAddress">smbus Device Address</param>
        /// <param name="smbusCommand">smbus Command to be performed</param>
        /// <param name="cmdResponse">Response Callback</param>
        /// <param name="exceptionContext">Context Handler</param>
        public SmbusByteReadCommandMessage(byte smbusAddress, byte smbusCommand, HardwareCommandResponse cmdResponse
            , object exceptionContext)
            : base(smbusAddress, smbusCommand, cmdResponse, exceptionContext)
        {
        }

        /// <summary>
        /// Processor
        /// </summary>
        void IHardwareCommandProcessor.ProcessHardwareCommand()
        {
            ErrorTypes retErr = 0;

            IComparable retVal = null;
            Exception retException = null;

            // tempVal starts at 0, but it is passed on only when no exception was recorded, so a
            // failed read reports null rather than 0.
            byte tempVal = 0;
            try
            {
                if (m_DeviceReady)
                {
                    //Perform Byte Read
                    try
                    {
                        // Address and command are unwrapped with .Value inside the inner try, so a
                        // null field would be reported as HardwareBadIo.
                        m_Smbus.ByteRead(m_SmbusAddress.Value, m_SmbusCommand.Value, out tempVal);

                    }
                    catch (Exception e)
                    {
                        retErr = ErrorTypes.HardwareBadIo;
                        retException = new HardwareException("Unable to perform the requested operation - Byte Read", e);
                    }
                    if (retException == null)
                    {
                        //return the  read value
                        retVal = tempVal;
                    }
                }
                else
                {
                    retErr = ErrorTypes.HardwareBadParam;
                    retException = new HardwareException("SMBus device not ready for Byte Read.");
                }
            }
            catch (Exception e)
            {
                retErr = ErrorTypes.HardwareSoftware;
                retException = new HardwareException("Unexpected error in SMBus Byte Read", e);
            }

            //trigger handler method
            HardwareCommandProcessor.RespondWithContextSwitch(m_ResponseMethod, this, m_MessageId.Value, retErr, retVal,
                                                              retException);
        }
    }
}
