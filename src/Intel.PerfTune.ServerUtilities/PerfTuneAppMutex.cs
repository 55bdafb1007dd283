using System;
using System.IO;
using System.Threading;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.Utilities;

namespace Intel.PerfTune.ServerUtilities
{
    /// <summary>
    /// The PerfTune application mutex: one PerfTune server tunes the machine at a time. The server holds it while
    /// it initializes, while clients are registered and while auto-tune runs; the holds are counted, and the
    /// system-wide lock is taken with the first hold and given back with the last.
    /// The system-wide lock is a lock on a file in the application directory: it is held by the process (not by
    /// a thread, as a named mutex is, so holds may be taken and given back on any thread) and works the same under
    /// Windows and Mono.
    /// </summary>
    public static class PerfTuneAppMutex
    {
        #region Fields

        /// <summary>
        /// Every server resolves this name against its application directory; only servers sharing
        /// that directory exclude each other.
        /// </summary>
        private const string MutexFileName = "PerfTuneAppMutex.lock";

        private static object m_Lock = new object();

        /// <summary>
        /// Number of holds on the lock in this process.
        /// </summary>
        private static int m_LockCount;

        /// <summary>
        /// The locked file while the lock is held.
        /// </summary>
        private static FileStream m_MutexFile;

        #endregion

        /// <summary>
        /// Takes a hold on the application mutex.
        /// </summary>
        /// <returns>true if this process holds the mutex; false if another process holds it.</returns>
        public static bool AcquireLock()
        {
            lock (m_Lock)
            {
                if (m_LockCount == 0)
                {
                    // FileShare.ReadWrite lets a second process open the file, so contention shows
                    // up as an IOException from Lock rather than from the open. The file is never
                    // deleted; only the byte lock matters.
                    FileStream mutexFile = new FileStream(Path.Combine(DirectoryLookup.ApplicationDirectory(), MutexFileName),
                                                          FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                    try
                    {
                        // Locks byte 0, length 1. The file may be empty, since the lock does not
                        // need the byte to exist.
                        mutexFile.Lock(0, 1);
                    }
                    catch (IOException ex)
                    {
                        // The count stays 0 and the handle is closed, so a later AcquireLock tries
                        // the file again.
                        mutexFile.Dispose();
                        LoggerBase<Logger>.TraceWarn("The application mutex is held by another process: {0}", ex.Message);
                        return false;
                    }
                    m_MutexFile = mutexFile;
                    LoggerBase<Logger>.Trace("Application mutex acquired");
                }
                // Holds after the first only increment the count; no file I/O.
                m_LockCount++;
                return true;
            }
        }

        /// <summary>
        /// Gives back a hold on the application mutex; the last one releases the mutex.
        /// Nothing happens when no hold is taken.
        /// </summary>
        public static void ReleaseLock()
        {
            lock (m_Lock)
            {
                // An extra release is ignored rather than driving the count negative.
                if (m_LockCount == 0)
                {
                    return;
                }
                // Only the hold that brings the count to 0 touches the file.
                if (--m_LockCount == 0)
                {
                    _ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Releases the mutex when the server stops, whatever holds are still taken.
        /// </summary>
        public static void ShutdownMutexControlThread()
        {
            lock (m_Lock)
            {
                if (m_LockCount > 0)
                {
                    // Zeroed before release, so later ReleaseLock calls find no hold and do
                    // nothing.
                    m_LockCount = 0;
                    _ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Responds to a client refused because this server could not acquire the mutex when it started:
        /// the server cannot tune without it, so the process ends.
        /// </summary>
        public static void InvokeLockAcquisitionCallback()
        {
            LoggerBase<Logger>.TraceError("The application mutex was not acquired; the server process ends.");
            // the refused client gets its exception before the process ends
            Thread.Sleep(1000);
            // Exit code 1. Ending the process also frees the file lock.
            Environment.Exit(1);
        }

        private static void _ReleaseMutex()
        {
            // Unlock must use the same offset and length as Lock (0, 1). It runs only under
            // m_Lock, once the count reaches 0.
            m_MutexFile.Unlock(0, 1);
            m_MutexFile.Dispose();
            m_MutexFile = null;
            LoggerBase<Logger>.Trace("Application mutex released");
        }
    }
}
