/*
 * Wraps the SmbusAccessLib control COM object so that bus transactions from this process, and from
 * any process opening the same named mutex, run one at a time. Each read and read-modify-write
 * method first takes the instance lock, then waits a bounded time for the system-wide mutex,
 * forwards its arguments unchanged, and in finally blocks releases the mutex and then the lock.
 * The constructor takes only the mutex while it creates the COM object. If the mutex is not
 * obtained in time, a TimeoutException is thrown and the library is not called.
 */
using System;
using System.Threading;
using Intel.PerfTune.Contracts;
using Intel.PerfTune.Instrumentation.Core;

namespace Intel.PerfTune.DriverWrappers
{
    /// <summary>
    /// Wrapper object to encapsulate the SmbusControl control COM object.
    /// </summary>
    public class CSmbusControl : ISmbusControl
    {
        #region [Fields]

        /// <summary>
        /// Static, so all instances in the process share one named mutex; the Global\ prefix puts
        /// the name in the global namespace, so processes in other sessions opening the same name
        /// wait on the same object. Passing false means creating it never takes ownership.
        /// </summary>
        private static readonly Mutex smbusSystemMutex =
            new Mutex(false, @"Global\Access_SMBUS.HTP.Method");
        /// <summary>
        /// Wait limit in milliseconds for each acquisition; if another holder keeps the mutex
        /// longer than 2000 ms, the waiting call throws TimeoutException.
        /// </summary>
        private const int smbusSystemMutexTimeout = 2000;
        /// <summary>
        /// Assigned once in the constructor and used by the methods without a null check; a failed
        /// construction rethrows, so no instance is returned with this field unset.
        /// </summary>
        private SmbusAccessLib.ISmbusControl smbusControl = null;
        /// <summary>
        /// Per-instance lock, so threads sharing this instance queue in-process before any of them
        /// waits on the system mutex.
        /// </summary>
        private readonly object synchLock = new Object();

        #endregion

        #region [Constructor]

        public CSmbusControl()
        {
            try
            {
                // Even COM object creation happens under the bus mutex; false means the wait does
                // not exit a synchronization context first.
                if (smbusSystemMutex.WaitOne(smbusSystemMutexTimeout, false))
                {
                    try
                    {
                        smbusControl = new SmbusAccessLib.SmbusControlClass();
                    }
                    finally
                    {
                        // Released in finally on the thread that acquired it, which a Mutex
                        // requires, even when creation throws.
                        smbusSystemMutex.ReleaseMutex();
                    }
                }
                else
                {
                    // Thrown inside the try, so the catch below logs this timeout and rethrows it
                    // just like a creation failure.
                    throw new TimeoutException("Constructor timed out while waiting to get system SMBus mutex");
                }
            }
            catch (Exception e)
            {
                Logger.TraceError("Unable to create SMBus control COM object.");
                Logger.TraceError(e.ToString());
                throw;
            }
        }

        #endregion

        #region [Methods]

        /// <summary>
        /// Wrapper for Intel SmbusAccessLib bock read method.
        /// </summary>
        /// <param name="SmbusAddress"></param>
        /// <param name="SmbusCommand"></param>
        /// <param name="ByteCount"></param>
        /// <param name="Values"></param>
        public void BlockRead(
            Byte SmbusAddress,
            Byte SmbusCommand,
            out Byte ByteCount,
            out Array Values)
        {
            // Every method takes the instance lock before the mutex; keeping that order matters,
            // since a thread holding the mutex while waiting for a lock held by a thread waiting
            // on the mutex would leave the second thread stalled until the timeout.
            Monitor.Enter(synchLock);
            try
            {
                if (smbusSystemMutex.WaitOne(smbusSystemMutexTimeout, false))
                {
                    try
                    {
                        // ByteCount and Values come from the library as they are; the wrapper does
                        // not check that Values holds ByteCount entries.
                        smbusControl.BlockRead(
                            SmbusAddress,
                            SmbusCommand,
                            out ByteCount,
                            out Values);
                    }
                    finally
                    {
                        // The mutex is released before the instance lock, the reverse of the order
                        // they were taken in.
                        smbusSystemMutex.ReleaseMutex();
                    }
                }
                else
                {
                    // Thrown while the instance lock is still held; the outer finally releases it,
                    // and the out parameters are never assigned because the method exits by
                    // exception.
                    throw new TimeoutException("Failed to acquire system SMBus mutex");
                }
            }
            finally
            {
                Monitor.Exit(synchLock);
            }
        }

        /// <summary>
        /// Wrapper for Intel SmbusAccessLib bock read-write method.
        /// </summary>
        /// <param name="SmbusAddress"></param>
        /// <param name="SmbusCommand"></param>
        /// <param name="BufferIndex"></param>
        /// <param name="AndMask"></param>
        /// <param name="OrMask"></param>
        public void BlockReadModifyWrite(
            Byte SmbusAddress,
            Byte SmbusCommand,
            Array BufferIndex,
            Array AndMask,
            Array OrMask)
        {
            Monitor.Enter(synchLock);
            try
            {
                if (smbusSystemMutex.WaitOne(smbusSystemMutexTimeout, false))
                {
                    try
                    {
                        // The three arrays go to the library untyped and unchecked; the wrapper
                        // verifies neither their lengths nor that they match each other.
                        smbusControl.BlockReadModifyWrite(
                            SmbusAddress,
                            SmbusCommand,
                            BufferIndex,
                            AndMask,
                            OrMask);
                    }
                    finally
                    {
                        smbusSystemMutex.ReleaseMutex();
                    }
                }
                else
                {
                    throw new TimeoutException("Failed to acquire system SMBus mutex");
                }
            }
            finally
            {
                Monitor.Exit(synchLock);
            }
        }

        /// <summary>
        /// Wrapper for Intel SmbusAccessLib byte read method.
        /// </summary>
        /// <param name="SmbusAddress"></param>
        /// <param name="SmbusCommand"></param>
        /// <param name="Value"></param>
        public void ByteRead(
            Byte SmbusAddress,
            Byte SmbusCommand,
            out Byte Value)
        {
            Monitor.Enter(synchLock);
            try
            {
                if (smbusSystemMutex.WaitOne(smbusSystemMutexTimeout, false))
                {
                    try
                    {
                        // Value is set only when the library call returns normally; a library
                        // exception still releases the mutex and then the lock.
                        smbusControl.ByteRead(
                            SmbusAddress,
                            SmbusCommand,
                            out Value);
                    }
                    finally
                    {
                        smbusSystemMutex.ReleaseMutex();
                    }
                }
                else
                {
                    throw new TimeoutException("Failed to acquire system SMBus mutex");
                }
            }
            finally
            {
                Monitor.Exit(synchLock);
            }
        }

        /// <summary>
        /// Wrapper for Intel SmbusAccessLib byte read-write method.
        /// </summary>
        /// <param name="SmbusAddress"></param>
        /// <param name="SmbusCommand"></param>
        /// <param name="AndMask"></param>
        /// <param name="OrMask"></param>
        public void ByteReadModifyWrite(
            Byte SmbusAddress,
            Byte SmbusCommand,
            Byte AndMask,
            Byte OrMask)
        {
            Monitor.Enter(synchLock);
            try
            {
                if (smbusSystemMutex.WaitOne(smbusSystemMutexTimeout, false))
                {
                    try
                    {
                        // The library call runs under a single mutex hold, so no other holder of
                        // the mutex can reach the bus while it runs.
                        smbusControl.ByteReadModifyWrite(
                            SmbusAddress,
                            SmbusCommand,
                            AndMask,
                            OrMask);
                    }
                    finally
                    {
                        smbusSystemMutex.ReleaseMutex();
                    }
                }
                else
                {
                    throw new TimeoutException("Failed to acquire system SMBus mutex");
                }
            }
            finally
            {
                Monitor.Exit(synchLock);
            }
        }

        /// <summary>
        /// Wrapper for Intel SmbusAccessLib word read method.
        /// </summary>
        /// <param name="SmbusAddress"></param>
        /// <param name="SmbusCommand"></param>
        /// <param name="Value"></param>
        public void WordRead(
            Byte SmbusAddress,
            Byte SmbusCommand,
            out UInt16 Value)
        {
            Monitor.Enter(synchLock);
            try
            {
                if (smbusSystemMutex.WaitOne(smbusSystemMutexTimeout, false))
                {
                    try
                    {
                        // Same pattern as ByteRead, returning a 16-bit value.
                        smbusControl.WordRead(
                            SmbusAddress,
                            SmbusCommand,
                            out Value);
                    }
                    finally
                    {
                        smbusSystemMutex.ReleaseMutex();
                    }
                }
                else
                {
                    throw new TimeoutException("Failed to acquire system SMBus mutex");
                }
            }
            finally
            {
                Monitor.Exit(synchLock);
            }
        }

        /// <summary>
        /// Wrapper for Intel SmbusAccessLib word read-write method.
        /// </summary>
        /// <param name="SmbusAddress"></param>
        /// <param name="SmbusCommand"></param>
        /// <param name="AndMask"></param>
        /// <param name="OrMask"></param>
        public void WordReadModifyWrite(
            Byte SmbusAddress,
            Byte SmbusCommand,
            UInt16 AndMask,
            UInt16 OrMask)
        {
            Monitor.Enter(synchLock);
            try
            {
                if (smbusSystemMutex.WaitOne(smbusSystemMutexTimeout, false))
                {
                    try
                    {
                        // The masks are 16-bit here, matching the width WordRead returns, and are
                        // forwarded without any change.
                        smbusControl.WordReadModifyWrite(
                            SmbusAddress,
                            SmbusCommand,
                            AndMask,
                            OrMask);
                    }
                    finally
                    {
                        smbusSystemMutex.ReleaseMutex();
                    }
                }
                else
                {
                    throw new TimeoutException("Failed to acquire system SMBus mutex");
                }
            }
            finally
            {
                Monitor.Exit(synchLock);
            }
        }

        #endregion
    }
}
