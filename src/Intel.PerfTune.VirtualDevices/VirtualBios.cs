/*
 * Builds the virtual device for BIOS and platform items by pointing each listed item at the BIOS
 * reader of the device detection layer. The constructor fills one OverrideHandlers object whose
 * float, int and bool readers all go to GetBiosData. It registers that same object against a fixed
 * list of ItemIds in m_Overrides, and only then calls _DefaultInit. InitializeDerivedItems is
 * empty because this device has no derived items.
 */
using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;

using Intel.PerfTune.HardwareAbstraction;
using Intel.PerfTune.CommonDefs;

namespace Intel.PerfTune.VirtualDevices
{
    /// <summary>
    /// contains overrides for all static and derived data
    /// </summary>
    class VirtualBiosDevice : DefaultVirtualDeviceImpl
    {
        #region Constructors

        public VirtualBiosDevice(HardwareCommandProcessor hwCommandProcessor, VirtualDeviceCommandProcessor vdCommandProcessor)
            : base(hwCommandProcessor, vdCommandProcessor)
        {
            // One handler object serves every item below. All three assignments name the same
            // method group, so C# picks the GetBiosData overload whose signature matches each
            // delegate type, and the value type a caller asks for selects which reader runs. The
            // ushort and Tcm readers are left unassigned here.
            OverrideHandlers myHandlers = new OverrideHandlers();
            myHandlers.GetItemDataFloat = m_DeviceDetection.GetBiosData;
            myHandlers.GetItemDataInt = m_DeviceDetection.GetBiosData;
            myHandlers.GetItemDataBool = m_DeviceDetection.GetBiosData;

            // Identity items and the S-state flags come first. Each key maps to the same handler
            // object built above.
            m_Overrides.Add(ItemId.BIOSChipsetType, myHandlers);
            m_Overrides.Add(ItemId.BIOSPlatformType, myHandlers);
            m_Overrides.Add(ItemId.BIOSProcessorType, myHandlers);
            m_Overrides.Add(ItemId.S3State, myHandlers);
            m_Overrides.Add(ItemId.S4State, myHandlers);
            m_Overrides.Add(ItemId.S5State, myHandlers);
            m_Overrides.Add(ItemId.VTd, myHandlers);
            m_Overrides.Add(ItemId.MCoPCI, myHandlers);

            m_Overrides.Add(ItemId.EIST, myHandlers);

            // TurboRatioLimit0 to TurboRatioLimit5 are listed one by one, so a further limit index
            // would need its own line.
            m_Overrides.Add(ItemId.C1EAvailability, myHandlers);
            m_Overrides.Add(ItemId.C6Availability, myHandlers);
            m_Overrides.Add(ItemId.C7Availability, myHandlers);
            m_Overrides.Add(ItemId.C1EAvailable, myHandlers);
            m_Overrides.Add(ItemId.TurboBoost, myHandlers);
            m_Overrides.Add(ItemId.C6Available, myHandlers);
            m_Overrides.Add(ItemId.C7Available, myHandlers);
            m_Overrides.Add(ItemId.numLP, myHandlers);
            m_Overrides.Add(ItemId.HyperThreading, myHandlers);
            m_Overrides.Add(ItemId.EnforcedDataTurbo, myHandlers);
            m_Overrides.Add(ItemId.SerDbgMpStatusH0Turbo, myHandlers);
            m_Overrides.Add(ItemId.SerDbgMpStatusH1Turbo, myHandlers);
            m_Overrides.Add(ItemId.MaxTurboRatio, myHandlers);
            m_Overrides.Add(ItemId.TurboRatioLimit0, myHandlers);
            m_Overrides.Add(ItemId.TurboRatioLimit1, myHandlers);
            m_Overrides.Add(ItemId.TurboRatioLimit2, myHandlers);
            m_Overrides.Add(ItemId.TurboRatioLimit3, myHandlers);
            m_Overrides.Add(ItemId.TurboRatioLimit4, myHandlers);
            m_Overrides.Add(ItemId.TurboRatioLimit5, myHandlers);
            m_Overrides.Add(ItemId.Lib, myHandlers);
            m_Overrides.Add(ItemId.DataGenNUMANodes, myHandlers);
            m_Overrides.Add(ItemId.MCROM, myHandlers);
            m_Overrides.Add(ItemId.MCROk, myHandlers);
            m_Overrides.Add(ItemId.C0, myHandlers);
            m_Overrides.Add(ItemId.Active_High, myHandlers);
            m_Overrides.Add(ItemId.ClockPWMLevel, myHandlers);
            m_Overrides.Add(ItemId.TdcCurrentLimit, myHandlers);

            // The three TDP limits are registered here without any condition. The processor device
            // adds the same three only when the package TDP is not locked.
            m_Overrides.Add(ItemId.TdpPowerLimit, myHandlers);
            m_Overrides.Add(ItemId.MaxTdpPowerLimit, myHandlers);
            m_Overrides.Add(ItemId.MinTdpPowerLimit, myHandlers);

            // Topology counts, thermal status and workload limits finish the table. An item left
            // out of this list is not routed to GetBiosData by this device.
            m_Overrides.Add(ItemId.SerDbgReportedBclk, myHandlers);
            m_Overrides.Add(ItemId.SerDbgStepping, myHandlers);
            m_Overrides.Add(ItemId.PowerSkuMinRatio, myHandlers);
            m_Overrides.Add(ItemId.PowerSkuMaxRatio, myHandlers);
            m_Overrides.Add(ItemId.SerDbgCacheSizeAtCreate, myHandlers);
            m_Overrides.Add(ItemId.HighestEnabledThread, myHandlers);
            m_Overrides.Add(ItemId.HighestEnabledCore, myHandlers);
            m_Overrides.Add(ItemId.HighestEnabledPackage, myHandlers);
            m_Overrides.Add(ItemId.NumberOfEnabledThreads, myHandlers);
            m_Overrides.Add(ItemId.TotalEnabledCores, myHandlers);
            m_Overrides.Add(ItemId.TotalEnabledPackages, myHandlers);
            m_Overrides.Add(ItemId.ExecThrtlRchd, myHandlers);
            m_Overrides.Add(ItemId.Thermometers, myHandlers);
            m_Overrides.Add(ItemId.ThermometersValid, myHandlers);
            m_Overrides.Add(ItemId.NumberOfEnabledCoresPerPackage, myHandlers);
            m_Overrides.Add(ItemId.PackageThermalStatus, myHandlers);
            m_Overrides.Add(ItemId.ThermalThrottleFlags, myHandlers);
            m_Overrides.Add(ItemId.TurboAvailable, myHandlers);
            m_Overrides.Add(ItemId.WorkloadConfigTdcLimit, myHandlers);
            m_Overrides.Add(ItemId.WorkloadConfigTdpLimit, myHandlers);
            m_Overrides.Add(ItemId.MmdDie0NumberOfMcId, myHandlers);
            m_Overrides.Add(ItemId.InternalTdpSetting, myHandlers);


            // Runs only after the table is complete. This device passes true as the second flag,
            // where the processor and thermal devices pass false.
            _DefaultInit(true, true, false);

        }

    
        #endregion Constructors
        /// <summary>
        /// Initialization for virtual devices with derived values would go here.
        /// Note: This device has no such values, so nothing goes here.
        /// </summary>
        public override void InitializeDerivedItems() { }

        }
    }
