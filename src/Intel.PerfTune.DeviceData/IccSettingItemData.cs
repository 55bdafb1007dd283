/*
 * Exposes an ICC clock setting as a fixed list of float values, each paired with hardware data,
 * and builds command messages that carry the shared clock-control object. Reads go through
 * IccReadCommandMessage, and the hardware value they return is mapped back to a setting by
 * GetValueFromData. Applies look up the chosen value's write value and wrap it in an
 * IccWriteCommandMessage. Initialization produces no messages, and commits are refused.
 */
using IccAccess;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.HardwareAbstraction;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Intel.PerfTune.DeviceData
{
    public class IccSettingItemData : GenericSettingItemData<IccSettingsInitData, float>
    {
        #region Private data members
        /// <summary>
        /// Passed unchanged into the read and write messages built here and into clones, so all of
        /// them share one instance.
        /// </summary>
        private IClockControl clockControl;
        #endregion

        public IccSettingItemData(ItemId idOfItem, IClockControl clockControl, bool valueWritable, bool rebootRequired)
            : base(idOfItem, valueWritable, rebootRequired, SettingModes.Fixed)
        {
            this.clockControl = clockControl;
        }

        public override object Clone()
        {
            return new IccSettingItemData(IdOfItem, clockControl, IsValueWritable, IsRebootRequired);
        }

        public override float GetValueFromData(object hardwareData)
        {
            float hwData = Convert.ToSingle(hardwareData);
            // First picks the earliest setting whose hardware data matches. If none matches it
            // throws InvalidOperationException, so every value the hardware can report needs an
            // entry.
            float returnType = m_Settings.First(setting => setting.GenericSettingHardwareData.MatchesHwValue(hwData)).Value;
            Instrumentation.LoggerBase<Instrumentation.Core.Logger>.Trace("IccSettingItemData->GetValueFromData({0}) = {1}", hwData, returnType);
            return returnType;
        }

        public override List<IHardwareCommandMessage> GetReadMessage(HardwareCommandResponse hwResponse, object exceptionContext)
        {
            return new System.Collections.Generic.List<IHardwareCommandMessage>() { new IccReadCommandMessage(IdOfItem, clockControl, hwResponse, exceptionContext) };
        }

        public override List<IHardwareCommandMessage> GetInitializationMessage(HardwareCommandResponse hwResponse, object exceptionContext)
        {
            return new System.Collections.Generic.List<IHardwareCommandMessage>();
        }

        public override List<IHardwareCommandMessage> GetApplyMessage(Object appliedSetting, HardwareCommandResponse hwResponse, object exceptionContext)
        {
            // This is an unboxing cast and needs a boxed float; a boxed double or int throws
            // InvalidCastException.
            return GetApplyMessage((float)appliedSetting, hwResponse, exceptionContext);
        }

        public override List<IHardwareCommandMessage> GetApplyMessage(float appliedSetting, HardwareCommandResponse hwResponse, object exceptionContext)
        {
            // Lookup is by exact float equality (CompareTo == 0), so the argument must be one of
            // the listed values, or First throws.
            float hardwareData = m_Settings.First(setting => setting.Value.CompareTo(appliedSetting) == 0).GenericSettingHardwareData.WriteValue;
            return new List<IHardwareCommandMessage>() { new IccWriteCommandMessage(IdOfItem, clockControl, hardwareData, hwResponse, exceptionContext) };
        }

        public override List<IHardwareCommandMessage> GetCommitMessage(float commitSetting, HardwareCommandResponse hwResponse, object exceptionContext)
        {
            throw new NotSupportedException("ICC devices do not support commit messages.");
        }
    }
}
