using System;
using System.Threading;
using Intel.PerfTune.Instrumentation.Core;
using BiosAccessLib;

namespace Intel.PerfTune.DriverWrappers
{
    /// <summary>
    /// Wrapper object to encapsulate the BIOS setting control library object.
    /// </summary>
    public class CBiosSettingControl : IBiosSettingControl
    {
        #region [Fields]

        /// <summary>
        /// The BiosAccessLib library object being wrapped.
        /// </summary>
        private readonly BiosAccessLib.IBiosSettingControl biosSettingControl = null;

        /// <summary>
        /// Per-instance lock; two instances of this class do not serialize their calls against each
        /// other.
        /// </summary>
        private Object synchLock = new Object();

        #endregion

        #region [Constructor]

        public CBiosSettingControl()
        {
            
            try
            {
                // Each instance creates its own library object; there is no shared or fallback
                // object.
                biosSettingControl = new BiosAccessLib.BiosSettingControlClass();
            }
            catch (Exception e)
            {
                // Logged and rethrown with a bare throw, so the caller sees the original
                // exception.
                Logger.TraceError("Unable to create BIOS setting control COM object.");
                Logger.TraceError(e.ToString());
                throw;
            }
        }

        #endregion

        #region [IBiosSettingControl Members]

        /// <summary>
        /// Wrapper for the BiosAccessLib bios get last error method.
        /// </summary>
        /// <param name="EbxRetVal"></param>
        /// <param name="EcxRetVal"></param>
        public void BiosGetLastError(out uint EbxRetVal, out uint EcxRetVal)
        {
            // The lock covers only this call. It does not tie the returned values to the caller's
            // previous call, so a call from another thread may run in between.
            Monitor.Enter(synchLock);
            try
            {
                this.biosSettingControl.BiosGetLastError(out EbxRetVal, out EcxRetVal);
            }
            finally
            {
                Monitor.Exit(synchLock);
            }
        }

        /// <summary>
        /// Wrapper for the BiosAccessLib init notice required method.
        /// </summary>
        /// <param name="isRequired"></param>
        public void InitNoticeRequired(out byte isRequired)
        {
            
            Monitor.Enter(synchLock);
            try
            {
                this.biosSettingControl.InitNoticeRequired(out isRequired);
            }
            finally
            {
                Monitor.Exit(synchLock);
            }
        }

        /// <summary>
        /// Wrapper for the BiosAccessLib notify service initialization method.
        /// </summary>
        public void NotifyServiceInitialization()
        {
            // Initialization and shutdown notices take the same lock as setting reads and writes,
            // so none of them overlaps another call on this instance.
            Monitor.Enter(synchLock);
            try
            {
                this.biosSettingControl.NotifyServiceInitialization();
            }
            finally
            {
                Monitor.Exit(synchLock);
            }
        }

        /// <summary>
        /// Wrapper for the BiosAccessLib notify service shutdown method.
        /// </summary>
        public void NotifyServiceShutdown()
        {
            Monitor.Enter(synchLock);
            try
            {
                this.biosSettingControl.NotifyServiceShutdown();
            }
            finally
            {
                Monitor.Exit(synchLock);
            }
        }

        /// <summary>
        /// Wrapper for the BiosAccessLib read setting method.
        /// </summary>
        /// <param name="BiosImplementationType"></param>
        /// <param name="SettingIndex"></param>
        public void ReadSetting(byte BiosImplementationType, out ushort SettingIndex)
        {
            Monitor.Enter(synchLock);
            try
            {
                // The result is a setting index, the same kind of value WriteSetting takes, not a
                // raw setting value.
                this.biosSettingControl.ReadSetting(BiosImplementationType, out SettingIndex);
            }
            finally
            {
                Monitor.Exit(synchLock);
            }
        }

        /// <summary>
        /// Wrapper for the BiosAccessLib read setting active at boot method.
        /// </summary>
        /// <param name="BiosImplementationType"></param>
        /// <param name="SettingIndex"></param>
        public void ReadSettingActiveAtBoot(byte BiosImplementationType, out ushort SettingIndex)
        {
            Monitor.Enter(synchLock);
            try{
                this.biosSettingControl.ReadSettingActiveAtBoot(BiosImplementationType, out SettingIndex);
            }
            finally
            {
                Monitor.Exit(synchLock);
            }
        }

        /// <summary>
        /// Wrapper for the BiosAccessLib write setting method.
        /// </summary>
        /// <param name="BiosImplementationType"></param>
        /// <param name="SettingIndex"></param>
        public void WriteSetting(byte BiosImplementationType, ushort SettingIndex)
        {
            Monitor.Enter(synchLock);
            try
            {
                this.biosSettingControl.WriteSetting(BiosImplementationType, SettingIndex);
            }
            finally
            {
                Monitor.Exit(synchLock);
            }
        }

        /// <summary>
        /// Wrapper for the BiosAccessLib write setting automatic mode method.
        /// </summary>
        /// <param name="BiosImplementationType"></param>
        public void WriteSettingAutomatic(byte BiosImplementationType)
        {
            Monitor.Enter(synchLock);
            try
            {
                this.biosSettingControl.WriteSettingAutomatic(BiosImplementationType);
            }
            finally
            {
                Monitor.Exit(synchLock);
            }
        }

        /// <summary>
        /// Wrapper for the BiosAccessLib read setting at boot automatic mode method.
        /// </summary>
        /// <param name="BiosImplementationType"></param>
        /// <param name="AutomaticMode"></param>
        public void ReadSettingAtBootAutomaticMode(byte BiosImplementationType, out int AutomaticMode)
        {
            Monitor.Enter(synchLock);
            try
            {
                // AutomaticMode stays the library's int and is not converted to bool, unlike the
                // flags in CAcpiClockDevice.
                this.biosSettingControl.ReadSettingAtBootAutomaticMode(BiosImplementationType, out AutomaticMode);
            }
            finally
            {
                Monitor.Exit(synchLock);
            }
        }

        /// <summary>
        /// Wrapper for the BiosAccessLib read setting automatic mode method.
        /// </summary>
        /// <param name="BiosImplementationType"></param>
        /// <param name="AutomaticMode"></param>
        public void ReadSettingAutomaticMode(byte BiosImplementationType, out int AutomaticMode)
        {
            Monitor.Enter(synchLock);
            try{
                this.biosSettingControl.ReadSettingAutomaticMode(BiosImplementationType, out AutomaticMode);
            }
            finally
            {
                Monitor.Exit(synchLock);
            }
        }

        #endregion

    }

}
