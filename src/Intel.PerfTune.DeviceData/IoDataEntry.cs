using System;

namespace Intel.PerfTune.DeviceData
{
    /// <summary>
    /// One I/O register field of a setting: the register's offset from the device's base address (or its index
    /// for an index/data port pair), the mask of the field's bits and the field's bits for the setting.
    /// </summary>
    /// <typeparam name="S">register width: byte, ushort or uint</typeparam>
    public class IoDataEntry<S>
    {
        public uint address;
        /// <summary>
        /// andMask selects the field's bits in the register; orMask holds the bits written to that
        /// field for the setting.
        /// </summary>
        public S andMask;
        public S orMask;

        public IoDataEntry(uint address, S andMask, S orMask)
        {
            this.address = address;
            this.andMask = andMask;
            this.orMask = orMask;
        }
    }
}
