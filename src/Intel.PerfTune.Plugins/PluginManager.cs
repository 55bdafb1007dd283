/*
 * Builds this plug-in's knobs and monitors from the virtual-device items. Init first marks every
 * item that the command processor can initialize. It then runs the inherited common
 * initialization, whose per-item answers arrive through _InitializationResponse. Next it sorts
 * each initialized setting into a monitor, a KnobItemIds knob or a cooling knob. The resulting
 * knob dictionary then passes, in order, through derived configuration, the XMP knob, and ordering
 * and dependency configuration. Per-knob errors collect in m_InitErrors, and m_ItemIdAssociations
 * links each knob added by _AddKnob back to its item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.Knobs;
using Intel.PerfTune.Monitoring;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.VirtualDevices;
using Intel.Utilities;
using IMonitor = Intel.PerfTune.RemotingBoundary2.IMonitor;
using Knob = Intel.PerfTune.Knobs.Knob;

namespace Intel.PerfTune.Plugins
{
    /// <summary>
    /// The plug-in of the virtual devices: initializes every item the virtual devices offer and turns the
    /// initialized settings into knobs (then the derived, XMP, ordering and dependency configuration) and the
    /// initialized monitors into a monitor implementation.
    /// </summary>
    public class PluginManager : GenericCommandHandler, IPluginManager, IKnobAssociations
    {
        #region Data
        /// <summary>
        /// The knob (of the knob metadata) that each tuning item is.
        /// </summary>
        private static readonly Dictionary<ItemId, KnobID> KnobItemIds = new Dictionary<ItemId, KnobID>
        {
            { ItemId.MAX_NON_TURBO_RATIO, new KnobID("MaxNonTurboRatio") },
            { ItemId.HOST_CLOCK_FREQUENCY, new KnobID("HostClockFrequency") },
            { ItemId.PCIE_FREQUENCY, new KnobID("PCIeFreq") },
            { ItemId.PCI_FREQUENCY, new KnobID("PCIFreq") },
            { ItemId.MEMORY_FREQUENCY, new KnobID("MemorySpeed") },
            { ItemId.TURBO_MODE_ENABLE, new KnobID("TurboModeEnable") },
            { ItemId.TURBO_MODE_CURRENT_MAX, new KnobID("TurboCurrentMax") },
            { ItemId.TURBO_MODE_POWER_MAX, new KnobID("TurboPowerMax") },
            { ItemId.TURBO_MODE_CURRENT_LIMITER, new KnobID("TurboCurrentLimiter") },
            { ItemId.TURBO_MODE_ONE_CORE_MAX_RATIO, new KnobID("MaxTurboRatio1Core") },
            { ItemId.TURBO_MODE_TWO_CORE_MAX_RATIO, new KnobID("MaxTurboRatio2Core") },
            { ItemId.TURBO_MODE_THREE_CORE_MAX_RATIO, new KnobID("MaxTurboRatio3Core") },
            { ItemId.TURBO_MODE_FOUR_CORE_MAX_RATIO, new KnobID("MaxTurboRatio4Core") },
            { ItemId.TURBO_MODE_FIVE_CORE_MAX_RATIO, new KnobID("MaxTurboRatio5Core") },
            { ItemId.TURBO_MODE_SIX_CORE_MAX_RATIO, new KnobID("MaxTurboRatio6Core") },
            { ItemId.TURBO_MODE_PACKAGE_SHORT_POWER_MAX, new KnobID("TurboModePowerShortMax") },
            { ItemId.TURBO_MODE_PACKAGE_SHORT_ENABLED, new KnobID("TurboModePkgShortEnable") },
            { ItemId.TURBO_MODE_PACKAGE_SHORT_TIME_WINDOW, new KnobID("TurboModePkgShortTimeWindow") },
            { ItemId.TURBO_MODE_PACKAGE_EXTENDED_POWER_MAX, new KnobID("TurboModePowerExtendedMax") },
            { ItemId.TURBO_MODE_PACKAGE_EXTENDED_ENABLED, new KnobID("TurboModePkgExtendedEnable") },
            { ItemId.TURBO_MODE_PACKAGE_POWER_LOCKED, new KnobID("TurboModePkgPowerLock") },
            { ItemId.TURBO_MODE_IACORE_POWER_MAX, new KnobID("TurboModeIACorePowerMax") },
            { ItemId.TURBO_MODE_IACORE_POWER_LIMIT_ENABLED, new KnobID("TurboModeIACorePowerLimitEnabled") },
            { ItemId.TURBO_MODE_IACORE_TIME_WINDOW, new KnobID("TurboModeIACoreTimeWindow") },
            { ItemId.TURBO_MODE_IACORE_POWER_LOCKED, new KnobID("TurboModeIACorePowerLock") },
            { ItemId.TURBO_MODE_GFXCORE_POWER_MAX, new KnobID("TurboModeGfxPowerMax") },
            { ItemId.TURBO_MODE_GFXCORE_POWER_LIMIT_ENABLED, new KnobID("TurboModeGfxCorePowerLimitEnabled") },
            { ItemId.TURBO_MODE_GFXCORE_TIME_WINDOW, new KnobID("TurboModeGfxCoreTimeWindow") },
            { ItemId.TURBO_MODE_GFXCORE_POWER_LOCKED, new KnobID("TurboModeGfxCorePowerLock") },
            { ItemId.IACORE_CURRENT_MAX, new KnobID("IACoreCurrentMax") },
            { ItemId.GFXCORE_CURRENT_MAX, new KnobID("GfxCoreCurrentMax") },
            { ItemId.GFX_TURBO_RATIO_LIMIT, new KnobID("GfxTurboRatioLimit") },
            { ItemId.GFX_CORE_VOLTAGE, new KnobID("GfxCoreVoltage") },
            { ItemId.PLL_SWITCH, new KnobID("PLLSwitch") },
            { ItemId.EIST_ENABLE, new KnobID("EISTEnable") },
            { ItemId.INTERNAL_PLL_OVERVOLTAGE, new KnobID("InternalPLLOvervoltage") },
            { ItemId.RUNTIME_TURBO_OVERRIDE, new KnobID("RuntimeTurboOverride") },
            { ItemId.MEMORY_MULTIPLIER, new KnobID("MemoryMultiplier") },
            { ItemId.QPI_MULTIPLIER, new KnobID("QPIMultiplier") },
            { ItemId.UNCORE_MULTIPLIER, new KnobID("UncoreMultiplier") },
            { ItemId.TCL, new KnobID("tCL") },
            { ItemId.TRCD, new KnobID("tRCD") },
            { ItemId.TRP, new KnobID("tRP") },
            { ItemId.TRAS, new KnobID("tRAS") },
            { ItemId.MEM_COMMANDS_PER_CLOCK, new KnobID("CMDRate") },
            { ItemId.TWR, new KnobID("tWR") },
            { ItemId.STATIC_TRD, new KnobID("StaticTRD") },
            { ItemId.TRFC, new KnobID("tRFC") },
            { ItemId.TRRD, new KnobID("tRRD") },
            { ItemId.TWTR, new KnobID("tWTR") },
            { ItemId.TRTP, new KnobID("tRTP") },
            { ItemId.TFAW, new KnobID("tFAW") },
            { ItemId.TRC, new KnobID("tRC") },
            { ItemId.TREFI, new KnobID("tREFI") },
            { ItemId.TCWL, new KnobID("tCWL") },
            { ItemId.CPU_VOLTAGE, new KnobID("CPUCoreVoltage") },
            { ItemId.DYNAMIC_CPU_VOLTAGE_OFFSET, new KnobID("DynamicCPUVoltageOffset") },
            { ItemId.FSB_VOLTAGE, new KnobID("FSBVoltage") },
            { ItemId.MCH_VOLTAGE, new KnobID("MCHVoltage") },
            { ItemId.MEMORY_VOLTAGE, new KnobID("MemoryVoltage") },
            { ItemId.ICH_VOLTAGE, new KnobID("ICHVoltage") },
            { ItemId.IOH_VOLTAGE, new KnobID("IOHVoltage") },
            { ItemId.UNCORE_VOLTAGE, new KnobID("UncoreVoltage") },
            { ItemId.QPI_VOLTAGE, new KnobID("QPIVoltage") },
            { ItemId.PCH_VOLTAGE, new KnobID("PCHVoltage") },
            { ItemId.TURBO_MODE_MAX_CPU_VOLTAGE, new KnobID("TurboModeMaxCPUVoltage") },
            { ItemId.CPU_PLL_VOLTAGE, new KnobID("CPUPLLVoltage") },
            { ItemId.CPU_IO_VOLTAGE, new KnobID("CPUIOVoltage") }
        };

        /// <summary>
        /// Key under which the XMP knob, built from the other knobs after derived configuration, is
        /// looked up in the configurator and added.
        /// </summary>
        private static readonly KnobID XmpKnobId = new KnobID("XMP");

        /// <summary>
        /// The live knob table that Knobs hands out and GetKnob searches. _AddKnob fills it during
        /// Init, and the later configurators reach it by reference through the local knobs.
        /// </summary>
        private Dictionary<KnobID, Knob> m_Knobs = new Dictionary<KnobID, Knob>();
        /// <summary>
        /// Only KnobIDs found in KnobItemIds get an entry here. A failed monitor or cooling knob is
        /// logged but leaves no error. A later failure for the same knob overwrites the earlier
        /// message.
        /// </summary>
        private Dictionary<KnobID, string> m_InitErrors = new Dictionary<KnobID, string>();
        /// <summary>
        /// Filled in step with m_Knobs by _AddKnob. Knobs added any other way, such as the XMP
        /// knob, have no entry.
        /// </summary>
        private Dictionary<KnobID, ItemId> m_ItemIdAssociations = new Dictionary<KnobID, ItemId>();
        /// <summary>
        /// Holds one VdcpMonitorImpl per Init call, added even when no item turned out to be a
        /// monitor.
        /// </summary>
        private List<IMonitoringImpl> m_Monitors = new List<IMonitoringImpl>();
        #endregion

        #region IPluginManager
        /// <summary>
        /// Until this runs, Knobs, Monitors and ItemIdAssociations are empty. The order of steps
        /// matters. All settings are processed before cooling knobs and monitors are matched.
        /// Derived configuration runs before XMP, so XMP sees the derived knobs. Ordering and
        /// dependency configuration run last, so they include the XMP knob.
        /// </summary>
        public void Init()
        {
            // The command table of this processor decides which items get initialized below.
            m_VdCommandProcessor = IoC.Resolve<IVirtualDeviceCommandProcessor>();

            // every item a virtual device can initialize
            foreach (ItemId itemId in m_VdCommandProcessor.ProcessCommandDictionary.Keys
                .Where(k => k.commandType == VirtualDeviceCommandType.INITIALIZE_ITEM)
                .Select(k => k.item).Distinct().OrderBy(i => i))
            {
                // Distinct keeps one entry per item even if several INITIALIZE_ITEM commands name
                // it, and OrderBy sorts by ItemId value. Each item starts as NOT_INITIALIZED until
                // _InitializationResponse marks it INITIALIZED or NOT_SUPPORTED.
                m_ItemInitList[itemId] = InitStatus.NOT_INITIALIZED;
            }
            Logger.Trace("Initializing {0} virtual device items.", m_ItemInitList.Count);
            // Runs the inherited initialization over m_ItemInitList; the loop below reads
            // m_InitializedSettings only after this returns.
            _CommonInitHandler();

            IKnobConfigurator configurator = IoC.Resolve<IKnobConfigurator>();
            VdcpMonitorImpl vdcpMonitors = new VdcpMonitorImpl();
            // Monitors by item, collected so that CoolingKnobs.MatchMonitors can receive all of
            // them at once after the loop.
            Dictionary<ItemId, IMonitor> monitors = new Dictionary<ItemId, IMonitor>();

            // Sorting by ItemId makes the order in which knobs are created follow the enum values
            // rather than the order in which responses arrived.
            foreach (KeyValuePair<ItemId, IInitializedSetting> item in m_InitializedSettings.OrderBy(s => s.Key))
            {
                // A setting may fit more than one branch below, and the first one wins: monitor,
                // then a KnobItemIds knob, then a deferred cooling setting. For example, a setting
                // that is a monitor becomes a monitor even if its item has a KnobItemIds entry.
                CommonDefs.IMonitor monitor = item.Value as CommonDefs.IMonitor;
                IInitializedSettingDeferred deferred = item.Value as IInitializedSettingDeferred;
                KnobID knobId;
                try
                {
                    if (monitor != null)
                    {
                        monitors[item.Key] = vdcpMonitors.AddInitializedMonitor(item.Key, monitor);
                    }
                    else if (KnobItemIds.TryGetValue(item.Key, out knobId))
                    {
                        // The configuration comes from the knob metadata by KnobID. Initialize
                        // then decides from the item and its setting whether this knob is usable.
                        VanillaKnob knob = new VanillaKnob(configurator.GetConfiguration(knobId));
                        if (knob.Initialize(item.Key, item.Value))
                        {
                            _AddKnob(knobId, item.Key, knob);
                        }
                        else
                        {
                            // A knob that fails to initialize is left out of m_Knobs; only its
                            // message is recorded.
                            m_InitErrors[knobId] = LogTools.Format("Knob {0} failed to initialize from {1}", knobId, item.Key);
                        }
                    }
                    else if (deferred != null)
                    {
                        // Items outside KnobItemIds are offered to CoolingKnobs. A null result
                        // means the item is not one of its knobs, and the item is skipped without
                        // a log entry.
                        Knob knob = CoolingKnobs.Create(item.Key, deferred);
                        if (knob != null)
                        {
                            // Cooling knobs are keyed by the ID in their own configuration, not by
                            // KnobItemIds. If that KnobID is already present, Add throws and the
                            // catch below logs it.
                            _AddKnob(knob.Data.Configuration.ID, item.Key, knob);
                        }
                    }
                    else
                    {
                        Logger.Trace("{0} is neither a knob nor a monitor.", item.Key);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including a duplicate key from _AddKnob, only skips this
                    // item; the loop goes on with the next one.
                    Logger.TraceError("Failed to create the knob or monitor of {0}: {1}", item.Key, LogTools.ExceptionDump(ex));
                    if (KnobItemIds.TryGetValue(item.Key, out knobId))
                    {
                        // Clients get only the message; the full dump goes to the log.
                        m_InitErrors[knobId] = ex.Message;
                    }
                }
            }
            // Added after the loop, so the implementation already holds every initialized monitor.
            m_Monitors.Add(vdcpMonitors);

            // Called only after every CoolingKnobs.Create above, and followed by MatchMonitors
            // with the complete monitors map.
            CoolingKnobs.MatchKnobs();
            CoolingKnobs.MatchMonitors(monitors);

            // knobs starts as the very dictionary held in m_Knobs. While that reference is
            // unchanged, additions through it, such as the XMP knob, also appear in Knobs.
            IDictionary<KnobID, Knob> knobs = m_Knobs;
            DerivedConfigurator.Configure(configurator, ref knobs);

            XMPKnob xmpKnob = new XMPKnob(configurator.GetConfiguration(XmpKnobId));
            // XMP is built from the knobs as they stand after derived configuration. It is added
            // only if Initialize accepts them; otherwise there is no XMP knob and no error is
            // recorded.
            if (xmpKnob.Initialize(knobs))
            {
                knobs.Add(XmpKnobId, xmpKnob);
            }

            // Ordering runs before dependency configuration, and both see the XMP knob whenever it
            // was added.
            OrderConfigurator.Configure(ref knobs);
            DependencyConfigurator.Configure(ref knobs);

            Logger.Trace("Plug-in initialized: {0} knobs, {1} monitors, {2} knob errors.", m_Knobs.Count, monitors.Count, m_InitErrors.Count);
        }

        /// <summary>
        /// The live dictionary, not a copy. It holds errors recorded both by
        /// _InitializationResponse and by Init.
        /// </summary>
        public IDictionary<KnobID, string> InitErrors
        {
            get { return m_InitErrors; }
        }

        public IDictionary<KnobID, Knob> Knobs
        {
            get { return m_Knobs; }
        }

        /// <summary>
        /// Returns null for an unknown id, because TryGetValue leaves the out value at its default.
        /// </summary>
        public Knob GetKnob(KnobID id)
        {
            Knob knob;
            m_Knobs.TryGetValue(id, out knob);
            return knob;
        }

        public IList<IMonitoringImpl> Monitors
        {
            get { return m_Monitors; }
        }
        #endregion

        #region IKnobAssociations
        /// <summary>
        /// Maps a knob back to the virtual-device item it was created from.
        /// </summary>
        public IDictionary<KnobID, ItemId> ItemIdAssociations
        {
            get { return m_ItemIdAssociations; }
        }
        #endregion

        #region VDInit Handling
        /// <summary>
        /// Handles the answer to one item's initialize command under m_InitObject, since the
        /// answers share the inherited lists and counter. An item counts as initialized only when
        /// status is NoError and _AddMappings accepts the setting. A ReturnValue that is not an
        /// IInitializedSetting reaches _AddMappings as null.
        /// </summary>
        protected override void _InitializationResponse(IVirtualDeviceCommandMessage sender, EventId IdOfEvent, ItemId IdOfItem, ErrorTypes status, object ReturnValue, List<Exception> ErrorInfo)
        {
            lock (m_InitObject)
            {
                IInitializedSetting setting = ReturnValue as IInitializedSetting;
                if (status == ErrorTypes.NoError && _AddMappings(IdOfItem, setting, setting))
                {
                    m_ItemInitList[IdOfItem] = InitStatus.INITIALIZED;
                }
                else
                {
                    // Prefers the message of the first reported exception. Otherwise the status is
                    // shown in hex; for example, a status of 5 gives "Initialization failed
                    // (status 0x5)".
                    string error = (ErrorInfo != null && ErrorInfo.Count > 0) ? ErrorInfo[0].Message : LogTools.Format("Initialization failed (status 0x{0:X})", (int)status);
                    Logger.TraceWarn("{0} failed to initialize: {1}", IdOfItem, error);
                    m_ItemInitList[IdOfItem] = InitStatus.NOT_SUPPORTED;

                    KnobID knobId;
                    if (KnobItemIds.TryGetValue(IdOfItem, out knobId))
                    {
                        m_InitErrors[knobId] = error;
                    }
                }
                // Counted on both success and failure, so every answer advances the completion
                // count before the status check.
                m_TotalInitMsgCompleted++;
                _CheckInitializationStatus("_InitializationResponse");
            }
        }

        /// <summary>
        /// Both Add calls throw ArgumentException on a KnobID already present. If the first one
        /// throws, neither dictionary changes, which keeps the two in step.
        /// </summary>
        private void _AddKnob(KnobID knobId, ItemId itemId, Knob knob)
        {
            m_Knobs.Add(knobId, knob);
            m_ItemIdAssociations.Add(knobId, itemId);
        }
        #endregion
    }
}
