using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace PelteTix.UI.Dialogs;

/// <summary>
/// Dialog shown when closing a motor with unsaved changes.
/// Offers Save / Don't Save / Cancel.
/// </summary>
public partial class UnsavedChangesDialog : Window
{
    public UnsavedChangesDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the XAML is loaded first; otherwise FindControl
    /// finds no MessageText and the access throws.
    /// </summary>
    public UnsavedChangesDialog(string fileName) : this()
    {
        // A null or empty name falls back to generic wording so the message still reads as a
        // sentence.
        var name = string.IsNullOrEmpty(fileName) ? "This motor" : fileName;
        this.FindControl<TextBlock>("MessageText")!.Text =
            $"{name} has unsaved changes. Do you want to save before closing?";
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Default focus to the Save button when the dialog opens.
        (this.FindControl<Button>("SaveButton"))?.Focus(NavigationMethod.Unspecified);
    }

    private void OnSaveClicked(object? sender, RoutedEventArgs e)
    {
        Close(UnsavedChangesResult.Save);
    }

    private void OnDontSaveClicked(object? sender, RoutedEventArgs e)
    {
        Close(UnsavedChangesResult.DontSave);
    }

    private void OnCancelClicked(object? sender, RoutedEventArgs e)
    {
        Close(UnsavedChangesResult.Cancel);
    }
}
