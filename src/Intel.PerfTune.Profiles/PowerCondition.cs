/*
 * Defines named boolean power conditions, each computing its value from the PowerMode or
 * BatteryState that the base class caches and refreshes on power notifications. Every constructor
 * seeds Value from the current state, so the first notification is compared against the real
 * starting value rather than the default false. The battery-level conditions clear the Charging
 * bit before comparing, and every battery condition reports false when there is no battery.
 */
using Intel.PerfTune.RemotingBoundary2;

namespace Intel.PerfTune.Profiles
{
    /// <summary>
    /// Description of ACPower condition
    /// </summary>
    [ProfileCondition("ACPower")]
    public sealed class ACPowerCondition: BoolPowerConditionBase
    {
        public ACPowerCondition()
        {
            // The base constructor has already loaded PowerMode, so this virtual call sees real
            // data.
            Value = GetCurrentValue();
        }

        protected override bool GetCurrentValue()
        {
            // Any PowerMode other than Ac makes this false.
            return (PowerMode == PowerModeInfo.Ac);
        }
    }

    /// <summary>
    /// Description of DCPower condition
    /// </summary>
    [ProfileCondition("DCPower")]
    public sealed class DCPowerCondition: BoolPowerConditionBase
    {
        public DCPowerCondition()
        {
            Value = GetCurrentValue();
        }

        protected override bool GetCurrentValue()
        {
            // Only the Battery mode counts, so AC and DC can both be false if the mode is neither.
            return (PowerMode == PowerModeInfo.Battery);
        }
    }

    /// <summary>
    /// Description of BatteryLevelHigh condition
    /// </summary>
    [ProfileCondition("BatteryLevelHigh")]
    public sealed class BatteryLevelHighCondition: BoolPowerConditionBase
    {
        public BatteryLevelHighCondition()
        {
            Value = GetCurrentValue();
        }

        protected override bool GetCurrentValue()
        {
            // For example, a state of High combined with Charging leaves High after the mask, so
            // the result is true. NoBattery is rejected before any masking.
            return ((BatteryState != BatteryStateInfo.NoBattery) && (((int)BatteryState & ~(int)BatteryStateInfo.Charging) == (int)BatteryStateInfo.High));
        }
    }

    /// <summary>
    /// Description of BatteryLevelLow condition
    /// </summary>
    [ProfileCondition("BatteryLevelLow")]
    public sealed class BatteryLevelLowCondition: BoolPowerConditionBase
    {
        public BatteryLevelLowCondition()
        {
            Value = GetCurrentValue();
        }

        protected override bool GetCurrentValue()
        {
            // This uses the same masking as the high check, so a low battery that is charging
            // still reports true.
            return ((BatteryState != BatteryStateInfo.NoBattery) &&
                    (((int)BatteryState & ~(int)BatteryStateInfo.Charging) == (int)BatteryStateInfo.Low));
        }
    }

    /// <summary>
    /// Description of BatteryLevelCritical condition
    /// </summary>
    [ProfileCondition("BatteryLevelCritical")]
    public sealed class BatteryLevelCriticalCondition: BoolPowerConditionBase
    {
        public BatteryLevelCriticalCondition()
        {
            Value = GetCurrentValue();
        }

        protected override bool GetCurrentValue()
        {
            // Critical is compared after the Charging bit is cleared, exactly like the other level
            // checks.
            return ((BatteryState != BatteryStateInfo.NoBattery) &&
                    (((int)BatteryState & ~(int)BatteryStateInfo.Charging) == (int)BatteryStateInfo.Critical));
        }
    }

    /// <summary>
    /// Description of BatteryCharging condition
    /// </summary>
    [ProfileCondition("BatteryCharging")]
    public sealed class BatteryChargingCondition: BoolPowerConditionBase
    {
        public BatteryChargingCondition()
        {
            Value = GetCurrentValue();
        }

        protected override bool GetCurrentValue()
        {
            // Charging is tested as a single bit, regardless of level, so any level combined with
            // Charging gives true.
            return ((BatteryState != BatteryStateInfo.NoBattery) &&
                    (((int)BatteryState & (int)BatteryStateInfo.Charging) != 0));
        }
    }

    /// <summary>
    /// Description of BatteryPresent condition
    /// </summary>
    [ProfileCondition("BatteryPresent")]
    public sealed class BatteryPresentCondition: BoolPowerConditionBase
    {
        public BatteryPresentCondition()
        {
            Value = GetCurrentValue();
        }

        protected override bool GetCurrentValue()
        {
            // Both NoBattery and NoSystemBattery count as absent. Every other state, charging or
            // not, counts as present.
            return ((BatteryState != BatteryStateInfo.NoBattery) &&
                    (BatteryState != BatteryStateInfo.NoSystemBattery));
        }
    }
}
