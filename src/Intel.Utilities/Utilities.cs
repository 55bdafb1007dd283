using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace Intel.Utilities
{
    /// <summary>
    /// XTU service startup can take a bit of time.  The startup is split into stages with a progress
    /// range each, and the progress state is read back from registry so it can be displayed while
    /// the service starts.
    /// </summary>
    public static class XtuServiceLaunchProgress
    {
        /// <summary>
        /// One launch stage: its status text, the percent where it begins, and its increment
        /// interval. The constructor rejects a start outside 0..100 and an interval of zero or
        /// less.
        /// </summary>
        public class _ProgressInfo
        {
            public String InitTask;
            public double MinProgress;
            public double IncrementInterval;

            public _ProgressInfo(String task, double min_progress, double inc_interval)
            {
                if (min_progress < 0 || min_progress > 100)
                    throw new ArgumentOutOfRangeException("min_progress", "must be >=0 and <=100");
                if (inc_interval <= 0)
                    throw new ArgumentOutOfRangeException("inc_interval", "must be > 0");
                
                InitTask = task;
                MinProgress = min_progress;
                IncrementInterval = inc_interval;
            }
        }
        /// <summary>
        /// A stage as read back from the registry, with the end of its range and the time it was
        /// written.
        /// </summary>
        public class ProgressInfo : _ProgressInfo
        {
            public DateTime TimeStamp; // timestamp when the info was written
            public double MaxProgress;

            public ProgressInfo(String task, double min_progress, double max_progress, double inc_interval, DateTime ts)
                : base(task, min_progress, inc_interval)
            {
                MaxProgress = max_progress;
                TimeStamp = ts;
            }
        };
        
        /// <summary>
        /// Names of the values under the StartProgress key. GetProgressInfo and SetProgress must
        /// use the same names.
        /// </summary>
        public const String InitTask = "InitTask";
        public const String MinProgress = "MinProgress";
        public const String MaxProgress = "MaxProgress";
        public const String IncrementInterval = "IncrementInterval";
        public const String TimeStamp = "TimeStamp";
        public const String StartProgress = "StartProgress";
        
        /// <summary>
        /// TheLock guards TheRK, _ProgressInfoIndex and the registry writes.
        /// </summary>
        static Object TheLock = new Object();
        /// <summary>
        /// Kept open across GetProgressInfo calls. It is closed once MinProgress reaches 100, and
        /// the next call opens it again.
        /// </summary>
        static Microsoft.Win32.RegistryKey TheRK = null;
        
        
        /// <summary>
        /// Return values and close registry if everything has been read.
        /// Note: Timestamp is valid only if InitTask is non-null
        /// </summary>
        /// <returns>null if no valid info could be found/read, data otherwise</returns>

        public static ProgressInfo GetProgressInfo()
        {
            ProgressInfo pi = null;
            lock (TheLock)
            {
                // If the key does not exist, OpenSubKey returns null and the method returns null.
                // The open is retried on the next call.
                if (TheRK == null)
                    TheRK = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(String.Format("{0}\\{1}", "SOFTWARE\\Intel\\XTUservice", StartProgress), false);
                if (TheRK != null)
                {
                    String task = null;
                    double min_progress = 0;
                    double max_progress = 0;
                    double inc_interval = 0;
                    long timestamp = 0;

                    Object obj = null;
                    try
                    {
                        // InitTask has no default, so a missing value gives a null task and no
                        // result. A value that is not a string makes the cast throw, and that is
                        // caught here.
                        obj = TheRK.GetValue(InitTask, null);
                        task = (String)obj;
                    }
                    catch (Exception except)
                    {
                        ExceptionHandling.Log(EventLogEntryType.Error, String.Format("Failed to get {0}: type={1} value={2}", InitTask, obj != null ? obj.GetType().ToString() : "null", obj != null ? obj.ToString() : "null"), except, null, ExceptionHandling.DefaultFileName);
                        task = null;
                    }
                    try
                    {
                        // The defaults are strings because SetProgress stores every number as
                        // text. Both ToString and Double.Parse use the current culture.
                        obj = TheRK.GetValue(MinProgress, "0");
                        min_progress = Double.Parse(obj.ToString());
                    }
                    catch (Exception except)
                    {
                        ExceptionHandling.Log(EventLogEntryType.Error, String.Format("Failed to get {0}: type={1} value={2}", MinProgress, obj != null ? obj.GetType().ToString() : "null", obj != null ? obj.ToString() : "null"), except, null, ExceptionHandling.DefaultFileName);
                        // A failed read of any value clears task, so a partly read record is never
                        // returned.
                        task = null;
                    }
                    try
                    {
                        obj = TheRK.GetValue(MaxProgress, "0");
                       max_progress = Double.Parse(obj.ToString());
                    }
                    catch (Exception except)
                    {
                        ExceptionHandling.Log(EventLogEntryType.Error, String.Format("Failed to get {0}: type={1} value={2}", MaxProgress, obj != null ? obj.GetType().ToString() : "null", obj != null ? obj.ToString() : "null"), except, null, ExceptionHandling.DefaultFileName);
                        task = null;
                    }
                    try
                    {
                        obj = TheRK.GetValue(IncrementInterval, "1");
                       inc_interval = Double.Parse(obj.ToString());
                    }
                    catch (Exception except)
                    {
                        ExceptionHandling.Log(EventLogEntryType.Error, String.Format("Failed to get {0}: type={1} value={2}", IncrementInterval, obj != null ? obj.GetType().ToString() : "null", obj != null ? obj.ToString() : "null"), except, null, ExceptionHandling.DefaultFileName);
                        task = null;
                    }
                    try
                    {
                        obj = TheRK.GetValue(TimeStamp, "0");
                        timestamp = Int64.Parse(obj.ToString());
                    }
                    catch (Exception except)
                    {
                        ExceptionHandling.Log(EventLogEntryType.Error, String.Format("Failed to get {0}: type={1} value={2}", TimeStamp, obj != null ? obj.GetType().ToString() : "null", obj != null ? obj.ToString() : "null"), except, null, ExceptionHandling.DefaultFileName);
                        task = null;
                    }

                    if (task != null)
                        pi = new ProgressInfo(task, min_progress, max_progress, inc_interval, new DateTime(timestamp));
                    // The key is closed once the last stage has been read, even if task is null.
                    if (min_progress >= 100)
                    {
                        TheRK.Close();
                        TheRK = null;
                    }
                }
            }
            return pi;
        }
        
        static int _ProgressInfoIndex = 0;
        /// <summary>
        /// Stages in reporting order. Each stage ends where the next begins, and the last ends at
        /// 100. For example, index 1 reports 25..50 and index 5 reports 100..100. MinProgress must
        /// not decrease, or SetProgress throws because min exceeds max.
        /// </summary>
        static _ProgressInfo[] ProgressData = new _ProgressInfo[]
            {
                new _ProgressInfo(Utilities.Properties.Resources.XtuLaunchStatus_0, 0, 1),
                new _ProgressInfo(Utilities.Properties.Resources.XtuLaunchStatus_25, 25, 1),
                new _ProgressInfo(Utilities.Properties.Resources.XtuLaunchStatus_50, 50, 1),
                new _ProgressInfo(Utilities.Properties.Resources.XtuLaunchStatus_75, 75, 1),
                new _ProgressInfo(Utilities.Properties.Resources.XtuLaunchStatus_100, 90, 1),
                new _ProgressInfo(Utilities.Properties.Resources.XtuLaunchStatus_100, 100, 1)
            };

        public static void UpdateProgressInfo(bool start_at_zero)
        {
            lock (TheLock)
            {
                // With false, the index advances one stage. Past the last stage, only a warning is
                // logged and the index keeps growing until the next reset.
                if (start_at_zero)
                    _ProgressInfoIndex = 0;
                else
                    ++_ProgressInfoIndex;
                if (_ProgressInfoIndex < ProgressData.Length)
                    SetProgress(
                        ProgressData[_ProgressInfoIndex].InitTask,
                        ProgressData[_ProgressInfoIndex].MinProgress,
                        _ProgressInfoIndex < ProgressData.Length - 1
                        ? ProgressData[_ProgressInfoIndex + 1].MinProgress
                        : 100,
                        ProgressData[_ProgressInfoIndex].IncrementInterval);
                else
                    ExceptionHandling.Log(EventLogEntryType.Warning, String.Format("Unable to report XTU launch status for. No data for index={0}", _ProgressInfoIndex));
            }
        }
        
        /// <summary>
        /// Deleting InitTask makes readers get null, which they treat as no progress to show.
        /// </summary>
        public static void ClearProgressInfo()
        {
            SetProgress(null, 0, 0, 1);
        }


        /// <summary>
        /// All arguments are validated before the key is opened, so a bad range throws without
        /// writing anything.
        /// </summary>
        static void SetProgress(String task, double min_progress, double max_progress, double inc_interval)
        {
            if (min_progress < 0 || min_progress > 100)
                throw new ArgumentOutOfRangeException("min_progress", "must be >=0 and <=100");
            if (max_progress < 0 || max_progress > 100)
                throw new ArgumentOutOfRangeException("max_progress", "must be >=0 and <=100");
            if (min_progress > max_progress)
                throw new ArgumentOutOfRangeException("min_progress", "must be <= max_progress");
            if (inc_interval <= 0)
                throw new ArgumentOutOfRangeException("inc_interval", "must be > 0");

            lock (TheLock)
            {
                // CreateSubKey creates the key if it is missing. Writing under LocalMachine needs
                // write access there.
                using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(String.Format("{0}\\{1}", "SOFTWARE\\Intel\\XTUservice", StartProgress)))
                {
                    if (task != null)
                        rk.SetValue(InitTask, task);
                    else
                        rk.DeleteValue(InitTask, false);
                    rk.SetValue(MinProgress, min_progress.ToString());
                    rk.SetValue(MaxProgress, max_progress.ToString());
                    rk.SetValue(IncrementInterval, inc_interval.ToString());
                    // The stored time is when the write happened, not a value passed in.
                    rk.SetValue(TimeStamp, DateTime.Now.Ticks.ToString());
                }
            }
        }
    };

    /// <summary>
    /// Contains operations that retrieve locations of directories used by the application
    /// and its installers.
    /// </summary>
    public static class DirectoryLookup
    {
        private static String commonAppData;
        
        /// <summary>
        /// This function retrieves the location to where the XTU specific data should be stored.
        /// </summary>
        /// <returns>String value containing the actual path</returns>
        public static String ApplicationDirectory()
        {
	        // The path is resolved once and cached. The directory is created only on the first
	        // call, if it is missing.
	        if (commonAppData == null) {
	            commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
	            commonAppData = Path.Combine(commonAppData, Utilities.Properties.Resources.Directory_AppDataCoreDirectory);
	            commonAppData = Path.Combine(commonAppData, Utilities.Properties.Resources.Directory_AppDataSpecificDirectory);
	            if (!Directory.Exists(commonAppData))
	                Directory.CreateDirectory(commonAppData);
	        }
            return commonAppData;
        }
    }

    /// <summary>
    /// This is a C# delegate to allow passing of methods.
    /// </summary>
    /// <param name="sender">The object where this is called from.</param>
    /// <param name="errors">The full list of errors found during validation.</param>
    public delegate void DelegateUnhandledErrors(object sender, ICollection<Exception> errors);

    /// <summary>
    /// This interface is used to return exceptions that were caught, but which may want to be examined at a higher level.
    /// </summary>
    public interface IReturnExceptions
    {
        IList<Exception> Exceptions { get; }
    }

    /// <summary>
    /// This interface is used to return data back to the calling method.
    /// This interface should probably only be used where a method must return 2 different items, like both a status and data.
    /// Where possible, statuses should be returned using exceptions.
    /// </summary>
    /// <typeparam name="T">The type of object or setting being returned.</typeparam>
    public interface IReturnValue<T>
    {
        T ReturnValue { get; set; }
    }

    /// <summary>
    /// This interface is used to simplify the handling of value types, as they have some unique handling properties.
    /// </summary>
    public interface IValueTypePair : System.Runtime.Serialization.ISerializable, IEquatable<Intel.Utilities.IValueTypePair>
    {
        /// <summary>
        /// This getter/setter gets or sets the type of the Value.
        /// </summary>
        Type Type { get; set; }

        /// <summary>
        /// This pair of getter/setters gets or sets the value.
        /// </summary>
        IComparable Value { get; set; }
    }

    /// <summary>
    /// This enum is a series of bitwise flags that are used to describe specific registry changes.
    /// </summary>
    [Flags]
    [SuppressMessage("Microsoft.Naming", "CA1714:FlagsEnumsShouldHavePluralNames")]
    public enum RegistryChanges
    {
        ChangeKey = 0x0001,
        ChangeAttribute = 0x0002,
        ChangeValue = 0x0004,
        ChangeSecurity = 0x0008,
    }
}
