// Stand-in for the SmbusAccessLib.ISmbusControl COM interface (Intel SMBus access library): SMBus transactions
// on the simulated machine's SMBus (stubs/platform.xml, <smbus>).
using System;

namespace SmbusAccessLib
{
    public interface ISmbusControl
    {
        void BlockRead(byte SmbusAddress, byte SmbusCommand, out byte ByteCount, out Array Values);

        void BlockReadModifyWrite(byte SmbusAddress, byte SmbusCommand, Array BufferIndex, Array AndMask, Array OrMask);

        void ByteRead(byte SmbusAddress, byte SmbusCommand, out byte Value);

        void ByteReadModifyWrite(byte SmbusAddress, byte SmbusCommand, byte AndMask, byte OrMask);

        void WordRead(byte SmbusAddress, byte SmbusCommand, out ushort Value);

        void WordReadModifyWrite(byte SmbusAddress, byte SmbusCommand, ushort AndMask, ushort OrMask);
    }
}
