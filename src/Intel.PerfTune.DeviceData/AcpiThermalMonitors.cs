/*
 * Turns raw readings from the ACPI thermal source into typed monitor values: one class yields
 * ushort values and the other float values. Each class accepts only the ItemId ranges it knows and
 * throws for any other. Both leave range, normal band and threshold handling to the
 * AcpiThermalDataMonitor base, and rebuild themselves in Clone from those same base properties.
 */
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Instrumentation;

namespace Intel.PerfTune.DeviceData
{
    internal class AcpiThermalIntegerMonitor : AcpiThermalDataMonitor<ushort>
    {
        #region Constructors
        public AcpiThermalIntegerMonitor(ItemId item_id, ushort range_min, ushort range_max)
            : base(item_id, range_min, range_max)
        {
        }
        public AcpiThermalIntegerMonitor(ItemId item_id, ushort range_min, ushort range_max, 
                                    ushort normal_min, ushort normal_max, ushort warning_danger_low, ushort warning_danger_high)
            : base(item_id, range_min, range_max, normal_min, normal_max, warning_danger_low, warning_danger_high)
        {
        }
        #endregion

        #region AcpiThermalDataMonitor<ushort> overrides

        /// <summary>
        /// The ItemId check compares underlying enum values, so it admits every member valued from
        /// ACPI_Thermal_MonitorType_Integer through ACPI_Thermal_Battery_Device_Id; renumbering the
        /// enum changes what is accepted.
        /// </summary>
        public override ushort GetValueFromData(object hardwareData)
        {
            ushort value = 0;

            if ((IdOfItem >= ItemId.ACPI_Thermal_MonitorType_Integer) && (IdOfItem <= ItemId.ACPI_Thermal_Battery_Device_Id))
            {
                // hardwareData must be a boxed uint, because unboxing to any other type throws
                // InvalidCastException. Convert.ToUInt16 then throws OverflowException above
                // 65535, so 300u gives 300 while 70000u throws.
                value = System.Convert.ToUInt16((uint)hardwareData);
            }
            else
            {
                throw new System.Exception("Unhandled ItemId: " + IdOfItem.ToString());
            }
            return value;
        }

        /// <summary>
        /// The copy is built with the seven-argument constructor, so it carries the same id, full
        /// range, normal band and warning thresholds as this monitor.
        /// </summary>
        public override object Clone()
        {
            return (new AcpiThermalIntegerMonitor(IdOfItem, Minimum, Maximum, NormalMin, NormalMax,
                                                        LowWarningThreshold, HighWarningThreshold));
        }

        #endregion AcpiThermalDataMonitor<ushort> overrides

    }// end class AcpiThermalIntegerMonitor : AcpiThermalDataMonitor<ushort>

    internal class AcpiThermalFloatMonitor : AcpiThermalDataMonitor<float>
    {
        #region Constructors
        public AcpiThermalFloatMonitor(ItemId item_id, float range_min, float range_max)
            : base(item_id, range_min, range_max)
        {
        }
        public AcpiThermalFloatMonitor(ItemId item_id, float range_min, float range_max, 
                                        float normal_min, float normal_max, float warning_danger_low, float warning_danger_high)
            : base(item_id, range_min, range_max, normal_min, normal_max, warning_danger_low, warning_danger_high)
        {
        }
        #endregion

        #region AcpiThermalDataMonitor<float> overrides

        public override float GetValueFromData(object hardwareData)
        {
            float value;

            // Two separate ItemId bands are accepted, each compared by underlying enum value; ids
            // whose values fall between the two bands reach the exception.
            if (((IdOfItem >= ItemId.ACPI_Thermal_CPU_Temperature_Monitor) && (IdOfItem <= ItemId.ACPI_Thermal_Platform_LowLimit_Temperature))
                ||
                 ((IdOfItem >= ItemId.ACPI_Thermal_CPU_Voltage_Monitor) && (IdOfItem <= ItemId.ACPI_Thermal_Battery_Discharging_Ampere_Rate))
               )
            {
                // This is an unboxing cast, so the data must be a boxed float exactly; a boxed
                // double or int throws InvalidCastException rather than being converted.
                value = (float)hardwareData;
            }
            else
            {
                throw new System.Exception("Unhandled ItemId: " + IdOfItem.ToString());
            }

            return value;
        }

        public override object Clone()
        {
            return (new AcpiThermalFloatMonitor(IdOfItem, Minimum, Maximum, NormalMin, NormalMax,
                                                        LowWarningThreshold, HighWarningThreshold));
        }

        #endregion AcpiThermalDataMonitor<float> overrides

    }// end class AcpiThermalFloatMonitor : AcpiThermalDataMonitor<float>
}// end namespace Intel.PerfTune.DeviceData
