using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.HardwareAbstraction;
using Intel.Utilities;
using Intel.PlatformDetection;

namespace Intel.PerfTune.VirtualDevices
{
    /// <summary>
    /// Virtual device whose float, ushort, bool and thermal control mode reads for the listed items
    /// come from disk through m_DeviceDetection.GetFromDisk.
    /// </summary>
    internal class VirtualDiskStoreDevice : DefaultVirtualDeviceImpl
    {
        /// <summary>
        /// Constructor for creating an instance for the virtual DiskStore device class.
        /// </summary>
        /// <param name="hwCommandProcessor"> An implementation of the HardwareCommandProcessor class.
        /// This is the object used to communicate with the low level monitor driver </param>
        /// <param name="vdCommandProcessor"> An implementation of the VirtualDeviceCommandProcessor
        /// class. This is the object used to manage the asynchronous communications of commands
        /// to and from hardware command processor. </param>
        public VirtualDiskStoreDevice(HardwareCommandProcessor hwCommandProcessor, VirtualDeviceCommandProcessor vdCommandProcessor) :
            base(hwCommandProcessor, vdCommandProcessor)
        {
            // One handler set is shared by every item registered below, so changing a delegate
            // here changes it for all of them.
            OverrideHandlers ovr = new OverrideHandlers();
            ovr.GetItemDataFloat =
                new DelegateGetItemData<float>(m_DeviceDetection.GetFromDisk<float>);
            ovr.GetItemDataUShort =
                new DelegateGetItemData<ushort>(m_DeviceDetection.GetFromDisk<ushort>);
            ovr.GetItemDataBool =
                new DelegateGetItemData<bool>(m_DeviceDetection.GetFromDisk<bool>);
            ovr.GetItemDataTcm =
                new DelegateGetItemData<ThermalControlMode>(m_DeviceDetection.GetFromDisk<ThermalControlMode>);

            // Each range includes both ends and covers every enum value declared between them, so
            // reordering or inserting ItemId members changes which items are registered.
            for (ItemId currentItemId = ItemId.AC_SYS_VR_ICCMAX;
                currentItemId <= ItemId.PERFORMANCE_LIMIT_REASONS; currentItemId++)
            {
                m_Overrides.Add(currentItemId, ovr);
            }

            for (ItemId currentItemId = ItemId.PACKAGE_C0_RESIDENCY;
                currentItemId <= ItemId.RING_TOGGLE_COUNT; currentItemId++)
            {
                m_Overrides.Add(currentItemId, ovr);
            }
            // This item sits outside the ranges and is added on its own.
            m_Overrides.Add(ItemId.PACKAGE_POWER_SCALING, ovr);

            for (ItemId currentItemId = ItemId.VOLTAGE_RAIL_SET_POINT_0;
                currentItemId <= ItemId.TEMPERATURE_SENSOR_LIMIT_REASONS; currentItemId++)
            {
                m_Overrides.Add(currentItemId, ovr);
            }

            for (ItemId currentItemId = ItemId.GSA_GT_TARGET_GFX_RATIO_G0;
                currentItemId <= ItemId.GSA_POWER_BUDGET_MIN_CONFIG; currentItemId++)
            {
                m_Overrides.Add(currentItemId, ovr);
            }
            
            // Runs only after every override is registered, so the table is complete when default
            // initialization runs.
            _DefaultInit(false, true, false);
        }

        public override void InitializeDerivedItems()
        {
        }      
    }
}
