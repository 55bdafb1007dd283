/*
 * Carries single reads and writes of stored ItemId values to the disk store as hardware command
 * messages. The abstract base fixes the item id, a fresh event id and the response callback at
 * construction and marks the message ready. When processed, the read message fetches the current
 * value from the IDiskStoreDevice resolved from the IoC container, and the write message stores
 * its value there. Both report the outcome through
 * HardwareCommandProcessor.RespondWithContextSwitch.
 */
using System;
using Intel.PerfTune.Contracts;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Instrumentation;
using Intel.PlatformDetection;
using Intel.Utilities;

namespace Intel.PerfTune.HardwareAbstraction
{
    /// <summary>
    /// Readiness is set once in the constructor, and nothing in this class recomputes it
    /// afterwards.
    /// </summary>
    public abstract class DiskStoreCommandMessage : BaseHardwareCommandMessage
    {

        #region Properties
        /// <summary>
        /// The key that is read or written in the Current slot of the disk store.
        /// </summary>
        protected ItemId m_ItemId;
        #endregion Properties

        #region Constructors

        public DiskStoreCommandMessage(ItemId itemId, HardwareCommandResponse cmdResponse, object exception_context)
            : base(exception_context)
        {
            m_MessageId = EventIdGenerator.GenerateEventId();
            m_ResponseMethod = cmdResponse;
            m_ItemId = itemId;
            m_DeviceReady = true;
        }
        #endregion Constructors
    }


    /// <summary>
    /// T only constrains the type parameter; the read passes on whatever IComparable the store
    /// returns, without casting it to T.
    /// </summary>
    public class DiskStoreReadCommandMessage<T> : DiskStoreCommandMessage, IHardwareCommandMessage, IHardwareCommandProcessor where T:IComparable
    {
        #region Constructors

        public DiskStoreReadCommandMessage(ItemId item_id, HardwareCommandResponse cmdResponse, object exceptionContext)
            : base(item_id,
                    cmdResponse,
                    exceptionContext)
        {
        }

        #endregion Constructors

        #region IHardwareCommandProcessor

        void IHardwareCommandProcessor.ProcessHardwareCommand()
        {
            ErrorTypes error = ErrorTypes.ERROR_NONE;
            IComparable data = null;
            Exception hce = null;

            if (m_DeviceReady)
            {
                try
                {
                    // The device is resolved again on each processing, so the read uses whichever
                    // IDiskStoreDevice is registered at that moment.
                    data = IoC.Resolve<IDiskStoreDevice>().ReadCurrentValue(m_ItemId);
                }
                catch (Exception e)
                {
                    // The error text names the store file, which is read by resolving the device
                    // from the container a second time.
                    System.Text.StringBuilder err = new System.Text.StringBuilder();
                    err.AppendFormat(Intel.PerfTune.HardwareAbstraction.Properties.Resources.FAIL_LoadTableFromDisk,
                                     IoC.Resolve<IDiskStoreDevice>().DiskStoreFileName);
                    error = ErrorTypes.ERROR_TYPE_UNEXPECTED;
                    hce = new HardwareException(err.ToString(), e);
                }
            }
            else
            {
                error = ErrorTypes.ERROR_TYPE_DEVICE_NOT_READY;
                hce = new HardwareException("Disk device is not ready");
            }

            HardwareCommandProcessor.RespondWithContextSwitch(m_ResponseMethod,
                                                              this,
                                                              m_MessageId.Value,
                                                              error,
                                                              data,
                                                              hce);
        }
        #endregion
    }

    /// <summary>
    /// Writes m_Value as the item's current value; the response data is a boolean success flag
    /// rather than the value.
    /// </summary>
    public class DiskStoreWriteCommandMessage<T> : DiskStoreCommandMessage, IHardwareCommandMessage, IHardwareCommandProcessor where T:IComparable
    {

        #region Properties
        protected T m_Value;
        #endregion Properties

        #region Constructors

        public DiskStoreWriteCommandMessage(ItemId item_id, T value, HardwareCommandResponse cmdResponse, object exceptionContext)
            : base(item_id,
                    cmdResponse,
                    exceptionContext)
        {
            m_Value = value;
        }

        #endregion Constructors

        #region IHardwareCommandProcessor

        void IHardwareCommandProcessor.ProcessHardwareCommand()
        {
            ErrorTypes error = ErrorTypes.ERROR_NONE;
            IComparable data = null;
            Exception hce = null;

            if (m_DeviceReady)
            {
                try
                {
                    // When the registered device is DiskStoreDevice, this call also saves the file
                    // if the value changed and auto-persist is on.
                    IoC.Resolve<IDiskStoreDevice>().StoreCurrentValue(m_ItemId, m_Value);
                }
                catch (Exception e)
                {
                    System.Text.StringBuilder err = new System.Text.StringBuilder();
                    err.AppendFormat(Intel.PerfTune.HardwareAbstraction.Properties.Resources.FAIL_LoadTableFromDisk,
                                     IoC.Resolve<IDiskStoreDevice>().DiskStoreFileName);
                    error = ErrorTypes.ERROR_TYPE_UNEXPECTED;
                    hce = new HardwareException(err.ToString(), e);
                }
            }
            else
            {
                error = ErrorTypes.ERROR_TYPE_DEVICE_NOT_READY;
                hce = new HardwareException("Disk device is not ready");
            }

            // data becomes a boxed bool that is true only when no error was recorded, so a failed
            // write responds with false plus the exception.
            data = (error == ErrorTypes.ERROR_NONE);

            HardwareCommandProcessor.RespondWithContextSwitch(m_ResponseMethod,
                                                              this,
                                                              m_MessageId.Value,
                                                              error,
                                                              data,
                                                              hce);
        }
        #endregion
    }

}
