// Stand-in for SmbusAccessLib.SmbusControlClass (COM interop, Intel SMBus access library): byte, word and block
// transactions with the devices on the simulated SMBus (stubs/platform.xml, <smbus>): the two DDR3 DIMMs'
// SPD EEPROMs (0x50, 0x51) and their thermal sensors (0x18, 0x19). 7-bit addresses. Writes persist in memory
// for the life of the process. Read-modify-writes replace the AND-mask bits with the OR-mask bits.
using System;
using HardwareInterop;

namespace SmbusAccessLib
{
    public class SmbusControlClass : ISmbusControl
    {
        /// <summary>Block read: the device's block byte count, then that many bytes from the command offset.</summary>
        public void BlockRead(byte SmbusAddress, byte SmbusCommand, out byte ByteCount, out Array Values)
        {
            SmbusSegment bus = SmbusSegment.Instance;
            lock (bus.Sync)
            {
                SmbusDevice device = bus.Device(SmbusAddress);
                var block = new byte[device.BlockCount];
                for (int i = 0; i < block.Length; i++)
                    block[i] = device.ReadByte((byte)(SmbusCommand + i));
                ByteCount = device.BlockCount;
                Values = block;
            }
        }

        /// <summary>Reads the block, changes the bytes at the given block indexes, writes the block back.</summary>
        public void BlockReadModifyWrite(byte SmbusAddress, byte SmbusCommand, Array BufferIndex, Array AndMask, Array OrMask)
        {
            SmbusSegment bus = SmbusSegment.Instance;
            lock (bus.Sync)
            {
                SmbusDevice device = bus.Device(SmbusAddress);
                for (int i = 0; i < BufferIndex.Length; i++)
                {
                    int index = Convert.ToInt32(BufferIndex.GetValue(i));
                    if (index < 0 || index >= device.BlockCount)
                        throw PlatformFile.Fault("Block index {0} is outside the {1}-byte block of SMBus device 0x{2:X2}", index, device.BlockCount, SmbusAddress);
                    byte command = (byte)(SmbusCommand + index);
                    byte and = Convert.ToByte(AndMask.GetValue(i));
                    byte or = Convert.ToByte(OrMask.GetValue(i));
                    device.WriteByte(command, (byte)((device.ReadByte(command) & ~and) | or));
                }
            }
        }

        public void ByteRead(byte SmbusAddress, byte SmbusCommand, out byte Value)
        {
            SmbusSegment bus = SmbusSegment.Instance;
            lock (bus.Sync)
            {
                Value = bus.Device(SmbusAddress).ReadByte(SmbusCommand);
            }
        }

        public void ByteReadModifyWrite(byte SmbusAddress, byte SmbusCommand, byte AndMask, byte OrMask)
        {
            SmbusSegment bus = SmbusSegment.Instance;
            lock (bus.Sync)
            {
                SmbusDevice device = bus.Device(SmbusAddress);
                device.WriteByte(SmbusCommand, (byte)((device.ReadByte(SmbusCommand) & ~AndMask) | OrMask));
            }
        }

        public void WordRead(byte SmbusAddress, byte SmbusCommand, out ushort Value)
        {
            SmbusSegment bus = SmbusSegment.Instance;
            lock (bus.Sync)
            {
                Value = bus.Device(SmbusAddress).ReadWord(SmbusCommand);
            }
        }

        public void WordReadModifyWrite(byte SmbusAddress, byte SmbusCommand, ushort AndMask, ushort OrMask)
        {
            SmbusSegment bus = SmbusSegment.Instance;
            lock (bus.Sync)
            {
                SmbusDevice device = bus.Device(SmbusAddress);
                device.WriteWord(SmbusCommand, (ushort)((device.ReadWord(SmbusCommand) & ~AndMask) | OrMask));
            }
        }
    }
}
