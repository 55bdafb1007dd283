/*
 * Builds the virtual CPU device, whose float and bool readers go to GetProcessorData, and picks
 * which items to override from the processor family reported by the resolved IMsrWrapper. On any
 * family other than WESTMERE it takes the two MP-status turbo items and all six turbo ratio
 * limits. On WESTMERE it takes the die item, and adds the TDP limits or the ratio limits only when
 * the processor details say they are not locked or not programmable. _DefaultInit runs once the
 * set is chosen.
 */
using Microsoft.Win32;

using Intel.PerfTune.HardwareAbstraction;
using Intel.PerfTune.CommonDefs;

using Intel.PerfTune.ServerUtilities;
using Intel.Utilities;

namespace Intel.PerfTune.VirtualDevices
{
    /// <summary>
    /// contains overrides for CPU-related data
    /// </summary>
    class VirtualProcessorDevice : DefaultVirtualDeviceImpl
    {
        #region Constructors

        public VirtualProcessorDevice(HardwareCommandProcessor hwCommandProcessor, VirtualDeviceCommandProcessor vdCommandProcessor)
            : base(hwCommandProcessor, vdCommandProcessor)
        {
            OverrideHandlers myHandlers = new OverrideHandlers();
            // Only the float and bool readers are assigned; the int, ushort and Tcm readers stay
            // unset on this object.
            myHandlers.GetItemDataFloat = m_DeviceDetection.GetProcessorData;
            myHandlers.GetItemDataBool = m_DeviceDetection.GetProcessorData;

            // Resolved once, at construction, so the override set chosen below stays fixed for
            // this device.
            ProcessorFamily ProcessorFamily = IoC.Resolve<IMsrWrapper>().ProcessorFamily;

            if (ProcessorFamily != ProcessorFamily.WESTMERE)
            {
                m_Overrides.Add(ItemId.SerDbgMpStatusH0Turbo, myHandlers);
                m_Overrides.Add(ItemId.SerDbgMpStatusH1Turbo, myHandlers);
                m_Overrides.Add(ItemId.TurboRatioLimit0, myHandlers);
                m_Overrides.Add(ItemId.TurboRatioLimit1, myHandlers);
                m_Overrides.Add(ItemId.TurboRatioLimit2, myHandlers);
                m_Overrides.Add(ItemId.TurboRatioLimit3, myHandlers);
                m_Overrides.Add(ItemId.TurboRatioLimit4, myHandlers);
                m_Overrides.Add(ItemId.TurboRatioLimit5, myHandlers);
            }
            else
            {
                m_Overrides.Add(ItemId.MmdDie0NumberOfMcId, myHandlers);
                // When the package TDP settings are locked, the three TDP limits are left out of
                // m_Overrides.
                if (!ServerUtilities.ProcessorDetails.ProcessorDetails.TdpSettingsInfo.IsTdpPackageLocked)
                {
                    m_Overrides.Add(ItemId.MaxTdpPowerLimit, myHandlers);
                    m_Overrides.Add(ItemId.MinTdpPowerLimit, myHandlers);
                    m_Overrides.Add(ItemId.TdpPowerLimit, myHandlers);
                }
                // On WESTMERE the ratio limits go through GetProcessorData only when the turbo
                // ratio is not programmable. On other families they are added without this check.
                if (!ServerUtilities.ProcessorDetails.ProcessorDetails.IsTurboModeRatioProgrammable())
                {
                    m_Overrides.Add(ItemId.TurboRatioLimit0, myHandlers);
                    m_Overrides.Add(ItemId.TurboRatioLimit1, myHandlers);
                    m_Overrides.Add(ItemId.TurboRatioLimit2, myHandlers);
                    m_Overrides.Add(ItemId.TurboRatioLimit3, myHandlers);
                    m_Overrides.Add(ItemId.TurboRatioLimit4, myHandlers);
                    m_Overrides.Add(ItemId.TurboRatioLimit5, myHandlers);
                }
            }

            _DefaultInit(true, false, false);
        }
        #endregion

        /// <summary>
        /// Initialization for virtual devices with derived values would go here.
        /// Note: This device has no such values, so nothing goes here.
        /// </summary>
        public override void InitializeDerivedItems() { }
    }
}
