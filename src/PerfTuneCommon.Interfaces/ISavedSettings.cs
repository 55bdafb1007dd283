namespace PerfTuneCommon.Interfaces
{
    /// <summary>
    /// Key/value settings kept between runs
    /// </summary>
    public interface ISavedSettings
    {
        /// <summary>
        /// Saves the current settings to disk immediately
        /// </summary>
        void Save ();

        /// <summary>
        /// Gets the given setting
        /// </summary>
        bool GetSetting (string key, out string value);

        /// <summary>
        /// Updates the given setting
        /// </summary>
        void UpdateSetting (string key, string value);

        /// <summary>
        /// Deletes the given setting
        /// </summary>
        void DeleteSetting (string key);
    }
}
