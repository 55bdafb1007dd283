/*
 * Picks which power manager callers get, based on a registry setting read at each call.
 */
using System.Diagnostics.CodeAnalysis;
using Intel.PerfTune.RemotingBoundary2;

namespace Intel.PerfTune.Power
{
    public static class PowerManageFactory
    {
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public static IPowerManager CreateInstance()
        {
            // A nonzero DebugPowerEnabled value selects the registry-driven manager; otherwise the
            // OS power status is used.
            return PowerManagerReg.IsEnabled ? (IPowerManager)new PowerManagerReg() : new PowerManagerOS();
        }
    }
}
