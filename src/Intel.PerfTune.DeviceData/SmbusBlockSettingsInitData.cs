using System;

namespace Intel.PerfTune.DeviceData
{
    /// <summary>
    /// Hardware data of one SMBus block setting value: for each changed byte of the block its index, AND mask
    /// (the bits of the field) and OR mask (the field's bits for the value), and whether it is left out when the
    /// block read back is compared.
    /// </summary>
    public class SmbusBlockSettingsInitData
    {
        public byte[] blockIndex;
        public byte[] andMask;
        public byte[] orMask;
        public bool[] ignoreOnRead;

        /// <summary>
        /// All four arrays are indexed up to blockIndexes.Length, so the others must be at least
        /// that long. Convert throws for elements outside byte range or not convertible.
        /// </summary>
        public SmbusBlockSettingsInitData(Array blockIndexes, Array andMasks, Array orMasks, Array ignoreOnReads)
        {
            blockIndex = new byte[blockIndexes.Length];
            andMask = new byte[blockIndexes.Length];
            orMask = new byte[blockIndexes.Length];
            ignoreOnRead = new bool[blockIndexes.Length];

            for (int i = 0; i < blockIndexes.Length; i++)
            {
                blockIndex[i] = Convert.ToByte(blockIndexes.GetValue(i));
                andMask[i] = Convert.ToByte(andMasks.GetValue(i));
                orMask[i] = Convert.ToByte(orMasks.GetValue(i));
                ignoreOnRead[i] = Convert.ToBoolean(ignoreOnReads.GetValue(i));
            }
        }

        /// <summary>
        /// Checks whether the block read from the device holds this setting value.
        /// </summary>
        /// <param name="block">bytes of the block read</param>
        /// <returns>true if every compared byte holds the setting bits</returns>
        public bool CheckMatch(byte[] block)
        {
            for (int i = 0; i < blockIndex.Length; i++)
            {
                if (ignoreOnRead[i])
                    continue;
                // The block must reach every blockIndex. The masked byte must equal orMask
                // exactly, so orMask bits outside andMask can never match.
                if ((block[blockIndex[i]] & andMask[i]) != orMask[i])
                    return false;
            }
            return true;
        }
    }
}
