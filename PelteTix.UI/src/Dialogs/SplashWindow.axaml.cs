/*
 * Loads the splash window's XAML layout, then fills two text blocks with the running assembly's
 * version and a banner for the current license tier.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using PelteTix.Core;

namespace PelteTix.UI.Dialogs;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        // This must run before the FindControl lookups, because the named text blocks exist only
        // once the XAML has been loaded.
        InitializeComponent();
        var version = System.Reflection.Assembly
            .GetExecutingAssembly().GetName().Version;
        var versionText = this.FindControl<TextBlock>(nameof(VersionText))!;
        versionText.Text = $"Version {version}";
        this.FindControl<TextBlock>(nameof(TierText))!.Text = LicenseTier.BannerFor(LicenseGate.Tier);
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
