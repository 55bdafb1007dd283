namespace Intel.PerfTune.CommonDefs
{
    /// <summary>
    /// Static class containing no implementation; its sole purpose is to store all file and directory 
    /// names needed for CSTM operations in one location for easy maintenance.
    /// </summary>
    public static class ServerPathUtility
    {
        /* FILE NAMES */
        public const string LastKnownGoodSettingsFileName = "LastKnownGoodSettings.xml";
    }
}
