using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PelteTix.Core;
using static PelteTix.Core.Characterization;
using System.Runtime.CompilerServices;
using Avalonia.Styling;

namespace PelteTix.UI.Dialogs;

/// <summary>
/// Measured burn-rate data for one propellant, and the fit of rate = a*Pc^n through it.
/// </summary>
public partial class BurnRateDataWindow : Window
{
    private readonly Propellant _propellant;
    private readonly Action _saveDatabase;
    private BurnRateFitResult _lastFit;
    private readonly ObservableCollection<PointRow> _rows = new ObservableCollection<PointRow>();

    // Parameterless constructor for the XAML previewer.
    public BurnRateDataWindow() : this(new Propellant { Name = "?" }, () => { }) { }

    /// <summary>
    /// Set to true until the constructor has filled _rows, so Refresh does no work while rows are
    /// still being added. The constructor then calls Refresh once.
    /// </summary>
    private bool _loading = true;

    public BurnRateDataWindow(Propellant propellant, Action saveDatabase)
    {
        InitializeComponent();

        _propellant = propellant ?? throw new ArgumentNullException(nameof(propellant));
        // A null save action becomes a no-op, so Commit can always call it.
        _saveDatabase = saveDatabase ?? (() => { });

        if (_propellant.BurnRateData == null)
            _propellant.BurnRateData = new List<BurnRateDataPoint>();

        Title = $"Measured Burn Rate Data - {_propellant.Name}";
        HeaderText.Text = $"Propellant: {_propellant.Name}";

        foreach (var p in _propellant.BurnRateData)
        {
            // Null entries are skipped. Commit rebuilds the list only from the rows, so those
            // entries are gone once it runs.
            if (p == null) continue;
            _rows.Add(new PointRow(p, OnRowEdited));
        }

        PointsGrid.ItemsSource = _rows;
        _loading = false;
        Refresh();

        // Rows are written back to the propellant and saved when the window closes.
        Closed += (_, __) => Commit();
    }

    // ---------------------------------------------------------------------
    // Live fit / chart
    // ---------------------------------------------------------------------

    private void Refresh()
    {
        if (_loading) return;

        var points = _rows.Select(r => r.Point).ToList();
        var fit = BurnRateData.FitStoredPoints(points);
        _lastFit = fit;

        var usable = BurnRateData.Fittable(points).Count;
        var throats = BurnRateData.DistinctThroatCount(points);
        HeaderText.Text = $"Propellant: {_propellant.Name}  -  {_rows.Count} firing(s) recorded, " +
                          $"{usable} included, {throats} distinct throat diameter(s)";

        if (fit.Succeeded)
        {
            FitResultText.Text = $"a = {fit.A.ToString("0.######", CultureInfo.InvariantCulture)}\n" +
                                 $"n = {fit.N.ToString("0.####", CultureInfo.InvariantCulture)}\n" +
                                 $"R² = {fit.RSquared.ToString("0.0000", CultureInfo.InvariantCulture)}   " +
                                 $"({fit.PointsUsed} points)\n" +
                                 $"pressure span = {fit.PressureSpanRatio.ToString("0.##", CultureInfo.InvariantCulture)}x";
            ApplyFitButton.IsEnabled = true;
        }
        else
        {
            FitResultText.Text = fit.FailureMessage;
            ApplyFitButton.IsEnabled = false;
        }

        FitCaveatText.Text = fit.Caveat ?? "";
        // The caveat area is hidden when the fit returns no caveat text.
        FitCaveatText.IsVisible = !string.IsNullOrEmpty(fit.Caveat);

        UpdatePlot(points, fit);
    }

    private void UpdatePlot(IReadOnlyList<BurnRateDataPoint> points, BurnRateFitResult fit)
    {
        if (FitPlot == null) return;

        var plot = FitPlot.Plot;
        plot.Clear();
        ApplyPlotTheme(plot);

        var usable = BurnRateData.Fittable(points);
        // Excluded points are drawn only if they have usable values. Rows missing values appear in
        // neither series.
        var excluded = points.Where(p => p != null && !p.Include && p.HasUsableValues).ToList();

        if (usable.Count > 0)
        {
            var sp = plot.Add.ScatterPoints(
                usable.Select(p => p.Pressure).ToArray(),
                usable.Select(p => p.Rate).ToArray());
            sp.MarkerSize = 8;
            sp.LegendText = "measured";
        }

        if (excluded.Count > 0)
        {
            var sp = plot.Add.ScatterPoints(
                excluded.Select(p => p.Pressure).ToArray(),
                excluded.Select(p => p.Rate).ToArray());
            sp.MarkerSize = 7;
            sp.MarkerShape = ScottPlot.MarkerShape.OpenCircle;
            sp.LegendText = "excluded";
        }

        if (fit.Succeeded && usable.Count > 0)
        {
            // Draw the fitted curve across the span of the data rather than an arbitrary range,
            // so the extrapolation beyond where points were actually measured is visible.
            double pMin = usable.Min(p => p.Pressure);
            double pMax = usable.Max(p => p.Pressure);
            // The curve runs from 20% below the lowest included pressure to 20% above the highest,
            // for example 200-800 psi becomes 160-960 psi. The lower end is clamped to 1 so the
            // log spacing below never divides by or takes a power of zero.
            pMin = Math.Max(1, pMin * 0.8);
            pMax = pMax * 1.2;

            const int N = 120;
            var xs = new double[N];
            var ys = new double[N];
            for (int i = 0; i < N; i++)
            {
                // frac runs from 0 to 1 inclusive, so the first sample is exactly pMin and the
                // last exactly pMax. Each step multiplies pressure by the same factor, for example
                // (960/160)^(1/119) for the range above.
                double frac = i / (double)(N - 1);
                // Log spacing across the pressure range.
                double p = pMin * Math.Pow(pMax / pMin, frac);
                xs[i] = p;
                ys[i] = fit.A * Math.Pow(p, fit.N);
            }

            var line = plot.Add.ScatterLine(xs, ys);
            line.LineWidth = 2;
            line.LegendText = "fit";
        }

        plot.XLabel("Avg Pc (psi)");
        plot.YLabel("Burn rate (in/s)");
        plot.Axes.Bottom.Label.FontSize = 11;
        plot.Axes.Left.Label.FontSize = 11;
        plot.Axes.Bottom.TickLabelStyle.FontSize = 9;
        plot.Axes.Left.TickLabelStyle.FontSize = 9;
        plot.ShowLegend();

        plot.Axes.AutoScale();
        FitPlot.Refresh();
    }

    /// <summary>Matches the plot colors to the app's light or dark theme.</summary>
    private static void ApplyPlotTheme(ScottPlot.Plot plot)
    {
        // With no current application, the light colors are used.
        bool dark = Avalonia.Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;

        var figureColor = dark ? new ScottPlot.Color(30, 30, 30, 255) : ScottPlot.Colors.White;
        var textColor = dark ? new ScottPlot.Color(220, 220, 220, 255) : ScottPlot.Colors.Black;
        var gridColor = dark ? new ScottPlot.Color(60, 60, 60, 255) : new ScottPlot.Color(230, 230, 230, 255);

        plot.FigureBackground.Color = figureColor;
        plot.DataBackground.Color = figureColor;

        // Color sets both the axis lines and the tick labels.
        plot.Axes.Color(textColor);

        plot.Grid.MajorLineColor = gridColor;

        plot.Legend.BackgroundColor = figureColor;
        plot.Legend.FontColor = textColor;
        plot.Legend.OutlineColor = textColor;
    }

    /// <summary>The row's Point is mutated directly by PointRow, so this only has to refresh
    /// the fit and the chart.</summary>
    private void OnRowEdited()
    {
        Refresh();
    }

    /// <summary>
    /// Drops the edited row's typed text buffers so its cells show the committed values,
    /// then refreshes the fit and chart.
    /// </summary>
    private void OnCellEditEnded(object sender, DataGridCellEditEndedEventArgs e)
    {
        (e.Row?.DataContext as PointRow)?.EndEdit();
        // This runs after every cell edit, including the text columns that do not trigger a
        // refresh themselves.
        Refresh();
    }

    private void OnPointsSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        bool any = PointsGrid.SelectedItem is PointRow;
        DeleteButton.IsEnabled = any;
    }

    /// <summary>Add an empty row to be filled in by hand - for entering points from a source that
    /// is not a test data file (an older spreadsheet, a published figure).</summary>
    private void OnAddClicked(object? sender, RoutedEventArgs e)
    {
        var row = new PointRow(new BurnRateDataPoint
        {
            Source = "manual",
            Date = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Method = "WebAverage",
            Include = true
        }, OnRowEdited);

        _rows.Add(row);
        // Selecting the new row enables Delete and scrolls the row into view.
        PointsGrid.SelectedItem = row;
        PointsGrid.ScrollIntoView(row, null);
        Refresh();
    }

    /// <summary>Permanently remove the selected row from the record - not a soft
    /// Include/Exclude.</summary>
    private void OnDeleteClicked(object? sender, RoutedEventArgs e)
    {
        if (PointsGrid.SelectedItem is not PointRow selected) return;

        // This only removes the row from the grid. The propellant's list changes at the next
        // Commit, on close or Apply Fit.
        _rows.Remove(selected);
        Refresh();
    }

    // ---------------------------------------------------------------------
    // Export
    // ---------------------------------------------------------------------

    /// <summary>Adopt the current fit's a and n into this propellant, after the user
    /// confirms.</summary>
    private async void OnApplyFitClicked(object? sender, RoutedEventArgs e)
    {
        // The button's enabled state reflects the last Refresh. This check covers a click made
        // without a successful fit.
        if (_lastFit == null || !_lastFit.Succeeded) return;

        var msg = new System.Text.StringBuilder();
        msg.Append($"Set '{_propellant.Name}' to a = {_lastFit.A.ToString("0.######", CultureInfo.InvariantCulture)}, " +
                   $"n = {_lastFit.N.ToString("0.####", CultureInfo.InvariantCulture)}?");
        msg.Append("\n\nThis replaces the values currently stored for this propellant.");
        if (!string.IsNullOrEmpty(_lastFit.Caveat))
            msg.Append("\n\n").Append(_lastFit.Caveat);

        bool ok = await new ConfirmDialog("Apply fit", msg.ToString(), "Apply", "Cancel").ShowDialog<bool>(this);
        if (!ok) return;

        _propellant.SetBallisticA(-1, _lastFit.A);
        _propellant.SetBallisticN(-1, _lastFit.N);

        // Saves right away, so the new a and n are stored even before the window closes. The
        // header text set next lasts until the next Refresh.
        Commit();
        HeaderText.Text = $"Propellant: {_propellant.Name}  -  a and n updated from this data set";
    }

    private async void OnExportCsvClicked(object? sender, RoutedEventArgs e)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top == null) return;

        var file = await top.StorageProvider.SaveFilePickerAsync(
            new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                Title = "Export measured burn rate data",
                SuggestedFileName = SafeFileName(_propellant.Name) + "_burnrate.csv",
                DefaultExtension = "csv",
                FileTypeChoices = new[] { new Avalonia.Platform.Storage.FilePickerFileType("CSV (*.csv)") { Patterns = new[] { "*.csv" } } }
            });

        // The result is null when the picker is cancelled, and also when the chosen file has no
        // local path.
        var path = file?.TryGetLocalPath();
        if (string.IsNullOrEmpty(path)) return;

        try
        {
            ExportCsv(path);
        }
        catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
        {
            HeaderText.Text = $"Propellant: {_propellant.Name}  -  export failed: {ex.Message}";
        }
    }

    internal void ExportCsv(string path)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Propellant,Pressure_psi,Rate_in_s,Web_in,BurnTime_s,ThroatDia_in,Source,Motor,Date,Method,Include,Notes");

        foreach (var row in _rows)
        {
            var p = row.Point;
            sb.Append(Csv(_propellant.Name)).Append(',')
              .Append(Num(p.Pressure)).Append(',')
              .Append(Num(p.Rate)).Append(',')
              .Append(Num(p.Web)).Append(',')
              .Append(Num(p.BurnTime)).Append(',')
              .Append(Num(p.ThroatDia)).Append(',')
              .Append(Csv(p.Source)).Append(',')
              .Append(Csv(p.Motor)).Append(',')
              .Append(Csv(p.Date)).Append(',')
              .Append(Csv(p.Method)).Append(',')
              .Append(p.Include ? "1" : "0").Append(',')
              .Append(Csv(p.Notes))
              .AppendLine();
        }

        System.IO.File.WriteAllText(path, sb.ToString());
    }

    /// <summary>
    /// Invariant culture always writes '.' as the decimal mark, so numbers never contain the comma
    /// delimiter. The value is rounded to at most 8 decimals, and zero is written as "0".
    /// </summary>
    private static string Num(double d) => d.ToString("0.########", CultureInfo.InvariantCulture);

    private static string Csv(string? s)
    {
        s ??= "";
        // Fields containing a comma, quote or line break are wrapped in quotes, with inner quotes
        // doubled. For example, He said "hi" is written as "He said ""hi""".
        if (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0)
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        return s;
    }

    private static string SafeFileName(string? s)
    {
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        // A null name falls back to "propellant". Invalid characters are replaced one for one, so
        // the length is unchanged.
        return new string((s ?? "propellant").Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    // ---------------------------------------------------------------------
    // Toolbar / close
    // ---------------------------------------------------------------------

    private void OnCloseClicked(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>Write every row back to the propellant and save the database.</summary>
    private void Commit()
    {
        _propellant.BurnRateData = _rows.Select(r => r.Point).ToList();
        _saveDatabase();
    }

    /// <summary>One row of the grid. Edits are written straight through to the bound
    /// data point.</summary>
    internal sealed class PointRow : INotifyPropertyChanged
    {
        public BurnRateDataPoint Point { get; }
        private readonly Action _changed;

        public event PropertyChangedEventHandler? PropertyChanged;

        public PointRow(BurnRateDataPoint point, Action changed)
        {
            Point = point;
            _changed = changed;
        }

        private void Raise([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        // ------------------------------------------------------------------
        // Numeric text cells. The text the user types is kept per property
        // until the edit ends, so partial input is shown as typed rather than
        // reformatted; each value that parses is written to the Point at once.
        // ------------------------------------------------------------------

        private readonly System.Collections.Generic.Dictionary<string, string> _editing =
            new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>
        /// The buffer key is the calling property's name, so Typed and SetTyped must be called from
        /// inside the property they serve. RecomputeRate removes "RateText" by that same literal
        /// name, so renaming the property breaks the link.
        /// </summary>
        private string Typed(double value, [CallerMemberName] string? name = null)
            => _editing.TryGetValue(name!, out var s) ? s : Fmt(value);

        private void SetTyped(string value, Action<double> write, [CallerMemberName] string? name = null)
        {
            _editing[name!] = value;
            // Blank text counts as zero, so clearing a cell writes 0 to the Point. Text that does
            // not parse stays in the buffer and on screen, and the Point keeps its last good
            // value.
            if (TryNum(value, out var d)) { write(d); _changed(); }
        }

        /// <summary>Forget every in-progress text buffer and raise every property, so the cells
        /// show the committed Point data again.</summary>
        public void EndEdit()
        {
            // When nothing was typed, no property is raised.
            if (_editing.Count == 0) return;
            _editing.Clear();
            RaiseAll();
        }

        public bool Include
        {
            get => Point.Include;
            // Toggling Include refreshes the fit and plot immediately.
            set { Point.Include = value; Raise(); _changed(); }
        }

        public string PressureText
        {
            get => Typed(Point.Pressure);
            set => SetTyped(value, d => Point.Pressure = d);
        }

        /// <summary>Rate cell. Editable even though Rate is derived from Web/BurnTime - a point
        /// with no web or no burn time (e.g. a published figure) has nothing else to calculate
        /// it from. A typed Rate is overwritten by the next edit to Web or BurnTime once both
        /// are positive.</summary>
        public string RateText
        {
            get => Typed(Point.Rate);
            set => SetTyped(value, d => Point.Rate = d);
        }

        /// <summary>Web cell. Recomputes Rate as soon as both Web and BurnTime are positive.</summary>
        public string WebText
        {
            get => Typed(Point.Web);
            set => SetTyped(value, d => { Point.Web = d; RecomputeRate(); });
        }

        public string BurnTimeText
        {
            get => Typed(Point.BurnTime);
            set => SetTyped(value, d => { Point.BurnTime = d; RecomputeRate(); });
        }

        private void RecomputeRate()
        {
            // Rate is only recalculated when both Web and BurnTime are positive. Until then, a
            // Rate typed by hand or left over from an earlier value stays as it is.
            if (Point.Web <= 0 || Point.BurnTime <= 0) return;
            Point.RecomputeRateFromWeb();
            // A typed Rate buffer would otherwise hide the recalculated value.
            _editing.Remove("RateText");
            Raise(nameof(RateText));
        }

        /// <summary>Nozzle throat diameter for this firing.</summary>
        public string ThroatText
        {
            get => Typed(Point.ThroatDia);
            set => SetTyped(value, d => Point.ThroatDia = d);
        }

        /// <summary>Name of the test data set this point was measured from, or "manual" for a
        /// point entered by hand.</summary>
        public string Source { get => Point.Source; set { Point.Source = value ?? ""; Raise(); } }

        /// <summary>Motor file the firing was characterized in.</summary>
        public string Motor { get => Point.Motor; set { Point.Motor = value ?? ""; Raise(); } }

        /// <summary>
        /// Source, Motor, Date and Notes store null as "" and do not call _changed. The fit is
        /// refreshed for them only by OnCellEditEnded.
        /// </summary>
        public string Date { get => Point.Date; set { Point.Date = value ?? ""; Raise(); } }

        /// <summary>Read-only label for how the Rate was derived.</summary>
        public string MethodText => !string.IsNullOrWhiteSpace(Point.Method) && Point.Method != "WebAverage"
            ? (Point.Method == "TraceFit" ? "Trace fit" : Point.Method)
            : "Web / time";

        public string Notes { get => Point.Notes; set { Point.Notes = value ?? ""; Raise(); } }

        /// <summary>Raise PropertyChanged for every bound property.</summary>
        public void RaiseAll()
        {
            foreach (var n in new[] {
                nameof(Include), nameof(PressureText), nameof(RateText), nameof(WebText),
                nameof(BurnTimeText), nameof(ThroatText), nameof(Source), nameof(Motor),
                nameof(Date), nameof(MethodText), nameof(Notes) })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }

        /// <summary>
        /// Zero shows as an empty cell. Together with TryNum reading blank as zero, an untouched
        /// empty cell reads back as the same 0.
        /// </summary>
        private static string Fmt(double d) => d == 0 ? "" : d.ToString("0.######", CultureInfo.InvariantCulture);

        private static bool TryNum(string? s, out double v)
        {
            if (string.IsNullOrWhiteSpace(s)) { v = 0; return true; }
            // The user's culture is tried first, and invariant parsing only if that fails.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out v) ||
                   double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out v);
        }
    }
}
