/*
 * Builds the main window and runs its settings menus for the motor simulation. The static
 * constructor filters the grain-type table into two parallel arrays that the grain-type combo
 * binds to. The instance constructor wires controls, loads the saved settings, pushes them into
 * menu check states and the simulation core, then hooks layout and window events. Most settings
 * handlers follow one path: read a control or a prompt, validate, store in _appSettings, Save,
 * push the value to Motor or a static, log it, and sometimes rerun the simulation. Suppress flags
 * stop programmatic updates of check states and text from re-entering the change handlers.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PelteTix.Core;
using PelteTix.Core.Voxel;
using PelteTix.UI.Dialogs;
using PelteTix.UI.Diagnostics;
using PelteTix.UI.Rendering;
using PelteTix.UI.Session;

namespace PelteTix.UI;

/// <summary>
/// Main window set-up and its settings menus: the static grain-type and
/// nozzle tables, window construction, the content-row sizing, and the
/// toolbar, logging, simulation and erosive-burning settings.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Grain-type code and display name pairs in the order the combo lists them; codes are not
    /// sequential, and code 13 is dropped by the static constructor unless licensed.
    /// </summary>
    private static readonly (int, string)[] AllGrainTypes =
    {
        (1, "BATES"), (8, "Tablet"), (2, "D Grain"), (3, "Moon"), (4, "Star"), (5, "C Slot"),
        (6, "X Core"), (7, "Finocyl"), (10, "Tapered Core"), (12, "Tapered Finocyl"), (11, "Custom"),
        (13, "Revolved Profile"),
    };

    /// <summary>
    /// If the assembly has no version, the title reads "PelteTix v (…)".
    /// </summary>
    private static readonly string s_titleBase =
        "PelteTix v" + Assembly.GetExecutingAssembly().GetName().Version?.ToString() + " (" + PlatformName + ")";

    /// <summary>Loki nozzle numbers by motor diameter, each with its throat
    /// diameter where one is tabulated (null otherwise).</summary>
    private static readonly (string Key, (int Number, double? ThroatMm)[] Entries)[] LokiNozzleCatalog =
    {
        ("29mm", new (int, double?)[] { (13, default), (15, default), (18, default), (22, default), (25, default) }),
        ("38mm", LokiRange(10, 15, 0.470).Concat(LokiRange(16, 18, 0.630)).Concat(LokiRange(19, 24, 0.780)).Concat(LokiRange(25, 28, 0.900)).ToArray()),
        ("54mm", LokiRange(19, 23, 0.850).Concat(LokiRange(24, 28, 1.000)).Concat(LokiRange(29, 44, 1.250)).ToArray()),
        ("76mm", LokiRange(28, 39, 1.255).Concat(LokiRange(40, 51, 1.500)).Concat(LokiRange(52, 80, 1.818)).ToArray()),
        ("98mm", new (int, double?)[] { (44, default), (52, default), (60, default), (64, default), (76, default), (80, default) }),
        ("114mm", new (int, double?)[] { (48, default), (60, default), (64, default), (90, default) }),
    };

    /// <summary>
    /// Pairs every number from first to last inclusive with the same throat value, e.g.
    /// LokiRange(16, 18, 0.630) gives (16, 0.63), (17, 0.63), (18, 0.63); Enumerable.Range throws
    /// if last is more than one below first.
    /// </summary>
    private static ValueTuple<int, double?>[] LokiRange(int first, int last, double? throatMm)
        => Enumerable.Range(first, last - first + 1).Select(n => (n, throatMm)).ToArray();

    /// <summary>Corners the plot legend can be placed in, the default first.</summary>
    private static readonly ScottPlot.Alignment[] LegendCorners =
        { ScottPlot.Alignment.UpperRight, ScottPlot.Alignment.LowerRight, ScottPlot.Alignment.LowerLeft, ScottPlot.Alignment.UpperLeft };

    /// <summary>
    /// Maps a combo index to a grain-type code, e.g. index 1 is code 8 (Tablet), so an index is
    /// never to be used as a code directly.
    /// </summary>
    private static readonly int[] GrainTypeByIndex;
    /// <summary>
    /// Parallel to GrainTypeByIndex: same length and order, so index i names the same entry in
    /// both.
    /// </summary>
    private static readonly string[] GrainTypeNames;

    /// <summary>
    /// Bound as GrainGrid's ItemsSource, so adding or removing rows updates the grid directly.
    /// </summary>
    private readonly ObservableCollection<GrainRow> _grainRows = new();
    private readonly ObservableCollection<string> _propellantChoices = new();
    /// <summary>
    /// Bound as TestDataGrid's ItemsSource.
    /// </summary>
    private readonly ObservableCollection<TestDataRow> _testDataRows = new();
    private List<string> _simIssues = new();
    private List<string> _criticalIssues = new();
    private bool _crossSectionExpanded = true;
    private bool _motorSectionExpanded = true;
    private bool _propellantSectionExpanded = true;
    private bool _resultsSectionExpanded = true;
    private bool _graphSectionExpanded = true;
    private double _grainStarHeight = 3d;
    private double _graphStarHeight = 2d;
    private GeometryErrorLatch _geometryErrors = new();
    private double _axialBandHeight = DefaultAxialBandHeight;
    private double _view3DBandHeight = DefaultView3DBandHeight;
    private double _burnSweepSeconds = 8d;
    private List<string> _gridTypeTrace = new();
    private string _resultsPlainText = string.Empty;

    /// <summary>
    /// Re-entrancy guard: setting MainContent.Height causes another layout pass, whose
    /// LayoutUpdated handler would call UpdateContentRowHeight again.
    /// </summary>
    private bool _updatingContentRowHeight;
    /// <summary>
    /// Set while SyncErosiveControls writes check states and the combo index, so the erosive change
    /// handlers return early instead of applying their own selection.
    /// </summary>
    private bool _suppressErosiveSync;
    /// <summary>
    /// Set while SyncBurnTimeConventionMenu writes check states, so OnBurnTimeConventionChanged
    /// ignores those programmatic changes.
    /// </summary>
    private bool _suppressBurnTimeConventionSync;

    static MainWindow()
    {
        // The revolved grain is offered only where its feature is licensed.
        var listed = AllGrainTypes
            .Where(t => t.Item1 != 13 || FeatureGate.IsLicensed("revolved-grain"))
            .ToArray();
        // Both arrays come from the same filtered list, so with the revolved grain left out each
        // has 11 entries and index 10 is Custom (code 11).
        GrainTypeByIndex = listed.Select(t => t.Item1).ToArray();
        GrainTypeNames = listed.Select(t => t.Item2).ToArray();
    }

    public MainWindow()
    {
        // Must run first: every named control used below is created here.
        InitializeComponent();

        ThroatDiaBox.ContextMenu = BuildThroatFractionMenu();
        ToolTip.SetTip(ThroatDiaLabel, ThroatPickerTip);
        ToolTip.SetTip(ThroatDiaBox, ThroatPickerTip);
        ToolTip.SetTip(ExitDiaLabel, ExitDiaTip);
        ToolTip.SetTip(ExitDiaBox, ExitDiaTip);

        GrainGrid.ItemsSource = _grainRows;
        // Tunnel routing lets the grid see key presses before its cells and editors handle them.
        GrainGrid.AddHandler(InputElement.KeyDownEvent, OnGrainGridKeyDown, RoutingStrategies.Tunnel);
        TestDataGrid.ItemsSource = _testDataRows;
        GrainTypeCombo.ItemsSource = GrainTypeNames;
        // Index 0 is BATES, the first entry in every filtered list.
        GrainTypeCombo.SelectedIndex = 0;
        EndsInhibitedBox.SelectedIndex = 0;

        ApplyPlotTheme(ThrustPlot.Plot);
        ThrustPlot.Refresh();

        Motor.ReportIssue = OnMotorIssue;

        // Settings load before any menu is synced, since every check state below reads from
        // _appSettings.
        _appSettings = AppSettings.Load();
        if (!string.IsNullOrEmpty(AppSettings.LastLoadDiagnostic))
            ActivityLog.Log("App", "Settings: " + AppSettings.LastLoadDiagnostic);

        MakeDefaultForBsxMenuItem.IsVisible = OperatingSystem.IsWindows();
        AutoSimulateMenuItem.IsChecked = _appSettings.AutoSimulate;
        ShowToolbarMenuItem.IsChecked = _appSettings.ShowToolbar;
        ApplyToolbarVisible(_appSettings.ShowToolbar);
        ActivityLoggingMenuItem.IsChecked = _appSettings.ActivityLoggingEnabled;
        UseEroderMenuItem.IsChecked = _appSettings.UseEroderForSurfaceArea;

        // Motor.ErosiveModel is read after ApplyToCore so the erosive controls show the core's
        // value as it stands once settings are applied.
        SimulationSettings.ApplyToCore(_appSettings);
        ErosiveRateModel erosiveModel = Motor.ErosiveModel;
        SyncErosiveControls(_appSettings.UseSlicedBurn, erosiveModel);
        KnEffCheck.IsVisible = _appSettings.UseSlicedBurn;
        // Also fills the cutoff text box under suppression, so OnThrustCutoffChanged does not
        // react to start-up.
        ApplyThrustCutoff(_appSettings.ThrustCutoffPercent);

        // The update is posted because the marker text may only be set on the UI thread, and the
        // handler does not assume which thread logged.
        ActivityLog.EntryLogged += (seq, _) =>
            Dispatcher.UIThread.Post(() => LogMarkerText.Text = $"log #{seq}");

        (_appSettings.Theme == "Light" ? LightThemeMenuItem : DarkThemeMenuItem).IsChecked = true;

        _metricUnits = _appSettings.MetricUnits;
        // The environment variable overrides the saved units for this run only; any non-empty
        // value other than "Metric" (any case) selects imperial, and nothing is saved.
        string? unitsOverride = Environment.GetEnvironmentVariable("PELTETIX_UI_UNITS");
        if (!string.IsNullOrEmpty(unitsOverride))
            _metricUnits = unitsOverride.Equals("Metric", StringComparison.OrdinalIgnoreCase);
        (_metricUnits ? MetricUnitsMenuItem : ImperialUnitsMenuItem).IsChecked = true;

        LockImpulseMenuItem.IsChecked = _appSettings.LockTotalImpulseToNewtonSeconds;
        SyncBurnTimeConventionMenu();

        // A missing or unrecognised saved name falls back to UpperRight, the first of
        // LegendCorners.
        if (!Enum.TryParse(_appSettings.LegendAlignment, out _legendAlignment))
            _legendAlignment = ScottPlot.Alignment.UpperRight;
        _legendMinimized = _appSettings.LegendMinimized;

        ThrustPlot.PointerPressed += OnThrustPlotPointerPressed;
        PlotInteractions.DisableBenchmarkGesture(ThrustPlot);

        GrainEditorBand.SizeChanged += (_, _) =>
        {
            UpdateGrainSectionMinHeight();
            ApplySectionBandHeight();
        };

        // Render completion is posted at Background priority so the legend overlay updates after
        // pending input and layout work.
        ThrustPlot.Plot.RenderManager.RenderFinished += (_, _) =>
            Dispatcher.UIThread.Post(UpdateLegendOverlay, DispatcherPriority.Background);

        UpdateUnitLabels();
        // Unit labels are set before RefreshFromMotor so refreshed values appear under the right
        // units.
        RefreshFromMotor();
        RefreshRecentFilesMenu(null);
        ApplyWindowSettings();

        Closing += OnWindowClosing;
        Opened += OnWindowOpened;
        // Re-measures the content row on every layout pass; the guard and the 1-pixel tolerance in
        // UpdateContentRowHeight keep this from looping.
        LayoutUpdated += (_, _) =>
        {
            UpdateContentRowHeight();
            ApplySectionBandHeight();
        };
    }

    // The start-up sequence (licence agreement, checks, scripted steps) runs once the window
    // is on screen, so its dialogs have an owner to sit over.
    private async void OnWindowOpened(object? sender, EventArgs e)
    {
        await RunStartupSequenceAsync();
    }

    /// <summary>Height left for the main content once the menu, toolbar,
    /// status bar and content margin are taken out; never negative.</summary>
    internal static double ContentHeightFor(double clientHeight, double menuHeight, double toolbarHeight,
        double statusHeight, double contentMargin)
    {
        // Example: client 800, menu 24, toolbar 32, status 22, margin 8 gives 714; a client height
        // below the sum clamps to 0.
        double height = clientHeight - menuHeight - toolbarHeight - statusHeight - contentMargin;
        return height < 0d ? 0d : height;
    }

    private void UpdateContentRowHeight()
    {
        // Returns when any named control needed for the sum is missing.
        if (MenuBar == null || StatusBar == null || MainContent == null)
            return;
        if (_updatingContentRowHeight)
            return;

        // A missing toolbar counts as zero height.
        double toolbarHeight = Toolbar == null ? 0d : Toolbar.DesiredSize.Height;
        double margin = MainContent.Margin.Top + MainContent.Margin.Bottom;
        double height = ContentHeightFor(ClientSize.Height, MenuBar.DesiredSize.Height, toolbarHeight,
            StatusBar.DesiredSize.Height, margin);

        // NaN means no explicit height has been set yet; otherwise a change of 1 pixel or less,
        // e.g. 714.4 to 714.9, is not written, which avoids another layout pass.
        if (double.IsNaN(MainContent.Height) || Math.Abs(MainContent.Height - height) > 1d)
        {
            // Set inside try/finally so the guard is cleared even if the Height setter throws.
            _updatingContentRowHeight = true;
            try
            {
                MainContent.Height = height;
            }
            finally
            {
                _updatingContentRowHeight = false;
            }
        }
    }

    private void ApplyToolbarVisible(bool visible)
    {
        if (Toolbar == null)
            return;
        Toolbar.IsVisible = visible;
    }

    private void OnHideToolbarClicked(object? sender, RoutedEventArgs e)
    {
        // Unchecks the menu item, then reuses the toggle handler so saving and logging happen in
        // one place.
        ShowToolbarMenuItem.IsChecked = false;
        OnShowToolbarToggled(sender, e);
    }

    private void OnShowToolbarToggled(object? sender, RoutedEventArgs e)
    {
        // The menu item's check state is the source of truth for the saved setting.
        _appSettings.ShowToolbar = ShowToolbarMenuItem.IsChecked;
        ApplyToolbarVisible(_appSettings.ShowToolbar);
        _appSettings.Save();
        ActivityLog.Log("UI", _appSettings.ShowToolbar ? "Toolbar shown" : "Toolbar hidden");
    }

    private void OnAutoSimulateToggled(object? sender, RoutedEventArgs e)
    {
        _appSettings.AutoSimulate = AutoSimulateMenuItem.IsChecked;
        _appSettings.Save();
    }

    private void OnActivityLoggingToggled(object? sender, RoutedEventArgs e)
    {
        bool enabled = ActivityLoggingMenuItem.IsChecked;
        _appSettings.ActivityLoggingEnabled = enabled;
        _appSettings.Save();
        ActivityLog.SetEnabled(enabled);
        // The log marker is cleared so no stale entry number stays on screen while logging is off.
        if (!enabled)
            LogMarkerText.Text = "";
        ActivityLog.Log("Settings", enabled ? "Activity logging enabled" : "Activity logging disabled");
    }

    private void OnUseEroderToggled(object? sender, RoutedEventArgs e)
    {
        bool useEroder = UseEroderMenuItem.IsChecked;
        _appSettings.UseEroderForSurfaceArea = useEroder;
        _appSettings.Save();
        // A static on Grain, so the switch applies to every grain, not only the selected one.
        Grain.UseEroderForSA = useEroder;
        ActivityLog.Log("Settings", useEroder
            ? "Using eroder for surface area"
            : "Using analytic geometry for surface area (eroder off)");
    }

    private async void OnSimulationStepClicked(object? sender, RoutedEventArgs e)
    {
        string text = await new TextPromptWindow("Simulation Timestep", "Simulation time step, in seconds:",
            _appSettings.SimulationStepSeconds.ToString()).ShowDialog<string>(this);
        // A closed prompt or unparsable text leaves the step unchanged, as do zero and negative
        // values; the prompt shows and parses in the current culture.
        if (!double.TryParse(text, out double step) || step <= 0d)
            return;
        _appSettings.SimulationStepSeconds = step;
        _appSettings.Save();
        Motor.Step = step;
        ActivityLog.Log("Settings", $"Simulation timestep set to {step}s");
    }

    private async void OnMaxBurnTimeClicked(object? sender, RoutedEventArgs e)
    {
        string text = await new TextPromptWindow("Maximum Burn Time",
            "Stop the simulation once simulated time passes this many seconds (default 25):",
            _appSettings.MaxBurnTimeSeconds.ToString(CultureInfo.InvariantCulture)).ShowDialog<string>(this);
        // Whole seconds only; the prompt text uses invariant culture while the parse uses the
        // current one.
        if (!int.TryParse(text, out int seconds) || seconds <= 0)
            return;
        int previous = _appSettings.MaxBurnTimeSeconds;
        _appSettings.MaxBurnTimeSeconds = seconds;
        _appSettings.Save();
        Motor.MaxBurnTimeSeconds = seconds;
        ActivityLog.Log("Settings", $"Maximum burn time set to {seconds}s");
        // Reruns only when the limit actually changed and the motor has grains.
        if (seconds != previous && Motor.GrainCount > 0)
            await RunSimulationAsync(false);
    }

    private async void OnVoxelBudgetClicked(object? sender, RoutedEventArgs e)
    {
        // These bounds appear only in the prompt text; the value applied is whatever
        // TaperedFinocylRaster keeps.
        long minMb = 64L;
        long maxMb = 8000L;
        string text = await new TextPromptWindow("Voxel Memory Budget",
            $"Memory for a tapered finocyl's 3-D erosion, in MB ({minMb}-{maxMb}, default 512).\n\n"
            + "Detail grows as the cube root, but time grows in proportion: 8x the memory buys 2x the detail for 8x the wait. "
            + "Worth raising for a large grain with fine fins, which at the default can be refused as under-resolved.\n\n"
            + "Peak memory runs about 3x the figure set here (measured: 24 GB for an 8 GB field), so the top of the range "
            + "needs a large machine and about a minute per run.",
            _appSettings.VoxelMemoryBudgetMB.ToString(CultureInfo.InvariantCulture)).ShowDialog<string>(this);
        if (!int.TryParse(text, out int requestedMb))
            return;

        int previousMb = _appSettings.VoxelMemoryBudgetMB;
        // MB to bytes in long arithmetic, so large inputs do not overflow int: 512 becomes
        // 536870912.
        TaperedFinocylRaster.SimulationBudgetBytes = requestedMb * 1024L * 1024L;
        // Read back from the raster instead of from the input, so the value saved and logged is
        // what the setter stored.
        int appliedMb = (int)(TaperedFinocylRaster.SimulationBudgetBytes / (1024L * 1024L));
        _appSettings.VoxelMemoryBudgetMB = appliedMb;
        _appSettings.Save();
        ActivityLog.Log("Settings", $"Voxel memory budget set to {appliedMb} MB");
        // No rerun when the applied budget is unchanged or the motor is empty.
        if (appliedMb == previousMb || Motor.GrainCount == 0)
            return;

        bool hasTaperedFinocyl = false;
        // Grains are addressed 1 to GrainCount; a null grain counts as not tapered, and only a
        // tapered finocyl triggers a rerun.
        for (int i = 1; i <= Motor.GrainCount; i++)
            if (Motor.GetGrain(i)?.GrainType == GrainType.TaperedFinocyl)
                hasTaperedFinocyl = true;
        if (hasTaperedFinocyl)
            await RunSimulationAsync(false);
    }

    private async void OnUseSlicedBurnToggled(object? sender, RoutedEventArgs e)
    {
        if (_suppressErosiveSync)
            return;
        await ApplyErosiveSelectionAsync(UseSlicedBurnMenuItem.IsChecked, Motor.ErosiveModel);
    }

    private async void OnErosiveModelChanged(object? sender, RoutedEventArgs e)
    {
        if (_suppressErosiveSync)
            return;
        // The menu item's Tag names an ErosiveRateModel member; a missing or unknown tag ignores
        // the click.
        if (!Enum.TryParse((sender as MenuItem)?.Tag as string, out ErosiveRateModel model))
            return;
        await ApplyErosiveSelectionAsync(Motor.UseSlicedBurn, model);
    }

    private async void OnBurnTimeConventionChanged(object? sender, RoutedEventArgs e)
    {
        if (_suppressBurnTimeConventionSync)
            return;
        if (!Enum.TryParse((sender as MenuItem)?.Tag as string, out BurnTimeConvention convention))
            return;

        // Only Custom needs a prompt; the other conventions apply at once.
        if (convention == BurnTimeConvention.Custom)
        {
            string? text = await new TextPromptWindow("Custom burn time threshold",
                "End the burn when chamber pressure falls to this percentage of its peak (and start it when it first rises past the same):",
                (_appSettings.BurnTimeCustomFraction * 100d).ToString("0.##", CultureInfo.CurrentCulture))
                .ShowDialog<string>(this);
            // Accepts strictly between 0 and 100, e.g. 7.5 stores 0.075; a cancelled prompt
            // returns null and fails the parse.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double percent)
                || percent <= 0d || percent >= 100d)
            {
                // Re-syncs the menu so the clicked item's check is undone; the status message
                // shows only when the user typed something.
                SyncBurnTimeConventionMenu();
                if (text != null)
                    StatusText.Text = "Burn time threshold must be above 0% and below 100% of peak pressure - left unchanged.";
                return;
            }
            _appSettings.BurnTimeCustomFraction = percent / 100d;
        }

        // Stored as the enum member's name.
        _appSettings.BurnTimeConvention = convention.ToString();
        _appSettings.Save();
        SyncBurnTimeConventionMenu();
        StatusText.Text = "Measured burn time convention: " + DescribeBurnTimeConvention();
        ActivityLog.Log("Settings", $"Burn time convention set to {convention}"
            + (convention == BurnTimeConvention.Custom
                ? $" ({_appSettings.BurnTimeCustomFraction:P2} of peak)"
                : ""));
    }

    private void SyncBurnTimeConventionMenu()
    {
        _suppressBurnTimeConventionSync = true;
        try
        {
            BurnTimeConvention convention = CurrentBurnTimeConvention();
            // Exactly one of the four items ends up checked, the one matching the current
            // convention.
            BisectedTailOffMenuItem.IsChecked = convention == BurnTimeConvention.BisectedTailOff;
            TenPercentPeakMenuItem.IsChecked = convention == BurnTimeConvention.TenPercentOfPeak;
            FivePercentPeakMenuItem.IsChecked = convention == BurnTimeConvention.FivePercentOfPeak;
            CustomPercentPeakMenuItem.IsChecked = convention == BurnTimeConvention.Custom;
            // The Custom header shows its percentage only while Custom is the active convention.
            CustomPercentPeakMenuItem.Header = convention == BurnTimeConvention.Custom
                ? $"Custom percent of peak ({_appSettings.BurnTimeCustomFraction * 100d:0.##}%)..."
                : "Custom percent of peak...";
        }
        finally
        {
            _suppressBurnTimeConventionSync = false;
        }
    }

    /// <summary>
    /// The default arm covers BisectedTailOff and any value not listed.
    /// </summary>
    private string DescribeBurnTimeConvention() => CurrentBurnTimeConvention() switch
    {
        BurnTimeConvention.TenPercentOfPeak => "10% of peak pressure",
        BurnTimeConvention.FivePercentOfPeak => "5% of peak pressure",
        BurnTimeConvention.Custom => $"{_appSettings.BurnTimeCustomFraction * 100d:0.##}% of peak pressure",
        _ => "bisected tail-off",
    };

    private async void OnErosiveModelComboChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressErosiveSync)
            return;
        string? tag = (ErosiveModelCombo.SelectedItem as ComboBoxItem)?.Tag as string;
        // The "None" tag turns slicing off but keeps the current model, so re-enabling restores
        // it.
        if (tag == "None")
            await ApplyErosiveSelectionAsync(false, Motor.ErosiveModel);
        else if (Enum.TryParse(tag, out ErosiveRateModel model))
            await ApplyErosiveSelectionAsync(true, model);
    }

    /// <summary>
    /// Writes Motor and settings and re-syncs the controls even when nothing changed, so a menu and
    /// the combo never disagree; only logging and the rerun are skipped then.
    /// </summary>
    private async Task ApplyErosiveSelectionAsync(bool sliced, ErosiveRateModel model)
    {
        bool slicedChanged = sliced != Motor.UseSlicedBurn;
        bool modelChanged = model != Motor.ErosiveModel;
        Motor.UseSlicedBurn = sliced;
        Motor.ErosiveModel = model;
        _appSettings.UseSlicedBurn = sliced;
        _appSettings.ErosiveModel = model.ToString();
        _appSettings.Save();
        KnEffCheck.IsVisible = sliced;
        SyncErosiveControls(sliced, model);
        if (!slicedChanged && !modelChanged)
            return;

        ActivityLog.Log("Settings", sliced
            ? $"Simulating grain in axial slices, erosive burning model {model}"
            : "Simulating grain as a single lumped burn rate (erosive burning off)");
        // Past the early return something changed: slicing toggled reruns, a model change reruns
        // only while slicing is on, and nothing runs with no grains.
        if ((slicedChanged || sliced) && Motor.GrainCount > 0)
            await RunSimulationAsync(false);
    }

    private void SyncErosiveControls(bool sliced, ErosiveRateModel model)
    {
        // The previous flag is restored rather than cleared, so a call made while already
        // suppressed leaves suppression on.
        bool wasSuppressed = _suppressErosiveSync;
        _suppressErosiveSync = true;
        UseSlicedBurnMenuItem.IsChecked = sliced;
        // Any model not listed checks the Lenoir-Robillard item.
        MenuItem modelItem = model switch
        {
            ErosiveRateModel.MukundaPaul => MukundaPaulModelMenuItem,
            ErosiveRateModel.Ma => MaModelMenuItem,
            _ => LenoirRobillardModelMenuItem,
        };
        modelItem.IsChecked = true;
        // Combo order: None, Lenoir-Robillard, Mukunda-Paul, Ma.
        ErosiveModelCombo.SelectedIndex = !sliced ? 0 : model switch
        {
            ErosiveRateModel.MukundaPaul => 2,
            ErosiveRateModel.Ma => 3,
            _ => 1,
        };
        _suppressErosiveSync = wasSuppressed;
    }

    private async void OnSlicesPerGrainClicked(object? sender, RoutedEventArgs e)
    {
        string text = await new TextPromptWindow("Slice Count",
            "Number of axial slices per grain (used only when \"Simulate Erosive Burning\" is on):",
            _appSettings.BurnSlicesPerGrain.ToString()).ShowDialog<string>(this);
        // At least one slice per grain; no rerun is started here.
        if (!int.TryParse(text, out int slices) || slices < 1)
            return;
        _appSettings.BurnSlicesPerGrain = slices;
        _appSettings.Save();
        Motor.BurnSlicesPerGrain = slices;
        ActivityLog.Log("Settings", $"Slice count set to {slices}");
    }

    private async void OnThrustCutoffChanged(object? sender, RoutedEventArgs e)
    {
        // Set by ApplyThrustCutoff while it writes the text box.
        if (_suppressFieldEvents)
            return;
        double current = Motor.ThrustEndFraction * 100d;
        // Out of range or unparsable text is replaced by the current value held in Motor; 0 to 100
        // inclusive is accepted, and 0 disables the cutoff.
        if (!double.TryParse(ThrustCutoffBox.Text, out double percent) || percent < 0d || percent > 100d)
        {
            ApplyThrustCutoff(current);
            return;
        }
        // A reformatted but equal value does not resave or rerun.
        if (Math.Abs(percent - current) < 1e-9)
            return;

        ApplyThrustCutoff(percent);
        _appSettings.ThrustCutoffPercent = percent;
        _appSettings.Save();
        ActivityLog.Log("Settings", percent > 0d
            ? $"Simulation ends at {percent}% of max thrust"
            : "Simulation thrust cutoff disabled (burns to completion)");
        // Rerun is handed to TriggerAutoSimulateAsync rather than started directly.
        await TriggerAutoSimulateAsync(false);
    }

    private void ApplyThrustCutoff(double percent)
    {
        Motor.ThrustEndFraction = percent / 100d;
        bool wasSuppressed = _suppressFieldEvents;
        _suppressFieldEvents = true;
        // Formats up to three decimals in the current culture, e.g. 12.34567 shows as "12.346".
        ThrustCutoffBox.Text = percent.ToString("0.###", CultureInfo.CurrentCulture);
        _suppressFieldEvents = wasSuppressed;
    }

    private async void OnOpenLogFolderClicked(object? sender, RoutedEventArgs e)
    {
        // Falls back to the PelteTix logs folder under ApplicationData when the current log path
        // gives no directory.
        string folder = Path.GetDirectoryName(ActivityLog.CurrentLogPath)
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "PelteTix", "logs");
        try
        {
            Directory.CreateDirectory(folder);
            ProcessStartInfo startInfo;
            // Windows shell-opens the folder path; macOS uses "open" and other systems "xdg-open",
            // with the folder passed through ArgumentList so spaces need no quoting.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                startInfo = new ProcessStartInfo(folder) { UseShellExecute = true };
            else
                startInfo = new ProcessStartInfo(RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "open" : "xdg-open")
                {
                    ArgumentList = { folder },
                };
            Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            // Any failure, including a missing opener program, is shown in an alert with the
            // folder path.
            await new AlertWindow("Open Log Folder", "Could not open '" + folder + "': " + ex.Message).ShowDialog(this);
        }
    }
}
