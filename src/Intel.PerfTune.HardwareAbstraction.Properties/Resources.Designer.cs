namespace Intel.PerfTune.HardwareAbstraction.Properties {
    using System.Diagnostics;
    using System.Reflection;
    
    
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Intel.PerfTune.HardwareAbstraction.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string FAIL_CannotSaveNullValue {
            get {
                return ResourceManager.GetString("FAIL_CannotSaveNullValue", resourceCulture);
            }
        }
        
        internal static string FAIL_DequeueResponse {
            get {
                return ResourceManager.GetString("FAIL_DequeueResponse", resourceCulture);
            }
        }
        
        internal static string FAIL_ItemIdNotInTable {
            get {
                return ResourceManager.GetString("FAIL_ItemIdNotInTable", resourceCulture);
            }
        }
        
        internal static string FAIL_LoadTableFromDisk {
            get {
                return ResourceManager.GetString("FAIL_LoadTableFromDisk", resourceCulture);
            }
        }
        
        internal static string FAIL_SaveTableToDisk {
            get {
                return ResourceManager.GetString("FAIL_SaveTableToDisk", resourceCulture);
            }
        }
        
        internal static string UnableToForwardResultError {
            get {
                return ResourceManager.GetString("UnableToForwardResultError", resourceCulture);
            }
        }
        
        internal static string UnexpectedError {
            get {
                return ResourceManager.GetString("UnexpectedError", resourceCulture);
            }
        }
        
        internal static string UnhandledException {
            get {
                return ResourceManager.GetString("UnhandledException", resourceCulture);
            }
        }
        
        internal static string WARN_ThermalZoneHwtRmax {
            get {
                return ResourceManager.GetString("WARN_ThermalZoneHwtRmax", resourceCulture);
            }
        }
        
        internal static string WARN_ThermalZoneNmaxHwt {
            get {
                return ResourceManager.GetString("WARN_ThermalZoneNmaxHwt", resourceCulture);
            }
        }
        
        internal static string WARN_ThermalZoneNminNmax {
            get {
                return ResourceManager.GetString("WARN_ThermalZoneNminNmax", resourceCulture);
            }
        }
        
        internal static string WARN_ThermalZoneRminNmin {
            get {
                return ResourceManager.GetString("WARN_ThermalZoneRminNmin", resourceCulture);
            }
        }
    }
}
