/*
 * Treats the "duty cycle off" choice for Heceta fan controllers 1 to 3 as a boolean setting stored
 * in one bit each of the shared RegisterMinOffMode register. GetApplyMessage turns the bool into a
 * read-modify-write of that bit. GetValueFromData reads the register byte back into the bool.
 * GetInitializationMessage replays a value cached in the disk store through GetApplyMessage. A set
 * bit means false and a clear bit means true. The temperature and fan usage arrays are only stored
 * and exposed.
 */
using System;
using System.Collections.Generic;

using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.HardwareAbstraction;
using Intel.PerfTune.DeviceData.Thermals;
using Intel.Utilities;

namespace Intel.PerfTune.DeviceData
{
    class HecetaDutyCycleOffSetting : HecetaDiscreteSetting<bool>, IInitializedHecetaDutyCycleOffSetting
    {
        private byte[] m_TempUsages; // temperature usage sensors that Heceta can convert to pwm values
        private byte[] m_FanUsages;  // fan usage types that correspond to this particular DutyCycleOff value

        /// <summary>
        /// Constructor for Heceta DutyCycleOff Setting
        /// </summary>
        /// <param name="item_id">Identification of this item.</param>
        /// <param name="value_writable">True if this item's value is writable.</param>
        /// <param name="reboot_required">True if a reboot is required for the value to take effect.</param>
        /// <param name="tempUsages">Array of temperature usages that Heceta can convert for a fan controller pwm value.</param>
        /// <param name="fanUsages">Array of fan usages supported by this Heceta fan controller pwm value.</param>
        public HecetaDutyCycleOffSetting(ItemId item_id, bool value_writable, bool reboot_required, 
                                            byte[] tempUsages, byte[] fanUsages)
            : base(HecetaInfo.TheHeceta.AllowedOffModes[item_id], item_id, value_writable, reboot_required)
        {
            // The base constructor has already looked up AllowedOffModes with item_id before this
            // range check runs.
            if (IdOfItem < ItemId.SPEC_HECETA_FAN_1_DUTY_CYCLE || IdOfItem > ItemId.SPEC_HECETA_FAN_8_DUTY_CYCLE)
            {
                throw new ArgumentException("item_id of " + item_id.ToString() + " is not valid for this class.",
                                            "item_id");
            }
            // The arrays are held by reference, not copied, and Clone hands the same arrays to the
            // new instance.
            m_TempUsages = tempUsages;
            m_FanUsages = fanUsages;
        }

        /// <summary>
        /// If the reboot is already done, we get our state from the disk store, and use that for the initialization
        /// </summary>
        /// <param name="hwResponse"></param>
        /// <param name="exceptionContext"></param>
        /// <returns></returns>
        public override List<IHardwareCommandMessage> GetInitializationMessage(HardwareCommandResponse hwResponse,
                                                                               Object exceptionContext)
        {
            List<IHardwareCommandMessage> msgList;

            // The disk store is resolved from the IoC container on every call. A null cached value
            // yields an empty list, so nothing is written to the hardware.
            IDiskStoreDevice ds = IoC.Resolve<IDiskStoreDevice>();
            IComparable cachedPwmOffMode = ds.ReadCurrentValue(IdOfItem);

            if (cachedPwmOffMode != null)
            {
                // The cached IComparable must be a boxed bool; any other type makes the unboxing
                // cast throw InvalidCastException.
                msgList = GetApplyMessage((bool)cachedPwmOffMode, hwResponse, exceptionContext);
            }
            else
            {
                msgList = new List<IHardwareCommandMessage>();
            }
            return msgList;
        }

        public byte[] TempUsages 
        {
            get { return m_TempUsages; }
        }

        public byte[] FanUsages
        {
            get { return m_FanUsages; }
        }

        /// <summary>
        /// Get the message(s) to apply the value
        /// </summary>
        /// <param name="appliedSetting">Value to apply</param>
        /// <param name="hwResponse">Handler for the hardwareCommandResponse for this query</param>
        /// <param name="exceptionContext">Context information if an exception is thrown.</param>
        /// <returns></returns>    
        public override List<IHardwareCommandMessage> GetApplyMessage(bool appliedSetting,
                                                   HardwareCommandResponse hwResponse, Object exceptionContext)
        {
            List<IHardwareCommandMessage> cmdMessage = new List<IHardwareCommandMessage>();

            if (IdOfItem >= ItemId.SPEC_HECETA_FAN_1_DUTY_CYCLE && IdOfItem <= ItemId.SPEC_HECETA_FAN_8_DUTY_CYCLE)
            {
                // The controller index is the offset from FAN_1_DUTY_CYCLE. Values above 3 are
                // rejected here, and index 0 is rejected by the switch default.
                byte push_pull_index = (byte)(IdOfItem - ItemId.SPEC_HECETA_FAN_1_DUTY_CYCLE);
                if (3 < push_pull_index) throw new Exception("Invalid Fan Controller Index");

                byte fan_ctrl_3to1_off_mode_reg = (byte)HecetaInfo.Constants.RegisterMinOffMode;
                byte fan_controller_off_mode_force;
                byte fan_controller_off_mode;

                // Each controller owns one bit: index 1 is 0x20, index 2 is 0x40 and index 3 is
                // 0x80. The bit is passed together with its new state, which is 0 for true or the
                // bit itself for false. For example, index 2 with false gives 0x40 and 0x40.
                switch (push_pull_index)
                {
                    case 1:
                        fan_controller_off_mode_force = 0x20;
                        if (appliedSetting) fan_controller_off_mode = 0;
                        else fan_controller_off_mode = 0x20;
                        break;
                    case 2:
                        fan_controller_off_mode_force = 0x40;
                        if (appliedSetting) fan_controller_off_mode = 0;
                        else fan_controller_off_mode = 0x40;
                        break;
                    case 3:
                        fan_controller_off_mode_force = 0x80;
                        if (appliedSetting) fan_controller_off_mode = 0;
                        else fan_controller_off_mode = 0x80;
                        break;
                    default:
                        throw new Exception("Heceta only supports Duty Cycle Off values associated with Fan Controllers 1, 2, & 3");
                }

                // A single read-modify-write command carries the controller's bit and its new
                // state, rather than a whole replacement byte for the shared register.
                cmdMessage.Add(new SmbusByteReadModifyWriteCommandMessage(HecetaInfo.TheHecetaSmbusAddress,
                                                                       fan_ctrl_3to1_off_mode_reg,
                                                                       fan_controller_off_mode_force,
                                                                       fan_controller_off_mode, hwResponse,
                                                                       exceptionContext));
            }
            else
            {
                throw new Exception("Unhandled ItemId: " + IdOfItem.ToString());
            }

            return cmdMessage;
        }

        public override bool GetValueFromData(Object hardwareData)
        {
            bool retVal;

            if (IdOfItem >= ItemId.SPEC_HECETA_FAN_1_DUTY_CYCLE && IdOfItem <= ItemId.SPEC_HECETA_FAN_8_DUTY_CYCLE)
            {
                // This uses the same index-to-bit mapping as GetApplyMessage, and hardwareData
                // must be the boxed register byte.
                byte push_pull_index = (byte)(IdOfItem - ItemId.SPEC_HECETA_FAN_1_DUTY_CYCLE);

                byte fan_controller_off_mode_mask;
                byte fan_controller_off_mode_force;
                byte fan_controller_off_mode;

                switch (push_pull_index)
                {
                    case 1:
                        fan_controller_off_mode_mask = 0x20;
                        fan_controller_off_mode_force = 0x20;
                        fan_controller_off_mode = (byte)((byte)hardwareData & fan_controller_off_mode_mask);
                        break;
                    case 2:
                        fan_controller_off_mode_mask = 0x40;
                        fan_controller_off_mode_force = 0x40;
                        fan_controller_off_mode = (byte)((byte)hardwareData & fan_controller_off_mode_mask);
                        break;
                    case 3:
                        fan_controller_off_mode_mask = 0x80;
                        fan_controller_off_mode_force = 0x80;
                        fan_controller_off_mode = (byte)((byte)hardwareData & fan_controller_off_mode_mask);
                        break;
                    default:
                        throw new Exception("Heceta only supports Duty Cycle Off values associated with Fan Controllers 1, 2, & 3");
                }

                // The decoding mirrors GetApplyMessage. If the controller's bit is set the result
                // is false, and if it is clear the result is true.
                if (fan_controller_off_mode == fan_controller_off_mode_force) retVal = false;
                else if (fan_controller_off_mode == 0) retVal = true;
                else throw new Exception("Unexpected value found in the MinOffMode Heceta setting.");
            }
            else
            {
                throw new Exception("Unhandled ItemId: " + IdOfItem.ToString());
            }

            return retVal;
        }

        /// <summary>
        /// The clone runs the constructor again, so it repeats the AllowedOffModes lookup and the
        /// id check, and shares both usage arrays with the original.
        /// </summary>
        public override object Clone()
        {
            HecetaDutyCycleOffSetting clone;
            clone = new HecetaDutyCycleOffSetting(IdOfItem, IsValueWritable, IsRebootRequired,
                                                    m_TempUsages, m_FanUsages);
            return clone;
        }
    }
}
