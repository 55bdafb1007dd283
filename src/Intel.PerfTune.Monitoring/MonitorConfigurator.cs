/*
 * Reads monitor descriptors from the metadata manager's "monitorConfiguration" section into a
 * dictionary keyed by monitor ID, then answers lookups from it. Initialize must run first, through
 * injection, or every lookup returns null. Any load failure is logged as a warning and stops
 * loading, keeping entries added before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.PerfTune.RemotingBoundary2;
using Intel.PerfTune.Metadata;
using Intel.Utilities;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;

namespace Intel.PerfTune.Monitoring
{
    public class MonitorConfigurator : IMonitorConfigurator
    {
        Dictionary<MonitorID, MonitorData> availableMonitorDescriptors = new Dictionary<MonitorID, MonitorData>();

        public MonitorConfigurator()
        {
        }

        [Unity.InjectionMethod]
        public void Initialize()
        {
            try
            {
                var mm = IoC.Resolve<IMetadataManager>();
                var ns = mm.DefaultNamespace;
                // SingleOrDefault throws if more than one such section exists, which the catch
                // turns into a warning; no section leaves the dictionary empty.
                var config = mm.GetMetadataSection(ns + "monitorConfiguration").SingleOrDefault();
                if (config != null)
                {
                    var monitorList = config.Element(ns + "monitorList");
                    foreach (var md in monitorList.Elements(ns + "monitor"))
                    {
                        var monitorData = new MonitorData();
                        monitorData.ID = new MonitorID(md.Attribute("id").Value);
                        monitorData.Category = mm.GetMetadataCategory(md.Attribute("categoryPath").Value);
                        monitorData.Metadata = mm.ReadXmlMetadata(md.Element(ns + "metadata"));
                        // A duplicate id makes Add throw, so loading stops there and only earlier
                        // monitors remain.
                        availableMonitorDescriptors.Add(monitorData.ID, monitorData);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerBase<Logger>.TraceWarn("Error initializing monitor configurator. {0}", ex.ToString());
            }
        }

        public MonitorData GetMonitorData(MonitorID id)
        {
            MonitorData md;
            // Unknown IDs give null rather than an exception, so callers must check.
            if (!availableMonitorDescriptors.TryGetValue(id, out md))
            {
                md = null;
            }
            return md;
        }
    }
}
