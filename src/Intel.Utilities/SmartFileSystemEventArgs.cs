using System;
using System.IO;

namespace Intel.Utilities
{
    /// <summary>
    /// A FileSystemWatcher generates FileSystemEventArgs
    /// which contains a few simple pieces of info:
    ///   Change Type,
    ///   Directory File Path,
    ///   File Name
    ///   
    /// This creates a new timestamped and numbered
    /// version of the argument. The number is
    /// set to '1'.
    /// </summary>
    public class SmartFileSystemEventArgs : FileSystemEventArgs
    {
        /// <summary>
        /// Rebuilt from the directory of FullPath plus Name. The copy gets a fresh timestamp and
        /// SeqNum 1.
        /// </summary>
        public SmartFileSystemEventArgs(FileSystemEventArgs e)
            : base(e.ChangeType,
                   Path.GetDirectoryName(e.FullPath),
                   e.Name)
        {
            TimeStamp = DateTime.Now;
            SeqNum = 1;
        }

        /// <summary>
        /// Unlike the other constructor, this keeps the original TimeStamp and SeqNum.
        /// </summary>
        public SmartFileSystemEventArgs(SmartFileSystemEventArgs e)
            : base(e.ChangeType,
                   Path.GetDirectoryName(e.FullPath),
                   e.Name)
        {
            TimeStamp = e.TimeStamp;
            SeqNum = e.SeqNum;
        }

        public DateTime TimeStamp { get; set; }
        public uint SeqNum { get; set; }

        /// <summary>
        /// How much time has elapse since this was referenced?
        /// </summary>
        public double Elapsed
        {
            get
            {
                return (DateTime.Now - TimeStamp).TotalMilliseconds;
            }
        }

        public override string ToString()
        {
            // E.g. "14:03:07.1234567: a.txt#1 (Changed)".
            return string.Format("{0}: {1}#{2} ({3})",
                TimeStamp.TimeOfDay.ToString(), this.Name, this.SeqNum, this.ChangeType);
        }
    }
}
