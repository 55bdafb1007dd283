namespace Intel.PerfTune.CommonDefs
{
    /// <summary>
    /// The backing type is byte, so every value must stay at 255 or below. Each kind owns a block:
    /// temperature 0 to 50, fan 51 to 76, voltage 77 to 102, then Custom at 103. The block a value
    /// belongs to is found by comparing it with the Reserved_*_LAST bounds.
    /// </summary>
    public enum MeterTypes : byte
    {
        ///////////////////////////////////////////////////////////////////
        // Temperature: Bit 7 = 0 indicates bit 6 is a temperature sensor
        // to support 8 bit to 255, but HSL is limited to HECETA_SENSOR_TEMP_MAX
        // that is defined in ModBusParameters and is formulated by the 
        // following formula. 
        // HECETA_SENSOR_TEMP_MAX = NUM_HECETA_SENSOR_FAN_OUT
        //                         *(2^HECETA_SENSOR_FAN_OUT_TO_TEMP_BITSHIFT)
        // However, we could use the extra bits 0x78 of QST Last
        // Item Contact and 0x7C of Item Contact for customized
        // temperature names. But, we need to rework CPServCfg AND HSL
        // for such an endevour
     
        //Temperature Sensor Identification 
        Temp_UNKNOWN_OTHER = 0,             //0 - All-On Temp

        Temp_CPU_CORE = 1,                  //0 = UNKNOWN 1 - All-On Temp
        Temp_CPU_DIE = 2,
        Temp_ICH = 3,
        Temp_MCH = 4,
        Temp_VR = 5,
        Temp_MEM = 6,
        Temp_MOBO_AMBIENT = 7,  // TEMP_MOBO_AMBIENT_ALLON
        Temp_SYS_AMBIENT = 8,   // TEMP_SYS_AMBIENT_ALLON
        Temp_CPU_INLET = 9,     //Fan Duty Cycle
        Temp_SYS_INLET = 10,    //Fan Duty Cycle
        Temp_SYS_OUTLET = 11,   //Fan Duty Cycle3
        Temp_PSU = 12,
        Temp_PSU_INLET = 13,    //Fan Duty Cycle
        Temp_PSU_OUTLET = 14,   //Fan Duty Cycle
        Temp_HARD_DRIVE = 15,   //Fan Duty Cycle
        Temp_GPU = 16,

        // only QST/LOG have support here
        Reserved_Temp_QST_LAST = 16,    

        /// <summary>
        /// Values 17 to 34 lie above Reserved_Temp_QST_LAST and below Reserved_Temp_LAST, and 35 to
        /// 49 are unassigned.
        /// </summary>
        Temp_SKIN = 17, //Added to support EC sensor enabling on mobile node
        Temp_OPTICAL_DISKDRIVE = 18,
        Temp_PCMCIA_SLOT = 19,
        Temp_PCH = 20,
        Temp_BATTERY = 21,
        Temp_CPU_CORE2 = 22,
        Temp_CPU_CORE3 = 23,
        Temp_CPU_CORE4 = 24,
        Temp_MEM2 = 25,
        Temp_MEM3 = 26,
        Temp_MEM4 = 27,
        Temp_MEM5 = 28,
        Temp_MEM6 = 29,
        Temp_MEM7 = 30,
        Temp_MEM8 = 31,
        Temp_SYS_AMBIENT2 = 32,
        Temp_SYS_AMBIENT3 = 33,
        Temp_SYS_AMBIENT4 = 34,

        // only HSL/LOG have support here
        Reserved_Temp_LAST = 50,    
        ////////////////////////////////////////////////////////////////////

        //////////////// start at TEMPERATURE_SENSOR_END
        //Fan Speed Sensor Identification 
        Fan_UNKNOWN_OTHER = 51,
        /// <summary>
        /// The fan block runs from Fan_UNKNOWN_OTHER (51) up to Reserved_Fan_LAST (76).
        /// </summary>
        Fan_CPU = 52,
        Fan_CPU_SYS = 53,
        Fan_MCH = 54,
        Fan_VR = 55,
        Fan_CHASSIS = 56,
        Fan_CHASSIS_INLET = 57,
        Fan_CHASSIS_OUTLET = 58,
        Fan_PSU = 59,
        Fan_PSU_INLET = 60,
        Fan_PSU_OUTLET = 61,
        Fan_HARD_DRIVE = 62,
        Fan_GPU = 63,
        Fan_AUX = 64,

        /// <summary>
        /// This bound equals Fan_AUX (64). Because two names share one value, ToString may return
        /// either name. Values 65 to 75 are unassigned.
        /// </summary>
        Reserved_Fan_QST_LAST = 64,

        // reserve range to keep addition
        Reserved_Fan_LAST = 76,
        ////////////////////////////////////////////////////////////////////

        //////////////// start at FAN_END
        // Voltage Sensor Identification per PSU Table 71 PSID Voltage Rail 
        // Pedestal Design Guidelines for 2 kW, 2400 Watt
        // Power Supply Design Guidelines for 2 kW to 2.4 kW Servers (12 VIN)
        // v09 05042010
        Voltage_UNKNOWN_OTHER = 77,

        /* Per PSU Table 72 PSID PS Information Table in the 
         * Power Supply Design Guidelines for 2 kW to 2.4 kW Servers (12 VIN) 
         * v09 05042010 */
        Voltage_12 = 78,
        Voltage_NEG_12 = 79,
        Voltage_5 = 80,
        Voltage_5_BACKUP = 81,
        Voltage_NEG_5 = 82,
        Voltage_3P3 = 83,
        Voltage_2P5 = 84,
        Voltage_1P5 = 85,

        /* Per 2U W2600CR2S Technical Product Specification Intel Order Number 
         * E47905-001 */
        Voltage_CPU1_VCCP = 86,
        Voltage_CPU2_VCCP = 87,
        Voltage_CPU3_VCCP = 88,
        Voltage_CPU4_VCCP = 89,
        Voltage_PSU_INPUT = 90,
        Voltage_MCH_VCC = 91,
        Voltage_3P3_STANDBY = 92, // in QST last item contact

        // only QST/LOG have support here
        Reserved_Voltage_QST_LAST = 92,

        /// <summary>
        /// Values 93 to 97 are skipped, so the voltage block has a gap after
        /// Reserved_Voltage_QST_LAST.
        /// </summary>
        Voltage_UNCORE = 98,
        Voltage_MEMORY = 99,
        Voltage_IOH_VCC = 100,  // Server Processor (Nehalem-EP) Power Supplies
        Voltage_PCH_VCC = 101,   // Desktop Ivy Bridge Power Supplies, visible current in EFI only

        // only HSL/LOG have support here
        Reserved_Voltage_LAST = 102,

        //////////////// start at VOLTAGE_END
        // Custom
        Custom = 103,

        /// <summary>
        /// These aliases reuse existing values. Temp_CPU_DTS_Worst and Fan_Rear_3 sit on the block
        /// bounds 50 and 76. Voltage_CPU_Package equals Voltage_UNKNOWN_OTHER (77) and
        /// Voltage_CPU_IA_Cores equals Reserved_Voltage_LAST (102). Range checks against those
        /// bounds therefore include them.
        /// </summary>
        Temp_CPU_DTS_Worst = Reserved_Temp_LAST,
        Fan_Rear_3 = Reserved_Fan_LAST,
        Voltage_CPU_Package = Voltage_UNKNOWN_OTHER,
        Voltage_CPU_IA_Cores = Reserved_Voltage_LAST
    }
}
