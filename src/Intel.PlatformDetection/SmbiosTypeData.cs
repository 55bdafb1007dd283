using System;
using System.Text;

namespace Intel.PlatformDetection
{
    /// <summary>
    /// Interface for SmbiosTypeData
    /// </summary>
    public interface ISmbiosTypeData
    {

        /// <summary>
        /// Type
        /// </summary>
        byte Type
        {
            get;
        }

        /// <summary>
        /// Handle
        /// <remarks>A unique 16-bit value that directly associates an SMBIOS structure with any references to it from other structures</remarks>
        /// </summary>
        ushort Handle
        {
            get;
        }
    }


    /// <summary>
    /// SmbiosTypeData Class
    /// </summary>
    public class SmbiosTypeData : ISmbiosTypeData
    {

        protected byte m_Type;
        protected byte m_Length;
        protected ushort m_Handle;
        protected byte[] m_smbiosStructureInfo;

        /// <summary>
        /// This returns string number n from the string set that starts right after the formatted
        /// area. For n = 1 the string starts at m_Length; for larger n it starts after the (n-1)th
        /// zero byte. For example, with the set "A\0BC\0\0", number 2 gives "BC".
        /// </summary>
        protected string _GetDataString(int index)
        {
            int stringWeWanted;
            int start;
            int n = m_smbiosStructureInfo[index];

            if (n > 0)
            {
                if (--n == 0)
                {
                    // m_Length is the formatted-area length taken from header byte 1, so the first
                    // string starts exactly there.
                    start = m_Length;
                }
                else
                {
                    start = Array.FindIndex(
                        m_smbiosStructureInfo,
                        m_Length,
                        delegate(byte b)
                        {
                            if (b == 0)
                                return (--n == 0);
                            return false;
                        }
                        ) + 1;
                }
                stringWeWanted = Array.IndexOf(m_smbiosStructureInfo, (byte)0, start);
                // When the zero comes immediately at start, the string is empty and string.Empty
                // is returned.
                if (stringWeWanted > start)
                {
                    return Encoding.ASCII.GetString(m_smbiosStructureInfo, start, stringWeWanted - start);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Get Type
        /// </summary>
        public virtual byte Type
        {
            get { return m_Type; }
        }


        /// <summary>
        /// Get Handle
        /// </summary>
        public virtual ushort Handle
        {
            get { return m_Handle; }
        }

        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="type">Smbios structure type</param>
        /// <param name="length">Length of data</param>
        /// <param name="handle">Handle</param>
        /// <param name="rawStructureInfo">Additional raw smbios information in the structure</param>
        public SmbiosTypeData(byte type, byte length, ushort handle, byte[] rawStructureInfo)
        {
            m_Type = type;
            m_Length = length;
            m_Handle = handle;
            // This keeps a reference to the caller's array rather than a copy, so later changes to
            // that array show through every accessor.
            m_smbiosStructureInfo = rawStructureInfo;
        }
    }
}
