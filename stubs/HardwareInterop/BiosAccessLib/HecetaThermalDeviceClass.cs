// Stand-in for the Heceta thermal device coclass of BiosAccessLib (COM interop, Intel BIOS access library): the
// BIOS table of an SMBus fan/thermal controller, read from stubs/platform.xml:
//   <heceta type= smbusAddress= tControl=>
//     <fan role="cpu|frontChassis|rearChassis|memory|vr" pwm= tach=/>  <tach index= usage=/>
//     <pwm index= fanUsages="list"/>  <zone index= usage=/>
// (the simulated board has none: its sensors are reported through ACPI).
using System;
using System.Linq;
using System.Xml.Linq;
using HardwareInterop;

namespace BiosAccessLib
{
    internal sealed class HecetaThermalDeviceClass : HecetaThermalDevice
    {
        private readonly XElement table;

        public HecetaThermalDeviceClass(XElement table)
        {
            this.table = table;
        }

        public void GetCpuFanData(out byte PwmAssignment, out byte TachAssignment)
        {
            Fan("cpu", out PwmAssignment, out TachAssignment);
        }

        public void GetFrontChassisFanData(out byte PwmAssignment, out byte TachAssignment)
        {
            Fan("frontChassis", out PwmAssignment, out TachAssignment);
        }

        public void GetRearChassisFanData(out byte PwmAssignment, out byte TachAssignment)
        {
            Fan("rearChassis", out PwmAssignment, out TachAssignment);
        }

        public void GetMemoryFanData(out byte PwmAssignment, out byte TachAssignment)
        {
            Fan("memory", out PwmAssignment, out TachAssignment);
        }

        public void GetVoltageRegulatorFanData(out byte PwmAssignment, out byte TachAssignment)
        {
            Fan("vr", out PwmAssignment, out TachAssignment);
        }

        /// <summary>The fan usage of a tachometer input; an input the table does not list is not connected.</summary>
        public void GetFanTachUsage(byte TachIndex, out byte FanTachUsage)
        {
            XElement tach = Indexed("tach", TachIndex);
            if (tach == null)
                throw PlatformFile.Fault("Heceta tachometer {0} is not connected", TachIndex);
            FanTachUsage = (byte)PlatformFile.Number(tach, "usage", 0);
        }

        public void GetPwmInfo(byte PwmIndex, out int Enabled, out Array FanUsages)
        {
            XElement pwm = Indexed("pwm", PwmIndex);
            Enabled = pwm == null ? 0 : 1;
            FanUsages = pwm == null ? new byte[0] : PlatformFile.List(pwm, "fanUsages", typeof(byte));
        }

        public void GetSmbusAddress(out byte SmbusAddress)
        {
            SmbusAddress = (byte)PlatformFile.Number(table, "smbusAddress", 0);
        }

        public void GetTControlTemp(out float TControlTemp)
        {
            TControlTemp = PlatformFile.Real(table, "tControl", 0);
        }

        public void GetTempUsage(byte ZoneIndex, out int Enabled, out byte TempUsage)
        {
            XElement zone = Indexed("zone", ZoneIndex);
            Enabled = zone == null ? 0 : 1;
            TempUsage = zone == null ? (byte)0 : (byte)PlatformFile.Number(zone, "usage", 0);
        }

        private void Fan(string role, out byte pwm, out byte tach)
        {
            XElement fan = table.Elements("fan").FirstOrDefault(f => PlatformFile.Text(f, "role") == role);
            pwm = fan == null ? (byte)0 : (byte)PlatformFile.Number(fan, "pwm", 0);
            tach = fan == null ? (byte)0 : (byte)PlatformFile.Number(fan, "tach", 0);
        }

        private XElement Indexed(string kind, byte index)
        {
            return table.Elements(kind).FirstOrDefault(e => PlatformFile.Number(e, "index", 0) == index);
        }
    }
}
