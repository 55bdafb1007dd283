/*
 * Declares device-description and control interfaces for ACPI, BIOS setting, GPIO, SMBus and
 * Heceta devices, plus chipset I/O, watchdog and CPU monitor control. IBiosTableAccess ties them
 * together: each of its Get...Device methods takes an implementation type byte and returns one of
 * the description interfaces declared below. Those descriptions report entry counts and, per
 * entry, a Single value with a data word or mask arrays whose shapes line up with the control
 * methods, for example ISmbusClockDevice's mask arrays against ISmbusControl.BlockReadModifyWrite.
 * Most results come back through out parameters, and variable-length data travels as untyped
 * System.Array.
 */
using System;

namespace Intel.PerfTune.DriverWrappers
{
    /// <summary>
    /// AcpiRead and AcpiWrite take the same deviceType and implementationType pair, typed uint here
    /// while IBiosTableAccess passes implementation types as bytes.
    /// </summary>
    public interface IAcpiControl
    {
        void AcpiRead(uint deviceType, uint implementationType, out uint value);
        void AcpiWrite(uint deviceType, uint implementationType, uint value);
        bool IsAvailable { get; }
    }

    /// <summary>
    /// SettingEntryCount sits beside the indexed GetSettingEntry, while the
    /// hardware-controlled-mode setting is fetched separately without an index; each entry pairs a
    /// Single value with a 32-bit settingData word.
    /// </summary>
    public interface IAcpiClockDevice
    {
        byte ImplementationType { get; }
        bool PciDerivedClock { get; }
        ushort SettingEntryCount { get; }
        ushort SettingPrecision { get; }
        bool SupportsHardwareControlledMode { get; }
        void GetHardwareControlledModeSetting(out Single SettingValue, out UInt32 settingData);
        /// <summary>
        /// The PCI ratio comes back as separate multiplier and divider bytes, whereas
        /// ISmbusClockDevice exposes a ready float PciClockRatio.
        /// </summary>
        void GetPciRatio(out byte ratioMultiplier, out byte ratioDivider);
        void GetSettingEntry(ushort Index, out Single SettingValue, out UInt32 settingData);
    }

    /// <summary>
    /// Fan speed comes back as uint, while temperature and voltage come back as Single.
    /// </summary>
    public interface IAcpiThermalControl
    {
        void GetFanSpeed(uint DeviceId, out uint CurrentValue);
        void GetTemperature(uint DeviceId, out Single CurrentValue);
        void GetVoltage(uint DeviceId, out Single CurrentValue);
    }
    public interface IAcpiThermalDevice
    {
        /// <summary>
        /// Each getter maps a usage id to an untyped Array of device ids, so callers cast the
        /// elements themselves; IAcpiThermalControl takes each DeviceId as uint.
        /// </summary>
        void GetFanDeviceData(uint UsageId, out Array FanDeviceIds);
        void GetTemperatureDeviceData(uint UsageId, out Array TemperatureDeviceIds);
        void GetVoltageDeviceData(uint UsageId, out Array VoltageDeviceIds);
    }

    /// <summary>
    /// Same shape as IAcpiClockDevice without the PCI clock members; the hardware-mode getter here
    /// is named GetHardwareControlModeSetting.
    /// </summary>
    public interface IAcpiVoltageDevice
    {
        byte ImplementationType { get; }
        ushort DevicePrecision { get; }
        ushort SettingEntryCount { get; }
        bool SupportsHardwareControlledMode { get; }
        void GetHardwareControlModeSetting(out Single SettingValue, out UInt32 settingData);
        void GetSettingEntry(ushort SettingIndex, out Single SettingValue, out UInt32 settingData);
    }

    /// <summary>
    /// Every read and write is keyed by the BIOS implementation type byte; ReadSetting and
    /// ReadSettingActiveAtBoot yield a ushort index, the same type
    /// IBiosSettingDevice.GetSettingEntry accepts, while the automatic-mode reads yield Int32.
    /// </summary>
    public interface IBiosSettingControl
    {
        void BiosGetLastError(out UInt32 EbxRetVal, out UInt32 EcxRetVal);
        void InitNoticeRequired(out byte isRequired);
        void NotifyServiceInitialization();
        void NotifyServiceShutdown();
        void ReadSetting(byte BiosImplementationType, out UInt16 SettingIndex);
        void ReadSettingAtBootAutomaticMode(byte BiosImplementationType, out Int32 AutomaticMode);
        void ReadSettingAutomaticMode(byte BiosImplementationType, out Int32 AutomaticMode);
        void ReadSettingActiveAtBoot(byte BiosImplementationType, out UInt16 SettingIndex);
        void WriteSetting(byte BiosImplementationType, UInt16 SettingIndex);
        void WriteSettingAutomatic(byte BiosImplementationType);
    }

    /// <summary>
    /// SupportsHardwareControlledMode is Int32 here and in the GPIO and SMBus voltage devices but
    /// bool in the ACPI devices, so code spanning device kinds cannot share one type. Entries carry
    /// a data-type byte instead of a 32-bit data word.
    /// </summary>
    public interface IBiosSettingDevice
    {
        ushort DefaultSetting { get; }
        UInt16 DevicePrecision { get; }
        UInt16 SettingEntryCount { get; }
        Int32 SupportsHardwareControlledMode { get; }
        void GetSettingEntry(ushort Index, out Single Value, out byte DataTypeEnumeration);
    }

    public interface IBiosTableAccess
    {
        // Properties
        UInt32 MchBaseAddress { get; }
        byte SmiCommandValue { get; }
        byte SmiPort { get; }
        UInt32 TcoBaseAddress { get; }

        // Methods
        byte get_ControlType(byte DeviceType, byte ImplementationType);
        /// <summary>
        /// Each factory takes the same implementation type byte that get_ControlType accepts;
        /// get_ControlType is an ordinary method despite its accessor-style name and also takes a
        /// device type.
        /// </summary>
        IAcpiClockDevice GetAcpiClockDevice(byte ImplementationType);
        IAcpiVoltageDevice GetAcpiVoltageDevice(byte ImplementationType);
        IBiosSettingDevice GetBiosSettingDevice(byte ImplementationType);
        IGpioVoltageDevice GetGpioVoltageDevice(byte ImplementationType);
        IHecetaThermalDevice GetHecetaThermalDevice(byte ImplementationType);
        ISmbusClockDevice GetSmbusClockDevice(byte ImplementationType);
        ISmbusVoltageDevice GetSmbusVoltageDevice(byte ImplementationType);

        /// <summary>
        /// StubTables takes one string per table, ACPI, SPTT and BIOS setting, and is the only
        /// member here that accepts table content rather than a type byte.
        /// </summary>
        void StubTables(string acpiTable, string spttTable, string biosSettingTable);
    }

    /// <summary>
    /// Three access styles, each with read, read-modify-write and write: memory-mapped by address,
    /// an index port paired with a data port, and a single data port; every call carries an
    /// explicit DataWidth.
    /// </summary>
    public interface IChipsetIoControl
    {
        void MemoryMappedIoRead(uint Address, uint DataWidth, out uint Value);
        /// <summary>
        /// Read-modify-write variants take an AND mask and an OR mask in place of a value.
        /// </summary>
        void MemoryMappedIoReadModifyWrite(uint Address, uint AndMask, uint OrMask, uint DataWidth);
        void MemoryMappedIoWrite(uint Address, uint Value, uint DataWidth);
        void PortIndexIoRead(uint IndexPort, uint IndexValue, uint DataPort, uint DataWidth, out uint Value);
        void PortIndexIoReadModifyWrite(uint IndexPort, uint IndexValue, uint DataPort, uint AndMask, uint OrMask, uint DataWidth);
        void PortIndexIoWrite(uint IndexPort, uint IndexValue, uint DataPort, uint Value, uint DataWidth);
        void PortIoRead(uint DataPort, uint DataWidth, out uint Value);
        void PortIoReadModifyWrite(uint DataPort, uint AndMask, uint OrMask, uint DataWidth);
        void PortIoWrite(uint DataPort, uint Value, uint DataWidth);

        /// <summary>
        /// MCHBAR access goes through the MchBarOffset enum rather than a raw address, and the read
        /// returns its value instead of using an out parameter as the other reads do.
        /// </summary>
        uint ReadMchbarOffset(MchBarOffset offset, UInt32 DataWidth);
        void WriteMchbarOffset(MchBarOffset offset, UInt32 Value, UInt32 DataWidth);

    }

    /// <summary>
    /// Timeout and reload parameters are named in milliseconds, except RequestBiosToOsWdt, whose
    /// parameter name is in seconds; status queries report flags as Int32.
    /// </summary>
    public interface IChipsetWdtControl
    {
        void ClaimWdtControl();
        void RequestBiosToOsWdt(UInt32 TimeRequestInSeconds);
        void WdtGetBiosToOsSupport(out Int32 BiosToOsSupport);
        void WdtGetTimeOutCapabilities(out UInt32 MinTimeOutInMs, out UInt32 MaxTimeOutInMs, out UInt32 TimeOutResolution);
        void WdtIsPresent(out Int32 IsPresent);
        void WdtIsRunning(out Int32 IsRunning, out UInt32 TimeOutMs, out UInt32 ReloadTimeInMs);
        void WdtPing();
        void WdtStart(UInt32 TimeOutInMs, UInt32 ReloadPeriodInMs);
        void WdtStop();
        /// <summary>
        /// ClearState is an input passed alongside the output flag.
        /// </summary>
        void WdtTimeoutOccurred(out Int32 WDTTimeout, Int32 ClearState);
    }


    /// <summary>
    /// EnabledMonitors and StartMonitor both use CpuMonEnum, whose power-of-two members let several
    /// monitors be expressed in one value.
    /// </summary>
    public interface ICpuPerfMonitor
    {
        uint ActiveCoreCount { get; }
        uint ActiveLogicalProcCount { get; }
        CpuMonEnum EnabledMonitors { get; }
        float ThrottlePercent { get; }
        ulong TurboBoostFrequency { get; }

        /// <summary>
        /// ReadCpuThermals returns an untyped Array, the only reading here not exposed as a typed
        /// property.
        /// </summary>
        Array ReadCpuThermals();
        void StartMonitor(CpuMonEnum cpuMonType);
        void StopMonitor();
        ulong GraphicsFrequency { get; }
    }

    /// <summary>
    /// Values are looked up in two levels: GetSettingEntry reports a valueEntryCount for a setting,
    /// and GetValueEntry takes that setting index plus a byte value index to yield an address
    /// offset with AND and OR masks. The hardware-controlled-mode pair mirrors this without a
    /// setting index.
    /// </summary>
    public interface IGpioVoltageDevice
    {
        byte DevicePrecision { get; }
        ushort SettingEntryCount { get; }
        int SupportsHardwareControlledMode { get; }
        byte VoltageOverrideInfo { get; }
        /// <summary>
        /// These fields parallel IChipsetIoControl's address, index-port and width parameters,
        /// though dataWidth is a byte here and a uint there.
        /// </summary>
        void GetGpioVoltageData(out UInt32 BaseAddress, out byte IoType, out Boolean UseIndexPort, out UInt32 IndexPort, out byte dataWidth);
        void GetHwControlledModeSettingEntry(out Single Value, out UInt16 valueEntryCount);
        void GetHwControlledModeValueEntry(ushort Index, out uint offset, out uint dataAndMask, out uint dataOrMask);
        void GetSettingEntry(ushort Index, out Single Value, out UInt16 valueEntryCount);
        void GetValueEntry(ushort SettingIndex, byte ValueIndex, out uint addressOffset, out uint dataAndMask, out uint dataOrMask);
    }

    /// <summary>
    /// Each fan getter returns a PWM and tach assignment pair; GetPwmInfo and GetTempUsage instead
    /// take an index and report an Int32 enabled flag.
    /// </summary>
    public interface IHecetaThermalDevice
    {
        void GetCpuFanData(out byte PwmAssignment, out byte TachAssignment);
        void GetFanTachUsage(Byte TachIndex, out Byte FanTachUsage);
        void GetFrontChassisFanData(out byte PwmAssignment, out byte TachAssignment);
        void GetMemoryFanData(out byte PwmAssignment, out byte TachAssignment);
        void GetPwmInfo(Byte PwmIndex, out Int32 Enabled, out Array FanUsages);
        void GetRearChassisFanData(out byte PwmAssignment, out byte TachAssignment);
        void GetSmbusAddress(out byte SmbusAddress);
        void GetTControlTemp(out float TControlTemp);
        void GetTempUsage(Byte ZoneIndex, out Int32 Enabled, out byte TempUsage);
        void GetVoltageRegulatorFanData(out byte PwmAssignment, out byte TachAssignment);
    }

    public interface ISmbusClockDevice
    {
        byte BlockByteCount { get; }
        byte DevicePrecision { get; }
        float PciClockRatio { get; }
        bool PciDerivedClock { get; }
        ushort SettingsEntryCount { get; }
        byte SmbusAddress { get; }
        void GetAutoModeInfo(out Single SettingValue, out Array IndexBytes, out Array AndMask, out Array OrMask);
        void GetAutoModeInfoEx(out Single SettingValue, out Array IndexBytes, out Array AndMask, out Array OrMask, out Array IgnoreOnRead);
        void GetInitByteCountData(out byte Location, out byte AndMask, out byte OrMask);
        /// <summary>
        /// Beside DataValueEntryCount come three arrays of block byte indexes, AND masks and OR
        /// masks, the same triple ISmbusControl.BlockReadModifyWrite accepts; the Ex variant adds
        /// an IgnoreOnRead array.
        /// </summary>
        void GetSettingEntry(ushort Index, out Single Value, out UInt16 DataValueEntryCount, out Array BlockByteIndex, out Array dataAndMask, out Array dataOrMask);
        void GetSettingEntryEx(ushort Index, out Single Value, out UInt16 DataValueEntryCount, out Array BlockByteIndex, out Array dataAndMask, out Array dataOrMask, out Array IgnoreOnRead);
    }

    /// <summary>
    /// Reads return through out parameters, and writes exist only as read-modify-write with AND and
    /// OR masks, in byte, word and block widths.
    /// </summary>
    public interface ISmbusControl
    {
        /// <summary>
        /// The byte count is reported separately from the Values array.
        /// </summary>
        void BlockRead(byte SmbusAddress, byte SmbusCommand, out byte ByteCount, out Array Values);
        void BlockReadModifyWrite(byte SmbusAddress, byte SmbusCommand, Array BufferIndex, Array AndMask, Array OrMask);
        void ByteRead(byte SmbusAddress, byte SmbusCommand, out byte Value);
        void ByteReadModifyWrite(byte SmbusAddress, byte SmbusCommand, byte AndMask, byte OrMask);
        void WordRead(byte SmbusAddress, byte SmbusCommand, out ushort Value);
        void WordReadModifyWrite(byte SmbusAddress, byte SmbusCommand, ushort AndMask, ushort OrMask);
    }

    /// <summary>
    /// Byte and Word getters differ only in name, with ValueWidthEnumeration exposed beside them;
    /// count and index are 32-bit here, unlike the ushort counts of the other device interfaces.
    /// Only the hardware-controlled-mode and Ex getters return IgnoreOnRead.
    /// </summary>
    public interface ISmbusVoltageDevice
    {
        byte DevicePrecision { get; }
        uint SettingsEntryCount { get; }
        byte SmbusAddress { get; }
        int SupportsHardwareControlledMode { get; }
        byte ValueWidthEnumeration { get; }
        void GetByteHwControlledModeEntry(out Single Value, out Array SmbusCmd, out Array dataAndMask, out Array dataOrMask, out Array IgnoreOnRead);
        void GetByteSettingEntry(UInt32 Index, out Single Value, out Array SmbusCmd, out Array dataAndMask, out Array dataOrMask);
        void GetByteSettingEntryEx(UInt32 Index, out Single Value, out Array SmbusCmd, out Array dataAndMask, out Array dataOrMask, out Array IgnoreOnRead);
        void GetWordHwControlledModeEntry(out Single Value, out Array SmbusCmd, out Array dataAndMask, out Array dataOrMask, out Array IgnoreOnRead);
        void GetWordSettingEntry(UInt32 Index, out Single Value, out Array SmbusCmd, out Array dataAndMask, out Array dataOrMask);
        void GetWordSettingEntryEx(UInt32 Index, out Single Value, out Array SmbusCmd, out Array dataAndMask, out Array dataOrMask, out Array IgnoreOnRead);
    }
}
