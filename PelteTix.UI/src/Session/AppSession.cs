using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using PelteTix.Core;
using PelteTix.UI.Dialogs;

namespace PelteTix.UI.Session;

/// <summary>
/// Process-wide state shared by every window: the propellant library (loaded once at
/// startup) and the motor currently being designed. Views get what they need from here
/// instead of holding their own copies.
///
/// Also wires the <see cref="Core.Motor"/> UI-decision hooks: core raises questions through
/// hook properties rather than opening a window directly, and this class is where those
/// hooks get their implementation.
/// </summary>
public static class AppSession
{
    /// <summary>
    /// Creates <see cref="CurrentMotor"/> with a fresh, empty motor rather than null, so
    /// handlers that wire to this property don't have to null-check before every read.
    /// Replace this whole object (rather than mutating it) to start a new design.
    /// </summary>
    public static Motor CurrentMotor { get; set; } = new();

    /// <summary>
    /// Offered as-is to every screen; newly created propellants are appended here and
    /// persisted by <see cref="SavePropellantDatabase"/>.
    /// </summary>
    public static List<Propellant> Propellants { get; }

    /// <summary>
    /// Propellants from the load that had something in the C* field that was not a number
    /// and could not be imported (that value is gone). For the startup alert - without it
    /// the load looks silent while every simulation built on a lost C* comes out wrong.
    /// </summary>
    public static IReadOnlyList<string> MissingCStarPropellantNames { get; }

    /// <summary>Writes the whole propellant library back to its default file.</summary>
    public static void SavePropellantDatabase() =>
        PropellantDatabase.Save(PropellantDatabase.DefaultPath, Propellants);

    /// <summary>
    /// Runs once, on first use of this type. The library is loaded before any hook is assigned
    /// because the resolver and propellant hooks below read Propellants.
    /// </summary>
    static AppSession()
    {
        Propellants = PropellantDatabase.Load(PropellantDatabase.DefaultPath, out var missingCStar);
        MissingCStarPropellantNames = missingCStar;

        // Exact, case-sensitive name match; the first entry wins when names repeat, and null comes
        // back when none matches.
        Grain.ResolvePropellant = name => Propellants.FirstOrDefault(p => p.Name == name);

        // No name check: an added propellant sits beside any entry of the same name, and the whole
        // library is rewritten on every add.
        Motor.AddPropellant = p =>
        {
            Propellants.Add(p);
            SavePropellantDatabase();
        };

        // Replaces every entry of the same name with the given propellant, then saves.
        Motor.PersistPropellant = p =>
        {
            // Remove before add, so exactly one entry of this name is left. The replacement goes
            // to the end of the list, not to the old entry's position.
            Propellants.RemoveAll(existing => existing.Name == p.Name);
            Propellants.Add(p);
            SavePropellantDatabase();
        };

        // === UI hooks ===
        Motor.AskPropellantCompareChoice = compareText =>
        {
            if (IsHeadless()) return Motor.PropellantCompareChoice.UseFile;
            var r = ShowDialogBlocking(() => new PropellantCompareWindow(compareText).ShowDialog<PropellantCompareResult>(GetMainWindow()));
            // Any result other than the two choices, including the enum's default value, maps to
            // UseDatabase.
            return r switch
            {
                PropellantCompareResult.UseFile => Motor.PropellantCompareChoice.UseFile,
                PropellantCompareResult.SaveAsNew => Motor.PropellantCompareChoice.SaveAsNew,
                _ => Motor.PropellantCompareChoice.UseDatabase,
            };
        };
        Motor.AskNewPropellantName = suggestedConflictingName =>
        {
            if (IsHeadless()) return suggestedConflictingName;
            // The suggestion starts from the conflicting name plus " (file)", e.g. "KNSB" becomes
            // "KNSB (file)". A null answer reaches the caller as an empty string.
            var initial = suggestedConflictingName + " (file)";
            return ShowDialogBlocking(() => new PropellantNameWindow(initial, Propellants).ShowDialog<string?>(GetMainWindow())) ?? "";
        };
        Motor.AskMissingCStar = propellantName =>
        {
            // Null is the "no C* supplied" answer, both headless and when the dialog returns
            // nothing.
            if (IsHeadless()) return null;
            return ShowDialogBlocking(() => new CStarValuePromptWindow(propellantName).ShowDialog<double?>(GetMainWindow()));
        };

        // === Message hooks ===
        Motor.ReportIssue = (message, severity) => { };

        Motor.IsActivated = () => Licensing.LicenseService.IsActivated;
        LicenseGate.LicenseSource = () =>
        {
            var stored = Licensing.LicenseStore.Load();
            // No stored license JSON gives null rather than an empty license object.
            return string.IsNullOrEmpty(stored.LicenseJson)
                ? null
                : new PelteTix.Core.SignedLicense { LicenseJson = stored.LicenseJson!, Signature = stored.Signature! };
        };
        LicenseGate.MachineIdSource = Licensing.MachineFingerprint.GetId;

        // Non-essential by the Motor hook's own contract; the messages are discarded.
        Motor.Log = _ => { };
    }

    /// <summary>
    /// Null when there is no application or it is not running a classic desktop lifetime.
    /// </summary>
    private static Window? GetMainWindow() =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    /// <summary>
    /// True in batch mode or under any of the UI automation environment variables — when a
    /// dialog hook would hang waiting for a person who isn't there. The hooks then return
    /// their non-interactive answer (use the imported propellant / the suggested name / no
    /// C*) to keep an unattended run moving instead of freezing on a modal dialog.
    /// </summary>
    public static bool IsHeadless() =>
        BatchMode.Active || Environment.GetEnvironmentVariable("PELTETIX_UI_AUTOLOAD") is not null
        || Environment.GetEnvironmentVariable("PELTETIX_UI_AUTOSIM") is not null
        || Environment.GetEnvironmentVariable("PELTETIX_UI_SAVEPNG") is not null
        || Environment.GetEnvironmentVariable("PELTETIX_UI_SAVECSV") is not null
        || Environment.GetEnvironmentVariable("PELTETIX_UI_SAVEREPORT") is not null
        || Environment.GetEnvironmentVariable("PELTETIX_UI_TESTPRINT") is not null
        || Environment.GetEnvironmentVariable("PELTETIX_UI_SHOWPRINTPICKER") is not null
        || Environment.GetEnvironmentVariable("PELTETIX_UI_SAVEXSECT") is not null
        || Environment.GetEnvironmentVariable("PELTETIX_UI_SAVEWINDOWPNG") is not null
        || Environment.GetEnvironmentVariable("PELTETIX_UI_IMPORTTESTDATA") is not null;

    private static T ShowDialogBlocking<T>(Func<Task<T>> showDialog)
    {
        // Off the UI thread, the dialog is marshalled onto the UI thread and the calling thread
        // blocks until it closes.
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.InvokeAsync(showDialog).GetAwaiter().GetResult();

        // A nested modal loop on the UI thread, so the calling Motor method can keep
        // running (and return the dialog's answer) synchronously without rewriting
        // Motor into async just to host a dialog.
        var task = showDialog();
        var frame = new DispatcherFrame();
        // Runs on the UI context. It ends the nested frame when the task finishes in any state:
        // completed, faulted or cancelled.
        _ = task.ContinueWith(_ => frame.Continue = false, TaskScheduler.FromCurrentSynchronizationContext());
        Dispatcher.UIThread.PushFrame(frame);
        // The task has finished by now, so this does not block. If the dialog task faulted, its
        // exception is rethrown here to the hook's caller.
        return task.GetAwaiter().GetResult();
    }

    /// <summary>Starts a fresh, empty motor — the File → New action's whole job.</summary>
    public static void NewMotor() => CurrentMotor = new Motor();
}
