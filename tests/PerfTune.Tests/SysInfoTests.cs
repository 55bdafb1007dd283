using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.SysInfo;
using Intel.Utilities;
using Xunit;

namespace PerfTune.Tests
{
    /// <summary>
    /// System information as the server builds it from the metadata's component list: processor details from
    /// CPUID, BIOS and board from SMBIOS, memory and processor properties from WMI, with their display rules.
    /// </summary>
    [Collection("Server")]
    public class SysInfoTests
    {
        public SysInfoTests(ServerFixture server)
        {
        }

        [Fact]
        public void Components_List_Processor_Bios_Board_And_Memory_With_Display_Values()
        {
            IList<IComponentInfo> components = IoC.Resolve<IPlatformInfo>().Components;
            // Single throws when a name is missing or repeated, so per-DIMM names are read with
            // Where below.
            string Display(string name) => components.Single(c => c.Name == name).Value.Display;

            // Sorted because the component order is not asserted.
            Assert.Equal(new[] { "SystemInformation/BIOS", "SystemInformation/Memory", "SystemInformation/Motherboard", "SystemInformation/Processor" },
                components.Select(c => c.Category.Path).Distinct().OrderBy(p => p));
            Assert.Equal("Processor", components.Single(c => c.Name == "ProcessorName").Metadata["Name"]);

            // processor: CPUID, and WMI values through their qualifiers and reformatters
            Assert.Contains("i7-2600K", Display("ProcessorName"));
            Assert.Equal("8", Display("ProcessorThreads"));
            Assert.Equal("0xa", Display("ProcessorModel"));
            Assert.Equal("3,400 MHz", Display("ProcessorMaxClockSpeed"));
            Assert.Equal("x64", Display("ProcessorArchitecture"));
            Assert.Equal("8.00 MB", Display("ProcessorL3Cache"));

            // BIOS and board: SMBIOS structures 0 and 2
            Assert.Equal("BCZ6810H.86A.0024.2011.0408.1725", Display("BiosVersion"));
            Assert.Equal("4.00 MB", Display("BiosRomSize"));
            Assert.Equal("DZ68BC", Display("MotherboardModel"));

            // memory: one component per DIMM, told apart by its instance
            IComponentInfo[] capacities = components.Where(c => c.Name == "MemoryCapacity").ToArray();
            Assert.Equal(new[] { "0", "1" }, capacities.Select(c => c.Metadata["Instance"]));
            Assert.All(capacities, c => Assert.Equal("4.00 GB", c.Value.Display));
            Assert.Equal(new[] { "ChannelA-DIMM0", "ChannelB-DIMM0" },
                components.Where(c => c.Name == "MemoryDeviceLocator").Select(c => c.Value.Display));
        }
    }

    /// <summary>
    /// The display rules of the system information values (Reformat), each through its own code.
    /// </summary>
    public class SysInfoReformatTests
    {
        /// <summary>
        /// A reformatter as PlatformInfo finds it by the name the metadata gives.
        /// </summary>
        private static string Reformat(string reformatter, string input)
        {
            // Passing true makes an unknown reformatter name throw instead of returning null.
            var type = typeof(PlatformInfo).Assembly.GetType("Intel.PerfTune.SysInfo.Reformat." + reformatter, true);
            // Invoked through the interface method, as the reformatter is found by name.
            MethodInfo reformat = type.GetInterface("IReformatter").GetMethod("Reformat");
            return (string)reformat.Invoke(Activator.CreateInstance(type), new object[] { input });
        }

        [Theory]
        [InlineData("UnitsMHz", "3400", "3,400 MHz")]
        [InlineData("UnitsMHz", "1333 MHz", "1,333 MHz")]
        [InlineData("UnitsMHz", "fast", "fast")]
        [InlineData("MemoryKilobytes", "1024 kilobytes", "1.00 MB")]
        [InlineData("MemoryKilobytes", "512", "512.00 KB")]
        [InlineData("MemoryBytes", "1536", "1.50 KB")]
        [InlineData("MemoryBytes", "4294967296", "4.00 GB")]
        [InlineData("MemoryBytes", "1125899906842624", "1,024.00 TB")]
        [InlineData("MemoryBytes", "-1", "-1")]
        [InlineData("DriveBytes", "500107862016", "500.11 GB")]
        [InlineData("DriveKilobytes", "1000", "1.00 MB")]
        [InlineData("HideOther", "Other", null)]
        [InlineData("HideOther", " unknown ", null)]
        [InlineData("HideOther", "Kingston", "Kingston")]
        [InlineData("ShowHex", "255", "0xff")]
        [InlineData("ShowHex", "n/a", "n/a")]
        [InlineData("DisplayHexstring", "4B696E6773746F6E20", "Kingston")]
        [InlineData("DisplayHexstring", "4G", "4G")]
        public void Reformatters_Apply_Their_Display_Rules(string reformatter, string input, string expected)
        {
            Assert.Equal(expected, Reformat(reformatter, input));
        }
    }
}
