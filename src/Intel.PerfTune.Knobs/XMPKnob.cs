/*
 * Presents the memory's XMP profiles as one selectable knob whose values are Off, Profile 1 and
 * Profile 2, and drives a set of dependent platform knobs: memory speed, multiplier, voltages and
 * timings. Initialize must run first. It reads the XMP status and then either builds a disabled
 * placeholder or binds each available profile to the platform knobs through ProfileBinding.
 * Propose works forward, pushing each bound platform value into its subknob before recording the
 * profile choice. ResolveXMP works backward during propagation, picking whichever profile the
 * subknobs' current values match. Matching, proposing and serialization all read the per-profile
 * Platform dictionary that BindValue fills.
 */
namespace Intel.PerfTune.Knobs
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.Xml.Linq;
    using Intel.PerfTune.Instrumentation;
    using Intel.PerfTune.Instrumentation.Core;
    using Intel.PerfTune.RemotingBoundary2;
    using Intel.PerfTune.ServerUtilities.ProcessorDetails;
    using Intel.PerfTune.ServerUtilities.XMP;
    using Intel.PlatformDetection;
    using Intel.Utilities;

    /// <summary>
    /// The allBindings list pairs each platform knob ID with the XMP setting it follows. The flag
    /// is false for MemorySpeed and MemoryMultiplier, so their values round down to a supported
    /// step. It is true for the voltage and timing bindings, so they step past the XMP value. The
    /// profiles dictionary and the subKnobs dictionary stay empty until Initialize fills them.
    /// </summary>
    public class XMPKnob : Knob
    {
        // These are the bindings used to map specific XMP profile values to knobs. 
        private readonly List<ValueBinding> allBindings = new List<ValueBinding>
                                                              {
                                                                  new ValueBinding(
                                                                      new KnobID("MemorySpeed"), 
                                                                      XmpProfileSettings.MemoryFrequency, 
                                                                      false), 
                                                                  new ValueBinding(
                                                                      new KnobID("MemoryMultiplier"), 
                                                                      XmpProfileSettings.MemoryClock, 
                                                                      false), 
                                                                  new ValueBinding(
                                                                      new KnobID("MemoryVoltage"), 
                                                                      XmpProfileSettings.Voltages, 
                                                                      true), 
                                                                  new ValueBinding(
                                                                      new KnobID("UncoreVoltage"), 
                                                                      XmpProfileSettings.Extension3, 
                                                                      true), 
                                                                  new ValueBinding(
                                                                      new KnobID("tCL"), 
                                                                      XmpProfileSettings.Cas, 
                                                                      true), 
                                                                  new ValueBinding(
                                                                      new KnobID("tRCD"), 
                                                                      XmpProfileSettings.RasToCas, 
                                                                      true), 
                                                                  new ValueBinding(
                                                                      new KnobID("tRP"), 
                                                                      XmpProfileSettings.RowPrecharge, 
                                                                      true), 
                                                                  new ValueBinding(
                                                                      new KnobID("tRAS"), 
                                                                      XmpProfileSettings.ActiveToPrecharge, 
                                                                      true), 
                                                                  new ValueBinding(
                                                                      new KnobID("tWR"), 
                                                                      XmpProfileSettings.WriteRecovery, 
                                                                      true), 
                                                                  new ValueBinding(
                                                                      new KnobID("tRFC"), 
                                                                      XmpProfileSettings.AutoRefreshCycle, 
                                                                      true), 
                                                                  new ValueBinding(
                                                                      new KnobID("tRRD"), 
                                                                      XmpProfileSettings.RasToRas, 
                                                                      true), 
                                                                  new ValueBinding(
                                                                      new KnobID("tWTR"), 
                                                                      XmpProfileSettings.WriteToRead, 
                                                                      true), 
                                                                  new ValueBinding(
                                                                      new KnobID("tRTP"), 
                                                                      XmpProfileSettings.ReadToPrecharge, 
                                                                      true), 
                                                                  new ValueBinding(
                                                                      new KnobID("tFAW"), 
                                                                      XmpProfileSettings.FourBankActToAct, 
                                                                      true), 
                                                                  new ValueBinding(
                                                                      new KnobID("tRC"), 
                                                                      XmpProfileSettings.RowCycle, 
                                                                      true), 
                                                                  new ValueBinding(
                                                                      new KnobID("tREFI"), 
                                                                      XmpProfileSettings.RefreshRateMultiplier, 
                                                                      true), 
                                                                  new ValueBinding(
                                                                      new KnobID("tCWL"), 
                                                                      XmpProfileSettings.CasWriteLatency, 
                                                                      true)
                                                              };

        // The dictionary keys are the XMPKnob ValueIDs, and the property is a list of bindings.
        private Dictionary<ValueID, ProfileBinding> profiles = new Dictionary<ValueID, ProfileBinding>();

        // The dictionary keys are the subknobids, e.g., "MemorySpeed"
        private Dictionary<KnobID, Knob> subKnobs = new Dictionary<KnobID, Knob>();

        /// <summary>
        /// Registers ResolveXMP as the dependency resolver, so propagation calls back into this
        /// knob. The knob has no profiles or subknobs until Initialize runs.
        /// </summary>
        public XMPKnob(KnobConfiguration config)
            : base(config)
        {
            ResolveDependencies = ResolveXMP;
        }

        /// <summary>
        /// Returns false only when XMP enumeration did not succeed, which tells the caller not to
        /// create this knob. It returns true for both the disabled placeholder and the fully active
        /// knob.
        /// </summary>
        public bool Initialize(IDictionary<KnobID, Knob> knobs)
        {
            // Check XMP status to see if this knob should be activated
            var xmp = IoC.Resolve<IXmpSupport>();
            // Every bit of EnumerationSucceeded must be set. Without it, no status flag or profile
            // data is consulted at all.
            if ((xmp.Status & XmpStatus.EnumerationSucceeded) != XmpStatus.EnumerationSucceeded)
            {
                Logger.Trace("No XMP memory found; XMP knob will not be created");
                return false;
            }

            // Bobcat and congarina don't have an uncore voltage setting
            IPlatformDetection platform = IoC.Resolve<IPlatformDetection>();
            // This check runs before any profile is bound, so on the N450 platform type no profile
            // ever refers to the UncoreVoltage knob.
            if (platform.GetPlatformType() == Platform.N450)
            {
                // This removes the Extension3 binding from this instance's list. Both later Bind
                // calls then skip that setting entirely.
                this.allBindings.RemoveAll(v => v.Setting == XmpProfileSettings.Extension3);
            }

            // Initialize the XMP support
            const XmpStatus FailureMask = XmpStatus.NonDDR3Memory
                                          | XmpStatus.NonXmpMemory | XmpStatus.NonMatchingProfiles
                                          | XmpStatus.InitializationFailed;
            // Any one of the four failure bits is enough to build the disabled knob, even when
            // profile-available bits are also set.
            if ((xmp.Status & FailureMask) != 0)
            {
                // The XMP knob has status errors; create an XMP knob dependency to inform the user, but don't use it to modify anything.
                Logger.Trace("XMP knob will be disabled due to these status errors: {0}", 
                    (xmp.Status & FailureMask).ToString());

                // Initialize returns right after this call, so ScrubMetadata never runs here. The
                // error-message metadata entries stay available for InitDisabledXmpKnob to copy
                // into "Error".
                this.InitDisabledXmpKnob(xmp.Status);

                // Returning true still creates the knob, but only as a non-settable display of the
                // error.
                return true;
            }

            // We have some XMP profiles; see which knobs are available on this platform and create bindings to them
            this.InitXmpKnobProfiles(xmp, knobs);

            // Create subknobs for knobs contained in profiles only   
            this.subKnobs = 
                this.profiles.Values.SelectMany(p => p.Platform.Keys, (p, b) => new { p, b })
                .Join(knobs, b => b.b.KnobID, k => k.Key, (b, k) => k)
                .Distinct()
                .ToDictionary(k => k.Key, v => v.Value);

            // Scrub metadata
            this.ScrubMetadata();

            // At this point subKnobs holds only the deduplicated knobs that a profile binding
            // refers to. Other knobs passed in are not kept. The error-message metadata has also
            // been removed, since the active knob does not report an error.
            return true;
        }

        /// <summary>
        /// The Off value is always added first. Each profile is added only when its status bit is
        /// set and its entry exists in xmp.Profiles. An exception while loading one profile is
        /// logged, and the other profile is still tried.
        /// </summary>
        private void InitXmpKnobProfiles(IXmpSupport xmp, IDictionary<KnobID, Knob> knobs)
        {
            // A null binding makes CreateProfileValue use the NoProfileValue display text.
            var p0 = this.CreateProfileValue(XmpSelection.Off, null);

            this.Data.SupportedValues.Add(p0);
            // This collects the display strings joined by "|". For example, with only Profile 1
            // loaded, Enumeration becomes the Off display, then "|", then Profile 1's display such
            // as "1600 MHz 9-9-9-24".
            string displayString = p0.Display;

            if (((xmp.Status & XmpStatus.Profile1Available) == XmpStatus.Profile1Available)
                && xmp.Profiles.ContainsKey(XmpSelection.Profile1))
            {
                try
                {
                    // The binding starts out Supported unless the profile reports itself as
                    // unsupported. Each BindValue call can only clear that flag.
                    var p1 = new ProfileBinding(xmp.Profiles[XmpSelection.Profile1]);
                    // Only bindings whose knob ID equals some knob's configuration ID get bound.
                    // Settings with no matching knob get no Platform entry.
                    p1.Bind(knobs.Values, this.allBindings);

                    var p1v = this.CreateProfileValue(XmpSelection.Profile1, p1);
                    // The dictionary key is the new value's ID, which comes from the int value of
                    // XmpSelection.Profile1. Propose and MatchProfile look profiles up by this ID.
                    this.profiles[p1v.ID] = p1;
                    this.Data.SupportedValues.Add(p1v);

                    // This runs after the profile has been registered. A serialization exception
                    // therefore still leaves Profile 1 selectable, but it skips adding it to the
                    // Enumeration string.
                    this.Data.Configuration.Metadata["P1_Profile"] = p1.SerializeProfileValues();
                    this.Data.Configuration.Metadata["P1_Platform"] = p1.SerializePlatformValues();
                    this.Data.Configuration.Metadata["P1_Supported"] = p1.Supported.ToString();
                    Logger.Trace(
                        "Profile 1 profile values : {0}", 
                        this.Data.Configuration.Metadata["P1_Profile"]);
                    Logger.Trace(
                        "Profile 1 platform values: {0}", 
                        this.Data.Configuration.Metadata["P1_Platform"]);
                    Logger.Trace(
                        "Profile 1 supported: {0}", 
                        this.Data.Configuration.Metadata["P1_Supported"]);

                    displayString += "|" + p1v.Display;
                }
                catch (Exception e)
                {
                    // The exception is caught so that a bad Profile 1 does not stop Profile 2 or
                    // the rest of initialization.
                    Logger.TraceError("Exception occurred loading XMP Profile 1: " + e.ToString());
                }
            }
            else
            {
                Logger.Trace("XMP does not have Profile 1");
            }

            // Profile 2 gets the same steps as Profile 1, under its own P2_ metadata keys.
            if (((xmp.Status & XmpStatus.Profile2Available) == XmpStatus.Profile2Available)
                && xmp.Profiles.ContainsKey(XmpSelection.Profile2))
            {
                try
                {
                    var p2 = new ProfileBinding(xmp.Profiles[XmpSelection.Profile2]);
                    p2.Bind(knobs.Values, this.allBindings);

                    var p2v = this.CreateProfileValue(XmpSelection.Profile2, p2);
                    // Profile 2 is keyed by its own ID, so it cannot overwrite Profile 1's entry.
                    this.profiles[p2v.ID] = p2;
                    this.Data.SupportedValues.Add(p2v);

                    this.Data.Configuration.Metadata["P2_Profile"] = p2.SerializeProfileValues();
                    this.Data.Configuration.Metadata["P2_Platform"] = p2.SerializePlatformValues();
                    this.Data.Configuration.Metadata["P2_Supported"] = p2.Supported.ToString();
                    Logger.Trace(
                        "Profile 2 profile values : {0}",
                        this.Data.Configuration.Metadata["P2_Profile"]);
                    Logger.Trace(
                        "Profile 2 platform values: {0}",
                        this.Data.Configuration.Metadata["P2_Platform"]);
                    Logger.Trace(
                        "Profile 2 supported: {0}",
                        this.Data.Configuration.Metadata["P2_Supported"]);

                    displayString += "|" + p2v.Display;
                }
                catch (Exception e)
                {
                    Logger.TraceError("Exception occurred loading XMP Profile 2: " + e.ToString());
                }
            }
            else
            {
                Logger.Trace("XMP does not have Profile 2");
            }

            // Materialize the initial values into KeyValuePairs so we can use them without keeping references to the knobs
            var knobData = knobs.Select(k => new KeyValuePair<KnobID, KnobData>(k.Key, k.Value.Data));

            // Default, Boot and Active are each chosen by matching the matching field of every
            // knob's data against the bound profiles. When none match, MatchProfile's starting
            // value is kept.
            this.Data.Default = this.MatchProfile(knobData, x => x.Default);
            this.Data.Boot = this.MatchProfile(knobData, x => x.Boot);
            this.Data.Active = this.MatchProfile(knobData, x => x.Active);
            // Clearing Proposed means no change is pending after initialization.
            this.Data.Proposed = null;

            this.Data.Settable = true;

            // A reboot is needed if any bound subknob in any loaded profile requires one.
            this.Data.RebootRequired = this.profiles.Any(p => p.Value.RebootRequired);
            // The Enumeration string is written last, after both profiles have had a chance to add
            // their display text.
            this.Data.Configuration.Metadata["Enumeration"] = displayString;
        }

        /// <summary>
        /// The error message is chosen by a fixed priority: non-DDR3, then non-XMP, then
        /// non-matching profiles, then initialization failure. Only the first set bit is reported.
        /// The message text comes from metadata entries the configuration already holds under those
        /// keys.
        /// </summary>
        private void InitDisabledXmpKnob(XmpStatus status)
        {
            // Configure metadata to indicate nature of error.
            if ((status & XmpStatus.NonDDR3Memory) == XmpStatus.NonDDR3Memory)
            {
                this.Data.Configuration.Metadata["Error"] = this.Data.Configuration.Metadata["NonDDR3MemoryError"];
            }
            else if ((status & XmpStatus.NonXmpMemory) == XmpStatus.NonXmpMemory)
            {
                this.Data.Configuration.Metadata["Error"] = this.Data.Configuration.Metadata["NonXmpMemoryError"];
            }
            else if ((status & XmpStatus.NonMatchingProfiles) == XmpStatus.NonMatchingProfiles)
            {
                this.Data.Configuration.Metadata["Error"] = this.Data.Configuration.Metadata["NonMatchingProfilesError"];
            }
            else if ((status & XmpStatus.InitializationFailed) == XmpStatus.InitializationFailed)
            {
                this.Data.Configuration.Metadata["Error"] = this.Data.Configuration.Metadata["InitializationError"];
            }

            // Set the knob to disabled but "visible".
            this.Data.Enabled = false;
            // The knob stays in the list for display, but it can't be enabled or set.
            this.Data.Settable = false;

            // Every state points to one Off value. SupportedValues is replaced, so Validate
            // accepts only Off on a disabled knob.
            var p0 = this.CreateProfileValue(XmpSelection.Off, null);
            this.Data.Default = p0;
            this.Data.Boot = p0;
            this.Data.Active = p0;
            this.Data.Proposed = null;
            this.Data.SupportedValues = new List<KnobValue>
                                            {
                                                p0
                                            };
        }

        // Create a KnobValue for an XMP profile.
        private KnobValue CreateProfileValue(XmpSelection profile, ProfileBinding binding)
        {
            // The value's number is the int cast of the XmpSelection, so Off, Profile1 and
            // Profile2 each get a distinct ID.
            var kv = new KnobValue(typeof(int), (int)profile);

            if (binding == null)
            {
                // The Off value takes its label from configuration metadata rather than from
                // profile data.
                kv.Display = this.Data.Configuration.Metadata["NoProfileValue"];
            }
            else
            {
                // The custom format "{0:.##}" with the invariant culture prints at most two
                // decimals and drops trailing zeros. For example, 1600 prints as "1600", 1.5 as
                // "1.5" and 0.75 as ".75". The result reads as frequency then CAS, RAS-to-CAS, row
                // precharge and active-to-precharge, e.g. "1600 MHz 9-9-9-24".
                kv.Display = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:.##} MHz {1:.##}-{2:.##}-{3:.##}-{4:.##}",
                    binding.Profile.ProfileSettings[XmpProfileSettings.MemoryFrequency].Profile.Value,
                    binding.Profile.ProfileSettings[XmpProfileSettings.Cas].Profile.Value,
                    binding.Profile.ProfileSettings[XmpProfileSettings.RasToCas].Profile.Value,
                    binding.Profile.ProfileSettings[XmpProfileSettings.RowPrecharge].Profile.Value, 
                    binding.Profile.ProfileSettings[XmpProfileSettings.ActiveToPrecharge].Profile.Value);
            }

            return kv;
        }

        /// <summary>
        /// This is called only on the active path, after profiles are bound. There the
        /// error-message entries are no longer needed.
        /// </summary>
        private void ScrubMetadata()
        {
            this.Data.Configuration.Metadata.Remove("NonDDR3MemoryError");
            this.Data.Configuration.Metadata.Remove("NonXmpMemoryError");
            this.Data.Configuration.Metadata.Remove("NonMatchingProfilesError");
            this.Data.Configuration.Metadata.Remove("InitializationError");
        }

        public override bool Validate(ValueID value)
        {
            // A value is valid only when its ID is among SupportedValues, which covers Off plus
            // any profile that loaded.
            return this.Data.SupportedValues.Exists(v => v.ID.Equals(value));
        }

        /// <summary>
        /// There are three cases. A loaded profile ID proposes the bound value for each settable
        /// subknob and then proposes itself. A value equal to Off proposes only Off and leaves the
        /// subknobs alone. Any other value throws ArgumentException.
        /// </summary>
        public override void Propose(ValueID value)
        {
            // Check if proposed value is a profile by looking through the profile keys.  If not, propose off
            if (this.profiles.ContainsKey(value) == true)
            {
                // For each subknob that this profile relies on, determine the value it requires and propose it 
                var platformChanges = from p in this.profiles[value].Platform
                                      where p.Value != null
                                      select new
                                                 {
                                                     // Platform entries with a null value are left out,
                                                     // so subknobs that had no supported values are never
                                                     // proposed.
                                                     Knob = p.Key.KnobID, 
                                                     Value = p.Value.ID
                                                 };

                foreach (var x in platformChanges)
                {
                    // Subknobs that are not settable are skipped silently. The profile is still
                    // proposed even though that knob keeps its current value.
                    if (this.subKnobs[x.Knob].Data.Settable)
                    {
                        // Each value is checked with the subknob's own Validate before Propose is
                        // called on it.
                        if (this.subKnobs[x.Knob].Validate(x.Value) == true)
                        {
                            this.subKnobs[x.Knob].Propose(x.Value);
                        }
                        else
                        {
                            var s = LogTools.Format(
                                "XMP {0}: KnobID {1} has invalid platform value {2}", 
                                value, 
                                x.Knob, 
                                x.Value);
                            Logger.TraceError(s);
                            // Subknobs proposed earlier in this loop keep their proposals when
                            // this exception is thrown.
                            throw new InvalidProgramException(s);
                        }
                    }
                }

                // Single throws unless exactly one supported value has this ID.
                this.Data.Proposed = this.Data.SupportedValues.Single(v => v.ID.Equals(value));
            }
            else if (value.Normalized.CompareTo(Convert.ToDecimal((int)XmpSelection.Off, CultureInfo.InvariantCulture)) == 0)
            {
                // Off is matched by its normalized number, equal to the int value of
                // XmpSelection.Off. The subknobs keep whatever values they already had.
                this.Data.Proposed = this.Data.SupportedValues.Single(v => v.ID.Equals(value));
            }
            else
            {
                var message = LogTools.Format("Invalid XMPKnob proposal: {0}", value);
                Logger.TraceError(message);
                throw new ArgumentException(message);
            }
        }

        /// <summary>
        /// Only this knob's own value moves here. A commit copies Proposed into Committed,
        /// otherwise into Active. The subknobs were already proposed separately in Propose.
        /// </summary>
        public override void Activate(bool commit)
        {
            if (commit)
            {
                this.Data.Committed = this.Data.Proposed;
            }
            else
            {
                this.Data.Active = this.Data.Proposed;
            }

            // Proposed is cleared in both branches, so a second Activate without a new Propose
            // copies null.
            this.Data.Proposed = null;
        }

        // This is the function pointer that's registered with the KnobData object for the XMP knob.  It's called during PropagateKnobs
        public void ResolveXMP(ref State state)
        {
            // Process platform knobs at an XMP Control
            var k = this.MatchProfile(state.Knobs, x => x.Proposed ?? x.Active);

            // The subknobs are read as Proposed, falling back to Active, so pending subknob edits
            // count. This knob's Proposed is only changed when a match exists and differs from its
            // own effective value, which keeps propagation from re-proposing the same profile.
            if (k != null
                && ((this.Data.Proposed ?? this.Data.Active).Equals(k) == false))
            {
                // Propose the corresponding XMP Control
                this.Data.Proposed = k; // This is by value, and changes to it have no effect above
            }
        }

        // Determines if there is a matching profile for a given set of platform values
        // NOTE: This function uses passed functions to extract values out of the knob data structures.  Can't use
        // the knob data structures directly because KnobData can't be copy-constructed, and the resolver ref parameter
        // indicates that we're in a propagation cycle and the knobs are temporarily incorrect.
        private KnobValue MatchProfile(IEnumerable<KeyValuePair<KnobID, KnobData>> knobs, Func<KnobData, KnobValue> valueFunc)
        {
            // This is the fallback result, kept when no profile matches.
            KnobValue k = Data.SupportedValues.SingleOrDefault(v => v.Equals(XmpSelection.Off));

            // For each platform profile, compare our subknob values to the platform values corresponding to XMP values
            foreach (var profile in this.profiles)
            {
                // Each knob is paired with this profile's binding for the same knob ID. Bindings
                // with a null platform value are dropped, so unbound or empty knobs never block a
                // match.
                var matches = from kp in knobs
                              join pp in profile.Value.Platform on kp.Key equals pp.Key.KnobID
                              where pp.Value != null
                              select kp;

                // All is true on an empty sequence, so a profile with no usable bindings among the
                // given knobs counts as a match.
                if (matches.All(p => profile.Value.Match(p.Value.Configuration.ID, valueFunc(p.Value))))
                {
                    // A later matching profile overwrites an earlier one. When both profiles
                    // match, the result follows the dictionary's enumeration order.
                    k = this.Data.SupportedValues.Single(v => v.ID.Equals(profile.Key));
                }
            }

            return k;
        }

        // Ties a platform value for a knob to an XMP Setting 
        private class ValueBinding
        {
            /// <summary>
            /// When scalePast is true, a value that falls between steps resolves to the next step
            /// past it. When false, it stops at the last step before it. BindValue has the worked
            /// example.
            /// </summary>
            public ValueBinding(KnobID knobId, XmpProfileSettings setting, bool scalePast)
            {
                this.KnobID = knobId;
                this.Setting = setting;
                this.ScalePast = scalePast;
            }

            public KnobID KnobID { get; private set; }

            public XmpProfileSettings Setting { get; private set; }

            public bool ScalePast { get; private set; }
        }

        /// <summary>
        /// Holds one XMP profile together with the platform knob value chosen for each binding.
        /// Supported and RebootRequired build up across the BindValue calls made by Bind.
        /// </summary>
        private class ProfileBinding
        {
            /// <summary>
            /// This ID is compared in BindValue to apply the memory voltage limit.
            /// </summary>
            private readonly KnobID memoryVoltageKnobId = new KnobID("MemoryVoltage");

            private readonly KnobID memorySpeedKnobId = new KnobID("MemorySpeed");

            public ProfileBinding(IXmpProfile profile)
            {
                this.Profile = profile;
                this.Platform = new Dictionary<ValueBinding, KnobValue>();
                // Supported starts from the profile's own flag. BindValue can only clear it, never
                // set it.
                this.Supported = !profile.IsUnsupportedProfile;
                this.RebootRequired = false;
            }

            public IXmpProfile Profile { get; private set; }

            /// <summary>
            /// Keyed by the ValueBinding instance from allBindings. A value is null when the
            /// subknob had no supported values.
            /// </summary>
            public Dictionary<ValueBinding, KnobValue> Platform { get; private set; }

            public bool Supported { get; private set; }

            public bool RebootRequired { get; private set; }

            // Generates a ValueBinding for a specific profile value
            public void Bind(IEnumerable<Knob> knobs, List<ValueBinding> bindings)
            {
                (from p in
                        bindings.Join(knobs, b => b.KnobID, k => k.Data.Configuration.ID, (b, k) => new { Knob = k, Binding = b })
                 select p).ToList().ForEach(p => this.BindValue(p.Knob.Data, p.Binding));
            }

            /// <summary>
            /// Resolves one XMP setting to a subknob value. An exact match is taken first.
            /// Otherwise the value is placed between sorted supported values, or a single or empty
            /// list is handled on its own. The result and whether it counts as a match feed
            /// Platform, Supported and RebootRequired.
            /// </summary>
            private void BindValue(KnobData data, ValueBinding binding)
            {
                // Gets the subknob value for the current XMP profile setting.
                if (this.Profile.ProfileSettings.ContainsKey(binding.Setting) == false)
                {
                    // A setting the profile doesn't contain adds no Platform entry and leaves
                    // Supported unchanged.
                    return;
                }

                var profileSetting = this.Profile.ProfileSettings[binding.Setting].Profile.Value;
                var subknobValues = data.SupportedValues;
                var match = false;
                KnobValue v = null;

                try
                {
                    // A null setting is logged. v stays null, so the in-between search below
                    // compares against null.
                    if (profileSetting == null)
                    {
                        Logger.TraceError("Value to compare in XMP Bind value was null: ");
                    }
                    else
                    {
                        // An exact match uses CompareTo returning 0, not reference or ID equality.
                        v = subknobValues.FirstOrDefault(val => val.CompareTo(profileSetting) == 0);
                    }
                }
                catch (Exception e)
                {
                    Logger.TraceError(
                        "Exception trying to compare id: " + binding.KnobID + " :  xmp value: " + profileSetting.ToString() + " : "
                        + e.ToString());
                }

                // An exact match is stored directly and counts as supported.
                if (v != null)
                {
                    // There's an exact match with one of the subknob's values; store that in the supported dictionary
                    match = true;
                }
                else if (subknobValues.Count > 1)
                {
                    // Assume values are sorted; the XMP value falls in between some subset of the subknob's values. 
                    v = subknobValues[0];

                    // The first two values decide whether the list runs low-to-high or
                    // high-to-low. Equal first values take the high-to-low branch.
                    if (subknobValues[0].CompareTo(subknobValues[1]) < 0)
                    {
                        //Low to high
                        for (var i = 0; i < subknobValues.Count; i++)
                        {
                            // This walks upward until a value exceeds the setting. For example,
                            // with values 1.50, 1.55, 1.60 and a setting of 1.57, the loop reaches
                            // 1.60. With scalePast it returns 1.60; without it, it returns 1.55.
                            if (subknobValues[i].CompareTo(profileSetting) > 0)
                            {
                                match = true;
                                if (binding.ScalePast == false)
                                {
                                    // Without scalePast, v still holds the previous step, or the
                                    // first value if even that one exceeds the setting.
                                    break;
                                }

                                v = subknobValues[i];
                                break;
                            }

                            // If no value ever passes the setting, the loop ends with v as the
                            // last value and match false. For example, a setting of 1.70 against
                            // 1.50 to 1.60 yields 1.60 and marks the profile unsupported.
                            v = subknobValues[i];
                        }
                    }
                    else
                    {
                        //high to low
                        for (var i = 0; i < subknobValues.Count; i++)
                        {
                            // This mirrors the upward search for lists sorted high to low. It
                            // stops at the first value below the setting.
                            if (subknobValues[i].CompareTo(profileSetting) < 0)
                            {
                                match = true;
                                if (binding.ScalePast == false)
                                {
                                    break;
                                }

                                v = subknobValues[i];
                                break;
                            }

                            v = subknobValues[i];
                        }
                    }
                }
                else if (subknobValues.Count > 0)
                {
                    // A single supported value is stored but does not count as a match unless it
                    // matched exactly above.
                    match = false;
                    v = subknobValues[0];
                }
                else
                {
                    // With no supported values, a null is stored and counted as a match. Propose
                    // and MatchProfile both skip null entries.
                    v = null;
                    match = true;
                }

                // This profile can't go above the memory voltage limit
                if (binding.KnobID.Equals(this.memoryVoltageKnobId))
                {
                    // A profile above the processor's memory voltage limit is marked unsupported,
                    // even if a platform value was found.
                    if ((float)profileSetting > ProcessorDetails.MemoryVoltageLimit)
                    {
                        match = false;
                    }
                }

                // The entry is stored whether or not it matched, so an unsupported profile can
                // still be proposed. Only the Supported flag records the mismatch.
                this.Platform[binding] = v;
                // The flags accumulate with |= and &=, so one bound subknob needing a reboot, or
                // one mismatch, sets or clears the flag for the whole profile.
                this.RebootRequired |= data.RebootRequired;
                this.Supported &= match;
            }

            // This method uses a reverse lookup with the platform values to compare to our knob value during validation
            public bool Match(KnobID id, KnobValue value)
            {
                // SingleOrDefault finds the binding for this knob. With no binding, the method
                // returns false. MatchProfile calls it only for bindings whose platform value is
                // non-null.
                var k = this.Platform.Keys.SingleOrDefault(b => (b.KnobID).Equals(id));
                if (k == null)
                {
                    return false;
                }

                // The knob's current value must equal the stored platform value exactly.
                return this.Platform[k].Equals(value);
            }

            /// <summary>
            /// Produces XML such as &lt;values&gt;&lt;value
            /// KnobID="tCL"&gt;9&lt;/value&gt;...&lt;/values&gt;. It holds the raw XMP setting
            /// values, formatted with "{0:.##}", for each bound setting the profile contains.
            /// </summary>
            public string SerializeProfileValues()
            {
                try
                {
                    return
                        new XElement(
                            "values", 
                            this.Platform.Where(v => this.Profile.ProfileSettings.ContainsKey(v.Key.Setting)).Select(
                                v =>
                                new XElement(
                                    "value", 
                                    new XAttribute("KnobID", v.Key.KnobID), 
                                    String.Format(
                                        CultureInfo.InvariantCulture, 
                                        "{0:.##}", 
                                        this.Profile.ProfileSettings[v.Key.Setting].Profile.Value)))).ToString();
                }
                catch (Exception e)
                {
                    // This goes to System.Diagnostics.Trace, not Logger. The rethrow lets
                    // InitXmpKnobProfiles' handler log and stop building this profile's metadata.
                    Trace.WriteLine("Exception occurred serializing profile values: " + e.ToString());
                    throw;
                }
            }

            /// <summary>
            /// Same shape as the profile values, but it holds the chosen platform value IDs. Null
            /// entries are omitted.
            /// </summary>
            public string SerializePlatformValues()
            {
                try
                {
                    return
                        new XElement(
                            "values", 
                            from v in this.Platform
                            where v.Value != null
                            select
                                new XElement(
                                "value", 
                                new XAttribute("KnobID", v.Key.KnobID), 
                                String.Format(CultureInfo.InvariantCulture, "{0:.##}", v.Value.ID))).ToString();
                }
                catch (Exception e)
                {
                    Trace.WriteLine("Exception occurred serializing platform values: " + e.ToString());
                    throw;
                }
            }
        }
    }
}
