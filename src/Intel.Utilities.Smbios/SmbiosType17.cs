using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;

namespace Intel.Utilities.Smbios
{
    /// <summary>
    /// Summarizes memory device attributes
    /// </summary>
    public class SmbiosType17 : SmbiosTypeData, ISmbiosTypeData
    {
        /// <summary>
        /// Offsets follow the SMBIOS type 17 layout, which counts the 4-byte header (type, length,
        /// handle); hence the first field is at 4. `new` hides the base class Index.
        /// </summary>
        private new enum Index                  // indicies into the defined data portion of the SMBIOS memory device structure
        {
            PHYSICAL_MEMORY_ARRAY_HANDLE = 4,   // 16-bit - array handle of physical memory device
            MEMORY_ERROR_INFO_HANDLE = 6,       // 16-bit - handle of error information
            TOTAL_WIDTH = 8,                    // 16-bit - total width of memory array
            DATA_WIDTH = 10,                    // 16-bit - data bus width of DIMM
            SIZE = 12,                          // 16-bit - sizeo of memory array
            FORM_FACTOR = 14,                   // byte - form factor of DIMM
            DEVICE_SET = 15,                    // 1 byte - number of memory modules that make up a memory bank
            DEVICE_LOCATOR = 16,                // byte - memory device string number
            BANK_LOCATOR = 17,                  // byte - memory bank string number
            MEMORY_TYPE = 18,                   // byte - type of memory device
            TYPE_DETAIL = 19,                   // 16-bit - details of memory information
            SPEED = 21,                         // 16-bit MHz - maximum capable speed of device
            MANUFACTURER = 23,                  // byte - manufacturer string number
            SERIALNUMBER = 24,                  // byte - manufacturer specific string number
            ASSET_TAG = 25,                     // byte - asset tag string number
            PART_NUMBER = 26,                   // byte - manufacturer specific string number
            ATTRIBUTES = 27,                    // byte - undefined except for bits 3:0 (rank) and 0xF0 which are reserved
        }

        private const byte NUMBER_OF_DIGITS_IN_WORD = 16;

        // individual data items
        private ushort m_PhysicalMemoryArrayHandle;	// used to map the formation of multi rank DIMM
        private ushort m_MemoryErrorInfoHandle;	// may refer to an SMBIOS type 18 structure
        private ushort m_TotalWidth;     // bits - including error correction bits if present
        private ushort m_DataWidth;       // bits - not including error correction bits
        private ushort m_Size;           // bytes - 0 if size unknown
        private MemoryFormFactor m_FormFactor;
        private byte m_DeviceSet;    // if more than one device should comprise a 
        //      single memory bank otherwise 0. e.g. 9 for an inline 9 bit width module.
        private string m_DeviceLocator;  // string identifying the physically-labeled socket or board position
        private string m_BankLocator;    // string identifying the physically-labeled bank
        private MemoryDeviceType m_MemoryType;
        private MemoryTypeDetail m_TypeDetail;
        private ushort m_Speed;
        private string m_Manufacturer;   // string identifying the manufacturer concatenated to the serial number, part number and rank
        private string m_SerialNumber;   // string identifying the DIMM concatenated to the manufacturer, part number and rank
        private string m_AssetTag;       // string containing the specified asset tag concatenated to the manufacturer, part number and rank
        private string m_PartNumber;     // string identifying the manufacturer concatenated to the serial number, asset tag and rank
        private byte m_Attributes;      // bits 3:0 xF - device rank, rank 1 or 2, 0 if unknown, bits 7:4 reserved must be 0

        /// <summary>
        /// Every field is read here, up to offset 27 (Attributes). Structure data shorter than 28
        /// bytes makes indexing or BitConverter throw.
        /// </summary>
        public SmbiosType17(byte type, byte length, ushort handle, byte[] smbiosStructureData)
            : base(type, length, handle, smbiosStructureData)
        {
            // Enum casts do not validate; an unlisted code stays as its raw number.
            m_FormFactor = (MemoryFormFactor)m_smbiosStructureInfo[(int)Index.FORM_FACTOR];
            m_MemoryType = (MemoryDeviceType)m_smbiosStructureInfo[(int)Index.MEMORY_TYPE];
            // BitConverter uses host byte order, while SMBIOS words are little-endian, so these
            // reads are correct on little-endian hosts.
            m_PhysicalMemoryArrayHandle = BitConverter.ToUInt16(m_smbiosStructureInfo, (int)Index.PHYSICAL_MEMORY_ARRAY_HANDLE);
            m_MemoryErrorInfoHandle = BitConverter.ToUInt16(m_smbiosStructureInfo, (int)Index.MEMORY_ERROR_INFO_HANDLE);
            m_TotalWidth = BitConverter.ToUInt16(m_smbiosStructureInfo, (int)Index.TOTAL_WIDTH);
            m_DataWidth = BitConverter.ToUInt16(m_smbiosStructureInfo, (int)Index.DATA_WIDTH);
            m_Size = BitConverter.ToUInt16(m_smbiosStructureInfo, (int)Index.SIZE);
            if (m_Size == 0xffff)
                m_Size = 0; // 0xFFFF is a flag indicating that 32-bit extended size is defined - current data model is 16-bit so use 0
            m_Speed = BitConverter.ToUInt16(m_smbiosStructureInfo, (int)Index.SPEED);
            m_DeviceSet = m_smbiosStructureInfo[(int)Index.DEVICE_SET];
            // Reads m_smbiosStructureInfo, which the base constructor has already set.
            m_TypeDetail = _GetMemoryTypeDetail();
            m_Attributes = m_smbiosStructureInfo[(int)Index.ATTRIBUTES];

            // now get the text fields
            m_DeviceLocator = _GetDataString((int)Index.DEVICE_LOCATOR);
            m_BankLocator = _GetDataString((int)Index.BANK_LOCATOR);
            m_Manufacturer = _GetDataString((int)Index.MANUFACTURER);
            m_SerialNumber = _GetDataString((int)Index.SERIALNUMBER);
            m_AssetTag = _GetDataString((int)Index.ASSET_TAG);
            m_PartNumber = _GetDataString((int)Index.PART_NUMBER);
        }

        public ushort PhysicalMemoryArrayHandle
        {
            get { return m_PhysicalMemoryArrayHandle; }
        }
        public ushort MemoryErrorInfoHandle
        {
            get { return m_MemoryErrorInfoHandle; }
        }
        public ushort TotalWidth
        {
            get { return m_TotalWidth; }
        }
        public ushort DataWidth
        {
            get { return m_DataWidth; }
        }
        /// <summary>
        /// 0 also when the raw value was 0xFFFF, since the extended size is not read.
        /// </summary>
        public ushort Size
        {
            get { return m_Size; }
        }
        public MemoryFormFactor FormFactor
        {
            get { return m_FormFactor; }
        }
        public byte DeviceSet
        {
            get { return m_DeviceSet; }
        }
        public string DeviceLocator
        {
            get { return m_DeviceLocator; }
        }
        public string BankLocator
        {
            get { return m_BankLocator; }
        }
        public MemoryDeviceType MemoryType
        {
            get { return m_MemoryType; }
        }
        public MemoryTypeDetail TypeDetail
        {
            get { return m_TypeDetail; }
        }
        public ushort Speed
        {
            get { return m_Speed; }
        }
        public string Manufacturer
        {
            get { return m_Manufacturer; }
        }
        public string SerialNumber
        {
            get { return m_SerialNumber; }
        }
        public string AssetTag
        {
            get { return m_AssetTag; }
        }
        public string PartNumber
        {
            get { return m_PartNumber; }
        }
        public byte Attributes
        {
            get { return m_Attributes; }
        }

        /// <summary>
        /// This function returns the memory type details
        /// </summary>
        /// <returns>
        /// a MemoryTypeDetail specifying the memory device type details
        /// </returns>
        protected MemoryTypeDetail _GetMemoryTypeDetail()
        {
            MemoryTypeDetail memoryTypeDetail = new MemoryTypeDetail();

            // BitArray takes the low bit of each byte first, so index i is bit i of the
            // little-endian word. For example, bytes 0x80, 0x00 set index 7, which is Synchronous.
            byte[] bytes = { m_smbiosStructureInfo[(int)Index.TYPE_DETAIL], m_smbiosStructureInfo[(int)Index.TYPE_DETAIL + 1] };
            BitArray memoryTypeDetailArray = new BitArray(bytes);
   
            // initialize all flags off - only turn on if specified
            memoryTypeDetail.Reserved = false;
            memoryTypeDetail.Other = false;
            memoryTypeDetail.Unknown = false;
            memoryTypeDetail.FastPaged = false;
            memoryTypeDetail.StaticColumn = false;
            memoryTypeDetail.PseudoStatic = false;
            memoryTypeDetail.RAMBUS = false;
            memoryTypeDetail.Synchronous = false;
            memoryTypeDetail.CMOS = false;
            memoryTypeDetail.EDO = false;
            memoryTypeDetail.WindowDRAM = false;
            memoryTypeDetail.CacheDRAM = false;
            memoryTypeDetail.NonVolatile = false;

            // Always 16 entries, because two bytes were given.
            for (int i = 0; i < memoryTypeDetailArray.Length; i++)
            {
                if (memoryTypeDetailArray[i])
                {
                    // bits 0, 13, 14 and 15 are reserved, only set flag when they are on
                    if ((i == 0) || (i == 13) || (i == 14) || (i == 15))
                        memoryTypeDetail.Reserved = true;
                    else
                    {
                        // Bits 1 to 12 map in order onto the fields declared in MemoryTypeDetail.
                        if (i == 1)
                            memoryTypeDetail.Other = true;
                        else if (i == 2)
                            memoryTypeDetail.Unknown = true;
                        else if (i == 3)
                            memoryTypeDetail.FastPaged = true;
                        else if (i == 4)
                            memoryTypeDetail.StaticColumn = true;
                        else if (i == 5)
                            memoryTypeDetail.PseudoStatic = true;
                        else if (i == 6)
                            memoryTypeDetail.RAMBUS = true;
                        else if (i == 7)
                            memoryTypeDetail.Synchronous = true;
                        else if (i == 8)
                            memoryTypeDetail.CMOS = true;
                        else if (i == 9)
                            memoryTypeDetail.EDO = true;
                        else if (i == 10)
                            memoryTypeDetail.WindowDRAM = true;
                        else if (i == 11)
                            memoryTypeDetail.CacheDRAM = true;
                        else if (i == 12)
                            memoryTypeDetail.NonVolatile = true;
                    }
                }
            }
            // Several flags can be true together; all false means the word was zero.
            return memoryTypeDetail;
        }
    }
}
