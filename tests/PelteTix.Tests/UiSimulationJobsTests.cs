/*
 * Drives the main window headlessly through its simulation features and checks what each action
 * leaves behind: the motor, the saved settings, the core statics, the status line, the results
 * text and the plot legend. Every window test goes through WithWindow, which builds a two-grain
 * BATES motor, puts it in the session, shows the window and by default grants the licence, then
 * undoes all of that in a finally block. Helpers stand in for the user: Click copies the toggle a
 * real menu click makes, Enter commits a box by raising LostFocus, Dialog polls the owned windows,
 * and Settled waits out a run while collecting and closing its alerts. The batch test runs without
 * a window and captures the console streams instead. The xUnit collection attribute keeps these
 * tests from running in parallel with other tests that share the licence gate.
 */
using System.Data;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Styling;
using PelteTix.Core;
using PelteTix.UI;
using PelteTix.UI.Dialogs;
using PelteTix.UI.Session;
using Xunit;

namespace PelteTix.Tests;

/// <summary>The main window's simulation jobs: Simulate and its settings, the motor and nozzle
/// fields, the graph and the test data, the nozzle optimizer, and batch mode.</summary>
[Collection("LicenseGate")]
public class UiSimulationJobsTests
{
    /// <summary>
    /// BatesMotor looks the propellant up by this name, so repeated calls reuse one library entry
    /// instead of adding a copy each time, and the grains refer to it by this same name.
    /// </summary>
    private const string PropellantName = "UI test sorbitol";

    /// <summary>A two-grain BATES motor in the session (its propellant in the session's library),
    /// the main window shown over it, and the licence granted unless asked not to.
    /// Settings, core statics and the licence are put back afterwards.</summary>
    private static Task WithWindow(Func<MainWindow, Motor, Task> body, bool licensed = true, Action<Motor>? prepare = null) =>
        HeadlessUi.Run(async () =>
        {
            // Loaded before any test action, because the menus and fields persist their changes at
            // once (the tests read them back through AppSettings.Load), and the finally block
            // writes this copy back.
            AppSettings saved = AppSettings.Load();
            Motor motor = BatesMotor();
            // Runs before the motor enters the session and before the window exists, so anything
            // added here, such as a test data set, is already on the motor when the window first
            // shows.
            prepare?.Invoke(motor);
            AppSession.CurrentMotor = motor;
            var window = new MainWindow();
            window.Show();
            // Unlicensed tests pass licensed: false and call GrantLicenseForTesting part-way
            // through, after checking the refusal.
            if (licensed) LicenseGate.GrantLicenseForTesting();
            try
            {
                await body(window, motor);
            }
            finally
            {
                LicenseGate.RevokeLicenseForTesting();
                // The window is closed before the saved settings are written back, so anything
                // stored while it closes is then overwritten by the copy taken at the start.
                await Close(window);
                saved.Save();
                SimulationSettings.ApplyToCore(saved);
            }
        });

    /// <summary>
    /// Two identical grains, each 3.5 long with a 2 diameter and a 0.75 core, over a 0.4 throat and
    /// a 1.0 exit; several tests derive their expected numbers from these values.
    /// </summary>
    private static Motor BatesMotor()
    {
        Propellant? propellant = AppSession.Propellants.FirstOrDefault(p => p.Name == PropellantName);
        if (propellant == null)
        {
            propellant = new Propellant { Name = PropellantName, Density = 0.0635, CStar = 2900, SpecificHeatRatio = 1.13, MolarMass = 39.9 };
            propellant.SetBallisticA(-1, 0.0665);
            propellant.SetBallisticN(-1, 0.319);
            AppSession.Propellants.Add(propellant);
        }
        var motor = new Motor { Name = "UI test", NozzleDia = 0.4, NozzleExitDia = 1.0, NozzleEfficiency = 95, ThrustMethod = 1, AmbientPressure = 14.7 };
        // Grains take the propellant's name rather than the object, so it has to match an entry in
        // the session library.
        for (int i = 0; i < 2; i++)
            motor.AddGrain(new Grain { GrainType = Constants.GRAIN_BATES, Length = 3.5, Diameter = 2, CoreDiameter = 0.75, Propellant = PropellantName });
        return motor;
    }

    /// <summary>
    /// Closing an edited motor may raise an unsaved-changes prompt as an owned window; the first
    /// delay gives it time to appear, and when none opened, FirstOrDefault yields null and the ?.
    /// skips the click.
    /// </summary>
    private static async Task Close(MainWindow window)
    {
        window.Close();
        // Edited motors ask first; the test's edits are thrown away.
        await Task.Delay(20);
        window.OwnedWindows.OfType<UnsavedChangesDialog>().FirstOrDefault()?.FindControl<Button>("DontSaveButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Task.Delay(20);
    }

    /// <summary>
    /// The null-forgiving operator only silences the compiler: a wrong name still gives null, and
    /// the test fails at its first use of the result.
    /// </summary>
    private static T Get<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    /// <summary>
    /// Headers are matched exactly as written, access-key underscore included (for example
    /// "_Simulate"); First throws when no item matches.
    /// </summary>
    private static MenuItem Menu(Window window, string header) =>
        window.GetLogicalDescendants().OfType<MenuItem>().First(m => m.Header as string == header);

    /// <summary>
    /// Only buttons whose Content is a plain string can match; buttons with other content are
    /// passed over.
    /// </summary>
    private static Button ButtonLabelled(Window window, string content) =>
        window.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == content);

    /// <summary>What a click does: a check item flips, a radio item is chosen, then Click is raised.</summary>
    private static void Click(Control control)
    {
        // Raising the routed event on its own does not toggle the item, so the state a real click
        // would leave is set first and handlers that read IsChecked see it.
        if (control is MenuItem { ToggleType: MenuItemToggleType.CheckBox } check) check.IsChecked = !check.IsChecked;
        if (control is MenuItem { ToggleType: MenuItemToggleType.Radio } radio) radio.IsChecked = true;
        // Any control that is not a MenuItem gets Button.ClickEvent.
        control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));
    }

    /// <summary>Types into a field and leaves it.</summary>
    private static void Enter(Window window, string box, string text)
    {
        TextBox field = Get<TextBox>(window, box);
        field.Text = text;
        // The window commits edits on LostFocus; without this event the text sits in the box, the
        // motor keeps its old value and auto-simulate does not rerun.
        field.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
    }

    private static async Task<T> Dialog<T>(Window owner) where T : Window
    {
        // Up to 100 polls 20 ms apart, so roughly two seconds, before the test fails with the
        // missing dialog's type name.
        for (int i = 0; i < 100; i++)
        {
            T? dialog = owner.OwnedWindows.OfType<T>().FirstOrDefault();
            if (dialog != null) return dialog;
            await Task.Delay(20);
        }
        throw new InvalidOperationException("No " + typeof(T).Name + " opened");
    }

    /// <summary>Answers the text prompt the job opened.</summary>
    private static async Task Answer(Window owner, string value)
    {
        TextPromptWindow prompt = await Dialog<TextPromptWindow>(owner);
        prompt.FindControl<TextBox>("ValueBox")!.Text = value;
        Click(prompt.FindControl<Button>("OkButton")!);
        // Gives the job waiting on the prompt time to act on the answer before the caller checks
        // its effects.
        await Task.Delay(20);
    }

    /// <summary>Waits until no simulation is running or queued, dismissing (and returning) any
    /// message box a run put up.</summary>
    private static async Task<List<string>> Settled(MainWindow window)
    {
        var alerts = new List<string>();
        // Lets a run that was just triggered show its progress bar; without this pause the loop
        // could see no bar and return before the run has begun.
        await Task.Delay(20);
        // Keeps looping while a run shows progress or any alert is open, capped at 250 passes of
        // 20 ms (about five seconds); closing alerts inside the loop lets a run that put one up
        // carry on.
        for (int i = 0; i < 250 && (Get<ProgressBar>(window, "SimProgress").IsVisible || window.OwnedWindows.OfType<AlertWindow>().Any()); i++)
        {
            // A snapshot is taken first, because closing an alert can change OwnedWindows while it
            // is being walked.
            foreach (AlertWindow alert in window.OwnedWindows.OfType<AlertWindow>().ToList())
            {
                alerts.Add(alert.FindControl<TextBlock>("MessageText")!.Text!);
                alert.Close();
            }
            await Task.Delay(20);
        }
        // Fails the test if the cap ran out while a run was still going.
        Assert.False(Get<ProgressBar>(window, "SimProgress").IsVisible);
        // Anything the run posted to the dispatcher lands before the caller looks.
        await Task.Delay(50);
        return alerts;
    }

    private static async Task Simulate(MainWindow window)
    {
        Click(Menu(window, "_Simulate"));
        await Settled(window);
    }

    private static string Status(Window window) => Get<TextBlock>(window, "StatusText").Text ?? "";

    /// <summary>
    /// Each Run inline becomes one line of the result; inlines of any other kind are skipped.
    /// </summary>
    private static string Results(Window window) =>
        string.Join("\n", Get<SelectableTextBlock>(window, "ResultsText").Inlines!.OfType<Run>().Select(r => r.Text));

    /// <summary>
    /// Single throws when no line, or more than one, starts with the prefix, so the prefix must
    /// pick out exactly one results line.
    /// </summary>
    private static string ResultLine(Window window, string start) =>
        Results(window).Split('\n').Single(l => l.StartsWith(start));

    private static ScottPlot.Plot Plot(Window window) => Get<ScottPlot.Avalonia.AvaPlot>(window, "ThrustPlot").Plot;

    /// <summary>
    /// Labels come out in plottable order with empty ones dropped, so tests compare them as an
    /// ordered array.
    /// </summary>
    private static List<string> Series(Window window) =>
        Plot(window).GetPlottables().SelectMany(p => p.LegendItems).Select(l => l.LabelText).Where(l => !string.IsNullOrEmpty(l)).ToList();

    /// <summary>
    /// A five-point firing at times 0, 0.1, 0.5, 1.0 and 1.2 with a 600 pressure peak; rows are
    /// added by position, so each tuple has to follow the column order InitTestData sets up (time,
    /// pressure, thrust, as the row assertions below confirm).
    /// </summary>
    private static DataTable Firing(string name)
    {
        var table = new DataTable(name);
        Motor.InitTestData(table);
        foreach ((double t, double p, double f) in new[] { (0.0, 0.0, 0.0), (0.1, 500.0, 100.0), (0.5, 600.0, 120.0), (1.0, 550.0, 110.0), (1.2, 0.0, 0.0) })
            table.Rows.Add(t, p, f);
        return table;
    }

    // ----- Action menu -----

    [Fact]
    public Task SimulateIsRefusedUnlicensedWithTheReasonAndFillsPlotLegendAndResultsLicensed() => WithWindow(async (window, motor) =>
    {
        // Unlicensed, the click is refused: Settled picks up the alert, the results say why, and
        // nothing is plotted.
        Click(Menu(window, "_Simulate"));
        List<string> alerts = await Settled(window);
        Assert.Contains(alerts, a => a.Contains("has not been activated"));
        Assert.StartsWith("Simulation did not run", Results(window));
        Assert.Contains("Activate PelteTix", Results(window));
        Assert.Empty(Series(window));

        LicenseGate.GrantLicenseForTesting();
        await Simulate(window);

        Assert.Equal(new[] { "Kn", "Pressure (psi)", "Thrust (lbf)" }, Series(window));
        Assert.True(Plot(window).Legend.IsVisible);
        var thrust = Plot(window).GetPlottables().OfType<ScottPlot.Plottables.Scatter>().Single(s => s.LegendText == "Thrust (lbf)");
        // The peak is read from burn data columns 1 through GetUpperBound(1) and then compared
        // both with the plotted thrust curve (to six decimals) and with the results text, which
        // formats it invariantly as "0.0" after padding spaces.
        double peak = Enumerable.Range(1, ((double[,])motor.BurnData).GetUpperBound(1)).Max(i => motor.GetBurnDataPoint(Constants.DATA_THRUST, i));
        Assert.Equal(peak, thrust.Data.GetScatterPoints().Max(p => p.Y), 6);
        Assert.Contains("Peak thrust:     " + peak.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " lbf", Results(window));
        Assert.Contains("Designation:", Results(window));
    }, licensed: false);

    [Fact]
    public Task FinishedRunKeepsItsStatusOverLateProgressReports() => WithWindow(async (window, _) =>
    {
        // The run's last progress reports could land after the run's own continuation, leaving
        // "Simulating... 100%" over the outcome.
        for (int i = 0; i < 3; i++)
        {
            // Repeated three times because the race only shows up now and then; Settled's closing
            // 50 ms delay lets late posts land before the status is read.
            await Simulate(window);
            Assert.Equal("Simulation complete", Status(window));
        }
    });

    [Fact]
    public Task AutoSimulateRerunsOnAnEditUntilSwitchedOff() => WithWindow(async (window, motor) =>
    {
        MenuItem auto = Get<MenuItem>(window, "AutoSimulateMenuItem");
        // Auto-simulate starts switched on, so committing the throat box reruns the motor with no
        // Simulate click.
        Assert.True(auto.IsChecked);
        Enter(window, "ThroatDiaBox", "0.5");
        await Settled(window);
        // Port/throat is (core/throat)²: (0.75 / 0.5)² = 2.25, so this line shows the run used the
        // new 0.5 throat.
        Assert.StartsWith("Port/throat:     2.25", ResultLine(window, "Port/throat"));

        Click(auto);
        Assert.False(AppSettings.Load().AutoSimulate);
        // With auto-simulate off, 0.45 would give (0.75 / 0.45)² ≈ 2.78; the results keep 2.25,
        // proving that no rerun happened even though the motor took the new throat.
        Enter(window, "ThroatDiaBox", "0.45");
        await Settled(window);
        Assert.Equal(0.45, motor.NozzleDia, 9);
        Assert.StartsWith("Port/throat:     2.25", ResultLine(window, "Port/throat"));
    });

    [Fact]
    public Task SimulateClickedDuringARunRunsAgainWithAutoSimulateOff() => WithWindow(async (window, _) =>
    {
        Click(Get<MenuItem>(window, "AutoSimulateMenuItem"));
        // This click is not awaited, so the click inside Simulate arrives while the first run is
        // still going; the final status shows that second request ran.
        Click(Menu(window, "_Simulate"));
        await Simulate(window);
        Assert.Equal("Simulation complete", Status(window));
    });

    [Fact]
    public Task ProblemRaisedFromAFocusedBoxIsShownOnceAndTheThroatBoxGetsTheFocus() => WithWindow(async (window, _) =>
    {
        // The box loses its focus to the alert, and that focus change asked for another run.
        TextBox throat = Get<TextBox>(window, "ThroatDiaBox");
        // Pending dispatcher jobs are drained before focusing, so the window is ready to take the
        // focus.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        throat.Focus();
        // The text is set without raising LostFocus, so the F5 run is what reads the invalid 0
        // throat.
        throat.Text = "0";
        window.KeyPressQwerty(PhysicalKey.F5, RawInputModifiers.None);
        AlertWindow alert = await Dialog<AlertWindow>(window);
        Assert.Contains("Nozzle throat diameter is required", alert.FindControl<TextBlock>("MessageText")!.Text);
        alert.Close();
        Assert.Empty(await Settled(window));
        Assert.True(throat.IsFocused);
    });

    [Fact]
    public Task SimulationTimestepIsAskedKeptAndAppliedAtTheNextStart() => WithWindow(async (window, _) =>
    {
        Click(Menu(window, "Simulation Time_step..."));
        await Answer(window, "0.005");
        // The answer lands in the core static and in the saved settings alike.
        Assert.Equal(0.005, Motor.Step);
        Assert.Equal(0.005, AppSettings.Load().SimulationStepSeconds);

        Motor.Step = 0.01;
        // A new window, never shown, sets the step back from the saved settings, the way the next
        // program start would.
        new MainWindow();
        Assert.Equal(0.005, Motor.Step);
    });

    [Fact]
    public Task SeriesTogglesAddAndRemoveCurves() => WithWindow(async (window, _) =>
    {
        await Simulate(window);
        // Setting IsChecked directly, with no click event, is enough for the plot to add and
        // remove curves.
        Get<CheckBox>(window, "ThrustCheck").IsChecked = false;
        Get<CheckBox>(window, "MassFlowCheck").IsChecked = true;
        Assert.Equal(new[] { "Kn", "Pressure (psi)", "Mass Flow (lb/sec)" }, Series(window));
    });

    // ----- Motor & Nozzle fields -----

    [Fact]
    public Task MotorFieldsReachTheMotorAndRerun() => WithWindow(async (window, motor) =>
    {
        Enter(window, "ExitDiaBox", "1.2");
        Enter(window, "EfficiencyBox", "90");
        Enter(window, "NozzleDivergenceAngleBox", "15");
        Enter(window, "MotorNotesBox", "second firing");
        await Settled(window);
        // Efficiency is stored as a short, so the tuple compares against (short)90.
        Assert.Equal((1.2, (short)90, 15.0, "second firing"), (motor.NozzleExitDia, motor.NozzleEfficiency, motor.NozzleDivergenceAngle, motor.MotorNotes));
        Assert.Contains("(15 deg half-angle)", ResultLine(window, "Divergence loss"));
    });

    [Fact]
    public Task GivenThrustCoefficientIsUsedOnceChosen() => WithWindow(async (window, motor) =>
    {
        // Combo index 1 is stored as ThrustMethod 2: the list index and the motor's value differ
        // by one (the motor starts at 1).
        Get<ComboBox>(window, "ThrustMethodCombo").SelectedIndex = 1;
        Assert.True(Get<TextBox>(window, "ThrustCoefBox").IsEnabled);
        Enter(window, "ThrustCoefBox", "1.4");
        await Settled(window);
        Assert.Equal((short)2, motor.ThrustMethod);
        Assert.Equal(1.4, motor.ThrustCoefGiven);
        // Thrust is Cf·Pc·At at every step.
        int peak = Enumerable.Range(1, 50).MaxBy(i => motor.GetBurnDataPoint(Constants.DATA_PRESSURE, i));
        // Expected thrust is Cf·Pc·At with At = π/4·0.4² ≈ 0.1257; at 800 psi that is 1.4 × 800 ×
        // 0.1257 ≈ 140.7 lbf, and the tolerance is 3% of the simulated thrust.
        Assert.Equal(1.4 * motor.GetBurnDataPoint(Constants.DATA_PRESSURE, peak) * Math.PI / 4 * 0.4 * 0.4,
            motor.GetBurnDataPoint(Constants.DATA_THRUST, peak), 0.03 * motor.GetBurnDataPoint(Constants.DATA_THRUST, peak));
    });

    [Fact]
    public Task ThrustCutoffIsKeptAndEndsTheBurnEarlier() => WithWindow(async (window, motor) =>
    {
        await Simulate(window);
        double fullBurn = motor.BurnTime;
        Enter(window, "ThrustCutoffBox", "30");
        await Settled(window);
        // The percent typed in the box becomes a fraction: 30 → 0.3.
        Assert.Equal(0.3, Motor.ThrustEndFraction);
        Assert.Equal(30, AppSettings.Load().ThrustCutoffPercent);
        Assert.True(motor.BurnTime < fullBurn);

        Enter(window, "ThrustCutoffBox", "150");
        // 150 is refused and the box reverts to the last accepted value.
        Assert.Equal("30", Get<TextBox>(window, "ThrustCutoffBox").Text);
    });

    [Fact]
    public Task PadElevationFillsTheAmbientPressure() => WithWindow(async (window, motor) =>
    {
        Enter(window, "AmbientAltitudeBox", "5000");
        await Settled(window);
        Assert.Equal(Atmosphere.PressurePsiAtAltitudeFt(5000), motor.AmbientPressure, 5);
        // The ambient box is parsed invariantly, because the window writes it in that format.
        Assert.Equal(motor.AmbientPressure, double.Parse(Get<TextBox>(window, "AmbientPressureBox").Text!, System.Globalization.CultureInfo.InvariantCulture), 5);
        Assert.Equal(5000, motor.AmbientStartAltitudeFt);
    });

    [Fact]
    public Task ClimbDuringTheBurnStartsFromThePadAndReachesTheResults() => WithWindow(async (window, motor) =>
    {
        Enter(window, "AmbientAltitudeBox", "5000");
        Get<CheckBox>(window, "AmbientClimbCheck").IsChecked = true;
        Assert.True(Get<TextBox>(window, "AmbientEndAltitudeBox").IsVisible);
        // Ticking the climb box shows the end altitude box and seeds it with the pad altitude.
        Assert.Equal("5000", Get<TextBox>(window, "AmbientEndAltitudeBox").Text);
        Enter(window, "AmbientEndAltitudeBox", "10000");
        await Settled(window);
        Assert.True(motor.AmbientAltitudeRamp);
        Assert.Equal(10000, motor.AmbientEndAltitudeFt);
        Assert.Contains("climbing 5000 to 10000 ft", ResultLine(window, "Ambient:"));
    });

    [Fact]
    public Task MetricUnitsConvertFieldsPlotAndResults() => WithWindow(async (window, _) =>
    {
        await Simulate(window);
        Click(Get<MenuItem>(window, "MetricUnitsMenuItem"));
        Assert.True(AppSettings.Load().MetricUnits);
        Assert.Equal("Throat dia (mm):", Get<TextBlock>(window, "ThroatDiaLabel").Text);
        // The 0.4 in throat is shown as 0.4 × 25.4 = 10.16 mm.
        Assert.Equal("10.16", Get<TextBox>(window, "ThroatDiaBox").Text);
        Assert.Equal(new[] { "Kn", "Pressure (KPa)", "Thrust (N)" }, Series(window));
        Assert.EndsWith(" KPa", ResultLine(window, "Peak pressure"));
        Assert.EndsWith(" g", ResultLine(window, "Propellant mass"));
    });

    // ----- Settings menu -----

    [Fact]
    public Task ErosiveModelChoiceIsKeptAndRerunsTheSlicedBurn() => WithWindow(async (window, _) =>
    {
        // The erosive model only matters on the sliced burn, so that is switched on first; each
        // click is followed by Settled because each one sets off a run.
        Click(Get<MenuItem>(window, "UseSlicedBurnMenuItem"));
        await Settled(window);
        Click(Get<MenuItem>(window, "MaModelMenuItem"));
        await Settled(window);
        Assert.Equal(ErosiveRateModel.Ma, Motor.ErosiveModel);
        Assert.Equal("Ma", AppSettings.Load().ErosiveModel);
        // Menu item and combo share the same choice; Ma is index 3 in the combo.
        Assert.Equal(3, Get<ComboBox>(window, "ErosiveModelCombo").SelectedIndex);
        Assert.StartsWith("Erosive burning: on", ResultLine(window, "Erosive burning"));
    });

    [Fact]
    public Task ErosiveBurningSwitchSlicesTheBurnAndShowsKnEff() => WithWindow(async (window, _) =>
    {
        Click(Get<MenuItem>(window, "UseSlicedBurnMenuItem"));
        await Settled(window);
        Assert.True(Motor.UseSlicedBurn);
        Assert.True(AppSettings.Load().UseSlicedBurn);
        Assert.True(Get<CheckBox>(window, "KnEffCheck").IsVisible);
        Assert.StartsWith("Erosive burning: on", ResultLine(window, "Erosive burning"));
    });

    [Fact]
    public Task EroderSwitchReachesTheGrains() => WithWindow((window, _) =>
    {
        // One click turns it off, so the window starts with the eroder on.
        Click(Get<MenuItem>(window, "UseEroderMenuItem"));
        Assert.False(Grain.UseEroderForSA);
        Assert.False(AppSettings.Load().UseEroderForSurfaceArea);
        return Task.CompletedTask;
    });

    [Fact]
    public Task SlicesPerGrainAreAskedAndKept() => WithWindow(async (window, _) =>
    {
        Click(Menu(window, "S_lices per Grain..."));
        await Answer(window, "20");
        Assert.Equal(20, Motor.BurnSlicesPerGrain);
        Assert.Equal(20, AppSettings.Load().BurnSlicesPerGrain);
    });

    [Fact]
    public Task MaximumBurnTimeStopsALongerBurnWithTheReason() => WithWindow(async (window, _) =>
    {
        Click(Menu(window, "Ma_ximum Burn Time..."));
        // No Simulate click is made: the alert comes from the run that setting the new limit sets
        // off, and the two-grain burn lasts longer than 1 s.
        await Answer(window, "1");
        List<string> alerts = await Settled(window);
        Assert.Equal(1, Motor.MaxBurnTimeSeconds);
        Assert.Equal(1, AppSettings.Load().MaxBurnTimeSeconds);
        Assert.Contains(alerts, a => a.Contains("maximum burn time of 1 s"));
        Assert.Equal("Simulation failed - see message", Status(window));
    });

    [Fact]
    public Task VoxelBudgetIsAskedAndKept() => WithWindow(async (window, _) =>
    {
        Click(Menu(window, "_Voxel Memory Budget..."));
        await Answer(window, "256");
        // The answer is in megabytes: 256 × 1024 × 1024 = 268,435,456 bytes.
        Assert.Equal(256L * 1024 * 1024, PelteTix.Core.Voxel.TaperedFinocylRaster.SimulationBudgetBytes);
        Assert.Equal(256, AppSettings.Load().VoxelMemoryBudgetMB);
    });

    [Fact]
    public Task BurnTimeConventionIsKeptAndACustomPercentAsked() => WithWindow(async (window, _) =>
    {
        Click(Get<MenuItem>(window, "TenPercentPeakMenuItem"));
        Assert.Equal("TenPercentOfPeak", AppSettings.Load().BurnTimeConvention);
        Assert.Equal("Measured burn time convention: 10% of peak pressure", Status(window));

        Click(Get<MenuItem>(window, "CustomPercentPeakMenuItem"));
        // 7.5 percent is kept as the fraction 0.075, and the menu header shows it back as a
        // percent.
        await Answer(window, "7.5");
        Assert.Equal(("Custom", 0.075), (AppSettings.Load().BurnTimeConvention, AppSettings.Load().BurnTimeCustomFraction));
        Assert.Equal("Custom percent of peak (7.5%)...", Get<MenuItem>(window, "CustomPercentPeakMenuItem").Header);
    });

    [Fact]
    public Task DarkThemeIsKeptAndRecoloursThePlot() => WithWindow((window, _) =>
    {
        Click(Get<MenuItem>(window, "DarkThemeMenuItem"));
        Assert.Equal(ThemeVariant.Dark, Avalonia.Application.Current!.RequestedThemeVariant);
        Assert.Equal("Dark", AppSettings.Load().Theme);
        // The dark figure background is RGB (30, 30, 30).
        Assert.Equal(new ScottPlot.Color(30, 30, 30), Plot(window).FigureBackground.Color);
        return Task.CompletedTask;
    });

    [Fact]
    public Task ImpulseLockSwitchesTheResultsUnit() => WithWindow(async (window, _) =>
    {
        await Simulate(window);
        Assert.EndsWith(" N-sec", ResultLine(window, "Total impulse"));
        // The unit changes without a wait for a new run, so the existing results are rewritten in
        // place.
        Click(Get<MenuItem>(window, "LockImpulseMenuItem"));
        Assert.EndsWith(" lb-sec", ResultLine(window, "Total impulse"));
        Assert.False(AppSettings.Load().LockTotalImpulseToNewtonSeconds);
    });

    [Fact]
    public Task ToolbarHidesFromItsButtonAndReturnsFromTheMenu() => WithWindow((window, _) =>
    {
        Border toolbar = Get<Border>(window, "Toolbar");
        // The hide button has no name, so it is found through its tooltip text.
        Click(toolbar.GetLogicalDescendants().OfType<Button>().First(b => (ToolTip.GetTip(b) as string ?? "").StartsWith("Hide the toolbar")));
        Assert.False(toolbar.IsVisible);
        Assert.False(Get<MenuItem>(window, "ShowToolbarMenuItem").IsChecked);
        Assert.False(AppSettings.Load().ShowToolbar);

        Click(Get<MenuItem>(window, "ShowToolbarMenuItem"));
        Assert.True(toolbar.IsVisible);
        Assert.True(AppSettings.Load().ShowToolbar);
        return Task.CompletedTask;
    });

    // ----- Test data -----

    [Fact]
    public Task TestDataPastedFromTheClipboardBecomesANamedSet() => WithWindow(async (window, motor) =>
    {
        // A header row, one comma row, one tab row and a row missing its thrust value: three
        // points come in (the header is not counted), and the missing thrust is stored as 0.0.
        await window.Clipboard!.SetTextAsync("time,pressure,thrust\n0,0,0\n0.5\t600\t120\n1.2,0\n");
        Click(ButtonLabelled(window, "Paste from Clipboard"));
        TestDataNameWindow naming = await Dialog<TestDataNameWindow>(window);
        naming.FindControl<TextBox>("NameBox")!.Text = "Firing 1";
        Click(naming.FindControl<Button>("OkButton")!);
        await Task.Delay(20);

        Assert.Equal("Imported 3 test data point(s) as 'Firing 1'", Status(window));
        Assert.Equal("Firing 1", Get<ComboBox>(window, "TestDataCombo").SelectedItem);
        DataTable set = motor.TestDataCollection.Single();
        Assert.Equal(new object[] { 0.5, 600.0, 120.0 }, set.Rows[1].ItemArray);
        Assert.Equal(new object[] { 1.2, 0.0, 0.0 }, set.Rows[2].ItemArray);
    });

    [Fact]
    public Task UsedTestDataIsPlottedBesideTheSimulation() => WithWindow(async (window, motor) =>
    {
        // Ticking the box reruns the simulation with the imported set plotted beside it.
        Get<CheckBox>(window, "UseTestDataCheck").IsChecked = true;
        await Settled(window);
        Assert.True(motor.UseTestData);
        Assert.True(Get<CheckBox>(window, "ImportedPressureCheck").IsVisible);
        Assert.Equal(new[] { "Kn", "Pressure (psi)", "Thrust (lbf)", "Imported Pressure (psi)", "Imported Thrust (lbf)" }, Series(window));
        var imported = Plot(window).GetPlottables().OfType<ScottPlot.Plottables.Scatter>().Single(s => s.LegendText == "Imported Pressure (psi)");
        // 600 is the firing's highest pressure (at t = 0.5).
        Assert.Equal(600, imported.Data.GetScatterPoints().Max(p => p.Y));
    }, prepare: motor => motor.AddTestData(Firing("Firing 1")));

    [Fact]
    public Task AddRowRepeatsTheLastTime() => WithWindow((window, motor) =>
    {
        Click(Get<Button>(window, "TestDataAddRowButton"));
        DataTable set = motor.TestDataCollection.Single();
        // The set held rows 0 to 4; the new row 5 repeats the last time, 1.2, with zero pressure
        // and thrust.
        Assert.Equal(new object[] { 1.2, 0.0, 0.0 }, set.Rows[5].ItemArray);
        Assert.Equal(6, Get<DataGrid>(window, "TestDataGrid").ItemsSource!.Cast<object>().Count());
        return Task.CompletedTask;
    }, prepare: motor => motor.AddTestData(Firing("Firing 1")));

    [Fact]
    public Task TrimStartDropsTheAskedPointsAndKeepsOne() => WithWindow(async (window, motor) =>
    {
        Click(Get<Button>(window, "TestDataTrimButton"));
        // Trimming 2 of the 5 points leaves 3.
        await Answer(window, "2");
        DataTable set = motor.TestDataCollection.Single();
        Assert.Equal(3, set.Rows.Count);
        Assert.Equal("Test data trimmed", Status(window));

        Click(Get<Button>(window, "TestDataTrimButton"));
        // Asking for more points than remain still keeps one row.
        await Answer(window, "50");
        Assert.Equal(1, set.Rows.Count);
    }, prepare: motor => motor.AddTestData(Firing("Firing 1")));

    [Fact]
    public Task DeleteRowsRemovesTheSelectedRowsAndRebasesTheTimes() => WithWindow(async (window, motor) =>
    {
        // The test data tab is selected and given time to lay out, so the grid's selection works.
        Get<TabControl>(window, "ResultsTabControl").SelectedIndex = 1;
        await Task.Delay(50);
        DataGrid grid = Get<DataGrid>(window, "TestDataGrid");
        grid.SelectedIndex = 0;
        // Rows 0 and 1 (times 0 and 0.1) are selected.
        grid.SelectedItems.Add(grid.ItemsSource!.Cast<object>().ElementAt(1));
        Assert.True(Get<Button>(window, "TestDataDeleteRowButton").IsEnabled);
        Click(Get<Button>(window, "TestDataDeleteRowButton"));

        DataTable set = motor.TestDataCollection.Single();
        Assert.Equal(3, set.Rows.Count);
        // The first remaining point was at 0.5; rebasing subtracts 0.5, so it starts at 0.0 and
        // the others move to 0.5 and 0.7.
        Assert.Equal(new object[] { 0.0, 600.0, 120.0 }, set.Rows[0].ItemArray);
        Assert.Equal("Deleted 2 test data row(s); times rebased so the set starts at 0", Status(window));
    }, prepare: motor => motor.AddTestData(Firing("Firing 1")));

    [Fact]
    public Task DeletedSetLeavesTheMotorAndTheGraph() => WithWindow(async (window, motor) =>
    {
        await Simulate(window);
        Assert.Contains("Imported Thrust (lbf)", Series(window));

        Click(Get<Button>(window, "TestDataDeleteButton"));
        Click((await Dialog<ConfirmDialog>(window)).FindControl<Button>("YesButton")!);
        await Task.Delay(20);
        Assert.Equal(0, motor.TestDataCollectionCount);
        Assert.Equal("Test data deleted", Status(window));
        // The graph dropped the deleted set's curves at once.
        Assert.Equal(new[] { "Kn", "Pressure (psi)", "Thrust (lbf)" }, Series(window));
    }, prepare: motor =>
    {
        motor.AddTestData(Firing("Firing 1"));
        // Switched on before the window shows, so the first run already plots the imported curves.
        motor.UseTestData = true;
    });

    // ----- Nozzle optimizer -----

    [Fact]
    public Task NozzleOptimizerNeedsALicenceThenSweepsAndAppliesTheBestExit() => WithWindow(async (window, motor) =>
    {
        Click(Menu(window, "Find Best Nozzle _Exit Diameter..."));
        // Unlicensed, the menu shows the refusal and does not open the optimizer.
        AlertWindow refusal = await Dialog<AlertWindow>(window);
        Assert.Equal("Not Activated", refusal.Title);
        refusal.Close();
        Assert.Empty(window.OwnedWindows.OfType<NozzleOptimizerWindow>());

        LicenseGate.GrantLicenseForTesting();
        Click(Menu(window, "Find Best Nozzle _Exit Diameter..."));
        NozzleOptimizerWindow optimizer = await Dialog<NozzleOptimizerWindow>(window);
        Click(optimizer.FindControl<Button>("RunButton")!);
        Button apply = optimizer.FindControl<Button>("ApplyButton")!;
        // The sweep runs in the background; Apply is enabled once it finishes, polled for up to
        // about five seconds.
        for (int i = 0; i < 250 && !apply.IsEnabled; i++) await Task.Delay(20);
        Assert.StartsWith("Best exit diameter", optimizer.FindControl<TextBlock>("StatusLabel")!.Text);

        // Applying the best exit diameter changes it from the 1.0 it started at and sets off a
        // rerun, which Settled waits for.
        Click(apply);
        await Settled(window);
        Assert.NotEqual(1.0, motor.NozzleExitDia);
        Assert.Contains(motor.NozzleExitDia.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), optimizer.FindControl<TextBlock>("StatusLabel")!.Text);
        Assert.Equal("Simulation complete", Status(window));
    }, licensed: false);

    // ----- Batch mode -----

    [Fact]
    public void BatchModeWithALicenceWritesTheBurnAsCsv()
    {
        // A fresh temporary folder per run holds the motor file and the CSV the batch run writes.
        string folder = Directory.CreateTempSubdirectory("peltetix-batch-").FullName;
        string motorFile = Path.Combine(folder, "motor.bsx"), csv = Path.Combine(folder, "motor.csv");
        BatesMotor().ToXmlDocument().Save(motorFile);
        TextWriter previousOut = Console.Out, previousError = Console.Error;
        var output = new StringWriter();
        var error = new StringWriter();
        // Batch mode writes to the console, so both streams are captured here and put back in the
        // finally block.
        Console.SetOut(output);
        Console.SetError(error);
        LicenseGate.GrantLicenseForTesting();
        bool ran;
        int exitCode;
        try
        {
            // Only -infile, -outfile and -units are passed; TryRun reports through ran whether the
            // arguments asked for batch mode, and its exit code through the out parameter.
            ran = BatchMode.TryRun(new[] { "-infile", motorFile, "-outfile", csv, "-units", "metric" }, out exitCode);
        }
        finally
        {
            LicenseGate.RevokeLicenseForTesting();
            // Resets batch mode's state, so later tests do not see this run.
            BatchMode.ResetForTesting();
            Console.SetOut(previousOut);
            Console.SetError(previousError);
        }

        Assert.True(ran);
        Assert.Equal(0, exitCode);
        // On success the one line written to stdout is the output file's path, and nothing is
        // written to stderr.
        Assert.Equal(csv, output.ToString().Trim());
        Assert.Equal("", error.ToString());
        string[] lines = File.ReadAllLines(csv);
        // -units metric: pressures in kPa (the motor peaks near 806 psi, 5557 kPa).
        Assert.StartsWith("Time,Kn,Kn Eff,Pc kpa,Thrust n,", lines[0]);
        // Column 3 is "Pc kpa"; the peak pressure across all data rows must fall between 5400 and
        // 5700.
        Assert.InRange(lines.Skip(1).Max(l => double.Parse(l.Split(',')[3], System.Globalization.CultureInfo.InvariantCulture)), 5400, 5700);
        // Removes the folder and both files in it.
        Directory.Delete(folder, true);
    }
}
