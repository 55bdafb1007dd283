// Stand-in for the BiosAccessLib.IBiosTableAccess COM interface (Intel BIOS access library): the simulated
// board's BIOS tuning tables (stubs/platform.xml, <bios>).
namespace BiosAccessLib
{
    /// <summary>
    /// Declares the BIOS table queries: register addresses, SMI values, and one Get method per
    /// device kind, keyed by implementation type.
    /// </summary>
    public interface IBiosTableAccess
    {
        uint MchBaseAddress { get; }

        byte SmiCommandValue { get; }

        byte SmiPort { get; }

        uint TcoBaseAddress { get; }

        byte get_ControlType(byte DeviceType, byte ImplementationType);

        void GetAcpiClockDevice(byte ImplementationType, out AcpiClockDevice Device);

        void GetAcpiVoltageDevice(byte ImplementationType, out AcpiVoltageDevice Device);

        void GetBiosSettingDevice(byte ImplementationType, out BiosSettingDevice Device);

        void GetGpioVoltageDevice(byte ImplementationType, out GpioVoltageDevice Device);

        void GetHecetaThermalDevice(byte ImplementationType, out HecetaThermalDevice Device);

        void GetSmbusClockDevice(byte ImplementationType, out SmbusClockDevice Device);

        void GetSmbusVoltageDevice(byte ImplementationType, out SmbusVoltageDevice Device);

        void StubTables(string acpiTable, string spttTable, string biosSettingTable);
    }
}
