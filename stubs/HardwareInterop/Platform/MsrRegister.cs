// Stand-in support: one model-specific register of the simulated processor (see stubs/platform.xml, <cpu><msrs>).
using System;
using System.Diagnostics;
using System.Xml.Linq;

namespace HardwareInterop
{
    /// <summary>
    /// An MSR with its write rules: writable bits, write-zero-to-clear bits, a lock bit,
    /// a free-running counter rate, or bits mirrored from another MSR.
    /// </summary>
    internal sealed class MsrRegister
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        private ulong value;
        private double countedSince;

        public MsrRegister(XElement msr)
        {
            Address = (uint)PlatformFile.Number(msr, "address", 0);
            Name = PlatformFile.Text(msr, "name") ?? string.Empty;
            value = PlatformFile.Number(msr, "value", 0);
            WriteMask = PlatformFile.Number(msr, "writeMask", ulong.MaxValue);
            ClearMask = PlatformFile.Number(msr, "clearMask", 0);
            LockBit = msr.Attribute("lockBit") == null ? -1 : (int)PlatformFile.Number(msr, "lockBit", 0);
            PerSecond = PlatformFile.Number(msr, "perSecond", 0);
            int bits = (int)PlatformFile.Number(msr, "bits", 64);
            CounterMask = bits >= 64 ? ulong.MaxValue : (1UL << bits) - 1;
            Follows = msr.Attribute("follows") == null ? (uint?)null : (uint)PlatformFile.Number(msr, "follows", 0);
            FollowMask = PlatformFile.Number(msr, "followMask", 0);
            countedSince = clock.Elapsed.TotalSeconds;
        }

        public uint Address { get; private set; }

        public string Name { get; private set; }

        public ulong WriteMask { get; private set; }

        public ulong ClearMask { get; private set; }

        public int LockBit { get; private set; }

        public ulong PerSecond { get; private set; }

        public ulong CounterMask { get; private set; }

        public uint? Follows { get; private set; }

        public ulong FollowMask { get; private set; }

        /// <summary>True when the register's lock bit is set.</summary>
        public bool IsLocked
        {
            get { return LockBit >= 0 && (value & (1UL << LockBit)) != 0; }
        }

        /// <summary>The stored value; a counter has advanced by its rate since it was last written.</summary>
        public ulong Stored
        {
            get
            {
                if (PerSecond == 0)
                    return value;
                double elapsed = clock.Elapsed.TotalSeconds - countedSince;
                return (value + (ulong)(elapsed * PerSecond)) & CounterMask;
            }
        }

        /// <summary>
        /// Writes the register the way the processor does: read-only bits keep their value, clear-only
        /// bits can only go from 1 to 0, a locked register or a read-only one faults.
        /// </summary>
        public void Write(ulong newValue)
        {
            if (WriteMask == 0)
                throw PlatformFile.Fault("MSR 0x{0:X} ({1}) is read-only", Address, Name);
            if (IsLocked)
                throw PlatformFile.Fault("MSR 0x{0:X} ({1}) is locked", Address, Name);

            ulong old = Stored;
            ulong result = (old & ~WriteMask) | (newValue & WriteMask);
            result = (result & ~ClearMask) | (old & newValue & ClearMask);
            value = result;
            countedSince = clock.Elapsed.TotalSeconds;
        }
    }
}
