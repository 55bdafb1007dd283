/*
 * Holds fixed timing values, folder names and file-name patterns for autotune, and turns the
 * relative folders into full paths under the machine-wide common application data folder. The
 * relative paths are written with backslashes and converted to the platform separator before they
 * are combined. The state-folder getter creates its folder on demand, but the log-folder getter
 * does not. FormatAuthorID renders a numeric author ID as dot-separated text for log output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;


namespace Intel.PerfTune.AutoTune
{
	internal static class AutoTuneConstants
	{
        public const int DefaultRebootTime = 240; //default...time to reboot & reach test point
        public const int AutoTuneResumeDelay = 180; //increased delay for resuming. This should give drivers some time to load prior to the wdt expiring.
        public const int DefaultApplyCommitTime = 13;
        public const bool RestoreStateAtStartOnAutoTuneStop = true;

        public const string AutoTuneLogPath = @"Intel\Extreme Tuning Utility\Logs";
        public const string AutoTuneLogFileNamePattern = "AutoTuneLog-{0}.txt";

        public const string AutoTuneStateFileExtension = ".AutoTuneState";

        public const int StateFileCullLine = 30;

        public const string AutoTuneStatePath = @"Intel\Extreme Tuning Utility\AutoTuneStates\";

        static public string AutoTuneStateFilePath
        {
            get
            {
                string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // The path is rebuilt on every read, so a changed environment is picked up each
                // time.
                string state_path = Path.Combine(common, AutoTuneStatePath.Replace('\\', Path.DirectorySeparatorChar));

                //Make sure directoy exists...
                if (!Directory.Exists(state_path))
                {
                    // The folder is created here so that callers can write state files straight
                    // away without checking first.
                    Directory.CreateDirectory(state_path);
                }

                return state_path;
            }
        }

        /// <summary>
        /// Unlike AutoTuneStateFilePath, this getter never creates the folder, so callers must
        /// create it before writing a log file.
        /// </summary>
        static public string AutoTuneLogFilePath
        {
            get
            {
                string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                return Path.Combine(common, AutoTuneLogPath.Replace('\\', Path.DirectorySeparatorChar));
            }
        }

        public static string FormatAuthorID(ICollection<uint> author_id)
        {
            // Passing zero for both sizes disables digit padding and trailing padding, so {1,12,3}
            // becomes "1.12.3".
            return FormatAuthorID(author_id, 0, 0);
        }

        public static string FormatAuthorID(ICollection<uint> author_id, int digit_size, int pad_size)
        {
            StringBuilder sb = new StringBuilder();
            int count = 0;
            StringBuilder digit_format = null;
            // A digit_size of 2 builds the custom format "00", which zero-pads each part to at
            // least two digits; wider values are not truncated, so 123 stays "123".
            if (digit_size > 0)
            {
                digit_format = new StringBuilder();
                for (count = 0; count < digit_size; count++)
                {
                    digit_format.Append("0");
                }
            }
            count = 0;
            foreach (uint n in author_id)
            {
                if (count > 0)
                {
                    sb.Append(".");
                }
                if (digit_format == null)
                {
                    sb.AppendFormat("{0}", n);
                }
                else
                {
                    sb.AppendFormat("{0}", n.ToString(digit_format.ToString()));
                }
                count++;
            }
            // Adds trailing spaces up to pad_size. For example, {1,12,3} with digit_size 2 and
            // pad_size 10 gives "01.12.03" plus two spaces. An empty collection gives pad_size
            // spaces, and text already at least pad_size long is left unchanged.
            while (sb.ToString().Length < pad_size)
            {
                sb.Append(" ");
            }
            return sb.ToString();
        }
	}
}
