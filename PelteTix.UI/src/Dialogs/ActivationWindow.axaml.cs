/*
 * Runs the license activation dialog, with two routes. The online route checks the email,
 * remembers it in the settings, asks before resetting an existing activation, calls
 * LicenseService.ActivateAsync and maps each returned status to a coloured message. The offline
 * route builds a request text into RequestBox, which the Copy and Save buttons read, then loads or
 * pastes a license into LicenseBox and imports it. Every outcome is reported through ShowResult
 * into the same ResultText block. The status line is refreshed after each activation or import
 * call.
 */
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using PelteTix.UI.Diagnostics;
using PelteTix.UI.Licensing;
using PelteTix.UI.Session;

namespace PelteTix.UI.Dialogs;

public partial class ActivationWindow : Window
{
    public const string GuideUrl = "https://wiki.vendor.example/index.php/Activation";
    public const string ManageInstallsUrl = "https://licensing.vendor.example/installs.php";
    public const string InstallsGuideUrl =
        "https://wiki.vendor.example/index.php/Activation#Installing_on_More_Than_One_Computer";
    public const string OfflineActivationUrl = "https://licensing.vendor.example/offline-activation";

    private static readonly Regex EmailPattern =
        new(@"^[-+.\w]{1,64}@[-.\w]{1,64}\.[-.\w]{2,6}$");

    /// <summary>
    /// Fills in the status summary, the email saved by the last activation attempt and this
    /// machine's name and id before the window is shown.
    /// </summary>
    public ActivationWindow()
    {
        InitializeComponent();
        this.FindControl<TextBlock>("CurrentStatusText")!.Text = $"Status: {LicenseService.StatusSummary}";
        this.FindControl<TextBox>("EmailBox")!.Text = AppSettings.Load().LastActivationEmail;
        this.FindControl<TextBlock>("MachineIdText")!.Text =
            $"This machine: {LicenseService.MachineName} ({LicenseService.MachineId})";
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // The null-conditional form means a missing EmailBox is skipped here instead of throwing.
        this.FindControl<TextBox>("EmailBox")?.Focus();
    }

    private async void OnActivateClicked(object? sender, RoutedEventArgs e)
    {
        var resultText = this.FindControl<TextBlock>("ResultText")!;
        var activateButton = this.FindControl<Button>("ActivateButton")!;

        // Trimming before the pattern check lets stray spaces from a paste still pass. A null Text
        // becomes "", which then fails the pattern.
        string email = this.FindControl<TextBox>("EmailBox")!.Text?.Trim() ?? "";
        string cdKey = this.FindControl<TextBox>("CdKeyBox")!.Text?.Trim() ?? "";

        if (!EmailPattern.IsMatch(email))
        {
            ShowResult(resultText, "Enter a valid email address.", isError: true);
            return;
        }

        // The email is saved before the re-activation prompt, so it is remembered even if the user
        // then declines.
        var settings = AppSettings.Load();
        settings.LastActivationEmail = email;
        settings.Save();

        if (LicenseService.IsActivated)
        {
            // Only an already activated install is asked, and declining leaves the current
            // activation untouched.
            bool rearm = await new ConfirmDialog("Re-Activate PelteTix",
                    "This installation is already activated. Reset and activate with the details above instead?")
                .ShowDialog<bool>(this);
            if (!rearm) return;
        }

        // The button stays disabled while the request runs so a second click cannot start an
        // overlapping activation. Hiding the result and the exceeded links clears feedback left by
        // a previous attempt.
        activateButton.IsEnabled = false;
        resultText.IsVisible = false;
        this.FindControl<StackPanel>("ExceededLinks")!.IsVisible = false;

        try
        {
            var result = await LicenseService.ActivateAsync(email, cdKey);
            // The key itself is never written to the log; it appears only as "(none)" or
            // "provided".
            ActivityLog.Log("License",
                $"ActivateAsync({email}, cdKey={(string.IsNullOrEmpty(cdKey) ? "(none)" : "provided")}) " +
                $"-> status={result.Status} message={result.Message}");
            // Refreshed before the status switch so the status line shows what LicenseService
            // reports after this attempt, whatever the outcome.
            this.FindControl<TextBlock>("CurrentStatusText")!.Text = $"Status: {LicenseService.StatusSummary}";

            switch (result.Status)
            {
                case "active":
                    ShowResult(resultText, "Activation successful! Thank you for registering PelteTix.");
                    break;
                case "pending_email":
                    ShowResult(resultText,
                        "Activation request received. Please check your email and click the validation link, " +
                        "then reopen PelteTix (or click Activate again) to complete activation.");
                    break;
                case "pending":
                    ShowResult(resultText,
                        "Your email is validated, but no license was found for it yet. If you just purchased " +
                        "PelteTix, activation can take up to one business day - please try again later. " +
                        "Contact support@vendor.example if it's been longer than that.");
                    break;
                // Only this case reveals the ExceededLinks panel that was hidden above.
                case "exceeded":
                    ShowResult(resultText,
                        "Your license's allowed installs have been used up. This isn't a hard limit: release a " +
                        "computer you no longer use with the links below, or contact support@vendor.example.",
                        isError: true);
                    this.FindControl<StackPanel>("ExceededLinks")!.IsVisible = true;
                    break;
                case "invalid_email":
                    ShowResult(resultText, "That email address doesn't look valid.", isError: true);
                    break;
                case "rate_limited":
                    ShowResult(resultText, "Too many attempts - please wait a few minutes and try again.",
                        isError: true);
                    break;
                default:
                    // Any status not listed shows the service's own message, falling back to a
                    // generic text when that is null.
                    ShowResult(resultText, result.Message ?? "Activation failed.", isError: true);
                    break;
            }
        }
        finally
        {
            // Runs whether ActivateAsync returns or throws, so the button is never left disabled.
            activateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Builds the offline request on this machine without any network call. It uses the same email
    /// check as online activation, and the CD key may be empty.
    /// </summary>
    private void OnCreateRequestClicked(object? sender, RoutedEventArgs e)
    {
        var resultText = this.FindControl<TextBlock>("ResultText")!;
        string email = this.FindControl<TextBox>("EmailBox")!.Text?.Trim() ?? "";
        string cdKey = this.FindControl<TextBox>("CdKeyBox")!.Text?.Trim() ?? "";

        if (!EmailPattern.IsMatch(email))
        {
            ShowResult(resultText,
                "Enter a valid email address first - the request is tied to it.", isError: true);
            return;
        }

        var settings = AppSettings.Load();
        settings.LastActivationEmail = email;
        settings.Save();

        string request = OfflineActivation.CreateRequest(email, cdKey);
        // RequestBox is the single source the Copy and Save handlers read, so they need this step
        // to have run first.
        this.FindControl<TextBox>("RequestBox")!.Text = request;
        ActivityLog.Log("License", $"Offline activation request created for {email}");
        ShowResult(resultText,
            "Request created. Copy or save it, then paste it at licensing.vendor.example/offline-activation " +
            "from any computer or phone with internet.");
    }

    private async void OnCopyRequestClicked(object? sender, RoutedEventArgs e)
    {
        var resultText = this.FindControl<TextBlock>("ResultText")!;
        string request = this.FindControl<TextBox>("RequestBox")!.Text;
        // An empty or whitespace-only RequestBox means no request has been created yet.
        if (string.IsNullOrWhiteSpace(request))
        {
            ShowResult(resultText, "Click Create Request first.", isError: true);
            return;
        }

        // The clipboard comes from the window's top level. If that cannot be reached, the user is
        // told to copy by hand.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard == null)
        {
            ShowResult(resultText,
                "Couldn't reach the clipboard - select the text above and copy it manually.", isError: true);
            return;
        }
        await clipboard.SetTextAsync(request);
        ShowResult(resultText, "Request copied to the clipboard.");
    }

    private async void OnSaveRequestClicked(object? sender, RoutedEventArgs e)
    {
        var resultText = this.FindControl<TextBlock>("ResultText")!;
        string request = this.FindControl<TextBox>("RequestBox")!.Text;
        if (string.IsNullOrWhiteSpace(request))
        {
            ShowResult(resultText, "Click Create Request first.", isError: true);
            return;
        }

        // The picker suggests the bsreq extension. A null result means the dialog was dismissed.
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save activation request",
            SuggestedFileName = "peltetix-activation-request.bsreq",
            DefaultExtension = "bsreq",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("PelteTix activation request (*.bsreq)") { Patterns = new[] { "*.bsreq" } },
            },
        });
        if (file == null) return; // user cancelled

        try
        {
            // WriteAllText replaces any existing file at the chosen path. I/O failures are caught
            // and shown rather than thrown.
            File.WriteAllText(file.Path.LocalPath, request);
            ShowResult(resultText, $"Request saved to {file.Path.LocalPath}");
        }
        catch (Exception ex)
        {
            ShowResult(resultText, $"Could not save the request: {ex.Message}", isError: true);
        }
    }

    /// <summary>
    /// Only reads the chosen file into LicenseBox. Activation needs a separate Import click, so the
    /// loaded text can be checked or edited first.
    /// </summary>
    private async void OnLoadLicenseClicked(object? sender, RoutedEventArgs e)
    {
        var resultText = this.FindControl<TextBlock>("ResultText")!;
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open PelteTix license file",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("PelteTix license file (*.bslic)") { Patterns = new[] { "*.bslic" } },
                new FilePickerFileType("All files") { Patterns = new[] { "*" } },
            },
        });
        // AllowMultiple is false, so at most the first pick matters. A null or empty result is
        // treated as a cancel.
        var file = picked?.FirstOrDefault();
        if (file == null) return; // user cancelled

        try
        {
            this.FindControl<TextBox>("LicenseBox")!.Text = File.ReadAllText(file.Path.LocalPath);
            ShowResult(resultText, "License file loaded - click Import to activate.");
        }
        catch (Exception ex)
        {
            ShowResult(resultText, $"Could not read that file: {ex.Message}", isError: true);
        }
    }

    /// <summary>
    /// Imports pasted or loaded license text offline. The single ImportOfflineLicense result
    /// decides both the log entry and the message shown.
    /// </summary>
    private async void OnImportLicenseClicked(object? sender, RoutedEventArgs e)
    {
        var resultText = this.FindControl<TextBlock>("ResultText")!;
        string blob = this.FindControl<TextBox>("LicenseBox")!.Text;

        if (string.IsNullOrWhiteSpace(blob))
        {
            ShowResult(resultText,
                "Paste the license code (or load the license file) first.", isError: true);
            return;
        }

        // As with online activation, an existing license is replaced only after confirmation.
        if (LicenseService.IsActivated)
        {
            bool replace = await new ConfirmDialog("Replace License",
                    "This installation is already activated. Replace the current license with the one above?")
                .ShowDialog<bool>(this);
            if (!replace) return;
        }

        var validity = LicenseService.ImportOfflineLicense(blob);
        ActivityLog.Log("License", $"ImportOfflineLicense -> {validity}");
        // Refreshed before the switch so the status line matches the import outcome, including
        // failed ones.
        this.FindControl<TextBlock>("CurrentStatusText")!.Text = $"Status: {LicenseService.StatusSummary}";

        switch (validity)
        {
            case LicenseValidity.Valid:
                ShowResult(resultText, "Activation successful! Thank you for registering PelteTix.");
                break;
            case LicenseValidity.MachineMismatch:
                ShowResult(resultText,
                    "That license was issued for a different computer. Create a new request on this " +
                    "machine and send that in.", isError: true);
                break;
            case LicenseValidity.Expired:
                ShowResult(resultText,
                    "That license has expired. Contact support@vendor.example for a renewal.", isError: true);
                break;
            case LicenseValidity.BadSignature:
                ShowResult(resultText,
                    "That license didn't pass verification. It may have been altered or truncated in " +
                    "transit - try copying the whole code again, or ask for a fresh one.", isError: true);
                break;
            // Any other validity value falls here and is reported as text that is not a license
            // code at all.
            default:
                ShowResult(resultText,
                    "That doesn't look like a PelteTix license code. Make sure you pasted the entire code, " +
                    "starting with BSLIC1-", isError: true);
                break;
        }
    }

    /// <summary>
    /// Shared feedback channel for every handler. Errors are shown in red and successes in green,
    /// and the block is made visible because the Activate handler hides it at the start.
    /// </summary>
    private static void ShowResult(TextBlock resultText, string message, bool isError = false)
    {
        resultText.Text = message;
        resultText.Foreground = isError ? Avalonia.Media.Brushes.IndianRed : Avalonia.Media.Brushes.SeaGreen;
        resultText.IsVisible = true;
    }

    private void OnGuideClicked(object? sender, RoutedEventArgs e)
    {
        ActivityLog.Log("License", "Opened activation guide");
        // UseShellExecute hands the URL to the operating system's default handler. A failure to
        // launch is reported in ResultText instead of being thrown.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(GuideUrl) { UseShellExecute = true }); }
        catch (Exception ex) { ShowResult(this.FindControl<TextBlock>("ResultText")!, $"Could not open {GuideUrl}: {ex.Message}", isError: true); }
    }

    private void OnManageInstallsClicked(object? sender, RoutedEventArgs e) =>
        OpenUrl(ManageInstallsUrl, "manage installs page");

    private void OnOfflinePageClicked(object? sender, RoutedEventArgs e) =>
        OpenUrl(OfflineActivationUrl, "offline activation page");

    private void OnInstallsGuideClicked(object? sender, RoutedEventArgs e) =>
        OpenUrl(InstallsGuideUrl, "install limits guide");

    /// <summary>
    /// The label in what is used only for the activity log. The error message shows the raw URL.
    /// </summary>
    private void OpenUrl(string url, string what)
    {
        ActivityLog.Log("License", $"Opened {what}");
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
                { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowResult(this.FindControl<TextBlock>("ResultText")!, $"Could not open {url}: {ex.Message}", isError: true);
        }
    }

    /// <summary>
    /// Closes the dialog without changing any license state.
    /// </summary>
    private void OnCloseClicked(object? sender, RoutedEventArgs e) => Close();
}
