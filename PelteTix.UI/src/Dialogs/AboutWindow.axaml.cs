/*
 * Fills the dialog's texts from the assembly version and licensing state, focuses OK once shown,
 * and opens the licence terms modally.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using PelteTix.Core;
using PelteTix.UI.Licensing;

namespace PelteTix.UI.Dialogs;

/// <summary>
/// The About dialog: shows the version, licence status and licence tier, and
/// lets the user view the licence terms.
/// </summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        // Must run first: the named controls looked up below exist only after the XAML is loaded.
        InitializeComponent();

        // If the version is null, the text reads just "Version ".
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        this.FindControl<TextBlock>("VersionText").Text = $"Version {version}";
        this.FindControl<TextBlock>("StatusText").Text =
            $"Status: {LicenseService.StatusSummary}";
        this.FindControl<TextBlock>("TierText").Text =
            LicenseTier.BannerFor(LicenseGate.Tier);
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Deferred until the window has opened; the null check skips a missing button.
        this.FindControl<Button>("OkButton")?.Focus();
    }

    private void OnOkClicked(object? sender, RoutedEventArgs e) => Close();

    private async void OnViewLicenseClicked(object? sender, RoutedEventArgs e)
    {
        // Shown modally with this window as owner, and the handler resumes only after it closes.
        await new LicenseAgreementWindow(showAcknowledgeButton: true).ShowDialog(this);
    }
}
