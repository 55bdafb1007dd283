namespace Intel.PerfTune.ServerUtilities.Properties {
    
    
    /// <summary>
    ///   Application settings of the server utilities: the default counters of the prioritized queue.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        ///   Number of high priority messages retrieved before a normal priority one.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("4")]
        public int DefaultHighPriorityQueueCounter {
            get {
                return ((int)(this["DefaultHighPriorityQueueCounter"]));
            }
        }
        
        /// <summary>
        ///   Number of normal priority messages retrieved before a low priority one.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int DefaultNormalPriorityQueueCounter {
            get {
                return ((int)(this["DefaultNormalPriorityQueueCounter"]));
            }
        }
        
        /// <summary>
        ///   Number of low priority messages retrieved before the counters start again.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int DefaultLowPriorityQueueCounter {
            get {
                return ((int)(this["DefaultLowPriorityQueueCounter"]));
            }
        }
    }
}
