/*
 * Keeps every stored item's default, value-at-boot and current values in one in-memory DiskStorage
 * and saves it as XML to a file, by default DiskStore.xml in the application directory.
 * Construction builds a store tagged with the detected CPU, chipset and motherboard strings. If
 * the file's platform info matches, the file's contents are adopted; otherwise the file is
 * overwritten with the empty store. Reads and writes of single values go through a
 * ReaderWriterLock, while whole-file saves are serialized by a separate persistLock, and
 * StoreCurrentValue saves after each change unless auto-persist is turned off.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using System.Text;
using Intel.PerfTune.Contracts;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.HardwareAbstraction.Properties;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PlatformDetection;
using Intel.Utilities;

namespace Intel.PerfTune.HardwareAbstraction
{
    public class DiskStoreDevice : IDiskStoreDevice
    {
        /// <summary>
        /// Replaced wholesale by InitializeDataFile when the file on disk matches the platform;
        /// every read, store and save goes through this instance.
        /// </summary>
        DiskStorage currentData;
        /// <summary>
        /// Serializes PersistData calls so that two saves never write the file at once; saving
        /// itself does not take readerWriterLock.
        /// </summary>
        private Object persistLock = new Object();
        /// <summary>
        /// When false, StoreCurrentValue changes only the in-memory store, and PersistData must be
        /// called explicitly to save.
        /// </summary>
        private bool autoPersist = true;
        private ReaderWriterLock readerWriterLock = new ReaderWriterLock();

        public DiskStoreDevice()
        {
            LoggerBase<Logger>.Trace("Construcing Disk Store Device");
            // The default location is DiskStore.xml in the application directory.
            DiskStoreFileName = Path.Combine(DirectoryLookup.ApplicationDirectory(), "DiskStore.xml");
            InitializeDataFile();
        }

        /// <summary>
        /// The path is used as given; initialization still resolves IPlatformDetection from the IoC
        /// container.
        /// </summary>
        public DiskStoreDevice(string filePath)
        {
            DiskStoreFileName = filePath;
            InitializeDataFile();
        }

        public void SetAutoPersist(bool autoPersistBool)
        {
            autoPersist = autoPersistBool;
        }

        #region IDiskStoreDevice

        public string DiskStoreFileName
        {
            get;
            private set;
        }

        /// <summary>
        /// Overwrites the whole file, since FileMode.Create truncates an existing one, using a
        /// write-through stream so writes bypass the OS write cache. Exceptions during the save are
        /// logged and not rethrown, so the in-memory store stays as it was.
        /// </summary>
        public void PersistData()
        {
            LoggerBase<Logger>.Trace("Persisting current data to disk");

            lock (persistLock)
            {
                Contract.Assert(null != currentData, "Disk Abstraction current data was null");

                try
                {
                    using (FileStream stream = new FileStream(DiskStoreFileName, FileMode.Create, 
                                                                FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.WriteThrough))
                    {
                        Contract.Assert(null != stream, "Filestream opened was null");
                        XmlSerializer xmlSer = new XmlSerializer(typeof(DiskStorage));
                        xmlSer.Serialize(stream, currentData);
                    }
                }
                catch (Exception e)
                {
                    LoggerBase<Logger>.TraceError("Exception occurred persisting disk abstraction data: " + e);
                }
            }
        }

        /// <summary>
        /// On first registration, when no default exists yet, the value is stored in all three
        /// slots. Otherwise only ValueAtBoot changes: it takes the persisted current value, or the
        /// given value if no current one exists. Example: with a default of 100 and a current value
        /// of 90, calling with 100 sets ValueAtBoot to 90. Nothing here saves to disk.
        /// </summary>
        public void StoreDefaultValues(ItemId itemId, IComparable value)
        {
            // StorageData is filled field by field, which the compiler allows only because it is a
            // value type; each StoreValue call receives a copy with the DataType set at that
            // moment.
            StorageData storageData;

            if (null == ReadDefaultValue(itemId))
            {
                storageData.DataType = ValueProperty.Default;
                storageData.ItemId = itemId;
                StoreValue(storageData, value);

                storageData.DataType = ValueProperty.ValueAtBoot;
                StoreValue(storageData, value);

                storageData.DataType = ValueProperty.Current;
                StoreValue(storageData, value);
            }
            else
            {
                // For backwards compatibility with offdeck. We must update new settings with the
                // persisted current values
                IComparable currentValue = ReadCurrentValue(itemId);

                storageData.DataType = ValueProperty.ValueAtBoot;
                storageData.ItemId = itemId;

                if (null == currentValue)
                {
                    StoreValue(storageData, value);
                }
                else
                {
                    StoreValue(storageData, currentValue);
                }
            }
        }

        /// <summary>
        /// Stores into the Current slot, then saves only if the value changed. With a current value
        /// of 100, storing 100 skips the save, while storing 95 saves when autoPersist is true. A
        /// null old value always counts as a change.
        /// </summary>
        public void StoreCurrentValue(ItemId itemId, IComparable value)
        {
            StorageData storageData;
            storageData.DataType = ValueProperty.Current;
            storageData.ItemId = itemId;

            // The previous value is read before StoreValue overwrites it, so the comparison below
            // sees the old value.
            IComparable oldValue = currentData.GetValue(storageData);

            StoreValue(storageData, value);

            if (null != oldValue && oldValue.Equals(value))
            {
                LoggerBase<Logger>.Trace("Skipping persist since value is unchanged");
            }
            else
            {
                if (autoPersist)
                {
                    PersistData();
                }
            }
        }

        public IComparable ReadDefaultValue(ItemId itemId)
        {
            StorageData storageData;
            storageData.DataType = ValueProperty.Default;
            storageData.ItemId = itemId;

            return ReadValue(storageData);

        }

        public IComparable ReadValueAtBoot(ItemId itemId)
        {
            StorageData storageData;
            storageData.DataType = ValueProperty.ValueAtBoot;
            storageData.ItemId = itemId;

            return ReadValue(storageData);
        }

        public IComparable ReadCurrentValue(ItemId itemId)
        {
            StorageData storageData;
            storageData.DataType = ValueProperty.Current;
            storageData.ItemId = itemId;

            return ReadValue(storageData);
        }
        #endregion

        /// <summary>
        /// Null values are ignored entirely: nothing is logged, locked or stored for them, so a
        /// null can never clear a slot.
        /// </summary>
        private void StoreValue(StorageData data, IComparable value)
        {

            if (null != value)
            {
                LoggerBase<Logger>.Trace("Storing Value: " + data.ItemId + " Type: " + data.DataType + " Value: " + value.ToString());
            }

            Contract.Assert(currentData != null, "Current storage data was null");

            if (null != value)
            {
                try
                {
                    // int.MaxValue milliseconds is about 24.8 days, so the wait is effectively
                    // unbounded.
                    readerWriterLock.AcquireWriterLock(int.MaxValue);
                    currentData.StoreValue(data, value);
                }
                finally
                {
                    readerWriterLock.ReleaseWriterLock();
                }
            }
        }

        /// <summary>
        /// The value is fetched under the reader lock, and finally releases the lock after the
        /// return value has been computed. Many readers can proceed at once while any StoreValue
        /// waits for them.
        /// </summary>
        private IComparable ReadValue(StorageData data)
        {
            try
            {
                readerWriterLock.AcquireReaderLock(int.MaxValue);
                Contract.Assert(null != currentData, "Disk storage data device was null");
                return currentData.GetValue(data);
            }
            finally
            {
                readerWriterLock.ReleaseReaderLock();
            }
            
        }

        /// <summary>
        /// The file is opened with FileShare.None so no other handle can change it mid-read. The
        /// first DiskStorage is discarded in favour of the deserialized one, and any IO or XML
        /// error propagates to InitializeDataFile.
        /// </summary>
        private DiskStorage LoadDataFile()
        {
            DiskStorage storage = new DiskStorage();
            using (FileStream stream = new FileStream(DiskStoreFileName, FileMode.Open, FileAccess.Read, FileShare.None, 4096, FileOptions.None))
            {
                XmlSerializer xmlSer = new XmlSerializer(typeof(DiskStorage));
                storage = (DiskStorage)xmlSer.Deserialize(stream);
            }
            return storage;
        }

        /// <summary>
        /// Runs from both constructors and holds the writer lock for the whole load-or-save
        /// decision.
        /// </summary>
        private void InitializeDataFile()
        {
            LoggerBase<Logger>.Trace("Initialize diskstore data file");
            DiskStorage readStore = null;

            String cpuString;
            String chipsetString;
            String motherboardString;

            IPlatformDetection platformDetection = IoC.Resolve<IPlatformDetection>();
            {
                String temp;
                temp = platformDetection.GetCpuString();
                // Nulls become empty strings before they are stored, so a platform with no
                // detected CPU string is recorded and compared as empty.
                if (null == temp)
                {
                    LoggerBase<Logger>.Trace("CPU string detected was null");
                    temp = string.Empty;
                }
                LoggerBase<Logger>.Trace("Retrieved platform cpu string");
                cpuString = temp;

                temp = platformDetection.GetPlatformString();
                if (null == temp)
                {
                    LoggerBase<Logger>.Trace("Chipset string detected was null");
                    temp = string.Empty;
                }
                LoggerBase<Logger>.Trace("Retreived platform string");
                chipsetString = temp;

                temp = platformDetection.GetMotherboardString();
                if (null == temp)
                {
                    LoggerBase<Logger>.Trace("Motherboard string detected was null");
                    temp = string.Empty;
                }
                LoggerBase<Logger>.Trace("Retreived motherboard string: " + temp);
                motherboardString = temp;
            }

            currentData = new DiskStorage(cpuString, chipsetString, motherboardString);
            LoggerBase<Logger>.Trace("About to do first persist");

            readerWriterLock.AcquireWriterLock(int.MaxValue);
            try
            {
                try   
                {
                    if (!File.Exists(DiskStoreFileName))
                    {
                        // Nothing exists, need to persist
                        PersistData();
                    }
                    else
                    {
                        try
                        {
                            readStore = LoadDataFile();

                            // Any difference in the three platform fields means the saved values
                            // belong to other hardware, so they are dropped and the fresh, empty
                            // store overwrites the file. Only an exact match of all three adopts
                            // the loaded store.
                            if (readStore.ChipsetInfo != currentData.ChipsetInfo ||
                                readStore.CpuInfo != currentData.CpuInfo ||
                                readStore.MotherboardInfo != currentData.MotherboardInfo)
                            {
                                PersistData();
                            }
                            else
                            {
                                currentData = readStore;
                            }
                        }
                        catch (System.Exception e)
                        {
                            // A file that cannot be read or deserialized is logged and replaced by
                            // the fresh store instead of failing construction.
                            LoggerBase<Logger>.TraceError(e.ToString());
                            PersistData();
                        }
                    }
                }
                catch (System.Exception e)
                {
                    // Anything that escapes to this point fails construction with a
                    // HardwareException naming the store file.
                    StringBuilder err = new StringBuilder();
                    err.AppendFormat(Resources.FAIL_LoadTableFromDisk, DiskStoreFileName);
                    throw new HardwareException(err.ToString(), e);
                }
            }
            finally
            {
                readerWriterLock.ReleaseWriterLock();
            }
        }
    }
}
