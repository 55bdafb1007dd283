/*
 * Holds an ordered list of MSR data entries and hands it back as three parallel arrays. Each entry
 * carries an address enumeration value, an AND mask and an OR mask. Entries come either from an
 * existing collection or from three parallel arrays joined by index. The array properties build
 * new arrays from the list on every read, so their order always matches the list. Equality
 * compares the lists entry by entry in order, and the hash code uses only the count, so equal
 * instances hash alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Intel.PerfTune.DeviceData
{
    public class MsrSettingsInitData
    {
        #region Properties
        public List<MsrDataEntry> hwValueEntries;

        public MsrSettingsInitData()
        {
            hwValueEntries = new List<MsrDataEntry>();
        }
        /// <summary>
        /// The :this() call creates an empty list, which is then replaced by a copy of
        /// initSettings.
        /// </summary>
        public MsrSettingsInitData(ICollection<MsrDataEntry> initSettings)
            :this()
        {
            hwValueEntries = new List<MsrDataEntry>(initSettings);
        }
        /// <summary>
        /// The loop runs to AddrLocation.Length, so AndMasks and OrMasks need at least that many
        /// elements. Each element must be storable by Array.CopyTo into uint or ulong. Example:
        /// addresses {a,b} with AND masks {m0,m1} and OR masks {o0,o1} give entries (a,m0,o0) and
        /// (b,m1,o1).
        /// </summary>
        public MsrSettingsInitData(Array AddrLocation, Array AndMasks, Array OrMasks)
            :this()
        {
            uint[] addrLoc = new uint[AddrLocation.Length];
            ulong[] andMasks = new ulong[AndMasks.Length];
            ulong[] orMasks = new ulong[OrMasks.Length];

            AddrLocation.CopyTo(addrLoc, 0);
            AndMasks.CopyTo(andMasks, 0);
            OrMasks.CopyTo(orMasks, 0);
            
            for (int i = 0; i < AddrLocation.Length; i++)
            {
                hwValueEntries.Add(new MsrDataEntry(addrLoc[i], andMasks[i], orMasks[i]));
            }
        }

        public UInt32[] AddressEnum
        {
            get
            {
                uint[] ret = new uint[hwValueEntries.Count];
                for (int i = 0; i < hwValueEntries.Count; i++)
                {
                    ret[i] = hwValueEntries[i].addressEnum;
                }
                return ret;
            }
        }
        public UInt64[] AndMasks
        {
            get
            {
                ulong[] ret = new ulong[hwValueEntries.Count];
                for (int i = 0; i < hwValueEntries.Count; i++)
                {
                    ret[i] = hwValueEntries[i].andMask;
                }
                return ret;
            }
        }
        public UInt64[] OrMasks
        {
            get
            {
                ulong[] ret = new ulong[hwValueEntries.Count];
                for (int i = 0; i < hwValueEntries.Count; i++)
                {
                    ret[i] = hwValueEntries[i].orMask;
                }
                return ret;
            }
        }
        #endregion Properties
        /// <summary>
        /// Only the entry count is hashed, which stays consistent with Equals because equal
        /// instances always have equal counts.
        /// </summary>
        public override int GetHashCode()
        {
            return hwValueEntries.Count;
        }
        public override bool Equals(object obj)
        {
            MsrSettingsInitData cast = obj as MsrSettingsInitData;
            if (cast == null || hwValueEntries.Count != cast.hwValueEntries.Count)
            {
                return false;
            }
            for (int i = 0; i < hwValueEntries.Count; i++)
            {
                // Entries are compared pairwise in list order with MsrDataEntry's != operator, so
                // the same entries in a different order are unequal.
                if (hwValueEntries[i] != cast.hwValueEntries[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
