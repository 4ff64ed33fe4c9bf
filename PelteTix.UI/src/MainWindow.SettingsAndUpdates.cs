using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Controls;
using PelteTix.UI.Dialogs;
using PelteTix.UI.Licensing;
using PelteTix.UI.UpdateCheck;
using PelteTix.UI.Session;
using PelteTix.UI.Diagnostics;
using Avalonia.Threading;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics;

namespace PelteTix.UI;

// The main menu bar and its menu items: theme and unit choice, updates, help,
// and license expiry.
public partial class MainWindow : Window
{
    private void OnThemeChanged(object? sender, RoutedEventArgs e)
    {
        string? theme = (sender as MenuItem)?.Tag as string;
        if (string.IsNullOrEmpty(theme)) return;
        // Any tag other than "Light" selects Dark, and the tag string itself is what gets saved.
        Avalonia.Application.Current!.RequestedThemeVariant =
            theme == "Light" ? ThemeVariant.Light : ThemeVariant.Dark;
        _appSettings.Theme = theme;
        _appSettings.Save();
        ActivityLog.Log("Settings", "Theme changed to " + theme);
        // The plot is drawn by ScottPlot rather than styled by the theme, so its colours are
        // reapplied and the control refreshed after the switch.
        ApplyPlotTheme(ThrustPlot.Plot);
        ThrustPlot.Refresh();
    }
    /// <summary>
    /// Each property picks a unit code for the current system. Every metric code is one above its
    /// imperial counterpart.
    /// </summary>
    private int LinearUnit => _metricUnits ? 2 : 1;
    private int PressureUnit => _metricUnits ? 6 : 5;
    private int ForceUnit => _metricUnits ? 8 : 7;
    private int MassUnit => _metricUnits ? 10 : 9;
    private int MassFlowUnit => _metricUnits ? 12 : 11;
    private int MassFluxUnit => _metricUnits ? 14 : 13;
    private void OnUnitsChanged(object? sender, RoutedEventArgs e)
    {
        string? sys = (sender as MenuItem)?.Tag as string;
        if (string.IsNullOrEmpty(sys)) return;
        // Any tag other than "Metric" selects imperial units.
        bool wasMetric = _metricUnits;
        _metricUnits = sys == "Metric";
        _appSettings.MetricUnits = _metricUnits;
        _appSettings.Save();
        ActivityLog.Log("Settings", "Units changed to " + sys);
        // Labels change first, so the values refreshed below appear under headings in the new
        // units.
        UpdateUnitLabels();
        // The erosion depth text is rebuilt from the slider position in inches, so it is shown in
        // the newly chosen units.
        UpdateErodeDepthText(ErodeSlider.Value * ErodeInchesPerStep());
        RefreshFromMotor();
        // The refresh leaves the boxes of a propellant being edited as they are, so their density
        // and C* are converted to the newly chosen units here.
        if (_propellantEditing && wasMetric != _metricUnits)
        {
            if (TryParseNonNegative(PropDensityBox.Text, out double density))
                PropDensityBox.Text = Fmt(_metricUnits ? Core.UnitConversions.ConvertLBcuIN_GCC(density) : Core.UnitConversions.ConvertGCC_LBcuIN(density));
            if (TryParseNonNegative(PropCStarBox.Text, out double cStar))
                PropCStarBox.Text = Fmt(_metricUnits ? Core.UnitConversions.ConvertFTSEC_MSEC(cStar) : Core.UnitConversions.ConvertMSEC_FTSEC(cStar));
        }
        // Results are redrawn only once a simulation has produced data. Before that there is
        // nothing to convert.
        if (_hasSimData) { PlotResults(); UpdateResultsText(); }
    }
    private void OnLockImpulseToggled(object? sender, RoutedEventArgs e)
    {
        _appSettings.LockTotalImpulseToNewtonSeconds = LockImpulseMenuItem.IsChecked;
        _appSettings.Save();
        ActivityLog.Log("Settings",
            "Total Impulse N-sec lock: " + (LockImpulseMenuItem.IsChecked ? "on" : "off"));
        // Only the results text depends on this setting, so the plot is not redrawn.
        if (_hasSimData) UpdateResultsText();
    }
    private async void OnWikiClicked(object? sender, RoutedEventArgs e)
    {
        ActivityLog.Log("Help", "Opened PelteTix Wiki");
        try
        {
            Process.Start(new ProcessStartInfo("https://wiki.example") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            await new AlertWindow("PelteTix Wiki", "Could not open 'https://wiki.example': " + ex.Message).ShowDialog(this);
        }
    }
    private async void OnActivateClicked(object? sender, RoutedEventArgs e)
    {
        ActivityLog.Log("License", "Opened Activate dialog");
        await new ActivationWindow().ShowDialog(this);
        // The dialog saves the typed email to the settings file itself; it is taken over here so
        // the next save of these settings keeps it.
        _appSettings.LastActivationEmail = AppSettings.Load().LastActivationEmail;
        UpdateLicenseTitleBanner();
        ActivityLog.Log("License", "After Activate dialog: " + LicenseService.StatusSummary);
    }
    private async void OnAboutClicked(object? sender, RoutedEventArgs e)
    {
        ActivityLog.Log("Help", "Opened About dialog");
        await new AboutWindow().ShowDialog(this);
    }
    private async void OnCheckForUpdatesClicked(object? sender, RoutedEventArgs e)
    {
        ActivityLog.Log("Help", "Manual update check requested");
        // A manual check announces both an up-to-date result and an error, unlike a silent check.
        await CheckForUpdatesAsync(announceUpToDate: true, announceError: true);
    }

    // -- .bsx file association ------------------------------------------
    private async void OnMakeDefaultForBsxClicked(object? sender, RoutedEventArgs e)
    {
        ActivityLog.Log("Settings", "Requested .bsx association from the menu");
        await ClaimBsxAssociationAsync();
    }
    private async Task OfferBsxAssociationAsync()
    {
        string? currentHandler;
        if (FileAssociation.IsCurrentAppDefault(out currentHandler))
        {
            return; // Already ours - nothing to ask.
        }
        // Returning here leaves FileAssociationPromptAnswered unset, so a handler that could not
        // be read does not count as an answer and the offer can come up again later.
        if (string.IsNullOrEmpty(currentHandler))
        {
            return; // We could not tell, so do not bother the user.
        }

        ActivityLog.Log("Settings", ".bsx currently opens with: " + currentHandler);

        // Say WHICH program has them, not just "someone else".
        string? currentName = FileAssociation.DescribeHandler(currentHandler);
        // A null or empty description falls back to the generic wording.
        string holder = (currentName != null && currentName.Length > 0)
            ? "another program (" + currentName + ")"
            : "another program";

        bool make = await new ConfirmDialog(
            "Open .bsx Files with PelteTix 4?",
            "Double-clicking a .bsx file currently opens it with " + holder + ":\n\n"
            + currentHandler
            + "\n\nMake PelteTix 4 the program Windows uses for .bsx files?\n\n"
            + "This affects your account only and needs no administrator rights. "
            + "You can change it later from Settings.",
            "_Use PelteTix 4",
            "_Leave it alone").ShowDialog<bool>(this);

        // Never ask again after this answer, Yes or No - the menu is how
        // the user comes back to it.
        _appSettings.FileAssociationPromptAnswered = true;
        _appSettings.Save();

        // The prompt is marked answered and saved before the claim runs, so a failed claim still
        // does not bring the prompt back.
        if (make)
        {
            await ClaimBsxAssociationAsync();
        }
        else
        {
            ActivityLog.Log("Settings", ".bsx association offer declined");
        }
    }

    // Fix a .bsx association whose handler executable no longer exists by
    // repointing it at this copy, without prompting.
    private void RepairBsxAssociationIfBroken()
    {
        try
        {
            string? handler;
            if (FileAssociation.IsCurrentAppDefault(out handler))
            {
                return; // PelteTix already owns the association.
            }
            if (string.IsNullOrEmpty(handler))
            {
                return; // Nothing claims .bsx at all.
            }
            // An existing executable belongs to a program someone chose, so it is left alone. Only
            // a handler whose file is missing gets repointed.
            if (System.IO.File.Exists(handler))
            {
                return; // It resolves here; Windows' own handling is fine.
            }

            ActivityLog.Log("Settings",
                ".bsx points at a program that is no longer there (" + handler
                + ") - repointing it at this PelteTix");

            string message;
            // The repair is silent: the outcome goes to the activity log only, with no dialog.
            bool ok = FileAssociation.ClaimForCurrentUser(out message);
            ActivityLog.Log("Settings", ok
                ? ".bsx association repaired"
                : ".bsx association repair failed: " + message);
        }
        catch (Exception ex)
        {
            // Diagnostics only - this check must never break anything.
            ActivityLog.Log("Settings", "Could not check the .bsx association: " + ex.Message);
        }
    }
    private async Task ClaimBsxAssociationAsync()
    {
        string message;
        bool ok = FileAssociation.ClaimForCurrentUser(out message);
        ActivityLog.Log("Settings", ok
            ? ".bsx association claimed for the current user"
            : ".bsx association failed: " + message);

        if (ok)
        {
            await new AlertWindow("PelteTix 4 Now Opens .bsx Files",
                "Done - .bsx files are now set to open with this copy of PelteTix 4.\n\n"
                + "The first time you double-click one, Windows may ask you to confirm which "
                + "program to use. Choose \"PelteTix 4\" and tick \"Always use this app\". "
                + "PelteTix 3, if you still have it installed, appears in that list as plain "
                + "\"PelteTix\".").ShowDialog(this);
        }
        else
        {
            await new AlertWindow("Could Not Set Default Program",
                "PelteTix could not register itself as the program for .bsx files.\n\n" + message
                + "\n\nYou can set it by hand: right-click a .bsx file, choose "
                + "Open with > Choose another app, pick PelteTix 4, and tick "
                + "\"Always use this app\".").ShowDialog(this);
        }
    }

    // The weekly update check stores a fixed deadline. A stored deadline more
    // than a week from now (for example one written on a machine whose clock
    // ran fast) is capped at a week from now; nearer deadlines are kept as they are.
    internal static DateTime? ClampNextVersionCheck(DateTime? nextCheckAt, DateTime now)
    {
        DateTime ceiling = now.AddDays(7);
        // Worked example: with now at noon on day 0, a stored deadline of day 10 comes back as day
        // 7 at noon, a stored day 3 is returned unchanged, and null stays null, so a missing
        // deadline is never invented here.
        return (nextCheckAt.HasValue && nextCheckAt.Value > ceiling) ? ceiling : nextCheckAt;
    }

    private async Task HandleLicenseExpiryAsync()
    {
        try
        {
            // A license that elapsed while PelteTix was closed is gone from disk;
            // remember it now so future launches can keep saying so.
            if (LicenseService.ExpiredLicenseExpiry != null &&
                _appSettings.LicenseExpiredAt == null)
            {
                // Only the first lapse seen is recorded. A later launch with LicenseExpiredAt
                // already set leaves the stored date and email alone.
                _appSettings.LicenseExpiredAt = LicenseService.ExpiredLicenseExpiry;
                _appSettings.LicenseExpiredEmail = LicenseService.ExpiredLicenseEmail ?? "";
                _appSettings.Save();
                ActivityLog.Log("License",
                    "Expired on " + _appSettings.LicenseExpiredAt.Value.ToString("yyyy-MM-dd") +
                    " and was removed from disk; " +
                    "recorded in settings so later launches can say why this install is unregistered");
            }

            // Returning here keeps any recorded expiry or withdrawal. Those records are cleared
            // only once a license is active again, below.
            if (!LicenseService.IsActivated)
            {
                // A withdrawal outranks a lapse: if the server said revoked, the
                // license must not be reported as expired.
                if (_appSettings.LicenseRevokedAt != null)
                {
                    await ShowRevocationNoticeIfRecordedAsync();
                    return;
                }
                await ShowExpiryNoticeIfRecordedAsync();
                return;
            }

            // Licensed again: any old recorded lapse no longer applies - stop
            // repeating it.
            if (_appSettings.LicenseExpiredAt != null)
            {
                ActivityLog.Log("License", "Licensed again; clearing the recorded expiry");
                _appSettings.LicenseExpiredAt = null;
                _appSettings.LicenseExpiredEmail = "";
                _appSettings.Save();
            }
            // And the same for a withdrawal.
            if (_appSettings.LicenseRevokedAt != null)
            {
                ActivityLog.Log("License", "Licensed again; clearing the recorded revocation");
                _appSettings.LicenseRevokedAt = null;
                _appSettings.LicenseRevokedEmail = "";
                _appSettings.Save();
            }

            LicensePayload? payload = LicenseService.CurrentLicense;
            if (payload == null)
            {
                return;
            }

            int? daysLeft = LicenseExpiry.DaysUntil(payload.Expires, DateTimeOffset.Now);
            if (!LicenseExpiry.IsInWarningWindow(daysLeft))
            {
                return;
            }

            // One nag per day at most, and the renewal attempt rides along with
            // that same check - not on every launch.
            if (!LicenseExpiry.ShouldWarnToday(_appSettings.LastExpiryNoticeOn, DateTime.Now))
            {
                return;
            }

            // Renewal is tried only on a day when a warning is due. LastExpiryNoticeOn is written
            // below whether renewal succeeded or failed, so neither the attempt nor the notice
            // repeats that day.
            if (await LicenseService.RenewAsync())
            {
                ActivityLog.Log("License", "Renewed on its own; now expires " +
                    (LicenseService.CurrentLicense?.Expires ?? "unknown"));
                UpdateLicenseTitleBanner();
            }
            _appSettings.LastExpiryNoticeOn = DateTime.Now.Date;
            _appSettings.Save();

            // Recompute rather than trust the renewal result: whatever the outcome,
            // the user deserves to hear about remaining days that still show.
            payload = LicenseService.CurrentLicense;
            // A successful renewal normally moves the expiry out of the warning window, and the
            // method ends here without a dialog. A failed one leaves the old days-left, and the
            // warning goes ahead.
            daysLeft = LicenseExpiry.DaysUntil(payload?.Expires, DateTimeOffset.Now);
            if (payload == null || !LicenseExpiry.IsInWarningWindow(daysLeft))
            {
                return;
            }

            // An expiry string that does not parse is shown as it stands rather than dropping the
            // notice.
            string date = DateTimeOffset.TryParse(payload.Expires, out DateTimeOffset exp)
                ? exp.ToLocalTime().ToString("d MMMM yyyy")
                : payload.Expires;
            await new AlertWindow("PelteTix License Expiring",
                LicenseExpiry.WarningMessage(daysLeft.Value, payload.LicenseType, date))
                .ShowDialog(this);
        }
        catch (Exception ex)
        {
            ActivityLog.Log("License", "Expiry handling failed: " + ex.Message);
        }
    }

    // One license check against the licensing server, when due. Only a definitive
    // answer is acted on; a failed call changes nothing and is retried at the
    // next normal opportunity. Only the installation identifier is passed.
    private async Task CheckLicenseIfDueAsync()
    {
        try
        {
            // The clamp applies only to the value read here. The stored NextLicenseCheckAt is
            // rewritten only when the check reaches a definitive answer.
            if (!LicenseCheckClient.IsDue(
                    LicenseCheckClient.ClampNextCheck(_appSettings.NextLicenseCheckAt, DateTime.Now),
                    DateTime.Now, LicenseService.IsActivated))
            {
                return;
            }

            LicenseCheckOutcome outcome = await LicenseCheckClient.CheckAsync(_appSettings.InstallId);
            if (!LicenseCheckClient.IsDefinitive(outcome))
            {
                return;
            }

            ActivityLog.Log("LicenseCheck", "Server reports: " + outcome);
            // The next check moves a week out only after a definitive answer. An inconclusive one
            // returns above with NextLicenseCheckAt untouched, so the check is due again at the
            // next opportunity.
            _appSettings.NextLicenseCheckAt = DateTime.Now.AddDays(7);
            _appSettings.Save();

            if (outcome == LicenseCheckOutcome.Expired)
            {
                await HandleServerExpiryVerdictAsync();
                return;
            }
            if (outcome != LicenseCheckOutcome.Revoked)
            {
                return;
            }

            // When no license was held, nothing is recorded in settings, so no withdrawal notice
            // appears for an install that was never activated.
            if (!LicenseService.ApplyRevocation())
            {
                ActivityLog.Log("LicenseCheck", "Revoked verdict, but this install held no license");
                return;
            }
            // This records when the withdrawal was seen on this machine, not a date supplied by
            // the server.
            _appSettings.LicenseRevokedAt = DateTime.Now;
            _appSettings.LicenseRevokedEmail = LicenseService.RevokedLicenseEmail ?? "";
            _appSettings.Save();
            ActivityLog.Log("License",
                "Withdrawn by the licensing server; license removed from disk and " +
                "recorded in settings so later launches can say why this install is unregistered");

            // The check usually comes back while the user is mid-use, so the
            // banner must follow at once rather than at the next launch.
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                UpdateLicenseTitleBanner();
                await ShowRevocationNoticeIfRecordedAsync();
            });
        }
        catch (Exception ex)
        {
            // Diagnostics only - a failed check must never break launch.
            ActivityLog.Log("LicenseCheck", "Check failed: " + ex.Message);
        }
    }

    // The server says the license is past its expiry. A renewal is tried
    // first; when the server refuses to re-sign, the local license is expired.
    // The check usually learns this mid-session, so the banner and the notice
    // follow straight away.
    private async Task HandleServerExpiryVerdictAsync()
    {
        // A license that renews here skips ApplyExpiry entirely, so nothing about the lapse is
        // written to settings.
        if (await LicenseService.RenewAsync())
        {
            ActivityLog.Log("License", "Server reported the license expired; it renewed on request and now expires " +
                (LicenseService.CurrentLicense?.Expires ?? "unknown"));
            await Dispatcher.UIThread.InvokeAsync(UpdateLicenseTitleBanner);
            return;
        }

        if (!LicenseService.ApplyExpiry(DateTime.Now))
        {
            ActivityLog.Log("LicenseCheck", "Expired verdict, but this install held no license");
            return;
        }
        _appSettings.LicenseExpiredAt = LicenseService.ExpiredLicenseExpiry;
        _appSettings.LicenseExpiredEmail = LicenseService.ExpiredLicenseEmail ?? "";
        _appSettings.Save();
        ActivityLog.Log("License",
            $"Expired per the licensing server (recorded as {_appSettings.LicenseExpiredAt:yyyy-MM-dd}); " +
            "license removed from disk and recorded in settings so later launches can say why this " +
            "install is unregistered");

        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            UpdateLicenseTitleBanner();
            await ShowExpiryNoticeIfRecordedAsync();
        });
    }

    private async Task ShowRevocationNoticeIfRecordedAsync()
    {
        if (_revocationNoticeShown) return;
        if (_appSettings.LicenseRevokedAt == null) return;
        // Re-checked: a license activated since the withdrawal was recorded
        // makes the notice moot.
        if (LicenseService.IsActivated) return;
        if (AppSession.IsHeadless()) return;
        // The flag is set before the dialog opens, so a second call while the notice is still up
        // returns at the first check instead of stacking another window. Headless sessions return
        // before the flag is set.
        _revocationNoticeShown = true;
        // Names the account the license was recorded against.
        await new AlertWindow("PelteTix License Withdrawn",
            LicenseRevocation.RevokedMessage(_appSettings.LicenseRevokedEmail)).ShowDialog(this);
    }

    // The expiry notice, shown at most once per session.
    private async Task ShowExpiryNoticeIfRecordedAsync()
    {
        if (_expiryNoticeShown) return;
        if (_appSettings.LicenseExpiredAt == null) return;
        // A withdrawal outranks a lapse: the license is reported as withdrawn,
        // not as having run out.
        if (_appSettings.LicenseRevokedAt != null) return;
        // Re-checked: a license activated since the expiry was recorded makes
        // the notice moot.
        if (LicenseService.IsActivated) return;
        if (AppSession.IsHeadless()) return;
        _expiryNoticeShown = true;
        await new AlertWindow("PelteTix License Expired",
            LicenseExpiry.ExpiredMessage(_appSettings.LicenseExpiredAt.Value,
                _appSettings.LicenseExpiredEmail)).ShowDialog(this);
    }

    // Offers to download and install a newer release in place, then closes
    // this app so the installer can run.
    private async Task OfferInPlaceUpdateAsync(
        VersionCheckClient.VersionCheckResult result, Version current)
    {
        // Bytes to mebibytes, rounded by N0 to a whole number: 52,428,800 bytes shows as 50 MB.
        double sizeMb = result.MsiSize / 1024.0 / 1024.0;
        if (!await AskAboutNewVersionAsync(result, current,
                $"PelteTix {result.LatestVersion} is available (you have {current}).\n\n" +
                $"PelteTix can download it ({sizeMb:N0} MB) and install it for you. PelteTix will close " +
                $"while the installer runs, then reopen. Windows will ask for permission to install.",
                "_Update Now", "_Not Now"))
        {
            ActivityLog.Log("UpdateCheck", "In-place update declined");
            return;
        }

        // Closing for the install - an unsaved session must be offered first.
        if (!await ConfirmDiscardUnsavedChangesAsync())
        {
            return;
        }

        // ShowDialog returns null when the window is closed without a result;
        // treat that like a non-Success result.
        UpdateInstaller.DownloadResult? dl =
            await new UpdateProgressWindow(result).ShowDialog<UpdateInstaller.DownloadResult?>(this);
        // A null result with no error message returns silently. Only a result that carries an
        // ErrorMessage produces an alert.
        if (dl == null || !dl.Success)
        {
            if (!string.IsNullOrEmpty(dl?.ErrorMessage))
            {
                await new AlertWindow("Check for Updates", dl.ErrorMessage).ShowDialog(this);
            }
            return;
        }

        // Hand off to the installer helper, then close this app so the
        // installer can replace its files.
        if (!UpdateInstaller.LaunchHelper(dl.MsiPath, out string? launchError))
        {
            await new AlertWindow("Check for Updates",
                $"{launchError}\n\nThe installer was downloaded to:\n{dl.MsiPath}\n\n" +
                $"You can run it yourself.").ShowDialog(this);
            return;
        }

        ActivityLog.Log("UpdateCheck", "Closing for in-place update to " + result.LatestVersion);
        _closeConfirmed = true; // Save was already offered/handled - do not ask twice.
        Close();
    }

    // Asks the server for the latest version and compares it with this build.
    // announceUpToDate/announceError suppress dialogs for a silent check,
    // where silence is the right answer unless there's news.
    private async Task CheckForUpdatesAsync(bool announceUpToDate, bool announceError)
    {
        VersionCheckClient.VersionCheckResult result = await VersionCheckClient.CheckAsync();

        // A failed check returns before NextVersionCheckAt is moved, so the weekly deadline stays
        // where it was and the next automatic check is not pushed back.
        if (!result.Success)
        {
            ActivityLog.Log("UpdateCheck", "Failed: " + result.ErrorMessage);
            if (announceError)
            {
                await new AlertWindow("Check for Updates", result.ErrorMessage).ShowDialog(this);
            }
            return;
        }

        Version current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
        bool newer = System.Version.TryParse(result.LatestVersion, out Version? latest) && latest > current;
        ActivityLog.Log("UpdateCheck",
            $"Current {current}, latest {result.LatestVersion}, newer={newer}");

        // Schedule the next automatic check a week out - whether or not this one
        // found an update, so the weekly cadence stays weekly.
        _appSettings.NextVersionCheckAt = DateTime.Now.AddDays(7);
        _appSettings.Save();

        if (newer)
        {
            InstallLocator.InstallInfo install = InstallLocator.Detect();
            ActivityLog.Log("UpdateCheck",
                $"Install kind {install.Kind}; feed {(result.CanUpdateInPlace ? "offers" : "does not offer")} an in-place update");
            if (install.Kind == InstallKind.Installed && result.CanUpdateInPlace)
            {
                await OfferInPlaceUpdateAsync(result, current);
            }
            else
            {
                await OfferDownloadPageAsync(result, current);
            }
        }
        else if (announceUpToDate)
        {
            await new AlertWindow("Check for Updates",
                $"You're running the latest version of PelteTix ({current}).").ShowDialog(this);
        }
    }

    // Asks about a newer release, showing the release notes of every newer
    // release when the feed has any; otherwise a plain ConfirmDialog.
    private async Task<bool> AskAboutNewVersionAsync(
        VersionCheckClient.VersionCheckResult result, Version current,
        string message, string yesLabel, string noLabel)
    {
        // Every release newer than this build - a check can surface several
        // at once. Empty when the feed carries no notes for them; the update
        // is still offered, just without notes.
        List<VersionCheckClient.ReleaseNotes> shown = result.ReleasesNewerThan(current);
        ActivityLog.Log("UpdateCheck", $"Prompting with release notes for {shown.Count} release(s)");

        // With no notes for any newer release, a plain confirm dialog is used instead.
        return shown.Count == 0
            ? await new ConfirmDialog("New Version Available", message, yesLabel, noLabel).ShowDialog<bool>(this)
            : await new UpdateAvailableWindow(message, shown, yesLabel, noLabel).ShowDialog<bool>(this);
    }

    private async Task OfferDownloadPageAsync(VersionCheckClient.VersionCheckResult result, Version current)
    {
        bool yes = await AskAboutNewVersionAsync(result, current,
            $"PelteTix {result.LatestVersion} is available (you have {current}). Open the download page now?",
            "_Open Download Page", "_Not Now");
        if (!yes)
        {
            return;
        }

        ActivityLog.Log("UpdateCheck", "Opening download page: " + result.DownloadUrl);
        try
        {
            Process.Start(new ProcessStartInfo(result.DownloadUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            await new AlertWindow("Check for Updates",
                "Could not open '" + result.DownloadUrl + "': " + ex.Message).ShowDialog(this);
        }
    }
    private void UpdateUnitLabels()
    {
        // Chosen once here so every label below uses the same system as _metricUnits.
        string lin = _metricUnits ? "mm" : "in";       // linear (mm or inch)
        string pres = _metricUnits ? "KPa" : "psi";    // pressure
        string frc = _metricUnits ? "N" : "lbf";       // force (Newton or pound-force)
        string den = _metricUnits ? "g/cc" : "lb/in^3";
        string sp = _metricUnits ? "m/sec" : "ft/sec"; // speed / velocity

        // Motor-size row and propellant pane labels
        GrainLengthLabel.Text = "Length (" + lin + "):";
        GrainDiameterLabel.Text = "Diameter (" + lin + "):";
        ThroatDiaLabel.Text = "Throat dia (" + lin + "):";
        ExitDiaLabel.Text = "Exit dia (" + lin + "):";
        // Motor-configuration column
        NozzleErosionRateLabel.Text = "Throat erosion (" + lin + "/sec):";
        AmbientLabel.Text = "Ambient (" + pres + "):";
        // Altitude-end ambient elevation.
        AmbientEndAltitudeLabel.Text = _metricUnits ? "Burnout elev. ASL (m):" : "Burnout elev. ASL (ft):";
        UpdateAmbientClimbVisibility();
        PropDensityLabel.Text = "Density (" + den + "):";
        PropCStarLabel.Text = "C* (" + sp + "):";

        // Graph-visibility checkboxes
        ((ContentControl)PressureCheck).Content = "Pressure (" + pres + ")";
        ((ContentControl)ThrustCheck).Content = "Thrust (" + frc + ")";

        UpdateGrainFieldVisibility();
    }

    // Simulate automatically whenever the session is in a runnable state.
    // A run already in progress is cancelled and this run queued behind it
    // (_simulatePending), so rapid value-changed events never stack up.
    // onLoad bypasses the Auto Simulate preference. The run shows no error dialog unless
    // showErrorDialog is set or silent is cleared. freshThermo: false marks propellant values
    // just written by hand; the run takes the propellant as it stands either way.
    private async Task TriggerAutoSimulateAsync(bool onLoad = false, bool showErrorDialog = false, bool silent = true, bool freshThermo = false)
    {
        if (!_appSettings.AutoSimulate && !onLoad) return;
        if (_closing) return;
        if (Motor.GrainCount == 0) return; // nothing configured yet
        if (_characterizeWindow?.IsSearchRunning == true) return; // reviewing a search result
        if (_nozzleOptimizerWindow?.IsSweepRunning == true) return; // reviewing a sweep result
        // The stale run is cancelled, but this call does not start a run itself. It only sets
        // _simulatePending for the run in progress to pick up.
        if (_simRunning)
        {
            _simCts?.Cancel(); // supersede the stale run
            _simulatePending = true;
            return;
        }
        // Out of trial simulations: say so in the status bar, and once in a
        // modal box.
        if (!LicenseService.IsActivated && LicenseService.TrialSimulationsRemaining <= 0)
        {
            // The trial limit is checked after the running-run check, so a request that arrives
            // mid-run is still queued when trials have run out.
            StatusText.Text = "Out of trial simulations - restart PelteTix or activate (Help > Activate...)";
            if (!_outOfTrialsAlertShown)
            {
                _outOfTrialsAlertShown = true;
                await new AlertWindow("Not Activated",
                        "This installation of PelteTix has not been activated, and you have used up the available" +
                        " simulations for this session." +
                        " You can close and restart PelteTix to run more, or activate PelteTix (Help > Activate...) to" +
                        " remove this limit.")
                    .ShowDialog(this);
            }
            return;
        }
        await RunSimulationAsync(auto: silent && !showErrorDialog);
    }
    private void ApplyWindowSettings()
    {
        var ws = WindowSettings.Load();
        var restoreRect = new PixelRect(ws.Left, ws.Top, ws.Width, ws.Height);
        // Any overlap with any screen's working area counts, so a window that is only partly on
        // screen is still restored at its saved position.
        bool onScreen = Screens.All.Any(s => s.WorkingArea.Intersects(restoreRect));
        if (onScreen)
        {
            // The view starts the window centred; a saved position only holds in Manual placement.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Position = new PixelPoint(ws.Left, ws.Top);
            Width = ws.Width;
            Height = ws.Height;
        }
        // If it would land off-screen (e.g. an external monitor that is gone),
        // keep the default placement.

        // Restore maximized state last so the normal bounds are already in place.
        if (Enum.TryParse(ws.WindowState, out WindowState state) && state != WindowState.Minimized)
        {
            // A saved Minimized state is ignored so the window never opens minimized. Normal and
            // Maximized are applied after the bounds so that leaving maximized returns to the
            // saved size.
            WindowState = state;
        }

        // Restore the grain editor/graph divider from the last session.
        double split = Math.Clamp(ws.GrainGraphSplit, 0.1, 0.9);
        // The clamp keeps both panes visible: a saved 0.95 becomes 0.9, giving star weights of 0.9
        // and 0.1. The two weights always sum to 1.
        // The star units are kept too: ApplyGraphSectionExpanded below reapplies them.
        _grainStarHeight = split;
        _graphStarHeight = 1.0 - split;
        GrainGraphSplit.RowDefinitions[0].Height = new GridLength(split, GridUnitType.Star);
        GrainGraphSplit.RowDefinitions[2].Height = new GridLength(1.0 - split, GridUnitType.Star);

        // Restore the left/right split between the graph and fuel pane, and the
        // heights of the cross-section bands.
        double mainSplit = Math.Clamp(ws.MainSplit, 0.1, 0.9);
        // Same clamp and complementary star weights as the grain/graph split above.
        MainContent.ColumnDefinitions[0].Width = new GridLength(mainSplit, GridUnitType.Star);
        MainContent.ColumnDefinitions[2].Width = new GridLength(1.0 - mainSplit, GridUnitType.Star);
        // Band heights read from settings are forced into the allowed range before
        // ApplySectionBandHeight uses them.
        _axialBandHeight = Math.Clamp(ws.AxialBandHeight, MinSectionBandHeight, MaxSectionBandHeight);
        _view3DBandHeight = Math.Clamp(ws.View3DBandHeight, MinSectionBandHeight, MaxSectionBandHeight);
        if (!AppSession.IsHeadless())
        {
            // Restore the section tab the user was last looking at. Guarded so
            // the selection-change handler does not persist it again while
            // restoring.
            _restoringSectionTab = true;
            try
            {
                SectionTabs.SelectedItem = ws.View3DTabSelected ? View3DTab : AxialTab;
            }
            finally
            {
                // Cleared in finally so that a throw from the selection change cannot leave the
                // guard set and stop later tab changes from being saved.
                _restoringSectionTab = false;
            }
        }
        ApplySectionBandHeight();

        // Default burn-rate speed choice if none had been set.
        if (BurnSpeedCombo.SelectedIndex < 0)
        {
            // Applied only when nothing is selected yet, so an existing choice is not overwritten.
            BurnSpeedCombo.SelectedIndex = 1; // Normal
        }
        // Expanded states of the collapsible sections.
        ApplyGrainEditorExpanded(ws.GrainEditorExpanded);
        ApplyCrossSectionExpanded(ws.CrossSectionExpanded);
        ApplyMotorSectionExpanded(ws.MotorSectionExpanded);
        ApplyPropellantSectionExpanded(ws.PropellantSectionExpanded);
        ApplyResultsSectionExpanded(ws.ResultsSectionExpanded);
        ApplyGraphSectionExpanded(ws.GraphSectionExpanded);
        _layoutRestored = true;
    }
    /// <summary>
    /// Held in static fields, so every window shares one parsed geometry per chevron, parsed on
    /// first use.
    /// </summary>
    private static Geometry ExpandedChevron =>
        _expandedChevron ?? (_expandedChevron = Geometry.Parse("M0,0 L8,0 L4,8 Z"));       // down arrow
    private static Geometry CollapsedChevron =>
        _collapsedChevron ?? (_collapsedChevron = Geometry.Parse("M0,0 L8,4 L0,8 Z"));     // right arrow
    private void ApplyGrainEditorExpanded(bool expanded)
    {
        _grainEditorExpanded = expanded;
        GrainEditorFields.IsVisible = expanded;
        GrainEditorChevron.Data = expanded ? ExpandedChevron : CollapsedChevron;
        // The hint is shown only while the section is collapsed.
        GrainEditorHint.Text = expanded ? "" : CollapsedHint;
    }

    // Height of the header row plus at most six grain rows (rows scroll thereafter).
    private double GrainGridFloor()
    {
        // Zero grain rows still reserve one row's height, and ten rows are capped at six. Example:
        // a header of 30 and rows of 24 give 30 + 24 × 6 = 174.
        int rows = Math.Clamp(_grainRows.Count, 1, 6);
        return MeasuredGridHeaderHeight() + MeasuredGridRowHeight() * rows;
    }
}
