using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace PelteTix.UI
{
    /// Command-line batch mode: if `-infile` and `-outfile` are on the command line, PelteTix simulates the
    /// .bsx and writes the burn data as CSV without ever opening a window. Returns true only when it was in fact asked
    /// to run in batch mode - anything else falls through to the normal Avalonia startup.
    /// The build is a GUI-subsystem exe, so Console output only lands somewhere visible when the console
    /// is attached or redirected - a shell does not wait for a Windows GUI app and usually returns immediately. The
    /// result is therefore also published on the exit code (readable with `Start-Process -Wait` /
    /// PowerShell's `$?` / cmd's `%ERRORLEVEL%`), which works per-run rather than depending on AttachConsole's behaviour.
    internal static class BatchMode
    {
        private const int ExitOk = 0;
        private const int ExitFailed = 1;   // bad file, parse error, simulation could not complete, or a write failed
        private const int ExitUsage = 2;   // missing/unrecognised switches
        private const int ExitNotLicensed = 3;   // batch mode is a personal/commercial feature

        // When launched from a real console (PowerShell / cmd without redirection) Console.Out/
        // Console.Error are usually empty, because a Windows-subsystem EXE does not inherit the parent's
        // stdout/stderr handles, so the usage text and parse issues would otherwise be silently lost. AttachConsole
        // makes this process attach to the shell's console (when explicitly started from one); it fails harmlessly when
        // redirected to a file/pipe.
        private const uint ATTACH_PARENT_PROCESS = unchecked((uint)-1);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(uint dwProcessId);

        private const string UsageText =
@"
Usage: PelteTix -infile <motor.bsx> -outfile <results.csv> [-units metric|imperial]

  Simulates a motor file and writes the burn data as CSV, without opening a window.
  Requires an activated personal or commercial license. Not available on an
  educational license, or in trial/unlicensed mode.

  Units default to the saved display setting. Exit code 0 on success, 1 if the
  simulation or file access failed, 2 for a usage error, 3 if the license does
  not cover batch mode.

  A shell does not wait for a GUI-subsystem process. To wait for the run and read
  its exit code, redirect the output - 'peltetix ... | Out-Null' in PowerShell,
  'peltetix ... > log.txt' in cmd - or use Start-Process -Wait.

";

        /// True once the process has run in batch mode, so App skips the normal window startup.
        public static bool Active { get; private set; }

        /// Clears the batch-mode flag; used by tests.
        internal static void ResetForTesting() => Active = false;

        /// Batch mode is a personal/commercial feature - an educational install gets no access. Pure
        /// so the rule can be tested without state.
        internal static bool TierMayRunBatch(bool licensed, string tier) =>
            licensed && Core.LicenseTier.Normalize(tier) != "edu";

        private static void AttachToParentConsole()
        {
            // kernel32 exists only on Windows, so this is skipped elsewhere.
            if (!OperatingSystem.IsWindows()) return;
            try
            {
                if (!AttachConsole(ATTACH_PARENT_PROCESS)) return;   // no parent console to attach to; output stays as it was
                // AttachConsole on its own does NOT re-establish .NET's console writers - they bind to the standard
                // handles from when the GUI-subsystem process started, which had none, so they keep writing to a null.
                // Re-opening the now-attached standard handles rebinds the writers to the attached console.
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
                Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
            }
            catch { }
        }

        public static bool TryRun(string[] args, out int exitCode)
        {
            exitCode = ExitOk;

            if (args == null || args.Length == 0) return false;
            // Only treat this as batch mode when at least one argument is a recognisable switch - so a stray positional argument
            // still shows the window instead of exiting.
            bool anySwitch = false;
            // A lone "-" is too short to count as a switch, so an argument list made only of
            // positional values and lone dashes still opens the window.
            foreach (var a in args) if (a != null && a.Length > 1 && a[0] == '-') { anySwitch = true; break; }
            if (!anySwitch) return false;

            AttachToParentConsole();

            string? inFile = null, outFile = null, units = null;
            var unknown = new System.Collections.Generic.List<string>();
            bool sawSwitch = false;

            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i] ?? "";
                if (a.Length == 0 || a[0] != '-') continue;   // not a switch - ignore stray positional args
                // Leading dashes are all stripped and matching ignores case, so "--InFile" is the
                // same as "-infile".
                switch (a.TrimStart('-').ToLowerInvariant())
                {
                    // ValueAfter does not advance i, so the value is visited again on the next
                    // pass. It is skipped by the '-' check above only because values normally do
                    // not start with a dash. A value like "-x" would also be read as an option.
                    case "infile": inFile = ValueAfter(args, i); sawSwitch = true; break;
                    case "outfile": outFile = ValueAfter(args, i); sawSwitch = true; break;
                    // -units does not set sawSwitch, so "-units metric" on its own still launches
                    // the GUI.
                    case "units": units = ValueAfter(args, i); break;
                    // Help wins over every other check, including missing infile/outfile, and
                    // exits 0 without setting Active.
                    case "help":
                    case "?":
                        Console.Out.Write(UsageText);
                        exitCode = ExitOk;
                        return true;
                    default: unknown.Add(a); break;
                }
            }

            // No infile/outfile switch at all -> not batch mode; let the GUI launch normally.
            if (!sawSwitch) return false;
            // A switch given last with no value comes back null from ValueAfter and lands here.
            // The missing-file error is reported before any unrecognised options.
            if (string.IsNullOrWhiteSpace(inFile) || string.IsNullOrWhiteSpace(outFile))
            {
                Console.Error.WriteLine("peltetix: -infile and -outfile must both be given.");
                Console.Error.Write(UsageText);
                exitCode = ExitUsage;
                return true;
            }
            if (unknown.Count > 0)
            {
                Console.Error.WriteLine("peltetix: unrecognized option(s): " + string.Join(", ", unknown));
                Console.Error.Write(UsageText);
                exitCode = ExitUsage;
                return true;
            }

            bool? metricOverride = null;
            if (units != null)
            {
                switch (units.ToLowerInvariant())
                {
                    case "metric": metricOverride = true; break;
                    case "imperial": metricOverride = false; break;
                    // Unlike the other usage errors, a bad -units value prints no usage text.
                    default:
                        Console.Error.WriteLine("peltetix: -units must be 'metric' or 'imperial'.");
                        exitCode = ExitUsage;
                        return true;
                }
            }

            // Active is set only when a simulation is actually attempted. Help and usage errors
            // return true with Active still false.
            Active = true;
            exitCode = Run(inFile, outFile, metricOverride);
            return true;
        }

        private static string? ValueAfter(string[] args, int i) =>
            (i + 1 < args.Length) ? args[i + 1] : null;

        private static int Run(string inFile, string outFile, bool? metricOverride)
        {
            // The input file is checked before the license, so a missing file gives exit 1 even on
            // an unlicensed install.
            if (!File.Exists(inFile))
            {
                Console.Error.WriteLine("peltetix: input file not found: " + inFile);
                return ExitFailed;
            }

            var issues = new System.Collections.Generic.List<string>();
            var criticals = new System.Collections.Generic.List<string>();

            try
            {
                // Same persisted settings as the GUI, so batch output matches what the user normally gets. -units
                // overrides the saved unit choice for this run only (it does not rewrite the settings).
                var settings = Session.AppSettings.Load();
                Session.SimulationSettings.ApplyToCore(settings);
                bool metric = metricOverride ?? settings.MetricUnits;
                int burnDecimals = metric ? 6 : 5;
                int curveDecimals = metric ? 8 : 7;

                // Wire the propellant hooks to the session's propellants library so added or updated propellants land there.
                var propellants = Session.AppSession.Propellants;
                Core.Motor.AddPropellant = p => propellants.Add(p);
                // The propellant name acts as the key. Persisting removes every entry with that
                // name first, so the library never holds two propellants with one name.
                Core.Motor.PersistPropellant = p => { propellants.RemoveAll(prop => prop.Name == p.Name); propellants.Add(p); };

                // The batch entry point never opens a window, so enforce licensing in batch mode too.
                bool licensed = Core.LicenseGate.IsLicensed();
                string tier = Core.LicenseGate.Tier;
                // The license is checked after settings and hooks are in place but before the
                // motor file is read or anything is written.
                if (!TierMayRunBatch(licensed, tier))
                {
                    Console.Error.WriteLine(licensed
                        ? "peltetix: batch mode is not available on an educational license. It requires an activated personal or commercial license. Contact support@vendor.example if you need it for teaching or research."
                        : "peltetix: batch mode requires an activated personal or commercial license. Trial and unlicensed installations cannot run it - activate PelteTix (Help > Activate PelteTix) and try again.");
                    return ExitNotLicensed;
                }

                // The reporter must be installed before ReadFromFile so that parse problems are
                // collected as well as burn problems.
                Core.Motor.ReportIssue = (msg, sev) =>
                {
                    (sev == Core.Motor.IssueSeverity.Critical ? criticals : issues).Add(msg);
                };
                var motor = new Core.Motor();
                Session.AppSession.CurrentMotor = motor;

                motor.ReadFromFile(inFile);
                // default(CancellationToken) can never be cancelled, so the burn always runs to
                // its own end.
                bool ok = motor.DoBurn(false, null, default(CancellationToken));

                foreach (var msg in issues) Console.Error.WriteLine("peltetix: " + msg);
                if (criticals.Count > 0 || !ok)
                {
                    foreach (var msg in criticals) Console.Error.WriteLine("peltetix: " + msg);
                    // This generic line appears only when DoBurn failed without reporting any
                    // critical reason.
                    if (criticals.Count == 0) Console.Error.WriteLine("peltetix: simulation did not complete.");
                    return ExitFailed;
                }

                // The CSV is written only after a clean burn, so a failed run leaves the output
                // path untouched. A write failure is caught below and gives exit 1.
                motor.ExportCSV(outFile, burnDecimals, curveDecimals, false, "");
                // On success the output path is the only text sent to stdout, so a script can
                // capture it.
                Console.Out.WriteLine(outFile);
                return ExitOk;
            }
            catch (Exception ex)
            {
                // Every unexpected exception, including one from reading or exporting, becomes
                // exit 1 after being logged.
                Diagnostics.ActivityLog.LogException("BatchMode", ex);
                Console.Error.WriteLine("peltetix: " + ex.Message);
                return ExitFailed;
            }
        }
    }
}
