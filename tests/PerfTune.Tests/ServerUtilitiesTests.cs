/*
 * Tests the server utilities in two groups: pure functions checked against fixed inputs, and reads
 * from the simulated machine that the server fixture brings up. The first group gives item ids to
 * ItemIdUtil for names, value types, item kinds and meters. It also drives PrioritizedQueue
 * through its high/normal/low rotation and gives raw 64-bit register values and field ids to
 * ProcessorDataCompare to decode, test and encode fields. The second group reads ProcessorDetails
 * and XmpSupport after the drivers are registered. The XMP cases that change a DIMM's SPD byte put
 * it back before returning, because every test in the Server collection shares that machine state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.ServerUtilities;
using Intel.PerfTune.ServerUtilities.XMP;
using Intel.Utilities;
using Xunit;
using ProcessorDetails = Intel.PerfTune.ServerUtilities.ProcessorDetails.ProcessorDetails;
using SmbusControl = Intel.PerfTune.DriverWrappers.ISmbusControl;

namespace PerfTune.Tests
{
    /// <summary>
    /// The server utilities that need no machine: the item vocabulary, the prioritized message queue and the
    /// decoding of processor register fields.
    /// </summary>
    public class ServerUtilitiesTests
    {
        /// <summary>
        /// Several enum members share one value, so a reserved marker such as RESERVED_ITEM_START
        /// resolves to the ordinary item declared with the same value.
        /// RESERVED_ITEM_DEPENDENCY_UNKNOWN has no such alias and keeps its own name.
        /// </summary>
        [Theory]
        [InlineData(ItemId.RESERVED_ITEM_START, "MAX_NON_TURBO_RATIO")]
        [InlineData(ItemId.RESERVED_ITEM_VOLTAGE_END, "CPU_IO_VOLTAGE")]
        [InlineData(ItemId.ThermalControlModeActive, "THERMAL_MODE")]
        [InlineData(ItemId.FanSpeedUsageMax, "AUX_FAN_SPEED_MONITOR")]
        [InlineData(ItemId.RESERVED_ITEM_DEPENDENCY_UNKNOWN, "RESERVED_ITEM_DEPENDENCY_UNKNOWN")]
        public void An_Item_Is_Named_By_Its_First_Declared_Non_Reserved_Name(ItemId item, string name)
        {
            Assert.Equal(name, ItemIdUtil.GetNonReservedName(item));
        }

        /// <summary>
        /// The CPU_IO_VOLTAGE row covers the fallback: an item with no localized text comes back as
        /// its enum name.
        /// </summary>
        [Theory]
        [InlineData(ItemId.TCL, "tCL")]
        [InlineData(ItemId.CPU_VOLTAGE, "Voltage CPU")]
        [InlineData(ItemId.CPU_CORE4_TEMPERATURE_MONITOR, "Temperature CPU Core 4")]
        [InlineData(ItemId.CPU_IO_VOLTAGE, "CPU_IO_VOLTAGE")]
        public void Items_Have_Localized_Names_Or_Their_Own_Name(ItemId item, string name)
        {
            Assert.Equal(name, ItemIdUtil.GetLocalizedItemIdString(item));
        }

        /// <summary>
        /// Each row pairs an item with the CLR type of its value and its kind. Monitors such as
        /// CPU_SPEED_MONITOR count as derived settings, not monitoring items, so the kind depends
        /// on the item's range and not on its name.
        /// </summary>
        [Theory]
        [InlineData(ItemId.MAX_NON_TURBO_RATIO, typeof(float), ItemType.SETTING_ITEM_TYPE)]
        [InlineData(ItemId.TCL, typeof(int), ItemType.SETTING_ITEM_TYPE)]
        [InlineData(ItemId.TURBO_MODE_ENABLE, typeof(bool), ItemType.SETTING_ITEM_TYPE)]
        [InlineData(ItemId.THERMAL_MODE, typeof(ThermalControlMode), ItemType.SETTING_ITEM_TYPE)]
        [InlineData(ItemId.FANCONTROLLER_03_DC_MIN, typeof(float), ItemType.SETTING_ITEM_TYPE)]
        [InlineData(ItemId.FANCONTROLLER_07_OFFMODE, typeof(bool), ItemType.SETTING_ITEM_TYPE)]
        [InlineData(ItemId.TEMP_GPU_HCTA_RANGE, typeof(float), ItemType.SETTING_ITEM_TYPE)]
        [InlineData(ItemId.CPU_SPEED_MONITOR, typeof(float), ItemType.DERIVED_SETTING_TYPE)]
        [InlineData(ItemId.UNCORE_SPEED_MONITOR, typeof(float), ItemType.DERIVED_SETTING_TYPE)]
        [InlineData(ItemId.CPU_FAN_SPEED_MONITOR, typeof(ushort), ItemType.MONITORING_ITEM_TYPE)]
        [InlineData(ItemId.CPU_CORE_TEMPERATURE_MONITOR, typeof(float), ItemType.MONITORING_ITEM_TYPE)]
        [InlineData(ItemId.PCH_VOLTAGE_MONITOR, typeof(float), ItemType.MONITORING_ITEM_TYPE)]
        public void Items_Have_The_Type_And_Kind_Of_Their_Range(ItemId item, Type type, ItemType kind)
        {
            Assert.Equal(type, ItemIdUtil.GetType(item));
            Assert.Equal(kind, ItemIdUtil.GetItemType(item));
        }

        [Fact]
        public void An_Item_Outside_The_Ranges_Has_No_Type()
        {
            // Two kinds of failure are checked: an id outside every range raises
            // ArgumentException. A derived item asked for a meter raises a plain Exception, and
            // xUnit's Throws demands that exact type, so a subclass would fail this line.
            Assert.Throws<ArgumentException>(() => ItemIdUtil.GetType(ItemId.RESERVED_ITEM_DEPENDENCY_UNKNOWN));
            Assert.Throws<ArgumentException>(() => ItemIdUtil.GetItemType(ItemId.RESERVED_ITEM_DEPENDENCY_UNKNOWN));
            Assert.Throws<Exception>(() => ItemIdUtil.GetMeterType(ItemId.CPU_SPEED_MONITOR));
        }

        /// <summary>
        /// Only monitoring items have a meter, and each maps one to one to a MeterTypes member,
        /// including the UNKNOWN_OTHER catch-alls.
        /// </summary>
        [Theory]
        [InlineData(ItemId.UNKNOWN_OTHER_FAN_SPEED_MONITOR, MeterTypes.Fan_UNKNOWN_OTHER)]
        [InlineData(ItemId.AUX_FAN_SPEED_MONITOR, MeterTypes.Fan_AUX)]
        [InlineData(ItemId.UNKNOWN_OTHER_TEMPERATURE_MONITOR, MeterTypes.Temp_UNKNOWN_OTHER)]
        [InlineData(ItemId.SYS_AMBIENT4_TEMPERATURE_MONITOR, MeterTypes.Temp_SYS_AMBIENT4)]
        [InlineData(ItemId.POS_12_VOLT_RAIL_MONITOR, MeterTypes.Voltage_12)]
        [InlineData(ItemId.STANDBY3_3_VOLTAGE_MONITOR, MeterTypes.Voltage_3P3_STANDBY)]
        [InlineData(ItemId.MEMORY_VOLTAGE_MONITOR, MeterTypes.Voltage_MEMORY)]
        [InlineData(ItemId.PCH_VOLTAGE_MONITOR, MeterTypes.Voltage_PCH_VCC)]
        public void Monitor_Items_Map_To_Their_Meter(ItemId item, MeterTypes meter)
        {
            Assert.Equal(meter, ItemIdUtil.GetMeterType(item));
        }

        [Fact]
        public void The_Queue_Serves_Four_High_Two_Normal_Then_One_Low()
        {
            // Eleven messages are queued before any retrieval, so the rotation is seen with all
            // three queues full at first.
            var queue = new PrioritizedQueue<string>();
            foreach (var message in new[] { "H1", "H2", "H3", "H4", "H5", "H6" })
                queue.SendMessage(message, MessagePriority.High);
            foreach (var message in new[] { "N1", "N2", "N3" })
                queue.SendMessage(message, MessagePriority.Normal);
            foreach (var message in new[] { "L1", "L2" })
                queue.SendMessage(message, MessagePriority.Low);

            Assert.Equal(11, queue.Count);
            // The rotation is four high, two normal, one low. On the second pass only H5 and H6
            // remain in the high queue and N3 in the normal queue, so each queue gives what it has
            // and the next queue's turn follows at once.
            var order = Enumerable.Range(0, 11).Select(i => queue.RetrieveMessage()).ToArray();
            Assert.Equal(new[] { "H1", "H2", "H3", "H4", "N1", "N2", "L1", "H5", "H6", "N3", "L2" }, order);
            Assert.Equal(0, queue.Count);
            // Retrieving from an empty queue throws instead of returning a default value.
            Assert.Throws<ApplicationException>(() => queue.RetrieveMessage());
        }

        /// <summary>
        /// A high message served when the others had run out does not leave the high count below zero: the next round
        /// again serves four high messages before a normal one.
        /// </summary>
        [Fact]
        public void The_Queue_Keeps_Four_High_To_One_Normal_After_The_Other_Queues_Ran_Out()
        {
            var queue = new PrioritizedQueue<string>();
            // Each round queues five high messages and one normal message, then drains all six.
            foreach (var round in new[] { new[] { "H1", "H2", "H3", "H4", "H5", "N1" }, new[] { "H6", "H7", "H8", "H9", "H10", "N2" } })
            {
                foreach (var message in round)
                    queue.SendMessage(message, message[0] == 'H' ? MessagePriority.High : MessagePriority.Normal);
                var order = Enumerable.Range(0, 6).Select(i => queue.RetrieveMessage()).ToArray();
                // In round one, H1 to H4 come first, then N1, then H5 is served alone because the
                // normal queue is empty. Round two must start again with four high messages (H6 to
                // H9) before N2.
                Assert.Equal(new[] { round[0], round[1], round[2], round[3], round[5], round[4] }, order);
            }
        }

        /// <summary>
        /// Worked values from these rows: 0x26 in the low byte gives 38, and 0x23 in the fourth
        /// byte gives 35. 0x22 in the second byte gives 34, and the low nibble 3 of 0x000A1003
        /// gives 3. 0x03C0 gives 960 and 0x0168 gives 360. Bits 17 to 19 of 0x000E0000 give 7. The
        /// expected 97 equals 0x308, which is 776, divided by eight.
        /// </summary>
        [Theory]
        [InlineData(0x23242526UL, ProcessorDataType.PROCESSOR_TURBO_MODE_ONE_CORE_MAX_RATIO, 38f)]
        [InlineData(0x23242526UL, ProcessorDataType.PROCESSOR_TURBO_MODE_FOUR_CORE_MAX_RATIO, 35f)]
        [InlineData(0x0000100070002200UL, ProcessorDataType.PROCESSOR_MAX_NON_TURBO_RATIO, 34f)]
        [InlineData(0x000A1003UL, ProcessorDataType.PROCESSOR_PACKAGE_POWER_UNIT, 3f)]
        [InlineData(0x002E03C0016802F8UL, ProcessorDataType.PROCESSOR_PACKAGE_MAX_POWER, 960f)]
        [InlineData(0x002E03C0016802F8UL, ProcessorDataType.PROCESSOR_PACKAGE_MIN_POWER, 360f)]
        [InlineData(0x000E0000UL, ProcessorDataType.PROCESSOR_OVERCLOCKING_BINS, 7f)]
        [InlineData(0x0000000000000308UL, ProcessorDataType.PROCESSOR_TURBO_MODE_POWER_MAX, 97f)]
        public void Register_Fields_Decode_To_Their_Values(ulong register, ProcessorDataType field, float value)
        {
            // The field's AND mask is looked up first and passed in, so decoding relies on the
            // same mask table as the encode test below.
            Assert.Equal(value, ProcessorDataCompare.GetCurrentValue(register, field, ProcessorDataCompare.GetAndMaskForDataType(field)));
        }

        /// <summary>
        /// PROCESSOR_PACKAGE_LOCK is true only with bit 63 set. The last row uses a field id with
        /// no mask entry: Compare reports false even for an all-ones register, while
        /// GetAndMaskForDataType throws for that id.
        /// </summary>
        [Theory]
        [InlineData(0x0000100070002200UL, ProcessorDataType.PROCESSOR_RATIO_LIMIT_PROGRAMMABLE, true)]
        [InlineData(0x0000100070002200UL, ProcessorDataType.PROCESSOR_TDP_PROGRAMMABLE_BIT, true)]
        [InlineData(0x000083B600DD82F8UL, ProcessorDataType.PROCESSOR_PACKAGE_LOCK, false)]
        [InlineData(0x8000000000000000UL, ProcessorDataType.PROCESSOR_PACKAGE_LOCK, true)]
        [InlineData(0x77UL, ProcessorDataType.PROCESSOR_TURBO_MODE_AVAILABLE, true)]
        [InlineData(0x88300000UL, ProcessorDataType.PROCESSOR_THERMAL_STATUS_BIT, false)]
        [InlineData(0xFFFFFFFFFFFFFFFFUL, ProcessorDataType.MAX_NON_TURBO_RATIO, false)]
        public void Register_Flags_Read_As_Set_Only_When_All_Their_Bits_Are(ulong register, ProcessorDataType field, bool set)
        {
            Assert.Equal(set, ProcessorDataCompare.Compare(field, register));
        }

        [Fact]
        public void Register_Fields_Encode_Writes_And_Their_Ranges()
        {
            // turbo is enabled by clearing its disable bit 38
            Assert.Equal(0UL, ProcessorDataCompare.GetOrMaskForDataType(ProcessorDataType.PROCESSOR_TURBO_MODE_ENABLE, true));
            // Disabling turbo sets bit 38, and the AND mask isolates that same bit, so a write
            // clears bit 38 and then ORs it back only for false.
            Assert.Equal(1UL << 38, ProcessorDataCompare.GetOrMaskForDataType(ProcessorDataType.PROCESSOR_TURBO_MODE_ENABLE, false));
            Assert.Equal(1UL << 38, ProcessorDataCompare.GetAndMaskForDataType(ProcessorDataType.PROCESSOR_TURBO_MODE_ENABLE));
            // Ratio 40 is 0x28, shifted into the second byte under the mask 0xFF00.
            Assert.Equal(0x2800UL, ProcessorDataCompare.GetOrMaskForDataType(ProcessorDataType.PROCESSOR_TURBO_MODE_TWO_CORE_MAX_RATIO, 40UL));
            Assert.Equal(0xFF00UL, ProcessorDataCompare.GetAndMaskForDataType(ProcessorDataType.PROCESSOR_TURBO_MODE_TWO_CORE_MAX_RATIO));

            // An 8-bit ratio field holds 2^8 = 256 values. The reported maximum is that count,
            // 256, not 255.
            Assert.Equal(256UL, ProcessorDataCompare.GetTotalNumberOfValuesFromOffset(ProcessorDataType.PROCESSOR_TURBO_MODE_ONE_CORE_MAX_RATIO));
            Assert.Equal(256f, ProcessorDataCompare.GetMaxValueFromOffset(ProcessorDataType.PROCESSOR_TURBO_MODE_ONE_CORE_MAX_RATIO));
            Assert.Equal(1f, ProcessorDataCompare.GetNextValueFromOffset(ProcessorDataType.PROCESSOR_TURBO_MODE_POWER_MAX, 8));

            // A bool cannot be encoded into a multi-bit ratio field, and a field id with no mask
            // entry fails the dictionary lookup.
            Assert.Throws<InvalidOperationException>(() => ProcessorDataCompare.GetOrMaskForDataType(ProcessorDataType.PROCESSOR_TURBO_MODE_ONE_CORE_MAX_RATIO, true));
            Assert.Throws<KeyNotFoundException>(() => ProcessorDataCompare.GetAndMaskForDataType(ProcessorDataType.MAX_NON_TURBO_RATIO));
        }
    }

    /// <summary>
    /// The server utilities on the simulated machine (stubs/platform.xml), with the drivers the server registered:
    /// the processor details from CPUID and the MSRs, the XMP profile from the DIMMs' SPD.
    /// </summary>
    [Collection("Server")]
    public class ServerUtilitiesOnTheMachineTests
    {
        /// <summary>
        /// The fixture is unused in the body. xUnit creates it once for the Server collection and
        /// injects it, so the simulated machine and its drivers exist before any test here runs.
        /// </summary>
        public ServerUtilitiesOnTheMachineTests(ServerFixture server)
        {
        }

        [Fact]
        public void Processor_Details_Describe_The_Core_I7_2600K()
        {
            // Trim removes the padding around the brand string so the comparison is against the
            // bare text.
            Assert.Equal("Intel(R) Core(TM) i7-2600K CPU @ 3.40GHz", ProcessorDetails.GetProcessorBrandString().Trim());
            Assert.Equal("Sandybridge", ProcessorDetails.Codename);
            Assert.Equal(6, ProcessorDetails.Family);
            Assert.Equal(0xA, ProcessorDetails.Model);
            Assert.Equal(2, ProcessorDetails.ExtModel);
            Assert.Equal(7, ProcessorDetails.Stepping);
            Assert.Equal(4, ProcessorDetails.CoreCount);
            Assert.Equal(8, ProcessorDetails.ThreadCount);
            // The test machine reports 8 threads on 4 cores, which matches 2 threads per core.
            Assert.Equal(2, ProcessorDetails.ThreadsPerCore);
            Assert.Equal(0x28U, ProcessorDetails.MicrocodeUpdate);
            Assert.Equal(98, ProcessorDetails.TemperatureSensorBase);
            Assert.True(ProcessorDetails.IsEISTEnabled());
            Assert.Contains("AVX", ProcessorDetails.ProcessorInstructions);
            // The ECX feature names are joined with the EDX ones before the prefix check, so VMX
            // and EIST must lead the ECX list.
            Assert.StartsWith("VMX, EIST", ProcessorDetails.EcxProcessorFeatures + ProcessorDetails.EdxProcessorFeatures);
        }

        [Fact]
        public void Processor_Details_Find_The_Unlocked_Turbo_And_Its_Power_Limits()
        {
            Assert.True(ProcessorDetails.IsTurboModeSupported());
            Assert.True(ProcessorDetails.IsTurboModeRatioProgrammable());
            Assert.True(ProcessorDetails.IsTurboModeRatioReadable());
            Assert.Equal(0x7FFF, ProcessorDetails.NumOverclockingBinsSupported());
            Assert.False(ProcessorDetails.IsNonUnlockedClarkdale());

            var tdp = ProcessorDetails.TdpSettingsInfo;
            Assert.Equal(0.125m, tdp.PowerUnitRatio);
            // These are the same 960 and 360 that the register test above decodes from raw fields,
            // next to a power unit ratio of 0.125.
            Assert.Equal(960f, tdp.PackagePowerMax);
            Assert.Equal(360f, tdp.PackagePowerMin);
            Assert.True(tdp.IsTdpProgrammable);
            Assert.False(tdp.IsTdpPackageLocked);
            Assert.False(tdp.IsTdpIACoreLocked);
            Assert.False(tdp.IsTdpGfxCoreLocked);
        }

        [Fact]
        public void Xmp_Support_Reads_The_Dimms_Profile_1()
        {
            // Init must run before Status or Profiles are read, because it reads the DIMMs' SPD
            // through the registered SMBus driver.
            var xmp = new XmpSupport();
            xmp.Init();

            // Status is a flag set. The simulated DIMMs report XMP present with only profile 1
            // usable, so Profiles has one key.
            Assert.Equal(XmpStatus.XmpPresent | XmpStatus.XmpAvailableProfile1, xmp.Status);
            Assert.Equal(new[] { XmpSelection.Profile1 }, xmp.Profiles.Keys);
            var profile = (XmpProfile)xmp.Profiles[XmpSelection.Profile1];
            Assert.False(xmp.AllowUnsupportedProfiles);
            Assert.Equal(1600f, profile.GetProfileValue<float>(XmpProfileSettings.MemoryFrequency));
            // The last argument is xUnit's decimal precision: voltage is compared to 3 places and
            // the multiplier to 2, so small float rounding passes.
            Assert.Equal(1.65f, profile.GetProfileValue<float>(XmpProfileSettings.MemoryVoltage), 3);
            Assert.Equal(12f, profile.GetProfileValue<float>(XmpProfileSettings.MemoryMultiplier), 2);
            Assert.Equal(9f, profile.GetProfileValue<float>(XmpProfileSettings.tCL));
            Assert.Equal(9f, profile.GetProfileValue<float>(XmpProfileSettings.tRCD));
            Assert.Equal(9f, profile.GetProfileValue<float>(XmpProfileSettings.tRP));
            Assert.Equal(24f, profile.GetProfileValue<float>(XmpProfileSettings.tRASmin));
        }

        /// <summary>
        /// Each row overwrites one SPD byte of the DIMM at SMBus address 0x51. The expected status
        /// keeps XmpPresent and adds the reason no profile is offered.
        /// </summary>
        [Theory]
        [InlineData(0x51, 2, 0x0C, XmpStatus.XmpPresent | XmpStatus.XmpNotRegDIMM)]
        [InlineData(0x51, 0xB1, 0x00, XmpStatus.XmpPresent | XmpStatus.XmpNotPresent)]
        [InlineData(0x51, 0xBA, 0x0F, XmpStatus.XmpPresent | XmpStatus.XmpNotMatching)]
        public void Xmp_Support_Offers_No_Profile_For_Dimms_It_Cannot_Use(byte dimm, byte offset, byte value, XmpStatus status)
        {
            var smbus = IoC.Resolve<SmbusControl>();
            byte original;
            // The byte is saved first so the finally block can put it back. Otherwise the changed
            // SPD would reach the other tests in the shared Server collection.
            smbus.ByteRead(dimm, offset, out original);
            // Mask 0xFF with the new value replaces the byte before XmpSupport is created, so Init
            // reads the changed SPD.
            smbus.ByteReadModifyWrite(dimm, offset, 0xFF, value);
            try
            {
                var xmp = new XmpSupport();
                xmp.Init();

                Assert.Equal(status, xmp.Status);
                // In each rejected case the profile dictionary stays empty, not just flagged.
                Assert.Empty(xmp.Profiles);
            }
            finally
            {
                // The same call with the saved byte restores the DIMM even when an assertion above
                // fails.
                smbus.ByteReadModifyWrite(dimm, offset, 0xFF, original);
            }
        }
    }
}
