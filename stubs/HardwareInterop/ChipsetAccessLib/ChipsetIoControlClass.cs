// Stand-in for ChipsetAccessLib.ChipsetIoControlClass (COM interop, Intel chipset access library): memory-mapped
// I/O, port I/O and MCHBAR registers of the simulated Sandy Bridge / Z68 machine in stubs/platform.xml.
// Read-modify-writes replace the AND-mask bits with the OR-mask bits.
using HardwareInterop;

namespace ChipsetAccessLib
{
    /// <summary>
    /// Forwards each memory, port and indexed-port call unchanged to the shared
    /// ChipsetState.Instance. MCHBAR accesses first map the offset to a memory address with
    /// MchbarAddress, then use the same memory read or write.
    /// </summary>
    public class ChipsetIoControlClass : ChipsetIoControl
    {
        public void MemoryMappedIoRead(uint Address, uint DataWidth, out uint Value)
        {
            Value = ChipsetState.Instance.ReadMemory(Address, DataWidth);
        }

        public void MemoryMappedIoReadModifyWrite(uint Address, uint AndMask, uint OrMask, uint DataWidth)
        {
            ChipsetState.Instance.ModifyMemory(Address, AndMask, OrMask, DataWidth);
        }

        public void MemoryMappedIoWrite(uint Address, uint Value, uint DataWidth)
        {
            ChipsetState.Instance.WriteMemory(Address, Value, DataWidth);
        }

        public void PortIndexIoRead(uint IndexPort, uint IndexValue, uint DataPort, uint DataWidth, out uint Value)
        {
            Value = ChipsetState.Instance.ReadIndexed(IndexPort, IndexValue, DataPort, DataWidth);
        }

        public void PortIndexIoReadModifyWrite(uint IndexPort, uint IndexValue, uint DataPort, uint AndMask, uint OrMask, uint DataWidth)
        {
            ChipsetState.Instance.ModifyIndexed(IndexPort, IndexValue, DataPort, AndMask, OrMask, DataWidth);
        }

        public void PortIndexIoWrite(uint IndexPort, uint IndexValue, uint DataPort, uint Value, uint DataWidth)
        {
            ChipsetState.Instance.WriteIndexed(IndexPort, IndexValue, DataPort, Value, DataWidth);
        }

        public void PortIoRead(uint DataPort, uint DataWidth, out uint Value)
        {
            Value = ChipsetState.Instance.ReadPort(DataPort, DataWidth);
        }

        public void PortIoReadModifyWrite(uint DataPort, uint AndMask, uint OrMask, uint DataWidth)
        {
            ChipsetState.Instance.ModifyPort(DataPort, AndMask, OrMask, DataWidth);
        }

        public void PortIoWrite(uint DataPort, uint Value, uint DataWidth)
        {
            ChipsetState.Instance.WritePort(DataPort, Value, DataWidth);
        }

        /// <summary>Reads the MCHBAR register the code (MchBarOffset) names.</summary>
        public void ReadMchbarOffset(uint Offset, uint DataWidth, out uint Value)
        {
            ChipsetState chipset = ChipsetState.Instance;
            Value = chipset.ReadMemory(chipset.MchbarAddress(Offset), DataWidth);
        }

        public void WriteMchbarOffset(uint Offset, uint Value, uint DataWidth)
        {
            ChipsetState chipset = ChipsetState.Instance;
            chipset.WriteMemory(chipset.MchbarAddress(Offset), Value, DataWidth);
        }
    }
}
