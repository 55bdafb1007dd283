using Intel.PerfTune.HardwareAbstraction;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.DeviceData;
using System.Collections.Generic;
using System;

namespace Intel.PerfTune.VirtualDevices
{
    class HardwareEventIdAndValue
    {
        public EventId localEvent; //The event id for which this is a response
        public object value; //The response value
    }

    /// <summary>
    /// eventCounter counts the hardware completions still awaited for one tracked command.
    /// </summary>
    class HwCommandCompletionSet
    {
        public int eventCounter; // Number of request event completions to be recd
        public List<HardwareEventIdAndValue> eventidValues; // the event and its set value.
    }
    class DerivedMonitorEventIdItemIdAndValue
    {
        public EventId localEvent; //The event id for which this is a response
        public ItemId localItemId; //The Item id for which this is a response
        public IComparable value; //The response value
    }
    /// <summary>
    /// The values gathered here become a per-item map in _DerivedMonitorFinalizeResult, so each
    /// item may appear only once per set.
    /// </summary>
    class DerivedMonitorCommandCompletionSet
    {
        public int eventCounter; // Number of request event completions to be recd
        public VirtualDeviceResponse eventHandler;
        public List<DerivedMonitorEventIdItemIdAndValue> eventIdItemIdValues; // the event and its value
    }

    /// <summary>
    /// The constructor reads DeviceDetectionAccess from vdCommandProcessor, so a null processor
    /// throws NullReferenceException.
    /// </summary>
    abstract internal class BaseVirtualDevice
    {
        protected IHWCommandProcessor m_HwCommandProcessor;
        protected IVirtualDeviceCommandProcessor m_VdCommandProcessor;

        public BaseVirtualDevice(IHWCommandProcessor hwCommandProcessor, IVirtualDeviceCommandProcessor vdCommandProcessor)
        {
            m_HwCommandProcessor = hwCommandProcessor;
            m_VdCommandProcessor = vdCommandProcessor;
            m_CommandMessageList = new Dictionary<EventId, IVirtualDeviceCommandProcessing>();
            m_DeviceDetection = vdCommandProcessor.DeviceDetectionAccess;
            m_ItemData = new Dictionary<ItemId, IItemData>();
            m_HwCommandCompletionDictionary = new Dictionary<CommandTrackingKey, HwCommandCompletionSet>();
        }

        protected object m_Lock = new object();
        protected Dictionary<EventId, IVirtualDeviceCommandProcessing> m_CommandMessageList;
        protected DeviceDetection m_DeviceDetection;
        protected Dictionary<ItemId, IItemData> m_ItemData;
        // list of commands for a particular HW device
        protected Dictionary<CommandTrackingKey, HwCommandCompletionSet> m_HwCommandCompletionDictionary;
        // list of identifier for each incoming VD command
        protected List<CommandKey> m_KeyList = new List<CommandKey>();

        public abstract void InitializeDerivedItems();
        protected abstract void _ProcessCommandRequest(IVirtualDeviceCommandProcessing cmdMsg);
        protected abstract void _HardwareCommandResponse(IHardwareCommandMessage sender, ErrorTypes status, object ReturnValue, Exception ErrorInfo);
    }
}
