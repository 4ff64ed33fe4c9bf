using System;
using System.Data;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PelteTix.Core;

namespace PelteTix.UI;

public partial class MainWindow : Window
{
    void OnMotorNozzleGridSizeChanged (object? sender, SizeChangedEventArgs e)
    {
        // When the panel gets too narrow to hold both label/control pairs of a row side by side,
        // the second pair moves onto its own row under the first; wide again, it moves back.
        (TextBlock Label, Control Control, TextBlock PairedLabel, Control PairedControl, int FirstRow, int Row)[] pairs = MotorNozzlePairs();
        double combinedWidth = 0.0;
        foreach ((TextBlock Label, Control Control, TextBlock PairedLabel, Control PairedControl, int _, int _) in pairs)
        {
            combinedWidth = Math.Max(combinedWidth, Label.DesiredSize.Width + Control.DesiredSize.Width + PairedLabel.DesiredSize.Width + PairedControl.DesiredSize.Width);
        }
        bool stacked = MotorNozzleGrid.Bounds.Width < combinedWidth;
        if (_motorNozzleStacked == stacked) return;
        _motorNozzleStacked = stacked;
        foreach ((TextBlock Label, Control Control, TextBlock PairedLabel, Control PairedControl, int FirstRow, int Row) in pairs)
        {
            Grid.SetRow(PairedLabel, stacked ? Row : FirstRow);
            Grid.SetColumn(PairedLabel, stacked ? 0 : 2);

            Grid.SetRow(PairedControl, stacked ? Row : FirstRow);
            Grid.SetColumn(PairedControl, stacked ? 1 : 3);
            Grid.SetColumnSpan(PairedControl, stacked ? 3 : 1);

            PairedLabel.Margin = stacked ? new Thickness(0, 3, 0, 3) : new Thickness(12, 3, 0, 3);

            PairedLabel.TextAlignment = stacked ? TextAlignment.Left : TextAlignment.Right;
        }
    }

    void UpdateAmbientClimbVisibility ()
    {
        bool climb = AmbientClimbCheck.IsChecked == true;
        AmbientEndAltitudeLabel.IsVisible = climb;
        AmbientEndAltitudeBox.IsVisible = climb;
        AmbientPressureBox.IsEnabled = !climb;

        AmbientAltitudeLabel.Text = climb
            ? (_metricUnits ? "Pad elev. ASL (m):" : "Pad elev. ASL (ft):")
            : (_metricUnits ? "...or Pad elev. ASL (m):" : "...or Pad elev. ASL (ft):");
    }

    // The altitude climb corrects the thrust through the nozzle exit area, so it applies only
    // while thrust comes from the nozzle geometry; with a given thrust coefficient its controls
    // are disabled.
    void UpdateAmbientRampControls ()
    {
        if (ThrustMethodCombo == null || AmbientClimbCheck == null) return;
        bool geometry = ThrustMethodCombo.SelectedIndex != 1;
        AmbientClimbCheck.IsEnabled = geometry;
        AmbientEndAltitudeBox.IsEnabled = geometry;
    }

    async void OnSimulateClicked (object? sender, RoutedEventArgs e)
    {
        await RunSimulationAsync();
    }

    async void OnOptimizeNozzleClicked (object? sender, RoutedEventArgs e)
    {
        if (_nozzleOptimizerWindow != null)
        {
            _nozzleOptimizerWindow.Activate();
            return;
        }

        if (Motor.GrainCount < 1)
        {
            await new Dialogs.AlertWindow("Find Best Nozzle Exit Diameter", "A motor with at least one grain must be defined before its nozzle can be optimized.").ShowDialog(this);
            return;
        }

        if (!Licensing.LicenseService.IsActivated)
        {
            await new Dialogs.AlertWindow("Not Activated", "Finding the best exit diameter simulates the motor dozens of times, more than " + "the trial simulation limit for an unactivated session allows. Activate PelteTix (Help > Activate) to " + "use this tool.").ShowDialog(this);
            return;
        }

        WriteFieldsToMotor();
        if (Motor.NozzleDia <= 0)
        {
            await new Dialogs.AlertWindow("Find Best Nozzle Exit Diameter", "Set a nozzle throat diameter before optimizing the exit diameter - the whole calculation is an area ratio against the throat.").ShowDialog(this);
            return;
        }

        PelteTix.UI.Diagnostics.UsageTelemetry.Count("feature.nozzle_optimizer", 1L);
        PelteTix.UI.Diagnostics.ActivityLog.LogBlock("NozzleOptimize", "Opened", BuildMotorSnapshot());

        _nozzleOptimizerWindow = new Dialogs.NozzleOptimizerWindow(Motor, LinearUnit, PressureUnit, _metricUnits, ApplyOptimizedExitDia, ApplyPlotTheme);
        _nozzleOptimizerWindow.Closed += (_, _) => _nozzleOptimizerWindow = null;
        _nozzleOptimizerWindow.Show(this);
    }

    async void ApplyOptimizedExitDia (double exitDiaInches)
    {
        ExitDiaBox.Text = FmtLinear(exitDiaInches);
        PelteTix.UI.Diagnostics.ActivityLog.Log("NozzleOptimize", $"Applied exit diameter {exitDiaInches:0.####} in");
        await OnMotorFieldChangedAsync();
    }

    async void OnCharacterizeClicked (object? sender, RoutedEventArgs e)
    {
        if (_characterizeWindow != null)
        {
            _characterizeWindow.Activate();
            return;
        }

        if (Motor.GrainCount < 1)
        {
            await new Dialogs.AlertWindow("Characterize Propellant", "A motor with at least one grain must be defined before a propellant can be characterized.").ShowDialog(this);
            return;
        }

        if (!Licensing.LicenseService.IsActivated)
        {
            await new Dialogs.AlertWindow("Not Activated", "Characterizing a propellant runs hundreds of simulations, far more than the trial simulation " + "limit for an unactivated session allows. Activate PelteTix (Help > Activate) to use this tool.").ShowDialog(this);
            return;
        }

        DataTable? testData = SelectedTestData();
        if (testData == null || testData.Rows.Count < 2)
        {
            await new Dialogs.AlertWindow("Characterize Propellant", "Characterization fits against a measured pressure trace. Import a test firing on the " + "Test Data tab (at least two data points) and select it, then try again.").ShowDialog(this);
            return;
        }

        WriteFieldsToMotor();
        Propellant? propellant = Motor.GetGrain(1).PropellantObj;
        if (propellant == null)
        {
            await new Dialogs.AlertWindow("Characterize Propellant", "The first grain has no propellant assigned, so there is nothing to base the " + "characterization on. Assign a propellant to the grains first.").ShowDialog(this);
            return;
        }
        if (propellant.CStar <= 0)
        {
            await new Dialogs.AlertWindow("Characterize Propellant", $"'{propellant.Name}' has no C*. Characterization fits a and n against a fixed " + "C*, so it needs a real value - set one on the Propellant tab (or compute it from " + "ingredients) and try again.").ShowDialog(this);
            return;
        }

        PelteTix.UI.Diagnostics.UsageTelemetry.Count("feature.characterize", 1L);
        PelteTix.UI.Diagnostics.ActivityLog.LogBlock("Characterize", $"Opened against '{testData.TableName}' " + $"basis propellant '{propellant.Name}'", BuildMotorSnapshot());

        _characterizeWindow = new Dialogs.CharacterizeWindow(
            propellant,
            testData,
            _metricUnits,
            RefreshPlotFromMotor,
            CharacterizeCurrentPropellantAsync,
            UpdateCharacterizedPropellantAsync,
            RestoreMotorAfterCharacterization,
            CurrentBurnTimeConvention(),
            _appSettings.BurnTimeCustomFraction,
            Session.AppSession.SavePropellantDatabase,
            _currentFilePath == null ? "" : System.IO.Path.GetFileName(_currentFilePath));
        _characterizeWindow.Closed += (_, _) => _characterizeWindow = null;
        _characterizeWindow.Show(this);
    }

    PelteTix.Core.BurnTimeConvention CurrentBurnTimeConvention ()
    {
        return Enum.TryParse(_appSettings.BurnTimeConvention, ignoreCase: true, out BurnTimeConvention c)
            ? c
            : default;
    }

    // Called by the characterization window after it has run the motor: plot the results
    // and refresh the results text from the motor as it now stands.
    void RefreshPlotFromMotor ()
    {
        _hasSimData = true;
        PlotResults();
        UpdateResultsText();
    }

    async void RestoreMotorAfterCharacterization ()
    {
        foreach (Grain g in Motor.GrainCollection)
            g.ClearBallisticOverrides();
        PelteTix.UI.Diagnostics.ActivityLog.Log("Characterize", "Closed - characterization overrides cleared from all grains");

        await TriggerAutoSimulateAsync(false);
    }

    async System.Threading.Tasks.Task<bool> UpdateCharacterizedPropellantAsync (double A, double n, double nativeDensity)
    {
        Propellant? propellant = Motor.GetGrain(1).PropellantObj;
        if (propellant == null) return false;

        propellant.SetBallisticA(-1, A);
        propellant.SetBallisticN(-1, n);
        propellant.Density = nativeDensity;
        // C* is deliberately left unchanged.
        PelteTix.UI.Session.AppSession.SavePropellantDatabase();

        foreach (Grain grain in Motor.GrainCollection)
            grain.ClearBallisticOverrides();
        _isDirty = true;

        RefreshPropellantCombo();
        PropellantManageCombo.SelectedItem = propellant.Name;
        PopulateGrainGrid();

        StatusText.Text = "Updated propellant '" + propellant.Name + "' with the characterized a and n";
        PelteTix.UI.Diagnostics.ActivityLog.Log("Characterize", $"Updated '{propellant.Name}' in place: a={A:0.######} n={n:0.####} " + $"density={nativeDensity:0.#####} (C* left at {propellant.CStar:0.#})");
        await RunSimulationAsync();
        return true;
    }

    string BuildMotorSnapshot ()
    {
        System.Text.StringBuilder sb = new();
        sb.AppendLine($"Units display: {(_metricUnits ? "Metric" : "Imperial")}");
        sb.AppendLine($"Nozzle: throat={Motor.NozzleDia:0.###}in exit={Motor.NozzleExitDia:0.###}in " + $"efficiency={Motor.NozzleEfficiency}% ambient={Motor.AmbientPressure:0.###}psi " + $"thrustMethod={Motor.ThrustMethod} thrustCoefGiven={Motor.ThrustCoefGiven:0.###}");
        if (!string.IsNullOrEmpty(Motor.MotorNotes))
            sb.AppendLine($"Notes: {Motor.MotorNotes}");

        sb.AppendLine($"Grains ({Motor.GrainCount}):");
        for (int i = 1; i <= Motor.GrainCount; i++)
        {
            Grain g = Motor.GetGrain(i);
            sb.AppendLine($"  #{i} {g.GrainTypeText} L={g.Length:0.###} D={g.Diameter:0.###} Core={g.CoreDiameter:0.###} " + $"Inhib={g.EndsInhibited} Offset={g.Offset:0.###} StarMin={g.StarMinorWidth:0.###} StarMaj={g.StarMajorWidth:0.###} " + $"Fin={g.FinLength:0.###} Propellant={g.Propellant}");
        }

        DataTable? test = SelectedTestData();
        sb.Append($"Test data: {(test == null ? "none selected" : $"'{test.TableName}' ({test.Rows.Count} points)")}, use in simulation = {UseTestDataCheck.IsChecked == true}");
        return sb.ToString();
    }

    void OnSeriesToggled (object? sender, RoutedEventArgs e)
    {
        if (_hasSimData && ThrustPlot != null) PlotResults();
    }

    int RealPointCount ()
    {
        int dataPointCount = ((double[,]) Motor.BurnData).GetUpperBound(1);
        int lastBurning = 0;
        for (int index = 1; index <= dataPointCount; index++)
        {
            if (Motor.GetBurnDataPoint(2, index) > 0.1) lastBurning = index;
        }

        if (lastBurning == 0) return 0;
        return Math.Min(lastBurning + 3, dataPointCount);
    }

    void ApplyPlotTheme (ScottPlot.Plot plot)
    {
        bool dark = Application.Current!.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;

        ScottPlot.Color background = dark ? new ScottPlot.Color(30, 30, 30) : ScottPlot.Colors.White;
        ScottPlot.Color text = dark ? new ScottPlot.Color((byte) ErodePreviewBitmapPx, (byte) ErodePreviewBitmapPx, (byte) ErodePreviewBitmapPx) : ScottPlot.Colors.Black;
        ScottPlot.Color grid = dark ? new ScottPlot.Color(60, 60, 60) : new ScottPlot.Color(230, 230, 230);

        plot.FigureBackground.Color = background;
        plot.DataBackground.Color = background;
        plot.Axes.Color(text);
        plot.Grid.MajorLineColor = grid;
        plot.Legend.BackgroundColor = background;
        plot.Legend.FontColor = text;
        plot.Legend.OutlineColor = text;
        plot.Legend.SymbolWidth = 28f;
        plot.Benchmark.IsVisible = false;

        if (PlotProgressOverlay != null)
        {
            PlotProgressOverlay.Background = new SolidColorBrush(Color.FromRgb(background.R, background.G, background.B));
            var foreground = new SolidColorBrush(Color.FromRgb(text.R, text.G, text.B));
            PlotProgressText.Foreground = foreground;
            PlotProgressDetail.Foreground = foreground;
        }
    }

    void ClearPlot ()
    {
        _hasSimData = false;
        if (ThrustPlot == null) return;
        ScottPlot.Plot plot = ThrustPlot.Plot;
        plot.Clear();
        _erodePlayhead = null;
        plot.Axes.Remove(ScottPlot.Edge.Right);
        plot.Title(string.Empty);
        plot.XLabel(string.Empty);
        plot.YLabel(string.Empty);
        ApplyPlotTheme(plot);
        plot.Axes.AutoScale();
        ThrustPlot.Refresh();
        SetResultsText(string.Empty, null, 0);
        UpdateBurnRatePlot();
    }

    void PlotResults ()
    {
        PlotBuildContext context = new PlotBuildContext();
        context.Owner = this;
        context.plot = ThrustPlot.Plot;
        context.plot.Clear();
        ApplyPlotTheme(context.plot);

        context.PointCount = RealPointCount();
        if (context.PointCount < 1)
        {
            ThrustPlot.Refresh();
            return;
        }

        context.time = new double[context.PointCount];
        for (int i = 1; i <= context.PointCount; i++) context.time[i - 1] = Motor.GetBurnDataPoint(0, i);

        context.plot.Axes.Remove(ScottPlot.Edge.Right);

        bool massFlux = MassFluxCheck.IsChecked == true;
        bool massFlow = MassFlowCheck.IsChecked == true;
        ScottPlot.AxisPanels.RightAxis? rightAxis = massFlux ? context.plot.Axes.AddRightAxis() : null;
        ScottPlot.AxisPanels.RightAxis? massFlowAxis = massFlow ? context.plot.Axes.AddRightAxis() : null;
        string unit = _metricUnits ? "KPa" : "psi";
        string thrustUnit = _metricUnits ? "N" : "lbf";
        string massFluxUnitText = UnitConversions.ConvertConstantToUnit(MassFluxUnit);
        string massFlowUnitText = UnitConversions.ConvertConstantToUnit(MassFlowUnit);

        context.AddSeries(KnCheck.IsChecked == true, 1, "Kn", null, null);
        context.AddSeries(KnEffCheck.IsVisible && KnEffCheck.IsChecked == true, 18, "Kn Eff", null, null);
        context.AddSeries(PressureCheck.IsChecked == true, 2, "Pressure (" + unit + ")", null, context.ConvertPressure);
        context.AddSeries(ThrustCheck.IsChecked == true, 3, "Thrust (" + thrustUnit + ")", null, context.ConvertForce);
        context.AddSeries(massFlux, 4, "Mass Flux (" + massFluxUnitText + ")", rightAxis, context.ConvertMassFlux);
        context.AddSeries(massFlow, 5, "Mass Flow (" + massFlowUnitText + ")", massFlowAxis, context.ConvertMassFlow);

        DataTable? table = UseTestDataCheck.IsChecked == true ? SelectedTestData() : null;
        TestDataBuffer testData = default;
        if (table != null && table.Rows.Count > 0)
        {
            testData.TestCount = table.Rows.Count;
            testData.testTime = new double[testData.TestCount];
            double[] rawPressures = new double[testData.TestCount];
            double[] rawThrust = new double[testData.TestCount];
            for (int i = 0; i < testData.TestCount; i++)
            {
                DataRow row = table.Rows[i];
                testData.testTime[i] = Convert.ToDouble(row[0]);
                rawPressures[i] = Convert.ToDouble(row[1]);
                rawThrust[i] = Convert.ToDouble(row[2]);
            }
            context.AddTestSeries(ImportedPressureCheck.IsChecked == true, rawPressures, "Imported Pressure (" + unit + ")", context.ConvertTestPressure, ref testData);
            context.AddTestSeries(ImportedThrustCheck.IsChecked == true, rawThrust, "Imported Thrust (" + thrustUnit + ")", context.ConvertTestForce, ref testData);
            context.AddTestSeries(ThrustFromImportedCheck.IsChecked == true, rawPressures, "Thrust From Imported Pc (" + thrustUnit + ")", context.ConvertThrustFromPressure, ref testData);
        }

        context.plot.XLabel("Time (s)");
        context.plot.YLabel($"Kn / Pressure ({unit}) / Thrust ({thrustUnit})");
        if (rightAxis != null) rightAxis.LabelText = "Mass Flux (" + massFluxUnitText + ")";
        if (massFlowAxis != null) massFlowAxis.LabelText = "Mass Flow (" + massFlowUnitText + ")";
        ApplyLegendVisibility(context.plot);
        context.plot.Axes.AutoScale();

        _erodePlayhead = context.plot.Add.VerticalLine(0);
        _erodePlayhead.LineColor = new ScottPlot.Color(150, 150, 150, 255);
        _erodePlayhead.LineWidth = 1.5f;
        _erodePlayhead.LinePattern = ScottPlot.LinePattern.Dashed;
        _erodePlayhead.IsVisible = false;
        UpdateErodePlayhead();

        ThrustPlot.Refresh();
        UpdateBurnRatePlot();
    }

    void UpdateErodePlayhead ()
    {
        if (ThrustPlot == null || _erodePlayhead == null) return;
        double? scrubTime = ErodeScrubTime();
        _erodePlayhead.IsVisible = scrubTime.HasValue;
        if (scrubTime.HasValue) _erodePlayhead.X = scrubTime.Value;
        ThrustPlot.Refresh();
    }

    double? ErodeScrubTime ()
    {
        if (!_hasSimData || !ErodeScrubReady()) return null;
        double scrubDistance = ErodeSlider.Value * ErodeInchesPerStep();
        if (scrubDistance <= 0) return null;

        int n = RealPointCount();
        if (n < 1) return null;

        double prevWeb = 0.0, prevTime = 0.0;
        for (int i = 1; i <= n; i++)
        {
            double cumWeb = Motor.GetBurnDataPoint(7, i);
            double t = Motor.GetBurnDataPoint(0, i);
            if (cumWeb >= scrubDistance)
            {
                return cumWeb > prevWeb ? prevTime + (t - prevTime) * (scrubDistance - prevWeb) / (cumWeb - prevWeb) : t;
            }
            prevWeb = cumWeb;
            prevTime = t;
        }
        return prevTime;
    }

    void OnThrustPlotPointerPressed (object? sender, PointerPressedEventArgs e)
    {
        ScottPlot.Plot plot = ThrustPlot.Plot;
        if (!plot.Legend.IsVisible) return;
        ScottPlot.PixelSize size = plot.Legend.LastRenderSize;
        if (size.Width <= 0 || size.Height <= 0) return;

        ScottPlot.PixelRect dataRect = plot.LastRender.DataRect;
        ScottPlot.PixelRect rect = new ScottPlot.PixelRect(size).AlignedInside(dataRect, plot.Legend.Alignment, plot.Legend.Margin);
        ScottPlot.PixelRect hitRect = rect.Expand(4);
        Point point = e.GetPosition(ThrustPlot);
        if (!hitRect.Contains((float) point.X, (float) point.Y)) return;

        int index = (Array.IndexOf(LegendCorners, _legendAlignment) + 1) % LegendCorners.Length;
        _legendAlignment = LegendCorners[index];
        plot.Legend.Alignment = _legendAlignment;
        ThrustPlot.Refresh();
        _appSettings.LegendAlignment = _legendAlignment.ToString();
        _appSettings.Save();
        e.Handled = true;
    }

    void UpdateLegendOverlay ()
    {
        if (LegendMinimizeButton == null || LegendRestoreButton == null) return;

        ScottPlot.Plot plot = ThrustPlot.Plot;
        ScottPlot.PixelRect dataRect = plot.LastRender.DataRect;
        if (dataRect.Width <= 0 || dataRect.Height <= 0)
        {
            LegendMinimizeButton.IsVisible = false;
            LegendRestoreButton.IsVisible = false;
            return;
        }

        if (_legendMinimized)
        {
            LegendMinimizeButton.IsVisible = false;
            ScottPlot.PixelRect restoreRect = new ScottPlot.PixelRect(new ScottPlot.PixelSize(LegendChipSize, LegendChipSize)).AlignedInside(dataRect, _legendAlignment, plot.Legend.Margin);
            Canvas.SetLeft(LegendRestoreButton, restoreRect.Left);
            Canvas.SetTop(LegendRestoreButton, restoreRect.Top);
            LegendRestoreButton.IsVisible = true;
            return;
        }

        LegendRestoreButton.IsVisible = false;

        ScottPlot.PixelSize size = plot.Legend.LastRenderSize;
        if (!plot.Legend.IsVisible || size.Width <= 0 || size.Height <= 0)
        {
            LegendMinimizeButton.IsVisible = false;
            return;
        }

        ScottPlot.PixelRect rect = new ScottPlot.PixelRect(size).AlignedInside(dataRect, _legendAlignment, plot.Legend.Margin);
        Canvas.SetLeft(LegendMinimizeButton, rect.Right - LegendChipSize - 2);
        Canvas.SetTop(LegendMinimizeButton, rect.Top + 2);
        LegendMinimizeButton.IsVisible = true;
    }

    void OnLegendMinimizeClicked (object? sender, PointerPressedEventArgs e)
    {
        SetLegendMinimized(true);
        e.Handled = true;
    }

    void OnLegendRestoreClicked (object? sender, PointerPressedEventArgs e)
    {
        SetLegendMinimized(false);
        e.Handled = true;
    }

    void SetLegendMinimized (bool minimized)
    {
        _legendMinimized = minimized;
        ApplyLegendVisibility(ThrustPlot.Plot);
        ThrustPlot.Refresh();
        _appSettings.LegendMinimized = minimized;
        _appSettings.Save();
        PelteTix.UI.Diagnostics.ActivityLog.Log("UI", minimized ? "Graph legend minimized" : "Graph legend restored");
    }

    void ApplyLegendVisibility (ScottPlot.Plot plot)
    {
        if (_legendMinimized)
            plot.HideLegend();
        else
            plot.ShowLegend(_legendAlignment);
    }
}
