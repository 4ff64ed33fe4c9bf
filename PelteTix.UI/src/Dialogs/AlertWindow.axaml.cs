using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PelteTix.UI.Dialogs;

/// <summary>
/// A message with a single OK button; Enter and Escape both close it.
/// </summary>
public partial class AlertWindow : Window
{
    public AlertWindow()
    {
        InitializeComponent();
    }

    public AlertWindow(string title, string message) : this()
    {
        Title = title;
        this.FindControl<TextBlock>("MessageText")!.Text = message;
    }

    protected override void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);
        this.FindControl<Button>("OkButton")?.Focus();
    }

    private void OnOkClicked(object? sender, RoutedEventArgs e) => Close();
}
