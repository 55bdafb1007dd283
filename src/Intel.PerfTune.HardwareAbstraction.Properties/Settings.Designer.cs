namespace Intel.PerfTune.HardwareAbstraction.Properties {
    
    
    /// <summary>
    ///   Application settings of the hardware abstraction: the rows of the array an SMBus block read-modify-write takes.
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
        ///   Number of rows: block indexes, AND masks, OR masks.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3")]
        public int BlockReadModifyWriteMultiArrayDimension {
            get {
                return ((int)(this["BlockReadModifyWriteMultiArrayDimension"]));
            }
        }
        
        /// <summary>
        ///   Row of the block indexes.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int BlockReadModifyWriteIndexArrayIndex {
            get {
                return ((int)(this["BlockReadModifyWriteIndexArrayIndex"]));
            }
        }
        
        /// <summary>
        ///   Row of the AND masks.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int BlockReadModifyWriteAndMaskArrayIndex {
            get {
                return ((int)(this["BlockReadModifyWriteAndMaskArrayIndex"]));
            }
        }
        
        /// <summary>
        ///   Row of the OR masks.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int BlockReadModifyWriteOrMaskArrayIndex {
            get {
                return ((int)(this["BlockReadModifyWriteOrMaskArrayIndex"]));
            }
        }
    }
}
