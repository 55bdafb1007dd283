// Stand-in for BiosAccessLib.ACPIThermalControlClass (COM interop, Intel BIOS access library): reads the board's
// ACPI fan, temperature and voltage devices by id (stubs/platform.xml, <acpiThermal>); the CPU temperature and
// core voltage follow the simulated processor's MSRs.
using System;
using HardwareInterop;

namespace BiosAccessLib
{
    public class ACPIThermalControlClass : ACPIThermalControl
    {
        /// <summary>Fan speed in RPM.</summary>
        public void GetFanSpeed(uint DeviceId, out uint CurrentValue)
        {
            CurrentValue = (uint)Math.Round(ThermalSensors.Instance.Read("fan", DeviceId));
        }

        /// <summary>Temperature in degrees C.</summary>
        public void GetTemperature(uint DeviceId, out float CurrentValue)
        {
            CurrentValue = ThermalSensors.Instance.Read("temperature", DeviceId);
        }

        /// <summary>Voltage in volts.</summary>
        public void GetVoltage(uint DeviceId, out float CurrentValue)
        {
            CurrentValue = ThermalSensors.Instance.Read("voltage", DeviceId);
        }
    }
}
