using System;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.HardwareAbstraction;

namespace Intel.PerfTune.DeviceData
{
    /// <summary>
    /// Settings item that reads/writes byte registers of an SMBus device.
    /// </summary>
    /// <typeparam name="T">setting value type</typeparam>
    public class SmbusByteItemData<T> : SmbusItemData<byte, T> where T : struct, IComparable
    {
        /// <summary>
        /// Construct an SmbusByteItemData instance that will use SMBus byte messages to manipulate a hardware settting.
        /// </summary>
        /// <param name="idOfItem">Item id for this item</param>
        /// <param name="valueWritable">Get/Set</param>
        /// <param name="rebootRequired">Hardware device setting does not go into effect until next restart</param>
        /// <param name="mode">fixed, range, enumeration</param>
        public SmbusByteItemData(ItemId idOfItem, bool valueWritable, bool rebootRequired, SettingModes mode)
            : base(idOfItem, valueWritable, rebootRequired, mode)
        {
        }

        /// <summary>
        /// Reads one byte register at m_SmbusAddress; the command byte selects the register.
        /// </summary>
        protected override IHardwareCommandMessage _GetReadMessage(byte smbusCommand, HardwareCommandResponse hwResponse, object exceptionContext)
        {
            return new SmbusByteReadCommandMessage(m_SmbusAddress, smbusCommand, hwResponse, exceptionContext);
        }

        /// <summary>
        /// The setting's command, AND mask and OR mask go into a single read-modify-write message
        /// at this item's address.
        /// </summary>
        protected override IHardwareCommandMessage _GetReadModifyWriteMessage(SmbusSetting<byte> setting, HardwareCommandResponse hwResponse, object exceptionContext)
        {
            return new SmbusByteReadModifyWriteCommandMessage(m_SmbusAddress, setting.smbusCommand, setting.andMask, setting.orMask, hwResponse, exceptionContext);
        }

        /// <summary>
        /// Make a SmbusByteItemData clone.
        /// </summary>
        /// <returns>copy of item data</returns>
        public override object Clone()
        {
            // The clone carries the id, writability, reboot flag and mode only.
            return new SmbusByteItemData<T>(this.IdOfItem, this.IsValueWritable, this.IsRebootRequired, this.Mode);
        }
    }
}
