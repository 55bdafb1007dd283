using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Intel.PerfTune.AutoTune;
using Intel.PerfTune.Plugins;
using Intel.PerfTune.RemotingBoundary2;
using Intel.Utilities;
using Xunit;

namespace PerfTune.Tests
{
    [Collection("Server")]
    public class AutoTuneTests
    {
        public AutoTuneTests(ServerFixture server) { }

        [Fact]
        public void Probe()
        {
            var sb = new StringBuilder();
            ITuning tuning = IoC.Resolve<ITuning>();
            var assoc = IoC.Resolve<IKnobAssociations>().ItemIdAssociations;
            foreach (var k in tuning.CurrentState.Knobs.OrderBy(k => k.Key.ToString()))
            {
                var v = k.Value.Values;
                sb.AppendFormat("{0} item={7} reboot={1} settable={2} active={3} boot={4} default={5} committed={8} n={6}\n", k.Key, k.Value.Control.RebootRequired, k.Value.Control.Settable,
                    v.Active == null ? "null" : ""+v.Active.Operand, v.Boot == null ? "null" : ""+v.Boot.Operand, v.Default == null ? "null" : ""+v.Default.Operand, v.Supported == null ? -1 : v.Supported.Count,
                    assoc.ContainsKey(k.Key) ? assoc[k.Key].ToString() : "-", v.Committed == null ? "null" : ""+v.Committed.Operand);
            }
            IAutoTuning at = (IAutoTuning)tuning;
            foreach (var s in at.AutoTuneScripts)
            {
                sb.AppendLine("script " + s.ID);
                foreach (var t in s.TuningTimes) sb.AppendLine("  time " + t.ID);
                foreach (var t in s.VoltageSpecifications) sb.AppendLine("  volt " + t.ID);
                foreach (var t in s.TuningTimes)
                foreach (var vs in s.VoltageSpecifications)
                {
                    try
                    {
                        var p = at.PreviewAutoTune(s.ID, t.ID, vs.ID, null);
                        sb.AppendFormat("  preview {0}/{1}: {2} stages {3}..{4} limits {5}\n", t.ID, vs.ID, p.Stages.Count, p.LowEstimate, p.HighEstimate,
                            string.Join(",", p.VoltageLimits.Select(kv => kv.Key + "=" + kv.Value.Display)));
                        if (t == s.TuningTimes[0] && vs == s.VoltageSpecifications[2]) foreach (var st in p.Stages) sb.AppendLine("     " + st);
                    }
                    catch (Exception e) { sb.AppendLine("  preview fail " + e); }
                }
            }
            var ps = IoC.Resolve<IProfileStore>();
            IState err;
            tuning.Discard(out err);
            bool ok = tuning.Propose(ps.DefaultsProfile, out err);
            sb.AppendFormat("defaults propose ok={0} reboot={1}\n", ok, err.RebootRequired);
            foreach (var e in err.Errors) sb.AppendLine("  err " + e.Key + ": " + e.Value);
            foreach (var k in err.Knobs) if (k.Value.Values.Proposed != null) sb.AppendLine("  proposed " + k.Key + "=" + k.Value.Values.Proposed.Operand + " active=" + (k.Value.Values.Active == null ? "null" : "" + k.Value.Values.Active.Operand));
            foreach (var kv in ps.DefaultsProfile.Values) sb.AppendLine("  default " + kv.Key + "=" + kv.Value);
            tuning.Discard(out err);
            sb.AppendLine("files: " + string.Join(",", Directory.GetFiles("/usr/share/Intel", "*", SearchOption.AllDirectories)));
            File.WriteAllText("/tmp/t11/probe.txt", sb.ToString());
        }
    }
}
