using System;

namespace Intel.PlatformDetection
{
	/// <summary>
	/// SmbiosType0 class
	/// </summary>
    public class SmbiosType0 : SmbiosTypeData, ISmbiosTypeData
    {
  
		/// <summary>
		/// Index of offset for each fileds in smbios type 0 structure
		/// </summary>
        private enum Index         
        {
			/// <summary>
			/// BIOS Vendor's Name
			/// </summary>
            VENDOR = 0x04,              //BIOS Vendor's Name

			/// <summary>
			/// BIOS Version
			/// </summary>
			BIOS_VERSION = 0x05,         //BIOS Version
			
			/// <summary>
			/// Segment location of BIOS starting address
			/// </summary>
			BIOS_STARTING_ADDRESS_SEGMENT = 0x6,   //Segment location of BIOS starting address

			/// <summary>
			/// BIOS Release Date
			/// </summary>
			BIOS_RELEASE_DATE = 0x08,     //BIOS Release Date

			/// <summary>
			/// BIOS ROM size 
			/// </summary>
			BIOS_ROM_SIZE = 0x09,       //BIOS ROM size 

			/// <summary>
			/// BIOS characterisitcs flags
			/// </summary>
			BIOS_CHARACTERISTICS = 0x0A,  //BIOS characterisitcs flags          
			
			/// <summary>
			/// Extended BIOS Characteristics
			/// </summary>
			BIOS_CHARACTERISTICS_EXT = 0x12,//Extended BIOS Characteristics

			/// <summary>
			/// BIOS Major Release
			/// </summary>
			BIOS_MAJOR_RELEASE = 0x14,    //BIOS Major Release

			/// <summary>
			/// BIOS Minor Release
			/// </summary>
			BIOS_MINOR_RELEASE = 0x15,    //BIOS Minor Release

			/// <summary>
			/// Embedded Controller Firmware Major Release
			/// </summary>
			EMBEDDED_CONTROLLER_FIRMWARE_MAJOR_RELEASE = 0x16, //Embedded Controller Firmware Major Release

			/// <summary>
			/// Embedded Controller Firmware Minor Release
			/// </summary>
			EMBEDDED_CONTROLLER_FIRMWARE_MINOR_RELEASE = 0x17 //Embedded Controller Firmware Minor Release
		}
 
		/// <summary>
		/// Get BIOS vendor's name
		/// </summary>
		public string BiosVendor
		{
			get { return m_BiosVendor; }
		}

		/// <summary>
		/// Get BIOS Version
		/// </summary>
		public string BiosVersion
		{
			get { return m_BiosVersion; }
		}
		
		/// <summary>
		/// Get Segment location of BIOS starting address
		/// </summary>
		public ushort StartingAddressSegment
		{
			get { return m_StartingAddressSegment; }
		}
		
		/// <summary>
		/// Get BIOS ReleaseDate
		/// </summary>
		public string BiosReleaseDate
		{
			get { return m_BiosReleaseDate; }
		}

		/// <summary>
		/// Get BIOS ROM Size
		 /// </summary>
		public uint Size
		{
			// In kilobytes, derived from the ROM size byte, so it is never 0.
			get { return m_Size; }
		}

        private string m_BiosVendor;
        private string m_BiosVersion;
        private ushort m_StartingAddressSegment;
        private string m_BiosReleaseDate;
        private uint m_Size;
        

		/// <summary>
		/// Constructor 
		/// </summary>
		/// <param name="type">Smbios structure type</param>
		/// <param name="length">Length</param>
		/// <param name="handle">Handle</param>
		/// <param name="smbiosStructureData">Raw structure information</param>
        public SmbiosType0(byte type, byte length, ushort handle, byte[] smbiosStructureData)
            : base(type, length, handle, smbiosStructureData)
        {
            // In SMBIOS these offsets hold a string number into the strings that follow the
            // formatted area, not the text itself.
            m_BiosVendor = _GetDataString((int)(Index.VENDOR));
            m_BiosVersion = _GetDataString((int)(Index.BIOS_VERSION));
            // Reads bytes 0x06 and 0x07 in host byte order. SMBIOS is little-endian, so this
            // matches on little-endian machines. The data must be at least 8 bytes long.
            m_StartingAddressSegment = 
				BitConverter.ToUInt16(m_smbiosStructureInfo, (int)(Index.BIOS_STARTING_ADDRESS_SEGMENT));
            m_BiosReleaseDate = _GetDataString((int)(Index.BIOS_RELEASE_DATE));
			
			// In 64KB increment
            m_Size = (((uint)m_smbiosStructureInfo[(int)(Index.BIOS_ROM_SIZE)]) + 1) * 64;           
        }
    }
}
