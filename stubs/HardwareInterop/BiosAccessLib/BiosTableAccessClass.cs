// Stand-in for BiosAccessLib.BiosTableAccessClass (COM interop, Intel BIOS access library): the simulated
// board's BIOS tuning tables (stubs/platform.xml, <bios>): chipset addresses, the BIOS setting devices and the
// real-time clock/voltage/thermal device tables. A device the tables do not describe comes back as null.
using System.Linq;
using System.Xml.Linq;
using HardwareInterop;

namespace BiosAccessLib
{
    public class BiosTableAccessClass : IBiosTableAccess
    {
        /// <summary>get_ControlType results: how a clock or voltage implementation type is controlled in real time.</summary>
        private const byte ControlNone = 0, ControlSmbus = 1, ControlGpio = 2, ControlAcpi = 3;

        /// <summary>DeviceType values of the tables.</summary>
        private const byte DeviceVoltage = 1, DeviceClock = 2;

        public uint MchBaseAddress
        {
            get { return (uint)PlatformFile.Number(BiosState.Instance.Tables, "mchBaseAddress", 0); }
        }

        public byte SmiCommandValue
        {
            get { return (byte)PlatformFile.Number(BiosState.Instance.Tables, "smiCommandValue", 0); }
        }

        public byte SmiPort
        {
            get { return (byte)PlatformFile.Number(BiosState.Instance.Tables, "smiPort", 0); }
        }

        public uint TcoBaseAddress
        {
            get { return (uint)PlatformFile.Number(BiosState.Instance.Tables, "tcoBaseAddress", 0); }
        }

        public byte get_ControlType(byte DeviceType, byte ImplementationType)
        {
            BiosState bios = BiosState.Instance;
            lock (bios.Sync)
            {
                if (DeviceType == DeviceClock)
                {
                    if (bios.Device("smbusClock", ImplementationType) != null) return ControlSmbus;
                    if (bios.Device("acpiClock", ImplementationType) != null) return ControlAcpi;
                }
                else if (DeviceType == DeviceVoltage)
                {
                    if (bios.Device("smbusVoltage", ImplementationType) != null) return ControlSmbus;
                    if (bios.Device("gpioVoltage", ImplementationType) != null) return ControlGpio;
                    if (bios.Device("acpiVoltage", ImplementationType) != null) return ControlAcpi;
                }
                return ControlNone;
            }
        }

        public void GetAcpiClockDevice(byte ImplementationType, out AcpiClockDevice Device)
        {
            XElement table = Table("acpiClock", ImplementationType);
            Device = table == null ? null : new AcpiClockDeviceClass(table);
        }

        public void GetAcpiVoltageDevice(byte ImplementationType, out AcpiVoltageDevice Device)
        {
            XElement table = Table("acpiVoltage", ImplementationType);
            Device = table == null ? null : new AcpiVoltageDeviceClass(table);
        }

        public void GetBiosSettingDevice(byte ImplementationType, out BiosSettingDevice Device)
        {
            BiosState bios = BiosState.Instance;
            lock (bios.Sync)
            {
                BiosSetting setting = bios.Setting(ImplementationType);
                Device = setting == null ? null : new BiosSettingDeviceClass(setting);
            }
        }

        public void GetGpioVoltageDevice(byte ImplementationType, out GpioVoltageDevice Device)
        {
            XElement table = Table("gpioVoltage", ImplementationType);
            Device = table == null ? null : new GpioVoltageDeviceClass(table);
        }

        public void GetHecetaThermalDevice(byte ImplementationType, out HecetaThermalDevice Device)
        {
            XElement table = Table("heceta", ImplementationType);
            Device = table == null ? null : new HecetaThermalDeviceClass(table);
        }

        public void GetSmbusClockDevice(byte ImplementationType, out SmbusClockDevice Device)
        {
            XElement table = Table("smbusClock", ImplementationType);
            Device = table == null ? null : new SmbusClockDeviceClass(table);
        }

        public void GetSmbusVoltageDevice(byte ImplementationType, out SmbusVoltageDevice Device)
        {
            XElement table = Table("smbusVoltage", ImplementationType);
            Device = table == null ? null : new SmbusVoltageDeviceClass(table);
        }

        /// <summary>
        /// Replaces table entries with the given ones: each argument, when not empty, is a &lt;bios&gt; element in
        /// the platform.xml form whose settings and device tables replace those of the same kind and type.
        /// </summary>
        public void StubTables(string acpiTable, string spttTable, string biosSettingTable)
        {
            BiosState bios = BiosState.Instance;
            lock (bios.Sync)
            {
                bios.Replace(new[] { acpiTable, spttTable, biosSettingTable });
            }
        }

        private static XElement Table(string kind, byte implementationType)
        {
            BiosState bios = BiosState.Instance;
            lock (bios.Sync)
            {
                return bios.Device(kind, implementationType);
            }
        }
    }
}
