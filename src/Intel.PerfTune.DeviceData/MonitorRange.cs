using System;
using Intel.GenericParameters.ReadOnly;

namespace Intel.PerfTune.DeviceData
{
  /// <summary>
  /// A supporting structure for the MonitorItemData class pair
  /// </summary>
  /// <typeparam name="T">An IComparable</typeparam>
  public struct MonitorRange<T> : IRange
    where T : IComparable
  {
    #region Immutable Data

    /// <summary>
    /// the lowest supported reading for a given monitor
    /// Usually the same as LowDangerWarningThreshold
    /// Fixed
    /// </summary>
    private T m_Minimum;

    /// <summary>
    /// the highest supported reading for a given monitor
    /// Usually the same as HighDangerWarningThreshold
    /// Fixed
    /// </summary>
    private T m_Maximum;

    /// <summary>
    /// the lowest reading expected to be seen in "normal" use
    /// Subset of "Range"
    /// Usually equal to LowDangerWarningThreshold
    /// Fixed
    /// </summary>
    private T m_NormalMin;

    /// <summary>
    /// the highest reading expected to be seen in "normal" use
    /// Subset of Range
    /// Usually equal to HighDangerWarningThreshold
    /// Fixed
    /// </summary>
    private T m_NormalMax;

    /// <summary>
    /// a warning threshold, reading below this value in Range
    /// May be equal to LowDangerWarningThreshold
    /// Overlaps Normal,  Overlaps Danger
    /// Fixed
    /// </summary>
    private T m_LowWarning;

    /// <summary>
    /// a warning threshold, reading above this value in Range
    /// May be equal to HighDangerWarningThreshold
    /// Overlaps Normal, Overlaps Danger
    /// Fixed
    /// </summary>
    private T m_HighWarning;

    #endregion

    #region Immutable Accessor Properties

    /// <summary>
    /// The getters return object so IRange callers need no T; for value types each call boxes a
    /// copy of the field.
    /// </summary>
    public object Minimum
    {
      get { return m_Minimum; }
    }

    public object Maximum
    {
      get { return m_Maximum; }
    }

    public object NormalMin
    {
      get { return m_NormalMin; }
    }

    public object NormalMax
    {
      get { return m_NormalMax; }
    }

    /// <summary>
    /// Warning and danger share one field, so this value is both the warning trigger and the start
    /// of the danger zone.
    /// </summary>
    public object LowDangerWarningThreshold
    {
      get { return m_LowWarning; }
    }

    public object HighDangerWarningThreshold
    {
      get { return m_HighWarning; }
    }

    #endregion

    #region Construction

    /// <summary>
    /// Constructor for the case (typical for "hard" thresholds) that Warning and Danger are the same
    /// </summary>
    /// <param name="min">Absolute minimum reading</param>
    /// <param name="max">Absolute maximum reading</param>
    public MonitorRange(T min, T max)
    {
      // Only ordering is checked. A null reference-type max throws NullReferenceException here,
      // not ArgumentException.
      if (max.CompareTo(min) < 0) throw new ArgumentException("max must be >= min");
      // With two bounds, the warning and normal limits collapse onto the range limits, so no
      // reading inside the range is ever in a warning band.
      this.m_LowWarning = this.m_NormalMin = this.m_Minimum = min;
      this.m_HighWarning = this.m_NormalMax = this.m_Maximum = max;
    }

    /// <summary>
    /// Constructor with warning and critical ranges.
    /// </summary>
    /// <param name="range_min">only minimum reading supported</param>
    /// <param name="range_max">only maximum reading supported</param>
    /// <param name="normal_min">min reading of the normal range</param>
    /// <param name="normal_max">max reading of the normal range</param>
    /// <param name="warning_danger_low">warning trigger left of normal range; danger trigger left of this value</param>
    /// <param name="warning_danger_high">warning trigger right of normal range; danger trigger right of this value</param>
    public MonitorRange(T range_min, T range_max,
                        T normal_min, T normal_max,
                        T warning_danger_low, T warning_danger_high)
    {
      // The checks enforce range_min <= low <= normal_min <= normal_max <= high <= range_max, each
      // step allowing equality. For example 0, 100, 20, 80, 10, 90 passes, but normal_min 5 with
      // low 10 fails at the next line.
      if (warning_danger_low.CompareTo(range_min) < 0) throw new ArgumentException("warning_danger_low must be >= range_min");
      if (normal_min.CompareTo(warning_danger_low) < 0) throw new ArgumentException("normal_min must be >= warning_danger_low");
      if (normal_max.CompareTo(normal_min) < 0) throw new ArgumentException("normal_max must be >= normal_min");
      if (warning_danger_high.CompareTo(normal_max) < 0) throw new ArgumentException("warning_danger_high must be >= normal_max");
      if (range_max.CompareTo(warning_danger_high) < 0) throw new ArgumentException("range_max must be >= warning_danger_high");

      this.m_Minimum = range_min;
      this.m_LowWarning = warning_danger_low;   // Warning and Critical are the same currently
      this.m_NormalMin = normal_min;
      this.m_NormalMax = normal_max;
      this.m_HighWarning = warning_danger_high; // Warning and Critical are the same currently
      this.m_Maximum = range_max;
    }   // Constructor()
    #endregion
  }
}
