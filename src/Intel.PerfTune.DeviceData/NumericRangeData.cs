/*
 * Holds a continuous numeric range for a data item: a minimum and maximum of type T, readable
 * through the generic properties or two non-generic interfaces and watched through paired change
 * events. Each setter changes its bound under m_Lock and, only when CompareTo reports a different
 * value, raises the public generic event and then the private event that backs the explicit
 * interface event. Both events are raised after the lock is released. The public constructor sets
 * the bounds; the protected one leaves them at default(T).
 */
using System;
using Intel.GenericParameters.ReadOnly;
using Intel.GenericParameters.Input;
using Intel.PerfTune.CommonDefs;
using Intel.Utilities;
using Intel.PerfTune.HardwareAbstraction;
using Intel.PerfTune.DeviceData;

namespace Intel.PerfTune.DeviceData
{
  #region Class NumericRangeData<T>
  /// <summary>
  /// Base class for all monitor type data items.
  /// T is the type of the data item value (e.g. ItemInt32)
  /// </summary>
  internal abstract class NumericRangeData<T> : BaseItemData<T>,
                                                    IInitializedContinuousSetting<T>,
                                                    Intel.GenericParameters.ReadOnly.IParameterReaderContinuousNumeric<T>,
                                                    Intel.GenericParameters.Input.IParameterInputContinuousNumeric<T>
                                                where T : struct, IComparable
  {
    #region Data Members
    #region Protected...
    /// <summary>
    /// Both bounds are written under m_Lock by the setters but are read without it by every getter.
    /// </summary>
    protected T m_Minimum;    // Will be set to Wrapped Min Value
    protected T m_Maximum;    // Will be set to Wrapped Max Value
    #endregion
    #region Events & Delegates
    //-------- IParameterReaderContinuousNumeric --------

    event DelegatePropertyChanged<IParameterReaderContinuousNumeric, IComparable> IParameterReaderContinuousNumeric.OnMinimumChanged
    {
      // Subscribers through the non-generic interface are kept in this private event, so they
      // receive the new value boxed as IComparable rather than as T.
      add { m_EventOnMinimumChanged += value; }
      remove { m_EventOnMinimumChanged -= value; }
    }

    /// <summary>
    /// Use this event to find out when Minimum has changed
    /// </summary>
    private event DelegatePropertyChanged<IParameterReaderContinuousNumeric, IComparable> m_EventOnMinimumChanged;

    event DelegatePropertyChanged<IParameterReaderContinuousNumeric, IComparable> IParameterReaderContinuousNumeric.OnMaximumChanged
    {
      add { m_EventOnMaximumChanged += value; }
      remove { m_EventOnMaximumChanged -= value; }
    }

    /// <summary>
    /// Use this event to find out when Maximum has changed
    /// </summary>
    private event DelegatePropertyChanged<IParameterReaderContinuousNumeric, IComparable> m_EventOnMaximumChanged;

    //-------- IParameterReaderContinuousNumeric<T> --------

    public event DelegatePropertyChanged<IParameterReaderContinuousNumeric<T>, T> OnMinimumChanged;
    public event DelegatePropertyChanged<IParameterReaderContinuousNumeric<T>, T> OnMaximumChanged;

    #endregion

    #endregion    // Data Members


    #region Construction

    /// <summary>
    /// Use this constructor for wrapped ranges
    /// </summary>
    public NumericRangeData(T min, T max, ItemId item_id, bool value_writable, bool reboot_required, SettingModes mode)
      : base(item_id, value_writable, reboot_required, mode, Intel.GenericParameters.ReadOnly.ParameterConstraintTypes.ParameterConstraintContinuous)
    {
      // Stored as given, with no check that min does not exceed max.
      m_Minimum = min;
      m_Maximum = max;
    } // NumericRangeData()

    /// <summary>
    /// Use this constructor for locally wrapped ranges
    /// </summary>
    protected NumericRangeData(ItemId item_id, bool value_writable, bool reboot_required, SettingModes mode)
      : base(item_id, value_writable, reboot_required, mode, ParameterConstraintTypes.ParameterConstraintContinuous)
    {
    } // NumericRangeData()

    #endregion

    #region IParameterReaderContinuousNumeric<T> Members

    public T Minimum
    {
      get { return m_Minimum; }
      set
      {
        bool changed = false;
        lock (m_Lock)
        {
          // Example: with m_Minimum at 5, setting 5 gives CompareTo 0, so changed stays false and
          // no event fires; setting 7 stores 7 and raises OnMinimumChanged and then the
          // non-generic event, each with 7.
          if (value.CompareTo(m_Minimum) != 0)
          {
            m_Minimum = value;
            changed = true;
          }
        }
        // The handlers run outside the lock, so a handler that reads or sets Minimum does not run
        // while m_Lock is held; the value passed is the one this call stored.
        if (changed == true && OnMinimumChanged != null)
        {
          OnMinimumChanged(this, value);
        }
        if (changed == true && m_EventOnMinimumChanged != null)
        {
          m_EventOnMinimumChanged(this, value);
        }
      }
    } // Minimum

    public T Maximum
    {
      get { return m_Maximum; }
      set 
      {
        // Same pattern as Minimum: compare and store under m_Lock, then raise both Maximum events
        // outside it, only when the value actually changed.
        bool changed = false;
        lock (m_Lock)
        {
          if (value.CompareTo(m_Maximum) != 0)
          {
            m_Maximum = value;
            changed = true;
          }
        }
        if (changed == true && OnMaximumChanged != null)
        {
          OnMaximumChanged(this, value);
        }
        if (changed == true && m_EventOnMaximumChanged != null)
        {
          m_EventOnMaximumChanged(this, value);
        }
      }

    } // Maximum

    #endregion

    #region IInitializedContinuousSetting members

    IComparable IInitializedContinuousSetting.Minimum
    {
      get { return m_Minimum; }
    } // Minimum

    IComparable IInitializedContinuousSetting.Maximum
    {
      get { return m_Maximum; }
    } // Maximum

    #endregion

    #region IParameterReaderContinuousNumeric members

    IComparable IParameterReaderContinuousNumeric.Minimum
    {
      // Goes through the public Minimum property, which returns the same field, so this view and
      // the IInitializedContinuousSetting view always agree.
      get { return Minimum; }
    } // Minimum

    IComparable IParameterReaderContinuousNumeric.Maximum
    {
      get { return Maximum; }
    } // Maximum

    #endregion


  } // class NumericRangeData
  #endregion



} // namespace Intel.PerfTune.DeviceData
