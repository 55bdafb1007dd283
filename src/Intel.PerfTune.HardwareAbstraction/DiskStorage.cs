using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Intel.PerfTune.CommonDefs;

namespace Intel.PerfTune.HardwareAbstraction
{
    /// <summary>
    /// The disk store's table: the platform it was written on and the stored values (default, current and
    /// value at boot of each item). Serialized to the disk store file with XmlSerializer.
    /// </summary>
    public class DiskStorage
    {
        /// <summary>
        /// One stored value. The item is stored by number, so that any ItemId value round-trips.
        /// </summary>
        [XmlInclude(typeof(ThermalControlMode))]
        [XmlInclude(typeof(HardwareControlledModeSetting))]
        public class Entry
        {
            /// <summary>
            /// Compared against (int)data.ItemId on lookup, so the stored number must match the
            /// enum's numeric value.
            /// </summary>
            public int ItemId;
            public ValueProperty DataType;
            public object Value;

            /// <summary>
            /// The value an automatic-mode setting runs at: XmlSerializer does not see it inside the setting.
            /// </summary>
            public object AutoValue;
        }

        public string CpuInfo;
        public string ChipsetInfo;
        public string MotherboardInfo;

        public List<Entry> Values = new List<Entry>();

        public DiskStorage()
        {
        }

        public DiskStorage(string cpu, string chipset, string motherboard)
        {
            CpuInfo = cpu;
            ChipsetInfo = chipset;
            MotherboardInfo = motherboard;
        }

        /// <summary>
        /// The value stored for the item and value property, or null if none is.
        /// </summary>
        public IComparable GetValue(StorageData data)
        {
            Entry entry = _Find(data);
            if (entry != null && entry.Value is HardwareControlledModeSetting)
            {
                // A new setting is built on every read from the separately stored AutoValue;
                // callers never get the stored instance.
                return new HardwareControlledModeSetting((IComparable)entry.AutoValue);
            }
            return entry == null ? null : (IComparable)entry.Value;
        }

        /// <summary>
        /// Stores the value for the item and value property, replacing the one stored before.
        /// </summary>
        public void StoreValue(StorageData data, IComparable value)
        {
            Entry entry = _Find(data);
            if (entry == null)
            {
                entry = new Entry();
                entry.ItemId = (int)data.ItemId;
                entry.DataType = data.DataType;
                Values.Add(entry);
            }
            // Entries are keyed by (ItemId, DataType). One is added only when none is found, so
            // each pair has at most one entry; with duplicates from a loaded file, the first one
            // wins.
            entry.Value = value;
            HardwareControlledModeSetting auto = value as HardwareControlledModeSetting;
            // Cleared for non-automatic values so an earlier automatic value does not linger.
            entry.AutoValue = auto == null ? null : auto.Value;
        }

        private Entry _Find(StorageData data)
        {
            return Values.Find(delegate(Entry entry)
            {
                return entry.ItemId == (int)data.ItemId && entry.DataType == data.DataType;
            });
        }
    }
}
