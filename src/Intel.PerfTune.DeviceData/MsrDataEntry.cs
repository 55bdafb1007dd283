using System;

namespace Intel.PerfTune.DeviceData
{
    /// <summary>
    /// One MSR field of a setting: the MSR address, the mask of the field's bits and the field's bits for the setting.
    /// A read-modify-write replaces the AND-mask bits of the MSR with the OR-mask bits.
    /// </summary>
    public class MsrDataEntry
    {
        #region Properties
        /// <summary>
        /// Each entry is one MSR field; a setting value may span several entries.
        /// </summary>
        public uint addressEnum;
        public ulong andMask;
        public ulong orMask;
        #endregion Properties

        public MsrDataEntry(uint address, ulong andMask, ulong orMask)
        {
            this.addressEnum = address;
            this.andMask = andMask;
            this.orMask = orMask;
        }

        /// <summary>
        /// Checks whether the MSR value read from the hardware holds this entry's setting.
        /// </summary>
        /// <param name="value">MSR value read</param>
        /// <returns>true if the field bits of the value are the entry's setting bits</returns>
        public bool CheckMatch(ulong value)
        {
            // A match needs the field bits equal to orMask. With andMask 0x30, orMask 0x10 and
            // value 0x1F, 0x1F & 0x30 = 0x10, so it matches. An orMask with bits outside andMask
            // never matches.
            return (value & andMask) == orMask;
        }

        public override int GetHashCode()
        {
            // Equal entries have equal fields and therefore equal hashes, which keeps this
            // consistent with Equals.
            return (addressEnum.GetHashCode() ^ andMask.GetHashCode() ^ orMask.GetHashCode());
        }

        public override bool Equals(Object obj)
        {
            MsrDataEntry entry = obj as MsrDataEntry;
            // The cast compares references and bypasses the overloaded == operator.
            if ((Object)entry == null)
                return false;

            return (this.addressEnum == entry.addressEnum &&
                    this.andMask == entry.andMask &&
                    this.orMask == entry.orMask);
        }

        /// <summary>
        /// Two nulls are equal and null never equals an entry; otherwise the result is field-wise
        /// Equals.
        /// </summary>
        public static bool operator ==(MsrDataEntry a, MsrDataEntry b)
        {
            if (ReferenceEquals(a, null))
                return ReferenceEquals(b, null);
            return (a.Equals(b));
        }

        public static bool operator !=(MsrDataEntry a, MsrDataEntry b)
        {
            return !(a == b);
        }
    }
}
