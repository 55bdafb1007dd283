using System.IO;

using Intel.Utilities;

namespace PerfTuneCommon
{
    /// <summary>
    /// Locations of the files kept by the tuning utility
    /// </summary>
    public static class SystemPaths
    {
        /// <summary>
        /// The file SavedDbSettings reads and writes.
        /// </summary>
        private const string DbFileName = "PerfTuneSettings.xml";

        /// <summary>
        /// Gets the path of the saved settings file, in the application's data directory
        /// </summary>
        public static string GetDbPath ()
        {
            return Path.Combine(DirectoryLookup.ApplicationDirectory(), DbFileName);
        }

        /// <summary>
        /// Gets the path of the given file in the temporary directory
        /// </summary>
        public static string GetTempPath (string fileName)
        {
            // Path.Combine returns an absolute fileName unchanged.
            return Path.Combine(Path.GetTempPath(), fileName);
        }
    }
}
