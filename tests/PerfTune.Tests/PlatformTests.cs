/*
 * Checks, on the simulated machine, that platform detection accepts the processor, that the two
 * SmbiosData parsers in different namespaces decode the BIOS, board and memory-device records, and
 * that the ACPI driver from DriverFactory answers while a raw device call without the privilege is
 * refused. The class joins no collection, so it does not use the shared server fixture.
 */
using System.Linq;
using Intel.PlatformDetection;
using Intel.XTU.Common.AcpiDriverAccess;
using Intel.XTU.Common.DriverAccess;
using Xunit;

namespace PerfTune.Tests
{
    /// <summary>
    /// Platform detection and SMBIOS parsing on the simulated machine (stubs/platform.xml) through the WMI stand-in,
    /// and the ACPI driver's privilege.
    /// </summary>
    public class PlatformTests
    {
        [Fact]
        public void The_Simulated_Sandy_Bridge_Desktop_Is_Supported()
        {
            var detection = new PlatformDetection();
            Assert.True(detection.IsXtuSupported());
            Assert.True(detection.IsSandybridgeDesktop);
            Assert.True(detection.IsIntegratedGraphicsPresent());
            // The CPU string is checked with Contains, so any brand text around the model number
            // is allowed.
            Assert.Contains("i7-2600K", detection.GetCpuString());
        }

        [Fact]
        public void Smbios_Records_Parse_In_Both_Parsers()
        {
            // GetStructureList takes the SMBIOS structure type (0 is BIOS information, 2 the
            // baseboard); Single requires exactly one record, and the cast fails if the parser
            // returns another class for it.
            var bios = (Intel.Utilities.Smbios.SmbiosType0)new Intel.Utilities.Smbios.SmbiosData().GetStructureList(0).Single();
            Assert.Equal("Intel Corp.", bios.BiosVendor);
            Assert.Equal("04/08/2011", bios.BiosReleaseDate);

            var board = (Intel.Utilities.Smbios.SmbiosType2)new Intel.Utilities.Smbios.SmbiosData().GetStructureList(2).Single();
            Assert.Equal("DZ68BC", board.Product);

            // Memory devices (type 17) are read with the other parser, whose records are cast to
            // its own SmbiosType17; two devices of size 4096 each are expected.
            var memory = new Intel.PlatformDetection.SmbiosData().GetStructureList(17);
            Assert.Equal(2, memory.Count);
            Assert.All(memory, m => Assert.Equal(4096, (int)((SmbiosType17)m).Size));
            var dimm = (SmbiosType17)memory[0];
            Assert.Equal(MemoryDeviceType.DDR3, dimm.MemoryType);
            Assert.Equal("Kingston", dimm.Manufacturer);
            Assert.Equal("KHX1600C9D3/4G", dimm.PartNumber);
            Assert.Equal(2, dimm.Attributes);
        }

        [Fact]
        public void The_Acpi_Driver_Answers_Only_While_Its_Privilege_Is_Held()
        {
            IAcpiDriver driver = DriverFactory.GetDriver();
            Assert.True(driver.IsEnabled);
            Assert.Equal(1000u, driver.GetSamplingPeriod());

            // the same request without the privilege: the scope above put the token back as it was
            uint period;
            var device = new AccessDriver(@"\\.\ICTDev");
            // The out variable is required by the signature and is never read, because the call
            // must throw DriverAccessException.
            Assert.Throws<DriverAccessException>(() => device.DeviceIoControl(Constants.CTL_CODE(0x22, 0x800, 0, 0), out period));
        }
    }
}
