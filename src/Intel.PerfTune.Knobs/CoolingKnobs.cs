/*
 * Builds cooling knobs from item ids, then links them to each other and to fan-speed monitors
 * through their configuration properties. Create maps an ItemId to a KnobID, fetches its
 * configuration, picks a knob class by the ItemId range the id falls in, and stores each knob that
 * initializes in one of three static lists. MatchKnobs and MatchMonitors read only those lists, so
 * they must run after the knobs are created. MatchKnobs pairs auto fan controllers with zones by
 * temperature usage, and MatchMonitors gives each fan controller the names of its fans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.Instrumentation.Core;
using Intel.PerfTune.RemotingBoundary2;
using IMonitor = Intel.PerfTune.RemotingBoundary2.IMonitor;
using Intel.PerfTune.ServerUtilities;
using Intel.Utilities;
using System.Diagnostics;

namespace Intel.PerfTune.Knobs
{
    public static class CoolingKnobs
    {
        /// <summary>
        /// Manual duty-cycle fan controller knobs from Create; only MatchMonitors reads them.
        /// </summary>
        private static List<FanControllerKnob> FanControllerManualKnobs 
            = new List<FanControllerKnob>();
        /// <summary>
        /// Auto duty-cycle and auto-off knobs from Create; MatchKnobs pairs them with zones and
        /// MatchMonitors gives them fan names.
        /// </summary>
        private static List<FanControllerAutoKnob> FanControllerAutoKnobs 
            = new List<FanControllerAutoKnob>();
        /// <summary>
        /// Zone min-temp, temp-range and all-on knobs from Create, joined to auto fan controllers
        /// by MatchKnobs.
        /// </summary>
        private static List<ZoneKnob> ZoneKnobs 
            = new List<ZoneKnob>();

        /// <summary>
        /// Gets a KnobID of an item using its non-reserved name
        /// </summary>
        /// <param name="itemId">ItemId you want to find a KnobID for</param>
        /// <returns>KnobID for the ItemID</returns>
        private static KnobID GetKnobId(ItemId itemId)
        {
            KnobID toRet = null;
            // Only the three TCriticalMchPCI2 items get an id that depends on the chipset; every
            // other item uses its non-reserved name unchanged.
            switch (itemId)
            {
                case ItemId.TCriticalMchPCI2:
                case ItemId.TCriticalMchPCI2T2:
                case ItemId.TCriticalMchPCI2Log:
                    IPlatformDetails platformDetails = IoC.Resolve<IPlatformDetails>();
                    // The upper-case text "MCH" in the name is swapped for the platform's chipset:
                    // an IOH chipset puts "IOH" in its place, a PCH chipset "PCH". String.Replace
                    // is case-sensitive, so other spellings stay as they are.
                    switch (platformDetails.Chipset)
                    {
                        case ChipsetType.IOH:
                            toRet = new KnobID(ItemIdUtil.GetNonReservedName(itemId).Replace("MCH", "IOH"));
                            break;
                        case ChipsetType.PCH:
                            toRet = new KnobID(ItemIdUtil.GetNonReservedName(itemId).Replace("MCH", "PCH"));
                            break;
                        // Any other chipset logs a warning and falls back to the unchanged name,
                        // the same id the default branch gives.
                        default:
                            LoggerBase<Logger>.TraceWarn("Unable to map ItemId {0} to IOH or PCH for chipset {1}", itemId, platformDetails.Chipset);
                            toRet = new KnobID(ItemIdUtil.GetNonReservedName(itemId));
                            break;
                    }
                    break;
                default:
                    toRet = new KnobID(ItemIdUtil.GetNonReservedName(itemId));
                    break;
            }


            return toRet;
        }

        /// <summary>
        /// Returns the initialized knob, or null when the configuration is null, the id is in no
        /// cooling range, or Initialize fails; each null return is logged as an error.
        /// </summary>
        public static Knob Create(ItemId itemId, IInitializedSettingDeferred deferred)
        {
            KnobID knobId = GetKnobId(itemId);

            // KnobConfigurator.GetConfiguration throws NotSupportedException for an unknown id
            // rather than returning null, so with that configurator this failure leaves Create as
            // an exception.
            KnobConfiguration config = IoC.Resolve<IKnobConfigurator>().GetConfiguration(knobId);

            if (config == null)
            {
                LoggerBase<Logger>.TraceError(LogTools.Format("No knob configuration for KnobID {0}", knobId));
                return null;
            }

            // The as cast turns a deferred setting of another type into null, which
            // VanillaKnob.Initialize answers with false. The cooling-mode knob goes into no list,
            // so the Match methods never see it.
            if ((ItemId.SystemCoolingMode) == itemId) //enums.xml:  CoolingMode
            {
                var ckNob = new CoolingModeKnob(config);
                if (ckNob.Initialize(itemId, deferred as IInitializedHecetaOperatingModeSetting))
                {
                    return ckNob;
                }
                else
                {
                    LoggerBase<Logger>.TraceError("Failed to initialize the CoolingModeKnob from ItemId {0}", itemId);
                    return null;
                }
            }

            // The range tests compare enum values, so each group of ids must be declared in one
            // unbroken run. For example, any id from FanController1 to FanController8 becomes a
            // manual knob. The first range that matches returns.
            if ((ItemId.FanController1 <= itemId) && (ItemId.FanController8 >= itemId)) //enums.xml:  Fan Controller
            {
                var fcmdcKnob = new FanControllerManualDutyCycleKnob(config);

                if (fcmdcKnob.Initialize(itemId, deferred as IInitializedFanControllerConfigSetting))
                {
                    FanControllerManualKnobs.Add(fcmdcKnob);
                    return fcmdcKnob;
                }
                else
                {
                    LoggerBase<Logger>.TraceError("Failed to initialize the FanControllerManualDutyCycleKnob from ItemId {0}", itemId);
                    return null;
                }
            }

            if ((ItemId.FanController1AutoDutyCycle <= itemId) && (ItemId.FanController16AutoDutyCycle >= itemId))//enums.xml:  Fan Controller Auto Begin Duty Cycle
            {
                var fcadcKnob = new FanControllerAutoDutyCycleKnob(config);
                if (fcadcKnob.Initialize(itemId, deferred as IInitializedHecetaAutoFanControllerConfigSetting))
                {
                    FanControllerAutoKnobs.Add(fcadcKnob);
                    return fcadcKnob;
                }
                else
                {
                    LoggerBase<Logger>.TraceError("Failed to initialize the FanControllerAutoDutyCycleKnob from ItemId {0}", itemId);
                    return null;
                }
            }

            // Auto-off knobs share a list with auto duty-cycle knobs, so MatchKnobs treats both
            // kinds as auto fan controllers.
            if ((ItemId.FanController1AutoDutyCycleStatus <= itemId) && (ItemId.FanController8AutoDutyCycleStatus >= itemId)) //enums.xml:  Fan Controller Auto Duty Cycle At Zero
            {
                var fcaadcaKnob = new FanControllerAutoOffKnob(config);
                if (fcaadcaKnob.Initialize(itemId, deferred as IInitializedHecetaDutyCycleOffSetting))
                {
                    FanControllerAutoKnobs.Add(fcaadcaKnob);
                    return fcaadcaKnob;
                }
                else
                {
                    LoggerBase<Logger>.TraceError("Failed to initialize the FanControllerAutoOffKnob from ItemId {0}", itemId);
                    return null;
                }
            }

           // The three zone ranges each cover zones 1 to 17 and feed one list, later joined on
           // TempUsage.
           if ((ItemId.Zone1MinTemp <= itemId) && (ItemId.Zone17MinTemp >= itemId)) //enums.xml:  Zone Temp Min
            {
                var zmtKnob = new ZoneMinTempKnob(config);

                if (zmtKnob.Initialize(itemId, deferred as IInitializedHecetaMinTempSetting))
                {
                    ZoneKnobs.Add(zmtKnob);
                    return zmtKnob;
                }
                else
                {
                    LoggerBase<Logger>.TraceError("Failed to initialize the ZoneMinTempKnob from ItemId {0}", itemId);
                    return null;
                }
            }

            if ((ItemId.Zone1TempRange <= itemId) && (ItemId.Zone17TempRange >= itemId)) //enums.xml:  Temperature Zone Range
            {
                var ztrKnob = new ZoneTempRangeKnob(config);

                if (ztrKnob.Initialize(itemId, deferred as IInitializedHecetaTempRangeSetting))
                {
                    ZoneKnobs.Add(ztrKnob);
                    return ztrKnob;
                }
                else
                {
                    LoggerBase<Logger>.TraceError("Failed to initialize the ZoneTempRangeKnob from ItemId {0}", itemId);
                    return null;
                }
            }

            if ((ItemId.Zone1AllOnTemp <= itemId) && (ItemId.Zone17AllOnTemp >= itemId)) //enums.xml:  Zone Max All On Temp
            {
                var zaoKnob = new ZoneAllOnKnob(config);

                if (zaoKnob.Initialize(itemId, deferred as IInitializedAllOnTempSetting))
                {
                    ZoneKnobs.Add(zaoKnob);
                    return zaoKnob;
                }
                else
                {
                    LoggerBase<Logger>.TraceError("Failed to initialize the ZoneAllOnKnob from ItemId {0}", itemId);
                    return null;
                }
            }

            LoggerBase<Logger>.TraceError(LogTools.Format("ItemId {0} is not in the range of cooling knobs.", itemId));
            return null;
        }

        //Grab all the zonenames from the supported fans to the zones; grab all the fan names from the zone to the fans
        //and make properties for the knobs we can check on the right pane when the zone knobs.
        public static void MatchKnobs()
        {
            // Group join: for each temperature usage of each auto fan controller, zones gathers
            // the zone knobs with an equal TempUsage. A pair is produced even when zones is empty,
            // and a controller with several usages yields several pairs.
            var combinedPairs = from fcKnob in FanControllerAutoKnobs
                from fcTempUsage in fcKnob.TempUsages
                join zKnob in ZoneKnobs on fcTempUsage equals zKnob.TempUsage
                into zones
                select
                    new {fcKnob = fcKnob, zones = zones};

            // Both properties grow by appending "path," pieces. Distinct removes repeats only
            // within one pair, and the FanControllers check is a text Contains on the string built
            // so far. Example: a controller whose usages match zones in categories A and B,
            // starting from an empty value, reaches "A,B,".
            foreach (var pair in combinedPairs)
            {
                //Match the knob zone categorypath with our fan knob datakeys ("Zones");
                foreach (var thiszone in pair.zones.Select(z => z.Data.Configuration.Category.Path).Distinct())
                {
                    //This zone
                    pair.fcKnob.Data.Configuration.Properties["Zones"] += thiszone + ",";
                }

                //Match the knob FC categorypath with our zone knob datakeys ("FanControllers");
                foreach (var zn in pair.zones)
                {
                    //This fan
                    if (!zn.Data.Configuration.Properties["FanControllers"].Contains(pair.fcKnob.Data.Configuration.Category.Path))
                        zn.Data.Configuration.Properties["FanControllers"] += pair.fcKnob.Data.Configuration.Category.Path + ",";
                }
            }
            // Trimming runs only after every pair is handled, so "A,B," becomes "A,B". TrimEnd
            // strips all trailing commas, not just one.
            foreach (var fcKnob in FanControllerAutoKnobs)
            {
                fcKnob.Data.Configuration.Properties["Zones"] = fcKnob.Data.Configuration.Properties["Zones"].TrimEnd(",".ToCharArray());
            }
            foreach (var zone in ZoneKnobs)
            {
                zone.Data.Configuration.Properties["FanControllers"] = zone.Data.Configuration.Properties["FanControllers"].TrimEnd(",".ToCharArray());
            }
        }

        /// <summary>
        /// Manual and auto knobs are walked together, the auto ones cast to FanControllerKnob with
        /// as.
        /// </summary>
        public static void MatchMonitors(IDictionary<ItemId, IMonitor> monitors)
        {
            try
            {
                // A single list is reused and cleared for each knob, so names never carry over
                // from one knob to the next.
                List<string> FanNameList = new List<string>();
                foreach (var fanControllerKnob in FanControllerManualKnobs.Concat(FanControllerAutoKnobs.Select(k => k as FanControllerKnob)))
                {
                    FanNameList.Clear();
                    foreach (var fanUsage in fanControllerKnob.FanUsages)
                    {
                        // The monitor id is Fan0 moved forward by the usage value; a usage of 2
                        // gives the id two places after Fan0.
                        ItemId monitorId = ItemId.Fan0 + fanUsage;
                        // A missing monitor, or one without a "Name" metadata entry, is skipped
                        // with a warning. The joined text then holds only the names found, or an
                        // empty string if none were found.
                        if (monitors.ContainsKey(monitorId) && monitors[monitorId].Metadata.ContainsKey("Name"))
                        {
                            FanNameList.Add(monitors[monitorId].Metadata["Name"]);
                        }
                        else
                        {
                            LoggerBase<Logger>.TraceWarn("Unable to get the FanSpeed Monitor {0} name to match to Fan Controller {1}", monitorId, fanControllerKnob.ID);
                        }
                    }
                    fanControllerKnob.Data.Configuration.Properties["Fans"] = string.Join(",", FanNameList.ToArray());
                }
            }
            catch(Exception e)
            {
                // An exception ends the whole pass after logging. Knobs already handled keep their
                // new "Fans" value.
                Trace.TraceError("Exception occurred matching monitors in CoolingKnob: " + e.ToString());
            }
        }
    }
}
