using Intel.PerfTune.Instrumentation;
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
            WF.PowerLineStatus powerLineStatus = WF.SystemInformation.PowerStatus.PowerLineStatus;
            WF.BatteryChargeStatus batteryStatus = WF.SystemInformation.PowerStatus.BatteryChargeStatus;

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
                        Logger.TraceError("Unknown BatteryChargeStatus: {0}", batteryStatus.ToString());
                        BatteryState = BatteryStateInfo.BS_Unknown;
                        break;
                    }
            }
        }

        protected override void ProcessPowerEvent(PowerManagementEvent pme)
        {
            base.ProcessPowerEvent(pme);
            Update();
        }
    }
}
