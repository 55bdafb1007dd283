using Intel.GenericParameters.Input;
using Intel.GenericParameters.ReadOnly;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Intel.PerfTune.CommonDefs
{
    /// <summary>
    /// The first thirteen names take the values 0 to 12 in order. Every name after CPU_IO is an
    /// alias for one of those values and adds no new voltage. Aliases of the same value cannot
    /// appear as separate switch cases, and turning such a value into text may give any of its
    /// names.
    /// </summary>
    public enum ConfigurableVoltages : byte
    {
        CPU = 0,
        DYNAMIC_CPU_VOLTAGE_OFFSET,
        FSB,
        Memory,
        MCH,
        ICH,
        IOH,
        UNCORE,
        QPI,
        PCH,
        TURBO_MAX,
        CPU_PLL,
        CPU_IO,

        CpuVoltage = CPU,
        CpuVoltageOffset = DYNAMIC_CPU_VOLTAGE_OFFSET,
        /// <summary>
        /// This and CpuVoltageOffset both equal 1.
        /// </summary>
        OffsetVccIA = DYNAMIC_CPU_VOLTAGE_OFFSET,
        MemoryFrequencyVoltageOffset = Memory,
        /// <summary>
        /// Equals MCH, 4.
        /// </summary>
        GraphicsTurbo = MCH,            // graphics voltage of the (G)MCH
        UncoreVoltage = UNCORE,
        /// <summary>
        /// UncoreVoltage and UncoreVoltageOffset both equal UNCORE, 7, so the value alone cannot
        /// tell an offset from an absolute uncore setting.
        /// </summary>
        UncoreVoltageOffset = UNCORE,
        /// <summary>
        /// Equals QPI, 8.
        /// </summary>
        VCCIN = QPI,
        Central = TURBO_MAX,            // PCU max core voltage
        /// <summary>
        /// Central and LoadLineCorrectedVoltage both equal TURBO_MAX, 10.
        /// </summary>
        LoadLineCorrectedVoltage = TURBO_MAX,
        /// <summary>
        /// Equals CPU_IO, 12.
        /// </summary>
        ContextTurbo = CPU_IO
    };

    /// <summary>
    /// Definition of all fan attached indexes.
    /// </summary>
    public enum FanUsages : byte
    {
        Fan_UNKNOWN_OTHER = 0,  // Reserved. 
        Fan_CPU = 1,    // For CPU fans
        Fan_CPU_SYS = 2,
        Fan_MCH = 3,
        Fan_VR = 4,     // For VR (Voltage Regulator) fans
        Fan_CHASSIS = 5,
        Fan_CHASSIS_INLET = 6,
        Fan_CHASSIS_OUTLET = 7,
        Fan_PSU = 8,
        Fan_PSU_INLET = 9,
        Fan_PSU_OUTLET = 10,
        Fan_HARD_DRIVE = 11, // hard drive cage fan
        Fan_GPU = 12,   // For GPU (Graphics Processor Unit) fans
        Fan_AUX = 13,
        /// <summary>
        /// This shares 13 with Fan_AUX, so Fan_AUX is the last named usage.
        /// </summary>
        Reserved_Fan_QST_LAST = 13, // Reserved
        /// <summary>
        /// Values 14 to 24 have no name. Casting them from a byte still succeeds, but
        /// Enum.IsDefined returns false for them.
        /// </summary>
        Reserved_Fan_LAST = 25,

        Unknown = Fan_UNKNOWN_OTHER,
        /// <summary>
        /// A bounds check against MaximumValue accepts 0 to 13 and rejects everything up to
        /// Reserved_Fan_LAST.
        /// </summary>
        MaximumValue = Reserved_Fan_QST_LAST,
    };

    /// <summary>
    /// Each base value is a separate bit, so errors combine; for example, ErrorSending | NotReady
    /// is 0x11. All eight bits of the byte are used, so another flag would need a wider type.
    /// </summary>
    [Flags]
    public enum ErrorTypes : byte
    {
        /// <summary>
        /// Zero is not a flag: HasFlag(NoError) is true for every value, so test for success by
        /// comparing with NoError.
        /// </summary>
        NoError            = 0x00,
        ErrorSending       = 0x01,
        ErrorResponse      = 0x02,
        ErrorUnexpected    = 0x04,
        HardwareException  = 0x08,  // the hardware access call failed
        NotReady           = 0x10,  // the device was not ready for the command
        RegisterConfirmFailed = 0x20,  // the hardware returned data that does not match
        ErrorTypeValueTypeIsNull = 0x40,
        ErrorTypeValueFalse = 0x80,

        // no error
        NO_ERROR = NoError,
        NONE = NoError,
        None = NoError,
        OK = NoError,
        Success = NoError,
        ERROR_NONE = NoError,
        NoException = NoError,

        /// <summary>
        /// All these names share the 0x04 bit, so a handler cannot tell them apart.
        /// </summary>
        UnexpectedError = ErrorUnexpected,
        ERROR_TYPE_UNEXPECTED = ErrorUnexpected,
        GeneralException = ErrorUnexpected,
        General_Exception = ErrorUnexpected,
        HardwareSoftware = ErrorUnexpected,
        HwOtherError = ErrorUnexpected,
        Exception = ErrorUnexpected,
        Error = ErrorUnexpected,
        UNSPECIFIED_IMPLEMENTATION_ERROR = ErrorUnexpected,

        /// <summary>
        /// These names share the 0x08 bit with HardwareException.
        /// </summary>
        UnableToExecute = HardwareException,
        HardwareBadIo = HardwareException,
        ERROR_TYPE_RESOURCE_NOT_AVAILABLE = HardwareException,

        DeviceNotReady = NotReady,
        HwDeviceNotReady = NotReady,
        ERROR_TYPE_DEVICE_NOT_READY = NotReady,
        DeviceBusy = NotReady,
        /// <summary>
        /// HardwareBadParam carries the NotReady bit, 0x10, not HardwareException.
        /// </summary>
        HardwareBadParam = NotReady,

        HardwareLogic = RegisterConfirmFailed,

        /// <summary>
        /// Value 0x02, the same as ErrorResponse.
        /// </summary>
        BadValueToDeviceMessage = ErrorResponse
    }

    /// <summary>
    /// The command arrives as object, so handlers must cast it to the type they expect.
    /// </summary>
    public delegate void ExceptionHandler(Exception e, object vdCmd);

    //Interface to represent an on board temperature setting that is initialized  
    public interface IInitializedAllOnTempSetting : IInitializedContinuousSetting<float>
    {
        //TempUsage represent the temperature sensor whitch is used like the current temperature of the setting
        byte TempUsage { get; }
    }

    /// <summary>
    /// The non-generic interface exposes the bounds as IComparable, so code can handle settings of
    /// any value type. The generic interface hides them with typed members, so an implementation
    /// has to supply both.
    /// </summary>
    public interface IInitializedContinuousSetting : IInitializedSetting, IParameterInput, ICloneable 
    {
        //The minimum value of the setting
        System.IComparable Minimum { get;}

        //The maximum value of the setting
        System.IComparable Maximum { get;}
    }

    //Interface to represent a setting that is initialized with continuous values 
    public interface IInitializedContinuousSetting<T> : IInitializedSetting<T>, IParameterInputContinuousNumeric<T>, IInitializedContinuousSetting where T : System.IComparable
    {
        //The minimum value of the setting
        new T Minimum { get; }

        //The maximum value of the setting
        new T Maximum { get; }
    }

    //Interface to represent a setting that is initialized with discrete supported values 
    public interface IInitializedDiscreteSetting : IInitializedSetting, IParameterInput, ICloneable 
    {
        /// <summary>
        /// The generic interface redeclares this list with typed values, so implementations supply
        /// both lists.
        /// </summary>
        ReadOnlyCollection<System.IComparable> SupportedValues { get; }

        /// <summary>
        /// Add values union with the supported values of the setting.
        /// Note: the setting allow duplicate values, it will not validate if the values is already supported prior to adding it.
        /// </summary>
        /// <param name="values"></param>
        void  UnionSupportedValues(ReadOnlyCollection<System.IComparable> values);
        
    }

    //Interface to represent a setting that is initialized with discrete supported values 
    public interface IInitializedDiscreteSetting<T> : IInitializedSetting<T>, IParameterInputDiscrete<T>, IInitializedDiscreteSetting where T : System.IComparable
    {
        /// <summary>
        /// This hides the IComparable list of the non-generic interface, so both must be
        /// implemented.
        /// </summary>
        new ReadOnlyCollection<T> SupportedValues { get; }

    }

    //Interface to represent a fan setting that is initialized with continuous values 
    public interface IInitializedFanControllerConfigSetting : IInitializedContinuousSetting<float>
    {
        //An array containing the fan usages that the setting effect
        byte[] FanUsages { get; }
    }

    //Interface to represent AUTO hecata fan controller setting that is initialized with all continuous values 
    public interface IInitializedHecetaAutoFanControllerConfigSetting : IInitializedFanControllerConfigSetting, IInitializedContinuousSetting<float>
    {
        //An array containing the temperature sensors usages whitch effect the setting
        byte[] TempUsages { get; }
    }

    //Interface to represent QST AUTO fan controller setting that is initialized with all continuous    
    public interface IInitializedQstAutoFanControllerConfigSetting : IInitializedFanControllerConfigSetting, IInitializedContinuousSetting<float>
    {

        //temperature Weights corresponding to the temp senseros whitch are effect the setting
        IDictionary<byte, byte> TempUsageToWeights { get; }

        //true if the weights are modifiable by the user
        bool ModifiableWeights { get; }
    }

    //Interface to represent hecata fan duty cycle off setting
    public interface IInitializedHecetaDutyCycleOffSetting : IInitializedDiscreteSetting<bool>
    {
        //An array containing the temp sensor usages corresponding to the transfer functions that can be set to duty cycle off
        byte[] TempUsages { get; }

        //An array containing the fan usages that the setting effect
        byte[] FanUsages { get; }
    }

    //Interface to represent hecata min temp setting
    public interface IInitializedHecetaMinTempSetting : IInitializedContinuousSetting<float>
    {
        //The temp sesnor whitch is effected from the setting (only one temp)
        byte TempUsage { get; }
    }

    //Interface to represent Hecata temperature range setting with discrete values
    public interface IInitializedHecetaTempRangeSetting : IInitializedDiscreteSetting<float>
    {
        //The temp sesnor whitch is effected from the setting (only one temp)
        byte TempUsage { get; }
    }

    /// <summary>
    /// Interface to represent a setting that it's mode can change between:
    /// Software controlled mode - (auto/user defined )
    /// Hardware controlled mode - (auto/user defined(disabled) )
    /// Software controlled mode can be lock to prevent the user to set custom value, but can still be on auto(SW controlled auto).
    /// </summary>
    public interface IInitializedSetting : IParameterInput, ICloneable
    {
        /// <summary>
        /// Indicate if reboot will be required if the value will change or the mode will be switch to hardware controlled mode
        /// </summary>
        Boolean IsRebootRequired { get; }

        /// <summary>
        /// Return the current setting mode.
        /// </summary>
        SettingModes Mode { get; }

        /// <summary>
        /// Return the setting value controlled initially by the bios
        /// </summary>
        IComparable SystemDefaultValue { get; set; }

        /// <summary>
        /// The value that the system try to recover to when the mode switch to auto(SW controlled or hardware controlled) 
        /// value on boot will be reset if we reset the system.
        /// </summary>
        IComparable ValueOnBoot { get; set; }

        /// <summary>
        /// the value that will be controlled by the hardware auto mode
        /// </summary>
        IComparable HardwareControlledModeValue { get; set; }

        //means its a starting value whitch will switch to hardware controlled mode on boot - and then- if there is no reboot - to the current value
        Boolean HardwareControlledModeRequiresReboot { get; }

        /// <summary>
        /// The precision of the setting value, the value can have up to 'Precision' digit after the point 
        /// or storing value in ten^Precision multiple ranges.
        /// For example - precision 2 giving the values ranges between 0.01 and 655.36 - precition 3 giving the ranges 0.001 and 65.536.
        /// </summary>
        UInt16 Precision { get; }

        /// <summary>
        /// Apply the changes to the micorC Memory
        /// </summary>
        Boolean ApplySupported { get; set; }

        /// <summary>
        /// Apply the changes to the EEPROM - to be saved after reboot.
        /// </summary>
        Boolean CommitSupported { get; set; }
    }

    //Interface to represent a monitor setting that is initialized with continuous values 
    public interface IMonitor : IInitializedContinuousSetting
    {
        //The low warning threshold of the monitor
        System.IComparable LowWarningThreshold { get; }

        //The normal min thershold of the sensor
        System.IComparable NormalMin { get; }

        //The normal max thershold of the sensor
        System.IComparable NormalMax { get; }

        //The high warning threshold of the monitor
        System.IComparable HighWarningThreshold { get; }

    }
    //Interface to represent a monitor setting that is initialized with continuous values 
    public interface IMonitor<T> : IInitializedContinuousSetting<T>, IMonitor where T : System.IComparable
    {
        //The low warning threshold of the monitor
        T LowWarningThreshold { get; }

        //The normal min thershold of the sensor
        T NormalMin { get; }

        //The normal max thershold of the sensor
        T NormalMax { get; }

        //The high warning threshold of the monitor
        T HighWarningThreshold { get; }

    }
}
