using System;

namespace Intel.PlatformDetection
{
	/// <summary>
	/// Smbio Type2 class
	/// </summary>
    public class SmbiosType2 : SmbiosTypeData, ISmbiosTypeData
    {
   
		/// <summary>
		/// Index of offset for each fileds in smbios type 2 structure
		/// </summary>
        private enum Index
        {
			/// <summary>
			/// BaseBoard Manufacturer Name
			/// </summary>
			BB_MANUFACTURER = 0x04, //BaseBoard Manufacturer Name

			/// <summary>
			/// BaseBoard Product Name	
			/// </summary>
			BB_PRODUCT = 0x05, //BaseBoard Product Name 
			
			/// <summary>
			/// Base board version string number.
			/// </summary>
			BB_VERSION = 0x06,

			/// <summary>
			/// BaseBoard Serial Name
			/// </summary>
			BB_SERIALNUM = 0x07, //BaseBoard Serial Name

			/// <summary>
			/// BaseBoard Asset Name
			/// </summary>
			BB_ASSET = 0x08 //BaseBoard Asset Name
			
		} //End of enum Index

		/// <summary>
		/// Manufacturer name
		/// </summary>
		public string Manufacturer
        {
			get { return m_Manufacturer; }
		}
		
		/// <summary>
		/// Product name
		/// </summary>
		public string Product
        {
			get { return m_Product; }
		}
		
		/// <summary>
		/// Version name
		/// </summary>
		public string Version
        {
			get { return m_Version; }
		}

		/// <summary>
		/// Serial number
		/// </summary>
		public string SerialNumber
        {
			get { return m_SerialNumber; }
		}
		
		/// <summary>
		/// Asset tag
		/// </summary>
		public string AssetTag
        {
			get { return m_AssetTag; }
		}

        /// <summary>
        /// Set only in the constructor; the properties expose no setters, so values stay fixed
        /// after construction.
        /// </summary>
        private string m_Manufacturer;
        private string m_Product;
        private string m_Version;
        private string m_SerialNumber;
        private string m_AssetTag;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="type">smbios type</param>
		/// <param name="length">smbios structure length</param>
		/// <param name="handle">smbios handle</param>
		/// <param name="smbiosStructureData">structure data</param>
        public SmbiosType2(byte type, byte length, ushort handle, byte[] smbiosStructureData)
            : base(type, length, handle, smbiosStructureData)
        {
            // Offsets 0x04 to 0x08 are string numbers, one byte each. A base board structure must
            // be at least 9 bytes long for the asset tag field at 0x08 to exist.
            m_Manufacturer = _GetDataString((int)(Index.BB_MANUFACTURER));
            m_Product = _GetDataString((int)(Index.BB_PRODUCT));
            m_Version = _GetDataString((int)(Index.BB_VERSION));
            m_SerialNumber = _GetDataString((int)(Index.BB_SERIALNUM));
            m_AssetTag = _GetDataString((int)(Index.BB_ASSET));
        }
    }
}
