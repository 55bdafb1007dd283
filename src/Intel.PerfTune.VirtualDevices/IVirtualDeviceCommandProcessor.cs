/*
 * Declares the contract between code that issues virtual device commands and the processor that
 * runs them. A command is keyed by item and VirtualDeviceCommandType, and a
 * ProcessVirtualDeviceCommand handler is registered per key. That handler later receives the
 * message through its IVirtualDeviceCommandProcessing view, while the sender works with
 * IVirtualDeviceCommandMessage and gets results through its VirtualDeviceResponse. The processor
 * also keeps per-event exception lists and status flags behind a reader-writer lock, reports items
 * it cannot serve through OnItemNotSupported, and answers derived-item queries.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.DeviceData;
using Intel.PerfTune.Config;
using Intel.PerfTune.HardwareAbstraction;

namespace Intel.PerfTune.VirtualDevices
{
    public delegate void ProcessVirtualDeviceCommand(IVirtualDeviceCommandProcessing cmdMsg);

    public delegate void VirtualDeviceResponse(IVirtualDeviceCommandMessage sender, EventId IdOfEvent, ItemId IdOfItem, ErrorTypes status, Object ReturnValue, List<Exception> ErrorInfo);

    public delegate void VirtualDeviceUnsupportedResponse(ItemId IdOfItem);

    /// <summary>
    /// Stored as a byte; UNKNOWN_COMMAND is zero, so an unset value reads as unknown.
    /// </summary>
    public enum VirtualDeviceCommandType:byte
    { 
        UNKNOWN_COMMAND = 0,
        
        // Public accessor commands
        READ_ITEM,
        APPLY_ITEM,
        READ_COMMITTED_ITEM,
        COMMIT_ITEM,
        INITIALIZE_ITEM,
        READ_ITEM_DEFAULT,
        READ_ITEM_VALUE_AT_BOOT,
        CALCULATE_DERIVED_VALUE,
        READ_DERIVED_DEPENDENCY
    }

    public interface IVirtualDeviceCommandMessage
    {
        EventId IdOfEvent { get; }
        VirtualDeviceResponse ResponseHandler { get; set; }
        ItemId IdOfItem { get; set; }
    }

    public interface IVirtualDeviceCommandProcessing
    {
        ProcessVirtualDeviceCommand ProcessCommand { get; set; }
        MessagePriority PriorityLevel { get; }
        EventId IdOfEvent { get; set; }
        /// <summary>
        /// The implementing processor refuses to run a message while this is false.
        /// </summary>
        Boolean MessageReady { get; }

        VirtualDeviceCommandType MessageCommandType { get; }
    }

    public interface IVirtualDeviceCommandProcessor
    {
        /// <summary>
        /// Raised with the item id when a queued command fails or its device is absent.
        /// </summary>
        event VirtualDeviceUnsupportedResponse OnItemNotSupported;

        DeviceDetection DeviceDetectionAccess { get; }

        Boolean FatalError { get; }
        Dictionary<EventId, List<Exception>> Errors { get; }
        Dictionary<EventId, ErrorTypes> Status { get; }
        ReaderWriterLock ErrorStatusLock { get; }
        Dictionary<CommandKey, ProcessVirtualDeviceCommand> ProcessCommandDictionary { get; }

        void AddErrorInfo(EventId eventId);
        void UpdateErrorInfo(EventId eventId, ErrorTypes status, Exception error);
        void RemoveErrorInfo(EventId eventId);

        void Shutdown();

        Boolean SendMessage(IVirtualDeviceCommandMessage message);

        // List of items de-rived from input item
        List<ItemId> GetItemsDerivedFrom(ItemId itemId);
        List<ItemId> GetDerivedItemDependencies(ItemId itemId);
        Boolean CheckDevicePresence(ItemId itemId);

        /// <summary>
        /// When a handler already exists for the key, it is replaced only if forceOwnership is
        /// true.
        /// </summary>
        void RegisterProcessCommand(CommandKey commandKey, ProcessVirtualDeviceCommand commandToRegister, Boolean forceOwnership);
    }
}
