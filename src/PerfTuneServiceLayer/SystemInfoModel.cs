/*
 * Turns the service's platform component list into ComponentInfo entries for display, preferring
 * metadata values over the component's own fields, then writes the result to CurrentSystemInfo.xml
 * through InfoLogger. Initialize fills the list that GetSystemComponents hands out, so that list
 * stays empty until it runs. Any exception is logged and makes Initialize return false, and
 * entries added before the failure remain.
 */
using System;
using System.Collections.Generic;
using Intel.PerfTune.RemotingBoundary2;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;
using PerfTuneCommon.Interfaces;

namespace PerfTuneServiceLayer
{
    public class SystemInfoModel : ISystemInfoModel
    {
        IPlatformInfo platformInfo;

        List<ComponentInfo> systemComponents = new List<ComponentInfo>();
        public List<ComponentInfo> GetSystemComponents()
        {
            return this.systemComponents;
        }

        public bool Initialize()
        {
            try
            {
                Error.Check(PerfTuneService.Instance().PlatformInfo != null, "Platform Info was null");
                this.platformInfo = PerfTuneService.Instance().PlatformInfo;

                Error.Check(this.platformInfo.Components != null, "Platforminfo components was null");
                foreach (IComponentInfo ci in this.platformInfo.Components)
                {
                    Error.Check(ci != null, "Current compontent in platform info was null");

                    ComponentInfo currentComponent = new ComponentInfo();
                    // A metadata Name takes precedence for display, while the component's own name
                    // is still used as the Id below.
                    if(ci.Metadata != null && ci.Metadata.ContainsKey("Name"))
                    {
                        currentComponent.Name = ci.Metadata["Name"];
                    }
                    else
                    {
                        currentComponent.Name = ci.Name;
                    }

                    if (ci.Metadata != null && ci.Metadata.ContainsKey("Instance"))
                    {
                        string instance = ci.Metadata["Instance"];
                        // An Instance value that won't parse leaves 0, since TryParse sets its
                        // output to 0 on failure.
                        int tempInstance = 0;
                        int.TryParse(instance, out tempInstance);
                        currentComponent.InstanceId = tempInstance;
                    }

                    // -1 marks no usable order: a missing key keeps it, and a null or non-numeric
                    // value makes Convert.ToInt32 throw, which is logged; e.g. "3" gives 3 and "x"
                    // stays -1.
                    currentComponent.Order = -1;
                    if (ci.Metadata != null && ci.Metadata.ContainsKey("Order"))
                    {
                        try
                        {
                            currentComponent.Order = Convert.ToInt32(ci.Metadata["Order"] ?? string.Empty, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                            Logging.LogError("Invalid order key specified: " + (ci.Metadata["Order"] ?? "NULL"));
                        }
                    }

                    currentComponent.Id = ci.Name;
                    currentComponent.Value = ci.Value.Display;
                    
                    if(ci.Category != null)
                    {
                        currentComponent.Category = ci.Category.Path ?? string.Empty;
                    }

                    if (ci.Metadata != null)
                    {
                        foreach (string key in ci.Metadata.Keys)
                        {
                            // Only the Desc key is read in this loop, and its value becomes the
                            // description.
                            if (key == "Desc")
                            {
                                currentComponent.Description = ci.Metadata[key];
                            }
                        }
                    }

                    this.systemComponents.Add(currentComponent);
                }

                InfoLogger.LogObjectToDisk("CurrentSystemInfo.xml", this.systemComponents);

                return true;

            }
            catch (Exception e)
            {
                Logging.LogException(e, "Error initializing system info");
                return false;
            }
        }
    }
}
