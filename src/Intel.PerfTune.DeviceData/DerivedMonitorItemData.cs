using System;
using System.Collections.Generic;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.HardwareAbstraction;
using Intel.Utilities;

namespace Intel.PerfTune.DeviceData
{
  #region DerivedMonitorItemData class

  /// <summary>
  /// Monitor whose value is not read from a device but derived by its virtual device from other items' values.
  /// </summary>
  internal class DerivedMonitorItemData<T> : MonitorItemData<T> where T : struct, IComparable
  {
    #region Construction

    public DerivedMonitorItemData(ItemId item, T min, T max)
      : base(item, min, max)
    {
    }   // Constructor()

    #endregion

    #region IMonitor Members

    public override List<IHardwareCommandMessage> GetInitializationMessage(HardwareCommandResponse hwResponse, object exceptionContext)
    {
      // No initialization messages, because no device is read for this item.
      return new List<IHardwareCommandMessage>();
    }

    /// <summary>
    /// No hardware is read: the virtual device reads the items the value is derived from.
    /// </summary>
    public override List<IHardwareCommandMessage> GetReadMessage(HardwareCommandResponse hwResponse, object exceptionContext)
    {
      return new List<IHardwareCommandMessage>();
    }

    /// <summary>
    /// The derived value, in the monitor's type.
    /// </summary>
    public override T GetValueFromData(object hardwareData)
    {
      // hardwareData must implement IComparable; converting it to T lets a derived value be
      // computed in another numeric type.
      return (T)TypeHelperFunctions.ConvertNumericIComparable(typeof(T), (IComparable)hardwareData);
    }

    #endregion

    #region ICloneable Members

    public override object Clone()
    {
      // The clone is built from identity and range alone.
      return new DerivedMonitorItemData<T>(IdOfItem, Minimum, Maximum);
    }

    #endregion

  }   // class DerivedMonitorItemData

  #endregion
} // namespace Intel.PerfTune.DeviceData
