using Avalonia.Controls;
using Avalonia.Interactivity;
using PelteTix.UI.Licensing;

namespace PelteTix.UI.Dialogs;

/// <summary>
/// The licence terms this build ships (<see cref="LicenseTerms"/>). At startup it asks for
/// acceptance: Accept returns true, Decline or closing the window false. Opened only to be read
/// (<c>showAcknowledgeButton</c>), it has a single OK instead.
/// </summary>
public partial class LicenseAgreementWindow : Window
{
    public LicenseAgreementWindow() : this(false)
    {
    }

    public LicenseAgreementWindow(bool showAcknowledgeButton = false)
    {
        InitializeComponent();
        this.FindControl<TextBlock>("TermsText")!.Text = LicenseTerms.Text;
        if (showAcknowledgeButton)
        {
            this.FindControl<TextBlock>("IntroText")!.IsVisible = false;
            this.FindControl<Button>("AcceptButton")!.IsVisible = false;
            this.FindControl<Button>("DeclineButton")!.IsVisible = false;
            var ok = this.FindControl<Button>("AcknowledgeButton")!;
            ok.IsVisible = true;
            ok.IsDefault = true;
            ok.IsCancel = true;
        }
    }

    private void OnAcceptClicked(object? sender, RoutedEventArgs e) => Close(true);

    private void OnDeclineClicked(object? sender, RoutedEventArgs e) => Close(false);
}
