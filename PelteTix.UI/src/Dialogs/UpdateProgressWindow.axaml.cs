/*
 * Shows download progress for one release and closes with the download result. The release
 * constructor fills the message and size text; OnOpened runs the download, feeding a progress
 * callback, then marks the window finished and closes it. Any earlier close is refused and instead
 * cancels the shared token.
 */
using System;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PelteTix.UI.UpdateCheck;

namespace PelteTix.UI.Dialogs;

public partial class UpdateProgressWindow : Window
{
    /// <summary>
    /// Null after the parameterless constructor, in which case OnOpened starts no download.
    /// </summary>
    private readonly VersionCheckClient.VersionCheckResult? _release;
    private readonly CancellationTokenSource _cancellation = new();
    private bool _finished;

    public UpdateProgressWindow()
    {
        InitializeComponent();
    }

    public UpdateProgressWindow(VersionCheckClient.VersionCheckResult release)
        : this()
    {
        _release = release;
        this.FindControl<TextBlock>("MessageText")!.Text = $"Downloading PelteTix {release.LatestVersion}...";
        // Bytes are divided by 1024 twice, so 52428800 shows as 50.0 MB.
        this.FindControl<TextBlock>("StatusText")!.Text = $"0% of {release.MsiSize / 1024d / 1024d:N1} MB";
    }

    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        if (_release is null) return;

        var progress = new Progress<double>(fraction =>
        {
            // Fraction 0.42 shows 42; the clamp keeps the bar within 0 to 100.
            this.FindControl<ProgressBar>("Progress")!.Value = Math.Clamp(fraction * 100, 0, 100);
            this.FindControl<TextBlock>("StatusText")!.Text =
                $"{fraction * 100:N0}% of {_release.MsiSize / 1024d / 1024d:N1} MB";
        });

        var result = await UpdateInstaller.DownloadAsync(_release, progress, _cancellation.Token);
        this.FindControl<TextBlock>("StatusText")!.Text = "Verifying...";
        // Set before Close so OnClosing lets this close through.
        _finished = true;
        Dispatcher.UIThread.Post(() => Close(result));
    }

    private void OnCancelClicked(object? sender, RoutedEventArgs e)
    {
        _cancellation.Cancel();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (!_finished)
        {
            // Refuses the close; only the close posted after DownloadAsync returns can succeed.
            e.Cancel = true;
            _cancellation.Cancel();
        }

        base.OnClosing(e);
    }
}
