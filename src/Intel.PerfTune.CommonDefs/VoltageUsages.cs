namespace Intel.PerfTune.CommonDefs
{
    /// <summary>
    /// Several members are aliases sharing a value, such as Vcc and Voltage_3P3 both being 6. A
    /// switch cannot list both names, and ToString may return either one.
    /// </summary>
    public enum VoltageUsages : byte
    {
        Voltage_UNKNOWN_OTHER = 0,

        /* Per PSU Table 72 PSID PS Information Table in the 
         * Power Supply Design Guidelines for 2 kW to 2.4 kW Servers (12 VIN) 
         * v09 05042010 */
        Voltage_12 = 1,
        Voltage_NEG_12 = 2,
        Voltage_5 = 3,
        Voltage_5_BACKUP = 4,
        Voltage_NEG_5 = 5,
        Voltage_3P3 = 6,
        Voltage_2P5 = 7,
        Voltage_1P5 = 8,

        /* Per 2U W2600CR2S Technical Product Specification Intel Order Number 
         * E47905-001 */
        Voltage_CPU1_VCCP = 9,
        Voltage_CPU2_VCCP = 10,
        Voltage_CPU3_VCCP = 11,
        Voltage_CPU4_VCCP = 12,
        Voltage_PSU_INPUT = 13,
        Voltage_MCH_VCC = 14,
        Voltage_3P3_STANDBY = 15,   // in QST last item contact
        /// <summary>
        /// This equals Voltage_3P3_STANDBY (15). Values 16 to 20 have no member, so a cast from
        /// those numbers yields an unnamed value.
        /// </summary>
        Reserved_Voltage_QST_LAST = 15,

        Voltage_UNCORE = 21,
        Voltage_MEMORY = 22,
        Voltage_IOH_VCC = 23,   // Server Processor (Nehalem-EP) Power Supplies
        Voltage_PCH_VCC = 24,   // Desktop Ivy Bridge Power Supplies, visible currently in EFI only

        /// <summary>
        /// This is one past Voltage_PCH_VCC (24). Max aliases it, so adding a usage above 24 means
        /// moving both.
        /// </summary>
        Reserved_Voltage_LAST = 25,

        // the power supply lines, as listed above
        PowerDefaultLine1 = Voltage_12,
        PowerDefaultLine2 = Voltage_NEG_12,
        PowerDefaultLine3 = Voltage_5,
        PowerDefaultLine4 = Voltage_5_BACKUP,
        PowerDefaultLine5 = Voltage_NEG_5,
        PowerDefaultLine6 = Voltage_3P3,
        PowerDefaultLine7 = Voltage_2P5,
        PowerDefaultLine8 = Voltage_1P5,
        PowerDefaultLine9 = Voltage_CPU1_VCCP,
        PowerDefaultLine10 = Voltage_CPU2_VCCP,
        PowerDefaultLine11 = Voltage_CPU3_VCCP,
        PowerDefaultLine12 = Voltage_CPU4_VCCP,
        Vcc = Voltage_3P3,
        Vccp = Voltage_CPU1_VCCP,
        /// <summary>
        /// This aliases Voltage_UNCORE (21), which lies above Reserved_Voltage_QST_LAST.
        /// </summary>
        Vccsa = Voltage_UNCORE,
        Vsus = Voltage_3P3_STANDBY,
        Max = Reserved_Voltage_LAST
    }
}
