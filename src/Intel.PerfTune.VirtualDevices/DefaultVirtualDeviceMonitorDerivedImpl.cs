/*
 * Turns a read of a derived item into one read per registered dependency, collects the replies
 * and, once every reply has arrived, hands the combined result back to the original requester.
 * Dependencies are registered through _AddDerivedItemDependency, which fills the forward map, the
 * reverse map and the per-item dependency count. A read goes through
 * _DerivedMonitorProcessGenericReadCommand, which stores a tracking entry with
 * _LoadMonitorCommandTrackingDictionary before sending the spawned commands. Each reply lands in
 * _LoadValueToTrackingDictionary, which locates its slot with _DictionarySearcher and decrements
 * the pending count, and the last reply triggers _FinalizeDerivedRead. The tracking dictionary is
 * shared between request and reply paths and guarded by m_DerivedCommandDictionaryLock, while
 * dependency registration takes m_Lock.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.HardwareAbstraction;
using System.Collections;
using Intel.Utilities;
using System.Threading;

namespace Intel.PerfTune.VirtualDevices
{
    /// <summary>
    /// Subclasses register dependencies and supply _CalculateDerivedValue and an override of
    /// _DerivedMonitorFinalizeResult, which turns the collected dependency values into the derived
    /// value.
    /// </summary>
    internal abstract class DefaultDerivedMonitorDeviceImplementation : DefaultVirtualDeviceImpl
    {
        /// <summary>
        /// Returns the live forward map rather than a copy, so callers see later registrations.
        /// </summary>
        public Dictionary<ItemId, List<ItemId>> DerivedToDependencies
        {
            get { return m_DerivedToDependencies; }
        }

        /// <summary>
        /// Returns the reverse map from a dependency item to every derived item that uses it.
        /// </summary>
        public Dictionary<ItemId, List<ItemId>> DerivedFromItems
        {
            get { return m_ItemsToDerived; }
        }

        protected Dictionary<ItemId, List<ItemId>> m_DerivedToDependencies = new Dictionary<ItemId, List<ItemId>>();
        protected Dictionary<ItemId, List<ItemId>> m_ItemsToDerived = new Dictionary<ItemId, List<ItemId>>();
        /// <summary>
        /// Per derived item, the number of distinct dependencies; _AddDerivedItemDependency keeps
        /// it equal to that item's list length, and reads use it as the loop bound.
        /// </summary>
        protected Dictionary<ItemId, int> m_EventCounter = new Dictionary<ItemId, int>();
        /// <summary>
        /// Pending derived reads, keyed by the originating event and item; an entry lives from just
        /// before its commands are sent until _FinalizeDerivedRead removes it.
        /// </summary>
        protected Dictionary<CommandTrackingKey, DerivedMonitorCommandCompletionSet> m_DerivedMonitorReadCommandDictionary;
        protected ReaderWriterLock m_DerivedCommandDictionaryLock;

        public DefaultDerivedMonitorDeviceImplementation(IHWCommandProcessor hwCommandProcessor, IVirtualDeviceCommandProcessor vdCommandProcessor)
            : base(hwCommandProcessor, vdCommandProcessor)
        {
            m_DerivedMonitorReadCommandDictionary = new Dictionary<CommandTrackingKey, DerivedMonitorCommandCompletionSet>();
            m_DerivedCommandDictionaryLock = new ReaderWriterLock();
        }

        /// <summary>
        /// Builds one command of the requested kind per dependency, each answered through
        /// _LoadValueToTrackingDictionary, and records the spawned event id in a slot whose
        /// position matches the dependency's index.
        /// </summary>
        protected void _DerivedMonitorProcessGenericReadCommand(IVirtualDeviceCommandProcessing cmdMsg, VirtualDeviceCommandType vdct)
        {
            IVirtualDeviceCommandMessage cmdMessage = (IVirtualDeviceCommandMessage)cmdMsg;

            List<DerivedMonitorEventIdItemIdAndValue> representingComponentsList = new List<DerivedMonitorEventIdItemIdAndValue>();
            CommandTrackingKey trackingDictionaryKey;
            List<IVirtualDeviceCommandMessage> commandsWeSpawn = new List<IVirtualDeviceCommandMessage>();

            trackingDictionaryKey.KeyEventId = cmdMessage.IdOfEvent;
            trackingDictionaryKey.KeyItemId = cmdMessage.IdOfItem;

            //find our list of dependencies
            try
            {
                // An item with no registered dependencies makes this lookup throw; the catch below
                // also wraps the unsupported-type exception from the default case, so both reach
                // the caller as DeviceNotPresentException.
                for (int i = 0; i < m_EventCounter[cmdMessage.IdOfItem]; i++)
                {
                    DerivedMonitorEventIdItemIdAndValue entryToAdd = new DerivedMonitorEventIdItemIdAndValue();
                    entryToAdd.localItemId = m_DerivedToDependencies[cmdMessage.IdOfItem][i];
                    switch (vdct)
                    {
                        // Only the four listed read kinds are allowed; the position of default
                        // within the switch does not change which case matches.
                        default:
                            throw new VirtualDeviceException(
                                VirtualDeviceException.GetMessage2(
                                @"Derived item {0} cannot perform the specified read request: {1}",
                                cmdMessage.IdOfItem,
                                vdct.ToString()));
                        case VirtualDeviceCommandType.READ_ITEM:
                            commandsWeSpawn.Add(new VirtualDeviceReadCommand(entryToAdd.localItemId, _LoadValueToTrackingDictionary));
                            break;
                        case VirtualDeviceCommandType.READ_DERIVED_DEPENDENCY:
                            commandsWeSpawn.Add(new VirtualDeviceReadDerivedDependencyCommand(entryToAdd.localItemId, _LoadValueToTrackingDictionary));
                            break;
                        case VirtualDeviceCommandType.READ_ITEM_DEFAULT:
                            commandsWeSpawn.Add(new VirtualDeviceReadDefaultCommand(entryToAdd.localItemId, _LoadValueToTrackingDictionary));
                            break;
                        case VirtualDeviceCommandType.READ_ITEM_VALUE_AT_BOOT:
                            commandsWeSpawn.Add(new VirtualDeviceReadBootValueCommand(entryToAdd.localItemId, _LoadValueToTrackingDictionary));
                            break;
                    }
                    // commandsWeSpawn[i] is the command added in this iteration, because exactly
                    // one command is appended per pass.
                    entryToAdd.localEvent = commandsWeSpawn[i].IdOfEvent;
                    // hack to make sure that another request using the same event id doesn't reuse the event id
                    m_VdCommandProcessor.AddErrorInfo(commandsWeSpawn[i].IdOfEvent);
                    representingComponentsList.Add(entryToAdd);
                }
            }
            catch (Exception e)
            {
                throw new DeviceNotPresentException(
                    "Derived Monitor dependencies aren't present for the current Item Id",
                    e);
            }
            //load the tracking dictionary
            _LoadMonitorCommandTrackingDictionary(
                trackingDictionaryKey,
                cmdMessage.ResponseHandler,
                representingComponentsList);
            //send the commands we want to process :D
            for (int i = 0; i < representingComponentsList.Count; i++)
            {
                // Sending happens only after the tracking entry is stored, so a reply that arrives
                // quickly can still find its slot; the first failed send throws and stops any
                // remaining sends.
                if (!m_VdCommandProcessor.SendMessage(commandsWeSpawn[i]))
                {
                    throw new VirtualDeviceException(
                        VirtualDeviceException.GetMessageFailedToSend(commandsWeSpawn[i].IdOfItem, commandsWeSpawn[i]));
                }
            }
        }

        /// <summary>
        /// A plain read of a derived item reads its dependencies with READ_DERIVED_DEPENDENCY
        /// rather than READ_ITEM.
        /// </summary>
        protected void _DerivedMonitorProcessReadCommand(IVirtualDeviceCommandProcessing cmdMsg)
        {
            _DerivedMonitorProcessGenericReadCommand(cmdMsg, VirtualDeviceCommandType.READ_DERIVED_DEPENDENCY);
        }

        protected void _DerivedMonitorProcessReadDefaultCommand(IVirtualDeviceCommandProcessing cmdMsg)
        {
            _DerivedMonitorProcessGenericReadCommand(cmdMsg, VirtualDeviceCommandType.READ_ITEM_DEFAULT);
        }

        protected void _DerivedMonitorProcessReadValueAtBootCommand(IVirtualDeviceCommandProcessing cmdMsg)
        {
            _DerivedMonitorProcessGenericReadCommand(cmdMsg, VirtualDeviceCommandType.READ_ITEM_VALUE_AT_BOOT);
        }

        /// <summary>
        /// Response handler for every spawned dependency read: it stores the returned value in its
        /// slot, logs bad results and completes the derived read when the last reply arrives.
        /// </summary>
        protected void _LoadValueToTrackingDictionary(
            IVirtualDeviceCommandMessage sender,
            EventId currentEvent,
            ItemId currentItemId,
            ErrorTypes status,
            object valueReturned,
            List<Exception> ErrorInfo)
        {
            CommandTrackingKey key;
            // The search takes its own reader lock and runs on a snapshot, so it runs before this
            // method takes the writer lock; it throws if no pending slot has this event id.
            int? indexLookup = _DictionarySearcher(currentEvent, out key);
            m_DerivedCommandDictionaryLock.AcquireWriterLock(Int32.MaxValue);
            try
            {
                if (indexLookup.HasValue)
                {
                    // The value is cast to IComparable, so a non-null value that does not
                    // implement it throws here.
                    m_DerivedMonitorReadCommandDictionary[key].eventIdItemIdValues[indexLookup.Value].value = (IComparable)valueReturned;
                    // we generally don't want to trust what the sender returns in ErrorInfo since we expect
                    // requests to be handled, and errors to be saved through the exception mechanism in VDCmdProc
                    // however, the HWCmdProc does not return exceptions, and will only populate ErrorInfo. Thus, we
                    // will check that too to catch HW errors that need to be logged.
                    if (status != ErrorTypes.NONE ||
                        valueReturned == null)
                    {
                        // A failed or null reply is only logged; it still counts as answered, so
                        // the derived read completes and the subclass sees the null value.
                        ExceptionHandling.Log(
                            EventLogEntryType.Warning,
                            string.Format(
                                "DEPENDENCY_READ_ERROR(EventId={0}, ItemId={1}, status={2}, value={3}, errors={4})",
                                currentEvent,
                                currentItemId,
                                status,
                                valueReturned==null ? "null" :((IComparable)valueReturned).ToString(),
                                ErrorInfo!=null ? ErrorInfo.Count.ToString() : "null"),
                            ErrorInfo,
                            null,
                            ExceptionHandling.DefaultFileName);
                    }
                }
                // Example: a derived item with three dependencies starts at 3, and the third reply
                // brings the count to 0 and finalizes the read.
                m_DerivedMonitorReadCommandDictionary[key].eventCounter = --m_DerivedMonitorReadCommandDictionary[key].eventCounter;
                if (m_DerivedMonitorReadCommandDictionary[key].eventCounter == 0)
                {
                    // Only the status and ErrorInfo of the last reply are passed on; the writer
                    // lock is still held here, and ReaderWriterLock lets the same thread take it
                    // again inside _FinalizeDerivedRead.
                    _FinalizeDerivedRead(sender, status, key, ErrorInfo);
                }
            }
            finally
            {
                m_DerivedCommandDictionaryLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Computes the derived value from the completed entry, removes the entry and responds to
        /// the original requester with the original event and item ids.
        /// </summary>
        protected void _FinalizeDerivedRead(
            IVirtualDeviceCommandMessage vdcmdmsg,
            ErrorTypes status,
            CommandTrackingKey completedItemIdAndEventId,
            List<Exception> errors)
        {
            IComparable val = null;
            VirtualDeviceResponse notifyResult;
            EventId eventId = completedItemIdAndEventId.KeyEventId;
            ItemId itemId = completedItemIdAndEventId.KeyItemId;

            m_DerivedCommandDictionaryLock.AcquireWriterLock(Int32.MaxValue);
            try
            {
                try
                {
                    // An exception from the subclass calculation does not escape; it becomes an
                    // UNSPECIFIED_IMPLEMENTATION_ERROR status with the exception appended to the
                    // error list, and val stays null.
                    _DerivedMonitorFinalizeResult(completedItemIdAndEventId, out val);
                }
                catch (Exception e)
                {
                    // log the error details, but nothing else
                    if (errors == null)
                    {
                        // Creates the error list when the last reply supplied none, so the
                        // exception can still be recorded.
                        errors = new List<Exception>();
                    }
                    errors.Add(e);
                    status = ErrorTypes.UNSPECIFIED_IMPLEMENTATION_ERROR;
                }

                // The handler is read before the entry is removed, and removal lets a later read
                // with the same event and item key be registered again.
                notifyResult = m_DerivedMonitorReadCommandDictionary[completedItemIdAndEventId].eventHandler;
                m_DerivedMonitorReadCommandDictionary.Remove(completedItemIdAndEventId);
            }
            finally
            {
                m_DerivedCommandDictionaryLock.ReleaseWriterLock();
            }

            // Responds after the lock is released, so the requester's handler does not run while
            // holding it.
            VirtualDeviceCommandProcessor.RespondWithContextSwitch(
                notifyResult,
                vdcmdmsg,
                eventId,
                itemId,
                status,
                val,
                errors);
        }

        /// <summary>
        /// Creates the pending-read entry, with its counter starting at the number of spawned
        /// dependency reads.
        /// </summary>
        protected void _LoadMonitorCommandTrackingDictionary(
            CommandTrackingKey MonitorItemIdAndEventId,
            VirtualDeviceResponse EventHandler,
            List<DerivedMonitorEventIdItemIdAndValue> EventidItemIdValuesList)
        {
            DerivedMonitorCommandCompletionSet localTrackingDictionaryEntry = new DerivedMonitorCommandCompletionSet();
            localTrackingDictionaryEntry.eventCounter = EventidItemIdValuesList.Count;
            localTrackingDictionaryEntry.eventHandler = EventHandler;
            localTrackingDictionaryEntry.eventIdItemIdValues = EventidItemIdValuesList;
            m_DerivedCommandDictionaryLock.AcquireWriterLock(Int32.MaxValue);
            try
            {
                // Dictionary.Add throws if a read with the same event and item key is already
                // pending.
                m_DerivedMonitorReadCommandDictionary.Add(MonitorItemIdAndEventId, localTrackingDictionaryEntry);
            }
            finally
            {
                m_DerivedCommandDictionaryLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Base version always throws; subclasses override it to combine the values stored in the
        /// entry.
        /// </summary>
        protected virtual void _DerivedMonitorFinalizeResult(CommandTrackingKey CompletedItemIdAndEventId, out IComparable FinalizedReturnValue)
        {
            throw new VirtualDeviceException(
                        "This method must be implemented by the Virtual Device that derives from DefaultDerivedMonitorDeviceImplementation"
                        );
        }

        /// <summary>
        /// Returns the slot index of the given event id and the key of the pending read that owns
        /// it, by scanning every slot of every pending read.
        /// </summary>
        protected int? _DictionarySearcher(EventId eventToSearch, out CommandTrackingKey foundAtTrackingKey)
        {
            CommandTrackingKey currentTrackingIdAndEventId = new CommandTrackingKey();
            List<CommandTrackingKey> localKeyUsageList = new List<CommandTrackingKey>();
            //copy the dictionary so we can release the lock before searching
            m_DerivedCommandDictionaryLock.AcquireReaderLock(Int32.MaxValue);
            Dictionary<CommandTrackingKey, DerivedMonitorCommandCompletionSet> localCopyOfDictionary;
            try
            {
                // The snapshot is taken under the reader lock so that the scan below can run
                // without holding it.
                localCopyOfDictionary = TypeHelperFunctions.CopyDictionaryByRef
                        <Dictionary<CommandTrackingKey,
                         DerivedMonitorCommandCompletionSet>,
                         CommandTrackingKey,
                         DerivedMonitorCommandCompletionSet>
                         (m_DerivedMonitorReadCommandDictionary);
            }
            finally
            {
                m_DerivedCommandDictionaryLock.ReleaseReaderLock();
            }
            //do the search
            // bad perf, but let's be safe ;p
            foreach (KeyValuePair<CommandTrackingKey, DerivedMonitorCommandCompletionSet> mykvp in localCopyOfDictionary)
            {
                localKeyUsageList.Add(mykvp.Key);
            }
            for (int i = 0; i < localKeyUsageList.Count; i++)
            {
                currentTrackingIdAndEventId = localKeyUsageList[i];
                // The first slot whose event id matches wins; cost grows with the total number of
                // slots across all pending reads.
                for (int j = 0; j < localCopyOfDictionary[currentTrackingIdAndEventId].eventIdItemIdValues.Count; j++)
                {
                    if (localCopyOfDictionary[currentTrackingIdAndEventId].eventIdItemIdValues[j].localEvent.Equals(eventToSearch))
                    {
                        foundAtTrackingKey = currentTrackingIdAndEventId;
                        return j;
                    }
                }
            }
            // Reached only when no pending slot matches, so callers never receive a null index.
            throw new VirtualDeviceException(" No matching event id found for derived monitor read");
        }

        /// <summary>
        /// Combines the dependency values in inputList, keyed by dependency item, into the derived
        /// item's value.
        /// </summary>
        protected abstract IComparable _CalculateDerivedValue(IVirtualDeviceCommandProcessing vdcmdproc, ItemId derivedItem, IDictionary<ItemId, IComparable> inputList);

        /// <summary>
        /// Links a derived item to one dependency in both directions under m_Lock; calling it
        /// repeatedly with the same pair has no further effect.
        /// </summary>
        protected void _AddDerivedItemDependency(
            ItemId derived_item,
            ItemId dependency_item)
        {
            lock (m_Lock)
            {
                // The first dependency of an item creates its list with a count of 0, and the step
                // below raises it to 1.
                if (!m_DerivedToDependencies.ContainsKey(derived_item))
                {
                    m_DerivedToDependencies.Add(
                        derived_item,
                        new List<ItemId>());
                    m_EventCounter.Add(derived_item, 0);
                }
                // Duplicates are ignored so the count stays equal to the list length; for example,
                // adding A, B, then A again leaves [A, B] with a count of 2.
                if (!m_DerivedToDependencies[derived_item].Contains(dependency_item))
                {
                    m_DerivedToDependencies[derived_item].Add(dependency_item);
                    m_EventCounter[derived_item]++;
                }
                // Maintains the reverse map so each dependency lists every derived item that
                // depends on it.
                if (!m_ItemsToDerived.ContainsKey(dependency_item))
                {
                    m_ItemsToDerived.Add(
                        dependency_item,
                        new List<ItemId>());
                }
                if (!m_ItemsToDerived[dependency_item].Contains(derived_item))
                {
                    m_ItemsToDerived[dependency_item].Add(derived_item);
                }
            }
        }

        protected override void _ProcessDerivedCalculation(IVirtualDeviceCommandProcessing cmdMsg)
        {
            IComparable val = null;
            VirtualDeviceCalculateDerivedValueCommand cmd = cmdMsg as VirtualDeviceCalculateDerivedValueCommand;
            if (cmd == null)
            {
                throw new VirtualDeviceException("Cannot process a message that is not a VirtualDeviceCalculateDerivedValueCommand!");
            }

            // Only items with registered dependencies are accepted; their inputs come from the
            // command's parameter list, not from the tracking dictionary.
            if (m_DerivedToDependencies.ContainsKey(cmd.IdOfItem))
            {
                val = _CalculateDerivedValue(cmdMsg, cmd.IdOfItem, cmd.m_ParameterList);
            }
            else
            {
                throw new VirtualDeviceException("The VirtualDeviceCalculateDerivedValueCommand was sent to a non-derived ItemId.");
            }

            // Responds to the calculation command with the computed value.
            _RespondWithContextSwitch(cmd, val);
        }
    }
}
