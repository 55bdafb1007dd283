/*
 * Drives the tuning service resolved from the container through propose, activate and discard,
 * mostly via small helpers that wrap one knob and one value in a dictionary. Each test re-reads
 * knob data from CurrentState after every step. Live changes are checked against the processor
 * register, read directly through the MSR wrapper. Reboot-required changes are checked against the
 * BIOS setting and the committed profile in the store. The boot-check tests write profile files
 * directly, run a fresh TransactionManager.Init on them, and put the files back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using BiosAccessLib;
using Intel.PerfTune.HardwareAbstraction;
using Intel.PerfTune.Plugins;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.ServerUtilities;
using Intel.PerfTune.Tuning;
using Intel.Utilities;
using Xunit;

namespace PerfTune.Tests
{
    /// <summary>
    /// Tuning (TransactionManager as ITuning, over the knobs and the plug-in manager) on the simulated machine:
    /// the knobs and their values, a live change reaching the processor's MSR, discarding, a reboot-required change
    /// committed to the BIOS, the XMP profile of the DIMMs' SPD, the dependency rules, and the boot check
    /// (TransactionManager.Init: boot errors, last-known-good profile). Every test puts back the values it changes.
    /// </summary>
    [Collection("Server")]
    public class TuningTests
    {
        /// <summary>
        /// Identifiers shared by several tests; the two profile IDs are the keys the store's
        /// Profiles dictionary is read with for the committed and last-known-good profiles.
        /// </summary>
        private static readonly KnobID Ratio1 = new KnobID("MaxTurboRatio1Core");
        private static readonly KnobID Cas = new KnobID("tCL");
        private static readonly ProfileID CommittedId = new ProfileID("CommittedState");
        private static readonly ProfileID LastKnownGoodId = new ProfileID("LastKnownGoodProfile");

        /// <summary>
        /// Resolved from the container; the fixture argument is taken only so xUnit builds the
        /// server before this constructor runs.
        /// </summary>
        private readonly ITuning m_tuning;

        public TuningTests(ServerFixture server)
        {
            m_tuning = IoC.Resolve<ITuning>();
        }

        private KnobData Knob(KnobID id)
        {
            // Reads CurrentState on every call, so the result reflects the latest propose,
            // activate or discard rather than an earlier snapshot.
            return (KnobData)m_tuning.CurrentState.Knobs[id];
        }

        private KnobData Knob(string id)
        {
            return Knob(new KnobID(id));
        }

        private IState Propose(KnobID id, decimal value)
        {
            IState result;
            // The Boolean result is ignored here; callers check Valid on the returned state, and
            // the invalid-value test checks the return value itself.
            m_tuning.Propose(new Dictionary<KnobID, ValueID> { { id, new ValueID(value) } }, out result);
            return result;
        }

        private void Apply(KnobID id, decimal value)
        {
            // Asserting validity first keeps Activate from running on a rejected proposal, which
            // throws InvalidOperationException as the invalid-value test shows.
            Assert.True(Propose(id, value).Valid);
            m_tuning.Activate();
        }

        private void Discard()
        {
            IState result;
            // The returned state is dropped; callers read CurrentState afterwards.
            m_tuning.Discard(out result);
        }

        private static decimal? Proposed(IState result, string id)
        {
            // A knob with nothing proposed has a null Proposed value, which maps to null here
            // instead of throwing, so tests compare against decimal?.
            KnobValue value = ((KnobData)result.Knobs[new KnobID(id)]).Proposed;
            return value == null ? (decimal?)null : value.Operand;
        }

        private static ulong TurboRatioMsr()
        {
            ulong value;
            // Reads the register through the MSR wrapper, bypassing the tuning layer, so the check
            // shows the value reached the processor.
            Assert.True(IoC.Resolve<IMsrWrapper>().ReadMsr(MsrAddressCodeEnum.TurboMode1CoreRatioLimit, out value));
            // Only the low byte is compared as the single-core ratio; a raw value of 0x2A2B2C2D
            // masks to 0x2D, which is 45.
            return value & 0xFF;
        }

        /// <summary>The CAS latency the BIOS (stand-in) sets at the next boot: the value of its setting table entry.</summary>
        private decimal? CasLatencyForNextBoot()
        {
            ushort index;
            // The setting holds an index into the knob's supported values rather than the latency,
            // so it is mapped back through SupportedValues; with values starting at 5, index 0
            // means a latency of 5.
            new BiosSettingControlClass().ReadSetting((byte)BiosImplementationType.CAS_LATENCY, out index);
            return Knob(Cas).SupportedValues[index].Operand;
        }

        [Fact]
        public void Current_State_Lists_The_Machines_Knobs_With_Their_Values()
        {
            IDictionary<KnobID, IKnob> knobs = m_tuning.CurrentState.Knobs;

            // a 4-core Sandy Bridge: four turbo ratios, and no turbo power/current limit MSR (0x1AC)
            foreach (string id in new[] { "MaxTurboRatio4Core", "HostClockFrequency", "tCL", "MemorySpeed", "XMP" })
            {
                Assert.Contains(new KnobID(id), knobs.Keys);
            }
            foreach (string id in new[] { "MaxTurboRatio5Core", "TurboCurrentMax", "TurboPowerMax" })
            {
                Assert.DoesNotContain(new KnobID(id), knobs.Keys);
            }
            foreach (KnobData knob in knobs.Values)
            {
                Assert.True(new[] { knob.Active, knob.Default, knob.Boot }.All(v => v != null && v.RawValue != null), knob.Configuration.ID + " has its values");
                // A settable knob may also sit at its hardware-controlled mode, which this check
                // accepts even outside the supported list.
                Assert.True(!knob.Settable || knob.SupportedValues.Contains(knob.Active) || knob.Active == knob.HardwareControlledMode,
                    knob.Configuration.ID + " is at a supported value");
            }
            // The first and last supported values bound the ranges on this machine: turbo ratios
            // 34 to 57 and CAS latency 5 to 15.
            Assert.Equal(new decimal?[] { 34, 57 }, new[] { Knob(Ratio1).SupportedValues.First().Operand, Knob(Ratio1).SupportedValues.Last().Operand });
            Assert.Equal(new decimal?[] { 5, 15 }, new[] { Knob(Cas).SupportedValues.First().Operand, Knob(Cas).SupportedValues.Last().Operand });
        }

        [Fact]
        public void Activating_A_Turbo_Ratio_Writes_It_To_The_Processor()
        {
            decimal original = Knob(Ratio1).Active.Operand.Value;
            try
            {
                // One step up needs the active ratio below 57, the top supported value.
                IState result = Propose(Ratio1, original + 1);
                Assert.True(result.Valid);
                Assert.False(result.RebootRequired);
                m_tuning.Activate();

                Assert.Equal(original + 1, Knob(Ratio1).Active.Operand);
                // Activation clears the proposal once it has been applied.
                Assert.Null(Knob(Ratio1).Proposed);
                Assert.Equal((ulong)original + 1, TurboRatioMsr());
                // The derived turbo speed is the ratio times the host clock; for example, ratio 35
                // at a clock of 100 gives 3500.
                Assert.Equal((original + 1) * Knob("HostClockFrequency").Active.Operand, Knob("MaxTurboCPUSpeed").Active.Operand);
            }
            finally
            {
                // Apply asserts that the restoring proposal is valid before activating it, so a
                // failed restore fails the test.
                Apply(Ratio1, original);
            }
            // Checked after finally, so the register confirms the restore took effect.
            Assert.Equal((ulong)original, TurboRatioMsr());
        }

        [Fact]
        public void Discard_Drops_The_Proposal()
        {
            decimal active = Knob(Ratio1).Active.Operand.Value;
            // One step down needs the active ratio above 34, the lowest supported value.
            Assert.True(Propose(Ratio1, active - 1).Valid);
            Assert.Equal(active - 1, Knob(Ratio1).Proposed.Operand);

            Discard();

            // Discard clears the proposals of every knob, not only the one proposed.
            Assert.All(m_tuning.CurrentState.Knobs.Values, k => Assert.Null(((KnobData)k).Proposed));
            Assert.False(m_tuning.CurrentState.RebootRequired);
            Assert.Equal(active, Knob(Ratio1).Active.Operand);
            // The register still holds the active ratio, so the proposal did not reach the
            // processor.
            Assert.Equal((ulong)active, TurboRatioMsr());
        }

        [Fact]
        public void A_Reboot_Required_Knob_Is_Committed_To_The_Bios_For_The_Next_Boot()
        {
            IProfileStore store = IoC.Resolve<IProfileStore>();
            // Taken before the change; Restore uses it to write the committed profile back.
            IDictionary<ProfileID, IProfile> saved = store.Profiles;
            decimal original = Knob(Cas).Active.Operand.Value;
            try
            {
                // CAS latency needs a reboot, so activation commits the value for the next boot
                // instead of changing the active one.
                Assert.True(Propose(Cas, original + 1).RebootRequired);
                m_tuning.Activate();

                // Active keeps the booted value; the new one shows up as Committed, in the BIOS
                // setting and in the stored committed profile.
                Assert.Equal(original, Knob(Cas).Active.Operand);
                Assert.Equal(original + 1, Knob(Cas).Committed.Operand);
                Assert.Equal(original + 1, CasLatencyForNextBoot());
                Assert.Equal(new ValueID(original + 1), store.Profiles[CommittedId].Values[Cas]);
            }
            finally
            {
                // proposing the active value is no change to the transaction manager: the original is committed back
                // through the knob, as TransactionManager.Shutdown commits the pending values
                Intel.PerfTune.Knobs.Knob knob = IoC.Resolve<IPluginManager>().Knobs[Cas];
                knob.Propose(new ValueID(original));
                knob.Activate(true);
                // Writes the committed profile file back as it was before the test, whatever the
                // knob's commit left in it.
                Restore(saved, CommittedId);
            }
            // Checked after finally: the BIOS setting again maps to the original latency.
            Assert.Equal(original, CasLatencyForNextBoot());
        }

        [Fact]
        public void The_Xmp_Knob_Offers_The_Profile_Of_The_Dimms_And_Proposes_Its_Memory_Settings()
        {
            // Index 0 is None and index 1 is the only profile offered, so proposing 1 below
            // selects that profile.
            Assert.Equal(new[] { "None", "1600 MHz 9-9-9-24" }, Knob("XMP").SupportedValues.Select(v => v.Display));
            try
            {
                IState result = Propose(new KnobID("XMP"), 1);

                Assert.True(result.Valid);
                Assert.True(result.RebootRequired);
                // One proposal on the XMP knob fans out to proposals on speed, voltage and the
                // four timings; because those need a reboot, so does the whole state.
                Assert.Equal(1600m, Proposed(result, "MemorySpeed"));
                Assert.Equal(1.65m, Proposed(result, "MemoryVoltage"));
                Assert.Equal(new decimal?[] { 9, 9, 9, 24 }, new[] { "tCL", "tRCD", "tRP", "tRAS" }.Select(id => Proposed(result, id)));
            }
            finally
            {
                // Nothing was activated, so discarding alone puts everything back.
                Discard();
            }
        }

        /// <summary>
        /// A turbo ratio proposed above the ratio for fewer active cores raises that one; one proposed below the ratio
        /// for more active cores lowers those.
        /// </summary>
        [Theory]
        [InlineData("MaxTurboRatio2Core", "MaxTurboRatio1Core", 1)]
        [InlineData("MaxTurboRatio1Core", "MaxTurboRatio3Core", -1)]
        public void A_Turbo_Ratio_Out_Of_Order_Moves_The_Neighbouring_Ratios(string proposed, string adjusted, int step)
        {
            // One step past the neighbour makes the proposal out of order. With ratio 1 at 40,
            // proposing 41 for two cores forces ratio 1 to 41. With ratio 3 at 38, proposing 37
            // for one core forces ratio 3, and ratio 2 between them, down to 37.
            decimal value = Knob(adjusted).Active.Operand.Value + step;
            try
            {
                IState result = Propose(new KnobID(proposed), value);

                Assert.True(result.Valid);
                Assert.Equal(value, Proposed(result, adjusted));
                // In both rows the two-core ratio ends at the same value, either as the proposed
                // knob or as the one lying between the proposed and adjusted ratios.
                Assert.Equal(value, Proposed(result, "MaxTurboRatio2Core"));
            }
            finally
            {
                Discard();
            }
        }

        [Fact]
        public void Turning_Speedstep_Off_Turns_Turbo_Off_And_Locks_The_Turbo_Knobs()
        {
            try
            {
                // Zero turns the knob off.
                IState result = Propose(new KnobID("EISTEnable"), 0);

                Assert.True(result.Valid);
                Assert.Equal(0m, Proposed(result, "TurboModeEnable"));
                // The turbo knobs stay disabled while this proposal is pending; the checks after
                // finally show that discarding enables them again.
                Assert.False(Knob("TurboModeEnable").Enabled);
                Assert.False(Knob(Ratio1).Enabled);
            }
            finally
            {
                Discard();
            }
            Assert.True(Knob("TurboModeEnable").Enabled);
            Assert.True(Knob(Ratio1).Enabled);
        }

        [Theory]
        [InlineData("MaxTurboRatio1Core", 99, "UnsupportedValue")]
        [InlineData("MaxTurboCPUSpeed", 3900, "NotSettable")]
        public void A_Value_The_Knob_Cannot_Take_Makes_The_Proposal_Invalid(string id, int value, string error)
        {
            // In the first row, 99 lies above the ratio range of 34 to 57, which gives
            // UnsupportedValue; in the second, the turbo speed is derived from ratio and clock, so
            // any value gives NotSettable.
            KnobID knob = new KnobID(id);
            decimal active = Knob(knob).Active.Operand.Value;
            try
            {
                IState result;
                // Propose returns false for an invalid proposal but still fills the state with
                // per-knob errors.
                Assert.False(m_tuning.Propose(new Dictionary<KnobID, ValueID> { { knob, new ValueID(value) } }, out result));

                Assert.False(result.Valid);
                Assert.Equal(error, result.Errors[knob]);
                // A rejected proposal leaves no proposed value on the knob.
                Assert.Null(Knob(knob).Proposed);
                // With no valid proposal pending, Activate throws instead of applying anything.
                Assert.Throws<InvalidOperationException>(() => m_tuning.Activate());
                Assert.Equal(active, Knob(knob).Active.Operand);
            }
            finally
            {
                Discard();
            }
        }

        [Fact]
        public void A_Profile_Naming_An_Unknown_Knob_Reports_It_And_Proposes_The_Rest()
        {
            Profile profile = new Profile(new ProfileID("t7.unknown"), "unknown knob");
            profile.Values[new KnobID("NoSuchKnob")] = new ValueID(1);
            // Derived from the active ratio, so the valid entry is known to be supported when the
            // active ratio is above 34.
            profile.Values[Ratio1] = new ValueID(Knob(Ratio1).Active.Operand.Value - 1);
            try
            {
                IState result;
                m_tuning.Propose(profile, out result);

                Assert.Equal("InvalidKnob", result.Errors[new KnobID("NoSuchKnob")]);
                // The knob's proposed value carries the same ValueID the profile held.
                Assert.Equal(profile.Values[Ratio1], Knob(Ratio1).Proposed.ID);
            }
            finally
            {
                Discard();
            }
        }

        [Fact]
        public void Boot_Check_Finds_No_Boot_Errors_And_Keeps_The_Boot_Values_As_Last_Known_Good()
        {
            Assert.Empty(m_tuning.BootErrors);

            IProfile lastKnownGood = IoC.Resolve<IProfileStore>().Profiles[LastKnownGoodId];
            // Every knob's boot value must match its entry in the last-known-good profile, so that
            // profile must have an entry for each knob.
            Assert.All(m_tuning.CurrentState.Knobs, k => Assert.Equal(((KnobData)k.Value).Boot.ID, lastKnownGood.Values[k.Key]));
        }

        /// <summary>
        /// TransactionManager.Init as the server runs it at start, against the server's knobs and profile store: a
        /// committed value saved before the machine booted that the machine did not boot with is a boot error (and the
        /// committed values are cleared), and a boot error keeps the last-known-good profile as it was; a committed
        /// profile saved since the boot is pending and left alone, and the last-known-good profile takes the boot values.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Boot_Check_Compares_The_Values_Committed_Before_The_Boot(bool savedBeforeBoot)
        {
            IProfileStore store = IoC.Resolve<IProfileStore>();
            IDictionary<ProfileID, IProfile> saved = store.Profiles;
            // The boot ratio is the reference point: the committed profile asks for one above it,
            // and the stale last-known-good profile holds one below.
            decimal boot = Knob(Ratio1).Boot.Operand.Value;

            Profile committed = new Profile(CommittedId) { UserVisible = false };
            committed.Metadata["CommittedState"] = bool.TrueString;
            committed.Values[Ratio1] = new ValueID(boot + 1);
            // CAS is committed at its boot value, so only the ratio can mismatch.
            committed.Values[Cas] = Knob(Cas).Boot.ID;
            // The before-boot case is the current time minus the uptime, minus an hour of margin;
            // TickCount is masked to stay non-negative, because it wraps negative after about 24.9
            // days. The other case is the current time, which is after the boot.
            committed.Modified = savedBeforeBoot
                ? DateTime.Now - TimeSpan.FromMilliseconds(Environment.TickCount & int.MaxValue) - TimeSpan.FromHours(1)
                : DateTime.Now;
            IProfile stale = store.Profiles[LastKnownGoodId];
            // One below the boot value, so the test can tell whether Init replaced the
            // last-known-good entry.
            stale.Values[Ratio1] = new ValueID(boot - 1);
            try
            {
                // Both files are written before Init so that it reads them as the saved state.
                Write(committed);
                Write(stale);

                // A fresh manager runs the start-up check against the same store and knobs the
                // server uses.
                TransactionManager manager = new TransactionManager();
                manager.Init();

                IDictionary<ProfileID, IProfile> after = store.Profiles;
                if (savedBeforeBoot)
                {
                    Assert.Equal(new[] { Ratio1 }, manager.BootErrors.Keys);
                    Assert.Equal("CommittedValueMismatch", manager.BootErrors[Ratio1]);
                    Assert.Empty(after[CommittedId].Values);
                    Assert.Equal(new ValueID(boot - 1), after[LastKnownGoodId].Values[Ratio1]);
                }
                else
                {
                    Assert.Empty(manager.BootErrors);
                    // The pending committed profile is left with both of its entries.
                    Assert.Equal(committed.Values, after[CommittedId].Values);
                    Assert.Equal(new ValueID(boot), after[LastKnownGoodId].Values[Ratio1]);
                }
            }
            finally
            {
                // Restored even when an assertion fails, because the server and later tests read
                // these same files.
                Restore(saved, CommittedId);
                Restore(saved, LastKnownGoodId);
            }
        }

        /// <summary>The profile store's file of the profile (ProfileStore: one file a profile).</summary>
        private static string FileOf(ProfileID id)
        {
            // The ID's string form becomes the file name, for example CommittedState.profile.
            return Path.Combine(DirectoryLookup.ApplicationDirectory(), "Profiles", id + ".profile");
        }

        /// <summary>Puts the profile back as it was saved (or deletes it if there was none).</summary>
        private static void Restore(IDictionary<ProfileID, IProfile> saved, ProfileID id)
        {
            if (saved.ContainsKey(id))
                Write(saved[id]);
            else
                File.Delete(FileOf(id));
        }

        /// <summary>Writes the profile as the store keeps it, with its own modification time (the store's Save stamps the present).</summary>
        private static void Write(IProfile profile)
        {
            // File.Create truncates an existing file, so the new profile replaces what was there.
            using (FileStream stream = File.Create(FileOf(profile.ID)))
            {
                // Serializes the whole profile object, including the Modified time set by the
                // caller.
                new BinaryFormatter().Serialize(stream, profile);
            }
        }
    }
}
