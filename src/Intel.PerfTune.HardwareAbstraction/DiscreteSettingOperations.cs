using System;
using Intel.PerfTune.CommonDefs;
using Intel.GenericParameters;

namespace Intel.PerfTune.HardwareAbstraction
{
    /// <summary>
    /// Interface of the discrete setting item operations.
    /// </summary>
    public interface IDiscreteSettingOperations : IInitializedDiscreteSetting, ICloneable
    {
        /// <summary>
        /// update setting data from auto to specified value bin.
        /// </summary>
        /// <param name="settingValue">fixed setting value for specified value bin</param>
        void UpdateAutoModeData(IComparable settingValue);
    }
}
