/*
 * Keeps string settings in an in-memory dictionary that is filled from an XML file at the database
 * path on the first get, update or delete. Each public method locks the instance, and those three
 * load first if nothing has been loaded yet. Changes stay in memory until Save rewrites the whole
 * file as a Settings root holding a SettingsList of Setting elements with name and value
 * attributes, the shape the loader reads back. Errors while loading or saving are logged, not
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

using PerfTuneCommon;
using PerfTuneCommon.Interfaces;

namespace PerfTuneDb
{
    /// <summary>
    /// Simple class to handle loading/saving settings
    /// </summary>
    public class SavedDbSettings : ISavedSettings
    {
        /// <summary>
        /// Null means not yet loaded; an empty dictionary means loading ran but found nothing
        /// usable.
        /// </summary>
        private Dictionary<string, string> settings;

        public SavedDbSettings () 
        {
        }

        /// <summary>
        /// Saves the current settings to disk immediately
        /// </summary>
        public void Save ()
        {
            lock (this) {
                SaveSettingsToDisk();
            }
        }

        /// <summary>
        /// Loads all the settings from the disk
        /// </summary>
        private void LoadSavedSettings ()
        {
            try {
                // The dictionary is created before any file access, so every early return or
                // caught exception still leaves a non-null dictionary that callers can index.
                this.settings = new Dictionary<string, string>();

                // Nothing to load if the settings file doesn't exist
                string path = SystemPaths.GetDbPath();
                if (!File.Exists(path)) {
                    return;
                }

                // Settings document
                XmlDocument document = new XmlDocument();
                // With no resolver, the document does not fetch external entities or DTDs while
                // loading.
                document.XmlResolver = null;
                document.Load(path);

                // Root element
                XmlElement rootElement = document.DocumentElement;
                if (rootElement == null) {
                    Logging.LogError("Root element was null");
                    return;
                }

                // Settings list element
                XmlNode settingsList = rootElement.FirstChild;
                if (settingsList == null) {
                    Logging.LogError("No Settings List element");
                    return;
                }

                if (settingsList.Name != "SettingsList") {
                    Logging.LogError("Invalid setting item found");
                    return;
                }

                // Individual settings
                if (settingsList.ChildNodes == null) {
                    return;
                }

                foreach (XmlElement setting in settingsList.ChildNodes) {
                    // Only Setting elements with a non-empty name and a value attribute are kept,
                    // and a repeated name overwrites the earlier value.
                    if (setting.Name == "Setting") {
                        XmlAttribute key = setting.Attributes[ "name" ];
                        XmlAttribute value = setting.Attributes[ "value" ];

                        if ( key != null && value != null && !string.IsNullOrEmpty( key.Value ) )
                        {
                            this.settings[key.Value] = value.Value ?? string.Empty;
                        }
                    }
                }
            } catch (Exception e) {
                Logging.LogException(e, "Error loading saved settings from disk");
            }
        }

        private void SaveSettingsToDisk ()
        {
            Logging.LogInfo("Saving settings to disk");
            // Settings were never loaded or changed, so no file is written and any existing file
            // is left untouched.
            if (this.settings == null) {
                return;
            }

            try {
                XmlDocument document = new XmlDocument();
                XmlNode rootNode = document.AppendChild(document.CreateElement("Settings"));
                XmlElement settingsList = document.CreateElement("SettingsList");
                rootNode.AppendChild(settingsList);

                foreach (string key in this.settings.Keys) {
                    XmlElement setting = document.CreateElement("Setting");

                    XmlAttribute name = document.CreateAttribute("name");
                    name.Value = key;
                    setting.Attributes.Append(name);

                    XmlAttribute value = document.CreateAttribute("value");
                    value.Value = this.settings[key];
                    setting.Attributes.Append(value);

                    settingsList.AppendChild(setting);
                }

                string path = SystemPaths.GetDbPath();
                // FileMode.Create replaces any existing file. FileShare.None keeps other opens out
                // during the write, and WriteThrough asks the system to write through its caches.
                using (FileStream stream = new FileStream(
                    path,
                    FileMode.Create,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    4096,
                    FileOptions.WriteThrough)) {
                    
                    document.Save(stream);
                }
            } catch ( Exception e ) {
                Logging.LogException(e, "Error saving perftunesettings");
            }
        }

        /// <summary>
        /// Gets the given setting
        /// </summary>
        public bool GetSetting (string key, out string value) 
        {
            // The same lock as Save, UpdateSetting and DeleteSetting, so a lazy load or an edit
            // never overlaps a save.
            lock (this) {
                if (this.settings == null) {
                    this.LoadSavedSettings();
                }

                // A missing key yields an empty string and false, so callers must check the return
                // value to tell it from a stored empty value.
                value = string.Empty;
                if (this.settings.ContainsKey(key)) {
                    value = this.settings[key];
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Updates the given setting
        /// </summary>
        public void UpdateSetting (string key, string value) 
        {
            // Null or empty keys and null values are dropped without notice, which matches the
            // loader's rule that names must be non-empty.
            if (string.IsNullOrEmpty(key) || value == null) {
                return;
            }

            lock (this) {
                if (this.settings == null) {
                    this.LoadSavedSettings();
                }

                // The indexer adds a new key or replaces an existing value; the change reaches
                // disk only when Save is called.
                this.settings[key] = value;
            }
        }

        /// <summary>
        /// Deletes the given setting
        /// </summary>
        public void DeleteSetting(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            lock (this) {
                if (this.settings == null) {
                    this.LoadSavedSettings();
                }

                // Removing an absent key does nothing, and the removal is persisted only by a
                // later Save.
                this.settings.Remove(key);
            }
        }
    }
}
