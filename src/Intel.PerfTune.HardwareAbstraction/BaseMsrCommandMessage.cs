/*
 * Carries out model-specific register reads, writes and read-modify-writes through the MSR driver
 * resolved from the IoC container. Each message gets its event id and callback in the shared base
 * constructor and is run through ProcessHardwareCommand. That method hands an error type, a result
 * and an optional exception to HardwareCommandProcessor.RespondWithContextSwitch instead of
 * throwing. Errors fall into three kinds: NotReady when the message is not ready,
 * HardwareException when the driver call fails, and GeneralException for anything escaping that.
 */
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.ServerUtilities;
using System;
using Intel.Utilities;

namespace Intel.PerfTune.HardwareAbstraction
{
    public abstract class BaseMsrCommandMessage : BaseHardwareCommandMessage
    {

        /// <summary>
        /// Re-evaluates readiness after the id changes, so a later assignment can make the message
        /// ready or not ready.
        /// </summary>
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

        /// <summary>
        /// Marks the message ready without checking for an MSR driver; only a later Id or
        /// ResponseHandler assignment runs that check.
        /// </summary>
        public BaseMsrCommandMessage( HardwareCommandResponse cmdResponse, object exceptionContext)
            : base(exceptionContext)
        {
            //Most common set
            m_MessageId = EventIdGenerator.GenerateEventId();
            m_ResponseMethod = cmdResponse;
            m_DeviceReady = true;
        }

        /// <summary>
        /// Unlike the BIOS base, this can also clear readiness. It is true only while a callback,
        /// an id and a resolvable MSR driver are all present.
        /// </summary>
        protected virtual bool _CheckAndSetMemberInitialization()
        {
            IMsrWrapper msr = IoC.Resolve<IMsrWrapper>();
            if (m_ResponseMethod != null
                && m_MessageId.HasValue
                && msr != null)
            {
                m_DeviceReady = true;
            }
            else
            {
                m_DeviceReady = false;
            }
            return m_DeviceReady;
        }
    }
    public class MsrReadCommandMessage : BaseMsrCommandMessage, IHardwareCommandMessage, IHardwareCommandProcessor
    {
        #region Private data members
        /// <summary>
        /// Address passed to ReadMsr and also put into the not-supported message text.
        /// </summary>
        protected UInt32 msrAddressCode;
        #endregion

        #region Internal methods
        /// <summary>
        /// Reads the register at msrAddressCode and reports its 64-bit value as the result; on any
        /// failure the result is null.
        /// </summary>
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
                        UInt64 readResults;
                        IMsrWrapper msrDriver = IoC.Resolve<IMsrWrapper>();
                        
                        // A false return means the read did not succeed. The exception thrown here
                        // is caught just below and reported as a HardwareException error.
                        if(!msrDriver.ReadMsr(msrAddressCode, out readResults))
                        {
                            throw new DeviceNotPresentException("MSR: " + msrAddressCode + " not supported");
                        }
                        // The UInt64 is boxed, which satisfies IComparable.
                        messageReturnObject = readResults;
                    }
                    catch (Exception ex)
                    {
                        errorType = ErrorTypes.HardwareException;
                        exception = new HardwareException("Unable to perform the requested operation - MSR -based Read", ex);
                        messageReturnObject = null;
                    }
                }
                else //Not ready
                {
                    // Reached only after an Id or ResponseHandler assignment found something
                    // missing, since the constructor marks the message ready.
                    errorType = ErrorTypes.NotReady;
                    exception = new HardwareException("Device not ready for MSR Read");
                }

            }
            catch (Exception ex)
            {
                // Catches anything thrown outside the inner try, so a response is still sent.
                errorType = ErrorTypes.GeneralException;
                exception = new HardwareException("Unexpected error in MsrReadCommandMessage", ex);
            }

            //Get response
            HardwareCommandProcessor.RespondWithContextSwitch(m_ResponseMethod, this, m_MessageId.Value, errorType, messageReturnObject, exception);
        }
        #endregion

        public MsrReadCommandMessage(UInt32 msrAddrLoc,  HardwareCommandResponse cmdResponse, object exceptionContext)
            : base(cmdResponse, exceptionContext)
        {

	        msrAddressCode   = msrAddrLoc;
        }
    }
    public class MsrWriteCommandMessage : BaseMsrCommandMessage, IHardwareCommandMessage, IHardwareCommandProcessor
    {
        #region Private data members
        protected UInt32 m_MsrAddressEnum;
        /// <summary>
        /// Full 64-bit value passed as is to WriteMsr.
        /// </summary>
        protected UInt64 m_MsrData;
        #endregion

        #region Internal methods
        void IHardwareCommandProcessor.ProcessHardwareCommand()
        {
            ErrorTypes errorType = ErrorTypes.NoException;
            IComparable messageReturnObject = null;
            Exception exception = null;
            // Resolved before the try blocks, so any exception from resolution leaves this method
            // before a response is sent.
            IMsrWrapper msrDriver = IoC.Resolve<IMsrWrapper>();
            try
            {
                if (m_DeviceReady)
                {
                    try
                    {
                        msrDriver.WriteMsr(m_MsrAddressEnum, m_MsrData);
                        // A successful write reports true; on failure the result stays null.
                        messageReturnObject = true;
                    }
                    catch (Exception ex)
                    {
                        errorType = ErrorTypes.HardwareException;
                        exception = new HardwareException("Unable to perform the requested operation - MSR Write", ex);
                    }
                }
                else //Not ready
                {
                    errorType = ErrorTypes.NotReady;
                    exception = new HardwareException("Device not ready for MSR Write");
                }

            }
            catch (Exception ex)
            {
                errorType = ErrorTypes.GeneralException;
                exception = new HardwareException("Unexpected error in MsrWriteCommandMessage", ex);
            }

            //Get response
            HardwareCommandProcessor.RespondWithContextSwitch(m_ResponseMethod, this, m_MessageId.Value, errorType, messageReturnObject, exception);
        }
        #endregion

        public MsrWriteCommandMessage(UInt32 msrAddrLoc, UInt64 msrDataValue, HardwareCommandResponse cmdResponse, object exceptionContext)
            : base(cmdResponse, exceptionContext)
        {
	        m_MsrAddressEnum         = msrAddrLoc;
	        m_MsrData                = msrDataValue;
            m_DeviceReady = true;
        }
    }

    public class MsrReadModifyWriteCommandMessage : BaseMsrCommandMessage, IHardwareCommandMessage, IHardwareCommandProcessor
    {
        #region Private data memberss
        protected UInt32 m_MsrAddressLoaction;
        protected ulong m_MsrAndMask;
        protected ulong m_MsrOrMask;
        #endregion

        void IHardwareCommandProcessor.ProcessHardwareCommand()
        {
            ErrorTypes errorType = ErrorTypes.NoException;
            IComparable messageReturnObject = null;
            Exception exception = null;
            // As in the write message, resolution happens outside the try blocks.
            IMsrWrapper msrDriver = IoC.Resolve<IMsrWrapper>();
            
            try
            {
                if (m_DeviceReady)
                {
                    try
                    {
                        // Both masks are handed to the driver unchanged; this class does not
                        // combine them with the current register value itself.
                        msrDriver.ReadModifyWrite(m_MsrAddressLoaction, m_MsrAndMask, m_MsrOrMask);
                        // Reports true on success, null otherwise.
                        messageReturnObject = true;
                    }
                    catch (Exception ex)
                    {
                        errorType = ErrorTypes.HardwareException;
                        exception = new HardwareException("Unable to perform the requested operation - MSR Read Modify Write", ex);
                    }
                }
                else //Not ready
                {
                    errorType = ErrorTypes.NotReady;
                    exception = new HardwareException("Device not ready for MSR Read Modify Write");
                }
            }
            catch (Exception ex)
            {
                errorType = ErrorTypes.GeneralException;
                exception = new HardwareException("Unexpected error in MsrReadModifyWriteCommandMessage", ex);
            }

            //Get response
            HardwareCommandProcessor.RespondWithContextSwitch(m_ResponseMethod, this, m_MessageId.Value, errorType, messageReturnObject, exception);
        }

        /// <summary>
        /// Unlike the write message, this constructor leaves readiness as the base constructor set
        /// it.
        /// </summary>
        public MsrReadModifyWriteCommandMessage(UInt32 msrAddrLoc, 
                                                ulong msrAndMask, 
                                                ulong msrOrMask,
                                                HardwareCommandResponse cmdResponse, 
                                                object exceptionContext)
            : base(cmdResponse, exceptionContext)
        {
	        m_MsrAddressLoaction    = msrAddrLoc;
	        m_MsrAndMask            = msrAndMask;
	        m_MsrOrMask             = msrOrMask;
        }
    }
}
