/*
 * Checks the remoting contract's identifier and value types as dictionary keys, and that the
 * tuning state and profiles survive serialization. ContractTests needs no server.
 * ContractRoundTripTests runs in the "Server" collection and resolves the live ITuning from the
 * IoC container. It copies the state through a BinaryFormatter round trip in memory and compares
 * the copy with the original, key by key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.RemotingBoundary2;
using Intel.Utilities;
using Xunit;

namespace PerfTune.Tests
{
    /// <summary>
    /// The remoting contract's identifiers: what clients and the server use as dictionary keys.
    /// </summary>
    public class ContractTests
    {
        [Fact]
        public void Identifiers_Are_Keys_By_Kind_And_Exact_Name()
        {
            // The two keys share a name but differ in kind, and both fit in one dictionary.
            var keys = new Dictionary<BaseID, string>
            {
                { new KnobID("CPU_VOLTAGE"), "knob" },
                { new MonitorID("CPU_VOLTAGE"), "monitor" },
            };

            // Equality takes in the ID's kind and its exact, case-sensitive name.
            Assert.Equal("knob", keys[new KnobID("CPU_VOLTAGE")]);
            Assert.Equal("monitor", keys[new MonitorID("CPU_VOLTAGE")]);
            Assert.False(keys.ContainsKey(new ProfileID("CPU_VOLTAGE")));
            Assert.False(keys.ContainsKey(new KnobID("cpu_voltage")));
            // == compares by value, comparison with null gives false, and CompareTo orders by
            // name.
            Assert.True(new KnobID("A") == new KnobID("A"));
            Assert.True(new KnobID("A") != null);
            Assert.True(new KnobID("A").CompareTo(new KnobID("B")) < 0);
        }

        /// <summary>
        /// A float 1.1 is not the double 1.1 in binary, yet the pair must count as equal. The
        /// boolean true must equal 1. Float 4.5 must differ from 4, and the string "4" from the
        /// number 4.
        /// </summary>
        [Theory]
        [InlineData(4f, 4, true)]
        [InlineData(1.1f, 1.1d, true)]
        [InlineData(true, 1, true)]
        [InlineData(4.5f, 4, false)]
        [InlineData("4", 4, false)]
        [InlineData("Auto", "Auto", true)]
        public void Values_Are_The_Same_Key_When_Their_Numbers_Are_Whatever_The_Type(object left, object right, bool same)
        {
            var a = new ValueID((IComparable)left);
            var b = new ValueID((IComparable)right);
            var keys = new Dictionary<ValueID, string> { { a, "a" } };

            Assert.Equal(same, a.Equals(b));
            Assert.Equal(same, a == b);
            // ContainsKey also needs equal hash codes, so equal values must hash alike whatever
            // their types.
            Assert.Equal(same, keys.ContainsKey(b));
        }
    }

    /// <summary>
    /// The tuning state and the profiles as remoting hands them to a client: by value, through the BinaryFormatter.
    /// </summary>
    [Collection("Server")]
    public class ContractRoundTripTests
    {
        public ContractRoundTripTests(ServerFixture server)
        {
        }

        /// <summary>
        /// The stream is rewound after writing; Deserialize would otherwise start reading at its
        /// end.
        /// </summary>
        private static T RoundTrip<T>(T graph)
        {
            var formatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, graph);
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }

        [Fact]
        public void The_Tuning_State_Crosses_With_Its_Knobs_And_Auto_Values()
        {
            // Picks the first knob with a hardware-controlled mode to check the auto value in the
            // copy.
            var state = (State)IoC.Resolve<ITuning>().CurrentState;
            var auto = state.Knobs.Values.First(k => k.HardwareControlledMode != null);

            var copy = RoundTrip(state);

            Assert.Equal(state.Knobs.Keys.OrderBy(k => k.ToString()), copy.Knobs.Keys.OrderBy(k => k.ToString()));
            // Looks up the copy with freshly built KnobIDs, so the copied keys must match new IDs
            // of the same name, not the original instances.
            Assert.All(state.Knobs, knob => Assert.Equal(knob.Value.Active.ID, copy.Knobs[new KnobID(knob.Key.ToString())].Active.ID));

            var copied = copy.Knobs[auto.Configuration.ID];
            Assert.Equal(auto.HardwareControlledMode.ID, copied.HardwareControlledMode.ID);
            Assert.Equal(auto.HardwareControlledMode.Operand, copied.HardwareControlledMode.Operand);
            // The auto value's raw object keeps its concrete type after the copy.
            var setting = Assert.IsType<HardwareControlledModeSetting>(copied.HardwareControlledMode.RawValue);
            Assert.Equal(((HardwareControlledModeSetting)auto.HardwareControlledMode.RawValue).Value, setting.Value);
            Assert.Equal(auto.SupportedValues.Select(v => v.RawValue), copied.SupportedValues.Select(v => v.RawValue));
        }

        [Fact]
        public void A_Profile_Crosses_With_Its_Values()
        {
            var profile = (Profile)((State)IoC.Resolve<ITuning>().CurrentState).ToProfile();
            profile.Name = "Round trip";

            var copy = RoundTrip(profile);

            Assert.Equal(profile.ID, copy.ID);
            Assert.Equal("Round trip", copy.Name);
            // Created must survive the copy unchanged, along with the ID and name.
            Assert.Equal(profile.Created, copy.Created);
            Assert.NotEmpty(copy.Values);
            Assert.All(profile.Values, value => Assert.Equal(value.Value, copy.Values[new KnobID(value.Key.ToString())]));
        }
    }
}
