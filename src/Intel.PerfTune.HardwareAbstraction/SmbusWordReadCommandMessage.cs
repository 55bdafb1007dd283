/*
 * Reads one 16-bit word from an SMBus device at the stored address and command and hands it to the
 * response callback as a boxed ushort. A message that is not ready gives HardwareBadParam, a
 * driver exception gives HardwareBadIo and other exceptions give HardwareSoftware. On any error
 * the value passed is null. The callback is invoked once at the end, whatever the outcome.
 */
using System;
using Intel.Utilities;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Contracts;
using Intel.PerfTune.DriverWrappers;

namespace Intel.PerfTune.HardwareAbstraction
{
    public class SmbusWordReadCommandMessage : BaseSmbusCommandMessage, IHardwareCommandMessage, IHardwareCommandProcessor
    {
        /// <summary>
        /// C'tor
        /// </summary>
        /// <param name="smbusAddress">smbus Device Address</param>
        /// <param name="smbusCommand">smbus Command to be performed</param>
        /// <param name="cmdResponse">Response Callback</param>
        /// <param name="exceptionContext">Context Handler</param>
        public SmbusWordReadCommandMessage(byte smbusAddress, byte smbusCommand, HardwareCommandResponse cmdResponse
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

            // This is handed back only when the driver call raised nothing, so a failed read
            // reports null rather than this 0.
            ushort tempVal = 0;
            try
            {
                if (m_DeviceReady)
                {
                    //Perform Word Read
                    try
                    {
                        // Address and command are unwrapped with .Value inside the inner try, so a
                        // null field would be reported as HardwareBadIo.
                        m_Smbus.WordRead(m_SmbusAddress.Value, m_SmbusCommand.Value, out tempVal);
                    }
                    catch (Exception e)
                    {
                        retErr = ErrorTypes.HardwareBadIo;
                        retException = new HardwareException("Unable to perform the requested operation - Word Read", e);
                    }

                    if (retException == null)
                    {
                        //return read value
                        retVal = tempVal;
                    }
                }
                else
                {
                    retErr = ErrorTypes.HardwareBadParam;
                    retException = new HardwareException("SMBus device not ready for Block Read.");
                }
            }
            catch (Exception e)
            {
                retErr = ErrorTypes.HardwareSoftware;
                retException = new HardwareException("Unexpected error in SMBus Block Read", e);
            }

            //trigger handler method
            HardwareCommandProcessor.RespondWithContextSwitch(m_ResponseMethod,  this, 
                 m_MessageId.Value,retErr, retVal, retException);
        }
    }
}
