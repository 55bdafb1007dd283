/*
 * Decodes an SMBIOS type 0 structure in its constructor. The vendor, version and release date are
 * resolved as strings through the base string lookup, and the address segment and ROM size are
 * read from fixed offsets.
 */
using System;

namespace Intel.Utilities.Smbios
{
    public class SmbiosType0 : SmbiosTypeData, ISmbiosTypeData
    {
        /// <summary>
        /// Byte offsets into the formatted area; the string fields hold 1-based string numbers, not
        /// the text itself.
        /// </summary>
        private enum Index
        {
            VENDOR = 4,
            BIOS_VERSION = 5,
            BIOS_STARTING_ADDRESS_SEGMENT = 6,
            BIOS_RELEASE_DATE = 8,
            BIOS_ROM_SIZE = 9,
            BIOS_CHARACTERISTICS = 10,
            BIOS_CHARACTERISTICS_EXT = 18,
            BIOS_MAJOR_RELEASE = 20,
            BIOS_MINOR_RELEASE = 21,
            EMBEDDED_CONTROLLER_FIRMWARE_MAJOR_RELEASE = 22,
            EMBEDDED_CONTROLLER_FIRMWARE_MINOR_RELEASE = 23
        }

        public string BiosVendor
        {
            get { return this.m_BiosVendor; }
        }
        private string m_BiosVendor;

        public string BiosVersion
        {
            get { return this.m_BiosVersion; }
        }
        private string m_BiosVersion;

        public ushort StartingAddressSegment
        {
            get { return this.m_StartingAddressSegment; }
        }
        private ushort m_StartingAddressSegment;
        
        public string BiosReleaseDate
        {
            get { return this.m_BiosReleaseDate; }
        }
        private string m_BiosReleaseDate;

        /// <summary>
        /// Size in Bytes
        /// </summary>
        public uint Size
        {
            get { return this.m_Size; }
        }
        private uint m_Size;

        public SmbiosType0(byte type, byte length, ushort handle, byte[] smbiosStructureData) : base(type, length, handle, smbiosStructureData) 
        {
            m_BiosVendor = this._GetDataString((int)Index.VENDOR);
            m_BiosVersion = this._GetDataString((int)Index.BIOS_VERSION);
            // Reads the two bytes at offsets 6 and 7 in the machine's byte order.
            m_StartingAddressSegment = BitConverter.ToUInt16(this.m_smbiosStructureInfo, (int)Index.BIOS_STARTING_ADDRESS_SEGMENT);
            m_BiosReleaseDate = this._GetDataString((int)Index.BIOS_RELEASE_DATE);
            // Turns the ROM size byte n into (n + 1) * 64, so a stored 15 gives 1024; any byte
            // value fits in a uint.
            m_Size = (this.m_smbiosStructureInfo[(int)Index.BIOS_ROM_SIZE] + 1u) * 64;
        }
    }
}
