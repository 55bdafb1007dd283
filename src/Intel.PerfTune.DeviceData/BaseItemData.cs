/*
 * Holds one typed hardware setting and exposes it through several parameter interfaces: its id,
 * mode, constraint type, writability, reboot flag, current value, system default and boot value.
 * Derived classes supply the hardware-specific parts, which are decoding a value from hardware
 * data, building initialization and read messages, and cloning. Each write to Value does a
 * compare-and-assign under a lock, and only a real change raises the typed OnValueChanged event
 * and then the untyped reader event, both after the lock is released. Non-generic interface
 * members forward to the typed ones, casting or converting to T.
 */
using System;
using System.Collections.Generic;
using Intel.GenericParameters.ReadOnly;
using Intel.Utilities;
using Intel.PerfTune.HardwareAbstraction;

namespace Intel.PerfTune.DeviceData
{
    /// <summary>
    /// T must be a value type that implements IComparable, so changes can be detected with
    /// CompareTo and the nullable T? fields can mark the default and boot values as unset.
    /// </summary>
    abstract class BaseItemData<T> : IItemData<T>
        where T : struct, IComparable
    {
        protected CommonDefs.ItemId m_ItemId;
        protected ParameterConstraintTypes m_Constraint;
        protected T m_CurrentValue;
        protected bool m_IsValueWritable;
        protected bool m_IsRebootRequired;
        protected CommonDefs.SettingModes m_Mode;
        protected T? m_SystemDefaultValue;
        protected T? m_ValueOnBoot;
        protected bool m_CommitSupported;
        protected bool m_ApplySupported;

        /// <summary>
        /// Guards only the compare-and-assign in the Value setter; the getters read without taking
        /// it.
        /// </summary>
        protected object m_Lock = new object();

        public BaseItemData(
            CommonDefs.ItemId item_id, 
            bool value_writable, 
            bool reboot_required, 
            CommonDefs.SettingModes mode, 
            ParameterConstraintTypes constraint_types)
        {
            #region input parameter validation
            // Ties the mode to the constraint type: Unlocked requires ConstantMinimum and Locked
            // requires ConstantMaximum, while any other mode accepts any constraint type. For
            // example, mode Locked with ConstantMinimum throws ArgumentException before any field
            // is set.
            switch (mode)
            {
                case CommonDefs.SettingModes.Unlocked:
                    if (constraint_types != ParameterConstraintTypes.ConstantMinimum)
                        throw new ArgumentException("constraint_type must be " + ParameterConstraintTypes.ConstantMinimum);
                    break;

                case CommonDefs.SettingModes.Locked:
                    if (constraint_types != ParameterConstraintTypes.ConstantMaximum)
                        throw new ArgumentException("constraint_type must be " + ParameterConstraintTypes.ConstantMaximum);
                    break;

                default:
                    break;
            }
            #endregion

            m_ItemId = item_id;
            m_IsValueWritable = value_writable;
            m_IsRebootRequired = reboot_required;
            m_Mode = mode;
            m_Constraint = constraint_types;
            // m_ValueOnBoot also starts as null by field default, m_CurrentValue starts at
            // default(T), and CommitSupported and ApplySupported start false.
            m_SystemDefaultValue = null;
        }

        #region IItemData<T> Members

        abstract public T GetValueFromData(object hardwareData);

        public virtual T Value
        {
            get
            {
                return m_CurrentValue;
            }
            set
            {
                bool changed = false;

                lock (m_Lock)
                {
                    // A value that compares equal to the current one (CompareTo returns 0) leaves
                    // the state untouched and raises no events.
                    if (value.CompareTo(m_CurrentValue) != 0)
                    {
                        m_CurrentValue = value;
                        changed = true;
                    }
                }

                // Handlers run after the lock is released, so a handler can read or set Value
                // again. Typed subscribers are notified before the untyped reader subscribers.
                if (changed && OnValueChanged != null)
                    OnValueChanged(this, value);

                if (changed && m_EventOnValueChanged != null)
                    m_EventOnValueChanged(this, value);
            }
        }

        #endregion

        #region IParameterInput Members

        public bool IsValueWritable
        {
            get { return m_IsValueWritable; }
        }

        /// <summary>
        /// Subscribing or unsubscribing through IParameterInput always throws, because writability
        /// is fixed at construction.
        /// </summary>
        event DelegatePropertyChanged<GenericParameters.Input.IParameterInput, bool> GenericParameters.Input.IParameterInput.OnIsValueWritableChanged
        {
            add { throw new Exception("This method is intentionally not implemented. IsValueWritable cannot change."); }
            remove { throw new Exception("This method is intentionally not implemented. IsValueWritable cannot change."); }
        }

        IComparable GenericParameters.Input.IParameterInput.Value
        {
            get
            {
                return Value;
            }
            set
            {
                // Unlike SystemDefaultValue, no numeric conversion is done here, so the value must
                // already be a boxed T or the cast fails.
                Value = (T)value;
            }
        }

        #endregion

        #region IParameter Members

        Type GenericParameters.ReadOnly.IParameterReader.DataType
        {
            get { return typeof(T); }
        }

        public ParameterConstraintTypes ConstraintType
        {
            get { return m_Constraint; }
        }

        IComparable GenericParameters.ReadOnly.IParameterReader.Value
        {
            get
            {
                return Value;
            }
        }

        /// <summary>
        /// Backing store for the explicit IParameterReader.OnValueChanged event, which receives the
        /// new value boxed as IComparable.
        /// </summary>
        private event DelegatePropertyChanged<GenericParameters.ReadOnly.IParameterReader, IComparable> m_EventOnValueChanged;
        event DelegatePropertyChanged<GenericParameters.ReadOnly.IParameterReader, IComparable> GenericParameters.ReadOnly.IParameterReader.OnValueChanged
        {
            add { m_EventOnValueChanged += value; }
            remove { m_EventOnValueChanged -= value; }
        }

        public event DelegatePropertyChanged<IParameterReader<T>, T> OnValueChanged;

        #endregion

        #region ISetting Members

        public bool IsRebootRequired
        {
            get { return m_IsRebootRequired; }
        }

        public CommonDefs.SettingModes Mode
        {
            get { return m_Mode; }
        }

        public IComparable SystemDefaultValue
        {
            get
            {
                // An unset default is reported as null rather than as default(T).
                if (m_SystemDefaultValue.HasValue == false)
                    return null;

                return m_SystemDefaultValue.Value;
            }
            set
            {
                // Converts a numeric IComparable of another type to T through TypeHelperFunctions
                // before casting, so callers need not supply an exact T.
                m_SystemDefaultValue = (T)TypeHelperFunctions.ConvertNumericIComparable( typeof(T), value);
            }
        }

        public IComparable ValueOnBoot
        {
            get
            {
                if (m_ValueOnBoot.HasValue == false)
                    return null;

                return m_ValueOnBoot.Value;
            }
            set
            {
                m_ValueOnBoot = (T)TypeHelperFunctions.ConvertNumericIComparable(typeof(T), value);
            }
        }

        /// <summary>
        /// Hardware-controlled mode is not supported at this level: the getter always returns null
        /// and any assigned value is discarded.
        /// </summary>
        public IComparable HardwareControlledModeValue
        {
            get
            {
                return null;
            }

            set
            {
                // Do nothing
            }
        }
        
        public bool HardwareControlledModeRequiresReboot
        {
            get
            {
                return false;
            }
        }

        public ushort Precision
        {
            get
            {
                return 0; // Default value means do not round value for display.
            }
        }
        
        public bool CommitSupported
        {
            get { return m_CommitSupported; }
            set { m_CommitSupported = value; }
        }

        public bool ApplySupported
        {
            get { return m_ApplySupported; }
            set { m_ApplySupported = value; }
        }

        public CommonDefs.ItemId IdOfItem
        {
            get { return m_ItemId; }
        }

        #endregion

        #region IItemData Members

        /// <summary>
        /// Boxes the result of the derived GetValueFromData for callers that use the non-generic
        /// interface.
        /// </summary>
        IComparable IItemData.GetValueFromData(object hardwareData)
        {
            return GetValueFromData(hardwareData);
        }

        #endregion

        #region ICloneable Members

        abstract public object Clone();

        #endregion

        /// <summary>
        /// Derived classes build the hardware command messages used to initialize and to read this
        /// item, given a hardware response and an exception context.
        /// </summary>
        abstract public List<HardwareAbstraction.IHardwareCommandMessage> GetInitializationMessage(HardwareAbstraction.HardwareCommandResponse hwResponse, object exceptionContext);

        abstract public List<HardwareAbstraction.IHardwareCommandMessage> GetReadMessage(HardwareAbstraction.HardwareCommandResponse hwResponse, object exceptionContext);
    }
}
