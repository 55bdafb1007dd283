using System;
using System.Collections.Generic;
using System.Linq;

using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Contracts;
using Intel.PerfTune.Instrumentation;

namespace Intel.PerfTune.DeviceData
{
    /// <summary>
    /// Implements an ACPI setting item for getting and setting ACPI device properties.
    /// </summary>
    public class AcpiSettingItemData : GenericSettingItemData<uint, float>, Intel.PerfTune.HardwareAbstraction.ISettingItemData<float>
    {
        /// <summary>
        /// Acpi implementation identifier to use for this device. Depending on the value of <see cref="DeviceType"/>
        /// this information can be relayed to a corresponding hardware driver. In general, each new release of
        /// platform software/firmware and hardware implementation that affects ACPI communications will increment
        /// this value.
        /// </summary>
        public byte ImplementationType
        {
            // Set only by the constructor; Clone passes it on unchanged.
            get;
            private set;
        }

        /// <summary>
        /// ACPI device type determines the device to verify for communications and relay the command message to
        /// a corresponding hardware driver.
        /// </summary>
        public Intel.PerfTune.HardwareAbstraction.DeviceType DeviceType
        {
            // Set only by the constructor; together with ImplementationType it addresses every
            // read and write message.
            get;
            private set;
        }

        /// <summary>
        /// Constructor accepting simple item identifier, Acpi device type, Acpi implementation type, and whether the setting value is writable.
        /// </summary>
        /// <param name="itemId">Unique item identifier.</param>
        /// <param name="devType">ACPI type value representing the target device.</param>
        /// <param name="implType">Target device ACPI implementation type value.</param>
        /// <param name="valueWritable">true if the setting value can be written, false if the value is read-only.</param>
        /// <param name="rebootRequired">true if a reboot request is pending for the setting item, false otherwise.</param>
        public AcpiSettingItemData(ItemId itemId, Intel.PerfTune.HardwareAbstraction.DeviceType devType, byte implType,
            bool valueWritable, bool rebootRequired) : 
            base(itemId, valueWritable, rebootRequired, SettingModes.Discrete)
        {
            ImplementationType = implType;
            DeviceType = devType;
        }

        /// <summary>
        /// Make an AcpiSettingItemData clone.
        /// </summary>
        /// <returns>copy of item data</returns>
        public override object Clone()
        {
            // The clone is built from constructor arguments only; setting values held by this
            // instance are not passed to it.
            return new AcpiSettingItemData(IdOfItem, DeviceType, ImplementationType, IsValueWritable, IsRebootRequired);
        }

        /// <summary>
        /// Gets the PerfTune value represented by the provided hardware data.
        /// </summary>
        /// <param name="hardwareData">The hardware data to search for corresponding setting value.</param>
        /// <returns>The PerfTune value represented by the provided hardware data.</returns>
        IComparable Intel.PerfTune.HardwareAbstraction.IItemData.GetValueFromData(object HardwareData)
        {
            // The automatic-mode code is checked first so it maps back to m_AutoModeSettingValue
            // instead of a float from m_Settings; the && means the uint cast runs only when an
            // auto setting is defined.
            if (m_AutoModeSetting != null && m_AutoModeSettingValue != null && m_AutoModeSetting.GenericSettingHardwareData == (uint)HardwareData)
            {
                return m_AutoModeSettingValue;
            }

            return (IComparable)GetValueFromData(HardwareData);
        }

        /// <summary>
        /// Gets the PerfTune value represented by the provided hardware data.
        /// </summary>
        /// <param name="hardwareData">The hardware data to search for corresponding setting value.</param>
        /// <returns>The PerfTune value represented by the provided hardware data.</returns>
        public override float GetValueFromData(object hardwareData)
        {
            // The unboxing cast needs a boxed uint exactly; First throws InvalidOperationException
            // when no setting carries this hardware code.
            uint hwData = (uint)hardwareData;
            return m_Settings.First((setting) => { return setting.GenericSettingHardwareData == hwData; }).Value;
        }

        /// <summary>
        /// Creates the sequence of message needed to successfully queue Acpi read requests.
        /// </summary>
        /// <param name="hwResponse">Response handler method of caller thread.</param>
        /// <param name="exceptionContext">An object referenced upon queuing exceptions. Requestor context is appreciated.</param>
        /// <returns>List of hardware commands that need to be sent in sequence to queue a Acpi setting item read operation.</returns>
        public override List<Intel.PerfTune.HardwareAbstraction.IHardwareCommandMessage> GetReadMessage(
            Intel.PerfTune.HardwareAbstraction.HardwareCommandResponse hwResponse, object exceptionContext)
        {
            // A read is always a single ACPI message built from device type and implementation
            // type.
            return new List<HardwareAbstraction.IHardwareCommandMessage>()
            {
                new HardwareAbstraction.AcpiReadCommandMessage(DeviceType, ImplementationType, hwResponse, exceptionContext),
            };
        }

        /// <summary>
        /// Gets the message(s) to initialize the acpi setting item.
        /// </summary>
        /// <param name="hwResponse">Response handler method of caller thread.</param>
        /// <param name="exceptionContext">An object referenced upon queuing exceptions. Requestor context is appreciated.</param>
        /// <returns>List of hardware commands to initialize the acpi setting.</returns>
        public override List<Intel.PerfTune.HardwareAbstraction.IHardwareCommandMessage> GetInitializationMessage(
            Intel.PerfTune.HardwareAbstraction.HardwareCommandResponse hwResponse, object exceptionContext)
        {
            // An empty list: ACPI items need no initialization messages.
            return new List<HardwareAbstraction.IHardwareCommandMessage>();
        }

        /// <summary>
        /// Creates the sequence of message needed to successfully queue an Acpi write request.
        /// </summary>
        /// <param name="appliedSetting">The setting value passed to the apply method by the caller.</param>
        /// <param name="hwResponse">Response handler method of caller thread.</param>
        /// <param name="exceptionContext">An object referenced upon queuing exceptions. Requestor context is appreciated.</param>
        /// <returns>List of hardware commands that need to be sent in sequence to queue a Acpi setting item write operation.</returns>
        public override List<Intel.PerfTune.HardwareAbstraction.IHardwareCommandMessage> GetApplyMessage(object appliedSetting,
            Intel.PerfTune.HardwareAbstraction.HardwareCommandResponse hwResponse, object exceptionContext)
        {
            GenericSettingItemData<uint, float>.GenericValueDataPair targetSetting = null;
            Contract.Assert(appliedSetting != null, "applied setting is null");
            // A HardwareControlledModeSetting object selects the automatic-mode code; any other
            // value must be a boxed float, since a boxed double or int fails the unboxing cast.
            if (appliedSetting is HardwareControlledModeSetting)
            {
                Contract.Assert(m_AutoModeSetting != null, string.Format("Hardware controlled mode apply setting requested for {0}, but no automatic mode setting is defined for it.", m_IdOfItem));
                targetSetting = m_AutoModeSetting;
            }
            else
            {
                targetSetting = GetInstance((float)appliedSetting);
            }
            // The write carries the chosen setting's uint hardware code, not the float itself.
            Contract.Assert(targetSetting != null, "No hardware setting instance found for provided setting");

            return new List<Intel.PerfTune.HardwareAbstraction.IHardwareCommandMessage>()
            {
                new Intel.PerfTune.HardwareAbstraction.AcpiWriteCommandMessage(DeviceType, ImplementationType, targetSetting.GenericSettingHardwareData, hwResponse, exceptionContext),
            };
        }

        /// <summary>
        /// The fixed apply message is currently unsupported in AcpiSettingItemData due to the implicit handling
        /// of automatic mode settings enabled by the applied setting's type being either a pre-defined float setting or automatic mode sentinel.
        /// </summary>
        public override List<Intel.PerfTune.HardwareAbstraction.IHardwareCommandMessage> GetApplyMessage(float appliedSetting,
            Intel.PerfTune.HardwareAbstraction.HardwareCommandResponse hwResponse, object exceptionContext)
        {
            // Callers must use the object overload, the only one that can carry the automatic-mode
            // sentinel.
            throw new NotSupportedException("Type specific get apply message is not supported due to automatic mode support.");
        }

        /// <summary>
        /// The device is not expected to support commit functionality - data is relayed via ACPI handles communicated through custom messages.
        /// </summary>
        public override List<Intel.PerfTune.HardwareAbstraction.IHardwareCommandMessage> GetCommitMessage(float commitSetting,
            Intel.PerfTune.HardwareAbstraction.HardwareCommandResponse hwResponse, object exceptionContext)
        {
            throw new NotSupportedException("Acpi setting devices do not support commit messages.");
        }
    }
}
