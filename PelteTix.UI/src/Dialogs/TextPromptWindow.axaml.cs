/*
 * Prompts for one line of text: a window shows a message above a text box prefilled with a
 * default, focuses the box on open, and closes with the box's text as its result on OK, or null on
 * Cancel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace PelteTix.UI.Dialogs;

public partial class TextPromptWindow : Window
{
    public TextPromptWindow() {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() loads the markup first, so the named controls exist before they are
    /// looked up.
    /// </summary>
    public TextPromptWindow(string title, string message, string defaultValue = "") : this() {
        Title = title;
        this.FindControl<TextBlock>("MessageText")!.Text = message;
        this.FindControl<TextBox>("ValueBox")!.Text = defaultValue;
    }

    private void InitializeComponent() {
        AvaloniaXamlLoader.Load(this);
    }

    protected override void OnOpened(System.EventArgs e) {
        base.OnOpened(e);
        this.FindControl<TextBox>("ValueBox")?.Focus();
    }

    private void OnOkClicked(object? sender, RoutedEventArgs e) {
        Close(this.FindControl<TextBox>("ValueBox")!.Text);
    }

    private void OnCancelClicked(object? sender, RoutedEventArgs e) {
        // Null is the cancel result.
        Close(null);
    }
}
