using System;
using System.Diagnostics.CodeAnalysis;
using Intel.PerfTune.RemotingBoundary2;
using Microsoft.Win32;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.Utilities;

namespace Intel.PerfTune.Power
{
    public class PowerManagerReg : PowerManagerBase
    {
        private const string REG_PATH = @"SOFTWARE\Intel\XTUservice";
        private const string VAL_NAME_ENABLE = "DebugPowerEnabled";
        private const string VAL_NAME_POWERMODE = "DebugPowerMode";
        private const string VAL_NAME_BATTERYSTATE = "DebugBatteryState";
        
        private RegistryKey registryKey;
        private RegistryMonitor registryMonitor;

        public PowerManagerReg() : this(REG_PATH) { }
        public PowerManagerReg(string registryRoot)
        {
            // The key stays open for the object's lifetime and is closed in Dispose.
            registryKey = Registry.LocalMachine.OpenSubKey(registryRoot);
            if (registryKey != null)
            {
                // Only monitor changes if Debug was enabled in the registry..
                if ((Int32)registryKey.GetValue(VAL_NAME_ENABLE, 0) != 0)
                {
                    registryMonitor = new RegistryMonitor();
                    registryMonitor.Changed += OnRegistryChange;
                    // The monitor is given the full key name, including the HKEY_LOCAL_MACHINE
                    // hive prefix.
                    registryMonitor.StartMonitor(registryKey.Name);

                    // When debug is not enabled, nothing is read from the registry and both
                    // properties keep their initial values.
                    Update();    // update members from registry..
                }
            }
            else
            {
                Logger.TraceWarn("Cannot open registry path: {0}", registryRoot);
            }
        }

        private void OnRegistryChange(object sender, EventArgs e)
        {
            Update();
        }

        private void Update()
        {
            if (registryKey != null)
            {
                // Read by name: under Mono, closing any handle on the key also invalidates registryKey
                PowerMode = (PowerModeInfo)Registry.GetValue(registryKey.Name, VAL_NAME_POWERMODE, 0);
                // A missing value reads as 0 and is cast straight to the enum without any range
                // check.
                BatteryState = (BatteryStateInfo)Registry.GetValue(registryKey.Name, VAL_NAME_BATTERYSTATE, 0);
            }
        }

        protected override void Dispose(bool explicitDisposing)
        {
            if (explicitDisposing)
            {
                // Dispose contained objects
                if (registryMonitor != null)
                    registryMonitor.Dispose();

                if (registryKey != null)
                    registryKey.Dispose();
            }
            // Base disposal runs last, so the WMI watcher is stopped after the registry objects
            // are released.
            base.Dispose(explicitDisposing);
        }

        /// <summary>
        /// Checks for the presence and value of the DebugPowerEnabled registry value.
        /// Accesses the full path ("HKEY_LOCAL_MACHINE\SOFTWARE\Intel\XTUservice").
        /// </summary>
        public static bool IsEnabled
        {
            get { return CheckEnabled(REG_PATH); }
        }

        /// <summary>
        /// Allows an 'external' RegPath to be checked.
        /// The default XTU debug location is "SOFTWARE\Intel\XTUservice"
        /// </summary>
        /// <returns>true if specified RegPath is defined and 'enabled'</returns>
        public static bool CheckEnabled(string regPath)
        {
            object value = Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\" + regPath, VAL_NAME_ENABLE, 0);
            // A missing key (null) or a value that is not a DWORD counts as disabled instead of
            // throwing.
            return (value is Int32) && (0 != (Int32)value);
        }
    }
}
