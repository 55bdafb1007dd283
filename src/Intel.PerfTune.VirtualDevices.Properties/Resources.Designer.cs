namespace Intel.PerfTune.VirtualDevices.Properties
{
    /// <summary>
    /// Strongly-typed access to the localized strings of this assembly.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    internal class Resources
    {
        private static System.Resources.ResourceManager resourceMan;

        private static System.Globalization.CultureInfo resourceCulture;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources()
        {
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    System.Resources.ResourceManager manager = new System.Resources.ResourceManager("Intel.PerfTune.VirtualDevices.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = manager;
                }
                return resourceMan;
            }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static string FAIL_DequeueResponse
        {
            get { return ResourceManager.GetString("FAIL_DequeueResponse", resourceCulture); }
        }

        internal static string FAIL_DeviceNotPresent
        {
            get { return ResourceManager.GetString("FAIL_DeviceNotPresent", resourceCulture); }
        }

        internal static string FAIL_ErrorForwardingResponseHandlerNull
        {
            get { return ResourceManager.GetString("FAIL_ErrorForwardingResponseHandlerNull", resourceCulture); }
        }

        internal static string FAIL_UnexpectedError
        {
            get { return ResourceManager.GetString("FAIL_UnexpectedError", resourceCulture); }
        }

        internal static string UnhandledException
        {
            get { return ResourceManager.GetString("UnhandledException", resourceCulture); }
        }
    }
}
