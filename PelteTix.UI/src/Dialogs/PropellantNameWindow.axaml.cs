using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Collections.Generic;
using System.Linq;
using PelteTix.Core;

namespace PelteTix.UI.Dialogs;

/// <summary>
/// Asks for the name of a propellant about to be added to the database. Returns the trimmed
/// name, never blank and never one the database already holds; null means cancelled.
/// </summary>
public partial class PropellantNameWindow : Window
{
    private IEnumerable<Propellant>? _existing;

    public PropellantNameWindow() { InitializeComponent(); }

    /// <param name="suggestedName">Pre-filled name.</param>
    /// <param name="existing">The propellant database; its names are taken.</param>
    public PropellantNameWindow(string? suggestedName, IEnumerable<Propellant> existing) : this()
    {
        _existing = existing;
        NameBox.Text = suggestedName ?? "";
    }

    protected override void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);
        NameBox?.Focus();
        NameBox?.SelectAll();
    }

    private void OnOkClicked(object? sender, RoutedEventArgs e)
    {
        var name = NameBox.Text?.Trim() ?? "";
        if (name.Length == 0)
        {
            ErrorText.Text = "Name cannot be blank.";
            ErrorText.IsVisible = true;
            return;
        }

        // Exact, case-sensitive, as grains look propellants up by name.
        if (_existing?.Any(p => p.Name == name) == true)
        {
            ErrorText.Text = "A propellant with that name already exists. Please choose a different name.";
            ErrorText.IsVisible = true;
            return;
        }

        Close(name);
    }

    private void OnCancelClicked(object? sender, RoutedEventArgs e) => Close(null);
}
