/*
 * Runs one background thread that dispatches virtual device commands to handlers registered per
 * item and command type. The constructor builds the hardware command processor, device detection
 * and six virtual devices, and lets each device initialize its derived items. It then starts a
 * thread that polls a prioritized queue. SendMessage resolves a message's handler from the
 * registration dictionary, with fallbacks for two read commands, and queues the message; the
 * thread later runs that handler. Per-event status flags and exceptions live in two dictionaries
 * under one reader-writer lock. Responses to callers are delivered in order on a thread-pool
 * thread, through a static queue shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.Config;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.HardwareAbstraction;
using Intel.PerfTune.ServerUtilities;
using Intel.PerfTune.DeviceData;
using Intel.PerfTune.VirtualDevices.Properties;

using Intel.Utilities;

namespace Intel.PerfTune.VirtualDevices
{
    public class VirtualDeviceCommandProcessor : IVirtualDeviceCommandProcessor
    {
        #region Instance Data

        protected EventId m_CurrentEventId;

        /// <summary>
        /// Shared with every virtual device created in the constructor; Shutdown and a fatal error
        /// in the processing loop both shut it down.
        /// </summary>
        protected HardwareCommandProcessor m_HwCommandProcessor;
        protected DeviceDetection m_DeviceDetection;
        /// <summary>
        /// Holds messages accepted by SendMessage, each already carrying its handler and queued
        /// with its own PriorityLevel, until the processing thread retrieves them.
        /// </summary>
        protected PrioritizedQueue<IVirtualDeviceCommandMessage> m_VdAbstractionQueue;
        protected Thread m_MessageProcessorThread;
        /// <summary>
        /// Set by Shutdown and checked by the processing loop once per pass; the loop sleeps 50 ms
        /// at a time when idle.
        /// </summary>
        protected bool m_Shutdown;
        /// <summary>
        /// Set only when an exception escapes the processing loop, after which the thread has ended
        /// and queued messages are no longer run.
        /// </summary>
        protected bool m_FatalError;
        protected ExceptionHandler m_ExceptionHandler;
        internal VirtualClockDevice m_VirtualClockDevice;
        internal VirtualVoltageDevice m_VirtualVoltageDevice;
        internal VirtualProcessorDevice m_VirtualProcessorDevice;
        internal VirtualBiosDevice m_VirtualBiosDevice;
        internal VirtualDiskStoreDevice m_VirtualDiskStoreDevice;
        internal VirtualThermalDevice m_VirtualThermalDevice;

        /// <summary>
        /// Maps an (item, command type) pair to its handler; filled through RegisterProcessCommand
        /// and read by SendMessage and CheckDevicePresence.
        /// </summary>
        private Dictionary<CommandKey, ProcessVirtualDeviceCommand> processCommandDictionary;

        /// <summary>
        /// Backing delegate for OnItemNotSupported; the processing loop and the hardware exception
        /// callback invoke it directly, so null means there are no subscribers.
        /// </summary>
        private VirtualDeviceUnsupportedResponse _OnItemNotSupported;

        public Dictionary<CommandKey, ProcessVirtualDeviceCommand> ProcessCommandDictionary
        {
            get { return processCommandDictionary; }
            private set { processCommandDictionary = value; }
        }

        public event VirtualDeviceUnsupportedResponse OnItemNotSupported
        {
            // Combines the handler into the backing delegate with a compare-and-swap retry loop
            // instead of a lock, repeating the combine when another thread changed the field in
            // between.
            add
            {
                VirtualDeviceUnsupportedResponse InitialValue = _OnItemNotSupported;
                VirtualDeviceUnsupportedResponse newValue;

                do
                {
                    newValue = InitialValue;
                    newValue = (VirtualDeviceUnsupportedResponse)Delegate.Combine(newValue, value);
                    InitialValue = Interlocked.CompareExchange(ref _OnItemNotSupported, newValue, InitialValue);
                } while (InitialValue != newValue);
            }
            // Mirrors add, removing the handler with the same compare-and-swap retry loop.
            remove
            {
                VirtualDeviceUnsupportedResponse InitialValue = _OnItemNotSupported;
                VirtualDeviceUnsupportedResponse newValue;

                do
                {
                    newValue = InitialValue;
                    newValue = (VirtualDeviceUnsupportedResponse)Delegate.Remove(newValue, value);
                    InitialValue = Interlocked.CompareExchange(ref _OnItemNotSupported, newValue, InitialValue);
                } while (InitialValue != newValue);
            }
        }

        public bool FatalError
        {
            get
            {
                return m_FatalError;
            }
        }

        public Dictionary<EventId, List<Exception>> Errors
        {
            get { return errors; }
            private set { errors = value; }
        }

        public Dictionary<EventId, ErrorTypes> Status
        {
            get { return status; }
            private set { status = value; }
        }

        public ReaderWriterLock ErrorStatusLock
        {
            get { return errorStatusLock; }
            private set { errorStatusLock = value; }
        }

        /// <summary>
        /// Must run before UpdateErrorInfo for the same event, because that method indexes both
        /// dictionaries directly. A second call with the same event id throws from Dictionary.Add
        /// on Status before Errors is touched. The writer lock waits up to Int32.MaxValue
        /// milliseconds.
        /// </summary>
        public void AddErrorInfo(EventId eventId)
        {
            ErrorStatusLock.AcquireWriterLock(Int32.MaxValue);
            try
            {
                Status.Add(eventId, ErrorTypes.NO_ERROR);

                Errors.Add(eventId, new List<Exception>());
            }
            finally
            {
                ErrorStatusLock.ReleaseWriterLock();
            }
        }

        public void UpdateErrorInfo(EventId eventId, ErrorTypes errorStatus, Exception error)
        {
            ErrorStatusLock.AcquireWriterLock(Int32.MaxValue);
            try
            {
                // Flags accumulate with bitwise OR, so a later update never clears bits set
                // earlier; an event id not added by AddErrorInfo throws KeyNotFoundException here.
                Status[eventId] = Status[eventId] | errorStatus;
                // A null exception updates only the status flags.
                if (error != null)
                {
                    Errors[eventId].Add(error);
                }
            }
            finally
            {
                ErrorStatusLock.ReleaseWriterLock();
            }
        }

        public void RemoveErrorInfo(EventId eventId)
        {
            ErrorStatusLock.AcquireWriterLock(Int32.MaxValue);
            try
            {
                // Removing an unknown event id does nothing, since Dictionary.Remove just returns
                // false.
                Status.Remove(eventId);
                Errors.Remove(eventId);
            }
            finally
            {
                ErrorStatusLock.ReleaseWriterLock();
            }
        }

        protected ReaderWriterLock m_EventIdRwl = new ReaderWriterLock();
        protected int m_Timeout = 250;

        protected Dictionary<ItemId, List<ItemId>> m_AggregatedDerivedToDependencies = new Dictionary<ItemId, List<ItemId>>();
        protected Dictionary<ItemId, List<ItemId>> m_AggregatedItemsToDerived = new Dictionary<ItemId, List<ItemId>>();

        /// <summary>
        /// Every virtual device built in the constructor, in creation order; derived-item
        /// initialization and both derived-item queries iterate this list.
        /// </summary>
        internal List<BaseVirtualDevice> m_VirtualDeviceList = new List<BaseVirtualDevice>();
        #endregion

        #region Error Tracking

        public Dictionary<EventId, List<Exception>> errors = new Dictionary<EventId, List<Exception>>();
        private Dictionary<EventId, ErrorTypes> status = new Dictionary<EventId, ErrorTypes>();
        /// <summary>
        /// One lock guards both Status and Errors, so the two dictionaries change together for each
        /// event id.
        /// </summary>
        private ReaderWriterLock errorStatusLock = new ReaderWriterLock();
        #endregion
        #region Public Functions

        #region Initializers

        public VirtualDeviceCommandProcessor(PerfTuneConfig perfTuneConfigObject)
        {
            // The exception handler is set before the hardware command processor is created,
            // because that processor takes it as its error callback.
            m_ExceptionHandler = _VirtualDeviceExceptionHandler;
            m_HwCommandProcessor = new HardwareCommandProcessor(m_ExceptionHandler);

            m_DeviceDetection = new DeviceDetection(perfTuneConfigObject);

            // Created before the devices, each of which is handed this processor, so the
            // registration dictionary already exists while they are constructed.
            processCommandDictionary = new Dictionary<CommandKey, ProcessVirtualDeviceCommand>();

            //create and populate list of virtual device to be managed by the
            m_VirtualClockDevice = new VirtualClockDevice(m_HwCommandProcessor, this);
            m_VirtualDeviceList.Add(m_VirtualClockDevice);
            m_VirtualVoltageDevice = new VirtualVoltageDevice(m_HwCommandProcessor, this);
            m_VirtualDeviceList.Add(m_VirtualVoltageDevice);
            m_VirtualProcessorDevice = new VirtualProcessorDevice(m_HwCommandProcessor, this);
            m_VirtualDeviceList.Add(m_VirtualProcessorDevice);
            m_VirtualThermalDevice = new VirtualThermalDevice(m_HwCommandProcessor, this);
            m_VirtualDeviceList.Add(m_VirtualThermalDevice);

            m_VirtualBiosDevice = new VirtualBiosDevice(m_HwCommandProcessor, this);
            m_VirtualDeviceList.Add(m_VirtualBiosDevice);

            m_VirtualDiskStoreDevice = new VirtualDiskStoreDevice(m_HwCommandProcessor, this);
            m_VirtualDeviceList.Add(m_VirtualDiskStoreDevice);

            // create derived mappings from our derived monitor devices
            foreach (BaseVirtualDevice vd in m_VirtualDeviceList)
            {
                // Runs only after all six devices exist, in list order.
                vd.InitializeDerivedItems();
            }

            // The queue must exist before the thread starts, because the loop reads its Count
            // immediately.
            m_VdAbstractionQueue = new PrioritizedQueue<IVirtualDeviceCommandMessage>();
            m_MessageProcessorThread = new Thread(_VdMessageProcessor);
            m_MessageProcessorThread.Name = "VirtualDeviceCommandProcessorThread";
            m_Shutdown = false;

            // Started last, so the loop only ever sees a fully built processor.
            m_MessageProcessorThread.Start();
        }

        public void Shutdown()
        {
            Boolean joinSuccessful = false;

            // Gives the loop 250 ms to see the flag and return before the thread is aborted.
            m_Shutdown = true;
            joinSuccessful = m_MessageProcessorThread.Join(250);
            if (!joinSuccessful)
            {
                m_MessageProcessorThread.Abort();
            }

            // The hardware processor is stopped only after the message thread has been joined or
            // aborted.
            m_HwCommandProcessor.Shutdown();
        }

        #endregion


        #region Commands

        // accessors
        //
        public Boolean SendMessage(IVirtualDeviceCommandMessage message)
        {
            // Resolves the handler here, on the caller's thread, and stores it on the message, so
            // the processing thread only has to invoke it. The message must also implement
            // IVirtualDeviceCommandProcessing. Any failure in the casts or the lookup is rethrown
            // as ApplicationException.
            Boolean success = false;

            EventId eventId = message.IdOfEvent;

            try
            {
                ((IVirtualDeviceCommandProcessing)message).IdOfEvent = eventId;
                CommandKey commandKey = new CommandKey();
                commandKey.item = message.IdOfItem;
                commandKey.commandType = ((IVirtualDeviceCommandProcessing)message).MessageCommandType;

                // An exact (item, command) registration wins; otherwise READ_ITEM falls back to
                // the item's READ_COMMITTED_ITEM handler, and READ_DERIVED_DEPENDENCY falls back
                // to its READ_ITEM_VALUE_AT_BOOT handler. For example, a READ_ITEM for an item
                // registered only for READ_COMMITTED_ITEM is queued with that handler. If the
                // fallback key is also absent, the indexer throws and the caller gets
                // ApplicationException.
                if (processCommandDictionary.ContainsKey(commandKey))
                {
                    ((IVirtualDeviceCommandProcessing)message).ProcessCommand = processCommandDictionary[commandKey];
                }
                else if(commandKey.commandType.Equals(VirtualDeviceCommandType.READ_ITEM))
                {
                    commandKey.commandType = VirtualDeviceCommandType.READ_COMMITTED_ITEM;

                    ((IVirtualDeviceCommandProcessing)message).ProcessCommand = processCommandDictionary[commandKey];
                }
                else if (commandKey.commandType.Equals(VirtualDeviceCommandType.READ_DERIVED_DEPENDENCY))
                {
                    commandKey.commandType = VirtualDeviceCommandType.READ_ITEM_VALUE_AT_BOOT;

                    ((IVirtualDeviceCommandProcessing)message).ProcessCommand = processCommandDictionary[commandKey];
                }
                else
                {
                   // Any other unregistered command is rejected without queuing, returning false
                   // instead of throwing.
                   return false;
                }

                // The handler runs later on the processing thread, so true means the message was
                // accepted, not that the command completed.
                m_VdAbstractionQueue.SendMessage(message, ((IVirtualDeviceCommandProcessing)message).PriorityLevel);
                success = true;
            }
            catch (Exception e)
            {
                throw new ApplicationException("Not able to send the message to the Virtual Device command queue.", e);
            }

            return success;
        }

        /// <summary>
        /// Collects, across every derived-monitor device, the items derived from itemId. Results
        /// from several devices are appended in device list order, and an item that no device knows
        /// gives an empty list.
        /// </summary>
        public List<ItemId> GetItemsDerivedFrom(ItemId itemId)
        {
            List<ItemId> derivedItems = new List<ItemId>();

            foreach (BaseVirtualDevice vd in m_VirtualDeviceList)
            {
                DefaultDerivedMonitorDeviceImplementation dd = vd as DefaultDerivedMonitorDeviceImplementation;
                if (dd != null)
                {
                    foreach (ItemId id in dd.DerivedFromItems.Keys)
                    {
                        // Each key is compared with == rather than looked up, so every device's
                        // list is still scanned in full.
                        if (id == itemId)
                        {
                            derivedItems.AddRange(dd.DerivedFromItems[id]);
                        }
                    }
                }
            }

            return derivedItems;
        }

        /// <summary>
        /// Unlike GetItemsDerivedFrom, this stops at the first device in list order that knows
        /// itemId and returns that device's dependency list. A new empty list means no device
        /// derives that item.
        /// </summary>
        public List<ItemId> GetDerivedItemDependencies(ItemId itemId)
        {
            List<ItemId> dependencies = new List<ItemId>();

            foreach (BaseVirtualDevice vd in m_VirtualDeviceList)
            {
                DefaultDerivedMonitorDeviceImplementation dd = vd as DefaultDerivedMonitorDeviceImplementation;
                if (dd != null)
                {
                    foreach (ItemId id in dd.DerivedToDependencies.Keys)
                    {
                        if (id == itemId)
                        {
                            return dd.DerivedToDependencies[id];
                        }
                    }
                }
            }

            return dependencies;
        }

        /// <summary>
        /// An item counts as present when it has a handler for READ_ITEM or READ_COMMITTED_ITEM,
        /// the two keys SendMessage can resolve for a READ_ITEM request.
        /// </summary>
        public Boolean CheckDevicePresence(ItemId itemId)
        {
            CommandKey commandKey = new CommandKey();
            commandKey.item = itemId;
            commandKey.commandType = VirtualDeviceCommandType.READ_ITEM;

            CommandKey committedCommandKey = new CommandKey();
            committedCommandKey.item = itemId;
            committedCommandKey.commandType = VirtualDeviceCommandType.READ_COMMITTED_ITEM;

            if (processCommandDictionary.ContainsKey(commandKey) || processCommandDictionary.ContainsKey(committedCommandKey))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The first registration of a key wins. A later one replaces it only when forceOwnership
        /// is true; otherwise it is dropped, leaving only the trace line that every call logs.
        /// </summary>
        public void RegisterProcessCommand(CommandKey commandKey, ProcessVirtualDeviceCommand commandToRegister, bool forceOwnership)
        {
            LoggerBase<Logger>.Trace(String.Format("Virtual Device Command Supported ({0}, {1}) forceownership={2}.", commandKey.item, commandKey.commandType, forceOwnership));

            if (!processCommandDictionary.ContainsKey(commandKey))
            {
                processCommandDictionary.Add(commandKey, commandToRegister);
            }
            else
            {
                if (forceOwnership)
                {
                    processCommandDictionary[commandKey] = commandToRegister;
                }
            }
        }

        #endregion

        #endregion

        #region Private Functions

        //virtual device queue processing function: will de-queue received messages and attempt to process them.
        protected void _VdMessageProcessor()
        {
            // Polls the queue, handling at most one message per pass, until m_Shutdown is set.
            // Exceptions raised while running a message are caught per message, so the loop
            // continues. Only an exception escaping those catch blocks ends the thread, through
            // the outer catch.
            IVirtualDeviceCommandMessage message;
            ProcessVirtualDeviceCommand processCommand;
            List<Exception> eventIdErrors = new List<Exception>();

            try
            {
                while (!m_Shutdown)
                {
                    message = null;

                    if (m_VdAbstractionQueue.Count > 0)
                    {
                        try
                        {
                            message = m_VdAbstractionQueue.RetrieveMessage();
                            // A message whose MessageReady is false is not run; the exception
                            // thrown below is handled by the general catch, which traces it and
                            // reports the item as unsupported.
                            if (((IVirtualDeviceCommandProcessing)message).MessageReady)
                            {
                                processCommand = ((IVirtualDeviceCommandProcessing)message).ProcessCommand;
                                processCommand((IVirtualDeviceCommandProcessing)message);
                            }
                            else
                            {
                                throw new Exception("Virtual Device Command Message not fully initialized");
                            }
                        }
                        catch (DeviceNotPresentException ex)
                        {
                            // With subscribers, an absent device is reported to them and logged as
                            // a warning; with none, it is only traced.
                            if (_OnItemNotSupported != null)
                            {
                                StringBuilder errorSummaryMessage = new StringBuilder();
                                _OnItemNotSupported(message.IdOfItem);
                                eventIdErrors.Add(ex);
                                errorSummaryMessage.AppendFormat(Resources.FAIL_DeviceNotPresent, ItemIdUtil.GetLocalizedItemIdString(message.IdOfItem));
                                ExceptionHandling.Log(System.Diagnostics.EventLogEntryType.Warning, errorSummaryMessage.ToString(), eventIdErrors, ExceptionHandling.DefaultAppName, ExceptionHandling.DefaultFileName);
                            }
                            else
                            {
                                LoggerBase<Logger>.TraceError(ex.ToString());
                            }
                        }
                        catch (Exception e)
                        {
                            LoggerBase<Logger>.TraceError(e.ToString());
                            // Any other failure, including an unready message, also tells
                            // subscribers the item is unsupported.
                            _OnItemNotSupported?.Invoke(message.IdOfItem);
                        }
                    }

                    // Sleeps only when the queue is empty, so a backlog is drained without pauses.
                    if (m_VdAbstractionQueue.Count == 0)
                    {
                        Thread.Sleep(50);
                    }
                }
            }
            catch (Exception e)
            {
                // Marks the processor as failed and stops the hardware processor; the thread then
                // ends, so messages sent afterwards stay queued.
                m_FatalError = true;

                m_HwCommandProcessor.Shutdown();
                eventIdErrors.Add(e);
                ExceptionHandling.Log(System.Diagnostics.EventLogEntryType.Error, Resources.FAIL_UnexpectedError, eventIdErrors, ExceptionHandling.DefaultAppName, ExceptionHandling.DefaultFileName);
            }
        }

        /// <summary>
        /// Error callback given to the hardware command processor; vdCmd must be an
        /// IVirtualDeviceCommandMessage. Only DeviceNotPresentException is acted on, and any other
        /// exception type is ignored here. Unlike the loop, an absent device with no subscribers is
        /// logged as an error here rather than traced.
        /// </summary>
        protected void _VirtualDeviceExceptionHandler(Exception e, object vdCmd)
        {
            if (e is DeviceNotPresentException)
            {
                if (_OnItemNotSupported != null)
                {
                    _OnItemNotSupported(((IVirtualDeviceCommandMessage)vdCmd).IdOfItem);
                }
                else
                {
                    StringBuilder messageBuilder = new StringBuilder();
                    messageBuilder.AppendFormat(Resources.FAIL_DeviceNotPresent, ItemIdUtil.GetLocalizedItemIdString(((IVirtualDeviceCommandMessage)vdCmd).IdOfItem));
                    ExceptionHandling.Log(System.Diagnostics.EventLogEntryType.Error, messageBuilder.ToString(), e, ExceptionHandling.DefaultAppName, ExceptionHandling.DefaultFileName);
                }
            }
        }

        public virtual DeviceDetection DeviceDetectionAccess
        {
            get
            {
                return m_DeviceDetection;
            }
        }

        /// <summary>
        /// Context Switching Response Functionality:
        /// </summary>

        private struct _RespondWithContextSwitch
        {
            /// <summary>
            /// Snapshot of one response call's arguments, held in the static queue until a pool
            /// thread delivers it.
            /// </summary>
            public VirtualDeviceResponse Callback;
            public IVirtualDeviceCommandMessage Sender;
            public EventId IdOfEvent;
            public ItemId IdOfItem;
            public ErrorTypes status;
            public Object ReturnValue;
            public List<Exception> ErrorInfo;

            public _RespondWithContextSwitch(VirtualDeviceResponse callback, IVirtualDeviceCommandMessage sender, EventId IdOfEvent, ItemId IdOfItem, ErrorTypes status, Object ReturnValue, List<Exception> ErrorInfo)
            {
                Callback = callback;
                Sender = sender;
                this.IdOfEvent = IdOfEvent;
                this.IdOfItem = IdOfItem;
                this.status = status;
                this.ReturnValue = ReturnValue;
                this.ErrorInfo = ErrorInfo;
            }
        }
        /// <summary>
        /// Static, so responses from all processor instances share one FIFO and one delivery order.
        /// </summary>
        private static Queue<_RespondWithContextSwitch> _ResponseQueue = new Queue<_RespondWithContextSwitch>();
        /// <summary>
        /// Guards only _ResponseQueue and is held just long enough to enqueue, dequeue or count.
        /// </summary>
        private static Object responseQueueLock = new Object();
        /// <summary>
        /// Held for a whole drain, so only one pool thread delivers responses at a time and they
        /// stay in queue order.
        /// </summary>
        private static Object contextSwitchLock = new Object();



        /// <summary>
        /// Hands a response to a thread-pool thread instead of invoking the callback on the
        /// caller's thread. A null callback is accepted only for a success with no error list;
        /// otherwise VirtualDeviceException is thrown.
        /// </summary>
        public static void RespondWithContextSwitch(VirtualDeviceResponse callback, IVirtualDeviceCommandMessage sender, EventId IdOfEvent, ItemId IdOfItem, ErrorTypes status, Object ReturnValue, List<Exception> ErrorInfo)
        {
            if (callback == null)
            {
                if (status != ErrorTypes.NO_ERROR || ErrorInfo != null)
                {
                    throw new VirtualDeviceException("No callback specified for reporting an error");
                }
                return;
            }

            bool contextSwitchRequired;
            lock (responseQueueLock)
            {
                // A drain is scheduled only when the queue was empty before this enqueue. A
                // non-empty queue means a drain is already pending or running, and it recounts
                // before it stops. Scheduling inside the lock keeps the empty check and the
                // enqueue together.
                contextSwitchRequired = (_ResponseQueue.Count == 0);
                _ResponseQueue.Enqueue(new _RespondWithContextSwitch(callback, sender, IdOfEvent, IdOfItem, status, ReturnValue, ErrorInfo));
                if (contextSwitchRequired)
                {
                    ThreadPool.QueueUserWorkItem(_ContextSwitchAndRespond);
                }
            }
        }

        /// <summary>
        /// Drains the shared response queue one entry at a time, calling each callback in FIFO
        /// order. It holds contextSwitchLock throughout, so a second scheduled drain waits and then
        /// finds whatever is left.
        /// </summary>
        static void _ContextSwitchAndRespond(Object ignored)
        {
            UInt32 queueCount = 0;

            lock (contextSwitchLock)
            {
                try
                {
                    {
                        queueCount = 0;
                        lock (responseQueueLock)
                        {
                            queueCount = Convert.ToUInt32(_ResponseQueue.Count);
                        }
                    }

                    while (queueCount > 0)
                    {
                        // Extract data inside lock
                        _RespondWithContextSwitch responseOutsideLock = new _RespondWithContextSwitch();
                        lock (responseQueueLock)
                        {
                            try
                            {
                                // Dequeue throws on an empty queue; the callback is then nulled,
                                // so nothing is invoked on this pass.
                                responseOutsideLock = _ResponseQueue.Dequeue();
                            }
                            catch (Exception e)
                            {
                                responseOutsideLock.Callback = null;
                                LoggerBase<Logger>.TraceError(e.ToString());
                            }
                        }

                        try
                        {
                            // Handle response (not inside lock as for responseQueueLock). We also guard with try/catch here.
                            if (responseOutsideLock.Callback != null)
                            {
                                responseOutsideLock.Callback(responseOutsideLock.Sender, responseOutsideLock.IdOfEvent, responseOutsideLock.IdOfItem, responseOutsideLock.status, responseOutsideLock.ReturnValue, responseOutsideLock.ErrorInfo);
                            }
                        }
                        catch (Exception e)
                        {
                            String message = String.Empty;
                            // A throwing callback does not stop the drain: the exception is added
                            // to the response's own ErrorInfo list when there is one, then traced
                            // with the response's ids, status and return value.
                            if (responseOutsideLock.ReturnValue != null)
                            {
                                message = "IdOfEvent: " + responseOutsideLock.IdOfEvent.ToString() + " | IdOfItem: " + responseOutsideLock.IdOfItem.ToString() + " | Status: " + responseOutsideLock.status.ToString() + " | Return Value: " + responseOutsideLock.ReturnValue.ToString();
                            }
                            else
                            {
                                message = "IdOfEvent: " + responseOutsideLock.IdOfEvent.ToString() + " | IdOfItem: " + responseOutsideLock.IdOfItem.ToString() + " | Status: " + responseOutsideLock.status.ToString() + " | Return Value: NULL";
                            }

                            if (responseOutsideLock.ErrorInfo != null)
                            {
                                responseOutsideLock.ErrorInfo.Add(e);
                            }
                            LoggerBase<Logger>.TraceError("Unhandled exception in response handler: " + message + " | " + e.ToString());
                        }
                        finally
                        {
                            // Recounting after every response picks up entries enqueued during the
                            // drain. For example, a producer that enqueues while one entry is
                            // still queued schedules no work item, so this recount is what
                            // delivers its entry.
                            lock (responseQueueLock)
                            {
                                queueCount = Convert.ToUInt32(_ResponseQueue.Count);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Catches anything else, so a failure never escapes the pool thread.
                    LoggerBase<Logger>.TraceError(e.ToString());
                }
            }
        }
        #endregion
    }
}
