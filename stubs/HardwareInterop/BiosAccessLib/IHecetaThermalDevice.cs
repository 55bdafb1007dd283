// Stand-in for the BiosAccessLib.IHecetaThermalDevice / HecetaThermalDevice COM interfaces (Intel BIOS access
// library): the BIOS table of an SMBus fan/thermal controller ("Heceta") (stubs/platform.xml, <bios><heceta>).
using System;

namespace BiosAccessLib
{
    public interface IHecetaThermalDevice
    {
        void GetCpuFanData(out byte PwmAssignment, out byte TachAssignment);

        void GetFanTachUsage(byte TachIndex, out byte FanTachUsage);

        void GetFrontChassisFanData(out byte PwmAssignment, out byte TachAssignment);

        void GetMemoryFanData(out byte PwmAssignment, out byte TachAssignment);

        void GetPwmInfo(byte PwmIndex, out int Enabled, out Array FanUsages);

        void GetRearChassisFanData(out byte PwmAssignment, out byte TachAssignment);

        void GetSmbusAddress(out byte SmbusAddress);

        void GetTControlTemp(out float TControlTemp);

        void GetTempUsage(byte ZoneIndex, out int Enabled, out byte TempUsage);

        void GetVoltageRegulatorFanData(out byte PwmAssignment, out byte TachAssignment);
    }

    /// <summary>The coclass interface of a Heceta thermal device.</summary>
    public interface HecetaThermalDevice : IHecetaThermalDevice
    {
    }
}
