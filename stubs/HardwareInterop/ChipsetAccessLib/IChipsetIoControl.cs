// Stand-in for the ChipsetAccessLib.IChipsetIoControl / ChipsetIoControl COM interfaces (Intel chipset access
// library): memory-mapped I/O, port I/O and MCHBAR access on the simulated machine in stubs/platform.xml.
namespace ChipsetAccessLib
{
    public interface IChipsetIoControl
    {
        void MemoryMappedIoRead(uint Address, uint DataWidth, out uint Value);

        void MemoryMappedIoReadModifyWrite(uint Address, uint AndMask, uint OrMask, uint DataWidth);

        void MemoryMappedIoWrite(uint Address, uint Value, uint DataWidth);

        void PortIndexIoRead(uint IndexPort, uint IndexValue, uint DataPort, uint DataWidth, out uint Value);

        void PortIndexIoReadModifyWrite(uint IndexPort, uint IndexValue, uint DataPort, uint AndMask, uint OrMask, uint DataWidth);

        void PortIndexIoWrite(uint IndexPort, uint IndexValue, uint DataPort, uint Value, uint DataWidth);

        void PortIoRead(uint DataPort, uint DataWidth, out uint Value);

        void PortIoReadModifyWrite(uint DataPort, uint AndMask, uint OrMask, uint DataWidth);

        void PortIoWrite(uint DataPort, uint Value, uint DataWidth);

        void ReadMchbarOffset(uint Offset, uint DataWidth, out uint Value);

        void WriteMchbarOffset(uint Offset, uint Value, uint DataWidth);
    }

    /// <summary>The coclass interface of ChipsetIoControlClass.</summary>
    public interface ChipsetIoControl : IChipsetIoControl
    {
    }
}
