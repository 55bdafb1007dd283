/*
 * Defines which stored value of an item is meant (current, default or value at boot) and a
 * serializable pairing of an ItemId with that kind. It also declares a device interface that
 * stores and reads values per item and controls persistence. The value at boot can only be read,
 * never stored, through this interface.
 */
using System;
using Intel.PerfTune.CommonDefs;
using IccAccess;
using Intel.GenericParameters;

namespace Intel.PerfTune.HardwareAbstraction
{
    public enum ValueProperty
    {
        Current,
        Default,
        ValueAtBoot
    }

    [Serializable]
    public struct StorageData
    {
        public ItemId ItemId;
        public ValueProperty DataType;
    };

    public interface IDiskStoreDevice
    {
        string DiskStoreFileName { get; }

        void PersistData();
        void SetAutoPersist(bool autoPersist);

        void StoreDefaultValues(ItemId itemId, IComparable value);
        void StoreCurrentValue(ItemId itemId, IComparable value);

        IComparable ReadDefaultValue(ItemId itemId);
        IComparable ReadCurrentValue(ItemId itemId);
        IComparable ReadValueAtBoot(ItemId itemId);
    }
}
