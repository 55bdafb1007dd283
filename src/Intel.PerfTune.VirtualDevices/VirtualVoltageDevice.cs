using System;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.HardwareAbstraction;
using Intel.Utilities;

namespace Intel.PerfTune.VirtualDevices
{
    /// <summary>
    /// Virtual device that reads voltage items through m_DeviceDetection.GetVoltageData and applies
    /// them as stepped items.
    /// </summary>
    internal class VirtualVoltageDevice : DefaultVirtualDeviceImpl
    {
        /// <summary>
        /// Constructor for creating an instance for the virtual voltage device class.
        /// </summary>
        /// <param name="hwCommandProcessor"> An implementation of the HardwareCommandProcessor class.
        /// This is the object used to communicate with the low level monitor driver </param>
        /// <param name="vdCommandProcessor"> An implementation of the VirtualDeviceCommandProcessor
        /// class. This is the object used to manage the asynchronous communications of commands
        /// to and from hardware command processor. </param>
        public VirtualVoltageDevice(HardwareCommandProcessor hwCommandProcessor, VirtualDeviceCommandProcessor vdCommandProcessor) :
            base(hwCommandProcessor, vdCommandProcessor)
        {
            // The same handler set backs the listed VIDs and the whole range below.
            OverrideHandlers ovr = new OverrideHandlers();
            ovr.GetItemDataFloat =
                new DelegateGetItemData<float>(m_DeviceDetection.GetVoltageData);
            ovr.ProcessApply = new DelegateProcessApplyItem(_ProcessApplyVoltageItem);
            m_Overrides.Add(ItemId.CORE_VID, ovr);
            m_Overrides.Add(ItemId.LLC_VID, ovr);
            m_Overrides.Add(ItemId.EDRAM_VID, ovr);
            m_Overrides.Add(ItemId.VIRTUAL_VID, ovr);
            m_Overrides.Add(ItemId.VOLTAGE_REGULATOR_OUTPUT_CURRENT, ovr);
            m_Overrides.Add(ItemId.INPUT_VOLTAGE, ovr);
            m_Overrides.Add(ItemId.POUT_MAX, ovr);
            m_Overrides.Add(ItemId.SA_VID, ovr);
            m_Overrides.Add(ItemId.IO_VID, ovr);
            m_Overrides.Add(ItemId.GT_VID, ovr);
            m_Overrides.Add(ItemId.GT_UNSLICE_VID, ovr);
            m_Overrides.Add(ItemId.DDR_VID, ovr);

            // Both ends are included, and the range depends on the declaration order of ItemId.
            for (ItemId currentItemId = ItemId.PSYS_VOLTAGE;
                currentItemId <= ItemId.SA_VOLTAGE_MAX; currentItemId++)
            {
                m_Overrides.Add(currentItemId, ovr);
            }

            _DefaultInit(true, false, false);
        }

        public override void InitializeDerivedItems()
        {

        }


        /// <summary>
        /// Handles processing of the apply item command for voltage related items
        /// </summary>
        /// <param name="cmdMsg">Pointer to the command that needs handled</param>
        protected void _ProcessApplyVoltageItem(IVirtualDeviceCommandProcessing cmdMsg)
        {
            // A command of any other type makes this cast throw InvalidCastException.
            VirtualDeviceApplyCommand command = (VirtualDeviceApplyCommand)cmdMsg;

            float beyondMax;
            IComparable beyondMaxAsComp = null;
            switch (command.IdOfItem)
            {
                case ItemId.CORE_VID:
                case ItemId.LLC_VID:
                case ItemId.EDRAM_VID:
                case ItemId.VIRTUAL_VID:
                case ItemId.VOLTAGE_REGULATOR_OUTPUT_CURRENT:
                case ItemId.INPUT_VOLTAGE:
                case ItemId.POUT_MAX:
                case ItemId.SA_VID:
                case ItemId.IO_VID:
                case ItemId.GT_VID:
                case ItemId.GT_UNSLICE_VID:
                case ItemId.DDR_VID:

                    beyondMax = 0.2f;
                    // Boxed as a float, so the value it is compared against must also be a float,
                    // or IComparable.CompareTo throws ArgumentException.
                    beyondMaxAsComp = beyondMax;
                    break;
                // Mode items cannot be stepped, so they are rejected along with any other unlisted
                // item.
                case ItemId.VOLTAGE_MODE:
                default:
                    throw new VirtualDeviceException("Unknown ItemId is requesting to be stepped during Apply processing: " +
                        command.IdOfItem);
            }

            // Reached only with beyondMaxAsComp set, because every other path throws first.
            _ProcessApplySteppedItem(cmdMsg, beyondMaxAsComp);
        }
    }
}
