using System.Diagnostics.CodeAnalysis;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.DriverWrappers;
using Intel.Utilities;

namespace Intel.PerfTune.HardwareAbstraction
{
    /// <summary>
    /// Read command message class for reading from realtime turbo hardware
    /// </summary>
    public class RealTimeTurboAbstractionRead : BaseHardwareCommandMessage, IHardwareCommandMessage, IHardwareCommandProcessor
    {
        /// <summary>
        /// Read command message constructor
        /// </summary>
        /// <param name="cmdResponse">command response interface</param>
        /// <param name="exceptionContext">exception context</param>
        /// <returns>read message instance</returns>
        public RealTimeTurboAbstractionRead(HardwareCommandResponse cmdResponse, object exceptionContext)
            : base(exceptionContext)
        {
            // The generated id is assigned through the Id property; m_MessageId.Value is what the
            // response later reads.
            Id = EventIdGenerator.GenerateEventId();
            m_ResponseMethod = cmdResponse;
            m_DeviceReady = true; // there is no initialization required for this command handler
        }

        /// <summary>
        /// Read command message.
        /// </summary>
        void IHardwareCommandProcessor.ProcessHardwareCommand()
        {
            ErrorTypes errorcode = ErrorTypes.None;
            System.IComparable readdata = null;
            System.Exception returnEx = null;
            try
            {
                // Resolved on every call inside the try, so a resolution failure is reported as
                // UnexpectedError rather than thrown.
                IChipsetIoControl io = IoC.Resolve<IChipsetIoControl>();
                // Check if MCHBAR IO device exists return data
                if (m_DeviceReady)
                {
                    // The driver's uint is boxed as-is, with no narrowing. Driver failures end in
                    // the catch as UnexpectedError; this command has no UnableToExecute path.
                    readdata = (System.IComparable)io.ReadMchbarOffset(MchBarOffset.RealTimeTurbo, RealTimeTurboAbstractionConstants.DataWidth);
                }
                else
                {
                    errorcode = ErrorTypes.DeviceNotReady;
                    returnEx = new CommonDefs.HardwareException("Real-time turbo abstraction read device not ready");
                }
            }
            catch (System.Exception ex)
            {
                errorcode = ErrorTypes.UnexpectedError;
                returnEx = new CommonDefs.HardwareException("Unexpected error in Real-time turbo abstraction read command message", ex);
            }

            // Sent on every path, with readdata null when the read did not happen.
            HardwareCommandProcessor.RespondWithContextSwitch(
                m_ResponseMethod,
                this,
                m_MessageId.Value,
                errorcode,
                readdata,
                returnEx);
        }
    }
}
