/*
 * Holds one setting whose value lives in a disk-backed store rather than in hardware, and exposes
 * it through the generic parameter interfaces. Reads and commits become one-element lists holding
 * a DiskStore read or write command message keyed by the item id, and GetValueFromData turns a raw
 * result back into T. The in-memory Value raises both its typed and its untyped change events, but
 * only when the value actually changes. The system default and boot values are fetched from the
 * IDiskStoreDevice resolved through IoC the first time they are read, and are cached after that.
 */
using System;
using System.Collections.Generic;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.GenericParameters.ReadOnly;
using Intel.GenericParameters.Input;
using Intel.PerfTune.HardwareAbstraction;
using Intel.Utilities;


namespace Intel.PerfTune.DeviceData
{
    //This Data is here to serve live disk data up very much like that which is read from the the CPUID instruction, but not as rigidly.
    // Time values must be in milliseconds
    // Frequency values must be in MHz

    public class DiskItemData<T> : ISettingItemData<T> where T : struct, IComparable
    {
        /// <summary>
        /// Identifies this setting to the disk store; every read and write message, and every lazy
        /// default or boot lookup, is keyed by it.
        /// </summary>
        protected ItemId m_IdOfItem;
        protected bool m_ValueWritable;
        protected bool m_RebootRequired;

        protected SettingModes m_Mode;

        /// <summary>
        /// The constructor sets it to true; when it is false, GetCommitMessage and GetReadMessage
        /// throw instead of building messages.
        /// </summary>
        protected bool m_DeviceReady; //Used to guard read and commits when the device is not ready

        /// <summary>
        /// Backing field for Value; it starts at default(T) and is also the fallback that
        /// ValueOnBoot caches when the store has no boot value.
        /// </summary>
        protected T m_CurrentValue;
        protected T m_SystemDefaultValue;
        /// <summary>
        /// Lazy-load flags for m_SystemDefaultValue and m_ValueOnBoot; once a flag is set, the
        /// matching getter stops querying the disk store.
        /// </summary>
        protected bool m_DefaultInit;
        protected T m_ValueOnBoot;
        protected bool m_OnBootInit;
        /// <summary>
        /// Only stored and returned by CommitSupported and ApplySupported; GetCommitMessage and
        /// GetApplyMessage do not consult them.
        /// </summary>
        protected bool m_CommitSupported;
        protected bool m_ApplySupported;

        /// <summary>
        /// Mode is fixed to Manual and the item starts ready, so read and commit messages can be
        /// built at once; the current, default and boot values stay at default(T) until they are
        /// set or lazily read.
        /// </summary>
        public DiskItemData( ItemId idOfItem, bool valueWritable, bool rebootRequired)
        {
            m_IdOfItem = idOfItem;
            m_ValueWritable = valueWritable;
            m_RebootRequired = rebootRequired;
            m_Mode = SettingModes.Manual; // This version of DiskItemData only supports Manual mode
            m_DeviceReady = true;
        }

        /// <summary>
        /// This clone method is here just to keep with the pattern established for hardware devices.  
        /// </summary>
        /// <returns></returns>
        public virtual object Clone ()
        {
            // Only the id, writability and reboot flag carry over; the copy starts with default(T)
            // as its value, has no event subscribers, and has not yet read its default or boot
            // values.
            DiskItemData<T> m_copy;

            m_copy = new DiskItemData<T>(this.IdOfItem, this.IsValueWritable, this.IsRebootRequired);

            return m_copy;
        }

        #region ISettingItemData<T> Members

        public ItemId IdOfItem
        {
            get { return this.m_IdOfItem; }
        }

        public bool IsValueWritable
        {
            get { return this.m_ValueWritable; }
        }

        public bool IsRebootRequired
        {
            get { return this.m_RebootRequired; }
        }

        public SettingModes Mode
        {
            get { return m_Mode; }
        }


        // Currently, all PerfTune Settings are explicitly numeric, and there is no need to dynamically change the constraints. In the future
        // this could change, and this code would need to be modified
        public ParameterConstraintTypes ConstraintType
        {
            get { return ParameterConstraintTypes.RangeComparable; }
        }

        /// <summary>
        /// Untyped access for generic parameter code; the setter unboxes to T, so a boxed value of
        /// a different numeric type throws InvalidCastException instead of being converted.
        /// </summary>
        IComparable IParameterInput.Value 
        {
            get { return Value; }

            set { Value = (T)value; }
        }

        System.Type IParameterReader.DataType
        {
            get { return typeof(T); }
        }

        IComparable IParameterReader.Value
        {
            get { return Value; }
        }

        /// <summary>
        /// Subscribing or unsubscribing through IParameterInput throws, so callers cannot watch
        /// writability changes on this item.
        /// </summary>
        event DelegatePropertyChanged<IParameterInput, bool> IParameterInput.OnIsValueWritableChanged
        {
            // This appears to be virtual. I see no reason to change the visibility of this event.
            add { throw new Exception("This method is intentionally not implemented."); }
            remove { throw new Exception("This method is intentionally not implemented."); }
        }

        /// <summary>
        /// Two separate backing events serve the typed and the untyped OnValueChanged interfaces;
        /// the Value setter raises both, typed first, with the same new value.
        /// </summary>
        private event DelegatePropertyChanged<IParameterReader<T>, T> m_EventOnValueChanged;
        event DelegatePropertyChanged<IParameterReader<T>, T> IParameterReader<T>.OnValueChanged
        {
            add { m_EventOnValueChanged += value; }
            remove { m_EventOnValueChanged -= value; }
        }

        private event DelegatePropertyChanged<IParameterReader, IComparable> m_EventOnValueChanged2;
        event DelegatePropertyChanged<IParameterReader, IComparable> IParameterReader.OnValueChanged
        {
            add { m_EventOnValueChanged2 += value; }
            remove { m_EventOnValueChanged2 -= value; }
        }

        #endregion

        #region IParameterInput<int> Members


        public T Value
        {
            get
            {
                return m_CurrentValue;
            }
            set 
            { 
                bool valueChanged = false;
                // Equality is decided by CompareTo, so assigning a value equal to the current one
                // raises no events; going from 5 to 5 leaves subscribers silent, while 5 to 6
                // notifies both events.
                if (value.CompareTo(m_CurrentValue) != 0)
                {
                    m_CurrentValue = value;
                    valueChanged = true;
                }
                if (valueChanged)
                {
                    if (this.m_EventOnValueChanged != null)
                        this.m_EventOnValueChanged(this, value);
                    if (this.m_EventOnValueChanged2 != null)
                        this.m_EventOnValueChanged2(this, value);
                }
            }
        }

        #endregion

        #region ISettingItemData<T> Members

        public List<IHardwareCommandMessage> GetCommitMessage(Object commitSetting, HardwareCommandResponse hwResponse, Object exceptionContext)
        {
            return GetCommitMessage((T)commitSetting, hwResponse, exceptionContext);
        }

        /// <summary>
        /// Builds a one-element list holding a disk store write of commitSetting for this item;
        /// hwResponse and exceptionContext are handed to the message unchanged.
        /// </summary>
        public List<IHardwareCommandMessage> GetCommitMessage(T commitSetting, HardwareCommandResponse hwResponse, Object exceptionContext)
        {
            if (m_DeviceReady)
            {
                List<IHardwareCommandMessage> listOfMessages = new List<IHardwareCommandMessage>(1);
                IHardwareCommandMessage messageCommit;
                messageCommit = new DiskStoreWriteCommandMessage<T>(IdOfItem, commitSetting, hwResponse, exceptionContext);
                listOfMessages.Add(messageCommit);
                return listOfMessages;
            }
            else
            {
                throw new Exception("DiskData is not fully initialized for " + m_IdOfItem);
            }
        }
        

        /// <summary>
        /// Mirrors GetCommitMessage: one disk store read message for this item, behind the same
        /// readiness check.
        /// </summary>
        public List<IHardwareCommandMessage> GetReadMessage(HardwareCommandResponse hwResponse, Object exceptionContext)
        {
            if (m_DeviceReady)
            {
                List<IHardwareCommandMessage> listOfMessages;
                listOfMessages = new List<IHardwareCommandMessage>();


                IHardwareCommandMessage messageRead;
                messageRead = new DiskStoreReadCommandMessage<T>(IdOfItem, hwResponse, exceptionContext);
                listOfMessages.Add(messageRead);

                return listOfMessages;
            }
            else
            {
                throw new Exception("DiskData is not fully initialized for " + m_IdOfItem);
            }

        }
        
        IComparable IItemData.GetValueFromData(Object HardwareData)
        {
            return GetValueFromData(HardwareData);
        }

        /// <summary>
        /// HardwareData must implement IComparable; the helper is asked for a value of T's type,
        /// and the cast through Object unboxes it, which throws InvalidCastException unless the
        /// helper returns exactly a boxed T.
        /// </summary>
        public T GetValueFromData(Object HardwareData)
        {
            return (T)(Object)TypeHelperFunctions.ConvertNumericIComparable(typeof(T), (IComparable)HardwareData);
        }

        /// <summary>
        /// Disk items need no setup, so this returns an empty list rather than null.
        /// </summary>
        public List<IHardwareCommandMessage> GetInitializationMessage(HardwareCommandResponse hwResponse, Object exceptionContext)
        {
            List<IHardwareCommandMessage> listOfMessages;
            listOfMessages = new List<IHardwareCommandMessage>();
            return listOfMessages;
        }

        List<IHardwareCommandMessage> ISettingItemData.GetApplyMessage(Object appliedSetting, HardwareCommandResponse hwResponse, Object exceptionContext)
        {

            return GetApplyMessage((T)appliedSetting, hwResponse, exceptionContext);
        }


        /// <summary>
        /// Disk items can only be committed, not applied; both apply overloads end here and throw.
        /// </summary>
        public List<IHardwareCommandMessage> GetApplyMessage(T appliedSetting, HardwareCommandResponse hwResponse, Object exceptionContext)
        {
            throw new Exception("The Disk Virtual Device does not support Apply messages");
        }


        /// <summary>
        /// Reads the default from the disk store device on the first get. The flag is set before
        /// the read, so when the store returns null the first get throws HardwareException, and
        /// later gets skip the store and return the cached field, which is still default(T).
        /// </summary>
        IComparable IInitializedSetting.SystemDefaultValue
        {
            get
            {
                if (!m_DefaultInit)
                {
                    m_DefaultInit = true;
                    IComparable val = IoC.Resolve<IDiskStoreDevice>().ReadDefaultValue(m_IdOfItem);
                    if (val != null)
                    {
                        // The direct unbox needs the store to return exactly a boxed T; a boxed
                        // value of another numeric type throws InvalidCastException.
                        this.m_SystemDefaultValue = (T)val;
                    }
                    else
                    {
                        throw new HardwareException(string.Format("Cannot assign a value of null for {0}, which requires a value of type {1}.", m_IdOfItem, typeof(T).FullName));
                    }
                }
                return (IComparable)this.m_SystemDefaultValue;
            }
            set
            {
                if (value == null)
                {
                    LoggerBase<Logger>.TraceError("Attempt to assign null value to System Default Value");
                }
                this.m_SystemDefaultValue = (T)(IComparable)value;
            }
        }

        /// <summary>
        /// Reads the boot value once. When the store has none, the current value at that moment is
        /// cached instead, so a later change to Value does not alter a boot value that was already
        /// returned.
        /// </summary>
        IComparable IInitializedSetting.ValueOnBoot
        {
            get
            {
                if (!m_OnBootInit)
                {
                    m_OnBootInit = true;
                    IComparable val = IoC.Resolve<IDiskStoreDevice>().ReadValueAtBoot(m_IdOfItem);
                    if (val != null)
                    {
                        this.m_ValueOnBoot = (T)val;
                    }
                    else
                    {
                        this.m_ValueOnBoot = m_CurrentValue;
                    }
                }
                return (IComparable)m_ValueOnBoot;


            }
            set
            {
                // Unlike the SystemDefaultValue setter, this passes the value through the same
                // conversion helper as GetValueFromData before unboxing.
                m_ValueOnBoot = (T)TypeHelperFunctions.ConvertNumericIComparable(typeof(T), value);
            }
        }

        /// <summary>
        /// Disk items have no hardware-controlled mode: the getter returns null and sets are
        /// discarded.
        /// </summary>
        IComparable IInitializedSetting.HardwareControlledModeValue
        {
            get { return null; }

            set
            {
                //Ignore these sets currently
            }
        }

        bool IInitializedSetting.HardwareControlledModeRequiresReboot
        {
            get { return false; }
        }

        ushort IInitializedSetting.Precision
        {
            get { return 0; }
        }


        public bool CommitSupported
        {
            set { m_CommitSupported = value; }
            get { return m_CommitSupported; }
        }

        public bool ApplySupported
        {
            set { m_ApplySupported = value; }
            get { return m_ApplySupported; }
        }
        #endregion
    }
}
