/*
 * Declares interfaces for hardware items. Each item exposes its ItemId, converts raw hardware data
 * into a value, and builds lists of hardware command messages for initialization and reading.
 * Setting items add builders for apply and commit messages. Every builder takes a
 * HardwareCommandResponse callback and an exception context. Generic variants add typed versions
 * of the same members.
 */
using System;
using System.Collections.Generic;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.DeviceData;
using Intel.GenericParameters;
using Intel.GenericParameters.Input;
using Intel.GenericParameters.ReadOnly;

namespace Intel.PerfTune.HardwareAbstraction
{
    /// <summary>
    /// Base interface for hardware item data
    /// </summary>
    public interface IItemData : IInitializedSetting, ICloneable
    {
        ItemId IdOfItem
        { get; }

        IComparable GetValueFromData(object hardwareData);

        List<IHardwareCommandMessage> GetInitializationMessage(HardwareCommandResponse hwResponse, object exceptionContext);

        List<IHardwareCommandMessage> GetReadMessage(HardwareCommandResponse hwResponse, object exceptionContext);
    }

    public interface IItemData<T> : IInitializedSetting<T>, IItemData
    {
        /// <summary>
        /// This member has the same parameters as the inherited non-generic GetValueFromData and
        /// differs only in return type, so it hides that member. An implementing type must supply
        /// both, at least one through explicit interface implementation.
        /// </summary>
        T GetValueFromData(object hardwareData);
    }

    /// <summary>
    /// Base interface for setting item data
    /// </summary>
    public interface ISettingItemData : IItemData
    {
        List<IHardwareCommandMessage> GetApplyMessage(object appliedSetting, HardwareCommandResponse hwResponse, object exceptionContext);
        List<IHardwareCommandMessage> GetCommitMessage(object commitSetting, HardwareCommandResponse hwResponse, object exceptionContext);
    }

    public interface ISettingItemData<T> : IItemData<T>, ISettingItemData
    {
        List<IHardwareCommandMessage> GetApplyMessage(T appliedSetting, HardwareCommandResponse hwResponse, object exceptionContext);
        List<IHardwareCommandMessage> GetCommitMessage(T commitSetting, HardwareCommandResponse hwResponse, object exceptionContext);
    }
}
