// Stand-in support: the simulated chipset's physical memory-mapped registers, I/O ports, index/data port
// pairs and MCHBAR register codes (stubs/platform.xml, <chipset>), shared by the whole process.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace HardwareInterop
{
    internal sealed class ChipsetState
    {
        private static readonly Lazy<ChipsetState> instance = new Lazy<ChipsetState>(() => new ChipsetState(PlatformFile.Section("chipset")));

        private readonly Dictionary<ulong, byte> memory = new Dictionary<ulong, byte>();
        private readonly Dictionary<ulong, byte> ports = new Dictionary<ulong, byte>();
        private readonly Dictionary<ulong, byte> indexed = new Dictionary<ulong, byte>();
        private readonly Dictionary<uint, uint> mchbarOffsets = new Dictionary<uint, uint>();
        private readonly object sync = new object();

        private ChipsetState(XElement chipset)
        {
            XElement mchbar = chipset.Element("mchbar") ?? new XElement("mchbar");
            MchBase = (uint)PlatformFile.Number(mchbar, "base", 0xFED10000);
            foreach (XElement r in mchbar.Elements("register"))
                mchbarOffsets[(uint)PlatformFile.Number(r, "code", 0)] = (uint)PlatformFile.Number(r, "offset", 0);

            foreach (XElement r in chipset.Elements("mmio").Elements("register"))
                Store(memory, PlatformFile.Number(r, "address", 0), PlatformFile.Number(r, "value", 0), Bytes((uint)PlatformFile.Number(r, "width", 32)));
            foreach (XElement p in chipset.Elements("io").Elements("port"))
                Store(ports, PlatformFile.Number(p, "address", 0), PlatformFile.Number(p, "value", 0), Bytes((uint)PlatformFile.Number(p, "width", 8)));
            foreach (XElement pair in chipset.Elements("io").Elements("indexed"))
            {
                uint indexPort = (uint)PlatformFile.Number(pair, "indexPort", 0);
                foreach (XElement r in pair.Elements("register"))
                    indexed[IndexKey(indexPort, (uint)PlatformFile.Number(r, "index", 0))] = (byte)PlatformFile.Number(r, "value", 0);
            }
        }

        public static ChipsetState Instance
        {
            get { return instance.Value; }
        }

        public uint MchBase { get; private set; }

        /// <summary>An access width given in bits (8/16/32) or in bytes (1/2/4).</summary>
        public static int Bytes(uint dataWidth)
        {
            switch (dataWidth)
            {
                case 1: case 8: return 1;
                case 2: case 16: return 2;
                case 4: case 32: return 4;
                default: throw PlatformFile.Fault("Unsupported data width {0}", dataWidth);
            }
        }

        public uint ReadMemory(uint address, uint dataWidth)
        {
            lock (sync) return (uint)Load(memory, address, Bytes(dataWidth));
        }

        public void WriteMemory(uint address, uint value, uint dataWidth)
        {
            lock (sync) Store(memory, address, value, Bytes(dataWidth));
        }

        public void ModifyMemory(uint address, uint andMask, uint orMask, uint dataWidth)
        {
            lock (sync)
            {
                int n = Bytes(dataWidth);
                Store(memory, address, (Load(memory, address, n) & ~(ulong)andMask) | orMask, n);
            }
        }

        public uint ReadPort(uint port, uint dataWidth)
        {
            lock (sync) return (uint)Load(ports, port, Bytes(dataWidth));
        }

        public void WritePort(uint port, uint value, uint dataWidth)
        {
            lock (sync) Store(ports, port, value, Bytes(dataWidth));
        }

        public void ModifyPort(uint port, uint andMask, uint orMask, uint dataWidth)
        {
            lock (sync)
            {
                int n = Bytes(dataWidth);
                Store(ports, port, (Load(ports, port, n) & ~(ulong)andMask) | orMask, n);
            }
        }

        /// <summary>Index/data pair: the index goes out on the index port, the data port then reaches that register.</summary>
        public uint ReadIndexed(uint indexPort, uint index, uint dataPort, uint dataWidth)
        {
            lock (sync)
            {
                Store(ports, indexPort, index, 1);
                // The dataPort argument is ignored. Indexed registers live in their own table,
                // keyed by index port and index, so a plain ReadPort or WritePort on the data port
                // never reaches them. On hardware, the data port carries whichever register the
                // last index write selected.
                return (uint)Load(indexed, IndexKey(indexPort, index), Bytes(dataWidth));
            }
        }

        public void WriteIndexed(uint indexPort, uint index, uint dataPort, uint value, uint dataWidth)
        {
            lock (sync)
            {
                Store(ports, indexPort, index, 1);
                Store(indexed, IndexKey(indexPort, index), value, Bytes(dataWidth));
            }
        }

        public void ModifyIndexed(uint indexPort, uint index, uint dataPort, uint andMask, uint orMask, uint dataWidth)
        {
            lock (sync)
            {
                int n = Bytes(dataWidth);
                ulong key = IndexKey(indexPort, index);
                Store(ports, indexPort, index, 1);
                Store(indexed, key, (Load(indexed, key, n) & ~(ulong)andMask) | orMask, n);
            }
        }

        /// <summary>The MMIO address behind an MCHBAR register code.</summary>
        public uint MchbarAddress(uint code)
        {
            uint offset;
            if (!mchbarOffsets.TryGetValue(code, out offset))
                throw PlatformFile.Fault("MCHBAR register code {0} is not defined on this platform", code);
            return MchBase + offset;
        }

        private static ulong IndexKey(uint indexPort, uint index)
        {
            return ((ulong)indexPort << 32) | index;
        }

        /// <summary>Little-endian load; bytes nothing claims read as 0xFF (an unclaimed bus cycle).</summary>
        private static ulong Load(Dictionary<ulong, byte> space, ulong address, int count)
        {
            ulong value = 0;
            for (int i = count - 1; i >= 0; i--)
            {
                byte b;
                if (!space.TryGetValue(address + (ulong)i, out b))
                    b = 0xFF;
                value = (value << 8) | b;
            }
            return value;
        }

        private static void Store(Dictionary<ulong, byte> space, ulong address, ulong value, int count)
        {
            for (int i = 0; i < count; i++)
                space[address + (ulong)i] = (byte)(value >> (8 * i));
        }
    }
}
