// Stand-in support: the simulated SMBus segment with its devices (stubs/platform.xml, <smbus>),
// shared by the whole process like the one PCH SMBus controller.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace HardwareInterop
{
    internal sealed class SmbusSegment
    {
        private static readonly Lazy<SmbusSegment> instance = new Lazy<SmbusSegment>(() => new SmbusSegment(PlatformFile.Section("smbus")));

        private readonly Dictionary<byte, SmbusDevice> devices = new Dictionary<byte, SmbusDevice>();

        private SmbusSegment(XElement smbus)
        {
            foreach (XElement d in smbus.Elements("device"))
            {
                var device = new SmbusDevice(d);
                devices[device.Address] = device;
            }
        }

        public static SmbusSegment Instance
        {
            get { return instance.Value; }
        }

        public object Sync
        {
            get { return devices; }
        }

        /// <summary>The device at a 7-bit address; no device there means no acknowledge and a failed transaction.</summary>
        public SmbusDevice Device(byte address)
        {
            SmbusDevice device;
            if (!devices.TryGetValue(address, out device))
                throw PlatformFile.Fault("SMBus transaction to address 0x{0:X2} was not acknowledged", address);
            return device;
        }
    }
}
