/*
 * Handles virtual device commands by type, sending each one either to a per-item override delegate
 * or to the item's data object, which builds the hardware messages. Each command is recorded in
 * m_CommandMessageList when it is dispatched. Hardware messages for one command are tracked in
 * m_HwCommandCompletionDictionary, and the command is answered only after every one of those
 * messages has responded. Item initialization is a chain: hardware init messages, then a read,
 * then boot-value and default reads. These are counted in m_IncompleteCommandDictionary until a
 * thread-pool callback sends the final answer. _DefaultInit must run first, because it fills
 * m_ItemData, the static TheUnderlyingSettings table and the command registrations that the
 * dispatcher depends on.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Intel.GenericParameters.Input;
using Intel.GenericParameters.ReadOnly;
using Intel.PerfTune.Config;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.HardwareAbstraction;
using Intel.Utilities;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.Instrumentation;

namespace Intel.PerfTune.VirtualDevices
{
    /// <summary>
    /// Note: everything that runs in this class gets executed in the context of the message handler.
    /// In other words, core-specific updates must _SendHardwareCommandMessages() in order to
    /// switch thread contexts to the core processor thread while it waits for return messages.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    abstract internal class DefaultVirtualDeviceImpl : BaseVirtualDevice
    {
        /// <summary>
        /// Passes both command processors to the base class and sets up no state of its own.
        /// Nothing here is usable for item commands until _DefaultInit has filled the item data and
        /// registered the command keys.
        /// </summary>
        public DefaultVirtualDeviceImpl(IHWCommandProcessor hwCommandProcessor,
                                        IVirtualDeviceCommandProcessor vdCommandProcessor)
            : base(hwCommandProcessor, vdCommandProcessor)
        {
        }

        #region definitions
        /// <summary>
        /// Per-item handler sets used by the dispatch methods. When a Process delegate in an entry
        /// is non-null, it replaces the default processing for that command type. When it is null,
        /// that command falls back to the item data path. A derived _DefaultInit call also merges
        /// its entries into this dictionary.
        /// </summary>
        protected Dictionary<ItemId, OverrideHandlers> m_Overrides = new Dictionary<ItemId, OverrideHandlers>();
        /// <summary>
        /// Handler sets that are read only when _DefaultInit is called with DerivedDeviceInit true.
        /// At the end of that call their entries are copied into m_Overrides, overwriting any entry
        /// with the same item ID.
        /// </summary>
        protected Dictionary<ItemId, OverrideHandlers> m_OverridesDerived = new Dictionary<ItemId, OverrideHandlers>();
        /// <summary>
        /// Raised from _WaitCallback when sending the final initialization response throws on a
        /// thread-pool thread. No caller exists on that thread to receive the exception, so this
        /// event is the only way it is reported.
        /// </summary>
        public event DelegateOnCallbackError OnCallbackError;

        // these two variables are used for determining the init sequence, and storing the
        // transitional init values between the sequence's steps
        protected Dictionary<EventId, MessageCount> m_IncompleteCommandDictionary;
        /// <summary>
        /// Item IDs taken from whichever override dictionary _DefaultInit chose. The array is
        /// rebuilt on each call, so a derived init replaces the list built by an earlier call.
        /// </summary>
        protected ItemId[] m_ItemArray;

        /// <summary>
        /// Optional delegates for one item. During _DefaultInit, the GetItemData members supply the
        /// item's typed data object. The Process members, when set, take over the matching command
        /// type in the dispatch methods. That command's default hardware path is then skipped
        /// completely.
        /// </summary>
        public struct OverrideHandlers
        {
            /// <summary>
            /// Which getter runs is chosen by the item's CLR type from ItemIdUtil.GetType. Only the
            /// int and float getters are checked for null before the init loop calls them.
            /// </summary>
            public DelegateGetItemData<float> GetItemDataFloat;
            public DelegateGetItemData<int> GetItemDataInt;
            public DelegateGetItemData<ushort> GetItemDataUShort;
            public DelegateGetItemData<bool> GetItemDataBool;
            public DelegateGetItemData<ThermalControlMode> GetItemDataTcm;
            public DelegateProcessApplyItem ProcessApply;
            public DelegateProcessReadItem ProcessRead;
            public DelegateProcessReadItem ProcessReadDerivedDependency;
            public DelegateProcessInitializeItem ProcessInitialize;
            public DelegateProcessCommitItem ProcessCommit;
            public DelegateProcessReadItemDefault ProcessReadDefault;
            public DelegateProcessReadItemDefault ProcessReadValueAtBoot;
        }
        #endregion overrides and properties

        #region delegates

        public delegate void DelegateInitItemResponse(EventId IdOfEvent, ItemId IdOfItem, object ReturnValue);

        public delegate void DelegateFinalizeItemInit(IVirtualDeviceCommandProcessing cmdMsg, object ReturnValue);
        /// <summary>
        /// Returns the item's typed data through the out parameter. _DefaultInit validates the
        /// result and stores it in m_ItemData under the item ID.
        /// </summary>
        public delegate void DelegateGetItemData<T>(ItemId item, out IItemData<T> itemData);

        /// <summary>
        /// Signature of OnCallbackError. cmdMsg is the initialization command whose final response
        /// threw on the thread pool.
        /// </summary>
        public delegate void DelegateOnCallbackError(DefaultVirtualDeviceImpl sender, IVirtualDeviceCommandMessage cmdMsg, Exception error);

        /// <summary>
        /// Each Process delegate receives the same command object the dispatcher got. Because the
        /// default path is skipped, the delegate must produce the response itself.
        /// </summary>
        public delegate void DelegateProcessApplyItem(IVirtualDeviceCommandProcessing cmdMsg);
        public delegate void DelegateProcessCommitItem(IVirtualDeviceCommandProcessing cmdMsg);
        public delegate void DelegateProcessInitializeItem(IVirtualDeviceCommandProcessing cmdMsg);
        public delegate void DelegateProcessReadItem(IVirtualDeviceCommandProcessing cmdMsg);
        public delegate void DelegateProcessReadItemDefault(IVirtualDeviceCommandProcessing cmdMsg);
        #endregion delegates

        /// <summary>
        /// Entry point that _DefaultInit registers for every item and command-type key. The command
        /// is stored in m_CommandMessageList under its event ID before dispatch, because
        /// _HardwareCommandResponse and the init handlers look it up there later. READ_ITEM and
        /// READ_COMMITTED_ITEM share the normal read path. READ_DERIVED_DEPENDENCY takes the same
        /// method with the derived flag set.
        /// </summary>
        protected override void _ProcessCommandRequest(IVirtualDeviceCommandProcessing cmdMsg)
        {
            // The message interface is needed later for the event ID, item ID and response
            // handler. A command that implements only the processing interface is therefore
            // rejected before it is recorded.
            IVirtualDeviceCommandMessage vdCommandMsg = cmdMsg as IVirtualDeviceCommandMessage;

            if (vdCommandMsg == null)
            {
                throw new ArgumentException("cmdMsg must also implement IVirtualDeviceCommandMessage", "cmdMsg");
            }

            // Dispatch holds m_Lock while hardware messages are built and sent. A response
            // arriving on another thread therefore waits in _HardwareCommandResponse until the
            // command is recorded and all of its messages are tracked.
            lock (m_Lock)
            {
                m_CommandMessageList.Add(cmdMsg.IdOfEvent, cmdMsg);

                switch (cmdMsg.MessageCommandType)
                {
                    case VirtualDeviceCommandType.INITIALIZE_ITEM:
                        _ProcessInitializeItem(cmdMsg);
                        break;

                    case VirtualDeviceCommandType.READ_DERIVED_DEPENDENCY:
                        _ProcessReadItem(cmdMsg, true);
                        break;

                    case VirtualDeviceCommandType.READ_ITEM:
                    case VirtualDeviceCommandType.READ_COMMITTED_ITEM:
                        _ProcessReadItem(cmdMsg, false);
                        break;

                    case VirtualDeviceCommandType.APPLY_ITEM:
                        _ProcessApplyItem(cmdMsg);
                        break;

                    case VirtualDeviceCommandType.COMMIT_ITEM:
                        _ProcessCommitItem(cmdMsg);
                        break;

                    case VirtualDeviceCommandType.READ_ITEM_DEFAULT:
                        _ProcessReadItemDefault(cmdMsg);
                        break;

                    case VirtualDeviceCommandType.READ_ITEM_VALUE_AT_BOOT:
                        _ProcessReadValueAtBoot(cmdMsg);
                        break;

                    case VirtualDeviceCommandType.CALCULATE_DERIVED_VALUE:
                        _ProcessDerivedCalculation(cmdMsg);
                        break;

                    // Command types outside this set have no handler. They are reported as an
                    // exception to the caller of this method.
                    default:
                        throw new VirtualDeviceException(VirtualDeviceException.GetMessage("Unknown MessageCommandType: {0}", cmdMsg.MessageCommandType.ToString()));
                }
            }
        }

        /// <summary>
        /// Callback given to item data for every hardware message built by the apply, commit and
        /// read paths. Each call records one message's result. Only the call that completes the
        /// last outstanding message of a command goes on: it converts the gathered result for that
        /// command type and answers the original virtual device command.
        /// </summary>
        protected override void _HardwareCommandResponse(IHardwareCommandMessage sender, ErrorTypes status, Object ReturnValue, Exception ErrorInfo)
        {
            IVirtualDeviceCommandMessage currentCommandMessage = null;
            IVirtualDeviceCommandProcessing currentCommandProcessing = null;
            HwEventIdAndUpdate currentUpdate = new HwEventIdAndUpdate();

            IComparable returnValue = null;

            try
            {
                lock(m_Lock)
                {
                    // Stores this message's value. When the command's counter reaches zero,
                    // ReturnValue is replaced with the single value, or with an object array of
                    // all values in send order.
                    _UpdateHwCommandCompletion(sender.Id, ref ReturnValue, ref currentUpdate);

                    // Other messages for the same command are still outstanding, so no response is
                    // sent yet. The callback for the last message will finish the command.
                    if (currentUpdate.EventIdFound == true && currentUpdate.UpdateComplete == false)
                    {
                        return;
                    }

                    // A hardware ID that no tracking entry lists cannot be traced to a command.
                    // The catch below then finds no command message and rethrows.
                    if (currentUpdate.EventIdFound == false)
                    {
                        throw new VirtualDeviceException("The EventId was not found in the m_HwCommandCompletionDictionary, ID#: " + sender.Id);
                    }

                    // The tracking key holds the originating virtual command's event ID. This
                    // links the hardware result back to the command that the dispatcher stored.
                    EventId originalVirtualDeviceCommandId = currentUpdate.CurrentCommandTrackingKey.KeyEventId;

                    // Both locals refer to the same stored command, seen through the message
                    // interface and through the processing interface.
                    currentCommandMessage = (IVirtualDeviceCommandMessage)m_CommandMessageList[originalVirtualDeviceCommandId];
                    currentCommandProcessing = m_CommandMessageList[originalVirtualDeviceCommandId];
                    // Removed once the command's results are complete, so the entry does not
                    // outlive the command it belongs to.
                    m_CommandMessageList.Remove(originalVirtualDeviceCommandId);

                    if (currentCommandMessage == null || currentCommandProcessing == null)
                    {
                        throw new VirtualDeviceException("currentCommandMessage and currentCommandProcessing must be non-null in order to continue processing the hardware command response for " + originalVirtualDeviceCommandId + ".");
                    }

                    switch (currentCommandProcessing.MessageCommandType)
                    {
                        case VirtualDeviceCommandType.READ_DERIVED_DEPENDENCY:
                            {
                                // The dispatcher's READ_DERIVED_DEPENDENCY commands must be of
                                // this class, or this cast throws and the outer catch records the
                                // error.
                                VirtualDeviceReadDerivedDependencyCommand virtualDeviceMessage = (VirtualDeviceReadDerivedDependencyCommand)currentCommandMessage;
                                // The item data converts the raw hardware value into a value of
                                // the item's own type.
                                returnValue = m_ItemData[virtualDeviceMessage.IdOfItem].GetValueFromData(ReturnValue);
                            }
                            break;

                        case VirtualDeviceCommandType.READ_ITEM:
                            {
                                VirtualDeviceReadCommand virtualDeviceMessage = (VirtualDeviceReadCommand)currentCommandMessage;
                                returnValue = m_ItemData[virtualDeviceMessage.IdOfItem].GetValueFromData(ReturnValue);
                            }
                            break;

                        case VirtualDeviceCommandType.APPLY_ITEM:
                            {
                                // An apply that produced several hardware messages arrives as an
                                // object array, and the result is true only if every element is
                                // true. Example: {true, false, true} starts as true, meets false
                                // at the second element and ends as false.
                                Object[] reportedObject = ReturnValue as Object[];
                                if (reportedObject == null)
                                {
                                    // A single-message apply arrives as a plain boxed bool.
                                    returnValue = (bool)ReturnValue;
                                }
                                else
                                {
                                    returnValue = (bool)reportedObject[0];
                                    foreach (object obj in reportedObject)
                                    {
                                        if ((bool)obj == false)
                                        {
                                            returnValue = (bool)obj;
                                        }
                                    }
                                }
                            }
                            break;

                        case VirtualDeviceCommandType.COMMIT_ITEM:
                            {
                                // Commit results are cast to bool. Any other type throws and is
                                // recorded by the outer catch against the command's event ID.
                                returnValue = (bool)ReturnValue;
                            }
                            break;

                        case VirtualDeviceCommandType.READ_COMMITTED_ITEM:
                            {
                                VirtualDeviceReadCommand virtualDeviceMessage = (VirtualDeviceReadCommand)currentCommandMessage;
                                try
                                {
                                    // The unboxing cast succeeds only for a boxed ushort. Any
                                    // other type throws, and the error is recorded for the command
                                    // with returnValue left null, which the response still
                                    // carries.
                                    ushort testOutputShort = (ushort)ReturnValue;
                                    returnValue = m_ItemData[virtualDeviceMessage.IdOfItem].GetValueFromData(ReturnValue);
                                }
                                catch (Exception e)
                                {
                                    m_VdCommandProcessor.UpdateErrorInfo(currentCommandMessage.IdOfEvent, ErrorTypes.Exception, new VirtualDeviceException("The data type returned from the Virtual BIOS Device read command was not expected", e));
                                }
                            }
                            break;

                        default:
                            {
                                // No other command type sends hardware messages through this
                                // callback. The error is recorded, and the response below still
                                // goes out with a null value.
                                m_VdCommandProcessor.UpdateErrorInfo(currentCommandMessage.IdOfEvent, ErrorTypes.Exception, new VirtualDeviceException("Unexpected MessageCommandType: " + currentCommandProcessing.MessageCommandType.ToString()));
                            }
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // Without the command message there is no event ID to attach the error to. The
                // exception is therefore rethrown to whoever invoked this callback instead of
                // being answered.
                if (currentCommandMessage == null)
                {
                    throw new VirtualDeviceException("Unable to forward errors because DefaultVirtualDevice._UpdateHwCommandCompletion() could not find the virtual device command message associated with hardware message " + sender.Id, e);
                }

                // Attached to the command's event ID so that _RespondWithContextSwitch delivers it
                // with the response's status and error list.
                m_VdCommandProcessor.UpdateErrorInfo(currentCommandMessage.IdOfEvent, ErrorTypes.Exception,
                                                     new VirtualDeviceException("Unexpected error encountered within DefaultVirtualDeviceImpl._HardwareCommandResponse().", e));
            }

            // Reached once the command is complete or an error has been recorded for it. It sits
            // outside m_Lock, so the response handler does not run while this device's lock is
            // held.
            _RespondWithContextSwitch(currentCommandMessage, returnValue);
        }

        /// <summary>
        /// Reads the status and error list recorded for the command's event ID and removes that
        /// record. It then passes them, with the return value, to
        /// VirtualDeviceCommandProcessor.RespondWithContextSwitch and the command's response
        /// handler. Reading and removing happen under the processor's writer lock, so no other
        /// thread updates the record between the two steps.
        /// </summary>
        protected void _RespondWithContextSwitch(IVirtualDeviceCommandMessage cmdmsg, Object returnvalue)
        {
            ErrorTypes currentStatus;
            List<Exception> currentError;

            // A timeout of int.MaxValue milliseconds makes the wait for the writer lock
            // practically unbounded.
            m_VdCommandProcessor.ErrorStatusLock.AcquireWriterLock(int.MaxValue);
            try
            {
                currentStatus = m_VdCommandProcessor.Status[cmdmsg.IdOfEvent];
                currentError = m_VdCommandProcessor.Errors[cmdmsg.IdOfEvent];
                m_VdCommandProcessor.RemoveErrorInfo(cmdmsg.IdOfEvent);
            }
            finally
            {
                m_VdCommandProcessor.ErrorStatusLock.ReleaseWriterLock();
            }

            // With no response handler the result cannot be delivered. Only an error is logged,
            // and the status record has already been removed above.
            if (cmdmsg.ResponseHandler != null)
            {
                VirtualDeviceCommandProcessor.RespondWithContextSwitch(
                    cmdmsg.ResponseHandler, 
                    cmdmsg, 
                    cmdmsg.IdOfEvent, 
                    cmdmsg.IdOfItem, 
                    currentStatus, 
                    returnvalue, 
                    currentError);
            }
            else
            {
                ExceptionHandling.Log(System.Diagnostics.EventLogEntryType.Error, Properties.Resources.FAIL_ErrorForwardingResponseHandlerNull);
            }
        }
        
        /// <summary>
        /// Registers every item from the chosen override dictionary. For each item it validates and
        /// stores the item data in m_ItemData, adds or merges the setting in the static
        /// TheUnderlyingSettings, and registers a key per supported command type so the dispatcher
        /// receives those commands. asCommitDevice selects the commit command set. asRealDevice
        /// decides whether a commit device also takes items it cannot simply add commit handling
        /// to. DerivedDeviceInit switches to m_OverridesDerived and merges that dictionary into
        /// m_Overrides.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        protected void _DefaultInit(Boolean asRealDevice, Boolean asCommitDevice, Boolean DerivedDeviceInit)
        {
            List<ItemId> itemIdList = new List<ItemId>();

            // fill itemIdList with the IDs that are in the overrides dictionary
            // (or the derived overrides dictionary)
            Dictionary<ItemId, OverrideHandlers> overrides;

            if (DerivedDeviceInit==true)
            {
               overrides =  m_OverridesDerived;
            }
            else
            {
               overrides = m_Overrides;
            }

            // This first pass only checks that int and float items have a data getter, and builds
            // the ID list. Getters for other item types are first touched when the loop below
            // calls them.
            foreach (ItemId itemId in overrides.Keys)
            {
                if (ItemIdUtil.GetType(itemId) == typeof(Int32))
                {
                    if (overrides[itemId].GetItemDataInt == null)
                    {
                        throw new ArgumentException("LocalOverrides[" + itemId + "].GetItemDataInt must be non-null.");
                    }
                }
                else if (ItemIdUtil.GetType(itemId) == typeof(float))
                {
                    if (overrides[itemId].GetItemDataFloat == null)
                    {
                        throw new ArgumentException("LocalOverrides[" + itemId + "].GetItemDataFloat must be non-null.");
                    }
                }

                itemIdList.Add(itemId);
            }
            m_ItemArray = itemIdList.ToArray();

            IItemData paramReader = null;
            CommandKey newKey = new CommandKey();
            CommandKey newKeyCommit = new CommandKey();
            Boolean registerAsPriority = false;
            // Created here, so an initialize command cannot be counted before _DefaultInit has run
            // at least once.
            m_IncompleteCommandDictionary = new Dictionary<EventId, MessageCount>();

            lock (m_Lock)
            {
                foreach (ItemId it in m_ItemArray)
                {
                    // The getter is chosen by the item's CLR type. A type with no branch ends the
                    // call with an exception, and items earlier in the array stay registered.
                    if (ItemIdUtil.GetType(it) == typeof(float))
                    {
                        overrides[it].GetItemDataFloat(it, out IItemData<float> ItemData);
                        paramReader = ItemData;
                    }
                    else if (ItemIdUtil.GetType(it) == typeof(int))
                    {
                        overrides[it].GetItemDataInt(it, out IItemData<Int32> ItemData);
                        paramReader = ItemData;
                    }
                    else if (ItemIdUtil.GetType(it) == typeof(UInt16))
                    {
                        overrides[it].GetItemDataUShort(it, out IItemData<UInt16> ItemData);
                        paramReader = ItemData;
                    }
                    else if (ItemIdUtil.GetType(it) == typeof(bool))
                    {
                        overrides[it].GetItemDataBool(it, out IItemData<bool> ItemData);
                        paramReader = ItemData;
                    }
                    else if (ItemIdUtil.GetType(it) == typeof(ThermalControlMode))
                    {
                        overrides[it].GetItemDataTcm(it, out IItemData<ThermalControlMode> ItemData);
                        paramReader = ItemData;
                    }
                    else
                    {
                        throw new VirtualDeviceException(VirtualDeviceException.GetMessage("Unhandled item id: {0}", it));
                    }

                    // Data that fails validation, such as a supported-values list with duplicates,
                    // is dropped with a warning instead of failing the whole init. A getter that
                    // yields null is skipped the same way, without a warning.
                    if (paramReader != null && !_ItemDataValid(paramReader))
                    {
                        ExceptionHandling.Log(System.Diagnostics.EventLogEntryType.Warning, $"Item {paramReader.IdOfItem} failed data validation and will be disabled.");

                        paramReader = null;
                    }

                    if (paramReader != null)
                    {
                        // Stored before any registration, because every command handler reads the
                        // item's data from m_ItemData by item ID.
                        m_ItemData[it] = paramReader;

                        VirtualDeviceCommandType[] processCommands = null;

                        // A commit device takes over only commit-related commands for an item that
                        // another registration already initializes. This happens when
                        // INITIALIZE_ITEM is registered for the item and COMMIT_ITEM is not. The
                        // item then gets the commit set without its own init.
                        if (asCommitDevice)
                        {
                            newKey.Assign(it, VirtualDeviceCommandType.INITIALIZE_ITEM);
                            newKeyCommit.Assign(it, VirtualDeviceCommandType.COMMIT_ITEM);

                            if (m_VdCommandProcessor.ProcessCommandDictionary.ContainsKey(newKey) &&
                                !m_VdCommandProcessor.ProcessCommandDictionary.ContainsKey(newKeyCommit))
                            {
                                processCommands = new VirtualDeviceCommandType[]
                                    {
                                        VirtualDeviceCommandType.READ_COMMITTED_ITEM,
                                        VirtualDeviceCommandType.READ_ITEM_VALUE_AT_BOOT,
                                        VirtualDeviceCommandType.COMMIT_ITEM,
                                        VirtualDeviceCommandType.READ_ITEM_DEFAULT
                                    };
                                registerAsPriority = true;
                            }
                            else if (!asRealDevice)
                            {
                                // Not a real device, and the item either has no init registration
                                // or already has a commit handler, so the item is skipped. Its
                                // data stays in m_ItemData, but none of its commands are
                                // registered.
                                continue;
                            }
                            else
                            {
                                // A real commit device registers INITIALIZE_ITEM for the item as
                                // well, so it runs the item's init chain itself.
                                processCommands = new VirtualDeviceCommandType[]
                                    {
                                        VirtualDeviceCommandType.READ_COMMITTED_ITEM,
                                        VirtualDeviceCommandType.READ_ITEM_VALUE_AT_BOOT,
                                        VirtualDeviceCommandType.COMMIT_ITEM,
                                        VirtualDeviceCommandType.INITIALIZE_ITEM,
                                        VirtualDeviceCommandType.READ_ITEM_DEFAULT
                                    };
                                registerAsPriority = true;
                            }

                            // TheUnderlyingSettings is static and shared by every device. The
                            // first device to register an item supplies the setting object, and
                            // later devices merge their data into it instead of replacing it.
                            if (!TheUnderlyingSettings.ContainsKey(it))
                            {
                                TheUnderlyingSettings.Add(it, (IInitializedSetting)paramReader);
                            }
                            else
                            {
                                // Hardware-controlled mode data is applied only when the new data
                                // has a mode value and the shared setting lacks one. The discrete
                                // auto-mode data is updated before the supported values are
                                // merged.
                                if (((IInitializedSetting)paramReader).HardwareControlledModeValue != null && TheUnderlyingSettings[it].HardwareControlledModeValue == null)
                                {
                                    Logger.Trace("Updating hardware control mode value for {0}", it);

                                    _SwitchHardwareControlMode(TheUnderlyingSettings[it], ((IInitializedSetting)paramReader).HardwareControlledModeValue);
                                }
                                _HandleSupportedValues(TheUnderlyingSettings[it], paramReader);
                                // Set after the merge, so the shared setting records the mode
                                // value itself and not only the auto-mode data derived from it.
                                if (TheUnderlyingSettings[it].HardwareControlledModeValue == null && ((IInitializedSetting)paramReader).HardwareControlledModeValue != null)
                                {
                                    TheUnderlyingSettings[it].HardwareControlledModeValue = ((IInitializedSetting)paramReader).HardwareControlledModeValue;
                                }
                            }

                            // Applies to the shared setting whichever device created it, so any
                            // item reached through this branch reports commit support.
                            TheUnderlyingSettings[it].CommitSupported = true;
                        }
                        else
                        {
                            // Non-commit devices choose commands by item category. Only
                            // FULLY_DEPENDENT items accept APPLY_ITEM. READ_ONLY items get reads,
                            // defaults and init. DERIVED items also get CALCULATE_DERIVED_VALUE.
                            ItemType itemIdType = ItemIdUtil.GetItemType(it);

                            switch (itemIdType)
                            {
                                case ItemType.FULLY_DEPENDENT:
                                    processCommands = new VirtualDeviceCommandType[]
                                    {
                                        VirtualDeviceCommandType.READ_ITEM,
                                        VirtualDeviceCommandType.READ_DERIVED_DEPENDENCY,
                                        VirtualDeviceCommandType.READ_ITEM_VALUE_AT_BOOT,
                                        VirtualDeviceCommandType.APPLY_ITEM,
                                        VirtualDeviceCommandType.INITIALIZE_ITEM,
                                        VirtualDeviceCommandType.READ_ITEM_DEFAULT
                                    };
                                    break;

                                case ItemType.READ_ONLY:
                                    processCommands = new VirtualDeviceCommandType[]
                                    {
                                        VirtualDeviceCommandType.READ_ITEM,
                                        VirtualDeviceCommandType.READ_DERIVED_DEPENDENCY,
                                        VirtualDeviceCommandType.READ_ITEM_VALUE_AT_BOOT,
                                        VirtualDeviceCommandType.READ_ITEM_DEFAULT,
                                        VirtualDeviceCommandType.INITIALIZE_ITEM
                                    };
                                    break;

                                case ItemType.DERIVED:
                                    processCommands = new VirtualDeviceCommandType[]
                                    {
                                        VirtualDeviceCommandType.READ_ITEM,
                                        VirtualDeviceCommandType.READ_DERIVED_DEPENDENCY,
                                        VirtualDeviceCommandType.READ_ITEM_VALUE_AT_BOOT,
                                        VirtualDeviceCommandType.READ_ITEM_DEFAULT,
                                        VirtualDeviceCommandType.INITIALIZE_ITEM,
                                        VirtualDeviceCommandType.CALCULATE_DERIVED_VALUE
                                    };
                                    break;

                                default:
                                    throw new VirtualDeviceException(VirtualDeviceException.GetMessage2("Unhandled ItemId/ItemType: {0}/{1}", it, itemIdType.ToString()));
                            }

                            // ApplySupported mirrors whether APPLY_ITEM is in the chosen set,
                            // which happens only for FULLY_DEPENDENT items.
                            List<VirtualDeviceCommandType> processIds = new List<VirtualDeviceCommandType>(processCommands);

                            ((IInitializedSetting)paramReader).ApplySupported = processIds.Contains(VirtualDeviceCommandType.APPLY_ITEM);

                            // Dictionary.Add throws if any device has already put this item in the
                            // shared static table. The commit branch above merges in that case
                            // instead.
                            TheUnderlyingSettings.Add(it, (IInitializedSetting)paramReader);
                        }

                        foreach (VirtualDeviceCommandType cmdType in processCommands)
                        {
                            // APPLY_ITEM is registered only when the input is writable. Every
                            // other command in the set is registered regardless.
                            if (((IParameterInput)paramReader).IsValueWritable || cmdType != VirtualDeviceCommandType.APPLY_ITEM)
                            {
                                newKey.Assign(it, cmdType);

                                m_KeyList.Add(newKey);
                                // Every key points at _ProcessCommandRequest, which dispatches on
                                // the command type. The key is also kept in m_KeyList.
                                m_VdCommandProcessor.RegisterProcessCommand(newKey, _ProcessCommandRequest, registerAsPriority);
                            }
                        }
                    }
                }

                // The dispatch methods consult only m_Overrides. Derived handlers are therefore
                // copied into it, overwriting same-key entries, so derived items get their
                // override delegates.
                if(DerivedDeviceInit == true)
                {
                    foreach (ItemId it in overrides.Keys)
                    {
                        m_Overrides[it] = overrides[it];
                    }

                }


            }
        }

        /// <summary>
        /// Returns false for null data, and for data constrained to supported values whose discrete
        /// list contains a duplicate. All other data is valid. That includes data with a
        /// SupportedValues constraint that does not implement the discrete setting interface.
        /// </summary>
        protected Boolean _ItemDataValid(IItemData itemData)
        {
            Boolean itemDataValid = false;

            if (itemData != null)
            {
                IInitializedDiscreteSetting initDiscreteSetting = itemData as IInitializedDiscreteSetting;

                itemDataValid = true;

                // Duplicates within the Supported Values collection. This is invalid.
                if (itemData.ConstraintType == ParameterConstraintTypes.SupportedValues
                    && initDiscreteSetting != null
                    && _EnumerableContainsDuplicates(initDiscreteSetting.SupportedValues))
                {
                    itemDataValid = false;

                    ExceptionHandling.Log(System.Diagnostics.EventLogEntryType.Warning, $"Item {itemData.IdOfItem} has duplicate values within its supported values collection. This item will be disabled.");
                }
            }

            return itemDataValid;
        }

        /// <summary>
        /// Compares the full count with the count of distinct elements under each element's Equals.
        /// Example: {1, 2, 2} gives 3 against 2, so the result is true. The sequence is enumerated
        /// twice, and a null list makes Count throw.
        /// </summary>
        protected Boolean _EnumerableContainsDuplicates(IEnumerable<IComparable> itemList)
        {
            if (itemList.Count() != itemList.Distinct().Count())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Does nothing unless the target is a discrete setting and the value is a
        /// HardwareControlledModeSetting. In that case the setting's auto-mode data is updated from
        /// the mode value's Value.
        /// </summary>
        protected void _SwitchHardwareControlMode(IInitializedSetting realTimeDevice, IComparable settingValue)
        {
            IDiscreteSettingOperations discreteSettingOps = realTimeDevice as IDiscreteSettingOperations;
            HardwareControlledModeSetting autoModeValue = settingValue as HardwareControlledModeSetting;
            if (discreteSettingOps != null && autoModeValue != null)
            {
                discreteSettingOps.UpdateAutoModeData(autoModeValue.Value);
            }
        }

        // handle interactions between a settings supported values and auto modes
        protected void _HandleSupportedValues(IInitializedSetting destination, IItemData newData)
        {
            // Both sides must be discrete settings, or nothing happens. The union lets a shared
            // setting list the values supported by any device that registered the item.
            IInitializedDiscreteSetting discreteSettingDestination = destination as IInitializedDiscreteSetting;
            IInitializedDiscreteSetting discreteSettingNewData = newData as IInitializedDiscreteSetting;

            if (discreteSettingDestination != null && discreteSettingNewData != null)
            {
                discreteSettingDestination.UnionSupportedValues(discreteSettingNewData.SupportedValues);
            }
        }

        /// <summary>
        /// Uses the item's ProcessApply override when one exists. Otherwise the item data builds
        /// the hardware messages that write the proposed value, they are sent as one tracked group,
        /// and _HardwareCommandResponse reduces their bool results to one.
        /// </summary>
        protected void _ProcessApplyItem(IVirtualDeviceCommandProcessing cmdMsg)
        {

	        List<IHardwareCommandMessage> hwMsgs = null;
            VirtualDeviceApplyCommand vdMsg = (VirtualDeviceApplyCommand)cmdMsg;

            if(m_Overrides.ContainsKey(vdMsg.IdOfItem) && m_Overrides[vdMsg.IdOfItem].ProcessApply != null)
            {
                m_Overrides[vdMsg.IdOfItem].ProcessApply(cmdMsg);
            }
            else
            {
            // The proposed value is looked up by the command's own item ID, so the parameter list
            // must contain an entry for that item.
            hwMsgs = ((ISettingItemData)m_ItemData[vdMsg.IdOfItem]).GetApplyMessage(vdMsg.m_ParameterList[vdMsg.IdOfItem],
                                                                     _HardwareCommandResponse, vdMsg);
            _SendHardwareCommandMessages(hwMsgs, vdMsg);
            }
        }

        /// <summary>
        /// Calculate the intermediate values between the current and the proposed value
        /// </summary>
        /// <param name="itemId"></param>
        /// <param name="currentValue"></param>
        /// <param name="proposedValue"></param>
        /// <param name="stepSize"></param>
        /// <returns></returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private List<IComparable> _GetSteppingValues(ItemId itemId, IComparable currentValue, IComparable proposedValue, IComparable stepSize)
        {
           Logger.Trace("GetStepping values called for id: " +itemId);
           List<IComparable> SteppedValues = new List<IComparable>();
           Logger.Trace(string.Format("Calculating step size current: {0}, proposed: {1}, stepsize: {2}", currentValue ,proposedValue,stepSize));

           float diff;
           Boolean isInt;
           float ss;


            // Only int items are unboxed as int. Every other data type is unboxed as float. The
            // difference and step size are then held as float in both cases.
            if (m_ItemData[itemId].DataType == typeof(int))
            {
                diff = (int)proposedValue - (int)currentValue;
                isInt = true;
                ss = (int)stepSize;
            }
            else
            {
                diff = (float)proposedValue - (float)currentValue;
                isInt = false;
                ss = (float)stepSize;
            }

            Logger.Trace(string.Format("Step size to utilize: {0} diff: {1}", ss,diff));
            IComparable min;
            IComparable max;

            // stepping for ranges for hw defined types
			if (Math.Abs(diff) > ss && ((ISettingItemData)m_ItemData[itemId]).Mode == SettingModes.RangeDefined)
			{
                // A range-defined item whose gap exceeds one step gets the values strictly between
                // the current and proposed values, spaced one step apart. Example: current 10,
                // proposed 35, step 10 gives 20 and 30.
                if (isInt && diff > 0)
                {
                   min = (int)currentValue + (int)stepSize;
                   max = (int)proposedValue;
				   for (int i = (int)min; i < (int)max; i += (int)stepSize)
				   {
                       SteppedValues.Add(i);
				   }
                }
                else if (isInt && diff < 0)
                {
                    // Downward stepping mirrors this. Example: current 35, proposed 10, step 10
                    // gives 25 and 15, and the loop stops before 5.
                    min = (int)currentValue - (int)stepSize;
                    max = (int)proposedValue;
                    for (int i = (int)min; i > (int)max ; i -= (int)stepSize)
				    {
                        SteppedValues.Add(i);
				   }
                }
                else if (!isInt && diff > 0)
                {
                    // Float items follow the same pattern with float arithmetic. Example: current
                    // 1.0, proposed 2.0, step 0.25 gives 1.25, 1.5 and 1.75, subject to float
                    // rounding.
                    min = (float)currentValue + (float)stepSize;
                    max = (float)proposedValue;
                    for (float i = (float)min; i < (float)max; i += (float)stepSize)
                    {
                        SteppedValues.Add(i);
                    }
                }
                else
                {
                    min = (float)currentValue - (float)stepSize;
                    max = (float)proposedValue;
                    for (float i = (float)min; i > (float)max; i -= (float)stepSize)
                    {
                        SteppedValues.Add(i);
                    }
                }
			}
            // stepping for discrete max and min
            else if (Math.Abs(diff) > ss && ((ISettingItemData)m_ItemData[itemId]).Mode == SettingModes.Discrete)
            {
                // Discrete items walk the supported list from the current value toward the
                // proposed one. This needs the list to be ordered, so that moving the index by the
                // sign of diff moves the value in the same direction.
                ReadOnlyCollection<IComparable> supportedList = ((IInitializedDiscreteSetting)m_ItemData[itemId]).SupportedValues;
                min = currentValue;
                max = currentValue;
                // IndexOf returns -1 when the current value is not in the list. Stepping up then
                // starts at index 0, while stepping down starts at -2 and the loop does not run.
                int cIndex = supportedList.IndexOf(currentValue);
                cIndex = cIndex + Math.Sign(diff);
                if (isInt)
                {
                    // The loop continues while the entry lies strictly beyond the current value
                    // without passing the proposed one, and the index stays inside the list.
                    for (; cIndex < supportedList.Count && cIndex >= 0
                           && (((int)supportedList[cIndex] > (int)currentValue && (int)supportedList[cIndex] <= (int)proposedValue)
                               || ((int)supportedList[cIndex] < (int)currentValue && (int)supportedList[cIndex] >= (int)proposedValue));
                         cIndex = cIndex + Math.Sign(diff))
                    {
                        // max holds the last emitted value, starting at the current value, and min
                        // holds the last entry visited. When the next entry is more than one step
                        // from max, min is emitted. Example: list 10, 15, 20, 25, 30, current 10,
                        // proposed 30, step 10. At 25 the gap from 10 is 15, so 20 is emitted. At
                        // 30 the gap from 20 is 10, so nothing is emitted.
                        if (Math.Abs((int)max - (int)supportedList[cIndex]) > (int)stepSize)
                        {
                            SteppedValues.Add(min);
                            max = min;
                        }
                        min = supportedList[cIndex];
                    }
                }
                else
                {
                    for (; cIndex < supportedList.Count && cIndex >= 0
                           && (((float)supportedList[cIndex] > (float)currentValue && (float)supportedList[cIndex] <= (float)proposedValue)
                               || ((float)supportedList[cIndex] < (float)currentValue && (float)supportedList[cIndex] >= (float)proposedValue));
                         cIndex = cIndex + Math.Sign(diff))
                    {
                        if (Math.Abs((float)max - (float)supportedList[cIndex]) > (float)stepSize)
                        {
                            SteppedValues.Add(min);
                            max = min;
                        }
                        min = supportedList[cIndex];
                    }
                }

                // The proposed value always ends the discrete sequence, whether or not it appears
                // in the supported list. In the example above the result is 20, 30.
                SteppedValues.Add(proposedValue);
            }
            else
            {
               // A gap of at most one step, or a mode other than range-defined or discrete,
               // applies the proposed value in one go.
               SteppedValues.Add(proposedValue);
            }

            return SteppedValues;

        }


        /// <summary>
        /// Folows the same as adjust boundary processing. Checks to see if this is a stepable value
        /// otherwise it just puts out the message. 
        /// </summary>
        /// <param name="cmdMsg"></param>
        protected void _ProcessApplySteppedItem(IVirtualDeviceCommandProcessing cmdMsg, IComparable stepsize)
        {
            // Messages for every intermediate value are gathered into one list and sent as one
            // tracked group. The apply response therefore comes only after every step has
            // answered, and it is true only if every step succeeded.
            List<IHardwareCommandMessage> hwMsgs = new List<IHardwareCommandMessage>();
            VirtualDeviceApplyCommand vdMsg = (VirtualDeviceApplyCommand)cmdMsg;
            IComparable currentProposedValue = vdMsg.m_ParameterList[vdMsg.IdOfItem];
            // The starting point is the value currently held by the item data, not a fresh
            // hardware read.
            IComparable currentCPUValue = ((IParameterInput)m_ItemData[vdMsg.IdOfItem]).Value;

            // Stepping needs numeric values on both sides. When either side is a
            // hardware-controlled mode value, the proposed value is applied directly.
            if (currentProposedValue.GetType() != typeof(HardwareControlledModeSetting) &&
                currentCPUValue.GetType() != typeof(HardwareControlledModeSetting))
            {
                List<IComparable> steppedValues = _GetSteppingValues(vdMsg.IdOfItem, currentCPUValue, currentProposedValue, stepsize);
                Logger.Trace("Done obtaining stepping values, count: " + steppedValues.Count);
                foreach (IComparable proposedValue in steppedValues)
                {
                    hwMsgs.AddRange(((ISettingItemData)m_ItemData[vdMsg.IdOfItem]).GetApplyMessage(proposedValue,
                                                                             _HardwareCommandResponse, vdMsg));
                }
            }
            else
            {
            hwMsgs.AddRange(((ISettingItemData)m_ItemData[vdMsg.IdOfItem]).GetApplyMessage(currentProposedValue,
                                                                     _HardwareCommandResponse, vdMsg));
            }
            Logger.Trace("Sending HW Command Messages for stepped apply");
            _SendHardwareCommandMessages(hwMsgs, vdMsg);
        }

        /// <summary>
        /// Serves READ_ITEM and READ_COMMITTED_ITEM, and READ_DERIVED_DEPENDENCY when
        /// as_derived_dependency is true. The ProcessRead override is used only for the first two.
        /// Derived dependency reads always take the default path below.
        /// </summary>
        protected virtual void _ProcessReadItem(IVirtualDeviceCommandProcessing cmdMsg, bool as_derived_dependency)
        {
            List<IHardwareCommandMessage> hwMsgs = null;

            BaseVirtualDeviceCommandMessage vdMsg = (BaseVirtualDeviceCommandMessage)cmdMsg;

	        if(!as_derived_dependency && m_Overrides.ContainsKey(vdMsg.IdOfItem) && m_Overrides[vdMsg.IdOfItem].ProcessRead != null)
	        {
		        m_Overrides[vdMsg.IdOfItem].ProcessRead(cmdMsg);
	        }
	        else
	        {
                // skip the hardware read if the item's value is pending a reboot and the read is being made
                // to retrieve a derived dependency
                if (as_derived_dependency)
                {
                    // The range check relies on ItemId ordering. Every member from
                    // MSR_DISABLE_GROUP1 through MSR_DISABLE_GROUP8 skips this shortcut and is
                    // read from hardware.
                    if (!(vdMsg.IdOfItem >= ItemId.MSR_DISABLE_GROUP1 && vdMsg.IdOfItem <= ItemId.MSR_DISABLE_GROUP8))
                    {
                        if (((IInitializedSetting)m_ItemData[vdMsg.IdOfItem]).IsRebootRequired)
                        {
                            // Answers directly with the stored ValueOnBoot. No hardware message is
                            // sent, so _HardwareCommandResponse is never called for this command.
                            _RespondWithContextSwitch((IVirtualDeviceCommandMessage)cmdMsg, ((IInitializedSetting)m_ItemData[vdMsg.IdOfItem]).ValueOnBoot);
                            return;
                        }
                    }
                }

                try
                {
                    // Any exception from building or sending the messages is wrapped with the item
                    // ID and the command class name. That includes the exception
                    // _SendHardwareCommandMessages raises for an empty list.
                    hwMsgs = m_ItemData[vdMsg.IdOfItem].GetReadMessage(_HardwareCommandResponse, vdMsg);
                    _SendHardwareCommandMessages(hwMsgs, vdMsg);
                }
                catch(Exception e)
                {
                    throw new VirtualDeviceException(VirtualDeviceException.GetMessage2("Unsupported hardware message ({1}) for {0}", vdMsg.IdOfItem, vdMsg.GetType().Name), e);
                }
	        }
        }

        /// <summary>
        /// Creates a read command whose answer goes to the given init handler. It opens an error
        /// record for the new event ID and adds that ID to the message count, so the init chain
        /// waits for it. The command is only created here; the caller sends it.
        /// </summary>
        protected VirtualDeviceReadCommand _GetReadCommand(ItemId item_id,
                                                       VirtualDeviceResponse init_read_handler, MessageCount msg_count)
        {
            VirtualDeviceReadCommand readCommand = new VirtualDeviceReadCommand(item_id, init_read_handler);
            
            m_VdCommandProcessor.AddErrorInfo(readCommand.IdOfEvent);
            msg_count.eventIdList.Add(readCommand.IdOfEvent);

            return readCommand;
        }

        /// <summary>
        /// Default reads are created only for FULLY_DEPENDENT and DERIVED items. Other types get
        /// null and add nothing to the count, and _InitItemReadResponse checks for null before
        /// sending.
        /// </summary>
        protected VirtualDeviceReadDefaultCommand _GetReadDefaultCommand(ItemId item_id,
                                                                         VirtualDeviceResponse init_readdefault_handler, MessageCount msg_count)
        {
            VirtualDeviceReadDefaultCommand readDefaultCommand = null;

            ItemType itemType = ItemIdUtil.GetItemType(item_id);

            if (itemType == ItemType.FULLY_DEPENDENT || itemType == ItemType.DERIVED)
            {
                readDefaultCommand = new VirtualDeviceReadDefaultCommand(item_id, init_readdefault_handler);

                m_VdCommandProcessor.AddErrorInfo(readDefaultCommand.IdOfEvent);
                msg_count.eventIdList.Add(readDefaultCommand.IdOfEvent);
            }
            return readDefaultCommand;
        }

        /// <summary>
        /// Boot-value reads are created for every item type, unlike default reads. Each one adds
        /// its event ID to the same count.
        /// </summary>
        protected VirtualDeviceReadBootValueCommand _GetValueAtBootCommand(ItemId item_id,
                                                                       VirtualDeviceResponse init_read_handler, MessageCount msg_count)
        {
            VirtualDeviceReadBootValueCommand readCommand = new VirtualDeviceReadBootValueCommand(item_id, init_read_handler);
            m_VdCommandProcessor.AddErrorInfo(readCommand.IdOfEvent);

            msg_count.eventIdList.Add(readCommand.IdOfEvent);

            return readCommand;
        }

        /// <summary>
        /// Starts the init chain for one item. With an override, the override handles everything.
        /// Otherwise the item data's init messages are sent with _InitHwResponse as their callback.
        /// If there are no init messages, the chain goes straight to the read step. Either way, a
        /// MessageCount stored under the init command's event ID tracks what is still outstanding.
        /// </summary>
        protected void _ProcessInitializeItem(IVirtualDeviceCommandProcessing cmdMsg)
        {
            VirtualDeviceInitCommand vdMsg = (VirtualDeviceInitCommand)cmdMsg;
            VirtualDeviceReadCommand readMsg;
            List<IHardwareCommandMessage> hwMsgs=null;

            Logger.Trace(string.Format("Virtual Device Init: ENTER : (vdcmdid={0}, MsgCmdType={1} MsgRdy={2} Priority={3})",
                                                         cmdMsg.IdOfEvent,cmdMsg.MessageCommandType, cmdMsg.MessageReady, cmdMsg.PriorityLevel));

            // if the override exists in the dictionary, use it.
            if (m_Overrides.ContainsKey(vdMsg.IdOfItem) &&
                m_Overrides[vdMsg.IdOfItem].ProcessInitialize != null)
            {
                m_Overrides[vdMsg.IdOfItem].ProcessInitialize(cmdMsg);
            }
            else
            {
                hwMsgs = m_ItemData[vdMsg.IdOfItem].GetInitializationMessage(_InitHwResponse, vdMsg);

                // No hardware init is needed, so a virtual read command is sent through the
                // virtual device processor. Its answer goes to _InitItemReadResponse.
                if (hwMsgs.Count == 0)
                {
                    Logger.Trace(string.Format("Virtual Device Init: No init msgs, do read : vdcmdid={0}, MsgCmdType={1}",
                                                      cmdMsg.IdOfEvent, cmdMsg.MessageCommandType));
                    MessageCount msgCount = new MessageCount(cmdMsg);
                    readMsg = _GetReadCommand(vdMsg.IdOfItem, _InitItemReadResponse, msgCount);
                    lock(m_Lock)
                    {
                        // Stored before SendMessage, so an answer that arrives immediately can
                        // already find its count.
                        m_IncompleteCommandDictionary[vdMsg.IdOfEvent] = msgCount;
                    }
                    if (!m_VdCommandProcessor.SendMessage(readMsg))
                    {
                        throw new VirtualDeviceException(VirtualDeviceException.GetMessageFailedToSend(readMsg.IdOfItem, readMsg));
                    }
                }
                else
                {
                    Logger.Trace(string.Format("Virtual Device Init: {2} HwCmdMsgs to send : vdcmdid={0}, MsgCmdType={1}",
                                                      cmdMsg.IdOfEvent, cmdMsg.MessageCommandType, hwMsgs.Count));
                    // Every hardware ID is added before any message is sent. An early response
                    // therefore cannot empty the count while later messages are still unsent.
                    MessageCount msgCount = new MessageCount(cmdMsg);
                    foreach (IHardwareCommandMessage hwMsg in hwMsgs)
                    {
                        msgCount.eventIdList.Add(hwMsg.Id);
                    }
                    lock (m_Lock)
                    {
                        m_IncompleteCommandDictionary[vdMsg.IdOfEvent] = msgCount;
                    }


                    foreach (IHardwareCommandMessage hwMsg in hwMsgs)
                    {
                        // Sent straight to the hardware processor at the command's priority. They
                        // are tracked only by the MessageCount, not by
                        // m_HwCommandCompletionDictionary, and their answers go to
                        // _InitHwResponse.
                        m_HwCommandProcessor.SendMessage(hwMsg, cmdMsg.PriorityLevel);
                    }
                }
            }

            Logger.Trace(string.Format("Virtual Device Init: EXIT : (vdcmdid={0}, MsgCmdType={1})",
                                              cmdMsg.IdOfEvent, cmdMsg.MessageCommandType));
        }

        /// <summary>
        /// Called once per hardware init message. The message's ID is removed from whichever count
        /// lists it, and its status is merged into the init command's error record. When the count
        /// is empty, the chain moves on: a read is sent if the merged status is OK, otherwise the
        /// init command is answered with a null value. The hardware return value is not used.
        /// </summary>
        protected void _InitHwResponse(IHardwareCommandMessage sender, ErrorTypes status, Object ignored, Exception ErrorInfo)
        {
            VirtualDeviceReadCommand vdMsg;
            MessageCount mc = null;
            Logger.Trace(string.Format("Hardware Init Response: hwcmdmsgid={0} status={1} errors={2}",
                                              sender.Id, status, ErrorInfo != null), ErrorInfo);

            lock (m_Lock)
            {
                // Searches every incomplete init chain and stops at the first count that lists
                // this hardware ID.
                foreach (MessageCount msgcnt in m_IncompleteCommandDictionary.Values)
                {
                    if (msgcnt.eventIdList.Contains(sender.Id))
                    {
                        msgcnt.eventIdList.Remove(sender.Id);
                        mc = msgcnt;
                        break;
                    }
                }

                IVirtualDeviceCommandMessage origMessage = (IVirtualDeviceCommandMessage)m_CommandMessageList[mc.cmd.IdOfEvent];
                
                m_VdCommandProcessor.UpdateErrorInfo(origMessage.IdOfEvent, status, ErrorInfo);
                var origMsgErrorStatus = m_VdCommandProcessor.Status[origMessage.IdOfEvent];

                // Example: an item has two init messages. The first response leaves one ID, so
                // nothing happens. The second empties the list and, if the status is still OK, the
                // read is added to the same count and sent.
                if (mc != null && mc.eventIdList.Count == 0 && origMsgErrorStatus == ErrorTypes.OK)
                {
                    VirtualDeviceInitCommand origMsg = (VirtualDeviceInitCommand)mc.cmd;
                    vdMsg = _GetReadCommand(origMsg.IdOfItem, _InitItemReadResponse, mc);
                    if (!m_VdCommandProcessor.SendMessage(vdMsg))
                    {
                        throw new VirtualDeviceException(VirtualDeviceException.GetMessageFailedToSend(vdMsg.IdOfItem, vdMsg));
                    }
                }
                else if (mc != null && mc.eventIdList.Count == 0 && origMsgErrorStatus != ErrorTypes.OK)
                {
                    // On failure the init command is answered from here, without the read,
                    // boot-value or default steps.
                    _RespondWithContextSwitch(origMessage, null);
                }
            }
        }

        /// <summary>
        /// Removes a finished event ID from the first count that lists it and returns that count.
        /// Returns null when no count lists the ID. The count itself stays in
        /// m_IncompleteCommandDictionary until _FinalizeItemInit removes it.
        /// </summary>
        protected MessageCount _RemoveFromIncompleteCommandDictionary(EventId remove_this)
        {
            MessageCount mc = null;

            lock(m_Lock)
            {
                foreach (MessageCount msgcnt in m_IncompleteCommandDictionary.Values)
                {
                    if (msgcnt.eventIdList.Contains(remove_this))
                    {
                        msgcnt.eventIdList.Remove(remove_this);
                        
                        mc = msgcnt;
                        break;
                    }
                }
            }
            return mc;
        }

        /// <summary>
        /// Second step of the chain. It stores the read value on the item data and hands it to the
        /// disk store's StoreDefaultValues. It then queues the boot-value read and, for item types
        /// that have one, the default read, adding both to the same count. A failure in any of
        /// these steps is recorded on the init command with status Error, and _FinalizeItemInit
        /// then answers at once.
        /// </summary>
        protected void _InitItemReadResponse(IVirtualDeviceCommandMessage sender, EventId IdOfEvent, ItemId IdOfItem, ErrorTypes status, Object ReturnValue, List<Exception> ErrorInfo)
        {
            VirtualDeviceReadDefaultCommand readDefaultCommandMessage;
            VirtualDeviceReadBootValueCommand valueAtBootCommandMessage=null;
            MessageCount mc = null;
            Exception exception = null;
            
            Logger.Trace(string.Format("Hardware InitRead Response: vdcmdid={0} status={1} ItemId={2} type={3} value={4} errors={5}",
                                              IdOfEvent, status, IdOfItem,
                                              ReturnValue != null ? ReturnValue.ToString() : "null",
                                              ReturnValue != null ? ((IComparable)ReturnValue).ToString() : "null",
                                              ErrorInfo == null ? "null" : ErrorInfo.Count.ToString()));

            lock (m_Lock)
            {
                try
                {
                    // The read's ID leaves the count here. The follow-up reads are added below,
                    // before _FinalizeItemInit checks whether the count is empty.
                    mc = _RemoveFromIncompleteCommandDictionary(IdOfEvent);
                
                    // Any error reported with the read skips the remaining steps through the catch
                    // below.
                    if (ErrorInfo !=null && ErrorInfo.Count > 0)
                    {
                        throw new VirtualDeviceException(string.Format("Error reading init value for {0}", IdOfItem));
                    }
                    else
                    {
                        try
                        {
                            ((IParameterInput)m_ItemData[((VirtualDeviceInitCommand)mc.cmd).IdOfItem]).Value = (IComparable)ReturnValue;
                        }
                        catch (Exception e)
                        {
                            throw new VirtualDeviceException(string.Format("Unable to assign ({0}){1} to {2}.", ReturnValue != null ? ReturnValue.GetType().ToString() : "null", ReturnValue != null ? ReturnValue.ToString() : "null", ((VirtualDeviceInitCommand)mc.cmd).IdOfItem), e);
                        }
                    }
                    try
                    {
                        // The value read at init is passed to StoreDefaultValues of the
                        // IDiskStoreDevice that IoC.Resolve returns, keyed by the item ID.
                        IoC.Resolve<IDiskStoreDevice>().StoreDefaultValues(IdOfItem, (IComparable)ReturnValue);
                    }
                    catch (Exception e)
                    {
                        throw new VirtualDeviceException(string.Format("Unable to store default value ({0}){1} to {2}.", ReturnValue != null ? ReturnValue.GetType().ToString() : "null", ReturnValue != null ? ReturnValue.ToString() : "null", ((VirtualDeviceInitCommand)mc.cmd).IdOfItem), e);
                    }
                    try
                    {
                        readDefaultCommandMessage = _GetReadDefaultCommand(IdOfItem, _InitItemReadDefaultResponse, mc);
                    }
                    catch (Exception e)
                    {
                        throw new VirtualDeviceException(string.Format("Unable to get default command for {0}.", ((VirtualDeviceInitCommand)mc.cmd).IdOfItem), e);
                    }

                    try 
	                { 
		                valueAtBootCommandMessage = _GetValueAtBootCommand(IdOfItem, _InitItemReadValueAtBootResponse, mc);
                    }
	                catch (Exception e) 
	                { 
		                throw new VirtualDeviceException(string.Format("Unable to get bootvalue command for {0}.", ((VirtualDeviceInitCommand)mc.cmd).IdOfItem), e);
	                }

                    // The boot-value read is sent first. The default read is sent only when
                    // _GetReadDefaultCommand created one for this item type.
                    if (!m_VdCommandProcessor.SendMessage(valueAtBootCommandMessage))
                    {
                        throw new VirtualDeviceException(VirtualDeviceException.GetMessageFailedToSend(valueAtBootCommandMessage.IdOfItem, valueAtBootCommandMessage));
                    }
                    
                    if(readDefaultCommandMessage != null && !m_VdCommandProcessor.SendMessage(readDefaultCommandMessage))
                    {
                        throw new VirtualDeviceException(VirtualDeviceException.GetMessageFailedToSend(readDefaultCommandMessage.IdOfItem, readDefaultCommandMessage));
                    }
                }
                catch(Exception e)
                {
                    // Setting status to Error makes _FinalizeItemInit respond even if the count
                    // still lists outstanding IDs.
                    status = ErrorTypes.Error;
                    exception = e;
                    m_VdCommandProcessor.UpdateErrorInfo(mc.cmd.IdOfEvent, status, exception);
                }
            }

            // if the message count has reached zero, perform the final thread context switch
            _FinalizeItemInit(mc, status, exception);
        }

        /// <summary>
        /// Handler for the default read. It removes the read's ID from the count and, when a value
        /// came back, stores it as the item's SystemDefaultValue. A null value leaves the current
        /// default unchanged. It then lets _FinalizeItemInit decide whether the chain is complete.
        /// </summary>
        protected void _InitItemReadDefaultResponse(IVirtualDeviceCommandMessage sender, EventId IdOfEvent, ItemId IdOfItem, ErrorTypes status, Object ReturnValue, List<Exception> ErrorInfo)
        {
            MessageCount mc = null;
            ItemId origItemId;
            Exception exception = null;
            
            Logger.Trace(string.Format("Hardware InitDefault Response: vdcmdid={0} status={1} ItemId={2} type={3} value={4} errors={5}",
                                              IdOfEvent, status, IdOfItem,
                                              ReturnValue != null ? ReturnValue.ToString() : "null",
                                              ReturnValue != null ? ((IComparable)ReturnValue).ToString() : "null",
                                              ErrorInfo == null ? "null" : ErrorInfo.Count.ToString()));

            lock (m_Lock)
            {
                try
                {

                    mc = _RemoveFromIncompleteCommandDictionary(IdOfEvent);
                
                    // Null is not an error here. It only means there is no default to store.
                    if (ReturnValue != null)
                    {
                        origItemId = ((VirtualDeviceInitCommand)mc.cmd).IdOfItem;
                        ((IInitializedSetting)m_ItemData[origItemId]).SystemDefaultValue = (IComparable)ReturnValue;
                    }
                }
                catch(Exception e)
                {
                    exception = e;
                    status = ErrorTypes.Error;
                    m_VdCommandProcessor.UpdateErrorInfo(mc.cmd.IdOfEvent, status, exception);    
                }
                
            }

            _FinalizeItemInit(mc, status, exception);
        }

        /// <summary>
        /// Handler for the boot-value read, following the same pattern. A non-null answer is stored
        /// as ValueOnBoot, which READ_ITEM_VALUE_AT_BOOT commands and derived dependency reads of
        /// reboot-pending items later return.
        /// </summary>
        protected void _InitItemReadValueAtBootResponse(IVirtualDeviceCommandMessage sender, EventId IdOfEvent, ItemId IdOfItem, ErrorTypes status, Object ReturnValue, List<Exception> ErrorInfo)
        {
            MessageCount mc = null;
            Exception exception = null;            

            Logger.Trace(string.Format("Hardware InitValueAtBoot Response: vdcmdid={0} status={1} ItemId={2} type={3} value={4} errors={5}",
                                              IdOfEvent, status, IdOfItem,
                                              ReturnValue != null ? ReturnValue.ToString() : "null",
                                              ReturnValue != null ? ((IComparable)ReturnValue).ToString() : "null",
                                              ErrorInfo == null ? "null" : ErrorInfo.Count.ToString()));
            lock(m_Lock)
            {
                try
                {
                    mc = _RemoveFromIncompleteCommandDictionary(IdOfEvent);
                

                    if(ReturnValue != null)
                    {
                        ((IInitializedSetting)m_ItemData[((VirtualDeviceInitCommand)mc.cmd).IdOfItem]).ValueOnBoot = (IComparable)ReturnValue;
                    }
                }
                catch(Exception e)
                {
                    status = ErrorTypes.Error;
                    exception = e;
                    m_VdCommandProcessor.UpdateErrorInfo(mc.cmd.IdOfEvent, status, exception);    
                }
                
            }

            _FinalizeItemInit(mc, status, exception);
        }

        /// <summary>
        /// Completes an init chain when its count is empty, or when any step reported a non-OK
        /// status. The count is removed from m_IncompleteCommandDictionary, and the final response
        /// is queued to the thread pool, so it runs outside m_Lock and outside the handler that
        /// finished the chain. Example: the read step adds boot-value and default reads. The first
        /// of those answers leaves one ID and does nothing; the second empties the list and queues
        /// the response.
        /// </summary>
        protected void _FinalizeItemInit(MessageCount message_count, ErrorTypes status, Exception ex)
        {
            lock (m_Lock)
            {
                // if all of the initialization statuses have returned
                // or one of the setting's initializations failed
                if ((message_count != null && message_count.eventIdList.Count == 0) || status != ErrorTypes.OK)
                {
                    // done with this
                    if (m_IncompleteCommandDictionary.ContainsKey(message_count.cmd.IdOfEvent))
                    {
                        m_IncompleteCommandDictionary.Remove(message_count.cmd.IdOfEvent);
                    }

                    ThreadPool.QueueUserWorkItem(_WaitCallback, message_count.cmd);
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and answers the init command with the item's data object as
        /// the return value, not a plain value. Exceptions cannot propagate from here. They are
        /// passed to OnCallbackError subscribers and are otherwise dropped.
        /// </summary>
        protected void _WaitCallback(object cmd_msg)
        {
            try
            {
                IVirtualDeviceCommandProcessing cmdProcessing = (IVirtualDeviceCommandProcessing)cmd_msg;

                VirtualDeviceInitCommand vdMsg = (VirtualDeviceInitCommand)cmdProcessing;

                _RespondWithContextSwitch(vdMsg, m_ItemData[vdMsg.IdOfItem]);
            }
            catch (Exception e)
            {
                if (this.OnCallbackError != null)
                {
                    OnCallbackError(this, (IVirtualDeviceCommandMessage)cmd_msg, e);
                }
            }
        }

        /// <summary>
        /// Mirrors _ProcessApplyItem for COMMIT_ITEM. The ProcessCommit override wins when present.
        /// Otherwise the item data builds commit messages for the command's parameter value, and
        /// _HardwareCommandResponse casts the result to bool.
        /// </summary>
        protected void _ProcessCommitItem(IVirtualDeviceCommandProcessing cmdMsg)
        {
           List<IHardwareCommandMessage> hwMsgs = null;
            VirtualDeviceCommitCommand vdMsg = (VirtualDeviceCommitCommand)cmdMsg;

            if (m_Overrides.ContainsKey(vdMsg.IdOfItem) &&
                m_Overrides[vdMsg.IdOfItem].ProcessCommit!=null)
            {
                m_Overrides[vdMsg.IdOfItem].ProcessCommit(cmdMsg);
            }
            else
            {
            hwMsgs = ((ISettingItemData)m_ItemData[vdMsg.IdOfItem]).GetCommitMessage(
                                                vdMsg.m_ParameterList[vdMsg.IdOfItem],
                                                _HardwareCommandResponse, vdMsg);
            _SendHardwareCommandMessages(hwMsgs, vdMsg);
            }
        }

        /// <summary>
        /// Without an override, no hardware is touched. The SystemDefaultValue cached on the item
        /// data is passed straight to the command's response handler, with status OK, on the
        /// current thread.
        /// </summary>
        protected void _ProcessReadItemDefault(IVirtualDeviceCommandProcessing cmdMsg)
        {
            VirtualDeviceReadDefaultCommand vdMsg = (VirtualDeviceReadDefaultCommand)cmdMsg;

            if (m_Overrides.ContainsKey(vdMsg.IdOfItem) &&
                m_Overrides[vdMsg.IdOfItem].ProcessReadDefault != null)
            {
                m_Overrides[vdMsg.IdOfItem].ProcessReadDefault(cmdMsg);
            }
            else
            {
                vdMsg.ResponseHandler(vdMsg, vdMsg.IdOfEvent, vdMsg.IdOfItem, ErrorTypes.OK, ((IInitializedSetting)m_ItemData[vdMsg.IdOfItem]).SystemDefaultValue, null);

            }
        }

        /// <summary>
        /// Same pattern for the value at boot. Without an override, the cached ValueOnBoot is
        /// returned directly with status OK.
        /// </summary>
        protected void _ProcessReadValueAtBoot(IVirtualDeviceCommandProcessing cmdMsg)
        {
            VirtualDeviceReadBootValueCommand vdMsg = (VirtualDeviceReadBootValueCommand)cmdMsg;

            if (m_Overrides.ContainsKey(vdMsg.IdOfItem) &&
                m_Overrides[vdMsg.IdOfItem].ProcessReadValueAtBoot != null)
            {
                m_Overrides[vdMsg.IdOfItem].ProcessReadValueAtBoot(cmdMsg);
            }
            else
            {
                vdMsg.ResponseHandler(vdMsg, vdMsg.IdOfEvent, vdMsg.IdOfItem, ErrorTypes.OK, ((IInitializedSetting)m_ItemData[vdMsg.IdOfItem]).ValueOnBoot, null);
            }
        }

        /// <summary>
        /// Adds one tracking entry keyed by the virtual command's item and event ID. The entry
        /// lists every hardware message ID and has a counter equal to the message count. All
        /// messages are then sent at the command's priority, and _UpdateHwCommandCompletion
        /// decrements the counter for each response. An empty list throws, because no response
        /// could ever complete the command.
        /// </summary>
        protected virtual void _SendHardwareCommandMessages(List<IHardwareCommandMessage> hwCmdMsgs,
                                                                IVirtualDeviceCommandMessage vdCmdMsg)
        {
            Boolean mainkeySet = false;
            List<HardwareEventIdAndValue> eventIdValuePair = new List<HardwareEventIdAndValue>();
            CommandTrackingKey trackingKey = new CommandTrackingKey();
            HwCommandCompletionSet trackingValue = new HwCommandCompletionSet();


            // set ValueList before the message is sent because when the IVirtualDeviceCommandMessage message is sent,
            // HWCallback may be called before the other messages are even sent
            // and this causes an exception when the HWCallback method tries to verify that all
            // messages have completed, because the EventId/Value Pair list is empty
            if (hwCmdMsgs.Count != 0)
            {
                foreach (IHardwareCommandMessage hwMsg in hwCmdMsgs)
                {
                    // The key comes from the virtual command, so it is the same for every message.
                    // The flag only avoids assigning it more than once.
                    if (mainkeySet == false)
                    {
                        mainkeySet = true;
                        trackingKey.KeyItemId = vdCmdMsg.IdOfItem;
                        trackingKey.KeyEventId = vdCmdMsg.IdOfEvent;
                    }

                    HardwareEventIdAndValue something = new HardwareEventIdAndValue();
                    something.localEvent = hwMsg.Id;
                    eventIdValuePair.Add(something);
                }

                // Example: an apply that yields three hardware messages gets eventCounter 3 and
                // three value slots. The slots are filled in send order as the responses arrive.
                trackingValue.eventCounter = eventIdValuePair.Count;
                trackingValue.eventidValues = eventIdValuePair;
                m_HwCommandCompletionDictionary[trackingKey] = trackingValue;
                
                foreach (IHardwareCommandMessage hwMsg in hwCmdMsgs)
                {
                    m_HwCommandProcessor.SendMessage(hwMsg,((IVirtualDeviceCommandProcessing)vdCmdMsg).PriorityLevel);
                }
                
            }
            else
            {
                throw new VirtualDeviceException("There are NO hwCmdMsgs for the current Virtual Device Command ");
            }
        }

        /// <summary>
        /// Virtual, so a subclass can supply the calculation. This version always throws, and the
        /// exception goes back to the dispatcher's caller.
        /// </summary>
        protected virtual void _ProcessDerivedCalculation(IVirtualDeviceCommandProcessing cmdMsg)
        {
            throw new Exception("The Derived Item Calculation is not supported on Virtual Devices that don't contain derived ItemId's.");
        }

        /// <summary>
        /// Finds the tracking entry whose list holds the hardware event ID, stores the returned
        /// value in that slot and decrements the entry's counter. When the counter reaches zero, it
        /// marks currentUpdate complete with the tracking key and replaces ReturnValue with the
        /// gathered values. It then removes the entry. Callers hold m_Lock.
        /// </summary>
        protected void _UpdateHwCommandCompletion(EventId eventId, ref Object ReturnValue, ref HwEventIdAndUpdate currentUpdate)
        {
            CommandTrackingKey completedEventKey = new CommandTrackingKey();
            bool keyFound = false;

            // generate the key list
            List<CommandTrackingKey> keyList = new List<CommandTrackingKey>();

            foreach (KeyValuePair<CommandTrackingKey, HwCommandCompletionSet> pair in m_HwCommandCompletionDictionary)
            {
                keyList.Add(pair.Key);
            }

            // Entries are searched in the dictionary's enumeration order, and the search stops at
            // the first slot whose localEvent equals the ID.
            for (int keyListIndex = 0; keyListIndex < keyList.Count; keyListIndex++)
            {
                completedEventKey = keyList[keyListIndex];

                for (int evalueIndex = 0; evalueIndex < m_HwCommandCompletionDictionary[completedEventKey].eventidValues.Count; evalueIndex++)
                {
                    if (m_HwCommandCompletionDictionary[completedEventKey].eventidValues[evalueIndex].localEvent.Equals(eventId))
                    {
                        keyFound = true;

                        m_HwCommandCompletionDictionary[completedEventKey].eventidValues[evalueIndex].value = ReturnValue;

                        currentUpdate.EventIdFound = true;

                        // update the counter for this command
                        int eventCounter = m_HwCommandCompletionDictionary[completedEventKey].eventCounter;
                        m_HwCommandCompletionDictionary[completedEventKey].eventCounter = --eventCounter;
                        break;
                    }
                }

                if (keyFound == true)
                {
                    break;
                }
            }

            // Example: three messages. After the third response the counter goes from 1 to 0, so
            // ReturnValue becomes a three-element array such as {true, true, false}, which the
            // apply case reduces to false.
            if (m_HwCommandCompletionDictionary[completedEventKey].eventCounter == 0)
            {
                int sizeValueArray = m_HwCommandCompletionDictionary[completedEventKey].eventidValues.Count;
                object[] valueArray = new object[sizeValueArray];

                for (int returnValueCounter = 0; returnValueCounter < sizeValueArray; returnValueCounter++)
                {
                    valueArray[returnValueCounter] = m_HwCommandCompletionDictionary[completedEventKey].eventidValues[returnValueCounter].value;
                }

                currentUpdate.UpdateComplete = true;
                currentUpdate.CurrentCommandTrackingKey = completedEventKey;

                // A single message's value is returned unwrapped, so single-message reads and
                // commits see the plain value rather than a one-element array.
                if (valueArray.Length == 1)
                {
                    ReturnValue = valueArray[0];
                }
                else
                {
                    ReturnValue = valueArray;
                }

                m_HwCommandCompletionDictionary.Remove(completedEventKey);
            }
        }

        #region props
        /// <summary>
        /// Static, so it is shared by every virtual device instance and keyed by item. One device's
        /// registration is visible to the _DefaultInit of every other device.
        /// </summary>
        protected static Dictionary<ItemId, IInitializedSetting> TheUnderlyingSettings = new Dictionary<ItemId, IInitializedSetting>();


        #endregion props
    
    }

}
