/*
 * Decodes an SMBIOS type 2 structure by resolving its five string-number fields to text once in
 * the constructor; a field whose string number is zero yields an empty string.
 */
namespace Intel.Utilities.Smbios
{
    public class SmbiosType2 : SmbiosTypeData, ISmbiosTypeData
    {
        /// <summary>
        /// Each offset holds a 1-based number into the string set that follows the formatted area.
        /// </summary>
        private enum Index
        {
            BB_MANUFACTURER = 4,
            BB_PRODUCT      = 5,
            BB_VERSION      = 6,
            BB_SERIALNUM    = 7,
            BB_ASSET        = 8
        }

        public string Manufacturer
        {
            get { return this.m_Manufacturer; }
        }
        private string m_Manufacturer;

        public string Product
        {
            get { return this.m_Product; }
        }
        private string m_Product;

        public string Version
        {
            get { return this.m_Version; }
        }
        private string m_Version;

        public string SerialNumber
        {
            get { return this.m_SerialNumber; }
        }
        private string m_SerialNumber;

        public string AssetTag
        {
            get { return this.m_AssetTag; }
        }
        private string m_AssetTag;

        /// <summary>
        /// Relies on the base constructor having stored the structure bytes and length first,
        /// because _GetDataString uses them to locate the string set.
        /// </summary>
        public SmbiosType2(byte type, byte length, ushort handle, byte[] smbiosStructureData) : base(type, length, handle, smbiosStructureData) 
        {
            m_Manufacturer = this._GetDataString((int)Index.BB_MANUFACTURER);
            m_Product = this._GetDataString((int)Index.BB_PRODUCT);
            m_Version = this._GetDataString((int)Index.BB_VERSION);
            m_SerialNumber = this._GetDataString((int)Index.BB_SERIALNUM);
            m_AssetTag = this._GetDataString((int)Index.BB_ASSET);
        }
    }
}
