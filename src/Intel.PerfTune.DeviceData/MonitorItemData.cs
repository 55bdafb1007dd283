using System;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.HardwareAbstraction;

namespace Intel.PerfTune.DeviceData
{
  #region MonitorItemData class

  /// <summary>
  /// Base for read-only monitored values: a reading range plus normal and warning bounds. Items are
  /// built not writable, with no reboot, in Monitoring mode.
  /// </summary>
  internal abstract class MonitorItemData<T> : NumericRangeData<T>, IMonitor<T> where T : struct, System.IComparable
  {
    #region Protected Data Members

    protected T m_LowWarningThreshold = default(T);
    protected T m_NormalMin = default(T);
    protected T m_NormalMax = default(T);
    protected T m_HighWarningThreshold = default(T);
    
    #endregion

    #region Construction

    /// <summary>
    /// Without thresholds, the warning and normal bounds equal the range ends, so no reading inside
    /// the range is outside normal.
    /// </summary>
    public MonitorItemData(ItemId item, T min, T max)
      : base(min, max, item, false, false, SettingModes.Monitoring)
    {
      m_LowWarningThreshold = min;
      m_NormalMin = min;
      m_NormalMax = max;
      m_HighWarningThreshold = max;
            
    }   // Constructor()

    /// <summary>
    /// Constructor with warning thresholds
    /// </summary>
    /// <param name="item">id</param>
    /// <param name="range_min">min reading supported</param>
    /// <param name="range_max">max reading supported</param>
    /// <param name="normal_min">min reading of the normal range</param>
    /// <param name="normal_max">max reading of the normal range</param>
    /// <param name="warning_danger_low">warning trigger left of normal range; danger trigger left of this value</param>
    /// <param name="warning_danger_high">warning trigger right of normal range; danger trigger right of this value</param>
    public MonitorItemData(ItemId item, T range_min, T range_max, T normal_min, T normal_max, T warning_danger_low, T warning_danger_high)
      : base(range_min, range_max, item, false, false, SettingModes.Monitoring)
    {
      // Verify the incoming params are valid
      if (warning_danger_low.CompareTo(range_min) < 0) throw new ArgumentException("warning_danger_low must be >= than range_min");
      // With the check above, this chain enforces range_min <= low <= normal_min <= normal_max <=
      // high <= range_max, and equal neighbours pass. Range 0..100, low 10, normal 20..80, high 90
      // passes; normal_min 5 throws.
      if (normal_min.CompareTo(warning_danger_low) < 0) throw new ArgumentException("normal_min must be >= than warning_danger_low");
      if (normal_max.CompareTo(normal_min) < 0) throw new ArgumentException("normal_max must be >= than normal_min");
      if (warning_danger_high.CompareTo(normal_max) < 0) throw new ArgumentException("warning_danger_high must be >= than normal_max");
      if (range_max.CompareTo(warning_danger_high) < 0) throw new ArgumentException("range_max must be >= than warning_danger_high");

      m_LowWarningThreshold = warning_danger_low;
      m_NormalMin = normal_min;
      m_NormalMax = normal_max;
      m_HighWarningThreshold = warning_danger_high;
      
    }   // Constructor()
    #endregion


    #region IMonitor Implementation

    /// <summary>
    /// The setters apply none of the constructor's ordering checks, so the order holds only as
    /// constructed.
    /// </summary>
    public T LowWarningThreshold
    {
      get { return m_LowWarningThreshold; }
      set { m_LowWarningThreshold = value; }

    }   // LowWarningThreshold

    public T NormalMin
    {
      get { return m_NormalMin; }
      set { m_NormalMin = value; }
    }   // NormalMin

    public T NormalMax
    {
      get { return m_NormalMax; }
      set { m_NormalMax = value; }
    }   // NormalMax

    public T HighWarningThreshold
    {
      get { return m_HighWarningThreshold; }
      set { m_HighWarningThreshold = value; }
    }   // HighWarningThreshold

    #endregion

    #region IMonitor Members

    /// <summary>
    /// The explicit IMonitor members return the same values boxed as IComparable.
    /// </summary>
    IComparable IMonitor.LowWarningThreshold
    {
      get { return LowWarningThreshold; }
    }

    IComparable IMonitor.NormalMin
    {
      get { return NormalMin; }
    }

    IComparable IMonitor.NormalMax
    {
      get { return NormalMax; }
    }

    IComparable IMonitor.HighWarningThreshold
    {
      get { return HighWarningThreshold; }
    }

    #endregion

  }   // class MonitorItemData

  #endregion
} // namespace Intel.PerfTune.DeviceData
