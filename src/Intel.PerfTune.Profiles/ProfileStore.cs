/*
 * Keeps profiles as binary-serialized files in a folder, one per profile, named after the profile
 * ID. It also builds a Defaults profile on demand from the current knob state. Each read of
 * Profiles loads every file again, while Save and Delete write or remove a single file. One lock
 * serializes file access within this instance, and CheckWritable guards both writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.RemotingBoundary2;
using Intel.Utilities;

namespace Intel.PerfTune.Profiles
{
    /// <summary>
    /// The saved profiles, kept one file each in a folder, and the read-only "Defaults" profile
    /// holding the default value of every settable knob.
    /// </summary>
    public class ProfileStore : MarshalByRefObject, IProfileStore
    {
        /// <summary>
        /// Serves as the ID and name of the generated profile and, through CheckWritable, as the ID
        /// that can never be saved or deleted.
        /// </summary>
        private const string DEFAULTS_PROFILE = "Defaults";
        private const string FILE_EXTENSION = ".profile";

        private readonly string folder;
        private readonly bool readOnly;
        private readonly object theLock = new object();

        /// <summary>
        /// A store keeping its profiles in the folder (created if missing); a read-only store refuses Save and Delete.
        /// </summary>
        public ProfileStore(string folder, bool readOnly)
        {
            this.folder = folder;
            this.readOnly = readOnly;
            // Creating a folder that already exists does nothing, so the store can open a folder
            // of saved profiles.
            Directory.CreateDirectory(folder);
        }

        #region IProfileStore

        public IDictionary<ProfileID, IProfile> Profiles
        {
            get
            {
                Dictionary<ProfileID, IProfile> profiles = new Dictionary<ProfileID, IProfile>();
                lock (theLock)
                {
                    // Reads every file again on each access into a new dictionary. The returned
                    // profiles are new objects, and changing them does not touch the files until
                    // they are saved.
                    foreach (string file in Directory.GetFiles(this.folder, "*" + FILE_EXTENSION))
                    {
                        try
                        {
                            using (FileStream stream = File.OpenRead(file))
                            {
                                IProfile profile = (IProfile)new BinaryFormatter().Deserialize(stream);
                                // The key is the ID stored inside the file, not the file name. If
                                // two files carry the same ID, whichever was read last is kept.
                                profiles[profile.ID] = profile;
                            }
                        }
                        catch (Exception ex)
                        {
                            // An unreadable file is logged and skipped, so one bad file does not
                            // hide the others.
                            Logger.TraceError("Cannot read the profile file {0}: {1}", file, LogTools.ExceptionDump(ex));
                        }
                    }
                }
                return profiles;
            }
        }

        public IProfile DefaultsProfile
        {
            get
            {
                // Built anew on each access and never written to disk.
                Profile defaults = new Profile(new ProfileID(DEFAULTS_PROFILE), DEFAULTS_PROFILE);
                foreach (IKnob knob in IoC.Resolve<ITuning>().CurrentState.Knobs.Values)
                {
                    // Includes only settable knobs that have a default. The profile stores the ID
                    // of the default value, not the value itself.
                    if (knob.Control.Settable && knob.Values.Default != null)
                    {
                        defaults.Values[knob.ID] = knob.Values.Default.ID;
                    }
                }
                return defaults;
            }
        }

        public void Save(IProfile profile)
        {
            CheckWritable(profile);
            lock (theLock)
            {
                // Modified is set on the caller's object before serializing, so the stored copy
                // carries the save time.
                profile.Modified = DateTime.Now;
                // File.Create overwrites an existing file for the same ID.
                using (FileStream stream = File.Create(FileName(profile.ID)))
                {
                    new BinaryFormatter().Serialize(stream, profile);
                }
            }
            Logger.Trace("Saved profile {0} \"{1}\"", profile.ID, profile.Name);
        }

        public void Delete(IProfile profile)
        {
            CheckWritable(profile);
            lock (theLock)
            {
                // File.Delete does not throw when the file is already gone.
                File.Delete(FileName(profile.ID));
            }
            Logger.Trace("Deleted profile {0} \"{1}\"", profile.ID, profile.Name);
        }

        #endregion

        private void CheckWritable(IProfile profile)
        {
            if (profile == null)
            {
                throw new ArgumentNullException("profile");
            }
            // The store flag is checked first, so a read-only store refuses every profile, not
            // only Defaults.
            if (this.readOnly || profile.ID == new ProfileID(DEFAULTS_PROFILE))
            {
                throw new InvalidOperationException(LogTools.Format("Profile {0} is read only.", profile.ID));
            }
        }

        private string FileName(ProfileID id)
        {
            // The ID's string form plus the extension, which matches the filter that Profiles
            // uses.
            return Path.Combine(this.folder, id.ToString() + FILE_EXTENSION);
        }

        public override object InitializeLifetimeService()
        {
            // A null lease keeps this remoted object alive for the life of its application domain
            // instead of letting it expire.
            return null;
        }
    }
}
