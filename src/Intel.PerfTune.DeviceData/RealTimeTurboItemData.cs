/*
 * Describes a real-time turbo setting whose float values form a discrete set, each paired with a
 * uint hardware value in the base list m_Settings. A read is a single RealTimeTurboAbstractionRead
 * message, and the hardware value it returns maps back to its setting through GetValueFromData.
 * Applying goes through the object overload, which finds the setting's pair and emits one
 * RealTimeTurboAbstractionWrite carrying its hardware value. The float apply overload and the
 * commit overload throw NotSupportedException, and initialization needs no messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Contracts;

namespace Intel.PerfTune.DeviceData
{
    /// <summary>
    /// Parameter Class for Perf Tune Turbo Box Setting
    /// </summary>
    internal class RealTimeTurboItemData : GenericSettingItemData<UInt32, Single>, Intel.PerfTune.HardwareAbstraction.IItemData
    {
        public RealTimeTurboItemData(ItemId itemId)
            : base(itemId, true, false, SettingModes.DiscreteSetMode)
        {
        }

        /// <summary>
        /// The clone is rebuilt through the constructor from IdOfItem alone.
        /// </summary>
        public override object Clone()
        {
            return new RealTimeTurboItemData(IdOfItem);
        }

        #region Comparison, Hardware interaction
        /// <summary>
        /// See GetValueFromData
        /// </summary>
        /// <param name="HardwareData">generic versino of uint</param>
        /// <returns>see GetValueFromData</returns>
        IComparable Intel.PerfTune.HardwareAbstraction.IItemData.GetValueFromData(object HardwareData)
        {
            return GetValueFromData(HardwareData);
        }

        /// <summary>
        /// Using a hardware entry and the settings array, get us the setting this value represents
        /// </summary>
        /// <param name="hardwareData">Value of hardware entry</param>
        /// <returns>Setting associated with this hardware value</returns>
        public override float GetValueFromData(object hardwareData)
        {
            // The unbox cast needs a boxed uint; any other boxed type throws InvalidCastException.
            uint hwData = (uint)hardwareData;
            // First throws InvalidOperationException when no setting pairs with the value, so
            // every hardware value read back must appear in m_Settings. When several settings
            // share a hardware value, the first one in the list wins.
            return m_Settings.First(setting => setting.GenericSettingHardwareData == hwData).Value;
        }

        public override List<Intel.PerfTune.HardwareAbstraction.IHardwareCommandMessage> GetReadMessage(
            HardwareAbstraction.HardwareCommandResponse hwResponse, object exceptionContext)
        {
            return new List<HardwareAbstraction.IHardwareCommandMessage>()
            {
                new HardwareAbstraction.RealTimeTurboAbstractionRead(hwResponse,exceptionContext)
            };
        }


        public override List<Intel.PerfTune.HardwareAbstraction.IHardwareCommandMessage> GetInitializationMessage(
            Intel.PerfTune.HardwareAbstraction.HardwareCommandResponse hwResponse, object exceptionContext)
        {
            // An empty list means no hardware messages are sent to initialize this item.
            return new List<HardwareAbstraction.IHardwareCommandMessage>();
        }
        #endregion Comparison, Hardware interaction

        #region Set
        /// <summary>
        /// For a setting, we get the neccissary hardware interaction required to set it.
        /// </summary>
        public override List<Intel.PerfTune.HardwareAbstraction.IHardwareCommandMessage> GetApplyMessage(object appliedSetting, 
            HardwareAbstraction.HardwareCommandResponse hwResponse, object exceptionContext)
        {
            Contract.Assert(appliedSetting != null, "applied setting is null");
            // appliedSetting must be a boxed float for this unbox. GetInstance maps the float to
            // the pair that holds its hardware value.
            GenericValueDataPair wantedSetting = GetInstance((float) appliedSetting);

            Contract.Assert(wantedSetting != null, "No hardware setting instance found for provided setting");

            // Exactly one write message is produced, and it carries only the hardware value of the
            // chosen pair.
            return new List<HardwareAbstraction.IHardwareCommandMessage>()
            {
                new HardwareAbstraction.RealTimeTurboAbstractionWrite(wantedSetting.GenericSettingHardwareData,hwResponse,
                exceptionContext)
            };
        }

        public override List<Intel.PerfTune.HardwareAbstraction.IHardwareCommandMessage> GetApplyMessage(float appliedSetting, 
            Intel.PerfTune.HardwareAbstraction.HardwareCommandResponse hwResponse, object exceptionContext)
        {
            // Callers have to use the object overload instead.
            throw new NotSupportedException("Type specific get apply message is not supported due to automatic " +
                                            "mode support");
        }

        public override List<Intel.PerfTune.HardwareAbstraction.IHardwareCommandMessage> GetCommitMessage(float commitSetting, 
            Intel.PerfTune.HardwareAbstraction.HardwareCommandResponse hwResponse, object exceptionContext)
        {
            throw new NotSupportedException("RealTimeTurboItemData device does not support commit messages.");
        }


        #endregion
    }
}
