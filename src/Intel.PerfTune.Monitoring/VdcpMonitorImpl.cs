namespace Intel.PerfTune.Monitoring
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Intel.PerfTune.CommonDefs;
    using Intel.PerfTune.Instrumentation;
    using Intel.PerfTune.Instrumentation.Core;
    using Intel.PerfTune.RemotingBoundary2;
    using IMonitor = Intel.PerfTune.RemotingBoundary2.IMonitor;
    using Intel.PerfTune.ServerUtilities;
    using Intel.PerfTune.VirtualDevices;
    using Intel.Utilities;

    /// <summary>
    /// Monitor Implementation via a VDCP Virtual Device.
    /// </summary>
    public sealed class VdcpMonitorImpl : IMonitoringImpl
    {
        #region Member Data

        /// <summary>
        /// Virtual Device Message Processor
        /// </summary>
        private IVirtualDeviceCommandProcessor virtualDevCommandProc;

        /// <summary>
        /// Metric Configuration manager.
        /// </summary>
        private IMonitorConfigurator monitorConfigurator;

        /// <summary>
        /// Lock object for syncornization.
        /// </summary>
        private object accessLock = new object();
        
        /// <summary>
        /// Mapping between monitor ids and configurator information.
        /// </summary>
        private Dictionary<MonitorID, MonitorInfo> monitorIdMapping =
            new Dictionary<MonitorID, MonitorInfo>();

        /// <summary>
        /// mapping between monitor item ids and monitor information.
        /// </summary>
        private Dictionary<ItemId, MonitorInfo> monitorItemIdMapping =
            new Dictionary<ItemId, MonitorInfo>();

        /// <summary>
        /// Collecion of available monitors.
        /// </summary>
        private Dictionary<IMonitor, ValueID> availableMonitors =
            new Dictionary<IMonitor, ValueID>();

        /// <summary>
        /// Collection of awaiting read responses for monitors.
        /// </summary>
        private Dictionary<ItemId, HashSet<MonitoringImplReadResponse>> readResponseEvents =
            new Dictionary<ItemId, HashSet<MonitoringImplReadResponse>>();

        #endregion Member Data


        #region Ctor

        /// <summary>
        /// Initializes an instance of the <see cref="VdcpMonitorImpl"/> class.
        /// </summary>
        public VdcpMonitorImpl()
        {
            // Both services are resolved once here, so they must be registered in IoC before this
            // class is constructed.
            virtualDevCommandProc = IoC.Resolve<IVirtualDeviceCommandProcessor>();
            monitorConfigurator = IoC.Resolve<IMonitorConfigurator>();
        }

        #endregion Ctor


        #region Private Methods

        #region Initialization

        /// <summary>
        /// Generates a monitor descriptor from a monitor item id and a setting object.
        /// </summary>
        /// <param name="idOfItem">Item Id that is monitored</param>
        /// <param name="setting">Setting object to extract descriptor value.</param>
        /// <returns>Monitor Descriptor</returns>
        private IMonitor GenerateMonitorDescriptor(ItemId idOfItem, CommonDefs.IMonitor setting)
        {
            MonitorData descriptor;

            try
            {
                // Get the preset monitor descriptor from the config manager.
                Dictionary<EnThreshold, IValue> thresholdDictionary = new Dictionary<EnThreshold, IValue>();

                MonitorID mapID = null;

                // The three chipset temperature items share a name labelled "MCH". It is rewritten
                // to "IOH" on five-series and "PCH" on six-series chipsets so the configurator
                // lookup finds the chipset-specific entry. Any other chipset keeps the unchanged
                // name and logs a warning.
                switch (idOfItem)
                {
                    case ItemId.NorthBridgeTemparature:     // These chipset items are all labeled as an MCH id.
                    case ItemId.SouthBridgeTemparature:     
                    case ItemId.ChipsetTemparature:
                        IPlatformDetails platform = IoC.Resolve<IPlatformDetails>();
                        switch (platform.Chipset)
                        {
                            case ChipsetType.Five_Series:
                                mapID = new MonitorID(ItemIdUtil.GetNonReservedName(idOfItem).Replace("MCH", "IOH"));
                                break;

                            case ChipsetType.Six_Series:
                                mapID = new MonitorID(ItemIdUtil.GetNonReservedName(idOfItem).Replace("MCH", "PCH"));
                                break;

                            default:
                                LoggerBase<Logger>.TraceWarn("Unable to map ItemId {0} to IOH or PCH for chipset {1}", idOfItem, platform.Chipset);
                                mapID = new MonitorID(ItemIdUtil.GetNonReservedName(idOfItem));
                                break;
                        }
                        break;

                    default:
                        mapID = new MonitorID(ItemIdUtil.GetNonReservedName(idOfItem));
                        break;
                }

                descriptor = monitorConfigurator.GetMonitorData(mapID);
                // Without predefined data a blank descriptor keeps the mapped ID and a
                // "HardwareMonitoring" category, so the monitor is still registered, just without
                // metadata.
                if (descriptor == null)
                {
                    LoggerBase<Logger>.TraceWarn(
                        "VdcpMonitorImpl: Could not retrieve pre-defined monitor descriptor for monitor {0}. Monitor will not have metadata.",
                        mapID.ToString());

                    // Create a blank descriptor.
                    descriptor = new MonitorData();
                    descriptor.ID = mapID;
                    descriptor.Category = new Category("HardwareMonitoring", null);
                }

                // These casts require a continuous setting; otherwise the InvalidCastException
                // lands in the catch and the method returns null.
                descriptor.Min = new Value(new ValueID(((IInitializedContinuousSetting)setting).Minimum));
                descriptor.Max = new Value(new ValueID(((IInitializedContinuousSetting)setting).Maximum));
                // These four thresholds replace whatever thresholds the configurator supplied; the
                // dictionary is new on each call, so Add cannot hit a duplicate key.
                thresholdDictionary.Add(EnThreshold.LowWarningThreshold, new Value(new ValueID(setting.LowWarningThreshold)));
                thresholdDictionary.Add(EnThreshold.ExpectedMinimum, new Value(new ValueID(setting.NormalMin)));
                thresholdDictionary.Add(EnThreshold.ExpectedMaximum, new Value(new ValueID(setting.NormalMax)));
                thresholdDictionary.Add(EnThreshold.HighWarningThreshold, new Value(new ValueID(setting.HighWarningThreshold)));

                // Overwrite the given threshold dictionary with these..
                descriptor.Thresholds = new ReadOnlyDictionary<EnThreshold, IValue>(thresholdDictionary);
            }
            catch (Exception error)
            {
                // Any failure, including a null or wrongly typed setting, yields a null descriptor
                // instead of an exception.
                Logger.TraceError("VdcpMonitorImpl: Error generating monitor descriptor. {0}", error.ToString());
                descriptor = null;
            }

            return descriptor;
        }

        /// <summary>
        /// Get the value part of a setting.
        /// </summary>
        /// <param name="setting">Setting provided to SettingsImp module.</param>
        /// <returns>Value corresponding to the provided setting.</returns>
        private static ValueID GetSettingValue(CommonDefs.IMonitor setting)
        {
            // Get the actual setting value.
            IInitializedSetting actualSetting = setting;
            // Null when the setting is null; a setting that does not implement IParameterInput
            // throws InvalidCastException.
            ValueID currentSettingValue = null;

            if (actualSetting != null)
            {
                currentSettingValue = new ValueID(((GenericParameters.Input.IParameterInput)actualSetting).Value);
            }

            return currentSettingValue;
        }

        #endregion Initialization

        /// <summary>
        /// Main virtual device Read Response handler.
        /// </summary>
        /// <param name="sender">Virtual Device sending command.</param>
        /// <param name="idOfEvent">EventId identifying the command.</param>
        /// <param name="idOfItem">Itemid of the item the command is processing.</param>
        /// <param name="status">Status of the command, Warnings and Errors included.</param>
        /// <param name="returnValue">The returned value from the device</param>
        /// <param name="ErrorInfo">Any Error information from execution</param>
        private void VdcpReadResponse(
            IVirtualDeviceCommandMessage sender,
            EventId idOfEvent,
            ItemId idOfItem,
            ErrorTypes status,
            object returnValue,
            List<Exception> ErrorInfo)
        {
            // On a failed status the pending callbacks are neither fired nor removed; they stay in
            // the set and fire on the next successful response for the same item.
            if (status != ErrorTypes.Success)
            {
                LoggerBase<Logger>.TraceError(
                    "VdcpMonitorImpl: Error encountered reading monitoring item. ItemID: {0}; Status: {1}.", idOfItem.ToString(), status.ToString());
            }
            else
            {
                // IComparable is very broad but not an object.
                // This will permit bugs to enter the catch block.
                try
                {
                    // A return value that is not IComparable throws InvalidCastException here, the
                    // catch logs it and no callback fires. An exception thrown by one callback
                    // also skips the callbacks after it.
                    ValueID value = new ValueID((IComparable)returnValue);                    
                    MonitorID monID;
                    IList<MonitoringImplReadResponse> tempResponses;

                    // Lock and get the responses and situational monitor ID, then clear the response arrays.
                    lock (accessLock)
                    {
                        // The callbacks are copied and the set is cleared under the lock, then
                        // invoked outside it. Each registered callback therefore fires once per
                        // successful response, and a callback that starts another read registers
                        // into the emptied set for the next response.
                        monID = monitorItemIdMapping[idOfItem].MonitorDescriptor.ID;
                        tempResponses = readResponseEvents[idOfItem].ToList();
                        readResponseEvents[idOfItem].Clear();
                    }

                    // fire the events
                    foreach (var respond in tempResponses)
                    {
                        respond(this, monID, value);
                    }
                }
                catch (Exception error)
                {
                    LoggerBase<Logger>.TraceError("VdcpMonitorImpl: Unhandled error in handling read response. {0}", error.ToString());
                }
            }
        }
        
        #endregion Private Methods


        #region Internal Message Data Structures

        /// <summary>
        /// Class Providing Monitor Information.
        /// </summary>
        private sealed class MonitorInfo
        {
            /// <summary>
            /// Gets or sets the IMonitor descriptor of the item, usually provided from an XML configurator.
            /// </summary>
            public IMonitor MonitorDescriptor { get; set; }
            
            /// <summary>
            /// Gets or sets the underlying ItemId of the monitor this item is actually monitoring
            /// </summary>
            public ItemId MonitorItemID { get; set; }

            /// <summary>
            /// Gets or sets the current user supplied value of this item.
            /// </summary>
            public ValueID CurrentValue { get; set; }
        }

        #endregion Internal Message Data Structures


        #region IMonitoringImpl Methods

        /// <summary>
        /// Adds an initialized monitor to the monitoring implementation.
        /// For the Virtual Device Command Processor implementation, this will use the item ID specified to setup
        /// a monitor to report through the AvailableMonitors query.
        /// </summary>
        /// <param name="monitorItemId">Item Id of the monitor to add</param>
        /// <param name="setting">Initialized setting for the monitor, must be a Monitor.</param>
        /// <returns>Monitor descriptor for the monitor that was added.</returns>
        public IMonitor AddInitializedMonitor(ItemId monitorItemId, CommonDefs.IMonitor setting)
        {
            // Each cache is filled with Dictionary.Add, so adding the same item id or monitor id
            // twice throws ArgumentException. The item id keys both readResponseEvents and
            // monitorItemIdMapping, which the response handler indexes without checks.
            MonitorInfo info = new MonitorInfo();

            // Lock Access to caches.
            lock (accessLock)
            {
                // Create the monitor descriptor.
                info.MonitorDescriptor = this.GenerateMonitorDescriptor(monitorItemId, setting);
                info.MonitorItemID = monitorItemId;
                info.CurrentValue = GetSettingValue(setting);

                // Update Caches.
                monitorIdMapping.Add(info.MonitorDescriptor.ID, info);
                monitorItemIdMapping.Add(monitorItemId, info);

                // Add empty response event pool.
                readResponseEvents.Add(monitorItemId, new HashSet<MonitoringImplReadResponse>());

                // Update available monitors list.
                availableMonitors.Add(info.MonitorDescriptor, info.CurrentValue);
            }

            // Return the monitor descriptor.
            return info.MonitorDescriptor;
        }

        /// <summary>
        /// Indicates that the VDCP Monitor Implementation has been resumed.
        /// </summary>
        void IMonitoringImpl.NotifyMonitorImplResume()
        {
            // Nothing, VDCP is synchronous.
        }

        /// <summary>
        /// Indicates that the VDCP Monitor Implementation has been suspended.
        /// </summary>
        void IMonitoringImpl.NotifyMonitorImplSuspend()
        {
            // Nothing, VDCP is synchronous.
        }

        /// <summary>
        /// Method that is called by the monitoring engine to read a requested monitor's current value.
        /// </summary>
        /// <param name="monitors">Monitors to be read.</param>
        /// <param name="callback">Callback Function to issue on read responses.</param>
        /// <returns>
        /// True if monitor value read successful;
        /// False if monitor value read failure.
        /// </returns>
        bool IMonitoringImpl.ReadMonitorValue(IList<MonitorID> monitors, MonitoringImplReadResponse callback)
        {
            // Null arguments and an empty list throw instead of returning false.
            if (callback == null)
            {
                throw new ArgumentNullException("callback");
            }

            if (monitors == null)
            {
                throw new ArgumentNullException("monitors");
            }

            if (monitors.Count == 0)
            {
                throw new ArgumentException("Monitors list should not be empty.", "monitors");
            }

            bool returnStatus = true;

            // do only one lock on all this, this keeps all reads in synchronization ensuring reads are as
            // simultaneous as possible.
            lock (accessLock)
            {
                // One lock around building and sending all commands keeps reads from other
                // threads, and new monitor registrations, from interleaving with this batch.
                try
                {
                    List<VirtualDeviceReadCommand> readCommands = new List<VirtualDeviceReadCommand>();

                    // Go through all monitors and generate a read command for each..
                    foreach (MonitorID mon in monitors)
                    {
                        MonitorInfo monInfo;

                        // Monitor IDs this implementation did not register are logged and skipped;
                        // the remaining monitors are still read, but the method reports false.
                        if (monitorIdMapping.TryGetValue(mon, out monInfo))
                        {
                            ItemId itemId = monInfo.MonitorItemID;

                            readCommands.Add(new VirtualDeviceReadCommand(itemId, this.VdcpReadResponse));
                        }
                        else
                        {
                            Logger.TraceError(
                                "VdcpMonitorImpl: Could not perform read for monitoring item {0}; not handled by this implementation.",
                                mon.ToString());

                            returnStatus = false;
                        }
                    }

                    // The callback is registered before SendMessage because the processor can
                    // answer synchronously, calling VdcpReadResponse inside SendMessage on this
                    // thread. If it were registered afterwards, that response would find an empty
                    // set and the callback would wait for the next read. C# locks are re-entrant,
                    // so the handler can take accessLock while it is still held here.
                    foreach (var readCommand in readCommands)
                    {
                        // Clear prior errors and FIRST add the response otherwise there is a race condition due to
                        // synchronous (non-async) response to virtual device messages.
                        virtualDevCommandProc.AddErrorInfo(readCommand.IdOfEvent);
                        // The set is a HashSet, so passing the same callback for two monitors of
                        // one item registers it once and it fires once.
                        this.readResponseEvents[readCommand.IdOfItem].Add(callback);

                        // Send the message and throw for logic error here if Send fails due to not being started. This is protected
                        // from MonitorEngine state changes through the start/stop/read is exclusive via a mutex.
                        if (this.virtualDevCommandProc.SendMessage(readCommand) == false)
                        {
                            // Throwing stops the loop: commands already sent stay sent and their
                            // callbacks stay registered, while the catch below turns the failure
                            // into a false result.
                            throw new InvalidOperationException(string.Format(
                                CultureInfo.InvariantCulture,
                                "VdcpMonitorImpl: Failed to send virtual device read command for item {0}.",
                                readCommand.IdOfItem));
                        }
                    }
                }
                catch (Exception error)
                {
                    Logger.TraceError("VdcpMonitorImpl: Unhandled error during read initialization. {0}", error.ToString());
                    returnStatus = false;
                }
            }

            return returnStatus;
        }

        /// <summary>
        /// Gets the collection of monitors provided by this particular monitoring implementation.
        /// <para>
        ///     The return key is the monitor and the value is the value of the monitor.
        /// </para>
        /// </summary>
        IDictionary<IMonitor, ValueID> IMonitoringImpl.AvailableMonitors
        {
            // Returns the internal dictionary itself, so monitors added later appear in it;
            // callers enumerate it without accessLock.
            get { return this.availableMonitors; }
        }

        #endregion IMonitoringImpl Methods
    }
}
