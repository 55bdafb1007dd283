/*
 * Runs one command from the command line against the tuning service and reports to the console,
 * ending with exit code 0 when the command succeeded and 1 otherwise. Main hooks the client logger
 * so error messages show up, then Run picks the command from the first argument. Every command but
 * graphics first requires the service instance to report Loaded. Control commands build a fresh
 * PerfTuneModel and propose one value through Propose, then apply or discard it; profile commands
 * go through a ProfilesModel once its Initialize succeeds. Monitors and graphics poll once a
 * second, and autotune previews each script.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Intel.PerfTune.Instrumentation;
using Intel.PerfTune.RemotingBoundary2;
using PerfTuneCommon.DataClasses;
using PerfTuneServiceLayer;
using ClientLogger = Intel.PerfTune.Instrumentation.RemotingBoundry.Logger;

namespace PerfTuneExample
{
    /// <summary>
    /// A user interface's part against the running service, one command at a time, through the service layer:
    ///   connect | controls | apply &lt;control&gt; &lt;value&gt; [boot] | discard &lt;control&gt; &lt;value&gt;
    ///   monitors &lt;seconds&gt; | components
    ///   profiles | profiles save &lt;name&gt; | profiles apply|delete &lt;id or name&gt; | profiles rename &lt;id or name&gt; &lt;new name&gt;
    ///   profiles acdc &lt;AC profile&gt; &lt;DC profile&gt; | profiles switching on|off
    ///   graphics &lt;seconds&gt; [stop after seconds] | autotune
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // the service layer logs what the service refused (errors of a proposal, failed calls): show it
            LoggerBase<ClientLogger>.Listeners += (sender, e) =>
            {
                // Messages below Error level are dropped; only Error and above reach the console.
                if (e.Level >= TraceLevel.Error)
                {
                    Console.WriteLine("  [error] " + e.Message);
                }
            };

            int exitCode;
            try
            {
                // Run's result becomes the exit code: true gives 0, false gives 1. An exception
                // escaping any command is printed and also gives 1.
                exitCode = Run(args) ? 0 : 1;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed: " + ex.Message);
                exitCode = 1;
            }
            Environment.Exit(exitCode);
        }

        private static bool Run(string[] args)
        {
            // With no arguments the program runs "connect".
            string command = args.Length > 0 ? args[0] : "connect";
            // Checked before PerfTuneService.Instance() is called, so this command does not depend
            // on the service status.
            if (command == "graphics")
            {
                // runs the graphics stress program on this machine; needs no service
                return Graphics(Seconds(args, 1, 10), Seconds(args, 2, 0));
            }

            PerfTuneService service = PerfTuneService.Instance();
            Console.WriteLine("Service: " + service.Status);
            // Any status other than Loaded ends with exit code 1 before a command runs.
            if (service.Status != ServiceStatus.Loaded)
            {
                return false;
            }

            switch (command)
            {
                case "connect":
                    foreach (KeyValuePair<string, string> item in service.Metadata)
                    {
                        Console.WriteLine("  {0} = {1}", item.Key, item.Value);
                    }
                    return true;
                case "controls":
                    new PerfTuneModel().GetAllControls().ForEach(PrintControl);
                    return true;
                case "apply":
                    // The fourth argument must be exactly "boot" to apply for the next boot;
                    // anything else, or none, applies now.
                    return Apply(args[1], args[2], args.Length > 3 && args[3] == "boot");
                case "discard":
                    return Discard(args[1], args[2]);
                case "monitors":
                    return Monitors(Seconds(args, 1, 3));
                case "components":
                    SystemInfoModel systemInfo = new SystemInfoModel();
                    if (!systemInfo.Initialize())
                    {
                        return false;
                    }
                    foreach (ComponentInfo component in systemInfo.GetSystemComponents())
                    {
                        Console.WriteLine("{0} / {1}: {2}", component.Category, component.Name, component.Value);
                    }
                    return true;
                case "profiles":
                    return Profiles(args);
                case "autotune":
                    // The explicit cast throws InvalidCastException if Tuning is not an
                    // IAutoTuning, which Main turns into exit code 1.
                    return AutoTune((IAutoTuning)service.Tuning);
                default:
                    Console.WriteLine("Unknown command: " + command);
                    return false;
            }
        }

        private static int Seconds(string[] args, int index, int defaultSeconds)
        {
            // Reads an optional whole number at the given index. For example, "monitors" alone
            // gives 3 and "monitors 5" gives 5. Text that is not a number throws FormatException.
            return args.Length > index ? int.Parse(args[index], CultureInfo.InvariantCulture) : defaultSeconds;
        }

        private static void PrintControl(TuningControl control)
        {
            Console.WriteLine("{0} ({1}, {2}): active {3}, proposed {4}, default {5}{6}{7}", control.Id, control.Name, control.Category,
                control.ActiveValue.Display, control.ProposedValue.Display, control.DefaultValue.Display,
                control.IsSettable ? ", settable" : string.Empty, control.IsRebootRequired ? ", reboot required" : string.Empty);
            // Each possible value is shown as raw=display, with the raw number in invariant
            // culture.
            List<string> values = control.PossibleValues.Select(v => v.RawValue.ToString(CultureInfo.InvariantCulture) + "=" + v.Display).ToList();
            if (values.Count > 0)
            {
                // Up to six values are listed in full. With 20 values, only the first and last are
                // printed, joined by "..", followed by "(20 values)".
                Console.WriteLine("    values: " + (values.Count <= 6 ? string.Join(" ", values) : values.First() + " .. " + values.Last() + " (" + values.Count + " values)"));
            }
            XmpTuningControl xmp = control as XmpTuningControl;
            if (xmp != null)
            {
                Console.WriteLine("    XMP profile 1: {0} {1} supported {2}; profile 2: {3} {4} supported {5}",
                    xmp.Profile1, xmp.Platform1, xmp.Profile1IsSupported, xmp.Profile2, xmp.Platform2, xmp.Profile2IsSupported);
            }
        }

        /// <summary>
        /// The control's value given as its raw number; a number the control does not offer is proposed as it is.
        /// </summary>
        private static TuningValue FindValue(TuningControl control, string text)
        {
            // Parsed with the invariant culture, so "1.5" reads the same under any locale. The
            // first possible value with an equal raw number that is not the auto entry wins.
            decimal raw = decimal.Parse(text, CultureInfo.InvariantCulture);
            return control.PossibleValues.FirstOrDefault(v => v.RawValue == raw && !v.IsAuto)
                   ?? new TuningValue { Display = text, RawValue = raw, Value = new ValueID(raw) };
        }

        private static string ValueIn(TuningProfile profile, string controlId)
        {
            TuningItem item = profile.ProposedValues.FirstOrDefault(i => i.ControlId == controlId);
            // A profile without an item for the control shows "(unchanged)".
            return item == null ? "(unchanged)" : item.ProposedValue.Display;
        }

        private static bool Propose(PerfTuneModel model, string controlId, string value)
        {
            // Single throws when no control, or more than one, has the id; Main reports it.
            TuningControl control = model.GetAllControls().Single(c => c.Id == controlId);
            TuningProfile proposal;
            // A refused proposal returns false, so Apply and Discard stop before applying or
            // discarding anything.
            if (!model.ProposeChange(control, FindValue(control, value), out proposal))
            {
                Console.WriteLine("Proposal of {0} = {1} refused", controlId, value);
                return false;
            }
            Console.WriteLine("Proposed {0}: {1}{2}", controlId, ValueIn(proposal, controlId), proposal.RebootRequired ? " (reboot required)" : string.Empty);
            return true;
        }

        private static bool Apply(string controlId, string value, bool forNextBoot)
        {
            PerfTuneModel model = new PerfTuneModel();
            TuningProfile active;
            // The && means Apply only runs after an accepted proposal.
            if (!Propose(model, controlId, value) || !model.Apply(forNextBoot, out active))
            {
                return false;
            }
            // Controls are loaded again and looked up anew, so the read-back does not reuse the
            // control object from before the apply.
            model.LoadControls();
            TuningControl control = model.GetAllControls().Single(c => c.Id == controlId);
            Console.WriteLine("Read back {0}: active {1}, boot {2}", controlId, control.ActiveValue.Display, control.BootValue.Display);
            return true;
        }

        private static bool Discard(string controlId, string value)
        {
            PerfTuneModel model = new PerfTuneModel();
            if (!Propose(model, controlId, value))
            {
                return false;
            }
            TuningProfile discarded;
            model.DiscardChanges(out discarded);
            // The value printed comes from the profile DiscardChanges hands back, showing what
            // stays proposed for the control.
            Console.WriteLine("Discarded; proposed {0} now: {1}", controlId, ValueIn(discarded, controlId));
            return true;
        }

        private static bool Monitors(int seconds)
        {
            MonitoringModel model = new MonitoringModel();
            model.OnLostConnection += () => Console.WriteLine("Lost the connection to the service");
            // The list is fetched once before Start; the same monitor objects are printed each
            // second, reading their current values.
            List<BasicMonitor> monitors = model.GetAvailableMonitors();
            model.Start();
            for (int second = 1; second <= seconds; second++)
            {
                // With 3 seconds, the lines are printed at about 1.5, 2.5 and 3.5 seconds after
                // Start.
                Thread.Sleep(second == 1 ? 1500 : 1000); // the model reads the service once a second
                Console.WriteLine("After {0} s:", second);
                foreach (BasicMonitor monitor in monitors)
                {
                    Console.WriteLine("  {0} ({1}): {2}{3}  [{4}..{5}]", monitor.DisplayName, monitor.Id,
                        monitor.Value.ToString("0.###", CultureInfo.InvariantCulture), monitor.Units, monitor.Minimum, monitor.Maximum);
                }
            }
            model.Stop();
            return true;
        }

        private static SavedProfile FindProfile(ProfilesModel model, string idOrName)
        {
            // Matches either the id or the name and takes the earliest match; First throws
            // InvalidOperationException when nothing matches.
            return model.GetProfiles().First(p => p.Id == idOrName || p.Name == idOrName);
        }

        private static bool Profiles(string[] args)
        {
            ProfilesModel model = new ProfilesModel();
            if (!model.Initialize())
            {
                return false;
            }

            // Without an action, the profiles are listed.
            string action = args.Length > 1 ? args[1] : "list";
            switch (action)
            {
                case "list":
                    foreach (SavedProfile profile in model.GetProfiles())
                    {
                        // Hidden profiles are listed as well, marked "hidden".
                        Console.WriteLine("{0} \"{1}\": {2} values{3}{4}, modified {5}", profile.Id, profile.Name, profile.TuningProfile.ProposedValues.Count,
                            profile.IsReadOnly ? ", read only" : string.Empty, profile.IsUserVisible ? string.Empty : ", hidden", profile.ModifiedDate);
                    }
                    Console.WriteLine("AC/DC switching enabled: " + model.IsPowerSwitchingEnabled());
                    return true;
                case "save":
                    // the active state, saved under a name
                    string id;
                    // Saves the currently active tuning from a new PerfTuneModel as a user-visible
                    // profile under the name given.
                    SavedProfile saved = new SavedProfile { Name = args[2], IsUserVisible = true, TuningProfile = new PerfTuneModel().GetActiveProfile() };
                    bool created = model.CreateProfile(saved, out id);
                    // The id is printed whatever CreateProfile returned; the exit code carries the
                    // result.
                    Console.WriteLine("Saved \"{0}\" as {1}", args[2], id);
                    return created;
                case "apply":
                    PerfTuneModel tuning = new PerfTuneModel();
                    TuningProfile proposal, active;
                    bool invalidItems;
                    // Proposes the whole stored profile, then applies it now (false, not for the
                    // next boot). Apply runs only when the proposal was accepted.
                    bool applied = tuning.ProposeChange(FindProfile(model, args[2]).TuningProfile, out proposal, out invalidItems)
                                   && tuning.Apply(false, out active);
                    Console.WriteLine("Applied: {0}{1}", applied, invalidItems ? " (some values were not for this machine)" : string.Empty);
                    return applied;
                case "rename":
                    model.RenameProfile(FindProfile(model, args[2]).Id, args[3]);
                    // The name printed is read back through a lookup by the new name.
                    Console.WriteLine("Renamed to \"{0}\"", FindProfile(model, args[3]).Name);
                    return true;
                case "delete":
                    bool deleted = model.DeleteProfile(FindProfile(model, args[2]).Id);
                    Console.WriteLine("Deleted: " + deleted);
                    return deleted;
                case "acdc":
                    // The first profile argument is passed as the AC profile and the second as the
                    // DC profile; both are resolved before the call.
                    bool set = model.SetAcDcProfiles(FindProfile(model, args[2]).Id, FindProfile(model, args[3]).Id);
                    Console.WriteLine("AC/DC switching enabled: " + model.IsPowerSwitchingEnabled());
                    return set;
                case "switching":
                    // Only "on" enables switching; any other word disables it.
                    bool switched = model.EnablePowerSwitching(args[2] == "on");
                    Console.WriteLine("AC/DC switching enabled: " + model.IsPowerSwitchingEnabled());
                    return switched;
                default:
                    Console.WriteLine("Unknown profiles action: " + action);
                    return false;
            }
        }

        /// <summary>
        /// Runs the test for the given number of seconds. A stopAfter of 0 lets it run to its end;
        /// for example, "graphics 10 4" stops it after about 4 seconds.
        /// </summary>
        private static bool Graphics(int seconds, int stopAfter)
        {
            PerfTuneServiceLayer.GraphicsStressTest test = new PerfTuneServiceLayer.GraphicsStressTest();
            test.Start(TimeSpan.FromSeconds(seconds));
            DateTime started = DateTime.Now;
            // The status is refreshed only by UpdateStatus after each one-second sleep, so the
            // loop sees a change at most once a second.
            while (test.Status.State == TestState.Running)
            {
                Console.WriteLine("Graphics stress test: {0}, {1:0}%", test.Status.State, test.Status.ProgressPercentage);
                // Checked before sleeping, so the stop happens on the first poll at or past the
                // limit.
                if (stopAfter > 0 && DateTime.Now - started >= TimeSpan.FromSeconds(stopAfter))
                {
                    test.Stop();
                    break;
                }
                Thread.Sleep(1000);
                test.UpdateStatus();
            }
            Console.WriteLine("Graphics stress test: {0}, {1:0}%", test.Status.State, test.Status.ProgressPercentage);
            // Any final state other than Error counts as success, including a test stopped early.
            return test.Status.State != TestState.Error;
        }

        private static bool AutoTune(IAutoTuning autoTuning)
        {
            foreach (IAutoTune script in autoTuning.AutoTuneScripts)
            {
                Console.WriteLine("Script {0}: tuning times {1}; voltage specifications {2}", script.ID,
                    string.Join(", ", script.TuningTimes.Select(t => t.ID.ToString())),
                    string.Join(", ", script.VoltageSpecifications.Select(v => v.ID.ToString())));

                // preview with the first tuning time and voltage specification
                ITuningTime time = script.TuningTimes.FirstOrDefault();
                IVoltageSpecification voltage = script.VoltageSpecifications.FirstOrDefault();
                // A script that lacks a tuning time or a voltage specification is listed but not
                // previewed.
                if (time == null || voltage == null)
                {
                    continue;
                }
                // The preview uses the script's own Configuration with the first tuning time and
                // voltage specification.
                IAutoTunePreview preview = autoTuning.PreviewAutoTune(script.ID, time.ID, voltage.ID, script.Configuration);
                Console.WriteLine("  preview ({0}, {1}): {2} to {3}", time.ID, voltage.ID, preview.LowEstimate, preview.HighEstimate);
                foreach (string stage in preview.Stages)
                {
                    Console.WriteLine("    stage: " + stage);
                }
                foreach (KeyValuePair<KnobID, IValue> limit in preview.VoltageLimits)
                {
                    Console.WriteLine("    voltage limit {0}: {1}", limit.Key, limit.Value.Display);
                }
            }
            return true;
        }
    }
}
