#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Intel.PerfTune.CommonDefs;
using IccAccess;
using Intel.PerfTune.Contracts;
using Intel.PerfTune.DriverWrappers;
using Intel.PerfTune.HardwareAbstraction;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.Utilities;
using Intel.PerfTune.DeviceData.Thermals;
using Intel.PerfTune.Config;
using Intel.PerfTune.ServerUtilities.ProcessorDetails;
using System.Diagnostics.CodeAnalysis;
#endregion
namespace Intel.PerfTune.DeviceData
{
    /// <summary>
    /// Responsible for managing device information for the Configuration
    /// Agent and Device Simulation Services layers
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public class DeviceDetection
    {
        #region Constants and Member Variables
        // BIOS IO Types
        private const uint IoTypePortBased = 0x02;
        /// <summary>
        /// These two values are compared with the AccessWidth reported by the GPIO voltage device.
        /// They are used only when the device is not a legacy port pair.
        /// </summary>
        private const uint IoTypeMemoryMapped = 0x01;

        /// <summary>
        /// Heceta (BIOS) Device Information.
        /// </summary>
        private HecetaInfo m_Heceta;
        /// <summary>
        /// Acpi Thermal Device Ranges Information.
        /// </summary>
        private AcpiThermalInfo m_AcpiThermalInfo;
        /// <summary>
        /// Acpi Device Information.
        /// </summary>
        private IAcpiThermalDevice m_AcpiThermalDevice;

        // Captures the temperature of DIMM from the OS if it is not provided by BIOS
        private ThermalSensorInfo m_DimmThermalSensorInfo;

        /// <summary>
        /// Assigned after the device dictionaries are filled. InitializeClockDevices,
        /// InitializeBiosDevices and InitializeVoltageDevices do not read it.
        /// </summary>
        private PerfTuneConfig m_PerfTuneConfig;

        //Added to verify if TSnDIMM_1 to TSOnDIMM_6 is supported in BIOS using acpi.
        private bool m_IsTSonDimmSupportedinBios = false;

        /// <summary>
        /// Field initializers run before the constructor body. A failed resolve here therefore
        /// escapes without the VirtualDeviceException wrapping done in the constructor.
        /// </summary>
        private IBiosTableAccess m_BiosTables = IoC.Resolve<IBiosTableAccess>();

        /// <summary>
        /// Each dictionary is keyed by implementation type. A key whose value is null means the
        /// lookup ran and found no device. A missing key means the type was skipped, because of a
        /// conflict or an exception.
        /// </summary>
        private Dictionary<ClockImplementationType, ISmbusClockDevice> m_SmbusClockDevices = new Dictionary<ClockImplementationType, ISmbusClockDevice>();
        private Dictionary<ClockImplementationType, IClockControl> m_IccClockDevices = new Dictionary<ClockImplementationType, IClockControl>();
        private Dictionary<BiosImplementationType, IBiosSettingDevice> m_BiosSettingDevices = new Dictionary<BiosImplementationType, IBiosSettingDevice>();
        private Dictionary<VoltageImplementationType, ISmbusVoltageDevice> m_SmbusVoltageDevices = new Dictionary<VoltageImplementationType, ISmbusVoltageDevice>();
        private Dictionary<VoltageImplementationType, IGpioVoltageDevice> m_GpioVoltageDevices = new Dictionary<VoltageImplementationType, IGpioVoltageDevice>();
        private Dictionary<ClockImplementationType, IAcpiClockDevice> m_AcpiClockDevices = new Dictionary<ClockImplementationType, IAcpiClockDevice>();
        private Dictionary<VoltageImplementationType, IAcpiVoltageDevice> m_AcpiVoltageDevices = new Dictionary<VoltageImplementationType, IAcpiVoltageDevice>();

        /// <summary>
        /// These ItemId maps are filled once in the constructor with Dictionary.Add. A repeated
        /// ItemId in one map would throw ArgumentException, and the constructor turns that into
        /// VirtualDeviceException.
        /// </summary>
        private Dictionary<ItemId, ClockImplementationType> m_FloatClockItems = new Dictionary<ItemId, ClockImplementationType>();
        private List<ItemId> m_FloatClockMonitors = new List<ItemId>();
        private Dictionary<ItemId, VoltageImplementationType> m_FloatVoltageItems = new Dictionary<ItemId, VoltageImplementationType>();
        private Dictionary<ItemId, BiosImplementationType> m_FloatBiosItems = new Dictionary<ItemId, BiosImplementationType>();
        private Dictionary<ItemId, BiosImplementationType> m_IntBiosItems = new Dictionary<ItemId, BiosImplementationType>();
        private Dictionary<ItemId, BiosImplementationType> m_BoolBiosItems = new Dictionary<ItemId, BiosImplementationType>();

        private ProcessorTypeDetection m_ProcessorDetection = new ProcessorTypeDetection();
        #endregion


        #region Construction


        /// <summary>
        /// The DeviceDetection constructor is responsible for detecting the presence or absence of virtual devices
        /// and initializing any virtual devices found. It is meant to be used in conjunction with the VirtualDevice
        /// enumeration and associated VirtualDeviceApi class. Any device that is not listed in the VirtualDevice
        /// enumeration will be ignored by this class. It is possible and encouraged that intergrators modify this
        /// class to report on the presence of vendor-specific devices, as well.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        public DeviceDetection(PerfTuneConfig perfTuneConfigObject)
        {
            LoggerBase<Logger>.Trace("Beginning Hardware Detection");
            // Begin the wrapped main program flow
            try
            {
                // The Heceta lookup gets its own try because a missing Heceta is normal. Its
                // failure leaves heceta null, and m_Heceta then stays null too.
                IHecetaThermalDevice heceta = null;

                // Call each of our CPPWL2 Top Level functions to get interfaces for each kind of device
                // To save execution time, we should only call ones that have been defined...but we simply don't know what
                // everyone still has in their BIOS until we call alot of them.
                InitializeClockDevices();
                InitializeBiosDevices();
                InitializeVoltageDevices();

                // Save the Perftune Configuration Agent object
                m_PerfTuneConfig = perfTuneConfigObject;

                // Call these ACPI functions and call them all up front, even if these ACPI tables don't exist...
                // It's fairly cheap, and just likes putting our hand in the BIOS cookie jar
                try
                {
                    // Heceta doesn't return an index.
                    heceta = m_BiosTables.GetHecetaThermalDevice(0);
                }
                catch (Exception err)
                {
                    LoggerBase<Logger>.TraceError("Exception getting haceta device: " + err.ToString());
                    // do nothing if this breaks
                }

                if (heceta != null)
                    LoggerBase<Logger>.Trace("Hardware Detection: Heceta monitoring device present.");

                // Create our Heceta Object and load relevant information
                if (heceta != null)
                {
                    // The configuration may be null. In that case the Heceta and ACPI thermal info
                    // are built with no ManualTune data.
                    if (m_PerfTuneConfig != null)
                    {
                        m_Heceta = HecetaInfo.GetHecetaInfo(m_PerfTuneConfig.ManualTune, heceta);
                    }
                    else
                    {
                        m_Heceta = HecetaInfo.GetHecetaInfo(null, heceta);
                    }

                    if (m_Heceta != null)
                        LoggerBase<Logger>.Trace("Hardware Detection: Heceta monitoring device initialized.");
                }

                // Populate Clock Data
                m_FloatClockItems.Add(ItemId.MEM_PCI_CLOCK, ClockImplementationType.MemPciClock);
                m_FloatClockItems.Add(ItemId.MEM_CLOCK, ClockImplementationType.MemClock);
                m_FloatClockItems.Add(ItemId.FSB_CLOCK, ClockImplementationType.FsbClock);

                // Populate Clock Monitor Data
                m_FloatClockMonitors.Add(ItemId.MEM_FREQ);
                m_FloatClockMonitors.Add(ItemId.REAL_QPM);
                m_FloatClockMonitors.Add(ItemId.TRUE_FSB_FREQ);
                m_FloatClockMonitors.Add(ItemId.TRUE_MEM_PCI_FREQ);
                m_FloatClockMonitors.Add(ItemId.TRUE_VCC2_FREQ);
                m_FloatClockMonitors.Add(ItemId.TRUE_VSA_FREQ);
                m_FloatClockMonitors.Add(ItemId.VRAM_PCI_FREQ);

                // Populate Voltage data for float types
                m_FloatVoltageItems.Add(ItemId.VCC_TRUE_VOLTAGE, VoltageImplementationType.pcVccVolt);
                m_FloatVoltageItems.Add(ItemId.VSA_VOLTAGE, VoltageImplementationType.pcVsaVolt);
                m_FloatVoltageItems.Add(ItemId.VCC_SA_VOLTAGE, VoltageImplementationType.pcEdramVolt);
                m_FloatVoltageItems.Add(ItemId.VCC_MEM_VOLTAGE, VoltageImplementationType.pcCcmVolt);
                m_FloatVoltageItems.Add(ItemId.CM_VTT_VOLTAGE, VoltageImplementationType.pcCmVolt);
                m_FloatVoltageItems.Add(ItemId.DIMM_VOLTAGE, VoltageImplementationType.pcDimmVolt);
                m_FloatVoltageItems.Add(ItemId.VCCP_CORE_VOLTAGE, VoltageImplementationType.pcVccPCoreVolt);
                m_FloatVoltageItems.Add(ItemId.VCCP_GT_VOLTAGE, VoltageImplementationType.pcVccPGtVolt);
                m_FloatVoltageItems.Add(ItemId.VCCP_LLC_VOLTAGE, VoltageImplementationType.pcVccPLlcVolt);
                m_FloatVoltageItems.Add(ItemId.VCCP_MEM_VOLTAGE, VoltageImplementationType.pcVccPMemVolt);
                m_FloatVoltageItems.Add(ItemId.VCCP_SA_VOLTAGE, VoltageImplementationType.pcVccPSaVolt);
                m_FloatVoltageItems.Add(ItemId.VCCP_MEM_DDR_1_5_VOLTAGE, VoltageImplementationType.pcCcmExtVolt);

                // Populate bool dictionary

                m_BoolBiosItems.Add(ItemId.BOOST_BIOS_BOOST_ENABLE, BiosImplementationType.pcBoostBiosBoostEnable);
                m_BoolBiosItems.Add(ItemId.BOOSTFREQ_BURST_MODE, BiosImplementationType.pcBurstMode);
                m_BoolBiosItems.Add(ItemId.FASTSTRINGENABLE_ENABLE, BiosImplementationType.pcFastStringEnable);
                m_BoolBiosItems.Add(ItemId.SPEEDSTEP_ENABLE_BIOS, BiosImplementationType.pcEnhancedSpeedStepEnable);
                m_BoolBiosItems.Add(ItemId.EPERFBIAS, BiosImplementationType.pcPerEnergyPrefEnable);
                m_BoolBiosItems.Add(ItemId.ENABLE_C1E, BiosImplementationType.pcC1E);
                m_BoolBiosItems.Add(ItemId.C3_THRESHOLD_STATE, BiosImplementationType.pcC3State);
                m_BoolBiosItems.Add(ItemId.CPSTT_STATUS, BiosImplementationType.pcC6C7State);
                m_BoolBiosItems.Add(ItemId.CCSTT_STATUS, BiosImplementationType.pcTTStateStatus);
                m_BoolBiosItems.Add(ItemId.VPARASIT_ENABLE, BiosImplementationType.pcVParasitEnable);
                m_BoolBiosItems.Add(ItemId.PCIE0_ENABLE, BiosImplementationType.pcPciE0Enable);

                // Populate Bios Setting data for float types
                m_FloatBiosItems.Add(ItemId.VCC_TRUE_VOLTAGE, BiosImplementationType.pcVccVoltage);
                m_FloatBiosItems.Add(ItemId.VSA_VOLTAGE, BiosImplementationType.pcVsaVoltage);
                m_FloatBiosItems.Add(ItemId.VCC_SA_VOLTAGE, BiosImplementationType.pcEdramVoltage);
                m_FloatBiosItems.Add(ItemId.VCC_MEM_VOLTAGE, BiosImplementationType.pcCcmVoltage);
                m_FloatBiosItems.Add(ItemId.CM_VTT_VOLTAGE, BiosImplementationType.pcCmVoltage);
                m_FloatBiosItems.Add(ItemId.DIMM_VOLTAGE, BiosImplementationType.pcDimmVoltage);
                m_FloatBiosItems.Add(ItemId.FSB_CLOCK, BiosImplementationType.pcFsbClock);
                m_FloatBiosItems.Add(ItemId.MEM_CLOCK, BiosImplementationType.pcMemClock);
                m_FloatBiosItems.Add(ItemId.PCIE0_SLOT_OVERCLOCKING, BiosImplementationType.pcPciE0Frequency);
                m_FloatBiosItems.Add(ItemId.PCIE_SLOT_OVERCLOCKING, BiosImplementationType.pcPciE0Frequency2);
                m_FloatBiosItems.Add(ItemId.CORE_PLL_FILTER, BiosImplementationType.pcCPllBandWidth);
                m_FloatBiosItems.Add(ItemId.DMI_PLL_FILTER, BiosImplementationType.pcDmiPllBandWidth);
                m_FloatBiosItems.Add(ItemId.ICC_MAX, BiosImplementationType.pcIccMax);
                m_FloatBiosItems.Add(ItemId.GLOBAL_PLL_FILTER, BiosImplementationType.pcGPllBandWidth);
                m_FloatBiosItems.Add(ItemId.GRAPHICS_CLOCKS_OC, BiosImplementationType.pcGraphicsFrequency);
                m_FloatBiosItems.Add(ItemId.VRAM_INIT_FREQ, BiosImplementationType.pcMRCReferenceClock);
                m_FloatBiosItems.Add(ItemId.TSPMAX_THRSH1_OVRD, BiosImplementationType.pcBoostThreshold1Max);
                m_FloatBiosItems.Add(ItemId.TSPMAX_THRSH2_OVRD, BiosImplementationType.pcBoostThreshold2Max);
                m_FloatBiosItems.Add(ItemId.TSPMIN_THRSH1_OVRD, BiosImplementationType.pcBoostThreshold1Min);
                m_FloatBiosItems.Add(ItemId.TSPMIN_THRSH2_OVRD, BiosImplementationType.pcBoostThreshold2Min);
                m_FloatBiosItems.Add(ItemId.BOOSTFREQ_WINDOW_DEV, BiosImplementationType.pcBoostClkFreq);
                m_FloatBiosItems.Add(ItemId.FREQ_VID_RANGE, BiosImplementationType.pcVidDropLimit);
                m_FloatBiosItems.Add(ItemId.NORMAL_BURST_RATIO_OFFSET, BiosImplementationType.pcNormalBurstRatioOffset);
                m_FloatBiosItems.Add(ItemId.BURST_RATIO_OFFSET, BiosImplementationType.pcBurstRatioOffset);
                m_FloatBiosItems.Add(ItemId.MAX_PLATFORM_CURRENT_LIMIT, BiosImplementationType.pcVccPMemCurrLim);
                m_FloatBiosItems.Add(ItemId.COMMAND_SET_MAXIMUM_VOLTAGE, BiosImplementationType.pcCurrLimitExt);
                m_FloatBiosItems.Add(ItemId.PACKAGE_PL1_POWER_LIMIT_SETTING, BiosImplementationType.pcPackagePl1PowerLimit);
                m_FloatBiosItems.Add(ItemId.VCCP_CORE_VOLTAGE, BiosImplementationType.pcVccPCoreVoltage);
                m_FloatBiosItems.Add(ItemId.VCCP_GT_VOLTAGE, BiosImplementationType.pcVccPGtVoltage);
                m_FloatBiosItems.Add(ItemId.VCCP_LLC_VOLTAGE, BiosImplementationType.pcVccPLlcVoltage);
                m_FloatBiosItems.Add(ItemId.PP0_POWER_LIMIT_SETTING, BiosImplementationType.pcPPLimit);
                m_FloatBiosItems.Add(ItemId.PP1_POWER_LIMIT_SETTING, BiosImplementationType.pcPP1PowerLimit);
                m_FloatBiosItems.Add(ItemId.VCCP_MEM_VOLTAGE, BiosImplementationType.pcVccPMemVoltage);
                m_FloatBiosItems.Add(ItemId.VCCP_SA_VOLTAGE, BiosImplementationType.pcVccPSaVoltage);
                m_FloatBiosItems.Add(ItemId.VCCP_MEM_DDR_1_5_VOLTAGE, BiosImplementationType.pcCcmExtVoltage);
                m_FloatBiosItems.Add(ItemId.IA_CORE_TEMPERATURE, BiosImplementationType.pcIaCoreTemperature);
                m_FloatBiosItems.Add(ItemId.MEM_PCI_CLOCK, BiosImplementationType.pcMemPciClock);
                m_FloatBiosItems.Add(ItemId.SA_PL4_POWER_LIMIT_SETTING, BiosImplementationType.pcSAPl4PowerLimit);
                m_FloatBiosItems.Add(ItemId.PACKAGE_PL2_POWER_LIMIT_SETTING, BiosImplementationType.pcPackagePl2PowerLimit);

                // Populate Bios Setting data for Int Types
                m_IntBiosItems.Add(ItemId.TURBO_DISABLE_CHECK, BiosImplementationType.pcTurboEnable);
                m_IntBiosItems.Add(ItemId.ACTIVE_CORE_COUNT, BiosImplementationType.pcActiveProcessorCores);
                m_IntBiosItems.Add(ItemId.CHA_FAL, BiosImplementationType.pcCoherencyFabLimit);
                m_IntBiosItems.Add(ItemId.NUM_1C_TURBO_OVRD, BiosImplementationType.pcNumCoreLimit00100);
                m_IntBiosItems.Add(ItemId.NUM_2C_TURBO_OVRD, BiosImplementationType.pcNumCoreLimit00101);
                m_IntBiosItems.Add(ItemId.NUM_3C_TURBO_OVRD, BiosImplementationType.pcNumCoreLimit00110);
                m_IntBiosItems.Add(ItemId.NUM_4C_TURBO_OVRD, BiosImplementationType.pcNumCoreLimit00111);
                m_IntBiosItems.Add(ItemId.GT_DEEP_RENDER_TURBO_C0_RATIO_OFST, BiosImplementationType.pcDeeprRenderTurboC0DeltaRatio);
                m_IntBiosItems.Add(ItemId.GT_DEEP_RENDER_TURBO_C0_RATIO_OFST_MAX, BiosImplementationType.pcDeeprRenderTurboC0DeltaRatioMax);
                m_IntBiosItems.Add(ItemId.GT_DEEP_RENDER_TURBO_C0_RATIO_OFST_MIN, BiosImplementationType.pcDeeprRenderTurboC0DeltaRatioMin);
                m_IntBiosItems.Add(ItemId.GT_RENDER_TURBO_C0_RATIO_OFST, BiosImplementationType.pcRenderTurboC0DeltaRatio);
                m_IntBiosItems.Add(ItemId.FREQ_DISABLE_VID_DROP, BiosImplementationType.pcOverclockingDisableVidDrop);
                m_IntBiosItems.Add(ItemId.OVERCLOCKING_STATS_RECORDING, BiosImplementationType.pcOverclockingStatsRecording);
                m_IntBiosItems.Add(ItemId.IMVP_RATIO, BiosImplementationType.pcVDSlope);
                m_IntBiosItems.Add(ItemId.DIE_TEMPERATURE_MAXIMUM, BiosImplementationType.pcDieTempMax);


                // Resolved inside the constructor's try, so a resolve failure is reported as a
                // device detection failure.
                m_AcpiThermalDevice = IoC.Resolve<IAcpiThermalDevice>();

                if (m_PerfTuneConfig != null)
                {
                    m_AcpiThermalInfo = AcpiThermalInfo.GetAcpiThermalInfo(m_PerfTuneConfig.ManualTune, m_AcpiThermalDevice);
                }
                else
                {
                    m_AcpiThermalInfo = AcpiThermalInfo.GetAcpiThermalInfo(null, m_AcpiThermalDevice);
                }

                // The OS DIMM sensor info is always created. GetThermalFloat uses it only when
                // BIOS and ACPI provide no DIMM sensor.
                m_DimmThermalSensorInfo = ThermalSensorInfo.GetThermalSensorInfo();
            }
            catch (Exception err)
            {
                // Everything in the body except the Heceta lookup surfaces as
                // VirtualDeviceException, with the original error as inner exception. The final
                // trace runs only on success.
                throw new VirtualDeviceException("Device Detection Failure", err);
            }

            // We have reached the end of the module
            LoggerBase<Logger>.Trace("Hardare detection complete.");
        }

        #endregion

        #region Device Initialization

        /// <summary>
        /// Detects the SMBus, ACPI and ICC clock devices for every clock implementation type.
        /// A clock type with more than one real-time device is ignored.
        /// </summary>
        private void InitializeClockDevices()
        {
            ISmbusClockDevice smbusDevice = null;
            IAcpiClockDevice acpiDevice = null;
            IClockControl iccDevice = null;
            bool iccPresent = true;

            // Each enum value is passed as a byte. Values above 255 lose their high bits, e.g. 260
            // becomes 4. The same cast is used for the BIOS and voltage types.
            foreach (ClockImplementationType clockType in Enum.GetValues(typeof(ClockImplementationType)))
            {
                // These two lookups sit outside any try. An exception here leaves
                // InitializeClockDevices and ends the whole constructor with a
                // VirtualDeviceException. In BIOS and voltage detection, by contrast, a failure
                // only skips the one type.
                smbusDevice = m_BiosTables.GetSmbusClockDevice((byte)clockType);
                acpiDevice = m_BiosTables.GetAcpiClockDevice((byte)clockType);
                iccDevice = null;

                // After the first ICC failure iccPresent stays false. The remaining clock types
                // are then not tried against ICC at all, and they rely on SMBus or ACPI only.
                if (iccPresent && IccClockUsageMapping.ClockUsageAvailable(clockType))
                {
                    try
                    {
                        ClockUsage usage = IccClockUsageMapping.GetClockUsage(clockType);
                        iccDevice = ClockControlFactory.GetClockByUsage(usage);
                    }
                    catch (Exception err)
                    {
                        LoggerBase<Logger>.TraceWarn("Hardware Detection: ICC does not appear to be present.");
                        LoggerBase<Logger>.TraceWarn(err.ToString());
                        iccPresent = false;
                        iccDevice = null;
                    }
                }

                // Exactly one real-time source per clock type is accepted. With two or more, none
                // of the dictionaries gets an entry for this type. GetClockData then finds no key
                // and returns null for every ItemId mapped to it.
                int deviceCount = (smbusDevice == null ? 0 : 1) + (acpiDevice == null ? 0 : 1) + (iccDevice == null ? 0 : 1);
                if (deviceCount > 1)
                {
                    LoggerBase<Logger>.TraceError("Device Detection: More than one real-time device defined for clock type of {0}.", clockType);
                    LoggerBase<Logger>.TraceError("SMBUS: {0}, ACPI: {1}, ICC: {2}", smbusDevice != null, acpiDevice != null, iccDevice != null);
                    LoggerBase<Logger>.TraceError("Real-time devices for this clock type will be ignored.");
                }
                else
                {
                    m_SmbusClockDevices[clockType] = smbusDevice;
                    m_AcpiClockDevices[clockType] = acpiDevice;
                    // Only non-null ICC devices are stored. GetClockData can then take ContainsKey
                    // on m_IccClockDevices as meaning a usable device, with no null check.
                    if (iccDevice != null)
                    {
                        m_IccClockDevices[clockType] = iccDevice;
                        LoggerBase<Logger>.Trace("Hardware Detection: {0} ICC clock device present.", clockType);
                    }
                    if (smbusDevice != null)
                        LoggerBase<Logger>.Trace("Hardware Detection: {0} SMBus Clock device present.", clockType);
                    if (acpiDevice != null)
                        LoggerBase<Logger>.Trace("Hardware Detection: {0} ACPI Clock device present.", clockType);
                }
            }
        }

        /// <summary>
        /// Detects the BIOS setting devices for every BIOS implementation type.
        /// </summary>
        private void InitializeBiosDevices()
        {
            IBiosSettingDevice biosDevice = null;

            foreach (BiosImplementationType biosType in Enum.GetValues(typeof(BiosImplementationType)))
            {
                try
                {
                    // An exception leaves no key for this type, which GetBiosData treats the same
                    // as a null device: the result is null.
                    biosDevice = m_BiosTables.GetBiosSettingDevice((byte)biosType);
                    m_BiosSettingDevices[biosType] = biosDevice;
                    if (biosDevice != null)
                        LoggerBase<Logger>.Trace("Hardware Detection: {0} BIOS device present.", biosType);
                }
                catch (Exception err)
                {
                    LoggerBase<Logger>.TraceError("Exception occurred getting bios setting device: " + err.ToString());
                }
            }
        }

        /// <summary>
        /// Detects the SMBus, GPIO and ACPI voltage devices for every voltage implementation type.
        /// A voltage type with more than one real-time device is ignored.
        /// </summary>
        private void InitializeVoltageDevices()
        {
            ISmbusVoltageDevice smbusDevice;
            IGpioVoltageDevice gpioDevice;
            IAcpiVoltageDevice acpiDevice;

            foreach (VoltageImplementationType voltageType in Enum.GetValues(typeof(VoltageImplementationType)))
            {
                try
                {
                    smbusDevice = m_BiosTables.GetSmbusVoltageDevice((byte)voltageType);
                    gpioDevice = m_BiosTables.GetGpioVoltageDevice((byte)voltageType);
                    acpiDevice = m_BiosTables.GetAcpiVoltageDevice((byte)voltageType);

                    // A voltage type with two or more sources is skipped through continue before
                    // any dictionary write. An exception from any of the three lookups also skips
                    // the writes. Either way the three dictionaries always hold the same set of
                    // keys.
                    int deviceCount = (smbusDevice == null ? 0 : 1) + (gpioDevice == null ? 0 : 1) + (acpiDevice == null ? 0 : 1);
                    if (deviceCount > 1)
                    {
                        LoggerBase<Logger>.TraceError("Hardware Detection: more than one voltage device has been detected for voltage type {0}.", voltageType);
                        LoggerBase<Logger>.TraceError("IO: {0}, SMBUS: {1}, ACPI: {2}", gpioDevice != null, smbusDevice != null, acpiDevice != null);
                        LoggerBase<Logger>.TraceError("Real-time devices for this voltage type will be ignored.");
                        continue;
                    }

                    m_SmbusVoltageDevices[voltageType] = smbusDevice;
                    m_GpioVoltageDevices[voltageType] = gpioDevice;
                    m_AcpiVoltageDevices[voltageType] = acpiDevice;

                    if (smbusDevice != null)
                        LoggerBase<Logger>.Trace("Hardware Detection: {0} SMBus based voltage device present.", voltageType);
                    if (gpioDevice != null)
                        LoggerBase<Logger>.Trace("Hardware Detection: {0} GPIO based voltage device present.", voltageType);
                    if (acpiDevice != null)
                        LoggerBase<Logger>.Trace("Hardware Detection: {0} ACPI based voltage device present.", voltageType);
                }
                catch (Exception err)
                {
                    LoggerBase<Logger>.TraceError("Exception occurred: " + err.ToString());
                }
            }
        }

        #endregion

        #region Virtual Device Api Implementation

        #region Clocks

        /// <summary>
        /// GetClockData method is responsible for returning the ClockData instance back to the client. Clock data 
        /// specifically includes all clock speed monitors, and will also contain all settings for specific clock types 
        /// if those settings exist in the BIOS.
        /// </summary>
        /// <param name="item">
        /// An enumeration that specifies all possible Clock ItemId's. A Clock ItemId is a VirtualDeviceItem. 
        /// A VirtualDeviceItem uniquely qualifies a virtual device, either a Monitor or a Setting. 
        /// In the context of a virtual device Api, from a virtual device item, we are able to obtain all 
        /// the relevant information for that monitor or setting.
        /// </param>
        /// <param name="itemData">The ClockData instance containing all ClockData for a specific ItemId</param>
        public void GetClockData(ItemId item, out IItemData<float> itemData)
        {
            if (m_FloatClockItems.ContainsKey(item))
            {
                // ACPI wins over SMBus, and SMBus wins over ICC. A known clock item with no device
                // returns null. An unknown ItemId that is also not a monitor throws
                // DeviceNotPresentException.
                if (m_AcpiClockDevices.ContainsKey(m_FloatClockItems[item]) && m_AcpiClockDevices[m_FloatClockItems[item]] != null)
                    _InitializeAcpiClockData(item, out itemData);
                else if (m_SmbusClockDevices.ContainsKey(m_FloatClockItems[item]) && m_SmbusClockDevices[m_FloatClockItems[item]] != null)
                {
                    SmbusBlockItemData<float> clockItem;
                    // One settings entry leaves nothing to select. The writable flag is false in
                    // that case, matching the ICC read-only check below.
                    if (m_SmbusClockDevices[m_FloatClockItems[item]].SettingsEntryCount == 1)
                        clockItem = new SmbusBlockItemData<float>(item, false, false, SettingModes.Disabled);
                    else
                        clockItem = new SmbusBlockItemData<float>(item, true, false, SettingModes.Disabled);
                    // The int item is always null from this call site, so only floatItem is
                    // loaded.
                    _InitializeSmbusClockData(null, clockItem, m_FloatClockItems[item]);
                    itemData = clockItem;
                }
                //IccClockDevices hold clocks that write via the ICC frequency ranges. They may or may not exist in the BIOS
                else if (m_IccClockDevices.ContainsKey(m_FloatClockItems[item]))
                {
                    IClockControl clockControl = m_IccClockDevices[m_FloatClockItems[item]];
                    IccSettingItemData iccSettingItemData;
                    if (clockControl.IsReadOnly())
                        iccSettingItemData = new IccSettingItemData(item, clockControl, false, false);
                    else
                        iccSettingItemData = new IccSettingItemData(item, clockControl, true, false);
                    _InitializeIccClockData(iccSettingItemData, item);
                    itemData = iccSettingItemData;
                }
                else
                    itemData = null;
            }
            else if (m_FloatClockMonitors.Contains(item))
            {
                // Monitors are read only so we don't need to check for those.
                DerivedMonitorItemData<float> monitor = new DerivedMonitorItemData<float>(item, float.MinValue, float.MaxValue);
                // The monitor range spans all floats, so no value is ever out of range.
                itemData = monitor;
            }
            else
                throw new DeviceNotPresentException("Unknown or Unsupported clock ItemId requested");
        }

        /// <summary>
        /// GetDerivedClockData is a virtual API function call for retrieving clock values that are not obtained from the underlying driver,
        /// but rather, require a deterministic operation based upon other clock values.
        /// </summary>
        /// <param name="item">Takes an ItemId and determines the DerivedClock information associated with that ItemId</param>
        /// <param name="derivingItem">The ItemId that the ratio is based upon.</param>
        /// <param name="ratio">The actual ratio of the derived clock to the clock that derived it.</param>
        /// <param name="precision">How many equivalent digits after the where the derived item is derived.</param>
        /// <returns>A true of false depending upon whether the derived item exists.</returns>
        public bool GetDerivedClockData(ItemId item, out ItemId derivingItem, out float ratio, out Int32 precision)
        {
            bool result = false;
            derivingItem = 0;
            ratio = 0;
            precision = 0;

            // A derived FSB value is offered only when no SMBus FSB clock exists. A PCI-derived
            // MemPci clock is preferred over Mem. When the method returns false, all out values
            // stay 0.
            if (!m_SmbusClockDevices.ContainsKey(ClockImplementationType.FsbClock) || m_SmbusClockDevices[ClockImplementationType.FsbClock] == null) // Get FSB speed if it doesn't exist
            {
                if (m_SmbusClockDevices.ContainsKey(ClockImplementationType.MemPciClock) && m_SmbusClockDevices[ClockImplementationType.MemPciClock] != null && m_SmbusClockDevices[ClockImplementationType.MemPciClock].PciDerivedClock)
                {
                    derivingItem = ItemId.MEM_PCI_CLOCK;
                    ratio = m_SmbusClockDevices[ClockImplementationType.MemPciClock].PciClockRatio;
                    precision = 2;
                    result = true;
                }
                else if (m_SmbusClockDevices.ContainsKey(ClockImplementationType.MemClock) && m_SmbusClockDevices[ClockImplementationType.MemClock] != null && m_SmbusClockDevices[ClockImplementationType.MemClock].PciDerivedClock)
                {
                    derivingItem = ItemId.MEM_CLOCK;
                    ratio = m_SmbusClockDevices[ClockImplementationType.MemClock].PciClockRatio;
                    precision = 2;
                    result = true;
                }
            }
            return result;
        }

        #endregion

        #region Processor
        /// <summary>
        /// GetProcessorData method is responsible for returning ProcessorData instance. ProcessorData contains attributes associated with monitoring
        /// procesor related items such as the number of active profiles in a user-written table, a TR3 API to determine if the monitor is present,
        /// and an indication of whether the Cpu Id register is supported on the platform in question. The only ItemId associated with this currently is
        /// NUM_PROFILES
        /// </summary>
        /// <param name="item">An enumeration that specifies all possible Cpu ItemId's. A Cpu ItemId is a VirtualDeviceItem. 
        /// A VirtualDeviceItem uniquely qualifies a virtual device, either a Monitor or a Setting. 
        /// In the context of a virtual device Api, from a virtual device item, we are able to obtain all 
        /// the relevant information for that monitor or setting.</param>
        /// <param name="itemData"></param>
        public void GetProcessorData(ItemId item, out IItemData<float> itemData)
        {
            itemData = null;

            // When turbo mode is unsupported, itemData stays null. A DeviceNotPresentException
            // from InitializeProcessorData is not caught here, while the bool overload below
            // catches it and returns null.
            if (ProcessorDetails.IsTurboModeSupported())
            {
                if (item == ItemId.IA_CORE_TEMPERATURE)
                {
                    itemData = m_ProcessorDetection.InitializeRealTimeTurbo(item);
                }
                else
                {
                    MsrItemData<float> processorItem = new MsrItemData<float>(item, false, false, SettingModes.Disabled);
                    m_ProcessorDetection.InitializeProcessorData(item, out processorItem);
                    itemData = processorItem;
                }
            }
        }

        /// <summary>
        /// GetProcessorData method is responsible for returning ProcessorData instance. ProcessorData contains attributes associated with monitoring
        /// procesor related items such as the number of active profiles in a user-written table, a TR3 API to determine if the monitor is present,
        /// and an indication of whether the Cpu Id register is supported on the platform in question. The only ItemId associated with this currently is
        /// NUM_PROFILES
        /// </summary>
        /// <param name="item">An enumeration that specifies all possible Cpu ItemId's. A Cpu ItemId is a VirtualDeviceItem. 
        /// A VirtualDeviceItem uniquely qualifies a virtual device, either a Monitor or a Setting. 
        /// In the context of a virtual device Api, from a virtual device item, we are able to obtain all 
        /// the relevant information for that monitor or setting.</param>
        /// <param name="itemData"></param>
        public void GetProcessorData(ItemId item, out IItemData<bool> itemData)
        {
            itemData = null;
            try
            {
                if (ProcessorDetails.IsTurboModeSupported())
                {
                    MsrItemData<bool> processorItem = new MsrItemData<bool>(item, false, false, SettingModes.Disabled);
                    m_ProcessorDetection.InitializeProcessorData(item, out processorItem);
                    itemData = processorItem;
                }
            }
            catch (DeviceNotPresentException e)
            {
                LoggerBase<Logger>.TraceWarn(string.Format("GetProcessorData(item_id={0}): Device not present {1}", item, e.ToString()));
                itemData = null;
            }
        }

        #endregion

        #region Voltage

        /// <summary>
        /// GetVoltageData method is responsible for returning the voltage ItemData instance back to the client. Voltage settings
        /// are provided by ACPI, SMBus or GPIO devices; voltage monitors are provided by Heceta or the ACPI thermal device.
        /// </summary>
        /// <param name="item">The voltage ItemId requested</param>
        /// <param name="itemData">The ItemData instance for the voltage ItemId, or null if no device provides it</param>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public void GetVoltageData(ItemId item, out IItemData<float> itemData)
        {
            itemData = null;

            // Initialize the variables that we are going to pass to the Acpi Driver
            uint subdeviceId = (uint)item - (uint)ItemId.VOLTAGE_SENSOR_0;

            if (m_FloatVoltageItems.ContainsKey(item))
            {
                VoltageImplementationType voltageType = m_FloatVoltageItems[item];

                // No device of any kind provides this voltage type
                if ((!m_SmbusVoltageDevices.ContainsKey(voltageType) || m_SmbusVoltageDevices[voltageType] == null)
                    && (!m_GpioVoltageDevices.ContainsKey(voltageType) || m_GpioVoltageDevices[voltageType] == null)
                    && (!m_AcpiVoltageDevices.ContainsKey(voltageType) || m_AcpiVoltageDevices[voltageType] == null))
                {
                    itemData = null;
                    return;
                }

                // Reaching this line means at least one of the three lookups is non-null.
                // InitializeVoltageDevices writes all three dictionaries for a type together or
                // not at all, so every indexer from here on finds the key. ACPI wins over SMBus,
                // and SMBus wins over GPIO. Only one device per type is ever stored.
                if (m_AcpiVoltageDevices[voltageType] != null)
                {
                    // A single entry makes the ACPI voltage item read-only, the same rule the
                    // SMBus and GPIO branches apply.
                    bool isWritable = m_AcpiVoltageDevices[voltageType].SettingEntryCount != 1;
                    _InitializeAcpiVoltageData(voltageType, item, isWritable, out itemData);
                    return;
                }

                if (m_SmbusVoltageDevices[voltageType] != null)
                {
                    switch ((SmbusVoltageValueWidth)m_SmbusVoltageDevices[voltageType].ValueWidthEnumeration)
                    {
                        case SmbusVoltageValueWidth.Byte:
                            SmbusByteItemData<float> byteItem;
                            if (m_SmbusVoltageDevices[voltageType].SettingsEntryCount == 1)
                                byteItem = new SmbusByteItemData<float>(item, false, false, SettingModes.Disabled);
                            else
                                byteItem = new SmbusByteItemData<float>(item, true, false, SettingModes.Disabled);
                            _InitializeSmbusVoltageData(byteItem, voltageType);
                            itemData = byteItem;
                            return;
                        case SmbusVoltageValueWidth.Word:
                            SmbusWordItemData<float> wordItem;
                            if (m_SmbusVoltageDevices[voltageType].SettingsEntryCount == 1)
                                wordItem = new SmbusWordItemData<float>(item, false, false, SettingModes.Disabled);
                            else
                                wordItem = new SmbusWordItemData<float>(item, true, false, SettingModes.Disabled);
                            _InitializeSmbusVoltageData(wordItem, voltageType);
                            itemData = wordItem;
                            return;
                        // An SMBus width other than Byte or Word returns null here. Because at
                        // most one device per type is stored, the GPIO dictionary holds null for
                        // this type whenever SMBus is non-null, so returning here skips no other
                        // device.
                        default:
                            return;
                    }
                }

                if (m_GpioVoltageDevices[voltageType] != null)
                {
                    bool isWritable = true;
                    if (m_GpioVoltageDevices[voltageType].SettingEntryCount == 1)
                        isWritable = false;
                    _InitializeIoVoltageData(voltageType, item, isWritable, out itemData);
                }
            }
            else if (item >= ItemId.VOLTAGE_SENSOR_0 && item <= ItemId.VOLTAGE_SENSOR_19)
            {
                // Heceta takes precedence. When Heceta exists but has no range for this sensor,
                // the result is null and the ACPI thermal device is not consulted.
                if (m_Heceta != null)
                {
                    if (m_Heceta.Ranges.ContainsKey(item))
                        itemData = new HecetaTempVoltageMonitor(item,
                            (float)m_Heceta.Ranges[item].Minimum, (float)m_Heceta.Ranges[item].Maximum,
                            (float)m_Heceta.Ranges[item].NormalMin, (float)m_Heceta.Ranges[item].NormalMax,
                            (float)m_Heceta.Ranges[item].LowDangerWarningThreshold, (float)m_Heceta.Ranges[item].HighDangerWarningThreshold);
                }
                else if (m_AcpiThermalDevice != null && AcpiThermalInfo._IsDevicePresent(subdeviceId, AcpiThermalInfo.AcpiThermalDeviceEnumeration.ENUM_ACPI_THERMAL_VOLTAGE_DEVICES, 0))
                {
                    Array buffer = null;

                    try
                    {
                        // subdeviceId is the offset of item from VOLTAGE_SENSOR_0. The enclosing
                        // range check keeps item at or above VOLTAGE_SENSOR_0, so the unsigned
                        // subtraction cannot wrap here. The range check also relies on
                        // VOLTAGE_SENSOR_0 to VOLTAGE_SENSOR_19 being contiguous in ItemId.
                        m_AcpiThermalDevice.GetVoltageDeviceData(subdeviceId, out buffer);
                        if (buffer == null || buffer.Length == 0)
                        {
                            throw new Exception("No ACPI Thermal voltage devices found with ItemId: " + item.ToString());
                        }

                        itemData = new AcpiThermalFloatMonitor(item,
                            (float)m_AcpiThermalInfo.Ranges[item].Minimum, (float)m_AcpiThermalInfo.Ranges[item].Maximum,
                            (float)m_AcpiThermalInfo.Ranges[item].NormalMin, (float)m_AcpiThermalInfo.Ranges[item].NormalMax,
                            (float)m_AcpiThermalInfo.Ranges[item].LowDangerWarningThreshold, (float)m_AcpiThermalInfo.Ranges[item].HighDangerWarningThreshold);
                    }
                    catch
                    {
                        // The bare catch turns every failure into this one Exception type, the
                        // original error included. That covers the empty buffer, the driver call
                        // and a missing Ranges entry for item.
                        throw new Exception("Unable to retrieve voltage devices for ItemId: " + item.ToString());
                    }
                }
            }
            else
                throw new DeviceNotPresentException("Unknown or Unsupported Voltage ItemId requested");
        }

        #endregion

        private static object TheLock = new object();
        #endregion

        #region Private

        /// <summary>
        /// Calculates the average delta of a supported values list.
        /// </summary>
        /// <param name="supportedValues"></param>
        /// <returns>A float, the average delta</returns>
        private static float AverageDelta(List<float> supportedValues)
        {
            // Example: {100, 100.5, 101, 102} gives deltas 0.5, 0.5 and 1.0, so the result is 2.0
            // / 3 ≈ 0.667. The list order is used as is and is not sorted first. With one element
            // deltaCount is 0 and the float division yields NaN rather than throwing. With an
            // empty list it is 0 / -1, which is zero.
            float accumulatedDelta = 0;
            int deltaCount = supportedValues.Count - 1;
            for (int i = 0; i < deltaCount; ++i)
            {
                accumulatedDelta += (supportedValues[i + 1] - supportedValues[i]);
            }
            return accumulatedDelta / deltaCount;
        }

        #region Clocks Initialization

        /// <summary>
        /// This function initializes an ICC clock based on the BIOS settings associated with the clock at index.
        /// </summary>
        /// <param name="itemData">ICC setting to initialize.</param>
        /// <param name="clockControl">The clock control whose speeds need to be initialized.</param>
        /// <param name="biosDevice">The BIOS device associated with the clock speeds.</param>
        private void _InitializeIccClockSettingData(IccSettingItemData itemData, IClockControl clockControl, IBiosSettingDevice biosDevice)
        {
            // Called only when a BIOS device exists for the ICC clock. BIOS entries choose the
            // visible values, and ICC frequencies choose what is written.
            Contract.Assert(itemData != null, "itemData argument must not be null");
            Contract.Assert(clockControl != null, "clockControl argument must not be null");
            Contract.Assert(biosDevice != null, "biosDevice argument must not be null");

            // get all ICC frequencies
            float[] iccSupportedFrequencies = clockControl.GetSupportedFrequencies();

            // get all BIOS entries
            List<float> biosEntryList = new List<float>();
            // Entries are read in BIOS order, and that order is used later for the buckets.
            // biosEntryList keeps all entries, so DefaultSetting indexes it and not the filtered
            // list.
            for (int idx = 0; idx < biosDevice.SettingEntryCount; ++idx)
            {
                float biosEntry;
                byte discardedValue;
                biosDevice.GetSettingEntry((ushort)idx, out biosEntry, out discardedValue);
                biosEntryList.Add(biosEntry);
            }

            // get BIOS entries which do lie within ICC supported frequencies curve
            List<float> uniqueBiosEntries = biosEntryList.Where(biosVal => biosVal >= iccSupportedFrequencies.Min()
                && biosVal <= iccSupportedFrequencies.Max()).ToList();
            // Entries outside the ICC minimum and maximum are dropped here, so the default BIOS
            // entry can be lost at this step.
            Contract.Assert(uniqueBiosEntries.Count > 0, "There are no BIOS entries within the ICC supported frequencies range");

            // determine if ICC implementation rounds to multiple of 0.5 or above -> matches code in ICC
            bool roundTo100MHz = (AverageDelta(uniqueBiosEntries) > 0.49);

            // Bucketing starts at the lowest ICC frequency. Example: ICC {99.8, 100.0, 100.3,
            // 100.6, 101.0, 101.4} with BIOS entries {100, 101} and half-way rounding gives cutoff
            // 100.5 for entry 100. Its bucket is {99.8, 100.0, 100.3}, with Value 100 and
            // WriteValue 100.3. Entry 101 is last, so its cutoff is about 1.7e38 and its bucket is
            // {100.6, 101.0, 101.4}, with WriteValue 101.4.
            double lboundVal = iccSupportedFrequencies.Min();

            // initialization data to describe each possible pairing of values
            List<IccSettingsInitData> initDataList = new List<IccSettingsInitData>();

            for (int idx = 0; idx < uniqueBiosEntries.Count; ++idx)
            {
                // BIOS entry value
                float biosVal = uniqueBiosEntries[idx];

                // Find the next exclusive cutoff - either specified by ICC or the next value in the BIOS table list or if
                // this is the last value in the BIOS table, then use the max value possible.
                float nextBiosVal;
                if (idx + 1 == uniqueBiosEntries.Count)
                    nextBiosVal = float.MaxValue;
                else
                    nextBiosVal = uniqueBiosEntries[idx + 1];

                // Adjust the cutoff so that it is halfway towards the next actual value depending on whether
                // ICC rounds to multiples of 0.5MHz
                double nextCutoff;
                // With half-way rounding the cutoff is the midpoint between this entry and the
                // next, e.g. 100 and 101 give 100.5. Without it the cutoff is the next BIOS value
                // itself. For the last entry the midpoint toward float.MaxValue stays finite, so
                // every remaining ICC frequency lands in the last bucket.
                if (roundTo100MHz)
                    nextCutoff = biosVal + (nextBiosVal - biosVal) / 2;
                else
                    nextCutoff = nextBiosVal;

                // get frequencies that ICC reports that share the same rounded value within BIOS table
                var registersWithSameRoundedFrequency = iccSupportedFrequencies.Where(iccVal => iccVal >= lboundVal && iccVal < nextCutoff);
                IccSettingsInitData initializationData = new IccSettingsInitData();

                // A BIOS entry whose bucket holds no ICC frequency is skipped.
                if (registersWithSameRoundedFrequency.Count() != 0)
                {
                    //populate initData hw values - all of the possible hw values for the same BIOS value
                    foreach (float possibleVal in registersWithSameRoundedFrequency)
                    {
                        initializationData.LoadPossibleHwValue(possibleVal);
                    }

                    // the 'true' value should be floored to the BIOS value
                    initializationData.Value = biosVal;

                    // who is left over after taking out the first one...is write value
                    initializationData.WriteValue = registersWithSameRoundedFrequency.Max();

                    // lboundVal moves forward only after a non-empty bucket. A BIOS entry with no
                    // ICC frequency below its cutoff adds no setting, and the next entry's bucket
                    // then starts from the same lower bound.
                    initDataList.Add(initializationData);

                    // update the new lbound to be the new cutoff value, which is either the next BIOS value or an ICC derived cutoff
                    lboundVal = nextCutoff;
                }
            }

            //setting2clock has a list of the iccSettings that have unique write values...
            Contract.Assert(initDataList.Count > 0, "Initialized data list count must be greater than zero");

            // is there a matching value between the values read at boot time and the range that is included
            int idxOfDefault = initDataList.FindIndex(setting => setting.Value == biosEntryList[biosDevice.DefaultSetting]);
            // FindIndex compares floats with ==. That matches because every Value was copied from
            // biosEntryList itself. It finds nothing when the default BIOS entry fell outside the
            // ICC range or got an empty bucket. The default entry's WriteValue is then replaced by
            // the first stored hardware value that is at least its Value: for default 100 in the
            // example, a value of 100 or more instead of the bucket maximum 100.3. First throws
            // InvalidOperationException if no stored value reaches Value.
            Contract.Assert(idxOfDefault >= 0, "The reported default value is not within the range of supported ICC frequencies");

            // Since ICC doesn't understand 'Value', just takes what you give it and tries.  So write value must reflect
            // the value to be written explicitly.
            initDataList[idxOfDefault].WriteValue = initDataList[idxOfDefault].HardwareValues.First(value => value >= initDataList[idxOfDefault].Value);

            // assign the return value
            initDataList.ForEach(settingData => itemData.LoadNewSettingValuePair(settingData, settingData.Value));

            // Load the Precision
            itemData.LoadDevicePrecision(biosDevice.DevicePrecision);
        }

        /// <summary>
        /// This function initializes an ICC Clock
        /// </summary>
        /// <param name="itemData">IccSettingItemData to initialize</param>
        /// <param name="id">Associated ItemId</param>        
        private void _InitializeIccClockData(IccSettingItemData itemData, ItemId id)
        {
            ClockImplementationType iType;
            // id has to be in m_FloatClockItems and its type in m_IccClockDevices. The indexer
            // below throws KeyNotFoundException otherwise.
            bool found = m_FloatClockItems.TryGetValue(id, out iType);
            Contract.Assert(found, "Provided clock type does not have a defined clock implementation type.");

            IClockControl clockControl = m_IccClockDevices[iType];

            Contract.Assert(itemData != null, "itemData argument provided is null");
            Contract.Assert(clockControl != null, "Clock control for provided clock type is null");

            bool hasBiosDevice = false; // track whether we found a BIosDevice or not

            BiosImplementationType biosType;
            // check if there is a BIOS device that corresponds to this implementation type
            if (m_FloatBiosItems.TryGetValue(id, out biosType))
            {
                IBiosSettingDevice biosDevice = null;
                if (m_BiosSettingDevices.TryGetValue(biosType, out biosDevice))
                {
                    if (biosDevice != null)
                    {
                        hasBiosDevice = true;
                        _InitializeIccClockSettingData(itemData, clockControl, biosDevice);
                    }
                }
            }

            // we don't have a BIOS device for this implementation
            if (!hasBiosDevice)
            {
                LoggerBase<Logger>.TraceWarn("A BIOS device associated with the ICC clock {0} could not be found.", id);

                // Without a BIOS device, every ICC frequency becomes its own setting, with Value,
                // WriteValue and hardware value all equal. Precision is fixed at 2.
                float[] iccSupportedFrequencies = clockControl.GetSupportedFrequencies();

                Contract.Assert(iccSupportedFrequencies.Length > 0, "No supported clock frequencies provided");

                // all settings would be provided by ICC
                foreach (float iccVal in iccSupportedFrequencies)
                {
                    IccSettingsInitData initializationData = new IccSettingsInitData();
                    initializationData.Value = iccVal;
                    initializationData.WriteValue = iccVal;
                    initializationData.LoadPossibleHwValue(iccVal);
                    //Add to item
                    itemData.LoadNewSettingValuePair(initializationData, iccVal);
                }

                // Load the Precision
                itemData.LoadDevicePrecision(2);
            }
        }

        private void _InitializeAcpiClockData(ItemId itemId, out IItemData<float> itemData)
        {
            // The clock item must be mapped and its ACPI device stored. Both indexers throw
            // KeyNotFoundException otherwise.
            ClockImplementationType clockType = m_FloatClockItems[itemId];
            IAcpiClockDevice acpiDevice = m_AcpiClockDevices[clockType];
            Contract.Assert(acpiDevice != null, "Acpi clock device is null");

            float floatVal;
            uint uintVal;
            // More than one setting entry makes the item writable. The auto-mode pair is loaded
            // only when the device reports hardware-controlled mode.
            AcpiSettingItemData clockItem = new AcpiSettingItemData(itemId, DeviceType.Clock, acpiDevice.ImplementationType, acpiDevice.SettingEntryCount != 1, false);
            clockItem.LoadDevicePrecision(acpiDevice.SettingPrecision);

            if (acpiDevice.SupportsHardwareControlledMode)
            {
                acpiDevice.GetHardwareControlledModeSetting(out floatVal, out uintVal);
                clockItem.LoadAutoModeData(uintVal, floatVal);
            }

            for (int j = 0; j < acpiDevice.SettingEntryCount; ++j)
            {
                acpiDevice.GetSettingEntry((ushort) j, out floatVal, out uintVal);
                clockItem.LoadNewSettingValuePair(uintVal, floatVal);
            }
            itemData = clockItem;
        }

        /// <summary>
        /// This function initializes Smbus Clocks
        /// </summary>
        /// <param name="intItem">The Int ItemData object to load, this could be null since we initialize with the float return type</param>
        /// <param name="floatItem">The Float ItemData object to load</param>
        /// <param name="clockType">The associated Clock Type</param>
        private void _InitializeSmbusClockData(SmbusBlockItemData<int> intItem, SmbusBlockItemData<float> floatItem, ClockImplementationType clockType)
        {
            SmbusBlockSettingsInitData smbusInit;
            byte byteOffsetSizeCmd;
            byte byteOffsetSizeBlockSize;
            byte byteOffsetSizeData;
            byte smbusAddress = m_SmbusClockDevices[clockType].SmbusAddress;

            m_SmbusClockDevices[clockType].GetInitByteCountData(out byteOffsetSizeCmd, out byteOffsetSizeBlockSize, out byteOffsetSizeData);
            ushort devicePrecision = m_SmbusClockDevices[clockType].DevicePrecision;
            // Only one of the two items is loaded. intItem takes precedence when both are given.
            if (intItem != null)
            {
                intItem.LoadSmbusBlockSizeInit(byteOffsetSizeCmd, byteOffsetSizeBlockSize, byteOffsetSizeData);
                intItem.LoadSmbusAddress(smbusAddress);
                intItem.LoadDevicePrecision(devicePrecision);
            }
            else
            {
                floatItem.LoadSmbusBlockSizeInit(byteOffsetSizeCmd, byteOffsetSizeBlockSize, byteOffsetSizeData);
                floatItem.LoadSmbusAddress(smbusAddress);
                floatItem.LoadDevicePrecision(devicePrecision);
            }
            // The loop index is a ushort to match SettingsEntryCount, and entries are loaded in
            // table order.
            ushort entryCount = m_SmbusClockDevices[clockType].SettingsEntryCount;
            ushort cmdWord;
            float setting;
            int int_setting;
            Array blockData;
            Array mask;
            Array notMask;
            Array numBitsToShift;
            for (ushort i = 0; i < entryCount; i++)
            {
                m_SmbusClockDevices[clockType].GetSettingEntryEx(i, out setting, out cmdWord, out blockData, out mask, out notMask, out numBitsToShift);
                smbusInit = new SmbusBlockSettingsInitData(blockData, mask, notMask, numBitsToShift);

                if (intItem != null)
                {
                    // The explicit cast truncates: 3.7 becomes 3. The auto-mode value below
                    // instead goes through Convert.ToInt32, which rounds half to even: 3.5 becomes
                    // 4 and 2.5 becomes 2. The same float can therefore map to different ints in
                    // the two places.
                    int_setting = (int)setting;
                    intItem.LoadNewSettingValuePair(smbusInit, int_setting);
                }
                else
                {
                    floatItem.LoadNewSettingValuePair(smbusInit, setting);
                }
            }
            // The auto-mode data is always read and loaded, whatever the device's mode support.
            m_SmbusClockDevices[clockType].GetAutoModeInfoEx(out setting, out blockData, out mask, out notMask, out numBitsToShift);
            smbusInit = new SmbusBlockSettingsInitData(blockData, mask, notMask, numBitsToShift);

            if (intItem != null)
            {
                // Convert.ToInt32 rounds to the nearest integer, with halves to even. It throws
                // OverflowException outside the Int32 range.
                int_setting = Convert.ToInt32(setting);
                intItem.LoadAutoModeData(smbusInit, int_setting);
            }
            else
            {
                floatItem.LoadAutoModeData(smbusInit, setting);
            }
        }

        #endregion
        #region Voltage Initialization

        /// <summary>
        /// This function Initializes ACPI Voltage Devices
        /// </summary>
        /// <param name="voltageType">The voltage type to initialize</param>
        /// <param name="itemId">ItemId associated with ACPI Setting Item</param>
        /// <param name="isWritable">If this is writable or not</param>
        /// <param name="itemData">The initialized ACPI voltage item</param>
        private void _InitializeAcpiVoltageData(VoltageImplementationType voltageType, ItemId itemId, bool isWritable, out IItemData<float> itemData)
        {
            // Get the acpiDevice based on voltageType
            IAcpiVoltageDevice acpiDevice = m_AcpiVoltageDevices[voltageType];
            // Writability comes from the caller, which sets it from the entry count.
            Contract.Assert(acpiDevice != null, "Acpi voltage device is null");
            
            // Create an object to pass to the capture api for the final result 
            AcpiSettingItemData voltageItem = new AcpiSettingItemData(itemId, DeviceType.Voltage, acpiDevice.ImplementationType, isWritable, false);
            voltageItem.LoadDevicePrecision(acpiDevice.DevicePrecision);
            // Iterate through the settings for this particular setting item, declare buffers to hold the values passed by reference
            float setting = 0;
            uint hwSetting = 0;

            // If this AcpiedeviceId Have Autoointrol capabilities, then load that value into the setting and call back...
            if (acpiDevice.SupportsHardwareControlledMode)
            {
                acpiDevice.GetHardwareControlModeSetting(out setting, out hwSetting);
                voltageItem.LoadAutoModeData(hwSetting, setting);
            }

            for (int j = 0; j < acpiDevice.SettingEntryCount; ++j)
            {
                acpiDevice.GetSettingEntry((ushort) j, out setting, out hwSetting);
                voltageItem.LoadNewSettingValuePair(hwSetting, setting);
            }
            itemData = voltageItem;
        }

        /// <summary>
        /// This function initializes Io Voltage Data
        /// </summary>
        /// <param name="voltageType">The voltage type to initialize</param>
        /// <param name="itemId">The itemId associated with this particular item.</param>
        /// <param name="isWritable">If this itemId is Writable</param>
        /// <param name="itemData">The initialized IO voltage item</param>
        private void _InitializeIoVoltageData(VoltageImplementationType voltageType, ItemId itemId, bool isWritable, out IItemData<float> itemData)
        {
            // Builds an IO-register voltage item from the GPIO device of voltageType. After the
            // settings are loaded, the access method is chosen. A legacy port pair wins first,
            // using BitOffset. Otherwise AccessWidth is compared with IoTypePortBased and then
            // with IoTypeMemoryMapped, and any other value throws. itemData is already assigned
            // when that exception leaves the method.
            IIoItemData casterObj;
            float setting;
            ushort valuesCount;
            uint addr;
            uint mask;
            uint notMask;

            uint valBaseAddr;
            byte BitWidth;
            byte AccessWidth;
            uint BitOffset;
            bool isLegacyPortPair;

            // retrieve the base address, etc.
            m_GpioVoltageDevices[voltageType].GetGpioVoltageData(out valBaseAddr, out AccessWidth, out isLegacyPortPair, out BitOffset, out BitWidth);

            // The element type comes from BitWidth / 8 with integer division. 8, 16 and 32 bits
            // select byte, ushort and uint. 12 bits also gives 1 and is handled as byte, while 24
            // bits gives 3 and reaches the default case.
            byte iodatatype = (byte)(BitWidth / 8);
            switch (iodatatype)
            {
                case (1):
                    IoItemData<byte, float> vt8 = new IoItemData<byte, float>(itemId, isWritable, false, SettingModes.Disabled);
                    itemData = vt8;
                    casterObj = vt8;
                    // The byte, ushort and uint cases differ only in register width and mask cast.
                    vt8.LoadDevicePrecision(m_GpioVoltageDevices[voltageType].DevicePrecision);

                    // output settings
                    // iterate through all the HW registers
                    valuesCount = m_GpioVoltageDevices[voltageType].SettingEntryCount;
                    for (ushort i = 0; i < valuesCount; i++)
                    {
                        IoSettingsInitData<byte> settings8 = new IoSettingsInitData<byte>();
                        ushort hwSettingsCount;
                        m_GpioVoltageDevices[voltageType].GetSettingEntry(i, out setting, out hwSettingsCount);
                        for (byte j = 0; j < hwSettingsCount; ++j)
                        {
                            m_GpioVoltageDevices[voltageType].GetValueEntry(i, j, out addr, out mask, out notMask);
                            // The 32-bit mask and notMask from the driver are cast down to the
                            // element type. For byte registers only the low 8 bits survive, so
                            // 0x1FF becomes 0xFF.
                            settings8.hwValueEntries.Add(new IoDataEntry<byte>(addr, (byte)mask, (byte)notMask));
                        }
                        // Add the data to the list
                        vt8.LoadNewSettingValuePair(settings8, setting);
                    }
                    // hardware controlled mode if it exists
                    if (m_GpioVoltageDevices[voltageType].SupportsHardwareControlledMode != 0)
                    {
                        IoSettingsInitData<byte> settings8 = new IoSettingsInitData<byte>();
                        ushort hwSettingsCount;
                        m_GpioVoltageDevices[voltageType].GetHwControlledModeSettingEntry(out setting, out hwSettingsCount);
                        // hwSettingsCount counts address and mask triples, and each triple becomes
                        // one IoDataEntry.
                        for (ushort j = 0; j < hwSettingsCount; ++j)
                        {
                            m_GpioVoltageDevices[voltageType].GetHwControlledModeValueEntry(j, out addr, out mask, out notMask);
                            settings8.hwValueEntries.Add(new IoDataEntry<byte>(addr, (byte)mask, (byte)notMask));
                        }
                        // Add the data to the list
                        vt8.LoadAutoModeData(settings8, setting);
                    }
                    break;
                case (2):
                    IoItemData<ushort, float> vt16 = new IoItemData<ushort, float>(itemId, isWritable, false, SettingModes.Disabled);
                    itemData = vt16;
                    casterObj = vt16;
                    vt16.LoadDevicePrecision(m_GpioVoltageDevices[voltageType].DevicePrecision);

                    // output settings
                    // iterate through all the HW registers
                    valuesCount = m_GpioVoltageDevices[voltageType].SettingEntryCount;
                    for (ushort i = 0; i < valuesCount; i++)
                    {
                        IoSettingsInitData<ushort> settings16 = new IoSettingsInitData<ushort>();
                        ushort hwSettingsCount;
                        m_GpioVoltageDevices[voltageType].GetSettingEntry(i, out setting, out hwSettingsCount);
                        for (byte j = 0; j < hwSettingsCount; ++j)
                        {
                            m_GpioVoltageDevices[voltageType].GetValueEntry(i, j, out addr, out mask, out notMask);
                            // Only the low 16 bits of each mask are kept for ushort registers.
                            settings16.hwValueEntries.Add(new IoDataEntry<ushort>(addr, (ushort)mask, (ushort)notMask));
                        }
                        // Add the data to the list
                        vt16.LoadNewSettingValuePair(settings16, setting);
                    }
                    // hardware controlled mode if it exists
                    if (m_GpioVoltageDevices[voltageType].SupportsHardwareControlledMode != 0)
                    {
                        IoSettingsInitData<ushort> settings16 = new IoSettingsInitData<ushort>();
                        ushort hwSettingsCount;
                        m_GpioVoltageDevices[voltageType].GetHwControlledModeSettingEntry(out setting, out hwSettingsCount);
                        for (ushort j = 0; j < hwSettingsCount; ++j)
                        {
                            m_GpioVoltageDevices[voltageType].GetHwControlledModeValueEntry(j, out addr, out mask, out notMask);
                            settings16.hwValueEntries.Add(new IoDataEntry<ushort>(addr, (ushort)mask, (ushort)notMask));
                        }
                        // Add the data to the list
                        vt16.LoadAutoModeData(settings16, setting);
                    }
                    break;
                case (4):
                    IoItemData<uint, float> vt32 = new IoItemData<uint, float>(itemId, isWritable, false, SettingModes.Disabled);
                    itemData = vt32;
                    casterObj = vt32;
                    vt32.LoadDevicePrecision(m_GpioVoltageDevices[voltageType].DevicePrecision);

                    // output settings
                    // iterate through all the HW registers
                    valuesCount = m_GpioVoltageDevices[voltageType].SettingEntryCount;
                    for (ushort i = 0; i < valuesCount; i++)
                    {
                        IoSettingsInitData<uint> settings32 = new IoSettingsInitData<uint>();
                        ushort hwSettingsCount;
                        m_GpioVoltageDevices[voltageType].GetSettingEntry(i, out setting, out hwSettingsCount);
                        for (byte j = 0; j < hwSettingsCount; ++j)
                        {
                            m_GpioVoltageDevices[voltageType].GetValueEntry(i, j, out addr, out mask, out notMask);
                            settings32.hwValueEntries.Add(new IoDataEntry<uint>(addr, mask, notMask));
                        }
                        // Add the data to the list
                        vt32.LoadNewSettingValuePair(settings32, setting);
                    }
                    // hardware controlled mode if it exists
                    if (m_GpioVoltageDevices[voltageType].SupportsHardwareControlledMode != 0)
                    {
                        IoSettingsInitData<uint> settings32 = new IoSettingsInitData<uint>();
                        ushort hwSettingsCount;
                        m_GpioVoltageDevices[voltageType].GetHwControlledModeSettingEntry(out setting, out hwSettingsCount);
                        for (ushort j = 0; j < hwSettingsCount; ++j)
                        {
                            m_GpioVoltageDevices[voltageType].GetHwControlledModeValueEntry(j, out addr, out mask, out notMask);
                            settings32.hwValueEntries.Add(new IoDataEntry<uint>(addr, mask, notMask));
                        }
                        // Add the data to the list
                        vt32.LoadAutoModeData(settings32, setting);
                    }
                    break;
                default:
                    // Any BitWidth whose byte count is not 1, 2 or 4 ends up here, e.g. 24 or 64
                    // bits.
                    throw new Exception("Invalid size requested during IO Voltage Data initialization");
            }

            // Did we get base address and bit width found from above? We need that information to know if we are loading Legacy Port or Memory Mapped IO
            if (isLegacyPortPair)
                casterObj.LoadLegacyPortIndexIoData(valBaseAddr, BitOffset);
            else if (AccessWidth == IoTypePortBased)
                casterObj.LoadLegacyPortIoData(valBaseAddr);
            else if (AccessWidth == IoTypeMemoryMapped)
                casterObj.LoadMemoryMappedIoData(valBaseAddr);
            else
                throw new Exception("IO Voltage Structure provided by BIOS is invalid!");
        }

        /// <summary>
        /// This function initializes a Voltage value
        /// </summary>
        /// <param name="voltageItem">The voltage item to initialize</param>
        /// <param name="voltageType">The voltage type to intialize against</param>
        private void _InitializeSmbusVoltageData(SmbusWordItemData<float> voltageItem, VoltageImplementationType voltageType)
        {
            // Loads the SMBus address, the precision, the optional auto-mode entry and then one
            // settings entry per table row. Each row becomes one SmbusSetting per command byte.
            voltageItem.LoadSmbusAddress(m_SmbusVoltageDevices[voltageType].SmbusAddress);

            voltageItem.LoadDevicePrecision(m_SmbusVoltageDevices[voltageType].DevicePrecision);

            SmbusSettingsInitData<ushort> settingsData;
            float setting;
            Array cmdWord;
            Array baseIndexMask;
            Array indexNotmask;
            Array indexSetting;

            // Hw Controlled Mode entry only if needed.
            if (m_SmbusVoltageDevices[voltageType].SupportsHardwareControlledMode != 0)
            {
                m_SmbusVoltageDevices[voltageType].GetWordHwControlledModeEntry(out setting, out cmdWord, out baseIndexMask, out indexNotmask, out indexSetting);
                settingsData = new SmbusSettingsInitData<ushort>();
                // Array.CopyTo converts only where the source element type widens into the target
                // type. It throws for narrowing or unrelated element types, so the driver arrays
                // have to fit byte, ushort and int.
                byte[] cmdWordC = new byte[cmdWord.Length];
                ushort[] baseIndexMaskC = new ushort[baseIndexMask.Length];
                ushort[] indexNotmaskC = new ushort[indexNotmask.Length];
                int[] indexSettingC = new int[indexSetting.Length];

                cmdWord.CopyTo(cmdWordC, 0);
                baseIndexMask.CopyTo(baseIndexMaskC, 0);
                indexNotmask.CopyTo(indexNotmaskC, 0);
                indexSetting.CopyTo(indexSettingC, 0);

                // All four arrays are indexed by cmdWord.Length. The mask and index arrays must be
                // at least as long as cmdWord, or the loop throws IndexOutOfRangeException.
                for (int j = 0; j < cmdWord.Length; ++j)
                {
                    // Convert.ToBoolean on an int is true for any non-zero value, not just 1.
                    settingsData.settings.Add(new SmbusSetting<ushort>(cmdWordC[j], baseIndexMaskC[j], indexNotmaskC[j], Convert.ToBoolean(indexSettingC[j])));
                }
                voltageItem.LoadAutoModeData(settingsData, setting);
            }

            // Each settings row is loaded after the auto-mode entry, in table order.
            for (uint i = 0; i < m_SmbusVoltageDevices[voltageType].SettingsEntryCount; ++i)
            {
                settingsData = new SmbusSettingsInitData<ushort>();
                m_SmbusVoltageDevices[voltageType].GetWordSettingEntryEx(i, out setting, out cmdWord, out baseIndexMask, out indexNotmask, out indexSetting);
                byte[] cmdWordC = new byte[cmdWord.Length];
                ushort[] baseIndexMaskC = new ushort[baseIndexMask.Length];
                ushort[] indexNotmaskC = new ushort[indexNotmask.Length];
                int[] indexSettingC = new int[indexSetting.Length];

                cmdWord.CopyTo(cmdWordC, 0);
                baseIndexMask.CopyTo(baseIndexMaskC, 0);
                indexNotmask.CopyTo(indexNotmaskC, 0);
                indexSetting.CopyTo(indexSettingC, 0);

                for (int j = 0; j < cmdWord.Length; ++j)
                {
                    settingsData.settings.Add(new SmbusSetting<ushort>(cmdWordC[j], baseIndexMaskC[j], indexNotmaskC[j], Convert.ToBoolean(indexSettingC[j])));
                }
                voltageItem.LoadNewSettingValuePair(settingsData, setting);
            }
        }

        /// <summary>
        /// This function initializes a Voltage value
        /// </summary>
        /// <param name="voltageItem">The voltage item to initialize</param>
        /// <param name="voltageType">The voltage type to intialize against</param>
        private void _InitializeSmbusVoltageData(SmbusByteItemData<float> voltageItem, VoltageImplementationType voltageType)
        {
            // This is the byte-wide twin of the word overload. Masks stay bytes here, so the
            // driver arrays must hold byte-sized elements.
            voltageItem.LoadSmbusAddress(m_SmbusVoltageDevices[voltageType].SmbusAddress);

            voltageItem.LoadDevicePrecision(m_SmbusVoltageDevices[voltageType].DevicePrecision);

            SmbusSettingsInitData<byte> settingsData;
            float setting;
            Array cmdWord;
            Array baseIndexMask;
            Array indexNotmask;
            Array indexSetting;

            // Hw Controlled Mode entry only if needed.
            if (m_SmbusVoltageDevices[voltageType].SupportsHardwareControlledMode != 0)
            {
                m_SmbusVoltageDevices[voltageType].GetByteHwControlledModeEntry(out setting, out cmdWord, out baseIndexMask, out indexNotmask, out indexSetting);
                settingsData = new SmbusSettingsInitData<byte>();
                byte[] cmdWordC = new byte[cmdWord.Length];
                byte[] baseIndexMaskC = new byte[baseIndexMask.Length];
                byte[] indexNotmaskC = new byte[indexNotmask.Length];
                byte[] indexSettingC = new byte[indexSetting.Length];

                cmdWord.CopyTo(cmdWordC, 0);
                baseIndexMask.CopyTo(baseIndexMaskC, 0);
                indexNotmask.CopyTo(indexNotmaskC, 0);
                indexSetting.CopyTo(indexSettingC, 0);

                for (int j = 0; j < cmdWord.Length; ++j)
                {
                    // Every non-zero indexSetting byte counts as true.
                    settingsData.settings.Add(new SmbusSetting<byte>(cmdWordC[j], baseIndexMaskC[j], indexNotmaskC[j], Convert.ToBoolean(indexSettingC[j])));
                }
                voltageItem.LoadAutoModeData(settingsData, setting);
            }

            for (uint i = 0; i < m_SmbusVoltageDevices[voltageType].SettingsEntryCount; ++i)
            {
                settingsData = new SmbusSettingsInitData<byte>();
                m_SmbusVoltageDevices[voltageType].GetByteSettingEntryEx(i, out setting, out cmdWord, out baseIndexMask, out indexNotmask, out indexSetting);
                byte[] cmdWordC = new byte[cmdWord.Length];
                byte[] baseIndexMaskC = new byte[baseIndexMask.Length];
                byte[] indexNotmaskC = new byte[indexNotmask.Length];
                int[] indexSettingC = new int[indexSetting.Length];

                cmdWord.CopyTo(cmdWordC, 0);
                baseIndexMask.CopyTo(baseIndexMaskC, 0);
                indexNotmask.CopyTo(indexNotmaskC, 0);
                indexSetting.CopyTo(indexSettingC, 0);

                for (int j = 0; j < cmdWord.Length; ++j)
                {
                    settingsData.settings.Add(new SmbusSetting<byte>(cmdWordC[j], baseIndexMaskC[j], indexNotmaskC[j], Convert.ToBoolean(indexSettingC[j])));
                }
                voltageItem.LoadNewSettingValuePair(settingsData, setting);
            }
        }
        #endregion
        #region BIOS Initialization

        /// <summary>
        /// This function initializes bios bool items.
        /// </summary>
        /// <param name="biosFloatItem">Type to be initialized float.</param>
        /// <param name="biosIntItem">Type to be initialized int.</param>
        /// <param name="biosBoolItem">Type to be initialized bool.</param>
        /// <param name="biosType">Bios implemntation type to be initialized.</param>
        private void _InitializeBiosData(BiosItemData<float> biosFloatItem, BiosItemData<int> biosIntItem, BiosItemData<bool> biosBoolItem, BiosImplementationType biosType)
        {
            //for loop to set the item
            ushort entries = m_BiosSettingDevices[biosType].SettingEntryCount;
            // settingVal and bootUpState are overwritten on each pass, so only the values they
            // hold at the end of the loop matter afterward.
            float settingVal;
            // bootUpState is overwritten by every entry, so after the loop it holds the last
            // entry's state, or 0 when there are no entries. That value becomes the BiosDataType
            // of the whole item.
            byte bootUpState = 0;

            for (ushort i = 0; i < entries; i++)
            {
                m_BiosSettingDevices[biosType].GetSettingEntry(i, out settingVal, out bootUpState);

                // Exactly one of the three items is expected to be non-null. The first non-null
                // one decides the type for every entry. With all three null, the first entry
                // throws DeviceNotPresentException, which GetBiosData catches.
                if (biosFloatItem != null)
                    biosFloatItem.LoadNewSettingValuePair(i, settingVal);
                else if (biosIntItem != null)
                    biosIntItem.LoadNewSettingValuePair(i, (Int32)settingVal);
                else if (biosBoolItem != null)
                {
                    bool boolVal = false;
                    // States 0x05 and 0x06 decide the bool directly. Any other state falls back to
                    // the setting value truncated to int: 2.0 gives true, while 0.4 truncates to 0
                    // and gives false.
                    switch (bootUpState)	// To determine true or false
                    {
                        case 0x05://WL_ENABLED: 5:
                            boolVal = true;
                            break;
                        case 0x06://WL_DISABLED: 6:
                            boolVal = false;
                            break;
                        default:
                            // The cast truncates toward zero, so -0.7 also gives 0 and maps to
                            // false.
                            if ((int)settingVal == 0)
                                boolVal = false;
                            else
                                boolVal = true;
                            break;
                    }

                    biosBoolItem.LoadNewSettingValuePair(i, boolVal);
                }
                else
                    throw new DeviceNotPresentException("Unknown BIOS type.");
            }

            // Every failure in this block is rethrown as DeviceNotPresentException, which
            // GetBiosData turns into a null result. Failures in the entry loop above are not
            // wrapped and pass through GetBiosData unchanged.
            try
            {
                // Resolved on every call, so a missing registration fails this item only, as
                // DeviceNotPresentException.
                IBiosSettingControl biosControl = IoC.Resolve<IBiosSettingControl>();
                if (biosFloatItem != null)
                {
                    // The BiosDataType comes from the last entry's state, read in the loop above.
                    biosFloatItem.LoadBiosDataType((BiosDataType)bootUpState);
                    biosFloatItem.LoadBiosImplementationType(biosType);

                    // assign default value
                    biosFloatItem.LoadDefaultSetting(m_BiosSettingDevices[biosType].DefaultSetting);

                    // check for cooked mode support
                    biosFloatItem.LoadAutomaticModeSupport(Convert.ToBoolean(m_BiosSettingDevices[biosType].SupportsHardwareControlledMode));

                    // load precision
                    biosFloatItem.LoadDevicePrecision(m_BiosSettingDevices[biosType].DevicePrecision);

                    // get value at boot value from driver
                    ushort activeIdx;
                    int isActiveAtBootAutoMode;
                    biosControl.ReadSettingActiveAtBoot((byte)biosType, out activeIdx);
                    biosControl.ReadSettingAtBootAutomaticMode((byte)biosType, out isActiveAtBootAutoMode);
                    // The boot-time index and auto flag come from the driver, not from the setting
                    // table.
                    biosFloatItem.LoadValueAtBoot(activeIdx, Convert.ToBoolean(isActiveAtBootAutoMode));
                    LoggerBase<Logger>.Trace(string.Format("INIT_BIOS_DATA_FLOAT (biostype={0}, DefaultValue=[{1},{2}], ValueAtBoot=[{3},{4}])", biosType, m_BiosSettingDevices[biosType].DefaultSetting, (biosFloatItem as IInitializedSetting).SystemDefaultValue != null ? (biosFloatItem as IInitializedSetting).SystemDefaultValue.ToString() : "null", activeIdx, (biosFloatItem as IInitializedSetting).ValueOnBoot != null ? (biosFloatItem as IInitializedSetting).ValueOnBoot.ToString() : "null"));
                }
                else if (biosIntItem != null)
                {
                    biosIntItem.LoadBiosDataType((BiosDataType)bootUpState);
                    biosIntItem.LoadBiosImplementationType(biosType);

                    // assign default value
                    biosIntItem.LoadDefaultSetting(m_BiosSettingDevices[biosType].DefaultSetting);

                    // check for cooked mode support
                    biosIntItem.LoadAutomaticModeSupport(Convert.ToBoolean(m_BiosSettingDevices[biosType].SupportsHardwareControlledMode));

                    // load precision
                    biosIntItem.LoadDevicePrecision(m_BiosSettingDevices[biosType].DevicePrecision);

                    // get value at boot value from driver
                    ushort activeIdx;
                    int isActiveAtBootAutoMode;
                    biosControl.ReadSettingActiveAtBoot((byte)biosType, out activeIdx);
                    biosControl.ReadSettingAtBootAutomaticMode((byte)biosType, out isActiveAtBootAutoMode);
                    biosIntItem.LoadValueAtBoot(activeIdx, Convert.ToBoolean(isActiveAtBootAutoMode));
                    LoggerBase<Logger>.Trace(string.Format("INIT_BIOS_DATA_INT (biostype={0}, DefaultValue=[{1},{2}], ValueAtBoot=[{3},{4}])", biosType, m_BiosSettingDevices[biosType].DefaultSetting, (biosIntItem as IInitializedSetting).SystemDefaultValue != null ? (biosIntItem as IInitializedSetting).SystemDefaultValue.ToString() : "null", activeIdx, (biosIntItem as IInitializedSetting).ValueOnBoot != null ? (biosIntItem as IInitializedSetting).ValueOnBoot.ToString() : "null"));
                }
                else if (biosBoolItem != null)
                {  
                    biosBoolItem.LoadBiosDataType((BiosDataType)bootUpState);
                    biosBoolItem.LoadBiosImplementationType(biosType);

                    // assign default value
                    biosBoolItem.LoadDefaultSetting(m_BiosSettingDevices[biosType].DefaultSetting);

                    // check for cooked mode support
                    biosBoolItem.LoadAutomaticModeSupport(Convert.ToBoolean(m_BiosSettingDevices[biosType].SupportsHardwareControlledMode));

                    // load precision
                    biosBoolItem.LoadDevicePrecision(m_BiosSettingDevices[biosType].DevicePrecision);

                    // get value at boot value from driver
                    ushort activeIdx;
                    int isActiveAtBootAutoMode;
                    biosControl.ReadSettingActiveAtBoot((byte)biosType, out activeIdx);
                    biosControl.ReadSettingAtBootAutomaticMode((byte)biosType, out isActiveAtBootAutoMode);
                    biosBoolItem.LoadValueAtBoot(activeIdx, Convert.ToBoolean(isActiveAtBootAutoMode));
                    LoggerBase<Logger>.Trace(string.Format("INIT_BIOS_DATA_BOOL (biostype={0}, DefaultValue=[{1},{2}], ValueAtBoot=[{3},{4}])", biosType, m_BiosSettingDevices[biosType].DefaultSetting, (biosBoolItem as IInitializedSetting).SystemDefaultValue != null ? (biosBoolItem as IInitializedSetting).SystemDefaultValue.ToString() : "null", activeIdx, (biosBoolItem as IInitializedSetting).ValueOnBoot != null ? (biosBoolItem as IInitializedSetting).ValueOnBoot.ToString() : "null"));
                }
            }
            catch (Exception e)
            {
                // The original exception is kept as the inner exception, so the log written by the
                // caller still carries the driver error.
                throw new DeviceNotPresentException("BIOS Setting Initialization Failure for Implementation Type: " + biosType.ToString(), e);
            }

        }

        #endregion

        #endregion

        #region Virtual Device

        #region Bios
        /// <summary>
        /// GetBiosData method is responsible for returning the BiosData instance back to the client. Clock data specifically include all
        /// bios bool, float and, int settings in the BIOS, which get written using an ACPI-provided, underlying driver. These ACPI setttings are 
        /// managed in the BIOS settings service via the BiosServiceAgent class. Each of these setting return types derives from a common base class called
        /// BiosData. Setting instances contain type information, as well as monitoring capabilities, a pointer back to the ALX interface and graph code
        /// settings information, as well as register locations and address. 
        /// </summary>
        /// <param name="item">An enumeration that specifies all possible Bios ItemId's. A BIOS ItemId is a VirtualDeviceItem. 
        /// A VirtualDeviceItem uniquely qualifies a virtual device, either a Monitor or a Setting. 
        /// In the context of a virtual device Api, from a virtual device item, we are able to obtain all 
        /// the relevant information for that monitor or setting.</param>
        /// <param name="itemData">An ItemData instance that encapsulates all important information for a unique BIOS setting associated with ItemId provided</param>
        public void GetBiosData(ItemId item, out IItemData<bool> itemData)
        {
            BiosItemData<bool> biosData;
            if (m_BoolBiosItems.ContainsKey(item))
            {
                if (!m_BiosSettingDevices.ContainsKey(m_BoolBiosItems[item])
                    || m_BiosSettingDevices[m_BoolBiosItems[item]] == null)
                {
                    itemData = null;
                    return;
                }
                // A single entry makes the setting fixed, and the two flags are false. Otherwise
                // both are true.
                if (m_BiosSettingDevices[m_BoolBiosItems[item]].SettingEntryCount == 1)
                    biosData = new BiosItemData<bool>(item, false, false);
                else
                    biosData = new BiosItemData<bool>(item, true, true);

                try
                {
                    _InitializeBiosData(null, null, biosData, m_BoolBiosItems[item]);
                }
                catch (DeviceNotPresentException e)
                {
                    // Initialization failure returns null, not an exception. Only an ItemId
                    // missing from the map throws.
                    biosData = null;
                    LoggerBase<Logger>.TraceWarn(string.Format("BIOS_SETTING[{0}, BOOL] failed initialization: {1}", item, e));
                }
            }
            else
                throw new DeviceNotPresentException("Unknown ItemId requested from GetBiosData: " + item.ToString());

            itemData = biosData; 
        }

        /// <summary>
        /// GetBiosData method is responsible for returning the BiosData instance back to the client. Clock data specifically include all
        /// bios bool, float and, int settings in the BIOS, which get written using an ACPI-provided, underlying driver. These ACPI setttings are 
        /// managed in the BIOS settings service via the BiosServiceAgent class. Each of these setting return types derives from a common base class called
        /// BiosData. Setting instances contain type information, as well as monitoring capabilities, a pointer back to the ALX interface and graph code
        /// settings information, as well as register locations and address. 
        /// </summary>
        /// <param name="item">An enumeration that specifies all possible Bios ItemId's. A BIOS ItemId is a VirtualDeviceItem. 
        /// A VirtualDeviceItem uniquely qualifies a virtual device, either a Monitor or a Setting. 
        /// In the context of a virtual device Api, from a virtual device item, we are able to obtain all 
        /// the relevant information for that monitor or setting.</param>
        /// <param name="itemData">An ItemData instance that encapsulates all important information for a unique BIOS setting associated with ItemId provided</param>
        public void GetBiosData(ItemId item, out IItemData<float> itemData)
        {
            BiosItemData<float> biosData;
            if (m_FloatBiosItems.ContainsKey(item))
            {
                if (!m_BiosSettingDevices.ContainsKey(m_FloatBiosItems[item])
                    || m_BiosSettingDevices[m_FloatBiosItems[item]] == null)
                {
                    itemData = null;
                    return;
                }
                if (m_BiosSettingDevices[m_FloatBiosItems[item]].SettingEntryCount == 1)
                    biosData = new BiosItemData<float>(item, false, false);
                else
                    biosData = new BiosItemData<float>(item, true, true);

                // Assign the correct item to be used.
                try
                {
                    _InitializeBiosData(biosData, null, null, m_FloatBiosItems[item]);
                }
                catch (DeviceNotPresentException e)
                {
                    biosData = null;
                    LoggerBase<Logger>.Trace(string.Format("BIOS_SETTING[{0}, FLOAT] failed initialization. {1}", item, e));
                }
            }
            else
                throw new DeviceNotPresentException("Unknown ItemId requested from GetBiosData:" + item.ToString());

            // Update the return value.
            itemData = biosData;
        }

        /// <summary>
        /// GetBiosData method is responsible for returning the BiosData instance back to the client. Clock data specifically include all
        /// bios bool, float and, int settings in the BIOS, which get written using an ACPI-provided, underlying driver. These ACPI setttings are 
        /// managed in the BIOS settings service via the BiosServiceAgent class. Each of these setting return types derives from a common base class called
        /// BiosData. Setting instances contain type information, as well as monitoring capabilities, a pointer back to the ALX interface and graph code
        /// settings information, as well as register locations and address. 
        /// </summary>
        /// <param name="item">An enumeration that specifies all possible Bios ItemId's. A BIOS ItemId is a VirtualDeviceItem. 
        /// A VirtualDeviceItem uniquely qualifies a virtual device, either a Monitor or a Setting. 
        /// In the context of a virtual device Api, from a virtual device item, we are able to obtain all 
        /// the relevant information for that monitor or setting.</param>
        /// <param name="itemData">An ItemData instance that encapsulates all important information for a unique BIOS setting associated with ItemId provided</param>
        public void GetBiosData(ItemId item, out IItemData<int> itemData)
        {
            BiosItemData<int> biosData;
            if (m_IntBiosItems.ContainsKey(item))
            {
                if (!m_BiosSettingDevices.ContainsKey(m_IntBiosItems[item])
                    || m_BiosSettingDevices[m_IntBiosItems[item]] == null)
                {
                    itemData = null;
                    return;
                }
                if (m_BiosSettingDevices[m_IntBiosItems[item]].SettingEntryCount == 1)
                    biosData = new BiosItemData<int>(item, false, false);
                else
                    biosData = new BiosItemData<int>(item, true, true);

                // Assign the correct item to be used.
                try
                {
                    _InitializeBiosData(null, biosData, null, m_IntBiosItems[item]);
                }
                catch (DeviceNotPresentException e)
                {
                    biosData = null;
                    LoggerBase<Logger>.Trace(string.Format("BIOS_SETTING[{0}, INT] failed initialization. {1}", item, e.ToString()));
                }
            }
            else
                throw new DeviceNotPresentException("Unknown ItemId requested from GetBiosData");

            // Update the return value.
            itemData = biosData;
        }

        #endregion
        #region Disk
        /// <summary>
        /// This function retrieves the associated disk data
        /// </summary>
        /// <param name="item_id"></param>
        /// <param name="itemData"></param>
        public void GetFromDisk<T>(ItemId item_id, out IItemData<T> itemData) where T : struct, IComparable
        {
            // Every ItemId gets the same disk item, with the flags true and false.
            switch (item_id)
            {
                default:
                    itemData = new DiskItemData<T>(item_id, true, false);
                    break;
            }
        }
        #endregion
        #region Thermal / Fan Control

        #region Bools
        /// <summary>
        /// This function initializes thermal bool items.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="itemData"></param>
        public void GetThermalBool(ItemId item, out IItemData<bool> itemData)
        {
            // Initialize the value to something
            // need this only because we defined it as an out param and we must assign something to it
            itemData = null;

            // Check to see if the device exists. If not then just exit
            if (m_Heceta == null)
                return;
            //dutyCycleOffSetting
            if (item >= ItemId.DUTY_CYCLE_OFFSET_0 && item <= ItemId.DUTY_CYCLE_OFFSET_7)
            {
                // The two mapping lookups have no presence check. The Heceta info needs both
                // mappings for every offset that IsWritable and RebootRequired list, otherwise
                // KeyNotFoundException escapes. The byte index is the offset from
                // DUTY_CYCLE_OFFSET_0, so DUTY_CYCLE_OFFSET_0 is index 0.
                if ((m_Heceta != null) && m_Heceta.IsWritable.ContainsKey(item) && m_Heceta.RebootRequired.ContainsKey(item))
                    itemData = new HecetaDutyCycleOffSetting(item, m_Heceta.IsWritable[item], m_Heceta.RebootRequired[item], m_Heceta.MappingFanControllerToTempUsages[(byte)(item - ItemId.DUTY_CYCLE_OFFSET_0)], m_Heceta.MappingFanControllerToFans[(byte)(item-ItemId.DUTY_CYCLE_OFFSET_0)]);
            }
            else//item out of assessment
            {
                throw new Exception("Unhandled ItemId: " + item.ToString());
            }
        }

        #endregion
        #region Tcm
        /// <summary>
        /// This function initializes thermal operating mode type
        /// </summary>
        /// <param name="item"></param>
        /// <param name="itemData"></param>
        public void GetThermalTcm(ItemId item, out IItemData<ThermalControlMode> itemData)
        {
            // Initialize the value to something
            // need this only because we defined it as an out param and we must assign something to it
            itemData = null;

            // Check to see if the device exists. If not then just exit
            if (m_Heceta == null)
                return;

            //manual fan control
            if (item == ItemId.OPM)
            {
                // Only OPM is handled. With Heceta present, any other ItemId throws, while without
                // Heceta every id returns null.
                if ((m_Heceta != null) && m_Heceta.IsWritable.ContainsKey(item) && m_Heceta.RebootRequired.ContainsKey(item))
                    itemData = new HecetaOperatingModeSetting(item, m_Heceta.IsWritable[item], m_Heceta.RebootRequired[item]);
            }
            else             //item out of assessment
            {
                throw new Exception("Unhandled ItemId: " + item.ToString());
            }
        }
        #endregion
        #region Floats

        /// <summary>
        /// This function initializes thermal items
        /// </summary>
        /// <param name="item"></param>
        /// <param name="itemData"></param>
        [SuppressMessage("Microsoft.Maintainability", "CA1505:AvoidUnmaintainableCode")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public void GetThermalFloat(ItemId item, out IItemData<float> itemData)
        {
            // Initialize the value to something
            // need this only because we defined it as an out param and we must assign something to it
            itemData = null;

            // Initialize the variables that we are going to pass to the Acpi Driver
            uint subdeviceId = (uint)item - (uint)ItemId.DIE_TEMPERATURE;
            // For items not listed below, subdeviceId stays the offset from DIE_TEMPERATURE and
            // the index is 0. For items ordered before DIE_TEMPERATURE the unsigned subtraction
            // wraps to a large value, and that value is still passed to _IsDevicePresent when
            // Heceta is absent.
            int itemIdindex = 0;
            // Listed sensors share one subdevice per family, and itemIdindex selects the sensor
            // inside it. TSN_DIMM_3, for example, is subdevice 0x06 at index 3.
            switch (item)
            {
                case ItemId.DISCRETE_SENSOR_0:
                    subdeviceId = (uint)0x01;
                    itemIdindex = 0;
                    break;
                case ItemId.DISCRETE_SENSOR_2:
                    subdeviceId = (uint)0x01;
                    itemIdindex = 1;
                    break;
                case ItemId.DISCRETE_SENSOR_3:
                    subdeviceId = (uint)0x01;
                    itemIdindex = 2;
                    break;
                case ItemId.DISCRETE_SENSOR_4:
                    subdeviceId = (uint)0x01;
                    itemIdindex = 3;
                    break;
                case ItemId.TS_ONDIMM_0:
                    subdeviceId = (uint)0x08;
                    itemIdindex = 0;
                    break;
                case ItemId.TS_ONDIMM_1:
                    subdeviceId = (uint)0x08;
                    itemIdindex = 1;
                    break;
                case ItemId.TS_ONDIMM_2:
                    subdeviceId = (uint)0x08;
                    itemIdindex = 2;
                    break;
                case ItemId.TS_ONDIMM_3:
                    subdeviceId = (uint)0x08;
                    itemIdindex = 3;
                    break;
                case ItemId.TSN_DIMM_0:
                    subdeviceId = (uint)0x06;
                    itemIdindex = 0;
                    break;
                case ItemId.TSN_DIMM_1:
                    subdeviceId = (uint)0x06;
                    itemIdindex = 1;
                    break;
                case ItemId.TSN_DIMM_2:
                    subdeviceId = (uint)0x06;
                    itemIdindex = 2;
                    break;
                case ItemId.TSN_DIMM_3:
                    subdeviceId = (uint)0x06;
                    itemIdindex = 3;
                    break;
                case ItemId.TSN_DIMM_4:
                    subdeviceId = (uint)0x06;
                    itemIdindex = 4;
                    break;
                case ItemId.TSN_DIMM_5:
                    subdeviceId = (uint)0x06;
                    itemIdindex = 5;
                    break;
                case ItemId.TSN_DIMM_6:
                    subdeviceId = (uint)0x06;
                    itemIdindex = 6;
                    break;
                case ItemId.TSN_DIMM_7:
                    subdeviceId = (uint)0x06;
                    itemIdindex = 7;
                    break;
                default:
                    itemIdindex = 0x00;
                    break;
            }

            // Check to see if Heceta device exists
            if (m_Heceta != null)
            {
                // These ItemId's aren't supported in Heceta. Return.
                if (item == ItemId.DISCRETE_SENSOR_2 || item == ItemId.DISCRETE_SENSOR_3 ||
                    item == ItemId.DISCRETE_SENSOR_4 || item == ItemId.TS_ONDIMM_1 ||
                    item == ItemId.TS_ONDIMM_2 || item == ItemId.TS_ONDIMM_3 ||
                    item == ItemId.TSN_DIMM_1 || item == ItemId.TSN_DIMM_2 ||
                    item == ItemId.TSN_DIMM_3 || item == ItemId.TSN_DIMM_4 ||
                    item == ItemId.TSN_DIMM_5 || item == ItemId.TSN_DIMM_6 ||
                    item == ItemId.TSN_DIMM_7)
                {
                    //item out of assessment
                    return;
                }

                // The index into the Heceta mappings is the offset from the first item of each
                // family. FAN3_MANUAL_DUTY_CYCLE is controller 0, and the next item is controller
                // 1. This relies on each family being contiguous in ItemId.
                if (item >= ItemId.FAN3_MANUAL_DUTY_CYCLE && item <= ItemId.FAN6_MANUAL_DUTY_CYCLE)
                {
                    // The manual duty cycle checks only the fan mapping, while the cooling-mode
                    // and activation-offset families below also need the temperature-usage
                    // mapping.
                    if (m_Heceta.Ranges.ContainsKey(item) && m_Heceta.IsWritable.ContainsKey(item) && m_Heceta.RebootRequired.ContainsKey(item) && m_Heceta.MappingFanControllerToFans.ContainsKey((byte)(item - ItemId.FAN3_MANUAL_DUTY_CYCLE)))
                        itemData = new HecetaFanControllerSetting(
                            (float)m_Heceta.Ranges[item].Minimum, (float)m_Heceta.Ranges[item].Maximum, item,
                            m_Heceta.IsWritable[item], m_Heceta.RebootRequired[item], m_Heceta.MappingFanControllerToFans[(byte)(item - ItemId.FAN3_MANUAL_DUTY_CYCLE)]);
                }
                else if (item >= ItemId.FAN3_COOLING_MODE && item <= ItemId.FAN6_COOLING_MODE)
                {
                    if (m_Heceta.Ranges.ContainsKey(item) && m_Heceta.IsWritable.ContainsKey(item) && m_Heceta.RebootRequired.ContainsKey(item) && m_Heceta.MappingFanControllerToFans.ContainsKey((byte)(item - ItemId.FAN3_COOLING_MODE)) && m_Heceta.MappingFanControllerToTempUsages.ContainsKey((byte)(item - ItemId.FAN3_COOLING_MODE)))
                        itemData = new HecetaAutoFanControllerSetting(
                            (float)m_Heceta.Ranges[item].Minimum, (float)m_Heceta.Ranges[item].Maximum, item,
                            m_Heceta.IsWritable[item], m_Heceta.RebootRequired[item], m_Heceta.MappingFanControllerToFans[(byte)(item - ItemId.FAN3_COOLING_MODE)], m_Heceta.MappingFanControllerToTempUsages[(byte)(item - ItemId.FAN3_COOLING_MODE)]);
                }
                else if (item >= ItemId.FAN3_ACTIVATION_OFFSET && item <= ItemId.FAN6_ACTIVATION_OFFSET)
                {
                    if (m_Heceta.Ranges.ContainsKey(item) && m_Heceta.IsWritable.ContainsKey(item) && m_Heceta.RebootRequired.ContainsKey(item) && m_Heceta.MappingFanControllerToFans.ContainsKey((byte)(item - ItemId.FAN3_ACTIVATION_OFFSET)) && m_Heceta.MappingFanControllerToTempUsages.ContainsKey((byte)(item - ItemId.FAN3_ACTIVATION_OFFSET)))
                        itemData = new HecetaAutoFanControllerSetting(
                            (float)m_Heceta.Ranges[item].Minimum, (float)m_Heceta.Ranges[item].Maximum, item,
                            m_Heceta.IsWritable[item], m_Heceta.RebootRequired[item], m_Heceta.MappingFanControllerToFans[(byte)(item - ItemId.FAN3_ACTIVATION_OFFSET)], m_Heceta.MappingFanControllerToTempUsages[(byte)(item - ItemId.FAN3_ACTIVATION_OFFSET)]);
                }
                else if (item >= ItemId.ACTIVE_3_POINT_MIN_SPEED && item <= ItemId.ACTIVE_6_POINT_MIN_SPEED)
                {
                    // The zone mapping is checked for presence only. HecetaZoneMinTempSetting does
                    // not receive the mapped value.
                    if (m_Heceta.Ranges.ContainsKey(item) && m_Heceta.IsWritable.ContainsKey(item) && m_Heceta.RebootRequired.ContainsKey(item) && m_Heceta.MappingTempUsageToZoneIndex.ContainsKey((byte)(item - ItemId.ACTIVE_3_POINT_MIN_SPEED)))
                        itemData = new HecetaZoneMinTempSetting(
                            (float)m_Heceta.Ranges[item].Minimum, (float)m_Heceta.Ranges[item].Maximum, item,
                            m_Heceta.IsWritable[item], m_Heceta.RebootRequired[item]);
                }
                else if (item >= ItemId.OPEN_LOOP_ACTIVE_RANGE && item <= ItemId.OPEN_LOOP_ACTIVE_RANGE_3_POINT)
                {
                    // The open-loop range items need no Ranges entry. Only the writable, reboot
                    // and zone-mapping entries are checked.
                    if (m_Heceta.IsWritable.ContainsKey(item) && m_Heceta.RebootRequired.ContainsKey(item) && m_Heceta.MappingTempUsageToZoneIndex.ContainsKey((byte)(item - ItemId.OPEN_LOOP_ACTIVE_RANGE)))
                        itemData = new HecetaZoneTempRangeSetting(
                             item,
                             m_Heceta.IsWritable[item], m_Heceta.RebootRequired[item]);
                }
                else if (item >= ItemId.DIE_TEMPERATURE && item <= ItemId.TS_ONDIMM_3)
                {
                    // Temperature items inside this range that are not in Ranges return null.
                    if (m_Heceta.Ranges.ContainsKey(item))
                        itemData = new HecetaTempVoltageMonitor(item,
                            (float)m_Heceta.Ranges[item].Minimum, (float)m_Heceta.Ranges[item].Maximum,
                            (float)m_Heceta.Ranges[item].NormalMin, (float)m_Heceta.Ranges[item].NormalMax,
                            (float)m_Heceta.Ranges[item].LowDangerWarningThreshold, (float)m_Heceta.Ranges[item].HighDangerWarningThreshold);
                }
                else if (item >= ItemId.VOLTAGE_SENSOR_0 && item <= ItemId.VOLTAGE_SENSOR_19)
                {
                    if (m_Heceta.Ranges.ContainsKey(item))
                        itemData = new HecetaTempVoltageMonitor(item,
                            (float)m_Heceta.Ranges[item].Minimum, (float)m_Heceta.Ranges[item].Maximum,
                            (float)m_Heceta.Ranges[item].NormalMin, (float)m_Heceta.Ranges[item].NormalMax,
                            (float)m_Heceta.Ranges[item].LowDangerWarningThreshold, (float)m_Heceta.Ranges[item].HighDangerWarningThreshold);
                }
                else if (item >= ItemId.ALL_ON_POINT_3 && item <= ItemId.ALL_ON_POINT_1)
                {
                    // ALL_ON_POINT_3 is the lower bound of this range, so it maps to zone index 0.
                    if (m_Heceta.Ranges.ContainsKey(item) && m_Heceta.IsWritable.ContainsKey(item) && m_Heceta.RebootRequired.ContainsKey(item) && m_Heceta.MappingTempUsageToZoneIndex.ContainsKey((byte)(item - ItemId.ALL_ON_POINT_3)))
                        itemData = new HecetaZoneAllOnTempSetting(
                            (float)m_Heceta.Ranges[item].Minimum, (float)m_Heceta.Ranges[item].Maximum, item,
                            m_Heceta.IsWritable[item], m_Heceta.RebootRequired[item]);
                }
                else//item out of assessment
                {
                    // Any item that no family above claims throws, even though Heceta is present.
                    // The sensors listed earlier are the exception: they return null instead.
                    throw new Exception("Unhandled ItemId: " + item.ToString());
                }
            }
            else if (m_AcpiThermalDevice != null && AcpiThermalInfo._IsDevicePresent(subdeviceId, AcpiThermalInfo.AcpiThermalDeviceEnumeration.ENUM_ACPI_THERMAL_TEMPERATURE_DEVICES, itemIdindex) == true)
            {
                // Acpi Thermal Device exists and recognizes the device
                if (item >= ItemId.DIE_TEMPERATURE && item <= ItemId.TS_ONDIMM_3)
                {
                    // Only DIE_TEMPERATURE to TS_ONDIMM_3 are served over ACPI. Any other item
                    // that ACPI reports throws below.
                    System.Array buffer = null;

                    try
                    {
                        m_AcpiThermalDevice.GetTemperatureDeviceData(subdeviceId, out buffer);
                        if (buffer == null || buffer.Length == 0)
                        {
                            throw new Exception("No ACPI Thermal temperature devices found with ItemId: " + item.ToString());
                        }

                        // After one ACPI TSN_DIMM read succeeds, the flag stays true for the life
                        // of this instance. All later DIMM requests then skip the OS sensor
                        // fallback below. The flag is set before the Ranges lookup, so it stays
                        // true even if that lookup throws.
                        if (item == ItemId.TSN_DIMM_0 || (item >= ItemId.TSN_DIMM_1 && item <= ItemId.TSN_DIMM_7))
                            m_IsTSonDimmSupportedinBios = true;
                        itemData = new AcpiThermalFloatMonitor(item,
                            (float)m_AcpiThermalInfo.Ranges[item].Minimum, (float)m_AcpiThermalInfo.Ranges[item].Maximum,
                            (float)m_AcpiThermalInfo.Ranges[item].NormalMin, (float)m_AcpiThermalInfo.Ranges[item].NormalMax,
                            (float)m_AcpiThermalInfo.Ranges[item].LowDangerWarningThreshold, (float)m_AcpiThermalInfo.Ranges[item].HighDangerWarningThreshold);
                    }
                    catch
                    {
                        throw new Exception("Unable to retrieve temperature devices for ItemId: " + item.ToString());
                    }
                }
                else
                {
                    throw new Exception("Unhandled ItemId: " + item.ToString());
                }
            }
            else if (!m_IsTSonDimmSupportedinBios && (item >= ItemId.TSN_DIMM_1 && item <= ItemId.TSN_DIMM_7 || item == ItemId.TSN_DIMM_0))
            {
                // This fallback runs only when Heceta is absent and ACPI does not report the
                // sensor. Presence comes from the OS sensor info, but the limits come from
                // m_AcpiThermalInfo.Ranges. That dictionary needs an entry for item, because this
                // code is outside any try.
                if (m_DimmThermalSensorInfo._IsDevicePresent(item))
                {
                    itemData = new DimmTemperatureFloatMonitor(item,
                           (float)(m_AcpiThermalInfo.Ranges[item].Minimum), (float)(m_AcpiThermalInfo.Ranges[item].Maximum),
                           (float)(m_AcpiThermalInfo.Ranges[item].NormalMin), (float)(m_AcpiThermalInfo.Ranges[item].NormalMax),
                           (float)(m_AcpiThermalInfo.Ranges[item].LowDangerWarningThreshold), (float)(m_AcpiThermalInfo.Ranges[item].HighDangerWarningThreshold));
                }
            }
        }
        #endregion

        #region Fan Speed
        /// <summary>
        /// This function initializes a fan speed device
        /// </summary>
        /// <param name="item"></param>
        /// <param name="itemData"></param>
        public void GetThermalDataFanSpeed(ItemId item, out IItemData<ushort> itemData)
        {
            // Initialize the value to something
            // need this only because we defined it as an out param and we must assign something to it
            itemData = null;

            // Initialize the variables that we are going to pass to the Acpi Driver
            uint subdeviceId = (uint)item - (uint)ItemId.FAN_1_SPEED;

            // Check to see if the device exists. If not then just exit
            if (m_Heceta != null)
            {
                // With Heceta present, an item outside FAN_1_SPEED to MCH_FAN_SPEED throws. With
                // only ACPI present, the same item returns null unless ACPI reports a device for
                // its wrapped subdeviceId.
                if (item >= ItemId.FAN_1_SPEED && item <= ItemId.MCH_FAN_SPEED)
                {
                    if (m_Heceta.Ranges.ContainsKey(item))
                        itemData = new HecetaFanSpeedMonitor(item,
                            (UInt16)m_Heceta.Ranges[item].Minimum, (UInt16)m_Heceta.Ranges[item].Maximum,
                            (UInt16)m_Heceta.Ranges[item].NormalMin, (UInt16)m_Heceta.Ranges[item].NormalMax,
                            (UInt16)m_Heceta.Ranges[item].LowDangerWarningThreshold, (UInt16)m_Heceta.Ranges[item].HighDangerWarningThreshold);
                }
                else//item out of assessment
                {
                    throw new Exception("Unhandled ItemId: " + item.ToString());
                }
            }
            else if (m_AcpiThermalDevice != null)// Check to see if Acpi Thermal Device Exists
            {
                // Check to see if Acpi Recognizes the device
                if (AcpiThermalInfo._IsDevicePresent(subdeviceId, AcpiThermalInfo.AcpiThermalDeviceEnumeration.ENUM_ACPI_THERMAL_FAN_DEVICES, 0x0) == true)
                {
                    // subdeviceId is the offset from FAN_1_SPEED. It is meaningful only inside
                    // this range, which is checked after the presence test.
                    if (item >= ItemId.FAN_1_SPEED && item <= ItemId.MCH_FAN_SPEED)
                    {
                        Array buffer = null;

                        try
                        {
                            m_AcpiThermalDevice.GetFanDeviceData(subdeviceId, out buffer);
                            // An empty buffer counts as no fan device. It is reported through the
                            // catch below as a generic Exception.
                            if (buffer == null || buffer.Length == 0)
                            {
                                throw new Exception("No ACPI Thermal Fan devices found with ItemId: " + item.ToString());
                            }

                            // A device that ACPI reports but that has no range entry yields null
                            // instead of an exception.
                            if (m_AcpiThermalInfo.Ranges.ContainsKey(item))
                                itemData = new AcpiThermalIntegerMonitor(item,
                                    (UInt16)m_AcpiThermalInfo.Ranges[item].Minimum, (UInt16)m_AcpiThermalInfo.Ranges[item].Maximum,
                                    (UInt16)m_AcpiThermalInfo.Ranges[item].NormalMin, (UInt16)m_AcpiThermalInfo.Ranges[item].NormalMax,
                                    (UInt16)m_AcpiThermalInfo.Ranges[item].LowDangerWarningThreshold, (UInt16)m_AcpiThermalInfo.Ranges[item].HighDangerWarningThreshold);
                        }
                        catch
                        {
                            throw new Exception("Unable to retrieve Fan Devices for ItemId: " + item.ToString());
                        }
                    }
                    else
                    {
                        throw new Exception("Unhandled ItemId: " + item.ToString());
                    }
                }
            }
        }
        #endregion

        #endregion

        #endregion
    }
}
