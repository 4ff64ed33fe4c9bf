/*
 * Asks a yes/no question and closes with true for Yes or false for No. The four-argument
 * constructor sets the title and message and relabels each button only when its label is
 * non-blank.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PelteTix.UI.Dialogs;

public partial class ConfirmDialog : Window
{
    public ConfirmDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing null labels keeps the button captions defined in the XAML.
    /// </summary>
    public ConfirmDialog(string title, string message) : this(title, message, null, null)
    {
    }

    public ConfirmDialog(string title, string message, string? yesLabel, string? noLabel) : this()
    {
        Title = title;
        this.FindControl<TextBlock>("MessageText")!.Text = message;
        if (!string.IsNullOrWhiteSpace(yesLabel))
        {
            this.FindControl<Button>("YesButton")!.Content = yesLabel;
        }
        if (!string.IsNullOrWhiteSpace(noLabel))
        {
            this.FindControl<Button>("NoButton")!.Content = noLabel;
        }
    }

    protected override void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);
        // Yes gets focus when the window opens, making it the default choice for keyboard users.
        this.FindControl<Button>("YesButton")?.Focus();
    }

    private void OnYesClicked(object? sender, RoutedEventArgs e) => Close(true);

    private void OnNoClicked(object? sender, RoutedEventArgs e) => Close(false);
}
