// Stand-in support: the simulated processor's CPUID leaves and MSRs (stubs/platform.xml, <cpu>),
// shared by every ChipsetAccessLib object of the process like the one real processor.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace HardwareInterop
{
    internal sealed class ProcessorState
    {
        private static readonly Lazy<ProcessorState> instance = new Lazy<ProcessorState>(() => new ProcessorState(PlatformFile.Section("cpu")));

        private readonly Dictionary<uint, uint[]> cpuid = new Dictionary<uint, uint[]>();
        private readonly Dictionary<uint, MsrRegister> msrs = new Dictionary<uint, MsrRegister>();
        private readonly object sync = new object();

        private ProcessorState(XElement cpu)
        {
            BusClockMHz = PlatformFile.Real(cpu, "busClockMHz", 100f);
            foreach (XElement leaf in cpu.Elements("cpuid").Elements("leaf"))
            {
                cpuid[(uint)PlatformFile.Number(leaf, "id", 0)] = new[]
                {
                    (uint)PlatformFile.Number(leaf, "eax", 0), (uint)PlatformFile.Number(leaf, "ebx", 0),
                    (uint)PlatformFile.Number(leaf, "ecx", 0), (uint)PlatformFile.Number(leaf, "edx", 0)
                };
            }
            foreach (XElement msr in cpu.Elements("msrs").Elements("msr"))
            {
                var register = new MsrRegister(msr);
                msrs[register.Address] = register;
            }

            // At power-on the BIOS writes the entry each setting boots with into the register field it governs.
            foreach (XElement field in PlatformFile.Section("bios").Elements("setting").Where(s => s.Attribute("msr") != null))
            {
                BiosSetting setting = BiosState.Instance.Setting((byte)PlatformFile.Number(field, "type", 0));
                if (setting.BootAuto)
                    continue;
                int bit = (int)PlatformFile.Number(field, "bit", 0);
                ulong mask = ((1UL << (int)PlatformFile.Number(field, "width", 1)) - 1) << bit;
                ulong count = (ulong)Math.Round(setting.Values[setting.BootIndex] / PlatformFile.Real(field, "unit", 1f));
                MsrRegister register = Find((uint)PlatformFile.Number(field, "msr", 0));
                register.Write((register.Stored & ~mask) | ((count << bit) & mask));
            }
        }

        public static ProcessorState Instance
        {
            get { return instance.Value; }
        }

        public float BusClockMHz { get; private set; }

        /// <summary>
        /// CPUID: a leaf above the highest basic/extended leaf returns the highest basic leaf's data,
        /// as the processor does.
        /// </summary>
        public uint[] Cpuid(uint leaf)
        {
            uint[] regs;
            uint top = leaf >= 0x80000000 ? 0x80000000 : 0;
            if (!cpuid.TryGetValue(leaf, out regs))
            {
                uint[] max;
                if (cpuid.TryGetValue(top, out max) && leaf <= max[0])
                    regs = new uint[4];
                else
                    regs = cpuid[cpuid.ContainsKey(0) ? cpuid[0][0] : 0];
            }
            return (uint[])regs.Clone();
        }

        public ulong Read(uint address)
        {
            lock (sync)
            {
                MsrRegister register = Find(address);
                ulong value = register.Stored;
                if (register.Follows.HasValue)
                    value = (value & ~register.FollowMask) | (Find(register.Follows.Value).Stored & register.FollowMask);
                return value;
            }
        }

        public void Write(uint address, ulong value)
        {
            lock (sync)
            {
                Find(address).Write(value);
            }
        }

        /// <summary>
        /// Read-modify-write: the AND mask selects the bits to replace, the OR mask gives their new value
        /// (new = old &amp; ~and | or), as the callers build them from the register field masks.
        /// With checkLock set, a register whose lock bit is set refuses the write.
        /// </summary>
        public void ReadModifyWrite(uint address, ulong andMask, ulong orMask, bool checkLock)
        {
            lock (sync)
            {
                MsrRegister register = Find(address);
                if (checkLock && register.IsLocked)
                    throw PlatformFile.Fault("MSR 0x{0:X} ({1}) is locked", address, register.Name);
                register.Write((register.Stored & ~andMask) | orMask);
            }
        }

        private MsrRegister Find(uint address)
        {
            MsrRegister register;
            if (!msrs.TryGetValue(address, out register))
                throw PlatformFile.Fault("MSR 0x{0:X} is not implemented by this processor (#GP)", address);
            return register;
        }
    }
}
