/*
 * Watches one registry key under HKCU or HKLM on a background thread and raises Changed whenever
 * something in it changes. On Windows the thread arms RegNotifyChangeKeyValue with an event and
 * waits on that event and a shutdown event; elsewhere it compares text snapshots of the key once
 * per second. StartMonitor and StopMonitor coordinate with the thread through theLock,
 * startupEvent and shutdownEvent. The thread clears monitorThread on exit, so monitoring can be
 * started again.
 */
using System;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Globalization;
using Microsoft.Win32;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;

namespace Intel.Utilities
{
    /// <summary>
    /// Simple Dispose-able object that registers for notification events on 
    /// a Registry Key Hiearchy.
    /// </summary>
    public class RegistryMonitor : IDisposable
    {
        #region Default Values

        const int PollInterval = 1000;

        /// <summary>
        /// Change filter passed to RegNotifyChangeKeyValue when StartMonitor is given only a path.
        /// </summary>
        const RegistryChanges DEFAULT_FILTER = RegistryChanges.ChangeKey |
                                               RegistryChanges.ChangeAttribute |
                                               RegistryChanges.ChangeValue |
                                               RegistryChanges.ChangeSecurity;

        #endregion

        #region Public Interface
        public RegistryMonitor()
        {
            
        }

        /// <summary>
        /// Raised on the monitor thread, not the caller's thread, with null event arguments.
        /// </summary>
        public event EventHandler Changed;

        void OnChanged()
        {
            if (this.Changed != null)
                Changed(this, null);
        }

        public void StartMonitor(string reg)
        {
            this.StartMonitor(reg, DEFAULT_FILTER);
        }

        /// <summary>
        /// Only one monitor runs at a time, and a second call while the thread exists throws
        /// InvalidOperationException. The thread is started and awaited outside the lock because
        /// RunMonitor takes theLock itself before setting startupEvent, so waiting inside the lock
        /// would deadlock.
        /// </summary>
        public void StartMonitor(string regPath, RegistryChanges chgFilter)
        {
            lock (theLock)
            {
                if (monitorThread != null)
                    throw new InvalidOperationException("Already Monitoring!");

                registryPath = regPath;
                changeFilter = chgFilter;

                shutdownEvent.Reset();
                startupEvent.Reset();

                // Create the Thread
                monitorThread = new Thread(RegMonitorThread);
                // A background thread does not keep the process alive if StopMonitor is never
                // called.
                monitorThread.IsBackground = true;
            }


            // Start Up
            monitorThread.Start();

            // Wait for the monitor thread to start up successfully
            this.startupEvent.WaitOne();
        }

        /// <summary>
        /// Does nothing when no thread is running. Otherwise it signals shutdownEvent, which ends
        /// either wait loop, and blocks until the thread exits. It holds theLock throughout, so a
        /// concurrent StartMonitor cannot create a new thread in the meantime.
        /// </summary>
        public void StopMonitor()
        {
            lock (theLock)
            {
                var myThread = this.monitorThread;
                if (myThread != null)
                {
                    // Signal Shutdown
                    shutdownEvent.Set();

                    // Wait For That Thread
                    myThread.Join();
                }
            }
        }

        #endregion

        #region Monitor Thread

        /// <summary>
        /// Logs every exception from RunMonitor without rethrowing it, so a failure such as an
        /// unknown root key or a failed RegOpenKeyEx ends monitoring without bringing down the
        /// process.
        /// </summary>
        private void RegMonitorThread()
        {
            try
            {
                this.RunMonitor();
            }
            catch (Exception x)
            {
                // Unhandled Exception - Fatal to Monitor Thread
                LoggerBase<Logger>.TraceFatal("RegistryMonitor Exception: {0}", LogTools.ExceptionDump(x));
                // Releases StartMonitor when the failure came before startupEvent was set, for
                // example when RootKeyLookup throws inside the lock.
                startupEvent.Set();
            }

            // Indicate That the Monitor Thread Doesn't Exist Anymore
            monitorThread = null;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability",
                                                         "CA2001:AvoidCallingProblematicMethods", 
                                                         MessageId = "System.Runtime.InteropServices.SafeHandle.DangerousGetHandle")]
        void RunMonitor()
        {
            IntPtr hKey;
            string subKeyPath;
            IntPtr notifyHandle;

            RegistryChanges curChangeFilter;
            string regKey;

            lock (theLock)
            {
                curChangeFilter = this.changeFilter;
                regKey = this.registryPath;

                // For example, HKLM\Software\App splits into the root HKLM, which RootKeyLookup
                // resolves, and the subkey path Software\App.
                string[] regKeyParts = regKey.Split('\\');
                hKey = RootKeyLookup(regKeyParts[0]);
                subKeyPath = String.Join("\\", regKeyParts.Skip(1).ToArray());

                // Signal We Can Return Now
                startupEvent.Set();
            }

            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                // No RegNotifyChangeKeyValue here (Mono off Windows): poll the key instead
                PollMonitor(hKey == Native.HKEY_CURRENT_USER ? Registry.CurrentUser : Registry.LocalMachine, subKeyPath);
                return;
            }

            // StartMonitor has already returned by this point, so a failure here shows up only in
            // the log and in the exception caught by RegMonitorThread.
            int retVal = Native.RegOpenKeyEx(hKey,
                                             subKeyPath,
                                             0,
                                             Native.RIGHTS_MONITOR,
                                             out notifyHandle);

            if (retVal != Native.ERROR_SUCCESS)
            {
                LoggerBase<Logger>.TraceError("RegistryMonitor Error: RegOpenKeyEx failed, ErrorCode = {0}", retVal);
                throw new Win32Exception(retVal);
            }

            try
            {
                // The registry signals this auto-reset event on a change and the wait resets it,
                // so each signal wakes WaitAny once.
                using (AutoResetEvent nativeAwaitHandle = new AutoResetEvent(false))
                {
                    WaitHandle[] waitOnObjects = new WaitHandle[] { nativeAwaitHandle, this.shutdownEvent };

                    // While we're Active, Rock!
                    while (!shutdownEvent.WaitOne(0, true))
                    {
                        // Each registration fires only once, so it is renewed on every pass. The
                        // true arguments watch the whole subtree and make the call return at once,
                        // with the event signalled later.
                        retVal = Native.RegNotifyChangeKeyValue(notifyHandle,
                                                                true,
                                                                curChangeFilter,
                                                                nativeAwaitHandle.SafeWaitHandle.DangerousGetHandle(),
                                                                true);

                        if (retVal != Native.ERROR_SUCCESS)
                        {
                            LoggerBase<Logger>.TraceError("RegistryMonitor Error: RegNotifyChangeKeyValue failed, ErrorCode = {0}", retVal);
                            throw new Win32Exception(retVal);
                        }

                        // Index 0 is the registry event and raises Changed; index 1 is
                        // shutdownEvent, which the loop condition then sees and exits on.
                        int idx = WaitHandle.WaitAny(waitOnObjects);
                        if (idx == 0)
                        {
                            OnChanged();
                        }
                    }
                }
            }
            finally
            {
                // Closes the opened key whether the loop ended by shutdown or by an exception.
                if (notifyHandle != IntPtr.Zero)
                    Native.RegCloseKey(notifyHandle);
            }
        }

        /// <summary>
        /// Fallback that compares snapshots every PollInterval milliseconds until shutdownEvent is
        /// set. Only the key's own values and the names of its direct subkeys are compared, so
        /// changes deeper in the tree are not seen.
        /// </summary>
        void PollMonitor(RegistryKey root, string subKeyPath)
        {
            string lastState = ReadKeyState(root, subKeyPath);
            while (!shutdownEvent.WaitOne(PollInterval))
            {
                string state = ReadKeyState(root, subKeyPath);
                if (state != lastState)
                {
                    lastState = state;
                    OnChanged();
                }
            }
        }

        /// <summary>
        /// Builds a snapshot such as A=1;B=x{Sub1;Sub2}, or returns null when the key does not
        /// exist, so the key appearing or disappearing also counts as a change.
        /// </summary>
        static string ReadKeyState(RegistryKey root, string subKeyPath)
        {
            // Opened afresh each time: Mono then reloads the key, seeing changes made by other processes
            using (RegistryKey key = root.OpenSubKey(subKeyPath))
            {
                if (key == null)
                    return null;

                return String.Join(";", key.GetValueNames().Select(name => name + "=" + Convert.ToString(key.GetValue(name), CultureInfo.InvariantCulture)).ToArray())
                    + "{" + String.Join(";", key.GetSubKeyNames()) + "}";
            }
        }

        /// <summary>
        /// Accepts only the full and short names of the current user and local machine roots,
        /// matched case-sensitively; any other name is logged and throws ArgumentException.
        /// </summary>
        static IntPtr RootKeyLookup(string root)
        {
            switch (root)
            {
                case "HKEY_CURRENT_USER":
                case "HKCU":
                    return Native.HKEY_CURRENT_USER;

                case "HKEY_LOCAL_MACHINE":
                case "HKLM":
                    return Native.HKEY_LOCAL_MACHINE;
            }

            LoggerBase<Logger>.TraceFatal("Unsupported Registry Key: \"{0}\"", root);
            throw new ArgumentException("Invalid Key Root");
        }

        /// <summary>
        /// P/Invoked Native Function
        /// </summary>
        internal static class Native
        {
            [DllImport("advapi32.dll", SetLastError = true)]
            public static extern int RegOpenKeyEx(IntPtr hKey,
                                                  string subKey,
                                                  uint options,
                                                  int access,
                                                  out IntPtr phkResult);

            [DllImport("advapi32.dll", SetLastError = true)]
            public static extern int RegNotifyChangeKeyValue(IntPtr hKey,
                                                             [MarshalAs(UnmanagedType.Bool)] bool bWatchSubtree,
                                                             RegistryChanges dwNotifyFilter, 
                                                             IntPtr hEvent, 
                                                             [MarshalAs(UnmanagedType.Bool)] bool fAsynchronous);

            [DllImport("advapi32.dll", SetLastError = true)]
            public static extern int RegCloseKey(IntPtr hKey); 

            public static readonly IntPtr HKEY_CURRENT_USER = new IntPtr(unchecked((int)0x80000001));
            public static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002));

            public const int KEY_QUERY_VALUE = 0x0001;
            public const int KEY_NOTIFY = 0x0010;
            public const int STANDARD_RIGHTS_READ = 0x00020000;

            public const int ERROR_SUCCESS = 0;

            public const int RIGHTS_MONITOR = (KEY_QUERY_VALUE | KEY_NOTIFY | STANDARD_RIGHTS_READ);
        };
	
        #endregion

        #region Implementation Details

        string registryPath;
        RegistryChanges changeFilter;
        Thread monitorThread;
        ManualResetEvent shutdownEvent = new ManualResetEvent(false);
        ManualResetEvent startupEvent = new ManualResetEvent(false);
        object theLock = new Object();

        #endregion

        #region Clean-Up

        /// <summary>
        /// Stops the monitor thread before disposing the events it waits on; the class has no
        /// finalizer, so only explicit disposal does any work.
        /// </summary>
        protected virtual void Dispose(bool explicitDisposing)
        {
            if (explicitDisposing)
            {
                // No Monitoring After This Point
                StopMonitor();

                if (this.startupEvent != null)
                    this.startupEvent.Dispose();

                if (this.shutdownEvent != null)
                    this.shutdownEvent.Dispose();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
