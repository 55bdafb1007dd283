using System;
using System.Text;

namespace Intel.Utilities.Smbios
{
    public interface ISmbiosTypeData
    {
        Byte Type { get; }
        UInt16 Handle { get; }
    }

    public class SmbiosTypeData : ISmbiosTypeData
    {
        protected byte m_Type;
        protected byte m_Length;
        protected ushort m_Handle;
        protected byte[] m_smbiosStructureInfo;

       /// <summary>
       /// Gets the Smbios string (if any) at the index specified.
       /// </summary>
       /// <remarks>
       /// The index indicates the numeric location of a string, starting with 1, that
       /// physically follows the length value whose offset is specified by the 
       /// index.
       /// </remarks>
       /// <param name="index">Strings Index</param>
       /// <returns></returns>
        protected string _GetDataString(int index)
        {
            // String number 0 means no string, so an empty string is returned.
            int num = (int)this.m_smbiosStructureInfo[index];

            if (num > 0)
            {
                num--;

                int startIndexOfDataString, endIndexOfDataString;

                if (num == 0)
                {
                    startIndexOfDataString = this.m_Length;
                }
                else
                {
                    // Counts zero bytes from the end of the formatted area. The predicate
                    // decrements num at each zero and matches the num-th one. Example: with
                    // strings "A\0BC\0\0" and number 2, the first zero matches, so reading starts
                    // two bytes past m_Length and yields "BC".
                    startIndexOfDataString = Array.FindIndex(this.m_smbiosStructureInfo, this.m_Length, n => n == (byte)0 &&  ((num = num - 1) == 0)) + 1;
                }

                endIndexOfDataString = Array.IndexOf(this.m_smbiosStructureInfo, (byte)0, startIndexOfDataString);
                int length = endIndexOfDataString - startIndexOfDataString;

                if (length > 0)
                {
                    // ASCII decoding turns bytes above 127 into '?'.
                    return Encoding.ASCII.GetString(this.m_smbiosStructureInfo, startIndexOfDataString, length);
                }
            }

            return string.Empty;
        }

        public virtual byte Type
        {
            get { return m_Type; }
        }

        public virtual ushort Handle
        {
            get { return m_Handle; }
        }

        public SmbiosTypeData(byte type, byte length, ushort handle, byte[] rawStructureInfo)
        {
            this.m_Type = type;
            this.m_Length = length;
            this.m_Handle = handle;
            // The array is kept by reference, not copied.
            this.m_smbiosStructureInfo = rawStructureInfo;
        }
    }
}
