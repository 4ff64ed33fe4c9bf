/*
 * Drives a headless MainWindow through its File menu. Menu items and dialog buttons are clicked by
 * raising their Click events. Handlers that would need a file picker are called through reflection
 * on non-public members. Polling helpers wait for owned dialogs, status text and the simulation
 * that each load or edit starts. Each test writes its own motor file, with a propellant name of
 * its own, into a fresh temp folder, because AppSession's propellant library and current motor
 * outlive a single test.
 */
using System.Globalization;
using System.Reflection;
using System.Xml;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PelteTix.Core;
using PelteTix.UI;
using PelteTix.UI.Dialogs;
using PelteTix.UI.Reporting;
using PelteTix.UI.Session;
using Xunit;

namespace PelteTix.Tests;

/// <summary>
/// The main window's File menu: new, open, save, recent files, .ric import, exports, report and
/// the close prompt. Licensed throughout (so the auto-simulation after each load runs and spends
/// no trial simulations) except where a test revokes it.
/// </summary>
[Collection("LicenseGate")]
public sealed class UiFileJobsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts licensed, even after an
    /// earlier test revoked the licence partway.
    /// </summary>
    public UiFileJobsTests() => LicenseGate.GrantLicenseForTesting();

    public void Dispose() => LicenseGate.RevokeLicenseForTesting();

    /// <summary>A two-grain BATES motor as Motor.SaveToFile writes it, in a folder of its own; the propellant name is the test's own.</summary>
    private static string WriteTwoGrainBsx(string propellant)
    {
        // Each Grain carries a full Propellant element under the test's name, so loading the file
        // can add that propellant to the library with all its values (CombustionTemp 1600 is
        // checked later).
        string grainProp = $"""<Propellant Name="{propellant}" Density="0.0639" CStar="2900" BallisticA="0.0665" BallisticN="0.319" SpecificHeatRatio="1.1361" MolarMass="39.9" CombustionTemp="1600"><Notes /></Propellant>""";
        // The file name is fixed as two.bsx because titles, prompts and status text are asserted
        // against it. The per-call subfolder keeps tests and their bad.bsx siblings apart.
        string path = Path.Combine(Directory.CreateTempSubdirectory("peltetix-files-").FullName, "two.bsx");
        File.WriteAllText(path, $"""
            <Motor Name="TwoGrain" DiameterMM="38" Length="6" Delays="0" HardwareWeight="0.5" MFGCode="EX" ThrustMethod="1" ThrustCoefGiven="1.2" UseTestData="0" TestDataName="">
              <Nozzle ThroatDia="0.3" ExitDia="0.8" AmbientPressure="14.7" NozzleEfficiency="85" NozzleErosionRate="0" NozzleErosionCoeff="0" NozzleSlagCoeff="0" ThroatLength="0.1" ConvergenceAngle="30" DivergenceAngle="12" />
              <Grain Type="1" Length="2.5" Diameter="1.25" EndsInhibited="0" Propellant="{propellant}" CoreDiameter="0.5">{grainProp}</Grain>
              <Grain Type="1" Length="2.25" Diameter="1.25" EndsInhibited="0" Propellant="{propellant}" CoreDiameter="0.4375">{grainProp}</Grain>
              <MotorNotes>two grains</MotorNotes>
            </Motor>
            """);
        return path;
    }

    /// <summary>
    /// Each call makes a new subfolder, so two exports with the same name never collide.
    /// </summary>
    private static string TempFile(string name) => Path.Combine(Directory.CreateTempSubdirectory("peltetix-files-").FullName, name);

    /// <summary>
    /// Checks every 20 ms and throws TimeoutException after timeoutMs. The await between checks
    /// yields, so UI work posted in the meantime can run.
    /// </summary>
    private static async Task Until(Func<bool> condition, int timeoutMs = 5000)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("condition not met");
            await Task.Delay(20);
        }
    }

    /// <summary>Handlers and helpers the menu reaches only through a file picker, which the headless platform lacks.</summary>
    private static object? Call(MainWindow window, string method, params object?[] args) =>
        typeof(MainWindow).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(window, args);

    /// <summary>
    /// Matches headers literally, including the underscore access-key marker, so the strings must
    /// equal the menu's. First throws if an item is absent.
    /// </summary>
    private static MenuItem FileMenuItem(MainWindow window, string header) =>
        window.MenuBar.Items.OfType<MenuItem>().First(m => (string?)m.Header == "_File")
            .Items.OfType<MenuItem>().First(m => (string?)m.Header == header);

    /// <summary>
    /// Raises the routed click directly, with no pointer input, so the item's handler runs at once.
    /// </summary>
    private static void Click(MenuItem item) => item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    /// <summary>
    /// Finds the button by its control name. A missing name fails on the null-forgiving
    /// dereference.
    /// </summary>
    private static void Click(Window dialog, string button) =>
        dialog.FindControl<Button>(button)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Returns the first owned window of type T once one exists, whichever of several it is.
    /// </summary>
    private static async Task<T> Dialog<T>(MainWindow window) where T : Window
    {
        await Until(() => window.OwnedWindows.OfType<T>().Any());
        return window.OwnedWindows.OfType<T>().First();
    }

    /// <summary>A main window with the file opened and the simulation that follows a load finished.</summary>
    private static async Task<MainWindow> OpenWindowWith(string bsx)
    {
        var window = new MainWindow();
        window.Show();
        // The load is started but not awaited here. Completion is judged by the status text that
        // the following simulation sets.
        await SimulationDone(window, () => window.LoadMotorFileFromPathAsync(bsx));
        return window;
    }

    /// <summary>
    /// Does what starts a simulation (a load, an edit) and waits for the run to complete and for
    /// the progress it posted, at the lowest foreground priority, to land.
    /// </summary>
    private static async Task SimulationDone(MainWindow window, Action start)
    {
        // The handler is attached before start runs, so a status change raised synchronously is
        // not missed. The |= keeps the flag true even if the text changes again before Until
        // checks it.
        bool complete = false;
        EventHandler<AvaloniaPropertyChangedEventArgs> onStatus = (_, e) => complete |= e.Property == TextBlock.TextProperty && window.StatusText.Text == "Simulation complete";
        window.StatusText.PropertyChanged += onStatus;
        start();
        await Until(() => complete);
        window.StatusText.PropertyChanged -= onStatus;
        // An empty invocation at Background priority returns only after the queued work above that
        // priority has run, including the progress the run posted.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
    }

    /// <summary>
    /// The grid also holds a phantom row for adding a grain, which is not part of the motor.
    /// </summary>
    private static List<MainWindow.GrainRow> GrainRows(MainWindow window) =>
        window.GrainGrid.ItemsSource!.OfType<MainWindow.GrainRow>().Where(r => !r.IsPhantom).ToList();

    /// <summary>Types into a motor field and leaves it, as the user edits the motor; waits out the simulation the edit starts.</summary>
    private static async Task EditThroat(MainWindow window, string text)
    {
        // The text is set first and the field is then left via LostFocus, which commits the edit.
        // The change leaves the motor unsaved, and the New and close prompts depend on that.
        window.ThroatDiaBox.Text = text;
        await SimulationDone(window, () => window.ThroatDiaBox.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent)));
    }

    private static async Task CloseDiscarding(MainWindow window)
    {
        // The subscription comes before Close, since a window with nothing unsaved may close
        // straight away. Otherwise the unsaved-changes prompt is answered with Don't Save.
        bool closed = false;
        window.Closed += (_, _) => closed = true;
        window.Close();
        if (!closed) Click(await Dialog<UnsavedChangesDialog>(window), "DontSaveButton");
        await Until(() => closed);
    }

    [Fact]
    public Task OpenFillsTheMotorFieldsAndGrainGrid() => HeadlessUi.Run(async () =>
    {
        // The propellant name is unique to this test, so the library entry cannot clash with
        // another test's.
        string bsx = WriteTwoGrainBsx("FilesOpenProp");
        // A .bsx on the command line reaches the same load as File > Open.
        Assert.Equal(bsx, PelteTix.UI.Program.FirstExistingFilePath(new[] { "--verbose", bsx }));

        var window = await OpenWindowWith(bsx);

        var rows = GrainRows(window);
        // Grid values show at least three decimals and more when needed ("0.4375").
        Assert.Equal(new[] { "2.500", "2.250" }, rows.Select(r => r.Length));
        Assert.Equal(new[] { "0.500", "0.4375" }, rows.Select(r => r.Core));
        Assert.All(rows, r => Assert.Equal("FilesOpenProp", r.Propellant));
        Assert.Equal("0.3", window.ThroatDiaBox.Text);
        Assert.Equal("0.8", window.ExitDiaBox.Text);
        Assert.Equal("85", window.EfficiencyBox.Text);
        Assert.Equal("two grains", window.MotorNotesBox.Text);
        // Opening also puts the file first in the recent list, with the full path as the tooltip.
        Assert.EndsWith("- two.bsx", window.Title);
        Assert.True(window.RecentFile0.IsVisible);
        Assert.Equal(bsx, ToolTip.GetTip(window.RecentFile0));

        // A file that fails to load leaves nothing of the motor before it, so a save cannot write over that file.
        string bad = Path.Combine(Path.GetDirectoryName(bsx)!, "bad.bsx");
        File.WriteAllText(bad, "not a motor");
        // Not awaited: the load waits on the alert until OK is clicked.
        window.LoadMotorFileFromPathAsync(bad);
        Click(await Dialog<AlertWindow>(window), "OkButton");
        // After the failed load the grid is empty and the title has lost the earlier file's name.
        Assert.Empty(GrainRows(window));
        Assert.DoesNotContain("two.bsx", window.Title);
        window.Close();
    });

    [Fact]
    public Task ReopeningAFileDoesNotFindItsNewPropellantChanged() => HeadlessUi.Run(async () =>
    {
        string bsx = WriteTwoGrainBsx("FilesReopenProp");
        var window = await OpenWindowWith(bsx);
        // The first open adds the file's propellant to the library with all its values...
        Assert.Equal(1600, AppSession.Propellants.First(p => p.Name == "FilesReopenProp").GetCombustionTemp(-1));

        // ...so opening the file again finds nothing to compare and nothing unsaved.
        await SimulationDone(window, () => window.LoadMotorFileFromPathAsync(bsx));
        // The propellant already holds identical values, so no compare window or alert may appear.
        Assert.DoesNotContain(window.OwnedWindows, w => w is PropellantCompareWindow or AlertWindow);
        window.Close(); // not dirty: no prompt
        Assert.False(window.IsVisible);
    });

    [Fact]
    public Task NewAfterAnEditAsksFirstThenStartsAnEmptyMotor() => HeadlessUi.Run(async () =>
    {
        var window = await OpenWindowWith(WriteTwoGrainBsx("FilesNewProp"));
        // The edit makes the motor unsaved, so New must prompt first.
        await EditThroat(window, "0.32");

        Click(FileMenuItem(window, "_New"));
        var prompt = await Dialog<UnsavedChangesDialog>(window);
        // The prompt names the file that has unsaved changes.
        Assert.StartsWith("two.bsx has unsaved changes", prompt.FindControl<TextBlock>("MessageText")!.Text);
        Click(prompt, "DontSaveButton");
        // Don't Save lets New go ahead, and its status text marks the point where the empty motor
        // is in place.
        await Until(() => window.StatusText.Text == "New motor");

        Assert.Equal(0, AppSession.CurrentMotor.GrainCount);
        Assert.Empty(GrainRows(window));
        // An empty motor shows its throat as "0".
        Assert.Equal("0", window.ThroatDiaBox.Text);
        Assert.DoesNotContain("two.bsx", window.Title);
        window.Close();
    });

    [Fact]
    public Task SaveIsRefusedWithoutALicenceAndWritesTheFileWithOne() => HeadlessUi.Run(async () =>
    {
        string bsx = WriteTwoGrainBsx("FilesSaveProp");
        // Kept so the test can show the refused save left the file untouched.
        string original = File.ReadAllText(bsx);
        var window = await OpenWindowWith(bsx);
        await EditThroat(window, "0.32");

        // Revoking after the load means the motor is open and edited when Save is refused.
        LicenseGate.RevokeLicenseForTesting();
        Click(FileMenuItem(window, "_Save"));
        var alert = await Dialog<AlertWindow>(window);
        Assert.Equal("Save Failed", alert.Title);
        Assert.Contains("has not been activated", alert.FindControl<TextBlock>("MessageText")!.Text);
        Click(alert, "OkButton");
        // The refusal shows on the status line as well as in the alert, and the file on disk still
        // matches the original text.
        Assert.Equal("Save failed", window.StatusText.Text);
        Assert.Equal(original, File.ReadAllText(bsx));

        // With the licence back, Save writes to the motor's known path without a picker.
        LicenseGate.GrantLicenseForTesting();
        Click(FileMenuItem(window, "_Save"));
        await Until(() => window.StatusText.Text == "Saved two.bsx");
        var saved = new XmlDocument();
        saved.Load(bsx);
        // The edited throat is saved, grain lengths are written without the grid's padding ("2.5",
        // not "2.500"), and the notes survive.
        Assert.Equal("0.32", saved.SelectSingleNode("/Motor/Nozzle/@ThroatDia")!.Value);
        Assert.Equal(new[] { "2.5", "2.25" }, saved.SelectNodes("/Motor/Grain/@Length")!.Cast<XmlNode>().Select(n => n.Value));
        Assert.Equal("two grains", saved.SelectSingleNode("/Motor/MotorNotes")!.InnerText);
        window.Close(); // saved: no prompt
        Assert.False(window.IsVisible);
    });

    [Fact]
    public Task RecentFileReopensTheMotorOrSaysItIsGone() => HeadlessUi.Run(async () =>
    {
        string bsx = WriteTwoGrainBsx("FilesRecentProp");
        var window = await OpenWindowWith(bsx);
        // New clears the motor but keeps the recent list.
        Click(FileMenuItem(window, "_New"));
        await Until(() => window.StatusText.Text == "New motor");

        // Reopening from the recent entry starts a simulation, so the test waits on it like a
        // load.
        await SimulationDone(window, () => Click(window.RecentFile0));
        Assert.Equal(2, GrainRows(window).Count);
        Assert.EndsWith("- two.bsx", window.Title);

        File.Delete(bsx);
        // The missing file is reported on the status line right after the click, with no wait.
        Click(window.RecentFile0);
        Assert.Equal("File no longer exists: " + bsx, window.StatusText.Text);
        window.Close();
    });

    [Fact]
    public Task ImportRicBuildsTheMotorAndAsksANewNameWhenThePropellantNameIsTaken() => HeadlessUi.Run(async () =>
    {
        // The .ric values are in SI units: metres, pascals and kg/m³.
        string ric = TempFile("m.ric");
        File.WriteAllText(ric, """
            data:
              config: {ambPressure: 101325.0, timestep: 0.03}
              grains:
              - properties: {coreDiameter: 0.0127, diameter: 0.0318, inhibitedEnds: Neither, length: 0.0635}
                type: BATES
              - properties: {coreDiameter: 0.0127, diameter: 0.0318, inhibitedEnds: Both, length: 0.0635}
                type: BATES
              nozzle: {convAngle: 35.0, divAngle: 12.0, efficiency: 0.85, erosionCoeff: 1.0e-10, exit: 0.018, slagCoeff: 10000.0, throat: 0.008, throatLength: 0.002}
              propellant:
                density: 1750.0
                name: FilesRicProp
                tabs:
                - {a: 8.2e-05, k: 1.137, m: 39.9, maxPressure: 10300000.0, minPressure: 0.0, n: 0.319, t: 1600.0}
            version: [0, 5, 0]
            """);
        var window = new MainWindow();
        window.Show();

        // ImportRicAsync is non-public and is reached through reflection. Its task is awaited only
        // after the warnings alert is dismissed, because the import waits on that alert.
        var import = (Task)Call(window, "ImportRicAsync", ric)!;
        var warnings = await Dialog<AlertWindow>(window);
        // The status already names two warnings while the alert is still open.
        Assert.Equal("Imported m.ric (2 warnings)", window.StatusText.Text);
        Click(warnings, "OkButton");
        await import;
        // inhibitedEnds Neither becomes "0" and Both becomes "2".
        Assert.Equal(new[] { "0", "2" }, GrainRows(window).Select(r => r.Inhibited));
        Assert.All(GrainRows(window), r => Assert.Equal("FilesRicProp", r.Propellant));
        // The 0.008 m throat is 0.008 / 0.0254 = 0.31496 in.
        Assert.Equal("0.31496", window.ThroatDiaBox.Text);
        // Worked conversions: erosion 1e-10 / 0.0254 × 6894.76 ≈ 2.714e-5, and slag 10000 /
        // 6894.76 × 39.37 ≈ 57.10.
        Assert.Equal(2.714e-5, AppSession.CurrentMotor.NozzleErosionCoeff, 8);
        Assert.Equal(57.10, AppSession.CurrentMotor.NozzleSlagCoeff, 2);
        Assert.Contains(AppSession.Propellants, p => p.Name == "FilesRicProp");

        // The same file again: the unsaved import is offered for saving, then the taken name is replaced.
        import = (Task)Call(window, "ImportRicAsync", ric)!;
        // The first import left the motor unsaved, so the prompt comes first. The propellant name
        // is already in the library, so a naming window follows with a suffixed suggestion.
        Click(await Dialog<UnsavedChangesDialog>(window), "DontSaveButton");
        var naming = await Dialog<PropellantNameWindow>(window);
        Assert.Equal("FilesRicProp (openMotor)", naming.NameBox.Text);
        Click(naming, "OkButton");
        // The warnings alert appears again once the rename is accepted.
        Click(await Dialog<AlertWindow>(window), "OkButton");
        await import;
        Assert.All(GrainRows(window), r => Assert.Equal("FilesRicProp (openMotor)", r.Propellant));
        await CloseDiscarding(window);
    });

    [Fact]
    public Task ExportCsvWritesEverySimulatedStep() => HeadlessUi.Run(async () =>
    {
        var window = await OpenWindowWith(WriteTwoGrainBsx("FilesCsvProp"));
        string csv = TempFile("two.csv");
        // ExportCsvTo is the non-public step that runs after a file is picked, called here with
        // the path directly.
        Call(window, "ExportCsvTo", csv);

        string[] lines = File.ReadAllLines(csv);
        // Five fixed columns in psi and lbf lead the header, and one mass-flux column per grain
        // closes it.
        Assert.StartsWith("Time,Kn,Kn Eff,Pc psi,Thrust lbf,", lines[0]);
        Assert.EndsWith(",Mass Flux Grain 1,Mass Flux Grain 2", lines[0]);
        Assert.True(lines.Length > 20);
        // Only the first five columns are parsed, using the invariant culture.
        double[][] rows = lines.Skip(1).Select(l => l.Split(',').Take(5).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToArray();
        Assert.True(rows.Zip(rows.Skip(1)).All(r => r.Second[0] > r.First[0])); // time rises
        Assert.Contains(rows, r => r[4] > 0); // thrust
        window.Close();
    });

    [Fact]
    public Task ExportEngOffersTheMotorsHeaderAndWritesTheCurve() => HeadlessUi.Run(async () =>
    {
        var window = await OpenWindowWith(WriteTwoGrainBsx("FilesEngProp"));

        Click(FileMenuItem(window, "Export _ENG File..."));
        // The dialog is prefilled from the motor: the designation from its Name, and the diameter
        // 38 / 25.4 = 1.49606, shown as "1.4961".
        var eng = await Dialog<ExportEngWindow>(window);
        Assert.Equal("TwoGrain", eng.DesignationBox.Text);
        Assert.Equal("1.4961", eng.DiameterBox.Text); // 38 mm in inches
        Assert.Equal("6", eng.LengthBox.Text);
        eng.DesignationBox.Text = "Two Grain";
        Click(eng, "ExportButton");
        // A designation with a space is rejected in the dialog's error text, and the dialog stays
        // open until Cancel.
        Assert.Equal("Designation, delays and manufacturer code cannot contain spaces.", eng.ErrorText.Text);
        Click(eng, "CancelButton");

        // What the dialog's Export writes once a file is picked.
        string path = TempFile("TwoGrain.eng");
        AppSession.CurrentMotor.ExportENG(path, "TwoGrain");
        string[] lines = File.ReadAllLines(path);
        // In the header line the diameter is back in mm (38) and the length is 6 × 25.4 = 152.4,
        // written as 152. The line ends with the manufacturer code.
        Assert.StartsWith("TwoGrain 38 152 0 ", lines[1]);
        Assert.EndsWith(" EX", lines[1]);
        Assert.True(lines.Length > 10);
        Assert.EndsWith(" 0", lines[^2]); // the curve ends at burnout
        // The file's last line is a lone ";".
        Assert.Equal(";", lines[^1]);
        await CloseDiscarding(window); // the dialog marks the motor modified
    });

    [Fact]
    public Task PrintReportNeedsASimulationThenPreviewsAndSavesThePdf() => HeadlessUi.Run(async () =>
    {
        var window = new MainWindow();
        window.Show();
        // A fresh window has no simulation, so the report is refused on the status line and no
        // dialog opens.
        Click(FileMenuItem(window, "_Print Report..."));
        Assert.Equal("Run a simulation before printing a report", window.StatusText.Text);
        window.Close();

        window = await OpenWindowWith(WriteTwoGrainBsx("FilesReportProp"));
        Click(FileMenuItem(window, "_Print Report..."));
        var report = await Dialog<PrintReportWindow>(window);
        // The preview has an image, and an empty status text means it drew without an error.
        Assert.NotNull(report.PreviewImage.Source);
        Assert.True(string.IsNullOrEmpty(report.StatusText.Text)); // the preview drew
        Assert.False(report.PrintButton.IsVisible); // printing is Windows-only
        Click(report, "CloseButton");

        // The PDF that Save as PDF writes once a file is picked.
        string pdf = TempFile("two report.pdf");
        // The plot PNG comes from the window's non-public renderer, the same one the dialog uses.
        MotorReportPdf.Generate(pdf, AppSession.CurrentMotor, (byte[])Call(window, "RenderReportPlotPng")!, false, "two.bsx");
        byte[] bytes = File.ReadAllBytes(pdf);
        // A PDF file starts with the bytes "%PDF".
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
        Assert.True(bytes.Length > 10_000); // carries the plot image
        window.Close();
    });

    [Fact]
    public Task ClosingWithUnsavedChangesAsksAndCancelKeepsTheWindow() => HeadlessUi.Run(async () =>
    {
        var window = await OpenWindowWith(WriteTwoGrainBsx("FilesCloseProp"));
        await EditThroat(window, "0.32");
        bool closed = false;
        window.Closed += (_, _) => closed = true;

        // Cancel must leave the window open and keep the edit.
        window.Close();
        Click(await Dialog<UnsavedChangesDialog>(window), "CancelButton");
        // The pause gives a close that wrongly went on time to raise Closed before the check.
        await Task.Delay(50);
        Assert.False(closed);
        Assert.Equal("0.32", window.ThroatDiaBox.Text);

        window.Close();
        // Don't Save then lets the same close go through.
        Click(await Dialog<UnsavedChangesDialog>(window), "DontSaveButton");
        await Until(() => closed);
    });
}
