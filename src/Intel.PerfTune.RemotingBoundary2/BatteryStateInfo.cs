using System;

namespace Intel.PerfTune.RemotingBoundary2
{
    /// <summary>
    /// The battery charge state: a level (High, Low or Critical), possibly with Charging.
    /// </summary>
    [Flags]
    public enum BatteryStateInfo
    {
        NoBattery = 0,
        High = 1,
        Low = 2,
        Critical = 4,
        Charging = 8,
        NoSystemBattery = 128,
        /// <summary>
        /// 255 has every listed bit set, so HasFlag is true for any member; test for it by
        /// equality.
        /// </summary>
        BS_Unknown = 255,

        /// <summary>
        /// Aliases share their values, so ToString may print either name.
        /// </summary>
        BS_BatteryOK = High,
        BS_Low = Low,
        BS_Critical = Critical,
        BS_Charging = Charging,
        BS_NotPresent = NoSystemBattery,
    }
}
