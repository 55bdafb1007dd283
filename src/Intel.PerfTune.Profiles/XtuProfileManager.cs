/*
 * Points the base manager at ProfileManager.xml in the application directory, loading any saved
 * rules, and turns profiles off when that file does not exist yet.
 */
using System.Diagnostics.CodeAnalysis;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.RemotingBoundary2;
using Unity;

namespace Intel.PerfTune.Profiles
{
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Xtu")]
    public class XtuProfileManager : ProfileManager
    {
        /// <summary>
        /// Unity calls this after constructing the object, so the manager is ready once it is
        /// resolved.
        /// </summary>
        [InjectionMethod]
        public void Init()
        {
            string pathProfilesFile = System.IO.Path.Combine(Intel.Utilities.DirectoryLookup.ApplicationDirectory(), "ProfileManager.xml");

            Logger.Trace("Initializing the ProfileManager.  File Path = {0}", pathProfilesFile);

            // Setting the path is what triggers the load through StoragePath.
            this.StoragePath = pathProfilesFile;
            if(!System.IO.File.Exists(pathProfilesFile))
            {
                this.Enabled = false;
            }

            Logger.Trace("ProfileManager initialized:" + System.Environment.NewLine + "{0}", this.ToString());
        }
    }
}
