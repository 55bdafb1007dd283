/*
 * Keeps a set of rules keyed by rule ID, each naming a profile, and makes the profile of the
 * highest-priority rule whose ActiveState is true the active profile, but only while profiles are
 * enabled. Removing or clearing rules, flipping Enabled and the RuleStateChanged handler all rerun
 * CheckActiveProfile under theLock, and any real change of ActiveProfile raises ProfileChanged.
 * Rules and the enabled flag persist as namespaced XML: setting StoragePath loads a non-empty
 * existing file, and Dispose writes the rules back there before disposing them. Loading validates
 * the document against an XSD embedded in the assembly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.RemotingBoundary2;

namespace Intel.PerfTune.Profiles
{
    public partial class ProfileManager : MarshalByRefObject, IProfileManager, IDisposable
    {
        /// <summary>
        /// Written into the root's version attribute on save; LoadXml does not read it back.
        /// </summary>
        private const float XML_SCHEMA_VER = 1.0f;

        private const string XML_ELEM_ROOT = "profileManager";
        private const string XML_ATTR_VERSION = "version";
        private const string XML_ATTR_ENABLED = "enabled";
        private const string XML_ELEM_RULES = "rules";
        private const string XML_ELEM_RULE = "rule";
        private const string XML_ATTR_NAME = "name";
        private const string XML_ATTR_ID = "id";
        private const string XML_ELEM_ENABLED = "enabled";
        private const string XML_ELEM_PROFILE_ID = "profileId";
        private const string XML_ELEM_PRIORITY = "priority";
        private const string XML_ELEM_CONDITIONS = "conditions";
        private const string XML_ATTR_REQUIRE_ALL = "requireAll";
        private const string XML_ELEM_CONDITION = "condition";
        private const string XML_ELEM_NAME = "name";
        private const string XML_ELEM_PARAM = "parameter";
        /// <summary>
        /// Only elements are placed in this namespace; every attribute is written and read
        /// unqualified.
        /// </summary>
        private const string NS_URN = "urn:schemas-intel-com:Intel-PerfTune-ProfileManager";
        private const string RES_XSD = "Intel.PerfTune.Profiles.ProfileManager.xsd";

        /// <summary>
        /// Starts false, so no profile is active until profiles are enabled or a loaded document
        /// turns them on.
        /// </summary>
        private bool profilesEnabled = false;
        /// <summary>
        /// Null means no profile is active, which the trace in ActiveProfile reports as "Disabled".
        /// </summary>
        private ProfileID profileActive = null;
        private string pathStorage;

        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
        protected object theLock = new object();

        public ProfileManager() { }

        #region XML Load and Save

        public XDocument SaveXml(string pathFileName)
        {
            // The document is built under theLock inside SaveXml(), but the file write happens
            // after the lock is released.
            XDocument doc = SaveXml();
            doc.Save(pathFileName);
            return doc;
        }

        public XDocument SaveXml()
        {
            XDocument doc;

            XNamespace ns = NS_URN;
            lock (theLock)
            {
                // A rule whose DisplayName is empty yields a null attribute, which XElement skips,
                // so the name attribute is simply absent. Condition names go into a "name"
                // attribute, the same name LoadXml reads back.
                doc = new XDocument(
                    new XElement(ns + XML_ELEM_ROOT,
                        new XAttribute(XML_ATTR_VERSION, XML_SCHEMA_VER),
                        new XAttribute(XML_ATTR_ENABLED, profilesEnabled),
                        new XElement(ns + XML_ELEM_RULES,
                            from r in profileRules select new XElement(ns + XML_ELEM_RULE,
                                new XAttribute(XML_ATTR_ID, r.Value.ID.ToString()),
                                !string.IsNullOrEmpty(r.Value.DisplayName) ? new XAttribute(XML_ATTR_NAME, r.Value.DisplayName) : null,
                                new XElement(ns + XML_ELEM_PROFILE_ID, r.Value.ProfileID),
                                new XElement(ns + XML_ELEM_ENABLED, r.Value.Enabled),
                                new XElement(ns + XML_ELEM_PRIORITY, r.Value.Priority),
                                new XElement(ns + XML_ELEM_CONDITIONS,
                                    new XAttribute(XML_ATTR_REQUIRE_ALL, r.Value.RequireAll),
                                    (from c in r.Value.Conditions select new XElement(ns + XML_ELEM_CONDITION,
                                        new XAttribute(XML_ELEM_NAME, c.Key), c.Value)))))));
            }
            return doc;
        }

        public void LoadXml(string pathFileName)
        {
            LoadXml(XDocument.Load(pathFileName));
        }

        public void LoadXml(XDocument doc)
        {
            if (doc == null) throw new ArgumentNullException("doc");

            // Validation runs before the lock is taken and before any existing rule is touched.
            // Schema problems only reach the log callback and are not thrown, so loading carries
            // on afterwards.
            VerifyDocSchema(doc);

            lock (theLock)
            {
                XNamespace ns = NS_URN;
                XElement root = doc.Root;

                // Loading replaces rather than merges, so the current rules are unsubscribed and
                // disposed first.
                DisposeRules();

                // The non-nullable cast requires the enabled attribute. The field is set directly,
                // so CheckActiveProfile is not rerun here.
                profilesEnabled = (bool)root.Attribute(XML_ATTR_ENABLED);

                foreach (XElement elemRule in root.Element(ns + XML_ELEM_RULES).Elements(ns + XML_ELEM_RULE))
                {
                    XElement conditionsElem = elemRule.Element(ns + XML_ELEM_CONDITIONS);

                    // The stored id attribute becomes the RuleID, so rule IDs survive a save and
                    // load round trip.
                    IRule rule = AddRule(new ProfileID((string)elemRule.Element(ns + XML_ELEM_PROFILE_ID)), new RuleID((string)elemRule.Attribute(XML_ATTR_ID)));
                    rule.DisplayName = (string)elemRule.Attribute(XML_ATTR_NAME) ?? string.Empty;
                    // Missing elements fall back to defaults: enabled true, priority 0 and
                    // requireAll true.
                    rule.Enabled = (bool?)elemRule.Element(ns + XML_ELEM_ENABLED) ?? true;
                    rule.Priority = (int?)elemRule.Element(ns + XML_ELEM_PRIORITY) ?? 0;
                    rule.RequireAll = (bool?)conditionsElem.Attribute(XML_ATTR_REQUIRE_ALL) ?? true;
                    foreach (XElement elemCondition in conditionsElem.Elements(ns + XML_ELEM_CONDITION))
                    {
                        // The condition's name comes from its attribute and its value from the
                        // element text, mirroring SaveXml.
                        rule.AddCondition((string)elemCondition.Attribute(XML_ATTR_NAME), elemCondition.Value);
                    }
                }
            }
        }

        private static void VerifyDocSchema(XDocument doc)
        {
            XmlSchemaSet xsd = new XmlSchemaSet();
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ProfileManager.RES_XSD))
            using (XmlReader reader = new XmlTextReader(stream))
            {
                // A null target namespace lets the schema's own targetNamespace apply.
                xsd.Add(null, reader);
            }

            doc.Validate(xsd, (senders, args) =>
            {
                Logger.TraceError("PerfTuneProfileManager Schema {0}: \"{1}\", Exception: {2}", args.Severity.ToString(), args.Message, LogTools.ExceptionDump(args.Exception));
            });
        }
        #endregion

        #region  Path, Profile Enabled, Rules and Profile Changed
        public string StoragePath
        {
            get { lock (theLock) { return this.pathStorage; } }
            set
            {
                lock (theLock)
                {
                    if (this.pathStorage != value)
                    {
                        this.pathStorage = value;
                        // Loads only when the path changed, the file exists and it is not zero
                        // bytes long. A load replaces every current rule.
                        if (File.Exists(this.pathStorage) && new FileInfo(this.pathStorage).Length > 0) // Implies to load if existing and it's not just an empty file.
                        {
                            this.LoadXml(this.pathStorage);
                        }
                    }
                }
            }
        }

        public bool Enabled
        {
            get { lock (theLock) { return this.profilesEnabled; } }
            set
            {
                lock (theLock)
                {
                    // Recomputes only on a real change, so setting the same value raises nothing.
                    if (this.profilesEnabled != value)
                    {
                        this.profilesEnabled = value;
                        this.CheckActiveProfile();
                    }
                }
            }
        }

        public IDictionary<RuleID, IRule> ProfileRules
        {
            // Callers get a ReadOnlyDictionary instead of the field itself; rules are added and
            // removed through the manager's own methods.
            get { lock (theLock) { return new ReadOnlyDictionary<RuleID, IRule>(this.profileRules); } }
        }

        private Dictionary<RuleID, IRule> profileRules = new Dictionary<RuleID, IRule>();

        public ProfileID ActiveProfile
        {
            get { lock (theLock) { return this.profileActive; } }
            protected set
            {
                lock (theLock)
                {
                    // Handlers of ProfileChanged run while theLock is still held, inside the
                    // caller's lock.
                    if (this.profileActive != value)
                    {
                        ProfileID oldProfileId = this.profileActive;
                        Logger.Trace("ActiveProfile changing from {0} to {1}",
                            oldProfileId != null ? LogTools.Format("ProfileID = {0}", oldProfileId) : "Disabled",
                            value != null ? LogTools.Format("ProfileID = {0}", value) : "Disabled");
                        this.profileActive = value;
                        this.OnProfileChanged(oldProfileId, this.profileActive);
                    }
                }
            }
        }

        public void RemoveRule(IRule rule)
        {
            if (rule == null)
            {
                throw new ArgumentNullException("rule");
            }

            lock (theLock)
            {
                // Matches on rule.ID only. A known rule is disposed and the active profile
                // recomputed; an unknown one is just logged.
                if (this.profileRules.Remove(rule.ID))
                {
                    DisposeRule(rule);
                    CheckActiveProfile();
                }
                else
                {
                    Logger.TraceWarn("ProfileManager cannot remove non-existant Rule with ID = {0}", rule.ID.ToString());
                }
            }
        }

        public void ClearRules()
        {
            lock (theLock)
            {
                DisposeRules();
                CheckActiveProfile();
            }
        }

        public event EventHandler<ProfileChangedEventArgs> ProfileChanged;

        #region Protected methods
        protected void CheckActiveProfile()
        {
            // Take the active rule with the highest priority and set it as current profile.
            ProfileID profileId = null;
            if (this.profilesEnabled)
            {
                // Example: rules A (priority 5, active), B (priority 10, inactive) and C (priority
                // 3, active) give A's profile. With no active rule, or with profiles disabled, the
                // result is null.
                profileId = (from r in this.profileRules.Values where r.ActiveState orderby r.Priority descending select r.ProfileID).FirstOrDefault();
            }
            this.ActiveProfile = profileId;
        }

        protected void OnProfileChanged(ProfileID oldProfileId, ProfileID newProfileId)
        {
            if (ProfileChanged != null)
            {
                ProfileChanged(this, new ProfileChangedEventArgs(oldProfileId, newProfileId));
            }
        }
        #endregion

        /// <summary>
        /// Runs when a rule's state flips and recomputes the active profile under the same lock as
        /// every other change.
        /// </summary>
        private void RuleStateChanged(object sender, ProfileRuleStateChangedEventArgs e)
        {
            lock (theLock)
            {
                this.CheckActiveProfile();
            }
        }

        private IRule DisposeRule(IRule rule)
        {
            // Unsubscribing first stops a disposed rule from triggering further recomputes.
            rule.StateChanged -= RuleStateChanged;
            IDisposable disposableRule = rule as IDisposable;
            if (disposableRule != null)
            {
                disposableRule.Dispose();
            }
            return rule;
        }

        private void DisposeRules()
        {
            foreach (var rule in profileRules.Values)
            {
                this.DisposeRule(rule);
            }
            // Cleared after the loop, because removing entries while enumerating the dictionary
            // would throw.
            this.profileRules.Clear();
        }
        #endregion

        #region IDisposable
        protected virtual void Dispose(bool disposing)
        {
            lock (theLock)
            {
                if (disposing)
                {
                    // Saves only when a path is set and at least one rule exists. An empty rule
                    // set is not written, so the file keeps its earlier contents.
                    if (this.pathStorage != null && this.profileRules.Count > 0)
                    {
                        this.SaveXml(this.pathStorage);
                    }

                    this.DisposeRules();
                }
            }
        }
        #endregion

        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
        /// <summary>
        /// Returning null gives the remoted object an unlimited lease, so remoting never expires
        /// it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #region ToString()
        public override string ToString()
        {
            string s;

            lock (theLock)
            {
                // Example: "ProfileManager's ActiveProfile = NULL. Disabled with 2 Rules:"
                // followed by lines "    #1: ..." and "    #2: ..." in dictionary order.
                s = string.Format(CultureInfo.InvariantCulture, "ProfileManager's ActiveProfile = {0}. {1} with {2} Rules: " + Environment.NewLine + "{3}",
                    this.profileActive != null ? this.profileActive.ToString() : "NULL",
                    this.profilesEnabled ? "Enabled" : "Disabled",
                    this.profileRules.Count,
                    string.Join(Environment.NewLine, profileRules.Values.Select((r, i) => { return "    #" + (i + 1).ToString(CultureInfo.InvariantCulture) + ": " + r.ToString(); }).ToArray()));
            }

            return s;
        }
        #endregion
    }

    #region Attributes
    /// <summary>
    /// Tags a class with the condition name it handles; only classes can carry it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ProfileConditionAttribute : Attribute
    {
        public string ConditionName { get; private set; }
        public ProfileConditionAttribute(string conditionName)
        {
            ConditionName = conditionName;
        }
    }
    #endregion
}
