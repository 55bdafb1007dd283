/*
 * Runs one initialization pass over a set of virtual-device items and keeps the parameter and
 * setting mappings for those items. _CommonInitHandler sends one init command per key of
 * m_ItemInitList, carrying the derived class's _InitializationResponse as its callback. It then
 * blocks on initEvent until _CheckInitializationStatus finds no item still NOT_INITIALIZED, or the
 * command processor reports a fatal error, or the time-out expires. _UnsupportedItemResponse marks
 * items the processor rejects and rechecks completion. _AddMappings records each item's parameter
 * and setting both in this instance's dictionaries and in static dictionaries shared by every
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.PerfTune.HardwareAbstraction;
using Intel.PerfTune.Instrumentation;
using System.Diagnostics.CodeAnalysis;
using Intel.PerfTune.VirtualDevices;
using Intel.PerfTune.ServerUtilities;
using System.Threading;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Instrumentation.Core;
using Microsoft.Win32;
using Intel.GenericParameters;
using Intel.GenericParameters.ReadOnly;
using Intel.GenericParameters.FullControl;
using Intel.Utilities;


namespace Intel.PerfTune.Plugins
{
    public abstract class GenericCommandHandler
    {

        #region Data
        /// <summary>
        /// Seconds _CommonInitHandler waits on initEvent before it treats items that have not
        /// answered as unsupported.
        /// </summary>
        private const double initializationTimeOut = 60d;
		protected Intel.PerfTune.VirtualDevices.IVirtualDeviceCommandProcessor m_VdCommandProcessor = null;
        /// <summary>
        /// Starts unset, is reset at the start of each init pass, and is set only by
        /// _CheckInitializationStatus.
        /// </summary>
        protected ManualResetEvent initEvent = new ManualResetEvent(false);
        protected object m_Lock = new object();
        /// <summary>
        /// Becomes INITIALIZED only in _CheckInitializationStatus, once every item has left
        /// NOT_INITIALIZED; the time-out path never sets it.
        /// </summary>
        protected InitStatus m_Complete = InitStatus.NOT_INITIALIZED;
        /// <summary>
        /// Optional event from the constructor, set once the init pass ends (completed or timed
        /// out) so another thread can proceed; null means nothing is signalled.
        /// </summary>
        protected ManualResetEvent m_synchEvent = null;
        /// <summary>
        /// Keys are the items that get init commands; values are scanned for NOT_INITIALIZED to
        /// decide whether the pass is complete.
        /// </summary>
        protected Dictionary<ItemId, InitStatus> m_ItemInitList = new Dictionary<ItemId, InitStatus>();
        protected long m_TotalInitMsgSent = 0;
        protected long m_TotalInitMsgCompleted = 0;
        /// <summary>
        /// Guards m_ItemInitList during initialization, separate from m_Lock, which guards the
        /// instance mapping dictionaries.
        /// </summary>
        protected object m_InitObject = new object();
        protected Dictionary<ItemId, IParameterReader> m_ItemParameterList = new Dictionary<ItemId, IParameterReader>();
		protected Dictionary<IParameterReader, ItemId> m_ParameterItemList = new Dictionary<IParameterReader, ItemId>();
        protected Dictionary<ItemId, IInitializedSetting> m_InitializedSettings = new Dictionary<ItemId, IInitializedSetting>();
        /// <summary>
        /// Static lock and maps shared by every handler instance, filled alongside the per-instance
        /// maps by _AddMappings.
        /// </summary>
        protected static object TheLock = new object();
        protected static Dictionary<ItemId, IParameterReader> TheItemParameterList = new Dictionary<ItemId, IParameterReader>();
        protected static Dictionary<IParameterReader, ItemId> TheParameterItemList = new Dictionary<IParameterReader, ItemId>();
        protected static Dictionary<ItemId, IInitializedSetting> TheInitializedSettings = new Dictionary<ItemId, IInitializedSetting>();
        #endregion

        #region Abstract Methods
        protected abstract void _InitializationResponse(IVirtualDeviceCommandMessage sender, EventId IdOfEvent, ItemId IdOfItem, ErrorTypes status, object ReturnValue, List<Exception> ErrorInfo);
        #endregion

        #region Helper methods
        /// <summary>
        /// Adds a missing key; if the key exists with an unequal value, logs a warning and
        /// overwrites it; an equal value is left as is.
        /// </summary>
        private void _AddMapping<TK, TV>(string dictionary_name, IDictionary<TK, TV> dictionary, TK key, TV value)
        {
            if (!dictionary.ContainsKey(key))
            {
                dictionary.Add(key, value);
            }
            else if (!dictionary[key].Equals(value))
            {
                Logger.TraceWarn("Replacing {0}[{1}].", dictionary_name, key);
                dictionary[key] = value;
            }
        }

        /// <summary>
        /// Returns false and records nothing when parameter or setting is null. Dictionary.Add is
        /// used, so an item id or parameter already mapped throws ArgumentException instead of
        /// being replaced.
        /// </summary>
        protected bool _AddMappings(ItemId item_id, IParameterReader parameter, IInitializedSetting setting)
        {
            bool retVal = false;
            if (null == parameter)
            {
                Logger.TraceWarn("Unable to map {0} due to null parameter.", item_id);
            }
            else if (null == setting)
            {
                Logger.TraceWarn("Unable to map {0} due to null setting.", item_id);
            }
            else
            {
                // Only a writable parameter is stamped with the item id string; a read-only reader
                // is mapped unchanged.
                IParameter writeable_parameter = parameter as IParameter;
                if (null != writeable_parameter)
                {
                    writeable_parameter.ItemIdString = item_id.ToString();
                }
                // The instance maps and the static maps are filled under their own locks, taken
                // one after the other and never nested.
                lock (m_Lock)
                {
                    m_ItemParameterList.Add(item_id, parameter);
                    m_ParameterItemList.Add(parameter, item_id);
                    
                    m_InitializedSettings.Add(item_id, setting);
                }
                lock (TheLock)
                {
                    TheItemParameterList.Add(item_id, parameter);
                    TheParameterItemList.Add(parameter, item_id);
                    TheInitializedSettings.Add(item_id, setting);
                }
                retVal = true;
            }
            return retVal;
        }
        #endregion

        #region VDInit Handling
        /// <summary>
        /// Sends the init commands, waits for the replies or the time-out, then releases
        /// m_synchEvent. Does nothing when no command processor is set.
        /// </summary>
        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Threading.WaitHandle.#WaitOne(System.TimeSpan)")]
        protected virtual void _CommonInitHandler()
        {
            if (m_VdCommandProcessor != null)
            {
                VirtualDeviceInitCommand initMsg = null;
                bool msgStatus = false;
                List<ItemId> unknownItemsSupport = new List<ItemId>();
                //all items should have a corresponding virtual device channel
                //send init command to the corresponding virtual device
                m_VdCommandProcessor.OnItemNotSupported += new VirtualDeviceUnsupportedResponse(_UnsupportedItemResponse);
                lock (m_InitObject)
                {
                    // Reset before sending so a set left over from an earlier pass cannot release
                    // WaitOne at once.
                    initEvent.Reset();
                    foreach (ItemId itemId in m_ItemInitList.Keys)
                    {
                        initMsg = new VirtualDeviceInitCommand(itemId, new Intel.PerfTune.VirtualDevices.VirtualDeviceResponse(_InitializationResponse));
                        m_VdCommandProcessor.AddErrorInfo(initMsg.IdOfEvent);
                        msgStatus = m_VdCommandProcessor.SendMessage(initMsg);
                        // A failed send is only collected here and marked after the loop, because
                        // writing to m_ItemInitList while enumerating its Keys would throw.
                        if (!msgStatus)
                        {
                            unknownItemsSupport.Add(itemId);
                            continue;
                        }
                        // Cumulative count; nothing in this class resets it between passes.
                        Interlocked.Increment(ref m_TotalInitMsgSent);
                        Logger.Trace("{0} should be supported. Initialization message sent.", itemId);
                    }
                    Logger.Trace("{0} Virtual Device Init messages were sent.", Interlocked.Read(ref m_TotalInitMsgSent));
                    foreach (ItemId itemId in unknownItemsSupport)
                    {
                        Logger.Trace("{0} is unsupported. Failed to detect presence of hardware.", itemId);
                        m_ItemInitList[itemId] = InitStatus.NOT_SUPPORTED;
                    }
                    // Needed when no reply will ever arrive: for an empty item list or when all
                    // sends failed, ContainsValue(NOT_INITIALIZED) is false, so the event is set
                    // here and WaitOne returns immediately.
                    _CheckInitializationStatus("_CommonInitHandler");
                }
                // The wait happens outside m_InitObject so that response callbacks such as
                // _UnsupportedItemResponse can take that lock and set the event.
                bool success = initEvent.WaitOne(TimeSpan.FromSeconds(initializationTimeOut));
                if (!success)
                {
                    Logger.TraceError("Initialization time-out encountered; Starting time-out handler.");
                    lock (m_InitObject)
                    {
                        //find out which items didn't respond
                        List<ItemId> unknownItems = (from v in m_ItemInitList
                                                     where v.Value == InitStatus.NOT_INITIALIZED
                                                     select v.Key).ToList<ItemId>();
                        // Items still NOT_INITIALIZED after the time-out become NOT_SUPPORTED, so
                        // later status scans treat them as resolved.
                        if (unknownItems.Count() > 0)
                        {
                            Logger.TraceError("Initialization of one or more items timed out. The following items will be unavailable:");
                            foreach (ItemId itemId in unknownItems)
                            {
                                Logger.TraceError("-> {0}", itemId);
                                m_ItemInitList[itemId] = InitStatus.NOT_SUPPORTED;
                            }
                        }
                    }
                }
                // Signalled on every path that gets this far, including a fatal error, before the
                // exception below is thrown.
                if (m_synchEvent != null)
                {
                    m_synchEvent.Set();
                }
                if (m_VdCommandProcessor.FatalError)
                {
                    throw new ApplicationException("Fatal Error occurred during initialization of the service.");
                }
            }
        }

        /// <summary>
        /// Returns true only when no item is NOT_INITIALIZED. On a fatal error it sets initEvent
        /// but returns false and leaves m_Complete unchanged. Monitor locks are reentrant, so
        /// callers already holding m_InitObject can call it.
        /// </summary>
        protected bool _CheckInitializationStatus(string handler)
        {
            bool retVal = false;
            lock (m_InitObject)
            {
                if (m_VdCommandProcessor.FatalError)
                {
                    Logger.TraceError("Initialization failed. Virtual device command processor encountered fatal error. ({0})", handler);
                    initEvent.Set();
                }
                else if (!m_ItemInitList.ContainsValue(InitStatus.NOT_INITIALIZED))
                {
                    Logger.Trace("Initialization finalized. All virtual devices are initialized. ({0})", handler);
                    m_Complete = InitStatus.INITIALIZED;
                    initEvent.Set();
                    retVal = true;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Marking the item and rechecking means that if the last outstanding item turns out to be
        /// unsupported, the waiting pass is still released.
        /// </summary>
        protected void _UnsupportedItemResponse(ItemId IdOfItem)
        {
            Logger.TraceWarn("Unsupported Response: {0}. Virtual Device failed to initialize itself with underlying hardware.", IdOfItem);
            lock (m_InitObject)
            {
                m_ItemInitList[IdOfItem] = InitStatus.NOT_SUPPORTED;
                _CheckInitializationStatus("_UnsupportedItemResponse");
            }
        }
        #endregion

        #region Constructors
        public GenericCommandHandler()
            : this(null)
        { }

        /// <summary>
        /// synch may be null; then completion of the init pass signals nobody.
        /// </summary>
        public GenericCommandHandler(ManualResetEvent synch)
        {
            m_synchEvent = synch;
        }        
        #endregion

        #region Public Methods
        /// <summary>
        /// Built from this instance's map only; the static TheItemParameterList shared by all
        /// handlers is not included.
        /// </summary>
        public IDictionary<ItemId, IParameterReader> GetItemParameterList()
        {
            return TypeHelperFunctions.CopyDictionaryByRef<Dictionary<ItemId, IParameterReader>, ItemId, IParameterReader>(m_ItemParameterList);
        }
        #endregion
    }
}
