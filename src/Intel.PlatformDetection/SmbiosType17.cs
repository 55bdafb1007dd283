using System;
using System.Collections;

namespace Intel.PlatformDetection
{
	/// <summary>
	/// Memory type : classification of memory device
	/// </summary>
	public enum MemoryDeviceType : byte
	{
		/// <summary>
		/// Other
		/// </summary>
		OTHER           = 0x01,

		/// <summary>
		/// Unknown
		/// </summary>
		UNKNOWN         = 0x02,

		/// <summary>
		/// DRAM
		/// </summary>
		DRAM            = 0x03,

		/// <summary>
		/// EDRAM
		/// </summary>
		EDRAM           = 0x04,

		/// <summary>
		/// VRAM
		/// </summary>
		VRAM            = 0x05,

		/// <summary>
		/// SRAM
		/// </summary>
		SRAM            = 0x06,

		/// <summary>
		/// RAM
		/// </summary>
		RAM             = 0x07,

		/// <summary>
		/// ROM	
		/// </summary>
		ROM             = 0x08,

		/// <summary>
		/// FLASH
		/// </summary>
		FLASH           = 0x09,

		/// <summary>
		/// EEPROM
		/// </summary>
		EEPROM          = 0X0A,

		/// <summary>
		/// FEPROM
		/// </summary>
		FEPROM          = 0X0b,

		/// <summary>
		/// EPROM 
		/// </summary>
		EPROM			= 0X0C,

		/// <summary>
		/// CDRAM
		/// </summary>
		CDRAM			= 0X0D,

		/// <summary>
		/// 3 Dram
		/// </summary>
		THREE_DRAM		= 0x0E,

		/// <summary>
		/// Sdram
		/// </summary>
		SDRAM           = 0X0F,

		/// <summary>
		/// SGRAM
		/// </summary>
		SGRAM           = 0x10,

		/// <summary>
		/// RDRAM
		/// </summary>
		RDRAM           = 0x11,

		/// <summary>
		/// DDR
		/// </summary>
		DDR           = 0x12,

		/// <summary>
		/// DDR2
		/// </summary>
		DDR2            = 0x13,

		/// <summary>
		/// DDR2_FB_DINM
		/// </summary>
		DDR2_FB_DIMM    = 0x14,

		/// <summary>
		/// DDR3
		/// </summary>
		DDR3			= 0x18
	}; //End of MemoryDeviceType enum

	/// <summary>
	/// Memory Form Factor
	/// </summary>
	public enum MemoryFormFactor : byte
	{
		/// <summary>
		/// Other
		/// </summary>
		OTHER			= 0x1,

		/// <summary>
		/// Unknown
		/// </summary>
		UNKNOWN			= 0x2,

		/// <summary>
		/// Simm
		/// </summary>
		SIMM			= 0X3,

		/// <summary>
		///  Sip
		/// </summary>
		SIP				= 0X4,

		/// <summary>
		/// Chip
		/// </summary>
		CHIP			= 0x5,

		/// <summary>
		/// Dip
		/// </summary>
		DIP				= 0x6,

		/// <summary>
		/// Zip
		/// </summary>
		ZIP				= 0x7,

		/// <summary>
		/// Proprietary Card
		/// </summary>
		PROPRIETARY_CARD = 0x8,

		/// <summary>
		/// Dimm
		/// </summary>
		DIMM			= 0x9,

		/// <summary>
		/// Tsop
		/// </summary>
		TSOP			= 0xA,

		/// <summary>
		/// Row of Chips
		/// </summary>
		ROW_OF_CHIPS	= 0xB,
			
		/// <summary>
		/// Rimm
		/// </summary>
		RIMM			= 0xC,

		/// <summary>
		/// Sodimm
		/// </summary>
		SODIMM			= 0xD,

		/// <summary>
		/// Srimm
		/// </summary>
		SRIMM			= 0xE,

		/// <summary>
		/// Fbdimm
		/// </summary>
		FBDIMM			= 0xF
	} //End of MemoryFormFactor enum

	/// <summary>
	/// Type Detail
	/// </summary>
	public struct MemoryTypeDetail 
	{
		/// <summary>
		/// Reserved
		/// </summary>
		public bool Reserved      ;

		/// <summary>
		/// Other
		/// </summary>
		public bool Other         ;
		/// <summary>
		/// The fields map to bits of the type detail word. Reserved covers bits 0, 13, 14 and 15,
		/// Other is bit 1, and Unknown through NonVolatile are bits 2 to 12 in declaration order.
		/// </summary>
		public bool Unknown       ;
		public bool FastPaged     ;
		public bool StaticColumn  ;
		public bool PseudoStatic  ;
		public bool RAMBUS        ;
		public bool Synchronous   ;
		public bool CMOS          ;
		public bool EDO           ;
		public bool WindowDRAM    ;
		public bool CacheDRAM     ;
		public bool NonVolatile   ;
	} //End of MemoryTypeDetail struct


	/// <summary>
	/// Type 17 : Memory Device : Defines the attributes of a single memory device 
	/// </summary>
	public class SmbiosType17 : SmbiosTypeData, ISmbiosTypeData
	{

		/// <summary>
		/// Index of offset for each fileds in smbios type 17 structure
		/// </summary>
		private enum Index
		{
			/// <summary>
			/// Physical memory array handle
			/// </summary>
			PHYSICAL_MEMORY_ARRAY_HANDLE = 0x04,

			/// <summary>
			/// Handle of memory error info, absent or FFFEh = no error info provided
			/// </summary>
			MEMORY_ERROR_INFO_HANDLE = 0x06,

			/// <summary>
			/// Total width, in bits, of this memory device (including any check or error-correcion bits)
			/// </summary>
			TOTAL_WIDTH = 0x08,

			/// <summary>
			/// Total width, in bits, of this memory device without parity bit
			/// </summary>
			DATA_WIDTH = 0x0A,

			/// <summary>
			/// Size
			/// </summary>
			SIZE = 0x0C,

			/// <summary>
			/// Form Factor
			/// </summary>
			FORM_FACTOR = 0x0E,

			/// <summary>
			/// Device Set
			/// </summary>
			DEVICE_SET = 0x0F,

			/// <summary>
			/// Device locator
			/// </summary>
			DEVICE_LOCATOR = 0x10,

			/// <summary>
			/// Bank Locator
			/// </summary>
			BANK_LOCATOR = 0x11,

			/// <summary>
			/// Memory Type
			/// </summary>
			MEMORY_TYPE = 0x12,

			/// <summary>
			/// Type Detail
			/// </summary>
			TYPE_DETAIL = 0x13,

			/// <summary>
			/// Speed
			/// </summary>
			SPEED = 0x15,

			/// <summary>
			/// Manufacturer
			/// </summary>
			MANUFACTURER = 0x17,

			/// <summary>
			/// Serial number
			/// </summary>
			SERIALNUMBER = 0x18,

			/// <summary>
			/// Asset tag
			/// </summary>
			ASSET_TAG = 0x19,

			/// <summary>
			/// Part number
			/// </summary>
			PART_NUMBER = 0x1A,

			/// <summary>
			/// Attributes
			/// </summary>
			ATTRIBUTES = 0x1B
		}

		/// <summary>
		/// Const 
		/// </summary>
		private const byte NUMBER_OF_DIGITS_IN_WORD = 16;

		/// <summary>
		/// All fields are filled once by the constructor and have no setters.
		/// </summary>
		private ushort m_PhysicalMemoryArrayHandle;
		private ushort m_MemoryErrorInfoHandle;
		private ushort m_TotalWidth;
		private ushort m_DataWidth;
		private ushort m_Size;
		private MemoryFormFactor m_FormFactor;
		private byte m_DeviceSet;
		private string m_DeviceLocator;
		private string m_BankLocator;
		private MemoryDeviceType m_MemoryType;
		private MemoryTypeDetail m_TypeDetail;
		private ushort m_Speed;
		private string m_Manufacturer;
		private string m_SerialNumber;
		private string m_AssetTag;
		private string m_PartNumber;
		private byte m_Attributes;
		
		/// <summary>
		/// Get Physical Memory Array handle
		/// </summary>
		public ushort PhysicalMemoryArrayHandle
        {
			get { return m_PhysicalMemoryArrayHandle; }
		}
		
		/// <summary>
		/// Get Memory Error Info handle
		/// </summary>
		public ushort MemoryErrorInfoHandle
        {
			// This returns the raw word; special values such as 0xFFFE are passed through
			// unchanged.
			get { return m_MemoryErrorInfoHandle; }
		}
		
		/// <summary>
		/// Get Total Width
		/// </summary>
		public ushort TotalWidth
        {
			get { return m_TotalWidth; }
		}
		
		/// <summary>
		/// Get Data width
		/// </summary>
		public ushort DataWidth
        {
			get { return m_DataWidth; }
		}
		
		/// <summary>
		/// Get Memory size
		/// </summary>
		public ushort Size
        {
			get { return m_Size; }
		}
		
		/// <summary>
		/// Get Form Factor
		/// </summary>
		public MemoryFormFactor FormFactor
        {
			get { return m_FormFactor; }
		}
		
		/// <summary>
		/// Get Device set ; 0 : means There's no set
		/// </summary>
		public byte DeviceSet
        {
			get { return m_DeviceSet; }
		}
		
		/// <summary>
		/// Get DeviceLocator name string
		/// </summary>
		public string DeviceLocator
        {
			get { return m_DeviceLocator; }
		}
		
		/// <summary>
		/// Get BankLocator name string 
		/// </summary>
		public string BankLocator
        {
			get { return m_BankLocator; }
		}
		
		/// <summary>
		/// Get Memory Type
		/// </summary>
		public MemoryDeviceType MemoryType
        {
			get { return m_MemoryType; }
		}
		
		/// <summary>
		/// Get Memory Type Detail
		/// </summary>
		public MemoryTypeDetail TypeDetail 
        {
			get { return m_TypeDetail; }
		}
		
		/// <summary>
		/// Get speed of this memory device (ns) ,0000h = unknown
		/// </summary>
		public ushort Speed
        {
			get { return m_Speed; }
		}
		
		/// <summary>
		/// Get Manufacturer's name string
		/// </summary>
		public string Manufacturer
        {
			get { return m_Manufacturer; }
		}
		
		/// <summary>
		/// Get Serial number string
		/// </summary>
		public string SerialNumber
        {
			get { return m_SerialNumber; }
		}
		
		/// <summary>
		/// Get Asset tag string
		/// </summary>
		public string AssetTag
        {
			get { return m_AssetTag; }
		}
		
		/// <summary>
		/// Get Part number name string
		/// </summary>
		public string PartNumber
        {
			get { return m_PartNumber; }
		}
		
		/// <summary>
		/// Get attributes of this memory device
		/// 0 : Rank information unknown
		/// n : Rank = n
		/// </summary>
		public byte Attributes
        {
			// This returns the whole attributes byte, not just a masked rank field.
			get { return m_Attributes; }
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="type">SMBIOS structure type</param>
		/// <param name="length">Length </param>
		/// <param name="handle">Handle</param>
		/// <param name="smbiosStructureData">Additional structure data in raw byte format</param>
		public SmbiosType17(byte type, byte length, ushort handle, byte[] smbiosStructureData ) 
			:base(type,length,handle,smbiosStructureData)
		{			
			// All offsets are absolute within the raw array, up to ATTRIBUTES at 0x1B. A structure
			// shorter than 28 bytes makes these reads throw. Bytes not listed in the enums still
			// cast, and give unnamed values.
			m_FormFactor = (MemoryFormFactor)(m_smbiosStructureInfo[(int)(Index.FORM_FACTOR)]);
			
			//2.7 change : Memory type was ushort type but should be byte type.
			m_MemoryType = (MemoryDeviceType)(m_smbiosStructureInfo[(int)(Index.MEMORY_TYPE)]);

			// The handles are read as 16-bit words at their offsets, in host byte order like the
			// header handle.
			m_PhysicalMemoryArrayHandle =
				BitConverter.ToUInt16(m_smbiosStructureInfo, (int)(Index.PHYSICAL_MEMORY_ARRAY_HANDLE));
			m_MemoryErrorInfoHandle =
				BitConverter.ToUInt16(m_smbiosStructureInfo, (int)(Index.MEMORY_ERROR_INFO_HANDLE));
			m_TotalWidth =
				BitConverter.ToUInt16(m_smbiosStructureInfo, (int)(Index.TOTAL_WIDTH));
			m_DataWidth =
				BitConverter.ToUInt16(m_smbiosStructureInfo, (int)(Index.DATA_WIDTH));
			m_Size =
				BitConverter.ToUInt16(m_smbiosStructureInfo, (int)(Index.SIZE)); 
			// 0xFFFF is reported as 0, so callers cannot tell it apart from a raw size of 0.
			if(m_Size == 0xFFFF) m_Size = 0;
			m_Speed =
				BitConverter.ToUInt16(m_smbiosStructureInfo, (int)(Index.SPEED));
			m_DeviceSet = m_smbiosStructureInfo[(int)Index.DEVICE_SET];
			m_TypeDetail = _GetMemoryTypeDetail();
			m_Attributes = m_smbiosStructureInfo[(int)(Index.ATTRIBUTES)];
			// These offsets hold 1-based string numbers into the string set. Number 0, or a string
			// with no text, gives string.Empty.
			m_DeviceLocator = _GetDataString((int)(Index.DEVICE_LOCATOR));
			m_BankLocator = _GetDataString((int)(Index.BANK_LOCATOR));
			m_Manufacturer= _GetDataString((int)(Index.MANUFACTURER));
			m_SerialNumber = _GetDataString((int)(Index.SERIALNUMBER));
			m_AssetTag = _GetDataString((int)(Index.ASSET_TAG));
			m_PartNumber = _GetDataString((int)(Index.PART_NUMBER));
		}

		/// <summary>
		/// Internal method to initialize and get memory type detail
		/// </summary>
		protected MemoryTypeDetail _GetMemoryTypeDetail()
		{
			// The two bytes at TYPE_DETAIL form one 16-bit word. BitArray index 0 is the low bit
			// of the first byte and index 8 the low bit of the second. For example, bytes 0x80
			// 0x20 set bit 7 (Synchronous) and bit 13 (Reserved).
			MemoryTypeDetail tempMemTypeDetail;
            tempMemTypeDetail = new MemoryTypeDetail();
			byte[] byteArr = new byte[] {
								m_smbiosStructureInfo[(int)Index.TYPE_DETAIL], 
								m_smbiosStructureInfo[(int)Index.TYPE_DETAIL + 1] };
			
			BitArray bitArr = new BitArray(byteArr);
			tempMemTypeDetail.Reserved = false;
			tempMemTypeDetail.Other = false;
			tempMemTypeDetail.Unknown = false;
			tempMemTypeDetail.FastPaged = false;
			tempMemTypeDetail.StaticColumn = false;
			tempMemTypeDetail.PseudoStatic = false;
			tempMemTypeDetail.RAMBUS = false;
			tempMemTypeDetail.Synchronous = false;
			tempMemTypeDetail.CMOS = false;
			tempMemTypeDetail.EDO = false;
			tempMemTypeDetail.WindowDRAM = false;
			tempMemTypeDetail.CacheDRAM = false;
			tempMemTypeDetail.NonVolatile = false;
			

			// bitArr always holds 16 bits, one per bit of the two-byte word.
			for(int i=0;i<bitArr.Length;i++)
			{
				if(bitArr[i])
				{
					
					//Reserved
					switch(i)
					{
						case 0:
						case 13:
						case 14:
						case 15:
							tempMemTypeDetail.Reserved = true;
							// A reserved bit only sets Reserved and skips the per-field checks
							// below.
							continue;
					}

					if(i == 1)
						tempMemTypeDetail.Other = true;
					else if(i == 2)
						tempMemTypeDetail.Unknown = true;
					else if(i == 3)
						tempMemTypeDetail.FastPaged = true;
					else if(i == 4)
						tempMemTypeDetail.StaticColumn = true;
					else if(i == 5)
						tempMemTypeDetail.PseudoStatic = true;
					else if(i == 6)
						tempMemTypeDetail.RAMBUS = true;
					else if(i == 7)
						tempMemTypeDetail.Synchronous = true;
					else if(i == 8)
						tempMemTypeDetail.CMOS = true;
					else if(i == 9)
						tempMemTypeDetail.EDO = true;
					else if(i == 10)
						tempMemTypeDetail.WindowDRAM = true;
					else if(i == 11)
						tempMemTypeDetail.CacheDRAM = true;
					else if(i == 12)
						tempMemTypeDetail.NonVolatile = true;
				}//End of if(bitArr[i])
			}//End of for loop
			return tempMemTypeDetail;	
		}
	}//End of SmbiosType17 class
}//End of namespace Intel.PlatformDetection
