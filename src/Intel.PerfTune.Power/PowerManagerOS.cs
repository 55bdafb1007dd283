/*
 * Sets PowerMode and BatteryState from the Windows Forms power status by mapping it onto
 * PowerModeInfo and BatteryStateInfo values. The constructor takes a first reading, and each power
 * event processed through the base class triggers a fresh one. If reading the status throws, both
 * values fall back to their Unknown members after an error trace.
 */
using System;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.RemotingBoundary2;
using WF = System.Windows.Forms;

namespace Intel.PerfTune.Power
{
    public class PowerManagerOS : PowerManagerBase
    {
        public PowerManagerOS()
        {
            Update();
        }

        protected void Update()
        {
            // Both locals start as Unknown so that a failed read lands in the default branches
            // below.
            WF.PowerLineStatus powerLineStatus = WF.PowerLineStatus.Unknown;
            WF.BatteryChargeStatus batteryStatus = WF.BatteryChargeStatus.Unknown;
            try
            {
                powerLineStatus = WF.SystemInformation.PowerStatus.PowerLineStatus;
                batteryStatus = WF.SystemInformation.PowerStatus.BatteryChargeStatus;
            }
            catch (Exception ex) // Mono's Windows Forms has no power status (and needs a display)
            {
                // The exception is traced and swallowed so a failing read does not abort
                // construction or event handling.
                Logger.TraceError("Cannot read the power status: {0}", ex.Message);
            }

            // Offline maps to DC power and Online maps to AC power; anything else is traced and
            // marked unknown.
            switch (powerLineStatus)
            {
                case WF.PowerLineStatus.Offline:
                    {
                        PowerMode = PowerModeInfo.PML_PowerDC;
                        break;
                    }
                case WF.PowerLineStatus.Online:
                    {
                        PowerMode = PowerModeInfo.PML_PowerAC;
                        break;
                    }
                default: //case PowerLineStatus.Unknown:
                    {
                        Logger.TraceError("Unknown PowerLineStatus: {0}", powerLineStatus);
                        PowerMode = PowerModeInfo.PML_Unknown;
                        break;
                    }
            }

            // BatteryChargeStatus is a flags value, so each case matches one exact combination.
            // For example, High|Charging becomes BS_Charging|BS_BatteryOK, while Charging alone or
            // any extra flag matches no case and falls through to BS_Unknown.
            switch (batteryStatus)
            {
                case (WF.BatteryChargeStatus.High | WF.BatteryChargeStatus.Charging):
                    {
                        BatteryState = BatteryStateInfo.BS_Charging | BatteryStateInfo.BS_BatteryOK;
                        break;
                    }
                case WF.BatteryChargeStatus.High:
                    {
                        BatteryState = BatteryStateInfo.BS_BatteryOK;
                        break;
                    }
                case (WF.BatteryChargeStatus.Low | WF.BatteryChargeStatus.Charging):
                    {
                        BatteryState = BatteryStateInfo.BS_Charging | BatteryStateInfo.BS_Low;
                        break;
                    }
                case WF.BatteryChargeStatus.Low:
                    {
                        BatteryState = BatteryStateInfo.BS_Low;
                        break;
                    }
                case (WF.BatteryChargeStatus.Critical | WF.BatteryChargeStatus.Charging):
                    {
                        BatteryState = BatteryStateInfo.BS_Charging | BatteryStateInfo.BS_Critical;
                        break;
                    }
                case WF.BatteryChargeStatus.Critical:
                    {
                        BatteryState = BatteryStateInfo.BS_Critical;
                        break;
                    }
                case WF.BatteryChargeStatus.NoSystemBattery:
                    {
                        BatteryState = BatteryStateInfo.BS_NotPresent;
                        break;
                    }
                default: //case BatteryChargeStatus.Unknown:
                    {
                        // ToString on a combined flag value lists its member names, which shows in
                        // the trace which combination went unmatched.
                        Logger.TraceError("Unknown BatteryChargeStatus: {0}", batteryStatus.ToString());
                        BatteryState = BatteryStateInfo.BS_Unknown;
                        break;
                    }
            }
        }

        /// <summary>
        /// The status is re-read after the base handling, for every event whatever its kind.
        /// </summary>
        protected override void ProcessPowerEvent(PowerManagementEvent pme)
        {
            base.ProcessPowerEvent(pme);
            Update();
        }
    }
}
