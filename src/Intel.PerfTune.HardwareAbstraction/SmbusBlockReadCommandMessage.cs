/*
 * Performs an SMBus block read at the stored device address and reports the bytes through the
 * response callback. The command byte is fixed at 0, both by the constructor and by the overridden
 * SmbusCommand setter. ProcessHardwareCommand maps outcomes to error kinds: not ready gives
 * HardwareBadParam, a driver exception gives HardwareBadIo and a zero byte count gives
 * HardwareLogic. Anything else thrown gives HardwareSoftware. The data passed to the callback is
 * the byte array only when no exception was recorded; otherwise it is null.
 */
using System;
using Intel.Utilities;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Contracts;
using Intel.PerfTune.DriverWrappers;

namespace Intel.PerfTune.HardwareAbstraction
{
    public class SmbusBlockReadCommandMessage : BaseSmbusCommandMessage, IHardwareCommandMessage, IHardwareCommandProcessor
    {
        /// <summary>
        /// C'tor
        /// </summary>
        /// <param name="smbusAddress">smbus Device Address</param>
        /// <param name="cmdResponse">Response Callback</param>
        /// <param name="exceptionContext">Context Handler</param>
        public SmbusBlockReadCommandMessage(byte smbusAddress, HardwareCommandResponse cmdResponse
            , object exceptionContext)
            : base(smbusAddress, 0, cmdResponse, exceptionContext)
        {
        }

        /// <summary>
        /// Processor
        /// </summary>
        void IHardwareCommandProcessor.ProcessHardwareCommand()
        {
            ErrorTypes retErr = 0;

            byte[] data = null;
            Exception retException = null;

            try
            {
                if (m_DeviceReady) 
                {
                    try
                    {
                        byte byteCount;
                        Array tempArray;
                        //Perform Block Read Operation
                        m_Smbus.BlockRead(m_SmbusAddress.Value, m_SmbusCommand.Value, out byteCount, out tempArray);

                        if (byteCount == 0)
                        {
                            retErr = ErrorTypes.HardwareLogic;
                            retException = new HardwareException("Nothing read from SMBus device");
                        }

                        // If tempArray holds more elements than byteCount, or is null, CopyTo
                        // throws and the inner catch reports it as HardwareBadIo. With a count of
                        // 0 an empty array is made, but the exception recorded above keeps data
                        // null.
                        byte[] retArray = new byte[byteCount];
                        tempArray.CopyTo(retArray,0);

                        if (retArray.GetLength(0) != byteCount)
                        {
                            retErr = ErrorTypes.HardwareLogic;
                            retException = new HardwareException("Byte Count mismatch with data received in the SMBus Block Read.");
                        }

                        // Data is published only when no earlier step recorded an exception.
                        if (retException == null)
                        {
                            data = retArray;
                        }
                    }
                    catch (Exception e)
                    {
                        retErr = ErrorTypes.HardwareBadIo;
                        retException = new HardwareException("Unable to perform the requested operation - Block Read", e);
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
            HardwareCommandProcessor.RespondWithContextSwitch(m_ResponseMethod,  this, m_MessageId.Value, retErr, data,
                                                              retException);
        }
        
        #region Properties
        public override byte SmbusCommand
        {
            set
            {
                // The setter ignores the given value and stores 0, keeping block reads on command
                // 0.
                m_SmbusCommand = 0;
            }
        }
        #endregion Properties
    }
}
