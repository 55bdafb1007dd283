/*
 * Holds one rule of a profile: an enabled flag, a priority, whether all or any conditions must
 * hold, and named conditions, each with a string parameter. Conditions are created by name through
 * reflection, using a cache of this assembly's condition types built on first use. Their Changed
 * events, like every change to the rule's own settings, are turned into StateChanged. ActiveState
 * evaluates the conditions on demand under the rule's lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Intel.PerfTune.RemotingBoundary2;

namespace Intel.PerfTune.Profiles
{
    /// <summary>
    /// A ProfileManager rule: its profile applies while the rule is enabled and its conditions hold
    /// (all of them, or any one). A condition is named by the ProfileConditionAttribute of its class.
    /// </summary>
    public class ProfileRule : MarshalByRefObject, IRule, IDisposable
    {
        /// <summary>
        /// Guards the one-time build of conditionTypes, which all rules share.
        /// </summary>
        private static readonly object conditionTypesLock = new object();
        /// <summary>
        /// Null until the first CreateCondition; after that it maps each ProfileConditionAttribute
        /// name to its class. The default string comparer makes the names case-sensitive.
        /// </summary>
        private static Dictionary<string, Type> conditionTypes;

        /// <summary>
        /// Parameter of each condition, by name. AddCondition writes it together with the matching
        /// entry in conditionObjects.
        /// </summary>
        private readonly Dictionary<string, string> conditions = new Dictionary<string, string>();
        private readonly Dictionary<string, ICondition> conditionObjects = new Dictionary<string, ICondition>();
        private readonly object theLock = new object();
        private bool enabled = false;
        private int priority = 0;
        private bool requireAll = true;

        public ProfileRule(RuleID ruleId, ProfileID profileId)
        {
            ID = ruleId;
            ProfileID = profileId;
        }

        #region IRule

        public RuleID ID { get; private set; }

        public string DisplayName { get; set; }

        public ProfileID ProfileID { get; private set; }

        public bool Enabled
        {
            get { return this.enabled; }
            set
            {
                // Setting the same value raises nothing, and any change raises StateChanged;
                // Priority and RequireAll work the same way.
                if (this.enabled != value)
                {
                    this.enabled = value;
                    this.OnStateChanged();
                }
            }
        }

        public int Priority
        {
            get { return this.priority; }
            set
            {
                if (this.priority != value)
                {
                    this.priority = value;
                    this.OnStateChanged();
                }
            }
        }

        public bool RequireAll
        {
            get { return this.requireAll; }
            set
            {
                if (this.requireAll != value)
                {
                    this.requireAll = value;
                    this.OnStateChanged();
                }
            }
        }

        public IDictionary<string, string> Conditions
        {
            // Returns a read-only snapshot taken under the lock. Later AddCondition calls do not
            // show in it, and callers cannot change the rule through it.
            get { lock (theLock) { return new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(this.conditions)); } }
        }

        /// <summary>
        /// Adds or replaces the condition of that name. An unknown name throws in CreateCondition
        /// before anything changes. A replaced condition is unhooked and disposed before the new
        /// one takes its place, and StateChanged is raised after the lock is released.
        /// </summary>
        public void AddCondition(string name, string parameter)
        {
            ICondition condition = CreateCondition(name);
            lock (theLock)
            {
                ICondition replaced;
                if (this.conditionObjects.TryGetValue(name, out replaced))
                {
                    DisposeCondition(replaced);
                }
                condition.Changed += ConditionChanged;
                this.conditionObjects[name] = condition;
                this.conditions[name] = parameter;
            }
            this.OnStateChanged();
        }

        /// <summary>
        /// Enabled, with at least one condition, and all its conditions (or any one) hold.
        /// </summary>
        public bool ActiveState
        {
            get
            {
                lock (theLock)
                {
                    // A rule with no conditions is never active. Without this check, All over an
                    // empty set would return true when RequireAll is set.
                    if (!this.enabled || this.conditions.Count == 0)
                    {
                        return false;
                    }
                    Func<KeyValuePair<string, string>, bool> holds = c => this.conditionObjects[c.Key].Evaluate(c.Value);
                    // All and Any stop at the first deciding condition. For example, with
                    // conditions A false and B true: if RequireAll is false, both are evaluated
                    // and the rule is active; if RequireAll is true, A alone decides false.
                    return this.requireAll ? this.conditions.All(holds) : this.conditions.Any(holds);
                }
            }
        }

        public event EventHandler<ProfileRuleStateChangedEventArgs> StateChanged;

        #endregion

        /// <summary>
        /// A Changed event from any condition is reported as a change of the rule itself; handlers
        /// receive the rule, not the condition.
        /// </summary>
        private void ConditionChanged(object sender, EventArgs e)
        {
            this.OnStateChanged();
        }

        private void OnStateChanged()
        {
            EventHandler<ProfileRuleStateChangedEventArgs> handler = StateChanged;
            if (handler != null)
            {
                handler(this, new ProfileRuleStateChangedEventArgs());
            }
        }

        private void DisposeCondition(ICondition condition)
        {
            condition.Changed -= ConditionChanged;
            IDisposable disposableCondition = condition as IDisposable;
            if (disposableCondition != null)
            {
                disposableCondition.Dispose();
            }
        }

        /// <summary>
        /// A new instance of the ICondition class whose ProfileConditionAttribute carries the name.
        /// </summary>
        private static ICondition CreateCondition(string name)
        {
            lock (conditionTypesLock)
            {
                if (conditionTypes == null)
                {
                    Type[] types;
                    try
                    {
                        types = typeof(ProfileRule).Assembly.GetTypes();
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        // If some types fail to load, the scan goes on with those that did load.
                        types = ex.Types.Where(t => t != null).ToArray();
                    }
                    // Keeps only non-abstract ICondition classes that carry the attribute.
                    // ToDictionary throws if two classes share a ConditionName; conditionTypes
                    // then stays null and the next call scans again.
                    conditionTypes = (from t in types
                                      where typeof(ICondition).IsAssignableFrom(t) && !t.IsAbstract
                                      let attribute = (ProfileConditionAttribute)Attribute.GetCustomAttribute(t, typeof(ProfileConditionAttribute))
                                      where attribute != null
                                      select new { attribute.ConditionName, Type = t }).ToDictionary(c => c.ConditionName, c => c.Type);
                }
            }

            Type conditionType;
            // A null name throws the same ArgumentException as an unknown one, instead of reaching
            // TryGetValue.
            if (name == null || !conditionTypes.TryGetValue(name, out conditionType))
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Unknown profile condition \"{0}\"", name), "name");
            }
            // Needs a public parameterless constructor on the class. Each call returns a new
            // instance, so every rule owns its own condition objects.
            return (ICondition)Activator.CreateInstance(conditionType);
        }

        #region IDisposable

        protected virtual void Dispose(bool disposing)
        {
            // Unhooks and disposes every condition object. The rule's settings and the names and
            // parameters in conditions are left as they are.
            if (disposing)
            {
                lock (theLock)
                {
                    foreach (ICondition condition in this.conditionObjects.Values)
                    {
                        DisposeCondition(condition);
                    }
                    this.conditionObjects.Clear();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        public override string ToString()
        {
            lock (theLock)
            {
                // Lists the conditions as name = parameter, joined by commas, after All or Any.
                return string.Format(CultureInfo.InvariantCulture, "Rule {0} \"{1}\": ProfileID = {2}, {3}, Priority = {4}, {5} of: {6}",
                    this.ID, this.DisplayName, this.ProfileID, this.enabled ? "Enabled" : "Disabled", this.priority,
                    this.requireAll ? "All" : "Any", string.Join(", ", this.conditions.Select(c => c.Key + " = " + c.Value).ToArray()));
            }
        }
    }
}
