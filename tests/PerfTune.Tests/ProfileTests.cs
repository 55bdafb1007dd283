/*
 * Exercises the saved profiles and the rule-driven profile manager of the shared in-process
 * server, and drives power changes by writing the DebugPowerMode registry value that the server's
 * power manager reads. Helpers save profiles copied from the current state with the one-core turbo
 * ratio shifted, and they propose and activate ratios. Helpers also add rules and keep them in
 * m_rules so RemoveRules can undo them in each finally block. WaitFor polls for changes the agent
 * makes after a power switch. Other checks read ActiveRatio or ActiveProfile right after a call,
 * so they expect the manager to react at once to Enabled, Priority and rule removal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Intel.PerfTune.Profiles;
using Intel.PerfTune.RemotingBoundary2;
using Intel.Utilities;
using Microsoft.Win32;
using Xunit;

namespace PerfTune.Tests
{
    /// <summary>
    /// Saved profiles (ProfileStore) and the AC/DC rules of the profile manager and its agent (ProfileManager,
    /// Agent), as the server registered them, over its registry power manager (PowerManagerReg, on AC power: see
    /// ServerFixture). The profiles change the one-core turbo ratio, a knob applied live. Each test deletes the profiles
    /// and rules it adds, disables switching, and puts the ratio and the power mode back.
    /// </summary>
    [Collection("Server")]
    public class ProfileTests
    {
        /// <summary>
        /// The same key ServerFixture writes at start; these tests change only the mode value under
        /// it.
        /// </summary>
        private const string PowerKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Intel\XTUservice";
        private static readonly KnobID Ratio = new KnobID("MaxTurboRatio1Core");

        private readonly IProfileStore m_store;
        private readonly IProfileManager m_manager;
        private readonly ITuning m_tuning;
        /// <summary>
        /// Every rule AddRule creates, for RemoveRules to take off the manager; xUnit builds a new
        /// instance per test, so the list starts empty in each test.
        /// </summary>
        private readonly List<IRule> m_rules = new List<IRule>();

        public ProfileTests(ServerFixture server)
        {
            m_store = server.Service.ProfileStore;
            m_manager = server.Service.ProfileManager;
            m_tuning = IoC.Resolve<ITuning>();
        }

        private decimal ActiveRatio
        {
            // The active value's normalized ID, the form SaveProfile and the assertions use, so a
            // step of -1 means one ratio unit below the live value.
            get { return m_tuning.CurrentState.Knobs[Ratio].Values.Active.ID.Normalized; }
        }

        private ProfileID ActiveProfile
        {
            // Null when no rule holds, as the rule theory expects.
            get { return ((ProfileManager)m_manager).ActiveProfile; }
        }

        /// <summary>
        /// Saves a new profile of the current state with the ratio changed by the step.
        /// </summary>
        private IProfile SaveProfile(string name, int step)
        {
            // Every value of the current state is copied, so the profile matches it except for the
            // ratio; with a live ratio of 40 and a step of -2 the saved ratio is 38.
            var profile = new Profile { Name = name };
            foreach (var value in m_tuning.CurrentState.ToProfile().Values)
            {
                profile.Values[value.Key] = value.Value;
            }
            profile.Values[Ratio] = new ValueID(ActiveRatio + step);
            m_store.Save(profile);
            return profile;
        }

        private void SetRatio(decimal ratio)
        {
            IState state;
            // Propose must accept the ratio, then Activate applies the proposed state.
            Assert.True(m_tuning.Propose(new Dictionary<KnobID, ValueID> { { Ratio, new ValueID(ratio) } }, out state));
            m_tuning.Activate();
        }

        /// <summary>
        /// Adds an enabled rule with one condition, as ProfilesModel.SetAcDcProfiles does.
        /// </summary>
        private IRule AddRule(string id, ProfileID profile, int priority, string condition, string parameter)
        {
            // The t9. prefix marks rules the tests create; the rule is recorded before it is
            // configured, so a failing setter still leaves it for RemoveRules.
            IRule rule = m_manager.AddRule(profile, new RuleID("t9." + id));
            m_rules.Add(rule);
            rule.Priority = priority;
            rule.Enabled = true;
            rule.AddCondition(condition, parameter);
            return rule;
        }

        /// <summary>
        /// Disables switching and removes the rules the test added.
        /// </summary>
        private void RemoveRules()
        {
            m_manager.Enabled = false;
            foreach (IRule rule in m_rules)
            {
                m_manager.RemoveRule(rule);
            }
        }

        private static void SetPowerMode(PowerModeInfo mode)
        {
            // The mode is written as the enum's integer value.
            Registry.SetValue(PowerKey, "DebugPowerMode", (int)mode);
        }

        private static bool WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 100 ms for up to 10 seconds; the condition is checked once more after
            // the loop, so a change that lands at the deadline still counts, and a false result
            // lets the caller's assertion report the timeout.
            while (!condition() && watch.Elapsed.TotalSeconds < 10)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        [Fact]
        public void A_Profile_Saved_From_The_Current_State_Lists_Renames_Updates_And_Deletes()
        {
            IProfile profile = SaveProfile("t9 saved", 0);
            try
            {
                IProfile listed = m_store.Profiles[profile.ID];
                Assert.Equal("t9 saved", listed.Name);
                // The same number of values as the state's own profile shows SaveProfile copied
                // all of them.
                Assert.Equal(m_tuning.CurrentState.ToProfile().Values.Count, listed.Values.Count);
                Assert.Equal(ActiveRatio, listed.Values[Ratio].Normalized);

                // as ProfilesModel.RenameProfile and UpdateProfile do
                listed.Name = "t9 renamed";
                // Nothing has been activated, so ActiveRatio is still the live value and the
                // updated profile stores one below it.
                listed.Values[Ratio] = new ValueID(ActiveRatio - 1);
                m_store.Save(listed);
                IProfile updated = m_store.Profiles[profile.ID];
                Assert.Equal("t9 renamed", updated.Name);
                Assert.Equal(ActiveRatio - 1, updated.Values[Ratio].Normalized);
            }
            finally
            {
                m_store.Delete(profile);
            }
            Assert.False(m_store.Profiles.ContainsKey(profile.ID), "the deleted profile is no longer listed");
        }

        [Fact]
        public void The_Defaults_Profile_Holds_The_Knobs_Defaults_And_Cannot_Be_Deleted()
        {
            IProfile defaults = m_store.DefaultsProfile;

            Assert.Equal("Defaults", defaults.Name);
            // The defaults profile holds the knob's default value ID, not the active one.
            Assert.Equal(m_tuning.CurrentState.Knobs[Ratio].Values.Default.ID, defaults.Values[Ratio]);
            Assert.Throws<InvalidOperationException>(() => m_store.Delete(defaults));
        }

        [Fact]
        public void Applying_A_Profile_Proposes_And_Activates_Its_Values()
        {
            decimal original = ActiveRatio;
            IProfile profile = SaveProfile("t9 applied", -1);
            try
            {
                IState state;
                // Proposing a profile stages its values only: the proposed ratio is one lower
                // while the active ratio stays the original until Activate.
                Assert.True(m_tuning.Propose(m_store.Profiles[profile.ID], out state));
                Assert.Equal(original - 1, state.Knobs[Ratio].Values.Proposed.ID.Normalized);
                Assert.Equal(original, ActiveRatio);

                m_tuning.Activate();
                Assert.Equal(original - 1, ActiveRatio);
            }
            finally
            {
                // This test activated the profile's values, so the ratio is set back before the
                // profile is deleted.
                SetRatio(original);
                m_store.Delete(profile);
            }
        }

        [Fact]
        public void A_Power_Mode_Change_Makes_The_Agent_Apply_The_Rules_Profile()
        {
            decimal original = ActiveRatio;
            IProfile ac = SaveProfile("t9 AC", -1);
            IProfile dc = SaveProfile("t9 DC", -2);
            try
            {
                // Both rules have priority 0 and each holds on one power source only, so exactly
                // one holds at a time; enabling switching on AC applies the AC profile at once, as
                // the next check shows.
                AddRule("ACRule", ac.ID, 0, "ACPower", "true");
                AddRule("DCRule", dc.ID, 0, "DCPower", "true");
                m_manager.Enabled = true;
                Assert.Equal(original - 1, ActiveRatio);

                // The agent reacts to the registry mode after a delay, so the ratio is polled with
                // WaitFor rather than checked directly.
                SetPowerMode(PowerModeInfo.Battery);
                Assert.True(WaitFor(() => ActiveRatio == original - 2), "on battery the agent applies the DC profile");

                SetPowerMode(PowerModeInfo.Ac);
                Assert.True(WaitFor(() => ActiveRatio == original - 1), "back on AC the agent applies the AC profile");

                // switching disabled, the agent restores the state before its first profile
                m_manager.Enabled = false;
                Assert.Equal(original, ActiveRatio);
            }
            finally
            {
                RemoveRules();
                m_store.Delete(ac);
                m_store.Delete(dc);
                SetPowerMode(PowerModeInfo.Ac);
                // The ratio is set only if disabling switching did not already restore it, for
                // instance when an assertion above failed first.
                if (ActiveRatio != original)
                {
                    SetRatio(original);
                }
                // Waits until the power manager reports AC again, so the tests that follow start
                // on AC.
                Assert.True(WaitFor(() => IoC.Resolve<IPowerManager>().PowerMode == PowerModeInfo.Ac), "the power manager is on AC again");
            }
        }

        /// <summary>
        /// Traced on AC, where ACPower=true holds and DCPower holds only with "false": row 1 has
        /// both conditions holding, so the rule holds; row 2 needs all, but DCPower=true fails; row
        /// 3 needs any, and ACPower suffices; row 4 is disabled, so it does not hold even though
        /// its conditions do.
        /// </summary>
        [Theory]
        [InlineData(true, true, "false", true)]
        [InlineData(true, true, "true", false)]
        [InlineData(true, false, "true", true)]
        [InlineData(false, false, "false", false)]
        public void A_Rule_Holds_When_Enabled_And_All_Or_Any_Of_Its_Conditions_Hold(bool enabled, bool requireAll, string onBattery, bool holds)
        {
            // on AC power: "ACPower" = "true" holds, "DCPower" holds when its parameter is "false"
            try
            {
                // The profile ID names no saved profile: only the manager's choice of profile is
                // checked.
                IRule rule = AddRule("Rule", new ProfileID("t9.NoSuchProfile"), 0, "ACPower", "true");
                rule.AddCondition("DCPower", onBattery);
                rule.RequireAll = requireAll;
                rule.Enabled = enabled;
                m_manager.Enabled = true;

                Assert.Equal(holds, rule.ActiveState);
                // With a single rule, the active profile is its profile when it holds and null
                // otherwise.
                Assert.Equal(holds ? rule.ProfileID : null, ActiveProfile);
            }
            finally
            {
                RemoveRules();
            }
        }

        [Fact]
        public void Of_The_Rules_That_Hold_The_One_Of_Highest_Priority_Chooses_The_Profile()
        {
            try
            {
                // Both rules hold on AC, so only priority decides, and the higher number wins: 2
                // over 1 first, then first at 3 over second at 2.
                IRule first = AddRule("First", new ProfileID("t9.First"), 1, "ACPower", "true");
                IRule second = AddRule("Second", new ProfileID("t9.Second"), 2, "ACPower", "true");
                m_manager.Enabled = true;
                Assert.Equal(second.ProfileID, ActiveProfile);

                first.Priority = 3;
                Assert.Equal(first.ProfileID, ActiveProfile);

                m_manager.RemoveRule(first);
                // Taken out of the list too, so RemoveRules does not remove it a second time.
                m_rules.Remove(first);
                Assert.Equal(second.ProfileID, ActiveProfile);
            }
            finally
            {
                RemoveRules();
            }
        }

        [Fact]
        public void Rules_Saved_To_Their_File_Load_Back_In_A_New_Manager()
        {
            // A temporary file receives the saved rules, so the test does not write the server's
            // own rule file.
            string file = Path.GetTempFileName();
            try
            {
                // Priority, display name, RequireAll and a second condition are all set away from
                // their defaults, and the reloaded rule must reproduce them through its ToString.
                IRule rule = AddRule("Saved", new ProfileID("t9.Saved"), 5, "ACPower", "true");
                rule.DisplayName = "t9 saved rule";
                rule.RequireAll = false;
                rule.AddCondition("DCPower", "false");
                m_manager.Enabled = true;
                ((ProfileManager)m_manager).SaveXml(file);

                // as XtuProfileManager.Init loads ProfileManager.xml at the server's start
                using (var loaded = new ProfileManager { StoragePath = file })
                {
                    Assert.Equal(rule.ToString(), loaded.ProfileRules[rule.ID].ToString());
                    // Enabled is saved too: the new manager starts enabled and, on AC, chooses the
                    // saved rule's profile.
                    Assert.True(loaded.Enabled);
                    Assert.Equal(rule.ProfileID, loaded.ActiveProfile);
                }
            }
            finally
            {
                RemoveRules();
                File.Delete(file);
            }
        }
    }
}
