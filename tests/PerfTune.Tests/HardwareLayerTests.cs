/*
 * Drives the server's virtual device command processor with init, read and apply commands. Answers
 * are compared with the processor's registers read through IMsrWrapper. Commands answer through a
 * callback: Send builds a command around a Reply's handler, queues it, and blocks until the
 * handler signals or 10 s pass. Other tests cover the monitor plugin's temperature reading, the
 * disk store persisting values to a file a new instance reads back, an item the machine lacks
 * being refused, and a hardware read failing. Tests that write the turbo ratio or the disk store
 * put the old value back in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Intel.GenericParameters.Input;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.HardwareAbstraction;
using Intel.PerfTune.Monitoring;
using Intel.PerfTune.Plugins;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.ServerUtilities;
using Intel.PerfTune.VirtualDevices;
using Intel.Utilities;
using Xunit;

namespace PerfTune.Tests
{
    /// <summary>
    /// The hardware path on the simulated machine: the server's virtual device command processor turns item
    /// commands into hardware messages that reach the stand-in devices through the driver wrappers;
    /// the monitors read through it, and the disk store keeps values across a restart.
    /// </summary>
    [Collection("Server")]
    public class HardwareLayerTests
    {
        // Turbo ratio limit for one active core: MSR_TURBO_RATIO_LIMIT (0x1AD) bits 7:0, written live
        private const ItemId TurboRatio = ItemId.TURBO_MODE_ONE_CORE_MAX_RATIO;

        /// <summary>
        /// The processor from the IoC container, the same one the server's knobs and monitors send
        /// their commands to.
        /// </summary>
        private readonly IVirtualDeviceCommandProcessor m_vdcp;

        public HardwareLayerTests(ServerFixture server)
        {
            m_vdcp = IoC.Resolve<IVirtualDeviceCommandProcessor>();
        }

        /// <summary>The answer the processor gives to one command.</summary>
        private sealed class Reply
        {
            /// <summary>
            /// Starts unset. Handler assigns the fields before setting it, so once Wait returns the
            /// fields hold the answer.
            /// </summary>
            private readonly ManualResetEvent m_done = new ManualResetEvent(false);

            public ErrorTypes Status;
            public object Value;
            public List<Exception> Errors;

            public void Handler(IVirtualDeviceCommandMessage sender, EventId IdOfEvent, ItemId IdOfItem, ErrorTypes status, object ReturnValue, List<Exception> ErrorInfo)
            {
                Status = status;
                Value = ReturnValue;
                Errors = ErrorInfo;
                m_done.Set();
            }

            public Reply Wait()
            {
                // A 10 s limit makes a missing answer fail the test instead of hanging it.
                Assert.True(m_done.WaitOne(TimeSpan.FromSeconds(10)), "the processor answered");
                return this;
            }
        }

        /// <summary>Queues the command as the knobs and monitors do, and waits for its answer.</summary>
        private Reply Send(Func<VirtualDeviceResponse, IVirtualDeviceCommandMessage> command)
        {
            var reply = new Reply();
            // The factory receives the handler as the command's callback, so the answer lands in
            // this Reply.
            IVirtualDeviceCommandMessage message = command(reply.Handler);
            m_vdcp.AddErrorInfo(message.IdOfEvent);
            // SendMessage returns false when the processor refuses the command, as it does for an
            // absent item.
            Assert.True(m_vdcp.SendMessage(message));
            return reply.Wait();
        }

        private static ulong ReadMsr(MsrAddressCodeEnum msr)
        {
            ulong value;
            Assert.True(IoC.Resolve<IMsrWrapper>().ReadMsr(msr, out value));
            return value;
        }

        private static float TurboRatioInMsr()
        {
            // Keeps bits 7:0 as a float: a register whose low byte is 0x26 gives 38.
            return ReadMsr(MsrAddressCodeEnum.TurboMode1CoreRatioLimit) & 0xFF;
        }

        [Fact]
        public void Initializing_An_Item_Returns_Its_Setting_Read_From_The_Processor()
        {
            Reply reply = Send(cb => new VirtualDeviceInitCommand(TurboRatio, cb));

            Assert.Equal(ErrorTypes.NO_ERROR, reply.Status);
            // The setting is also an IParameterInput, which is where its current value is read.
            var setting = (IInitializedSetting)reply.Value;
            Assert.Equal(TurboRatioInMsr(), ((IParameterInput)setting).Value);
            Assert.True(setting.ApplySupported);
            Assert.NotNull(setting.SystemDefaultValue);
            Assert.NotNull(setting.ValueOnBoot);
        }

        /// <summary>
        /// Each expected value has the exact type the device returns. Assert.Equal on boxed objects
        /// compares the types too, so the fan speed must be a ushort, not an int.
        /// </summary>
        [Theory]
        [InlineData(ItemId.CoreRatioLimit, 34f)]                    // BIOS setting (a committed item: read as committed)
        [InlineData(ItemId.HOST_CLOCK_FREQUENCY, 100f)]             // ICC clock
        [InlineData(ItemId.CPU_FAN_SPEED_MONITOR, (ushort)1420)]    // ACPI fan
        [InlineData(ItemId.Dimm0TempMon, 35.5f)]                    // DIMM thermal sensor on SMBus
        [InlineData(ItemId.MAX_TURBO_SPEED_MONITOR, 3800f)]         // derived: bus clock x highest turbo ratio (of 4 cores)
        public void Each_Device_Reads_Its_Item_From_The_Machine(ItemId item, object expected)
        {
            // With the 100 MHz host clock of the row above, the 3800 MHz expected for the derived
            // item means a highest turbo ratio of 38.
            Reply reply = Send(cb => new VirtualDeviceReadCommand(item, cb));

            Assert.Equal(ErrorTypes.NO_ERROR, reply.Status);
            Assert.Equal(expected, reply.Value);
        }

        [Fact]
        public void An_Applied_Value_Reaches_The_Processor_And_Reads_Back()
        {
            var original = (float)Send(cb => new VirtualDeviceReadCommand(TurboRatio, cb)).Value;
            // The processor's read and the register itself must agree before anything is written.
            Assert.Equal(TurboRatioInMsr(), original);
            float proposed = original + 1;
            try
            {
                Reply apply = Send(cb => new VirtualDeviceApplyCommand(TurboRatio, cb, proposed));
                Assert.Equal(ErrorTypes.NO_ERROR, apply.Status);
                // An accepted apply answers with true as its value.
                Assert.Equal(true, apply.Value);

                Assert.Equal(proposed, TurboRatioInMsr());
                Assert.Equal(proposed, Send(cb => new VirtualDeviceReadCommand(TurboRatio, cb)).Value);
            }
            finally
            {
                // Writes the recorded ratio back even if an assert failed, and the register is
                // checked once more afterwards.
                Send(cb => new VirtualDeviceApplyCommand(TurboRatio, cb, original));
            }
            Assert.Equal(original, TurboRatioInMsr());
        }

        [Fact]
        public void The_Monitor_Implementation_Reads_The_Processor_Temperature()
        {
            // Single fails unless the plugin manager holds exactly one VdcpMonitorImpl.
            IMonitoringImpl monitors = IoC.Resolve<IPluginManager>().Monitors.OfType<VdcpMonitorImpl>().Single();
            var id = new MonitorID(ItemIdUtil.GetNonReservedName(ItemId.CPU_CORE_TEMPERATURE_MONITOR));
            Assert.Contains(monitors.AvailableMonitors.Keys, m => m.ID.Equals(id));
            var read = new ManualResetEvent(false);
            ValueID value = null;

            // The callback can report other monitors too, so only this monitor's value is kept
            // before signalling.
            Assert.True(monitors.ReadMonitorValue(new[] { id }, (impl, monitor, v) => { if (monitor.Equals(id)) { value = v; read.Set(); } }));

            Assert.True(read.WaitOne(TimeSpan.FromSeconds(10)), "the monitor was read");
            // TjMax (MSR_TEMPERATURE_TARGET bits 23:16) less the digital readout below it (IA32_THERM_STATUS bits 22:16)
            ulong tjMax = (ReadMsr(MsrAddressCodeEnum.IA32TemperatureTarget) >> 16) & 0xFF;
            ulong readout = (ReadMsr(MsrAddressCodeEnum.IA32ThermStatus) >> 16) & 0x7F;
            // For example, a target of 100 and a readout of 35 give 65.
            Assert.Equal((decimal)(tjMax - readout), value.Normalized);
        }

        [Fact]
        public void The_Disk_Store_Keeps_Its_Values_Across_A_Restart()
        {
            IDiskStoreDevice store = IoC.Resolve<IDiskStoreDevice>();
            IComparable current = store.ReadCurrentValue(TurboRatio);
            // The store must already hold a value for the ratio item; it is restored in the
            // finally block.
            Assert.NotNull(current);
            try
            {
                store.StoreCurrentValue(TurboRatio, (float)current + 1);
                // PersistData writes the values to the store file, which the new instance below
                // reads.
                store.PersistData();

                // a restarted server opens the same store file
                var restarted = new DiskStoreDevice();
                Assert.Equal(store.DiskStoreFileName, restarted.DiskStoreFileName);
                Assert.Equal((float)current + 1, restarted.ReadCurrentValue(TurboRatio));
                // Enum.GetValues returns an aliased value once per name, so Distinct checks each
                // value once.
                foreach (ItemId item in Enum.GetValues(typeof(ItemId)).Cast<ItemId>().Distinct())
                {
                    AssertSame(store.ReadDefaultValue(item), restarted.ReadDefaultValue(item), item);
                    AssertSame(store.ReadCurrentValue(item), restarted.ReadCurrentValue(item), item);
                    AssertSame(store.ReadValueAtBoot(item), restarted.ReadValueAtBoot(item), item);
                }
            }
            finally
            {
                store.StoreCurrentValue(TurboRatio, current);
                // Persisted again so the file also goes back to the recorded value.
                store.PersistData();
            }
        }

        private static void AssertSame(IComparable stored, IComparable reloaded, ItemId item)
        {
            // Both must be null, or share a runtime type and compare as equal. The type check
            // comes first, since a float's CompareTo throws when given a value of another type.
            Assert.True(stored == null ? reloaded == null : reloaded != null && stored.GetType() == reloaded.GetType() && stored.CompareTo(reloaded) == 0,
                string.Format("{0}: stored {1}, reloaded {2}", item, stored, reloaded));
        }

        [Fact]
        public void An_Item_The_Machine_Does_Not_Have_Is_Refused()
        {
            // a four-core processor has no six-core turbo ratio
            const ItemId missing = ItemId.TURBO_MODE_SIX_CORE_MAX_RATIO;

            // Init and apply are refused by returning false, while a read of the absent item
            // throws an ApplicationException. Nothing is queued, so the null callbacks are never
            // called.
            Assert.False(m_vdcp.CheckDevicePresence(missing));
            Assert.False(m_vdcp.SendMessage(new VirtualDeviceInitCommand(missing, null)));
            Assert.False(m_vdcp.SendMessage(new VirtualDeviceApplyCommand(missing, null, 40f)));
            Assert.Throws<ApplicationException>(() => m_vdcp.SendMessage(new VirtualDeviceReadCommand(missing, null)));
        }

        [Fact]
        public void A_Failed_Hardware_Read_Is_Answered_With_The_Error()
        {
            // another SMBus tool holds the system SMBus lock: the DIMM thermal sensor cannot be read
            using (var smbus = new Mutex(false, @"Global\Access_SMBUS.HTP.Method"))
            {
                // While this process holds the named global SMBus mutex, the DIMM sensor read
                // fails. The lock must be acquired within 1 s.
                Assert.True(smbus.WaitOne(1000));
                try
                {
                    Reply reply = Send(cb => new VirtualDeviceReadCommand(ItemId.Dimm0TempMon, cb));

                    Assert.NotEqual(ErrorTypes.NO_ERROR, reply.Status);
                    Assert.Null(reply.Value);
                    // A failed read answers with a non-success status, no value and at least one
                    // exception.
                    Assert.NotEmpty(reply.Errors);
                }
                finally
                {
                    smbus.ReleaseMutex();
                }
            }
            // Once the mutex is released, the same read succeeds again.
            Assert.Equal(ErrorTypes.NO_ERROR, Send(cb => new VirtualDeviceReadCommand(ItemId.Dimm0TempMon, cb)).Status);
        }
    }
}
