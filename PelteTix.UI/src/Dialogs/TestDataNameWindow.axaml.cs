/*
 * A modal name prompt: the constructor pre-fills the box and stores names to reject, OK trims and
 * validates the input before closing with that name as the result, and Cancel closes with null.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Collections.Generic;
using System.Linq;

namespace PelteTix.UI.Dialogs;

public partial class TestDataNameWindow : Window
{
    /// <summary>
    /// Stays null when the parameterless constructor is used, which skips the duplicate check.
    /// </summary>
    private IEnumerable<string>? _existingNames;

    public TestDataNameWindow() { InitializeComponent(); }

    /// <param name="suggestedName">Pre-filled name.</param>
    /// <param name="existingNames">Names already in use — used for uniqueness validation.</param>
    public TestDataNameWindow(string? suggestedName, IEnumerable<string> existingNames) : this()
    {
        _existingNames = existingNames;
        NameBox.Text = suggestedName ?? "";
    }

    protected override void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);
        NameBox?.Focus();
    }

    private void OnOkClicked(object? sender, RoutedEventArgs e)
    {
        // The trimmed value is both validated and returned, so "  Set A " yields "Set A".
        var name = NameBox.Text?.Trim() ?? "";
        if (name.Length == 0)
        {
            ErrorText.Text = "Name cannot be blank.";
            ErrorText.IsVisible = true;
            return;
        }

        // Comparison is exact and case-sensitive: "set a" passes when "Set A" exists. A null list
        // counts as no conflict.
        if (_existingNames?.Any(n => n == name) == true)
        {
            ErrorText.Text = "A test data set with that name already exists. Please choose a different name.";
            ErrorText.IsVisible = true;
            return;
        }

        Close(name);
    }

    private void OnCancelClicked(object? sender, RoutedEventArgs e) => Close(null);
}
