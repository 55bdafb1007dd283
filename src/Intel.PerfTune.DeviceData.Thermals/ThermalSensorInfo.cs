/*
 * Checks whether each of up to eight DDR3 DIMM slots has a thermal sensor that can be reached over
 * SMBus. GetThermalSensorInfo lazily builds one shared instance, and its constructor resolves the
 * SMBus controller that every probe uses. _IsDevicePresent maps an item id to a slot and checks
 * the slot's SPD bytes to confirm the module is DDR3 and reports a sensor. It then tries a word
 * read of the temperature register at the sensor's own address. An SMBus exception along the way
 * makes the probe report false instead of throwing.
 */
using System;
using System.Diagnostics;

using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Contracts;
using Intel.PerfTune.DriverWrappers;
using Intel.PerfTune.Instrumentation;
using Intel.Utilities;

namespace Intel.PerfTune.DeviceData.Thermals
{
    internal class ThermalSensorInfo : BaseThermalInfo
    {
        /// <summary>
        /// Constants for Thermal SPD device detection.
        /// </summary>
        public enum Constants : byte
        {
            /// <summary>
            /// SPD address of slot 0. The slot checks add the slot index to it, so slot 3 is probed
            /// at 0x53.
            /// </summary>
            AddressDimm1 = 0x50,
            AddressTSonDimm1 = 0x30,
            AddressTSonDimm2 = 0x32,
            AddressTSonDimm3 = 0x34,
            AddressTSonDimm4 = 0x36,
            AddressTSonDimm5 = 0x38,
            AddressTSonDimm6 = 0x3A,
            AddressTSonDimm7 = 0x3C,
            AddressTSonDimm8 = 0x3E,
            RegisterAddressCapability = 0x0,
            RegisterAddressConfiguration = 0x1,
            RegisterAddressTemperature = 0x5
        }

        /// <summary>
        /// Holds the shared instance built by GetThermalSensorInfo. It stays null until a
        /// construction succeeds.
        /// </summary>
        public static ThermalSensorInfo DimmThermalSensorInfo;
        /// <summary>
        /// SMBus controller resolved once in the constructor and used by every probe method.
        /// </summary>
        private ISmbusControl m_Smbus;

        /// <summary>
        /// Check if the DIMM is DDR3
        /// </summary>
        private bool _IsDDR3Dimm(byte DimmAddress)
        {
            bool present = false;
            byte dimmType = 0x0;

            try
            {
                // Reads byte offset 2 of the SPD data. A read failure is swallowed and reported as
                // not DDR3.
                m_Smbus.ByteRead(DimmAddress, (byte)0x2, out dimmType);
                // Memory type is identified by the byte [SPDAddress + 2], '0B' indicates DDR3
                if (dimmType == 0x0B)
                    present = true;
            }
            catch { }
            return present;
        }

        // Check if Thermal Sensor Element Present on DIMM

        private bool _IsThermalSensorPresent(byte DimmAddress)
        {
            bool present = false;
            byte configData = 0x0;

            try
            {
                m_Smbus.ByteRead(DimmAddress, (byte)0x20, out configData);
                // Bit 7 of SPD byte 0x20 must be set for the sensor to count as present. For
                // example, 0x80 or 0xC3 pass and 0x7F fails.
                if ((configData & 0x80) == 0x80)
                    present = true;
            }
            catch { }
            return present;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public bool _IsDevicePresent(ItemId ItemId)
        {
            bool success = false;
            byte dimmAddress = 0, dimmTabAddress = 0;
            ushort tcaseData = 0;
            try
            {
                // Each slot case must pass both SPD checks before a sensor address is chosen. The
                // && short-circuits, so the sensor byte is read only for DDR3 modules.
                switch (ItemId)
                {
                    case ItemId.TSN_DIMM_0:
                        // Sensor addresses run 0x18 to 0x1f in step with SPD addresses 0x50 to
                        // 0x57. For example, TSN_DIMM_2 probes SPD 0x52 and then the sensor at
                        // 0x1a.
                        if (_IsDDR3Dimm((byte)(Constants.AddressDimm1)) && _IsThermalSensorPresent((byte)(Constants.AddressDimm1)))
                            dimmTabAddress = 0x18; // map to TS on SO-DIMM 1
                        break;
                    case ItemId.TSN_DIMM_1:
                        if (_IsDDR3Dimm((byte)(Constants.AddressDimm1 + 1)) && _IsThermalSensorPresent((byte)(Constants.AddressDimm1 + 1)))
                            dimmTabAddress = 0x19; // map to TS on SO-DIMM 2
                        break;
                    case ItemId.TSN_DIMM_2:
                        if (_IsDDR3Dimm((byte)(Constants.AddressDimm1 + 2)) && _IsThermalSensorPresent((byte)(Constants.AddressDimm1 + 2)))
                            dimmTabAddress = 0x1a; // map to TS on SO-DIMM 3
                        break;
                    case ItemId.TSN_DIMM_3:
                        if (_IsDDR3Dimm((byte)(Constants.AddressDimm1 + 3)) && _IsThermalSensorPresent((byte)(Constants.AddressDimm1 + 3)))
                            dimmTabAddress = 0x1b; // map to TS on SO-DIMM 4
                        break;
                    case ItemId.TSN_DIMM_4:
                        if (_IsDDR3Dimm((byte)(Constants.AddressDimm1 + 4)) && _IsThermalSensorPresent((byte)(Constants.AddressDimm1 + 4)))
                            dimmTabAddress = 0x1c; // map to TS on SO-DIMM 5
                        break;
                    case ItemId.TSN_DIMM_5:
                        if (_IsDDR3Dimm((byte)(Constants.AddressDimm1 + 5)) && _IsThermalSensorPresent((byte)(Constants.AddressDimm1 + 5)))
                            dimmTabAddress = 0x1d; // map to TS on SO-DIMM 6
                        break;
                    case ItemId.TSN_DIMM_6:
                        if (_IsDDR3Dimm((byte)(Constants.AddressDimm1 + 6)) && _IsThermalSensorPresent((byte)(Constants.AddressDimm1 + 6)))
                            dimmTabAddress = 0x1e; // map to TS on SO-DIMM 7
                        break;
                    case ItemId.TSN_DIMM_7:
                        if (_IsDDR3Dimm((byte)(Constants.AddressDimm1 + 7)) && _IsThermalSensorPresent((byte)(Constants.AddressDimm1 + 7)))
                            dimmTabAddress = 0x1f; // map to TS on SO-DIMM 8
                        break;
                    default:
                        // Zero marks "no sensor", so non-DIMM ids and failed SPD checks both skip
                        // the read below.
                        dimmTabAddress = 0;
                        break;
                }

                if (dimmTabAddress != 0)
                {
                    // Presence is proven by this temperature read completing. An exception from it
                    // lands in the catch and yields false.
                    m_Smbus.WordRead(dimmTabAddress, (byte)Constants.RegisterAddressTemperature, out tcaseData);
                    success = true;
                }
            }
            catch
            {
                success = false;
            }

            return success;
        }

        public static ThermalSensorInfo GetThermalSensorInfo()
        {
            // If construction throws, the error is logged, the field is left null and null is
            // returned, so the next call tries again.
            if (DimmThermalSensorInfo == null)
            {
                try
                {
                    DimmThermalSensorInfo = new ThermalSensorInfo();
                }
                catch (Exception ex)
                {
                    Intel.Utilities.ExceptionHandling.Log(EventLogEntryType.Error, "Issues detected during DIMM ThermalSensorInfo Initialization", ex, Intel.Utilities.ExceptionHandling.DefaultAppName, Intel.Utilities.ExceptionHandling.DefaultFileName);
                    DimmThermalSensorInfo = null;
                }
            }
            return DimmThermalSensorInfo;
        }

        private ThermalSensorInfo()
        {
            // The constructor is private, so instances come only through GetThermalSensorInfo.
            m_Smbus = IoC.Resolve<ISmbusControl>();
        }
    }
}
