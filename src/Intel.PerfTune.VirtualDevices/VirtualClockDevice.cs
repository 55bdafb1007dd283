/*
 * Exposes clock readings as items of a monitor device and computes derived frequencies from them.
 * The constructor sends reads of host clock, QPI speed and uncore speed to the device detection
 * clock data, and sends their applies to a stepped apply. InitializeDerivedItems asks the command
 * processor which source items are present and records the answers in a presence table. It then
 * registers each derived item, with the source items it depends on, only when those inputs exist.
 * When a tracked read of a derived item completes, _DerivedMonitorFinalizeResult collects the
 * returned source values and _CalculateDerivedValue turns them into the result, using the presence
 * table and PCI settings captured at initialization.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.HardwareAbstraction;
using Intel.Utilities;
using Intel.PlatformDetection;

namespace Intel.PerfTune.VirtualDevices
{
    /// <summary>
    /// Every derived item shares one handler set from the base class. The presence table and PCI
    /// settings below are written once during InitializeDerivedItems and read again on every
    /// derived calculation.
    /// </summary>
    internal class VirtualClockDevice: DefaultDerivedMonitorDeviceImplementation
    {
        /// <summary>
        /// Divisor applied to the product of host clock and QPI multiplier: a product of 6400
        /// becomes 6.4.
        /// </summary>
        private const int Mhz2GhzRatio = 1000;
        /// <summary>
        /// Constant factor for SYSTEM_BUS_SPEED: a host clock of 100 yields 400.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1504:ReviewMisleadingFieldNames")]
        protected const int m_SystemBusSpeedMultiplicand = 4;

        /// <summary>
        /// Multiplier, rounding digits and source item for PCI_CLOCK_FREQUENCY. They are filled
        /// through the out parameters of GetDerivedClockData in InitializeDerivedItems, and the PCI
        /// item is registered only when that call returns true.
        /// </summary>
        protected float m_DerivedPciClockRatio;
        protected int m_DerivedPciClockPrecision;
        protected ItemId m_DerivedPciClockSource;

        /// <summary>
        /// Maps each probed source item to whether the command processor reported it present. It is
        /// filled once in InitializeDerivedItems and read again in _CalculateDerivedValue to pick
        /// the memory clock formula, so a lookup before initialization throws and that calculation
        /// yields 0.
        /// </summary>
        protected Dictionary<ItemId, bool> m_ItemPresenceDictionary;

        /// <summary>
        /// Constructor for creating an instance for the virtual clock device class.
        /// </summary>
        /// <param name="hwCommandProcessor"> An implementation of the ICommandProcessor interface.
        /// This is the object used to communicate with the low level monitor driver </param>
        /// <param name="vdCommandProcessor"> An implementation of the IVirtualDeviceCommandProcessor
        /// interface. This is the object used to manage the asynchronous communications of commands
        /// to and from hardware command processor. </param>
        public VirtualClockDevice(IHWCommandProcessor hwCommandProcessor, IVirtualDeviceCommandProcessor vdCommandProcessor) :
            base(hwCommandProcessor, vdCommandProcessor)
        {
            // Created in the constructor so the table exists before InitializeDerivedItems adds
            // entries to it.
            m_ItemPresenceDictionary = new Dictionary<ItemId, bool>();

            // One handler set is shared by the three clock items. Reads take float data from the
            // device detection clock data, and applies go through _ProcessApplyClockItem, which
            // accepts exactly these three ids.
            OverrideHandlers ovr = new OverrideHandlers();
            ovr.GetItemDataFloat =
                new DelegateGetItemData<float>(this.m_DeviceDetection.GetClockData);
            ovr.ProcessApply = new DelegateProcessApplyItem(_ProcessApplyClockItem);
            m_Overrides.Add(ItemId.HOST_CLOCK_FREQUENCY, ovr);
            m_Overrides.Add(ItemId.QPI_SPEED, ovr);
            m_Overrides.Add(ItemId.UNCORE_SPEED, ovr);

            _DefaultInit(false, false, false);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public override void InitializeDerivedItems()
        {
            // A single handler set is reused for every derived item registered below. It sends
            // normal, dependency, default and value-at-boot reads to the base derived monitor
            // handlers, and fetches float data from the clock data.
            OverrideHandlers ovr = new OverrideHandlers();
            ovr.ProcessRead = new DelegateProcessReadItem(this._DerivedMonitorProcessReadCommand);
            ovr.ProcessReadDerivedDependency =
                new DelegateProcessReadItem (this._DerivedMonitorProcessReadCommand);
            ovr.ProcessReadDefault = new DelegateProcessReadItemDefault(this._DerivedMonitorProcessReadDefaultCommand);
            ovr.ProcessReadValueAtBoot = new DelegateProcessReadItemDefault(this._DerivedMonitorProcessReadValueAtBootCommand);
            ovr.GetItemDataFloat =
                new DelegateGetItemData<float>(this.m_DeviceDetection.GetClockData);

            // Presence is probed once per source item. Dictionary.Add throws on a repeated key, so
            // this method can run only once per instance.
            m_ItemPresenceDictionary.Add(ItemId.HOST_CLOCK_FREQUENCY,
                m_VdCommandProcessor.CheckDevicePresence(ItemId.HOST_CLOCK_FREQUENCY));
            m_ItemPresenceDictionary.Add(ItemId.MAX_NON_TURBO_RATIO,
                m_VdCommandProcessor.CheckDevicePresence(ItemId.MAX_NON_TURBO_RATIO));
            m_ItemPresenceDictionary.Add(ItemId.REFERENCE_FREQUENCY,
                m_VdCommandProcessor.CheckDevicePresence(ItemId.REFERENCE_FREQUENCY));
            m_ItemPresenceDictionary.Add(ItemId.MEMORY_FREQUENCY,
                m_VdCommandProcessor.CheckDevicePresence(ItemId.MEMORY_FREQUENCY));
            m_ItemPresenceDictionary.Add(ItemId.RATIO_REGISTER_11,
                m_VdCommandProcessor.CheckDevicePresence(ItemId.RATIO_REGISTER_11));
            m_ItemPresenceDictionary.Add(ItemId.RATIO_REGISTER_12,
                m_VdCommandProcessor.CheckDevicePresence(ItemId.RATIO_REGISTER_12));
            m_ItemPresenceDictionary.Add(ItemId.RATIO_REGISTER_13,
                m_VdCommandProcessor.CheckDevicePresence(ItemId.RATIO_REGISTER_13));
            m_ItemPresenceDictionary.Add(ItemId.RATIO_REGISTER_14,
                m_VdCommandProcessor.CheckDevicePresence(ItemId.RATIO_REGISTER_14));
            m_ItemPresenceDictionary.Add(ItemId.RATIO_REGISTER_15,
                m_VdCommandProcessor.CheckDevicePresence(ItemId.RATIO_REGISTER_15));
            m_ItemPresenceDictionary.Add(ItemId.RATIO_REGISTER_16,
                m_VdCommandProcessor.CheckDevicePresence(ItemId.RATIO_REGISTER_16));
            m_ItemPresenceDictionary.Add(ItemId.BUS_LOCK_CLOCK_MULTIPLIER,
                m_VdCommandProcessor.CheckDevicePresence(ItemId.BUS_LOCK_CLOCK_MULTIPLIER));
            m_ItemPresenceDictionary.Add(ItemId.QPI_MULTIPLIER,
                m_VdCommandProcessor.CheckDevicePresence(ItemId.QPI_MULTIPLIER));
            m_ItemPresenceDictionary.Add(ItemId.UNCORE_MULTIPLIER,
                m_VdCommandProcessor.CheckDevicePresence(ItemId.UNCORE_MULTIPLIER));
            // Traces the probe result of each source item so the registrations below can be
            // matched against it.
            foreach (ItemId key in m_ItemPresenceDictionary.Keys)
            {
                LoggerBase<Logger>.Trace(String.Format("INIT DERIVED ITEMS: ITEM_PRESENCE[{0}]={1}",
                    key, m_ItemPresenceDictionary[key]));
            }

            // The PCI clock is derived from whichever source item and ratio the detection data
            // names, so its single dependency is not fixed in this code.
            if (m_DeviceDetection.GetDerivedClockData(ItemId.PCI_CLOCK_FREQUENCY,
                out m_DerivedPciClockSource, out m_DerivedPciClockRatio, out m_DerivedPciClockPrecision))
            {
                _AddDerivedItemDependency(ItemId.PCI_CLOCK_FREQUENCY, m_DerivedPciClockSource);
                m_OverridesDerived.Add(ItemId.PCI_CLOCK_FREQUENCY, ovr);
            }
            // Each derived item below is registered only when all of its required inputs are
            // present. Its dependencies list the source items whose values will arrive in the
            // calculation's input dictionary.
            if (m_ItemPresenceDictionary[ItemId.HOST_CLOCK_FREQUENCY] &&
                m_ItemPresenceDictionary[ItemId.MAX_NON_TURBO_RATIO])
            {
                m_OverridesDerived.Add(ItemId.CORE_MAX_NON_TURBO_FREQUENCY, ovr);
                this._AddDerivedItemDependency(ItemId.CORE_MAX_NON_TURBO_FREQUENCY, ItemId.HOST_CLOCK_FREQUENCY);
                this._AddDerivedItemDependency(ItemId.CORE_MAX_NON_TURBO_FREQUENCY, ItemId.MAX_NON_TURBO_RATIO);
            }
            if (m_ItemPresenceDictionary[ItemId.HOST_CLOCK_FREQUENCY] &&
                m_ItemPresenceDictionary[ItemId.QPI_MULTIPLIER])
            {
                m_OverridesDerived.Add(ItemId.QPI_FREQUENCY, ovr);
                this._AddDerivedItemDependency(ItemId.QPI_FREQUENCY, ItemId.HOST_CLOCK_FREQUENCY);
                this._AddDerivedItemDependency(ItemId.QPI_FREQUENCY, ItemId.QPI_MULTIPLIER);
            }
            if (m_ItemPresenceDictionary[ItemId.HOST_CLOCK_FREQUENCY] &&
                m_ItemPresenceDictionary[ItemId.UNCORE_MULTIPLIER])
            {
                m_OverridesDerived.Add(ItemId.LLC_FREQUENCY, ovr);
                this._AddDerivedItemDependency(ItemId.LLC_FREQUENCY, ItemId.HOST_CLOCK_FREQUENCY);
                this._AddDerivedItemDependency(ItemId.LLC_FREQUENCY, ItemId.UNCORE_MULTIPLIER);
            }
            // The ring frequency needs the host clock plus ratio registers 11 to 14. The
            // calculation checks its inputs, not the presence table, to decide whether registers
            // 15 and 16 take part.
            if (m_ItemPresenceDictionary[ItemId.HOST_CLOCK_FREQUENCY]
                && m_ItemPresenceDictionary[ItemId.RATIO_REGISTER_11]
                && m_ItemPresenceDictionary[ItemId.RATIO_REGISTER_12]
                && m_ItemPresenceDictionary[ItemId.RATIO_REGISTER_13]
                && m_ItemPresenceDictionary[ItemId.RATIO_REGISTER_14])
            {
                m_OverridesDerived.Add(ItemId.MAX_RING_FREQUENCY, ovr);
                this._AddDerivedItemDependency(ItemId.MAX_RING_FREQUENCY, ItemId.HOST_CLOCK_FREQUENCY);
                this._AddDerivedItemDependency(ItemId.MAX_RING_FREQUENCY, ItemId.RATIO_REGISTER_11);
                this._AddDerivedItemDependency(ItemId.MAX_RING_FREQUENCY, ItemId.RATIO_REGISTER_12);
                this._AddDerivedItemDependency(ItemId.MAX_RING_FREQUENCY, ItemId.RATIO_REGISTER_13);
                this._AddDerivedItemDependency(ItemId.MAX_RING_FREQUENCY, ItemId.RATIO_REGISTER_14);
            }
            if (m_ItemPresenceDictionary[ItemId.HOST_CLOCK_FREQUENCY]
                && m_ItemPresenceDictionary[ItemId.RATIO_REGISTER_15]
                && m_ItemPresenceDictionary[ItemId.RATIO_REGISTER_16])
            {
                // These two dependencies attach to MAX_RING_FREQUENCY only when both registers are
                // present, widening the set of ratios whose maximum is taken.
                this._AddDerivedItemDependency(ItemId.MAX_RING_FREQUENCY, ItemId.RATIO_REGISTER_15);
                this._AddDerivedItemDependency(ItemId.MAX_RING_FREQUENCY, ItemId.RATIO_REGISTER_16);
            }
            // The system bus speed is offered only when the host clock exists and the resolved
            // platform type is not Server.
            if ((m_ItemPresenceDictionary[ItemId.HOST_CLOCK_FREQUENCY]) &&
                (IoC.Resolve<IPlatformDetection>().GetPlatformType() != Platform.Server))
            {
                m_OverridesDerived.Add(ItemId.SYSTEM_BUS_SPEED, ovr);
                this._AddDerivedItemDependency(ItemId.SYSTEM_BUS_SPEED, ItemId.HOST_CLOCK_FREQUENCY);
            }
            // Memory clock speed has three registration paths in priority order. First, reference
            // frequency present, with host clock, memory frequency and bus lock multiplier as
            // optional extra inputs. Otherwise, bus lock multiplier with host clock. Otherwise,
            // bus lock multiplier alone. With neither reference frequency nor bus lock multiplier,
            // the item is not registered.
            if (m_ItemPresenceDictionary[ItemId.REFERENCE_FREQUENCY])
            {
                m_OverridesDerived.Add(ItemId.MEMORY_CLOCK_SPEED, ovr);
                this._AddDerivedItemDependency(ItemId.MEMORY_CLOCK_SPEED, ItemId.REFERENCE_FREQUENCY);
                
                if (m_ItemPresenceDictionary[ItemId.HOST_CLOCK_FREQUENCY])
                {
                    this._AddDerivedItemDependency(ItemId.MEMORY_CLOCK_SPEED, ItemId.HOST_CLOCK_FREQUENCY);
                }
                if (m_ItemPresenceDictionary[ItemId.MEMORY_FREQUENCY])
                {
                    this._AddDerivedItemDependency(ItemId.MEMORY_CLOCK_SPEED, ItemId.MEMORY_FREQUENCY);
                }
                if (m_ItemPresenceDictionary[ItemId.BUS_LOCK_CLOCK_MULTIPLIER])
                {
                    this._AddDerivedItemDependency(ItemId.MEMORY_CLOCK_SPEED, ItemId.BUS_LOCK_CLOCK_MULTIPLIER);
                }
            }
            else if (m_ItemPresenceDictionary[ItemId.BUS_LOCK_CLOCK_MULTIPLIER] &&
                m_ItemPresenceDictionary[ItemId.HOST_CLOCK_FREQUENCY])
            {
                m_OverridesDerived.Add(ItemId.MEMORY_CLOCK_SPEED, ovr);
                this._AddDerivedItemDependency(ItemId.MEMORY_CLOCK_SPEED, ItemId.HOST_CLOCK_FREQUENCY);
                this._AddDerivedItemDependency(ItemId.MEMORY_CLOCK_SPEED, ItemId.BUS_LOCK_CLOCK_MULTIPLIER);
            }
            else if (m_ItemPresenceDictionary[ItemId.BUS_LOCK_CLOCK_MULTIPLIER])
            {
                m_OverridesDerived.Add(ItemId.MEMORY_CLOCK_SPEED, ovr);
                this._AddDerivedItemDependency(ItemId.MEMORY_CLOCK_SPEED, ItemId.BUS_LOCK_CLOCK_MULTIPLIER);
            }

            // Traces each derived item with its dependency list in the form (A, B, C); the last
            // entry closes the parenthesis.
            foreach (ItemId key in m_ItemsToDerived.Keys)
            {
                StringBuilder derivedFromList = new StringBuilder();
                derivedFromList.AppendFormat("(");
                for (int i = 0; i < m_ItemsToDerived[key].Count; i++)
                {
                    if (i == m_ItemsToDerived[key].Count - 1)
                    {
                        derivedFromList.AppendFormat("{0})", m_ItemsToDerived[key][i]);
                    }
                    else
                    {
                        derivedFromList.AppendFormat("{0}, ", m_ItemsToDerived[key][i]);
                    }
                }
                LoggerBase<Logger>.Trace(String.Format("INIT DERIVED ITEMS: DERIVED_ITEM_MAPPINGS[{0}]={1}",
                    key, derivedFromList.ToString()));
            }

            _DefaultInit(true, false, true);
        }

        /// <summary>
        /// Gathers the source values returned for one completed derived read into a dictionary
        /// keyed by source item. It hands them to _CalculateDerivedValue together with the command
        /// stored for the event id, which that method uses only for its log line.
        /// </summary>
        protected override void _DerivedMonitorFinalizeResult(
            CommandTrackingKey CompletedItemIdAndEventId,
            out IComparable FinalizedReturnValue)
        {
            // Dictionary.Add throws on a repeated key, so each source item must appear only once
            // among the values collected for a read.
            IDictionary<ItemId, IComparable> uniqueValues = new Dictionary<ItemId, IComparable>();
            for (Int32 i = 0; i < m_DerivedMonitorReadCommandDictionary[CompletedItemIdAndEventId].eventIdItemIdValues.Count; i++)
            {
                uniqueValues.Add(
                    m_DerivedMonitorReadCommandDictionary[CompletedItemIdAndEventId].eventIdItemIdValues[i].localItemId,
                    m_DerivedMonitorReadCommandDictionary[CompletedItemIdAndEventId].eventIdItemIdValues[i].value);
            }

            FinalizedReturnValue = 
                this._CalculateDerivedValue(m_CommandMessageList[CompletedItemIdAndEventId.KeyEventId], 
                        CompletedItemIdAndEventId.KeyItemId, uniqueValues);
        }

        /// <summary>
        /// Computes a derived item from its source values by switching on the derived item. It
        /// builds a log line listing the inputs and formula, and logs it as information on success.
        /// A missing input key, an input boxed as anything other than float, or an unknown derived
        /// item lands in the catch, which logs the error and returns 0 instead of throwing.
        /// </summary>
        protected override IComparable _CalculateDerivedValue(
            IVirtualDeviceCommandProcessing vdcmdproc,
            ItemId derivedItem,
            IDictionary<ItemId, IComparable> inputList)
        {
            IComparable derivedValue = null;
            float clockFreq, ratio, memoryMultiplier, memFreq, qpiMultiplier, uncoreMultiplier;
            float ringRatio, qpi;

            StringBuilder derivedEstimateStringBuilder = new StringBuilder();
            
            // The command may be null, in which case its type and event id are logged as null.
            derivedEstimateStringBuilder.AppendFormat(
                "CDV({0}, {1}, {2}) : Inputs=[ ",
                vdcmdproc != null ? vdcmdproc.MessageCommandType.ToString() : "null",
                vdcmdproc != null ? vdcmdproc.IdOfEvent.ToString() : "null",
                derivedItem);
            foreach (ItemId key in inputList.Keys)
            {
                derivedEstimateStringBuilder.AppendFormat("({0},{1}) ", key, inputList[key]);
            }
            derivedEstimateStringBuilder.AppendFormat("] := ");


            try
            {
                switch (derivedItem)
                {
                    // Example: host clock 100 times ratio 36 gives 3600.
                    case ItemId.CORE_MAX_NON_TURBO_FREQUENCY:
                        clockFreq = (float)inputList[ItemId.HOST_CLOCK_FREQUENCY];
                        ratio = (float)inputList[ItemId.MAX_NON_TURBO_RATIO];
                        derivedValue = clockFreq * ratio;
                        derivedEstimateStringBuilder.AppendFormat("{0} = HOST_CLOCK_FREQUENCY({1}) * MAX_NON_TURBO_RATIO({2})",
                            derivedValue, clockFreq, ratio);
                        break;
                    case ItemId.MAX_RING_FREQUENCY:
                        // Takes the largest ratio among registers 11 to 14, plus 15 and 16 when
                        // both are in the inputs. Ratios 30, 32, 34 and 33 with a host clock of
                        // 100 give 3400.
                        ringRatio = Math.Max((float)inputList[ItemId.RATIO_REGISTER_11], (float)inputList[ItemId.RATIO_REGISTER_12]);
                        ringRatio = Math.Max(ringRatio, (float)inputList[ItemId.RATIO_REGISTER_13]);
                        ringRatio = Math.Max(ringRatio, (float)inputList[ItemId.RATIO_REGISTER_14]);
                        if (inputList.ContainsKey(ItemId.RATIO_REGISTER_15) && inputList.ContainsKey(ItemId.RATIO_REGISTER_16))
                        {
                            ringRatio = Math.Max(ringRatio, (float)inputList[ItemId.RATIO_REGISTER_15]);
                            ringRatio = Math.Max(ringRatio, (float)inputList[ItemId.RATIO_REGISTER_16]);
                        }

                        clockFreq = (float)inputList[ItemId.HOST_CLOCK_FREQUENCY];

                        derivedValue = ringRatio * clockFreq;
                        derivedEstimateStringBuilder.AppendFormat("{0} = HOST_CLOCK_FREQUENCY({1}) * MAX_RATIO({2})",
                            derivedValue, clockFreq, ringRatio);
                        break;
                    case ItemId.SYSTEM_BUS_SPEED:
                        clockFreq = (float)inputList[ItemId.HOST_CLOCK_FREQUENCY];
                        derivedValue = clockFreq * m_SystemBusSpeedMultiplicand;
                        derivedEstimateStringBuilder.AppendFormat("{0} = HOST_CLOCK_FREQUENCY({1}) * SBS_MUL({2})",
                            derivedValue, clockFreq, m_SystemBusSpeedMultiplicand);
                        break;
                    // The formula is chosen from the presence table captured at initialization,
                    // not from which keys are in the inputs, so it follows the same priority as
                    // the registration paths.
                    case ItemId.MEMORY_CLOCK_SPEED:
                        if (m_ItemPresenceDictionary[ItemId.HOST_CLOCK_FREQUENCY] &&
                            m_ItemPresenceDictionary[ItemId.REFERENCE_FREQUENCY] &&
                            m_ItemPresenceDictionary[ItemId.MEMORY_FREQUENCY])
                        {
                            // Scales the memory frequency by host clock over reference frequency:
                            // 1600 with host 102 and reference 100 gives 1632.
                            clockFreq = (float)inputList[ItemId.HOST_CLOCK_FREQUENCY];
                            float refFreq = (float)inputList[ItemId.REFERENCE_FREQUENCY];
                            float hostClockMultiplier = clockFreq / refFreq;
                            memFreq = (float)inputList[ItemId.MEMORY_FREQUENCY];
                            derivedValue = memFreq * hostClockMultiplier;
                            derivedEstimateStringBuilder.AppendFormat("{0} = MEMORY_FREQUENCY({1}) * HOST_CLOCK_FREQUENCY({2}) / REFERENCE_FREQUENCY({3})",
                                derivedValue, memFreq, clockFreq, refFreq);
                        }
                        else if (m_ItemPresenceDictionary[ItemId.BUS_LOCK_CLOCK_MULTIPLIER] &&
                            m_ItemPresenceDictionary[ItemId.HOST_CLOCK_FREQUENCY])
                        {
                            // Example: host clock 100 times multiplier 16 gives 1600.
                            memoryMultiplier = (float)inputList[ItemId.BUS_LOCK_CLOCK_MULTIPLIER];
                            clockFreq = (float)inputList[ItemId.HOST_CLOCK_FREQUENCY];                            
                            derivedValue = memFreq = clockFreq * memoryMultiplier;
                            derivedEstimateStringBuilder.AppendFormat("{0} = HOST_CLOCK_FREQUENCY({1}) * MEMORY_MULTIPLIER({2})",
                                derivedValue, clockFreq, memoryMultiplier);
                        }
                        else if (m_ItemPresenceDictionary[ItemId.BUS_LOCK_CLOCK_MULTIPLIER])
                        {
                            // Reached when the bus lock multiplier is present but the host clock
                            // is not; the multiplier scales a fixed clock constant.
                            clockFreq = 133.333335f; // beat clock
                            memoryMultiplier = (float)inputList[ItemId.BUS_LOCK_CLOCK_MULTIPLIER];
                            derivedValue = memFreq = clockFreq * memoryMultiplier;
                            derivedEstimateStringBuilder.AppendFormat("{0} = BLMF_DEF_CLK({1}) * MEMORY_MULTIPLIER({2})",
                                derivedValue, clockFreq, memoryMultiplier);
                        }
                        else
                        {
                            // Returns the memory frequency input unchanged; if it is absent from
                            // the inputs, the lookup throws and the result becomes 0.
                            derivedValue = (float)inputList[ItemId.MEMORY_FREQUENCY];
                            derivedEstimateStringBuilder.AppendFormat("{0}", derivedValue);
                        }
                        break;
                    case ItemId.PCI_CLOCK_FREQUENCY:
                        float derivedPciClockEstimate;

                        // Multiplies the configured source item's value by the stored ratio, then
                        // rounds to the stored number of decimal digits. Math.Round rejects a
                        // digit count outside 0 to 15, which also ends in the catch. Example:
                        // source 100 and ratio 0.25 give 25.
                        qpiMultiplier = m_DerivedPciClockRatio;
                        qpi = (float)inputList[m_DerivedPciClockSource];
                        derivedPciClockEstimate = qpi * qpiMultiplier;

                        derivedValue = (float)Math.Round(derivedPciClockEstimate, m_DerivedPciClockPrecision);
                        derivedEstimateStringBuilder.AppendFormat("{0}<-{1} = DER_PCI_CLK_SRC({2}) * DER_PCI_CLK_RATIO({3})",
                            derivedValue, derivedPciClockEstimate, qpi, qpiMultiplier);
                        break;
                    // Host clock 100 times multiplier 64 gives 6400, divided by Mhz2GhzRatio to
                    // 6.4; the log shows both values.
                    case ItemId.QPI_FREQUENCY:
                        clockFreq = (float)inputList[ItemId.HOST_CLOCK_FREQUENCY];
                        qpiMultiplier = (float)inputList[ItemId.QPI_MULTIPLIER];
                        qpi = clockFreq * qpiMultiplier;
                        derivedValue = qpi / Mhz2GhzRatio;
                        derivedEstimateStringBuilder.AppendFormat("{0}<-{1} = HOST_CLOCK_FREQUENCY({2}) * QPI_MULTIPLIER({3})",
                            derivedValue, qpi, clockFreq, qpiMultiplier);
                        break;
                    // Example: host clock 100 times uncore multiplier 30 gives 3000.
                    case ItemId.LLC_FREQUENCY:
                        clockFreq = (float)inputList[ItemId.HOST_CLOCK_FREQUENCY];
                        uncoreMultiplier = (float)inputList[ItemId.UNCORE_MULTIPLIER];
                        derivedValue = clockFreq * uncoreMultiplier;
                        derivedEstimateStringBuilder.AppendFormat("{0} = HOST_CLOCK_FREQUENCY({1}) * UNCORE_MULTIPLIER({2})",
                            derivedValue, clockFreq, uncoreMultiplier);
                        break;
                    default:
                        throw new VirtualDeviceException("No matching derived monitor command found");
                }

                Utilities.ExceptionHandling.Log(EventLogEntryType.Information,
                    derivedEstimateStringBuilder.ToString(), (Exception)null, null, ExceptionHandling.DefaultFileName);
            }
            catch (Exception ex)
            {
                // On failure, the partial log line, which already lists the inputs, gets an error
                // note and the current stack trace.
                derivedEstimateStringBuilder.AppendFormat("Error calculating derived value!");
                derivedEstimateStringBuilder.AppendFormat("\r\nCalling StackTrace: {0}", new StackTrace());
                Utilities.ExceptionHandling.Log(EventLogEntryType.Error, Properties.Resources.UnhandledException + ": " + derivedEstimateStringBuilder.ToString(), ex, Utilities.ExceptionHandling.DefaultAppName, Utilities.ExceptionHandling.DefaultFileName);
                derivedValue = 0;
            }
            return derivedValue;
        }

        /// <summary>
        /// Handles processing of the apply item command for clock related items
        /// </summary>
        /// <param name="cmdMsg">Pointer to the command that needs handled</param>
        protected void _ProcessApplyClockItem(IVirtualDeviceCommandProcessing cmdMsg)
        {
            // The cast throws InvalidCastException if this handler receives a command of another
            // type.
            VirtualDeviceApplyCommand command = (VirtualDeviceApplyCommand)cmdMsg;

            float beyondMax;
            IComparable beyondMaxAsComp = null;
            // Host clock, uncore speed and QPI speed all get a beyondMax of 3. REFERENCE_FREQUENCY
            // and every other id throw, which matches the three ids registered in the constructor.
            switch (command.IdOfItem)
            {
                case ItemId.HOST_CLOCK_FREQUENCY:
                case ItemId.UNCORE_SPEED:
                case ItemId.QPI_SPEED:
                    beyondMax = 3f;
                    beyondMaxAsComp = beyondMax;
                    break;
                case ItemId.REFERENCE_FREQUENCY:
                default:
                    throw new VirtualDeviceException("Unknown ItemId is requesting to be stepped during Apply processing: " +
                        command.IdOfItem);
            }

            // The value is passed boxed as IComparable to the shared stepped apply logic of the
            // base class.
            _ProcessApplySteppedItem(cmdMsg, beyondMaxAsComp);
        }
    }
}
