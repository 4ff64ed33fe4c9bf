/*
 * Window event handlers that move work onto the UI thread. Size and layout changes recompute a
 * height first and then reapply the section band height. Plot renders queue a legend refresh. A
 * startup continuation fires the telemetry upload and license tasks without awaiting them.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PelteTix.UI;

public partial class MainWindow : Window
{
    private void ShowLogMarker(int seq, string a) => Avalonia.Threading.Dispatcher.UIThread.Post(() => LogMarkerText.Text = $"log #{seq}");

    private void HandleSectionSizeChanged(object? a, Avalonia.Controls.SizeChangedEventArgs b)
    {
        UpdateGrainSectionMinHeight();
        ApplySectionBandHeight();
    }

    /// <summary>
    /// Background priority lets the legend update run after queued higher-priority UI work.
    /// </summary>
    private void HandlePlotRendered(object? a, ScottPlot.RenderDetails b) => Avalonia.Threading.Dispatcher.UIThread.Post(UpdateLegendOverlay, Avalonia.Threading.DispatcherPriority.Background);

    private void HandleContentLayoutChanged(object? a, EventArgs _)
    {
        UpdateContentRowHeight();
        ApplySectionBandHeight();
    }

    private void RunStartupChecks(System.Threading.Tasks.Task _)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(UpdateLicenseTitleBanner);
        // These tasks are discarded, so their failures are not observed here.
        _ = Diagnostics.TelemetryClient.UploadPendingAsync();
        _ = CheckLicenseIfDueAsync();

        Avalonia.Threading.Dispatcher.UIThread.Post(() => _ = HandleLicenseExpiryAsync());
    }

    /// <summary>
    /// String == compares ordinally, so case and accents must match exactly.
    /// </summary>
    private bool MatchesThermoTarget(Core.Propellant p) => p.Name == _thermoTargetName;
}
