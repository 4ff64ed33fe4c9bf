/*
 * Opens the real main window on the headless dispatcher, waits briefly, and checks that its named
 * grain grid and thrust plot exist before closing it.
 */
using Avalonia.Controls;
using Xunit;

namespace PelteTix.Tests;

[Collection("LicenseGate")]
public class MainWindowTests
{
    [Fact]
    public Task MainWindowOpensWithItsGrainGridAndPlot() => HeadlessUi.Run(async () =>
    {
        var window = new PelteTix.UI.MainWindow();
        window.Show();
        await Task.Delay(200);

        Assert.NotNull(window.FindControl<DataGrid>("GrainGrid"));
        Assert.NotNull(window.FindControl<ScottPlot.Avalonia.AvaPlot>("ThrustPlot"));
        window.Close();
    });
}
