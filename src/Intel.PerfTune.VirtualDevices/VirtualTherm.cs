/*
 * Builds the virtual board-thermal device, routing fan sensor, fan control and microcode item
 * ranges to the thermal readers of the device detection layer. One handler object carries float,
 * ushort fan-speed, bool and Tcm readers, and every registered item shares it. _DefaultInit runs
 * after registration.
 */
using Microsoft.Win32;

using Intel.PerfTune.HardwareAbstraction;
using Intel.PerfTune.CommonDefs;

namespace Intel.PerfTune.VirtualDevices
{
    /// <summary>
    /// contains overrides for board-thermal-related data
    /// </summary>
    class VirtualThermalDevice : DefaultVirtualDeviceImpl
    {
        #region Constructors

        public VirtualThermalDevice(HardwareCommandProcessor hwCommandProcessor, VirtualDeviceCommandProcessor vdCommandProcessor)
            : base(hwCommandProcessor, vdCommandProcessor)
        {
            OverrideHandlers myHandlers = new OverrideHandlers();
            myHandlers.GetItemDataFloat = m_DeviceDetection.GetThermalFloat;
            myHandlers.GetItemDataUShort = m_DeviceDetection.GetThermalDataFanSpeed;
            myHandlers.GetItemDataBool = m_DeviceDetection.GetThermalBool;
            myHandlers.GetItemDataTcm = m_DeviceDetection.GetThermalTcm;

            // The loop steps the enum's underlying value. Every value from FanTachSensor1 through
            // FanTachSensor32 inclusive is added, including any other name that falls between
            // them.
            for (ItemId i = ItemId.FanTachSensor1; i <= ItemId.FanTachSensor32; i++)
            {
                m_Overrides.Add(i, myHandlers);
            }

            for (ItemId i = ItemId.FanBControlSensor1; i <= ItemId.FanBControlSensor51; i++)
            {
                m_Overrides.Add(i, myHandlers);
            }

            // FanTachSensor0 lies outside the range loop, so it is added on its own.
            m_Overrides.Add(ItemId.FanTachSensor0, myHandlers);
            for (ItemId i = ItemId.FanBControl0; i <= ItemId.FanBControl13; i++)
            {
                m_Overrides.Add(i, myHandlers);
            }

            for (ItemId i = ItemId.MicrocodeType14; i <= ItemId.MicrocodeType48; i++)
            {
                m_Overrides.Add(i, myHandlers);
            }


            _DefaultInit(true, false, false);
        }

   
        #endregion Constructors
        /// <summary>
        /// Initialization for virtual devices with derived values would go here.
        /// Note: This device has no such values, so nothing goes here.
        /// </summary>
        public override void InitializeDerivedItems() { }
    }
}
