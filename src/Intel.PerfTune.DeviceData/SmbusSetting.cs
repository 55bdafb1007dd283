/*
 * Holds one SMBus command byte with an AND mask and an OR mask of type T, plus an ignore-on-read
 * flag, and gives the class value equality over those four fields. Both shorter constructors chain
 * to the four-argument one, with ignoreOnRead defaulting to false, and == and != route through
 * Equals.
 */
using System;

namespace Intel.PerfTune.DeviceData
{
    /// <summary>
    /// Data structure to hold SMBUS parameters for data transfer between SMBUS device object and SMBUS register
    /// </summary>
    public class SmbusSetting<T>
    {
        public byte   smbusCommand;
        public T      andMask;
        public T      orMask;
        public bool   ignoreOnRead;

        /// <summary>
        /// For a numeric T this gives command 0 and both masks 0.
        /// </summary>
        public SmbusSetting()
            : this(0,
                 default(T),
                 default(T),
                 false)
        { }
 
        public SmbusSetting(byte localCommand,
            T localAndMask,
            T localOrMask)
            : this(localCommand,
                localAndMask,
                 localOrMask,
                 false)

        {
        }

        public SmbusSetting(byte localCommand,
            T localAndMask,
            T localOrMask,
            bool localIgnoreOnRead)
        {
            this.smbusCommand  = localCommand;
            this.andMask       = localAndMask;
            this.orMask        = localOrMask;
            this.ignoreOnRead  = localIgnoreOnRead;
        }

        public override int GetHashCode()
        {
            // XOR keeps equal settings on equal hashes, but swapping the andMask and orMask values
            // yields the same hash.
            return (smbusCommand.GetHashCode() ^ andMask.GetHashCode() ^ orMask.GetHashCode() ^ ignoreOnRead.GetHashCode());
        }
 
        public override bool Equals(Object obj)
        {
            // Check if this value have been set to null
            SmbusSetting<T> smSetting = obj as SmbusSetting<T>;
            // The cast forces a reference null check instead of the overloaded operator, and an
            // obj of another type also ends here.
            if ((Object)smSetting == null)
                return false;

            if (this.smbusCommand.Equals(smSetting.smbusCommand) &&
                this.andMask.Equals(smSetting.andMask) &&
                this.orMask.Equals(smSetting.orMask) &&
                this.ignoreOnRead.Equals(smSetting.ignoreOnRead))
            {
                return true;
            }
            return false;
        }
        public static bool operator == (SmbusSetting<T> a, SmbusSetting<T> b)
        {
            // Two nulls are equal, and a null left operand never reaches Equals.
            if (ReferenceEquals(a, null))
                return ReferenceEquals(b, null);
            return (a.Equals(b));
        }

        public static bool operator != (SmbusSetting<T> a, SmbusSetting<T> b)
        {
            return !(a == b);
        }
    }
}
