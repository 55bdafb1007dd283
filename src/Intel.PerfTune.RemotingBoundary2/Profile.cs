/*
 * A serializable profile that records one value per knob plus free-form string metadata. Every
 * constructor ends in the (id, name) one, which gives creation and modification the same time,
 * marks the profile user-visible and starts both collections empty. The parameterless constructor
 * makes a new GUID string as the identifier, and the name stays null unless it is given.
 */
using System;
using System.Collections.Generic;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// A saved set of knob values, handed to clients by value.
    /// </summary>
    [Serializable]
    public class Profile : IProfile
    {
        /// <summary>
        /// A new profile with a new identifier.
        /// </summary>
        public Profile()
            : this(new ProfileID(Guid.NewGuid().ToString()))
        {
        }

        public Profile(ProfileID id)
            : this(id, null)
        {
        }

        public Profile(ProfileID id, string name)
        {
            ID = id;
            Name = name;
            // Local time, read once, so Modified starts exactly equal to Created.
            Created = DateTime.Now;
            Modified = Created;
            UserVisible = true;
            Values = new Dictionary<KnobID, ValueID>();
            Metadata = new Dictionary<string, string>();
        }

        public ProfileID ID { get; private set; }

        public string Name { get; set; }

        public DateTime Created { get; private set; }

        public DateTime Modified { get; set; }

        public bool UserVisible { get; set; }

        public IDictionary<KnobID, ValueID> Values { get; set; }

        public IDictionary<string, string> Metadata { get; private set; }
    }
}
