using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using PelteTix.UI.UpdateCheck;

namespace PelteTix.UI.Dialogs;

/// <summary>
/// The update offer with the release notes of every newer release, newest first as given.
/// Yes returns true; No, Escape or closing the window false.
/// </summary>
public partial class UpdateAvailableWindow : Window
{
    public UpdateAvailableWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The labels carry their own access-key underscores, as ConfirmDialog's do.
    /// </summary>
    public UpdateAvailableWindow(string message, List<VersionCheckClient.ReleaseNotes> releases,
        string yesLabel, string noLabel) : this()
    {
        this.FindControl<TextBlock>("MessageText")!.Text = message;
        this.FindControl<Button>("YesButton")!.Content = yesLabel;
        this.FindControl<Button>("NoButton")!.Content = noLabel;
        var notes = this.FindControl<StackPanel>("NotesPanel")!;
        foreach (var release in releases)
        {
            string heading = "PelteTix " + release.Version;
            if (!string.IsNullOrEmpty(release.Released)) heading += " (" + release.Released + ")";
            notes.Children.Add(new TextBlock
            {
                Text = heading,
                FontWeight = FontWeight.Bold,
                Margin = notes.Children.Count == 0 ? default : new Thickness(0, 8, 0, 0),
            });
            foreach (string change in release.Changes)
            {
                notes.Children.Add(new TextBlock
                {
                    Text = "\u2022 " + change,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(8, 0, 0, 0),
                });
            }
        }
    }

    protected override void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);
        this.FindControl<Button>("YesButton")?.Focus();
    }

    private void OnYesClicked(object? sender, RoutedEventArgs e) => Close(true);

    private void OnNoClicked(object? sender, RoutedEventArgs e) => Close(false);
}
