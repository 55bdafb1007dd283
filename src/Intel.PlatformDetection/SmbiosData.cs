/*
 * Reads the raw SMBIOS table bytes from WMI and splits them into structures. Each structure is a
 * formatted area whose length is at byte 1, followed by a string set ending in two zero bytes.
 * Types 0, 2 and 17 are wrapped in typed classes and all others in the base class. The constructor
 * does all parsing, so GetStructureList only filters the finished list by type.
 */
using System;
using System.Collections.Generic;

namespace Intel.PlatformDetection
{
    /// <summary>
    /// SmbiosData class
    /// </summary>
    public class SmbiosData
    {

        #region Constructor and Data Consumer
        protected const string WMI_NAMESPACE = @"ROOT\WMI";
        protected const string WQL_QUERY = "select * from MSSMBios_RawSMBiosTables";
        protected const string WMI_SMBIOS_PROPERTY = "SMBiosData";
        /// <summary>
        /// Size of the double-zero terminator that ends every structure's string set, including an
        /// empty one.
        /// </summary>
        protected const int LENGTH_OF_TWO_ZEROS = 2;
        /// <summary>
        /// Offset of the 16-bit handle in every structure header, after the type byte at 0 and the
        /// length byte at 1.
        /// </summary>
        protected const byte HANDLE_INDEX = 2;
        protected const byte TYPE_17 = 17;
        protected const byte TYPE_2 = 2;
        protected const byte TYPE_0 = 0;
        protected WmiRawSMBiosData m_WmiSmbiosData;
        protected byte[] m_smbiosValueArray;
        protected List<SmbiosTypeData> m_SmbiosDataCollection;
        protected int m_SmbiosDataWholeLength;


        /// <summary>
        /// Constructor - initiate buffer and load structures
        /// </summary>
        public SmbiosData()
        {

            // Querying and parsing happen eagerly in the constructor. If WMI returns no byte
            // array, reading its Length throws; an empty array throws the exception below.
            m_WmiSmbiosData = new WmiRawSMBiosData(WMI_NAMESPACE, WQL_QUERY, WMI_SMBIOS_PROPERTY);
            m_smbiosValueArray = m_WmiSmbiosData.GetRawSmbiosData();
            m_SmbiosDataWholeLength = m_smbiosValueArray.Length;

            // Some buffer returned?
            if (m_SmbiosDataWholeLength > 0)
            {
                _LoadStructures();
            }
            else
            {
                throw new Exception("No Smbios Data returned");
            }
        }

        #endregion Constructor

        /// <summary>
        /// Load Smbios structures to memory
        /// </summary>
        protected void _LoadStructures()
        {
            // The loop index jumps: each pass that starts a structure moves structureStartIndex to
            // that structure's last byte, so the loop increment lands on the next structure's
            // first byte. toFindMoreStructures gates parsing, so bytes after the last structure
            // are never parsed.
            m_SmbiosDataCollection = new List<SmbiosTypeData>();

            List<byte[]> structureCollection = new List<byte[]>();
            bool toFindMoreStructures = false;
            bool haveFinished = false;
            for (int structureStartIndex = 0; structureStartIndex < m_SmbiosDataWholeLength; structureStartIndex++)
            {
                if (structureStartIndex == 0
                    || toFindMoreStructures)
                {
                    toFindMoreStructures = false;
                    int startIndex = structureStartIndex;
                    int lengthOfRemaining = m_SmbiosDataWholeLength - startIndex;
                    // Formatted-area size; the string set starts at startIndex plus this value.
                    byte lengthForThisStructure = m_smbiosValueArray[startIndex + 1];
                    int stringTerminalIndex = startIndex + lengthForThisStructure;

                    // Case 1. string area is empty
                    // There are two trailing zeroes.
                    if (m_smbiosValueArray[startIndex + lengthForThisStructure] == 0
                        && m_smbiosValueArray[startIndex + lengthForThisStructure + 1] == 0)
                    {
                        // Empty string set: the structure is the formatted area plus two zeros.
                        // For length 4, bytes [t, 4, h, h, 0, 0] are copied as 6 bytes, the index
                        // advances by 5, and the loop increment makes 6.
                        int destinationPosition = 0;
                        int sourcePosition = startIndex;
                        byte[] erStr = new byte[lengthForThisStructure + LENGTH_OF_TWO_ZEROS];
                        for (int j = 0;
                            j < lengthForThisStructure + LENGTH_OF_TWO_ZEROS;
                            j++)
                        {
                            erStr[destinationPosition++] = m_smbiosValueArray[sourcePosition++];
                        }
                        // When this structure ends exactly at the buffer end, no further structure
                        // is parsed.
                        if (lengthForThisStructure + LENGTH_OF_TWO_ZEROS
                            != lengthOfRemaining)
                        {
                            toFindMoreStructures = true;
                        }
                        structureStartIndex += lengthForThisStructure + LENGTH_OF_TWO_ZEROS - 1; //we need to subtract 1 due to the increament in the for loop
                        structureCollection.Add(erStr);
                    }
                    else // Case 2. there's non-zero chars in string area before termination of the string area
                    {
                        // Scans forward from the string area for two consecutive zeros;
                        // stringTerminalIndex ends on the first zero of that pair. For length 5
                        // followed by "AB", zero, zero, the terminal index is 7, so 7 - 0 + 2 = 9
                        // bytes are copied.
                        for (int i = 0; i < lengthOfRemaining; i++)
                        {
                            if ((m_smbiosValueArray[stringTerminalIndex] == 0)
                                && (m_smbiosValueArray[stringTerminalIndex + 1] == 0))
                            {
                                haveFinished = true;
                                break;
                            }
                            stringTerminalIndex++;
                        }

                        if (haveFinished)
                        {
                            int destinationPosition = 0;
                            haveFinished = false;
                            byte[] typeStructureArray =
                                    new byte[stringTerminalIndex - startIndex + 2];
                            // Equal to startIndex at this point, so the copy starts at the
                            // structure's type byte.
                            int sourcePosition = structureStartIndex;
                            while (sourcePosition < stringTerminalIndex + 2)
                            {
                                typeStructureArray[destinationPosition] = m_smbiosValueArray[sourcePosition];
                                sourcePosition++;
                                destinationPosition++;
                            }

                            structureCollection.Add(typeStructureArray);
                        }
                        if (stringTerminalIndex - startIndex + 2 != lengthOfRemaining)
                        {
                            // Current structure is not the last one.
                            toFindMoreStructures = true;
                        }
                        // Leaves the index on the second terminating zero, so the loop increment
                        // lands on the next structure's type byte.
                        structureStartIndex = stringTerminalIndex + 1;

                    }
                }
            }

            // Second pass: builds one object per raw structure, passing the type byte, the length
            // byte and the handle read from offset 2; each object keeps its own raw byte array.
            foreach (byte[] rawStructureInfo in structureCollection)
            {
                byte smbiosType = rawStructureInfo[0];
                ushort handle = BitConverter.ToUInt16(rawStructureInfo, HANDLE_INDEX);

                switch (smbiosType)
                {
                    // Only types 0, 2 and 17 get field-decoding classes; every other type is
                    // stored as a plain SmbiosTypeData with its raw bytes.
                    case TYPE_0:
                        m_SmbiosDataCollection.Add(new SmbiosType0(rawStructureInfo[0],
                                                                          rawStructureInfo[1],
                                                                          handle,
                                                                          rawStructureInfo));
                        break;
                    case TYPE_2:
                        m_SmbiosDataCollection.Add(new SmbiosType2(rawStructureInfo[0],
                                                                         rawStructureInfo[1],
                                                                         handle,
                                                                         rawStructureInfo));

                        break;
                    case TYPE_17:
                        m_SmbiosDataCollection.Add(new SmbiosType17(rawStructureInfo[0],
                                                                          rawStructureInfo[1],
                                                                          handle,
                                                                          rawStructureInfo));
                        break;
                    default:
                        m_SmbiosDataCollection.Add(new SmbiosTypeData(rawStructureInfo[0],
                                                                          rawStructureInfo[1],
                                                                          handle,
                                                                          rawStructureInfo));
                        break;
                }
            }
        }

        /// <summary>
        /// Get a list of specified type of Smbios structure
        /// </summary>
        /// <param name="type">Smbios structure type</param>
        /// <returns>List of Smbios structures of specified type</returns>
        public List<SmbiosTypeData> GetStructureList(byte type)
        {
            // Returns a new list in table order, filtered by type; it is empty, never null, when
            // no structure of that type exists.
            List<SmbiosTypeData> result = new List<SmbiosTypeData>();
            foreach (SmbiosTypeData structureInUse in m_SmbiosDataCollection)
            {
                if (structureInUse.Type == type)
                {
                    result.Add(structureInUse);
                }
            }
            return result;
        }

    } // End of SmbiosData class
} // End of namespace Intel.PlatformDetection
