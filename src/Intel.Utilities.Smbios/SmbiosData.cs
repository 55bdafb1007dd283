/*
 * Reads the raw SMBIOS table blob once through WMI during construction and splits it into one byte
 * array per structure, each holding the formatted area, its string set and the double-zero
 * terminator. Each array is then wrapped in a typed object chosen by its type byte: types 0, 2 and
 * 17 get dedicated classes and every other type gets the generic SmbiosTypeData. GetStructureList
 * filters the resulting list by type. An empty blob makes the constructor throw, so a constructed
 * instance always has a parsed list.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.ExceptionServices;
using Intel.Utilities.WMI;

namespace Intel.Utilities.Smbios
{
    public class SmbiosData
    {
        protected const string WMI_NAMESPACE = "ROOT\\WMI";
        protected const string WQL_QUERY = "select * from MSSMBios_RawSMBiosTables";
        protected const string WMI_SMBIOS_PROPERTY = "SMBiosData";

        protected const int LENGTH_OF_TWO_ZEROS = 2;
        /// <summary>
        /// Offset of the 16-bit handle in the standard SMBIOS header, which follows the type byte
        /// at offset 0 and the length byte at offset 1.
        /// </summary>
        protected const byte HANDLE_INDEX = 2;

        protected const byte TYPE_17 = 17;
        protected const byte TYPE_2 = 2;
        protected const byte TYPE_0 = 0;

        protected WmiRawSMBiosData m_WmiSmbiosData;
        protected byte[] m_smbiosValueArray;
        protected List<SmbiosTypeData> m_SmbiosDataCollection;
        protected int m_SmbiosDataWholeLength;

        public SmbiosData()
        {
            this.m_WmiSmbiosData = new WmiRawSMBiosData(WMI_NAMESPACE, WQL_QUERY, WMI_SMBIOS_PROPERTY);
            this.m_smbiosValueArray = this.m_WmiSmbiosData.GetRawSmbiosData();
            this.m_SmbiosDataWholeLength = this.m_smbiosValueArray.Length;

            if (this.m_SmbiosDataWholeLength > 0)
            {
                this._LoadStructures();
            }
            else
            {
                throw new Exception("No Smbios Data returned");
            }
        }

        /// <summary>
        /// Works in two phases. The first loop walks the blob, acts only at structure starts and
        /// copies each structure from its type byte through its two terminating zeros. The second
        /// loop then builds typed objects from those copies in blob order. The length byte covers
        /// only the formatted area, so the end of a structure is found from the first pair of zero
        /// bytes at or after that area.
        /// </summary>
        protected void _LoadStructures()
        {
            m_SmbiosDataCollection = new List<SmbiosTypeData>();
            List<byte[]> filteredSmbiosStructures = new List<byte[]>();
            bool needNextPass = false;
            bool foundBottom = false;

            for (int i = 0; i < this.m_SmbiosDataWholeLength; i++)
            {
                // Only the first index, and an index right after a processed structure, starts a
                // new parse; every other iteration only advances i.
                if (i == 0 || needNextPass)
                {
                    needNextPass = false;
                    int fieldStartIdx = i;
                    int remainingLength = this.m_SmbiosDataWholeLength - fieldStartIdx;
                    // Get the Length of the structure
                    byte smbiosStructLength = (byte)m_smbiosValueArray[fieldStartIdx + 1];
                    // First byte past the formatted area, where the string set begins, or the two
                    // zeros if the structure has no strings.
                    int structEndIdx = fieldStartIdx + smbiosStructLength;

                    // case: no strings at the end of the structure
                    if (m_smbiosValueArray[(fieldStartIdx + smbiosStructLength)] == (byte)0
                            && m_smbiosValueArray[(fieldStartIdx + smbiosStructLength) + 1] == (byte)0)
                    {
                        int indexOfFilterData = 0;
                        int idxOfRawSmbiosDataArray = fieldStartIdx;
                        // For example, a 4-byte formatted area followed directly by two zeros
                        // gives a 6-byte copy covering indexes start to start + 5.
                        byte[] filteredData = new byte[smbiosStructLength + LENGTH_OF_TWO_ZEROS];

                        // add 2 to grab the second zero
                        for (int k = 0; k < (smbiosStructLength + LENGTH_OF_TWO_ZEROS); k++)
                        {
                            filteredData[indexOfFilterData++] = m_smbiosValueArray[idxOfRawSmbiosDataArray++];
                        }
                        // strings can appear between the last 2 bytes
                        // if there is remaining length to the original raw data
                        if (smbiosStructLength + LENGTH_OF_TWO_ZEROS != remainingLength)
                        {
                            needNextPass = true;
                        }

                        // Leaves i on the second zero so that the loop increment lands on the next
                        // structure's type byte: with start 0 and length 4, i becomes 5 and then
                        // 6.
                        i = i + smbiosStructLength + 1;
                        filteredSmbiosStructures.Add(filteredData);
                    }
                    else    // strings appear at the end of the structure
                    {
                        // Moves structEndIdx forward from the end of the formatted area until it
                        // sits on the first of two consecutive zeros, which closes the last
                        // string.
                        for (int j = 0; j < remainingLength; j++)
                        {
                            if (m_smbiosValueArray[structEndIdx] == (byte)0 && m_smbiosValueArray[structEndIdx + 1] == (byte)0)
                            {
                                foundBottom = true;
                                break;
                            }
                            structEndIdx++;
                        }

                        if (foundBottom)
                        {
                            int idx = 0;
                            foundBottom = false;
                            // Covers the formatted area, the strings and both zeros: start 10 with
                            // the double zero at bytes 20 and 21 gives 20 - 10 + 2 = 12 bytes.
                            byte[] filteredData = new byte[(structEndIdx - fieldStartIdx) + LENGTH_OF_TWO_ZEROS];

                            for (int m = fieldStartIdx; m < structEndIdx + LENGTH_OF_TWO_ZEROS; m++)
                            {
                                filteredData[idx] = m_smbiosValueArray[m];
                                idx++;
                            }

                            filteredSmbiosStructures.Add(filteredData);
                        }

                        // strings can appear between the last 2 bytes
                        // if there is remaining length to the original raw data
                        if ((structEndIdx - fieldStartIdx) + LENGTH_OF_TWO_ZEROS != remainingLength)
                        {
                            needNextPass = true;
                        }
                        i = structEndIdx + 1;
                        
                    }
                }
            }

            // Passes the type, the length byte, the handle and the whole copy, so each subclass
            // can read its own offsets and strings.
            foreach (byte[] rawDataField in filteredSmbiosStructures)
            {
                byte type = rawDataField[0];
                ushort handle = BitConverter.ToUInt16(rawDataField, HANDLE_INDEX);

                switch (type)
                {
                    case TYPE_0:
                        this.m_SmbiosDataCollection.Add(new SmbiosType0(rawDataField[0], rawDataField[1], handle, rawDataField));
                        break;
                    case TYPE_2:
                        this.m_SmbiosDataCollection.Add(new SmbiosType2(rawDataField[0], rawDataField[1], handle, rawDataField));
                        break;
                    case TYPE_17:
                        this.m_SmbiosDataCollection.Add(new SmbiosType17(rawDataField[0], rawDataField[1], handle, rawDataField));
                        break;
                    default:
                        this.m_SmbiosDataCollection.Add(new SmbiosTypeData(rawDataField[0], rawDataField[1], handle, rawDataField));
                        break;
                }
            }
        }

        /// <summary>
        /// Returns a new list of the parsed structures whose Type equals the argument, in blob
        /// order; the list is empty when none match and is never null.
        /// </summary>
        public List<SmbiosTypeData> GetStructureList(byte type)
        {
            List<SmbiosTypeData> smbiosCompliantData = new List<SmbiosTypeData>();

            foreach (SmbiosTypeData dataItem in this.m_SmbiosDataCollection)
            {
                if (dataItem.Type == type)
                {
                    smbiosCompliantData.Add(dataItem);
                }
            }

            return smbiosCompliantData;
        }
    }
}
