/*
 * Drives the main window headless through its menus and dialog buttons to check startup and the
 * Help-menu jobs. Each test first writes a known settings file through PrepareSettings, then opens
 * windows with OpenMainWindowAsync. Dialogs are found among the main window's OwnedWindows by
 * polling WaitForAsync, and clicks are simulated by raising Click routed events rather than
 * pointer input. Tests that point the app at a local stub server or a temporary home use
 * process-wide environment variables and restore the previous values in finally blocks. The class
 * is in the "LicenseGate" xUnit collection, so its tests never run in parallel with other classes
 * of that collection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using PelteTix.Stubs;
using PelteTix.UI;
using PelteTix.UI.Diagnostics;
using PelteTix.UI.Dialogs;
using PelteTix.UI.Licensing;
using PelteTix.UI.Session;
using Xunit;

namespace PelteTix.Tests;

// Startup and the Help-menu jobs of the main window, run headless through its own menus and dialogs.
[Collection("LicenseGate")]
public class UiHelpJobsTests
{
    /// <summary>
    /// One settings file carries three starts: a decline leaves the flag false and hides the
    /// window, an accept stores the acceptance, and a third start shows no owned window at all.
    /// </summary>
    [Fact]
    public Task FirstStartAsksForTheAgreementDeclineClosesAcceptIsNotAskedAgain() => HeadlessUi.Run(async () =>
    {
        // Overrides the acceptance that PrepareSettings records, so the first start finds the
        // agreement unaccepted.
        PrepareSettings(s => s.LicenseAgreementAccepted = false);

        MainWindow declined = await OpenMainWindowAsync();
        // The agreement dialog appears as an owned window some time after Show, so it is polled
        // for rather than read at once.
        Click(await WaitForAsync(() => declined.OwnedWindows.OfType<LicenseAgreementWindow>().FirstOrDefault()), "DeclineButton");
        // WaitForAsync only stops on a non-null result, so the probe returns the window only once
        // it is no longer visible.
        await WaitForAsync(() => declined.IsVisible ? null : declined);
        Assert.False(AppSettings.Load().LicenseAgreementAccepted);

        MainWindow accepted = await OpenMainWindowAsync();
        Click(await WaitForAsync(() => accepted.OwnedWindows.OfType<LicenseAgreementWindow>().FirstOrDefault()), "AcceptButton");
        // The acceptance reaches the file some time after the click, so the test waits until a
        // fresh Load sees it.
        await WaitForAsync(() => AppSettings.Load().LicenseAgreementAccepted ? accepted : null);
        // A null Reason means the gate has nothing left that would make it ask again on the next
        // start.
        Assert.Null(LicenseAcceptanceGate.Reason(AppSettings.Load()));
        accepted.Close();

        MainWindow again = await OpenMainWindowAsync();
        // This is a fixed pause rather than a poll, because the assertion is that nothing appears.
        await Task.Delay(100);
        Assert.Empty(again.OwnedWindows);
        again.Close();
    });

    [Fact]
    public void LicenseTermsBreakLinesOnlyBetweenParagraphs()
    {
        // The window wraps the text itself; a hard break inside a paragraph leaves ragged half lines.
        foreach (string paragraph in LicenseTerms.Text.Split("\n\n").Skip(1))
            Assert.DoesNotContain('\n', paragraph.Trim());
    }

    /// <summary>
    /// Points HOME at an empty temp folder with XDG_CONFIG_HOME unset, then checks where Save
    /// creates the settings file.
    /// </summary>
    [Fact]
    public void SettingsLandUnderHomeWhenItHasNoConfigFolderYet()
    {
        // These are process-wide, so they are captured here and put back in finally for the tests
        // that run after this one.
        string? home = Environment.GetEnvironmentVariable("HOME"), xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        string workingFolder = Environment.CurrentDirectory;
        string freshHome = Directory.CreateTempSubdirectory("peltetix-home-").FullName;
        string startFolder = Directory.CreateTempSubdirectory("peltetix-cwd-").FullName;
        try
        {
            Environment.SetEnvironmentVariable("HOME", freshHome);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            // A fresh working folder makes a settings folder written relative to the current
            // directory show up in the last assertion.
            Environment.CurrentDirectory = startFolder;
            new AppSettings { AutoSimulate = false }.Save();
            Assert.False(AppSettings.Load().AutoSimulate);
            // With XDG_CONFIG_HOME unset, the file is expected under .config inside HOME.
            Assert.True(File.Exists(Path.Combine(freshHome, ".config", "PelteTix", "appsettings.json")));
            Assert.False(Directory.Exists(Path.Combine(startFolder, "PelteTix")));
        }
        finally
        {
            Environment.CurrentDirectory = workingFolder;
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", xdg);
        }
    }

    /// <summary>
    /// The saved placement must be applied when the window opens, and the moved position written
    /// back when it closes.
    /// </summary>
    [Fact]
    public Task WindowPlacementIsRestoredAndStoredOnClose() => HeadlessUi.Run(async () =>
    {
        PrepareSettings(_ => { });
        new WindowSettings { Left = 60, Top = 50, Width = 1200, Height = 800 }.Save();

        // Constructed directly rather than through OpenMainWindowAsync, so the startup location
        // can be checked before Show.
        var window = new MainWindow();
        // A desktop centres a CenterScreen window over the saved position (headless doesn't).
        Assert.Equal(WindowStartupLocation.Manual, window.WindowStartupLocation);
        window.Show();
        await Task.Delay(100);
        Assert.Equal(new PixelPoint(60, 50), window.Position);
        Assert.Equal(1200, window.Width);

        // Only the position moves, so the stored tuple expects the new 70,80 with the saved
        // 1200x800 size unchanged.
        window.Position = new PixelPoint(70, 80);
        window.Close();
        WindowSettings stored = WindowSettings.Load();
        Assert.Equal((70, 80, 1200, 800), (stored.Left, stored.Top, stored.Width, stored.Height));
    });

    [Fact]
    public Task GrainGraphSplitIsRestoredAndStoredOnClose() => HeadlessUi.Run(async () =>
    {
        PrepareSettings(_ => { });
        new WindowSettings { GrainGraphSplit = 0.3 }.Save();
        MainWindow window = await OpenMainWindowAsync();
        window.Close();
        // 0.3 must survive one open and close; the double is compared to six decimal places.
        Assert.Equal(0.3, WindowSettings.Load().GrainGraphSplit, 6);
    });

    [Fact]
    public Task AboutShowsTheVersionAndThatThisCopyIsNotActivated() => HeadlessUi.Run(async () =>
    {
        PrepareSettings(_ => { });
        MainWindow window = await OpenMainWindowAsync();
        Click(Menu(window, "_About PelteTix"));
        AboutWindow about = await WaitForAsync(() => window.OwnedWindows.OfType<AboutWindow>().FirstOrDefault());

        Assert.StartsWith("Version ", about.FindControl<TextBlock>("VersionText")!.Text);
        // PrepareSettings records no activation, so the About status line reads as not activated.
        Assert.Equal("Status: Not activated", about.FindControl<TextBlock>("StatusText")!.Text);
        about.Close();
        window.Close();
    });

    [Fact]
    public Task ActivationIsRefusedOnlineAndABadOfflineLicenseIsRefused() => HeadlessUi.Run(async () =>
    {
        PrepareSettings(_ => { });
        // The previous value is restored in finally so other tests still reach their usual server.
        string? previous = Environment.GetEnvironmentVariable("PELTETIX_SERVER_URL");
        using var server = new LicenseServerStub();
        // Set before the window opens; the activation dialog reaches the local stub through this
        // variable.
        Environment.SetEnvironmentVariable("PELTETIX_SERVER_URL", server.BaseUrl);
        MainWindow window = await OpenMainWindowAsync();
        try
        {
            Click(Menu(window, "_Activate..."));
            ActivationWindow dialog = await WaitForAsync(() => window.OwnedWindows.OfType<ActivationWindow>().FirstOrDefault());
            TextBlock result = dialog.FindControl<TextBlock>("ResultText")!;
            dialog.FindControl<TextBox>("EmailBox")!.Text = "buyer@example.com";

            Click(dialog, "ActivateButton");
            // The online attempt answers asynchronously, so the result line is polled; the copy
            // must stay unactivated afterwards.
            await WaitForAsync(() => result.Text?.Contains("stand-in") == true ? result : null);
            Assert.False(LicenseService.IsActivated);

            // The offline request text must parse back through TryReadRequest and carry the typed
            // email and this machine's id.
            Click(dialog, "CreateRequestButton");
            Assert.True(OfflineActivation.TryReadRequest(dialog.FindControl<TextBox>("RequestBox")!.Text!, out var request));
            Assert.Equal(("buyer@example.com", LicenseService.MachineId), (request!.Email, request.MachineId));

            dialog.FindControl<TextBox>("LicenseBox")!.Text = "BSLIC1-bm90IGEgbGljZW5zZQ";
            // This input fails the format check, so the format message is shown and no signature
            // check is reached.
            Click(dialog, "ImportLicenseButton");
            Assert.Contains("doesn't look like a PelteTix license", result.Text);
            // Well formed, but not signed by the licensing server's key.
            dialog.FindControl<TextBox>("LicenseBox")!.Text =
                """{"status":"active","license":"{\"email\":\"buyer@example.com\"}","signature":"AAAA"}""";
            Click(dialog, "ImportLicenseButton");
            // The second input passes the format check, so it is refused at the verification step
            // instead.
            Assert.Contains("didn't pass verification", result.Text);
            Assert.False(LicenseService.IsActivated);
            // The window title keeps its unregistered prefix after both refusals.
            Assert.StartsWith("[Unregistered", window.Title);
            dialog.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("PELTETIX_SERVER_URL", previous);
            window.Close();
        }
    });

    [Fact]
    public Task ActivationEmailIsKeptThroughTheMainWindowsNextSettingsSave() => HeadlessUi.Run(async () =>
    {
        // Starts with no remembered email, so any email shown later comes from this run.
        PrepareSettings(s => s.LastActivationEmail = "");
        MainWindow window = await OpenMainWindowAsync();
        Click(Menu(window, "_Activate..."));
        ActivationWindow dialog = await WaitForAsync(() => window.OwnedWindows.OfType<ActivationWindow>().FirstOrDefault());
        dialog.FindControl<TextBox>("EmailBox")!.Text = "keeper@example.com";
        // Only the offline request is created and no activation happens; the email must still be
        // remembered.
        Click(dialog, "CreateRequestButton");
        dialog.Close();
        await Task.Delay(100);

        // The theme switch is the main window's next settings save here; it must not drop the
        // email the dialog recorded.
        Click(Menu(window, "_Light"));
        Click(Menu(window, "_Activate..."));
        dialog = await WaitForAsync(() => window.OwnedWindows.OfType<ActivationWindow>().FirstOrDefault());
        Assert.Equal("keeper@example.com", dialog.FindControl<TextBox>("EmailBox")!.Text);
        dialog.Close();
        window.Close();
    });

    [Fact]
    public Task CheckForUpdatesSaysCurrentAndOffersANewerVersionWithItsNotes() => HeadlessUi.Run(async () =>
    {
        PrepareSettings(_ => { });
        string? previous = Environment.GetEnvironmentVariable("PELTETIX_UPDATE_URL");
        // This stub reports the app's own version, so the check finds nothing newer.
        using var current = new LicenseServerStub(currentVersion: LicenseAcceptanceGate.CurrentAppVersion);
        using var newer = new LicenseServerStub(currentVersion: "99.0.0.0");
        MainWindow window = await OpenMainWindowAsync();
        try
        {
            // The variable is changed after the window opened, and the second check picks up the
            // other stub, so it is read each time the check runs.
            Environment.SetEnvironmentVariable("PELTETIX_UPDATE_URL", current.BaseUrl + "/bs4/version.json");
            Click(Menu(window, "Check for _Updates..."));
            AlertWindow alert = await WaitForAsync(() => window.OwnedWindows.OfType<AlertWindow>().FirstOrDefault());
            Assert.StartsWith("You're running the latest version", alert.FindControl<TextBlock>("MessageText")!.Text);
            alert.Close();

            Environment.SetEnvironmentVariable("PELTETIX_UPDATE_URL", newer.BaseUrl + "/bs4/version.json");
            Click(Menu(window, "Check for _Updates..."));
            UpdateAvailableWindow offer = await WaitForAsync(() => window.OwnedWindows.OfType<UpdateAvailableWindow>().FirstOrDefault());
            Assert.StartsWith("PelteTix 99.0.0.0 is available", offer.FindControl<TextBlock>("MessageText")!.Text);
            Assert.NotEmpty(offer.FindControl<StackPanel>("NotesPanel")!.Children);
            // NoButton declines the offer, so the test ends without starting an update.
            Click(offer, "NoButton");
        }
        finally
        {
            Environment.SetEnvironmentVariable("PELTETIX_UPDATE_URL", previous);
            window.Close();
        }
    });

    [Fact]
    public Task ActivityLoggingWritesToTheLogFolderOnlyWhileOn() => HeadlessUi.Run(async () =>
    {
        // Starts with logging off, so the first click is the one that turns it on.
        PrepareSettings(s => s.ActivityLoggingEnabled = false);
        MainWindow window = await OpenMainWindowAsync();
        MenuItem logging = Menu(window, "Activity _Logging");

        // The check mark is set by the test before Click is raised; the handler then acts on that
        // state.
        logging.IsChecked = true;
        Click(logging);
        Assert.True(AppSettings.Load().ActivityLoggingEnabled);
        string log = ActivityLog.CurrentLogPath!;
        // The log folder is logs under PelteTix in the platform's ApplicationData folder.
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelteTix", "logs"),
            Path.GetDirectoryName(log));
        Assert.Contains("Activity logging enabled", File.ReadAllText(log));

        logging.IsChecked = false;
        Click(logging);
        // The file length is taken after logging is switched off; an unchanged length proves the
        // Log call wrote nothing.
        long length = new FileInfo(log).Length;
        ActivityLog.Log("Test", "not written");
        Assert.Equal(length, new FileInfo(log).Length);
        Assert.False(AppSettings.Load().ActivityLoggingEnabled);
        window.Close();
    });

    [Fact]
    public Task BsxAssociationIsOfferedOnlyOnWindows() => HeadlessUi.Run(async () =>
    {
        PrepareSettings(_ => { });
        MainWindow window = await OpenMainWindowAsync();
        MenuItem item = Menu(window, "Make PelteTix the Default for ._bsx Files");
        // The menu item is visible exactly when the tests run on Windows.
        Assert.Equal(OperatingSystem.IsWindows(), item.IsVisible);
        if (!OperatingSystem.IsWindows())
        {
            // Reached anyway, it says why nothing was done.
            Click(item);
            AlertWindow alert = await WaitForAsync(() => window.OwnedWindows.OfType<AlertWindow>().FirstOrDefault());
            Assert.Contains("only settable on Windows", alert.FindControl<TextBlock>("MessageText")!.Text);
            alert.Close();
        }
        window.Close();
    });

    [Fact]
    public Task CrashDialogShowsTheErrorAndWaitsUntilClosed() => HeadlessUi.Run(async () =>
    {
        CrashDialog? shown = null;
        using IDisposable watch = Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => shown ??= w as CrashDialog);
        var error = new InvalidOperationException("boom in a worker");

        // Program's handler calls it from whichever thread failed; from a worker it is shown on the UI thread.
        Task showing = Task.Run(() => CrashDialog.Show(error));
        CrashDialog dialog = await WaitForAsync(() => shown);
        Assert.Contains("boom in a worker", dialog.FindControl<TextBox>("DetailsBox")!.Text);
        // Show has not returned while the dialog is open: it blocks the calling thread until the
        // dialog is closed.
        Assert.False(showing.IsCompleted);

        Click(dialog, "CloseButton");
        // After Close, Show must return within two seconds or the wait throws.
        await showing.WaitAsync(TimeSpan.FromSeconds(2));
    });

    // Settings of a plain start: the agreement accepted, nothing due or recorded; then the caller's changes.
    private static void PrepareSettings(Action<AppSettings> change)
    {
        // Loads the current file so that only the fields set below change.
        var settings = AppSettings.Load();
        LicenseAcceptanceGate.RecordAcceptance(settings, LicenseTerms.Version, LicenseTerms.Sha256,
            LicenseAcceptanceGate.CurrentAppVersion, DateTime.UtcNow);
        settings.LicenseAgreementReportPending = false;
        // A version check a week ahead keeps the window from starting one during the test.
        settings.NextVersionCheckAt = DateTime.Now.AddDays(7);
        settings.LicenseExpiredAt = null;
        settings.LicenseRevokedAt = null;
        // The caller's change runs last, so it can undo any of the defaults above, as the
        // agreement test does.
        change(settings);
        settings.Save();
    }

    private static async Task<MainWindow> OpenMainWindowAsync()
    {
        var window = new MainWindow();
        window.Show();
        // A short pause lets the window finish opening and show any owned dialogs before the
        // caller looks.
        await Task.Delay(100);
        return window;
    }

    private static MenuItem Menu(Window window, string header) =>
        window.GetLogicalDescendants().OfType<MenuItem>().Single(m => m.Header as string == header);

    private static void Click(MenuItem item) => item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    private static void Click(Window window, string button) =>
        window.FindControl<Button>(button)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static async Task<T> WaitForAsync<T>(Func<T?> probe) where T : class
    {
        // 150 tries 20 ms apart give about the 3 s named in the timeout message.
        for (int i = 0; i < 150; i++)
        {
            if (probe() is T found) return found;
            await Task.Delay(20);
        }
        throw new TimeoutException("Not shown within 3 s: " + typeof(T).Name);
    }
}
