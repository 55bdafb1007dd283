using System;
using System.Diagnostics.CodeAnalysis;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.DriverWrappers;
using Intel.PerfTune.Instrumentation;
using Intel.Utilities;

namespace Intel.PerfTune.HardwareAbstraction
{
    #region Base Hardware Command Message for IO Access classes
    /// <summary>
    /// Base hardware command message for Port-based or Memory Mapped IO
    /// </summary>
    public abstract class BaseIoCommandMessage : BaseHardwareCommandMessage, IHardwareCommandMessage, IHardwareCommandProcessor
    {
        /// <summary>
        /// Shared constant definition for bits per byte value used in various derivate command classes
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1504:ReviewMisleadingFieldNames")]
        protected const uint m_BitsPerByte = 8;
        /// <summary>
        /// Hardware Command member declaration for chipset I/O access
        /// </summary>
        protected IChipsetIoControl m_Io;
        /// <summary>
        /// Nullable type for 1, 2 or 4 byte data width
        /// </summary>
        protected uint? m_DataWidthInBytes;

        /// <summary>
        /// Sets id member
        /// </summary>
        public override EventId Id
        {
            // Every assignment re-runs the readiness check, so m_DeviceReady reflects the members
            // after the change, not the true set by the constructor.
            set { base.Id = value; _CheckAndSetMemberInitialization(); }
        }
        /// <summary>
        /// Sets response handler member
        /// </summary>
        public override HardwareCommandResponse ResponseHandler
        {
            // Assigning a handler re-evaluates readiness; a null response method leaves the
            // command not ready, and processing then reports DeviceNotReady.
            set { base.ResponseHandler = value; _CheckAndSetMemberInitialization(); }
        }

        /// <summary>
        /// Hardware Command Message Constructor.
        /// Instantiates the IO interface.
        /// </summary>
        /// <param name="dataWidth"> size of data width </param>
        /// <param name="cmdResponse"> response handler</param>
        /// <param name="exceptionContext"> context for exceptions </param>
        public BaseIoCommandMessage(uint dataWidth, HardwareCommandResponse cmdResponse, Object exceptionContext)
            : base(exceptionContext)
        {
            // The IO interface is resolved once here and reused by every ProcessHardwareCommand
            // call on this instance.
            m_Io = IoC.Resolve<IChipsetIoControl>();
            m_MessageId = EventIdGenerator.GenerateEventId();
            m_ResponseMethod = cmdResponse;
            // Only 1, 2 or 4 bytes are accepted; any other width throws before a derived
            // constructor body runs, so m_DataWidthInBytes always has a value afterwards.
            if ((dataWidth == 4) || (dataWidth == 2) || (dataWidth == 1))
            {
                m_DataWidthInBytes = dataWidth;
            }
            else
            {
                throw new Exception("IO Command Message Data Width requested is of an invalid size!");
            }
            // Readiness is set directly here; only the Id and ResponseHandler setters re-run
            // _CheckAndSetMemberInitialization later.
            m_DeviceReady = true; // there is no initialization required for this command handler
        }

        /// <summary>
        /// Virtual method for setting the initializiation for this class against the various setters and the inherited members
        /// </summary>
        protected virtual bool _CheckAndSetMemberInitialization()
        {
            // All four conditions must hold; if any one fails, readiness is cleared even though
            // the constructor had set it. The width test repeats the constructor's because the
            // field is protected and a derived class can change it.
            if ((m_ResponseMethod != null) && 
                m_MessageId.HasValue && 
                (m_Io != null) && 
                ((m_DataWidthInBytes == 4) || (m_DataWidthInBytes == 2) || (m_DataWidthInBytes == 1)))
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
    #endregion

    #region Memory Mapped IO Read/Write command message classes
    /// <summary>
    /// Memory Mapped IO Read command message class
    /// </summary>
    public class MemoryMappedIoReadCommandMessage : BaseIoCommandMessage, IHardwareCommandMessage, IHardwareCommandProcessor
    {
        /// <summary>
        /// Memory Mapped IO Read address
        /// </summary>
        protected uint? m_IoAddress = null;

        /// <summary>
        /// Memory Mapped IO read constructor
        /// </summary>
        /// <param name="ioAddress">bar + offsets, etc.. for IO</param>
        /// <param name="dataWidth">data width</param>
        /// <param name="cmdResponse">command message response delegate</param>
        /// <param name="exceptionContext">exception context</param>
        public MemoryMappedIoReadCommandMessage(uint ioAddress, uint dataWidth,
            HardwareCommandResponse cmdResponse, Object exceptionContext)
            : base(dataWidth, cmdResponse, exceptionContext)
        {
            m_IoAddress = ioAddress;
        }

        /// <summary>
        /// Memory Mapped IO read command message
        /// </summary>
        void IHardwareCommandProcessor.ProcessHardwareCommand()
        {
            ErrorTypes errorcode = ErrorTypes.None;
            System.IComparable readdata = null;
            Exception returnEx = null;
            try
            {
                if (m_DeviceReady)
                {
                    try
                    {
                        uint readDataUnsigned;
                        // The driver takes the width in bits: 1, 2 or 4 bytes become 8, 16 or 32.
                        m_Io.MemoryMappedIoRead(m_IoAddress.Value, m_DataWidthInBytes.Value * m_BitsPerByte, out readDataUnsigned);
                        // The driver fills a full uint; the narrowing casts keep only the low
                        // bytes. For example, 0x12345678 read at width 2 becomes the ushort
                        // 0x5678. The boxed type (byte, ushort or uint) tells the responder the
                        // width.
                        switch (m_DataWidthInBytes) // always has value by check in constructors
                        {
                            case 1:
                                byte readData8 = (byte)readDataUnsigned;
                                readdata = readData8;
                                break;
                            case 2:
                                ushort readData16 = (ushort)readDataUnsigned;
                                readdata = readData16;
                                break;
                            case 4:
                                readdata = readDataUnsigned;
                                break;
                            default:
                                // The constructor's width check means this is not reached
                                // normally; if it is, the inner catch reports it as
                                // UnableToExecute.
                                throw new HardwareException("Unable to perform the requested operation - Memory Mapped IO Read - Invalid Size Request");
                        }
                    }
                    catch(Exception ex)
                    {
                        // Driver failures and the invalid-size throw both end here and are
                        // reported as UnableToExecute, as opposed to UnexpectedError.
                        errorcode = ErrorTypes.UnableToExecute;
                        returnEx = new HardwareException("Unable to perform the requested operation - Memory Mapped IO Read", ex);
                        // Cleared so a failed read never hands back a value.
                        readdata = null;
                    }
                }
                else
                {
                    errorcode = ErrorTypes.DeviceNotReady;
                    returnEx = new HardwareException("Device not ready for Memory Mapped IO Read");
                }
            }
            catch(Exception ex)
            {
                // Only failures outside the inner try land here, and they are reported as
                // UnexpectedError.
                errorcode = ErrorTypes.UnexpectedError;
                returnEx = new HardwareException("Unexpected error in MemoryMappedIoReadCommandMessage", ex);
            }

            // This call sits outside both try blocks, so the handler is invoked on every path. Any
            // exception raised here, such as m_MessageId having no value, reaches the caller
            // instead of the handler.
            HardwareCommandProcessor.RespondWithContextSwitch(
                m_ResponseMethod,
                this,
                m_MessageId.Value,
                errorcode,
                readdata,
                returnEx);
        }
    }

    /// <summary>
    /// Memory Mapped IO Write command message class
    /// </summary>
    public class MemoryMappedIoWriteCommandMessage : BaseIoCommandMessage, IHardwareCommandMessage, IHardwareCommandProcessor
    {
        /// <summary>
        /// Memory Mapped IO Write address
        /// </summary>
        protected uint? m_IoAddress = null;
        /// <summary>
        /// Memory Mapped IO Write data
        /// </summary>
        protected uint? m_IoData = null;

        /// <summary>
        /// Memory Mapped IO write constructor
        /// </summary>
        /// <param name="ioAddress">bar + offsets, etc.. for IO</param>
        /// <param name="ioData">data to write</param>
        /// <param name="dataWidth">data width</param>
        /// <param name="cmdResponse">command message response delegate</param>
        /// <param name="exceptionContext">exception context</param>
        public MemoryMappedIoWriteCommandMessage(uint ioAddress, uint ioData, uint dataWidth, 
            HardwareCommandResponse cmdResponse, Object exceptionContext)
            : base(dataWidth, cmdResponse, exceptionContext)
        {
            // The write data is narrowed to the width once, at construction. For example, 0x1FF
            // with width 1 is stored as 0xFF. The default case is not reached because the base
            // constructor throws first.
            switch (m_DataWidthInBytes) // always has value by check in constructors
            {
                case 1:
                    byte arg8 = (byte)ioData;
                    m_IoData = arg8;
                    break;
                case 2:
                    ushort arg16 = (ushort)ioData;
                    m_IoData = arg16;
                    break;
                case 4:
                    m_IoData = ioData;
                    break;
                default:
                    m_DeviceReady = false;
                    break;
            }
            m_IoAddress = ioAddress;
        }

        /// <summary>
        /// Memory Mapped IO write command message.
        /// </summary>
        void IHardwareCommandProcessor.ProcessHardwareCommand()
        {

            ErrorTypes errorcode = ErrorTypes.None;
            System.IComparable returndata = null;
            Exception returnEx = null;
            try
            {
                if (m_DeviceReady)
                {
                    try
                    {
                        // The data is already narrowed, and the width goes to the driver in bits
                        // (width * 8).
                        m_Io.MemoryMappedIoWrite(
                            m_IoAddress.Value,
                            m_IoData.Value,
                            m_DataWidthInBytes.Value * m_BitsPerByte);
                        // true marks success; on any failure the returned data stays null.
                        returndata = true;
                    }
                    catch (Exception ex)
                    {
                        errorcode = ErrorTypes.UnableToExecute;
                        returnEx = new HardwareException("Unable to perform the requested operation - Memory Mapped IO Write", ex);
                    }
                }
                else
                {
                    errorcode = ErrorTypes.DeviceNotReady;
                    returnEx = new HardwareException("Device not ready for IO Write");
                }
            }
            catch (Exception ex)
            {
                errorcode = ErrorTypes.UnexpectedError;
                returnEx = new HardwareException("Unexpected error in MemoryMappedIoWriteCommandMessage", ex);
            }
            HardwareCommandProcessor.RespondWithContextSwitch(
                m_ResponseMethod,
                this,
                m_MessageId.Value,
                errorcode,
                returndata,
                returnEx);
        }
    }

    /// <summary>
    /// Memory Mapped IO Read Modify Write command message class
    /// </summary>
    public class MemoryMappedIoReadModifyWriteCommandMessage : BaseIoCommandMessage, IHardwareCommandMessage, IHardwareCommandProcessor
    {
        /// <summary>
        /// Memory Mapped IO Read Modify Write address
        /// </summary>
        protected uint? m_IoAddress = null;
        /// <summary>
        /// Memory Mapped IO Read ModifyWrite And Mask
        /// </summary>
        protected uint? m_IoAndMask = null;
        /// <summary>
        /// Memory Mapped IO Read Modify Write OR mask
        /// </summary>
        protected uint? m_IoOrMask = null;

        /// <summary>
        /// Memory Mapped IO Read Modify Write constructor
        /// </summary>
        /// <param name="ioAddress">bar + offsets, etc.. for IO</param>
        /// <param name="ioAndMask">And mask to modify data being read</param>
        /// <param name="ioOrMask">Or mask to modify data being read</param>
        /// <param name="dataWidth">data width</param>
        /// <param name="cmdResponse">command message response delegate</param>
        /// <param name="exceptionContext">exception context</param>
        public MemoryMappedIoReadModifyWriteCommandMessage(uint ioAddress, uint ioAndMask, uint ioOrMask, uint dataWidth,
            HardwareCommandResponse cmdResponse, Object exceptionContext)
            : base(dataWidth, cmdResponse, exceptionContext)
        {
            // Unlike the write data, the address and both masks are stored as full 32-bit values
            // and are not narrowed to the data width here.
            m_IoAddress = ioAddress;
            m_IoAndMask = ioAndMask;
            m_IoOrMask = ioOrMask;
        }

        /// <summary>
        /// Memory Mapped IO Read Modify Write command message
        /// </summary>
        void IHardwareCommandProcessor.ProcessHardwareCommand()
        {
            ErrorTypes errorcode = ErrorTypes.None;
            System.IComparable returndata = null;
            Exception returnEx = null;
            try
            {
                if (m_DeviceReady)
                {
                    try
                    {
                        // The masks and the width in bits go to a single driver call; no read
                        // value comes back, only true on success.
                        m_Io.MemoryMappedIoReadModifyWrite(m_IoAddress.Value,
                                                m_IoAndMask.Value,
                                                m_IoOrMask.Value,
                                                m_DataWidthInBytes.Value * m_BitsPerByte);
                        returndata = true;
                    }
                    catch (Exception ex)
                    {
                        errorcode = ErrorTypes.UnableToExecute;
                        returnEx = new HardwareException("Unable to perform the requested operation - Memory Mapped IO Read Modify Write", ex);
                    }
                }
                else
                {
                    errorcode = ErrorTypes.DeviceNotReady;
                    returnEx = new HardwareException("Memory Mapped I/O Device not ready for Read Modify Write");
                }
            }
            catch (Exception ex)
            {
                errorcode = ErrorTypes.UnexpectedError;
                returnEx = new HardwareException("Unexpected error in MemoryMappedIoReadModifyWriteCommandMessage", ex);
            }
            
            HardwareCommandProcessor.RespondWithContextSwitch(
                m_ResponseMethod,
                this,
                m_MessageId.Value,
                errorcode,
                returndata,
                returnEx);
        }
    }
    #endregion

    #region Port-based IO read/write command message class
    /// <summary>
    /// Port based IO read command message class
    /// </summary>
    public class PortIoReadCommandMessage : BaseIoCommandMessage, IHardwareCommandMessage, IHardwareCommandProcessor
    {
        /// <summary>
        /// Port IO address
        /// </summary>
        protected uint? m_IoDataPort = null;

        /// <summary>
        /// Port IO read constructor
        /// </summary>
        /// <param name="ioDataPort">Port Address of IO data</param>
        /// <param name="dataWidth">Port Data Width</param>
        /// <param name="cmdResponse">Handle Call Back</param>
        /// <param name="exceptionContext">exception context</param>
        public PortIoReadCommandMessage(uint ioDataPort, uint dataWidth,
            HardwareCommandResponse cmdResponse, Object exceptionContext)
            : base(dataWidth, cmdResponse, exceptionContext)
        {
            m_IoDataPort = ioDataPort;            
        }

        /// <summary>
        /// Port-based IO read command message
        /// </summary>
        void IHardwareCommandProcessor.ProcessHardwareCommand()
        {
            ErrorTypes errorcode = ErrorTypes.None;
            System.IComparable readdata = null;
            Exception returnEx = null;
            try
            {
                if (m_DeviceReady)
                {
                    try
                    {
                        uint readDataUnsigned;
                        // The width is passed in bits, e.g. 4 bytes becomes 32.
                        m_Io.PortIoRead(m_IoDataPort.Value,
                            m_DataWidthInBytes.Value * m_BitsPerByte,
                            out readDataUnsigned);

                        // The same narrowing as the memory-mapped read: only the low byte or word
                        // of the driver's uint is returned, boxed at the requested width.
                        switch (m_DataWidthInBytes) // always has value by check in constructors
                        {
                            case 1:
                                byte readData8 = (byte)readDataUnsigned;
                                readdata = readData8;
                                break;
                            case 2:
                                ushort readData16 = (ushort)readDataUnsigned;
                                readdata = readData16;
                                break;
                            case 4:
                                readdata = readDataUnsigned;
                                break;
                            default:
                                throw new HardwareException("Unable to perform the requested operation - Port-based IO Read - Invalid Size Request");
                        }
                    }
                    catch (Exception ex)
                    {
                        errorcode = ErrorTypes.UnableToExecute;
                        returnEx = new HardwareException("Unable to perform the requested operation - Port-based IO Read", ex);
                        // Cleared so a failed port read never returns a partial value.
                        readdata = null;
                    }
                }
                else
                {
                    errorcode = ErrorTypes.DeviceNotReady;
                    returnEx = new HardwareException("Device not ready for Port-based IO Read");
                }
            }
            catch (Exception ex)
            {
                errorcode = ErrorTypes.UnexpectedError;
                returnEx = new HardwareException("Unexpected error in PortIoReadCommandMessage", ex);
            }

            // Outside the try blocks, the response is sent on every path, including after
            // DeviceNotReady or an error.
            HardwareCommandProcessor.RespondWithContextSwitch(
                m_ResponseMethod,
                this,
                m_MessageId.Value,
                errorcode,
                readdata,
                returnEx);
        }
    }
    #endregion
}
