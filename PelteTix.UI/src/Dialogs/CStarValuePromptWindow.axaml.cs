/*
 * Asks the user for a positive C* value for a propellant. The window closes with the parsed double
 * when the entry is valid, or with null when the box is left blank or Skip is clicked. An invalid
 * entry leaves the window open and shows an error message.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace PelteTix.UI.Dialogs;

public partial class CStarValuePromptWindow : Window
{
    public CStarValuePromptWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// This chains to the parameterless constructor so InitializeComponent has built the controls
    /// before MessageText is looked up.
    /// </summary>
    public CStarValuePromptWindow(string propellantName) : this()
    {
        this.FindControl<TextBlock>("MessageText")!.Text =
            $"Propellant '{propellantName}' has no C* (characteristic velocity) value, and no legacy ISPStar " +
            "value to compute one from. It cannot be used for simulations until a value is set.";
    }

    protected override void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);
        this.FindControl<TextBox>("ValueBox")?.Focus();
    }

    private void OnOkClicked(object? sender, RoutedEventArgs e)
    {
        var box = this.FindControl<TextBox>("ValueBox")!;
        var errorText = this.FindControl<TextBlock>("ErrorText")!;
        var text = box.Text?.Trim() ?? "";
        if (text.Length == 0)
        {
            // A blank entry gives the same null result as Skip.
            Close(null);
            return;
        }
        // Invariant culture makes "1500.5" parse the same under any locale. Zero and negative
        // values are rejected, so "-3" or "0" keeps the dialog open.
        if (!double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var value) || value <= 0)
        {
            errorText.Text = "Enter a positive number, or leave blank to skip.";
            errorText.IsVisible = true;
            return;
        }
        Close(value);
    }

    private void OnSkipClicked(object? sender, RoutedEventArgs e) => Close(null);
}
