/*
 * Drives the Propellant section of the main window and its dialogs through their controls,
 * checking what appears in the boxes, what reaches the current motor's grains and what
 * PropellantDatabase.Load reads back from the library file. Tests add propellants to
 * AppSession.Propellants, open a window with Open and call Forget in finally, which closes the
 * window, removes those names, saves the library and resets the current motor, so the shared
 * session and file carry nothing into later tests. Dialogs are awaited with Owned, which polls
 * OwnedWindows through Until. Buttons are clicked by raising Click events, and toolbar buttons are
 * found by their tooltip.
 */
using System.Data;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using PelteTix.Core;
using PelteTix.Thermo.Ingredients;
using PelteTix.UI;
using PelteTix.UI.Dialogs;
using PelteTix.UI.Session;
using Xunit;

namespace PelteTix.Tests;

/// <summary>
/// The Propellant section of the main window and its dialogs, driven through their own controls:
/// what the user sees, what lands on the motor's grains and what lands in the library file.
/// </summary>
[Collection("LicenseGate")]
public class UiPropellantJobsTests
{
    /// <summary>
    /// Runs once, before the class is first used; it takes XDG_CONFIG_HOME as already set for the
    /// run.
    /// </summary>
    static UiPropellantJobsTests()
    {
        // The ingredient overlay lives in Documents: this run's own, beside its settings.
        string docs = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "Documents");
        Directory.CreateDirectory(docs);
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", docs);
    }

    private static T Get<T>(Window w, string name) where T : Control => w.FindControl<T>(name)!;

    private static void Click(Window w, string name) =>
        Get<Button>(w, name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>The toolbar button for a job (toolbar buttons carry a tip, not a name).</summary>
    private static void ClickTool(Window w, string tip) =>
        w.GetLogicalDescendants().OfType<Button>().Single(b => ToolTip.GetTip(b) as string == tip)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Polls every 10 ms and checks done before the timeout, so a condition met on the last poll
    /// still passes. The waited count adds the nominal 10 ms per poll, so 5000 means about 500
    /// polls, which can take longer in real time.
    /// </summary>
    private static async Task Until(Func<bool> done, int timeoutMs = 5000)
    {
        for (int waited = 0; !done(); waited += 10)
        {
            if (waited > timeoutMs) throw new TimeoutException();
            await Task.Delay(10);
        }
    }

    /// <summary>
    /// Waits until at least one owned window of the type exists; if there are several, the first is
    /// returned.
    /// </summary>
    private static async Task<T> Owned<T>(Window owner) where T : Window
    {
        await Until(() => owner.OwnedWindows.OfType<T>().Any());
        return owner.OwnedWindows.OfType<T>().First();
    }

    /// <summary>
    /// Builds a propellant and adds it to the session only; it reaches the library file only after
    /// a later save. The -1 argument to SetBallisticA and SetBallisticN is the same one the
    /// assertions read back with.
    /// </summary>
    private static Propellant Library(string name, double a = 0.0665, double n = 0.319)
    {
        var p = new Propellant { Name = name, Density = 0.0635, CStar = 2900, SpecificHeatRatio = 1.13, MolarMass = 39.9 };
        p.SetBallisticA(-1, a);
        p.SetBallisticN(-1, n);
        AppSession.Propellants.Add(p);
        return p;
    }

    /// <summary>
    /// Reads the file from disk each time, so assertions see what was written rather than the
    /// objects held in memory.
    /// </summary>
    private static Propellant? Stored(string name) =>
        PropellantDatabase.Load(PropellantDatabase.DefaultPath, out _).FirstOrDefault(p => p.Name == name);

    /// <summary>A main window over the library as it stands, showing <paramref name="selected"/>.</summary>
    private static async Task<MainWindow> Open(string? selected)
    {
        var window = new MainWindow();
        window.Show();
        await Task.Delay(50);
        // Items in the combo box are propellant names, so selecting the string shows that
        // propellant.
        if (selected != null) Get<ComboBox>(window, "PropellantManageCombo").SelectedItem = selected;
        return window;
    }

    private static void Forget(MainWindow window, params string[] names)
    {
        window.Close();
        // Removing the names and saving keeps test entries out of the library file; the new Motor
        // drops any grains a test set up.
        AppSession.Propellants.RemoveAll(p => names.Contains(p.Name));
        AppSession.SavePropellantDatabase();
        AppSession.CurrentMotor = new Motor();
    }

    [Fact]
    public Task ChoosingAPropellantShowsItsValuesAndEnablesItsActions() => HeadlessUi.Run(async () =>
    {
        Library("Choose A", a: 0.03);
        var window = await Open(null);
        try
        {
            Get<ComboBox>(window, "PropellantManageCombo").SelectedItem = "Choose A";

            Assert.Equal("Choose A", Get<TextBox>(window, "PropNameBox").Text);
            Assert.Equal("2900", Get<TextBox>(window, "PropCStarBox").Text);
            // The value typed into the library is shown as is, and the caption builds the burn
            // rate law from a = 0.03 and Library's default n = 0.319.
            Assert.Equal("0.03", Get<TextBox>(window, "PropABox").Text);
            Assert.Equal("r = 0.03 * Pc^0.319", Get<TextBlock>(window, "BurnRatePlotCaption").Text);
            Assert.All(new[] { "PropellantEditSaveButton", "PropellantDeleteButton", "PropellantSaveAsButton", "PropellantIngredientsButton", "PropellantBurnRateDataButton" },
                b => Assert.True(Get<Button>(window, b).IsEnabled));
            // Value boxes stay read-only until Edit is pressed, even with every action enabled.
            Assert.False(Get<TextBox>(window, "PropABox").IsEnabled);
        }
        finally { Forget(window, "Choose A"); }
    });

    [Fact]
    public Task NewPropellantIsAddedToTheLibraryFile() => HeadlessUi.Run(async () =>
    {
        var window = await Open(null);
        try
        {
            Click(window, "PropellantNewButton");
            // In new mode the Edit button turns into Save, so one button both starts and commits
            // the edit.
            Assert.Equal("Save", Get<Button>(window, "PropellantEditSaveButton").Content);
            Get<TextBox>(window, "PropNameBox").Text = "New KNSB";
            Get<TextBox>(window, "PropDensityBox").Text = "0.0639";
            Get<TextBox>(window, "PropCStarBox").Text = "2950";
            Get<TextBox>(window, "PropABox").Text = "0.0665";
            Get<TextBox>(window, "PropNBox").Text = "0.319";
            Get<TextBox>(window, "PropSpecHeatBox").Text = "1.136";
            Get<TextBox>(window, "PropMolarMassBox").Text = "39.86";
            Get<TextBox>(window, "PropNotesBox").Text = "cast at 120 C";
            Click(window, "PropellantEditSaveButton");

            Assert.Equal("Added new propellant 'New KNSB'", Get<TextBlock>(window, "StatusText").Text);
            Assert.Equal("New KNSB", Get<ComboBox>(window, "PropellantManageCombo").SelectedItem);
            var stored = Stored("New KNSB")!;
            // Every typed value is checked in the file, read back through a fresh Load.
            Assert.Equal((0.0639, 2950, 0.0665, 0.319, 1.136, 39.86, "cast at 120 C"),
                (stored.Density, stored.CStar, stored.GetBallisticA(-1), stored.GetBallisticN(-1), stored.SpecificHeatRatio, stored.MolarMass, stored.Notes));
        }
        finally { Forget(window, "New KNSB"); }
    });

    [Fact]
    public Task EditSaveChangesWhatTheMotorsGrainsBurnAndTheLibraryFile() => HeadlessUi.Run(async () =>
    {
        Library("Edit A");
        var motor = new Motor();
        motor.AddGrain(new Grain { GrainType = Constants.GRAIN_BATES, Length = 3.5, Diameter = 2, CoreDiameter = 0.75, Propellant = "Edit A" });
        AppSession.CurrentMotor = motor;
        var window = await Open("Edit A");
        try
        {
            Click(window, "PropellantEditSaveButton");
            Assert.True(Get<TextBox>(window, "PropABox").IsEnabled);
            // Edit opens the value boxes but keeps the name locked, so the propellant keeps its
            // identity while edited.
            Assert.False(Get<TextBox>(window, "PropNameBox").IsEnabled);
            Get<TextBox>(window, "PropABox").Text = "0.05";
            Click(window, "PropellantEditSaveButton");

            // The grain added above is read as grain 1; saving the edit changes a for that grain
            // as well as in the file.
            Assert.Equal(0.05, motor.GetGrain(1).GetBallisticA());
            Assert.Equal(0.05, Stored("Edit A")!.GetBallisticA(-1));
            // After the save the button reads Edit again, which ends edit mode.
            Assert.Equal("Edit", Get<Button>(window, "PropellantEditSaveButton").Content);
        }
        finally { Forget(window, "Edit A"); }
    });

    [Fact]
    public Task UnitsSwitchedWhileEditingConvertTheBoxesSoSaveKeepsTheirValues() => HeadlessUi.Run(async () =>
    {
        var prop = Library("Units A");
        var window = await Open("Units A");
        try
        {
            Click(window, "PropellantEditSaveButton");
            Get<TextBox>(window, "PropDensityBox").Text = "0.0639";
            Get<MenuItem>(window, "MetricUnitsMenuItem").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            // Switching to metric converts the open boxes: 0.0639 lb/in³ × 27.6799 = 1.768746
            // g/cm³, and 2900 ft/s × 0.3048 = 883.92 m/s.
            Assert.Equal(("1.768746", "883.92"), (Get<TextBox>(window, "PropDensityBox").Text, Get<TextBox>(window, "PropCStarBox").Text));
            Click(window, "PropellantEditSaveButton");

            // Save converts the metric boxes back, so the propellant ends with 0.0639 and 2900, to
            // six decimal places.
            Assert.Equal(0.0639, prop.Density, 6);
            Assert.Equal(2900, prop.CStar, 6);
        }
        finally
        {
            // Puts the units back to imperial before Forget, so later tests read boxes in the
            // units they expect.
            Get<MenuItem>(window, "ImperialUnitsMenuItem").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            Forget(window, "Units A");
        }
    });

    [Fact]
    public Task SaveAsCopiesThePropellantWithItsPressureBands() => HeadlessUi.Run(async () =>
    {
        var source = Library("Banded");
        // One pressure band, so the copy must carry exactly one band with the same values.
        source.PVPs.Add(new Pvp { PcLow = 0, PcHigh = 800, A = 0.04, N = 0.3, ISPChar = 90, CombustionTemp = 2800, SpecificHeatRatio = 1.14, MolarMass = 38 });
        var window = await Open("Banded");
        try
        {
            Click(window, "PropellantSaveAsButton");
            var name = await Owned<PropellantNameWindow>(window);
            // The name dialog suggests the source's name with " copy" added.
            Assert.Equal("Banded copy", Get<TextBox>(name, "NameBox").Text);
            Get<TextBox>(name, "NameBox").Text = "Banded";
            // A name already in the library shows the error and leaves the dialog open.
            Click(name, "OkButton");
            Assert.True(Get<TextBlock>(name, "ErrorText").IsVisible);
            Get<TextBox>(name, "NameBox").Text = "Banded 2";
            Click(name, "OkButton");
            // The copy is written some time after OK, so the file is polled until it holds the new
            // name.
            await Until(() => Stored("Banded 2") != null);

            var copy = Stored("Banded 2")!;
            var band = Assert.Single(copy.PVPs);
            Assert.Equal((0.04, 0.3, 2800, 1.14, 38), (band.A, band.N, band.CombustionTemp, band.SpecificHeatRatio, band.MolarMass));
            Assert.Equal("Banded 2", Get<ComboBox>(window, "PropellantManageCombo").SelectedItem);
            // Assert.Same proves the source object is left in the session as it was, not replaced
            // by a new one.
            Assert.Same(source, AppSession.Propellants.Single(p => p.Name == "Banded"));
        }
        finally { Forget(window, "Banded", "Banded 2"); }
    });

    [Fact]
    public Task SaveAsWithATypedValueDropsTheCopiedComputedByThermoMark() => HeadlessUi.Run(async () =>
    {
        var source = Library("Generated");
        source.MarkThermoGenerated(1);
        var window = await Open("Generated");
        try
        {
            Click(window, "PropellantEditSaveButton");
            // A value typed in edit mode before Save As makes the copy's values no longer those a
            // thermo computation gave.
            Get<TextBox>(window, "PropCStarBox").Text = "3300";
            Click(window, "PropellantSaveAsButton");
            Click(await Owned<PropellantNameWindow>(window), "OkButton");
            await Until(() => Stored("Generated copy") != null);

            // The copy loses the computed mark while the source keeps it.
            Assert.False(Stored("Generated copy")!.HasGeneratedThermoValues);
            Assert.True(source.HasGeneratedThermoValues);
        }
        finally { Forget(window, "Generated", "Generated copy"); }
    });

    [Fact]
    public Task DeleteRemovesThePropellantFromTheLibraryFileOnceConfirmed() => HeadlessUi.Run(async () =>
    {
        Library("Delete A");
        Library("Delete B");
        // Both propellants are written first, so the deletion has to remove one from the file and
        // leave the other.
        AppSession.SavePropellantDatabase();
        var window = await Open("Delete B");
        try
        {
            Click(window, "PropellantDeleteButton");
            Click(await Owned<ConfirmDialog>(window), "YesButton");
            await Until(() => Stored("Delete B") == null);

            Assert.DoesNotContain(AppSession.Propellants, p => p.Name == "Delete B");
            Assert.NotNull(Stored("Delete A"));
            // After the deletion the combo box moves to the remaining propellant and the status
            // line confirms it.
            Assert.Equal("Delete A", Get<ComboBox>(window, "PropellantManageCombo").SelectedItem);
            Assert.Equal("Propellant deleted", Get<TextBlock>(window, "StatusText").Text);
        }
        finally { Forget(window, "Delete A", "Delete B"); }
    });

    [Fact]
    public Task CancelDropsTheEditsAndShowsTheStoredValuesAgain() => HeadlessUi.Run(async () =>
    {
        Library("Cancel A", a: 0.03);
        var window = await Open("Cancel A");
        try
        {
            Click(window, "PropellantEditSaveButton");
            Get<TextBox>(window, "PropABox").Text = "0.5";
            Click(window, "PropellantCancelButton");

            // Cancel restores the box and the caption from the stored a = 0.03; the typed 0.5
            // never reaches the propellant.
            Assert.Equal("0.03", Get<TextBox>(window, "PropABox").Text);
            Assert.Equal("r = 0.03 * Pc^0.319", Get<TextBlock>(window, "BurnRatePlotCaption").Text);
            Assert.Equal(0.03, AppSession.Propellants.Single(p => p.Name == "Cancel A").GetBallisticA(-1));
            // The Cancel button hides again once edit mode ends.
            Assert.False(Get<Button>(window, "PropellantCancelButton").IsVisible);
        }
        finally { Forget(window, "Cancel A"); }
    });

    private static void FillRecipe(ThermoIngredientsWindow thermo, params (string Name, string Amount)[] rows)
    {
        // Each row is a DockPanel holding one AutoCompleteBox for the name and one TextBox for the
        // amount; the Single calls rely on that layout.
        var panel = Get<StackPanel>(thermo, "RowsPanel");
        for (int i = 0; i < rows.Length; i++)
        {
            // Rows are added only when the panel has fewer than needed, so rows the window already
            // shows are reused.
            if (panel.Children.Count <= i) Click(thermo, "AddRowButton");
            var row = (DockPanel)panel.Children[i];
            row.Children.OfType<AutoCompleteBox>().Single().Text = rows[i].Name;
            row.Children.OfType<TextBox>().Single().Text = rows[i].Amount;
        }
    }

    [Fact]
    public Task IngredientsFillCStarFlameTemperatureGammaAndMolarMass() => HeadlessUi.Run(async () =>
    {
        // A propellant with no values yet, so a C* above zero can only come from the ingredient
        // computation.
        var prop = new Propellant { Name = "Recipe A" };
        AppSession.Propellants.Add(prop);
        var window = await Open("Recipe A");
        try
        {
            Click(window, "PropellantIngredientsButton");
            var thermo = await Owned<ThermoIngredientsWindow>(window);
            FillRecipe(thermo, ("KNO3", "65"), ("Sorbitol", "35"));
            Click(thermo, "OkButton");
            // The computation finishes after OK, so the test waits until C* is set.
            await Until(() => prop.CStar > 0);

            Assert.InRange(prop.CStar, 2900, 3100);
            Assert.InRange(prop.ErosiveCombustionTempOverride!.Value, 2700, 3000);
            Assert.InRange(prop.SpecificHeatRatio, 1.10, 1.16);
            Assert.InRange(prop.MolarMass, 38, 42);
            // The box shows C* in the invariant culture with at most six decimals.
            Assert.Equal(prop.CStar.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture), Get<TextBox>(window, "PropCStarBox").Text);
            var stored = Stored("Recipe A")!;
            // Amounts 65 and 35 are stored as mass fractions 0.65 and 0.35, i.e. each divided by
            // their total of 100.
            Assert.Equal(new[] { ("KNO3", 0.65), ("Sorbitol", 0.35) }, stored.Ingredients.Select(i => (i.Name, Math.Round(i.MassFraction, 6))));
            Assert.Equal(prop.CStar, stored.CStar);
        }
        finally { Forget(window, "Recipe A"); }
    });

    [Fact]
    public Task AnIngredientAddedInTheEditorIsUsedWhenTheRecipeIsSaved() => HeadlessUi.Run(async () =>
    {
        // The overlay path must lie under the documents folder the static constructor set, so the
        // test never writes to a real user's folder.
        Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_DOCUMENTS_DIR")!, IngredientTable.DefaultOverlayPath);
        var prop = new Propellant { Name = "Recipe B" };
        AppSession.Propellants.Add(prop);
        var window = await Open("Recipe B");
        try
        {
            Click(window, "PropellantIngredientsButton");
            var thermo = await Owned<ThermoIngredientsWindow>(window);
            Click(thermo, "EditIngredientsButton");
            var editor = await Owned<IngredientEditorWindow>(thermo);
            Get<TextBox>(editor, "NameBox").Text = "Test glycerol";
            Get<TextBox>(editor, "FormulaBox").Text = "C3H8O3";
            Get<TextBox>(editor, "HeatBox").Text = "-668600";
            Get<TextBox>(editor, "DensityBox").Text = "1.261";
            Click(editor, "SaveButton");
            // Saving in the editor writes the new ingredient to the overlay file at once.
            Assert.Contains("Test glycerol", File.ReadAllText(IngredientTable.DefaultOverlayPath));
            Click(editor, "CloseButton");
            await Until(() => !thermo.OwnedWindows.Any());

            FillRecipe(thermo, ("KNO3", "65"), ("Sorbitol", "30"), ("Test glycerol", "5"));
            Click(thermo, "OkButton");
            var status = Get<TextBlock>(window, "StatusText");
            // Waits for either outcome, so a failed computation shows its own message in the
            // assertion below instead of ending in a timeout.
            await Until(() => status.Text!.StartsWith("Computed") || status.Text.StartsWith("No ingredient"));

            Assert.StartsWith("Computed 'Recipe B' from 3 ingredient(s)", status.Text);
            Assert.True(prop.CStar > 0);
            Assert.Contains(Stored("Recipe B")!.Ingredients, i => i.Name == "Test glycerol");
        }
        finally
        {
            Forget(window, "Recipe B");
            // The overlay file is deleted so the added ingredient is gone for later tests.
            File.Delete(IngredientTable.DefaultOverlayPath);
        }
    });

    [Fact]
    public Task PepcodedImportOffersOnlyTheIngredientsNotAlreadyInTheTable() => HeadlessUi.Run(async () =>
    {
        // Builds a fixed-width line: id right-aligned in 4 columns and padded to 9, name in 30,
        // formula in 32, heat right-aligned in 6, a space, then density.
        static string Entry(int id, string name, string formula, string heat, string density) =>
            id.ToString().PadLeft(4).PadRight(9) + name.PadRight(30) + formula.PadRight(32) + heat.PadLeft(6) + " " + density;
        string path = Path.Combine(Path.GetTempPath(), "PEPCODED-" + Guid.NewGuid().ToString("N") + ".DAF");
        File.WriteAllLines(path, new[]
        {
            Entry(1, "KNO3", "  1K   1N   3O", "-1167", ".0762"),
            Entry(2, "GLYCEROL", "  3C   8H   3O", "-1735", ".0456"),
            Entry(3, "MERCURY FULMINATE", "  1HG  2C   2N   2O", "229", ".1600"),
        });
        var host = new Window();
        host.Show();
        try
        {
            var read = PepcodedReader.ReadFile(path);
            // A table with only the seed ingredients, which already include KNO3.
            var table = IngredientTable.SeedOnly();
            var review = new PepcodedImportWindow(read, table, "PEPCODED.DAF");
            // ShowDialog is not awaited yet, so the test can drive the dialog and await its result
            // after Import.
            var chosen = review.ShowDialog<List<Ingredient>>(host);
            // The mercury entry is not among the rows counted for selection; DetailsText mentions
            // it.
            Assert.Contains("HG", Get<TextBlock>(review, "DetailsText").Text!.ToUpperInvariant());
            Click(review, "AllButton");
            // Two entries can be chosen, and KNO3 is counted as already in the table and skipped.
            Assert.Equal("2 of 2 selected - 1 already in your table and will be skipped", Get<TextBlock>(review, "CountText").Text);
            Click(review, "ImportButton");

            // AdditionsFrom keeps only entries not yet in the table, leaving GLYCEROL with its
            // formula written as C3H8O3.
            var added = IngredientEditorWindow.AdditionsFrom(table, await chosen);
            Assert.Equal("GLYCEROL", Assert.Single(added).Name);
            Assert.Equal("C3H8O3", added[0].FormulaText);
        }
        finally
        {
            host.Close();
            File.Delete(path);
        }
    });

    [Fact]
    public Task BurnRateDataFitsAAndNIntoThePropellant() => HeadlessUi.Run(async () =>
    {
        var prop = Library("Fired A");
        var window = await Open("Fired A");
        try
        {
            Click(window, "PropellantBurnRateDataButton");
            var data = await Owned<BurnRateDataWindow>(window);
            Click(data, "AddButton");
            Click(data, "AddButton");
            // Two Add clicks give two rows, filled through the grid's row objects rather than its
            // cells.
            var rows = ((IEnumerable<BurnRateDataWindow.PointRow>)Get<DataGrid>(data, "PointsGrid").ItemsSource!).ToList();
            (rows[0].WebText, rows[0].BurnTimeText, rows[0].PressureText, rows[0].ThroatText) = ("1", "2", "500", "0.5");
            (rows[1].WebText, rows[1].BurnTimeText, rows[1].PressureText, rows[1].ThroatText) = ("1", "1.5", "900", "0.4");
            // The rate is web over burn time: 1 / 1.5 = 0.666667, and the first row gives 1 / 2 =
            // 0.5.
            Assert.Equal("0.666667", rows[1].RateText);
            Assert.True(Get<Button>(data, "ApplyFitButton").IsEnabled);

            Click(data, "ApplyFitButton");
            Click(await Owned<ConfirmDialog>(data), "YesButton");
            // The fit lands after the confirmation, so the test waits until n moves off Library's
            // default 0.319.
            await Until(() => prop.GetBallisticN(-1) != 0.319);
            Click(data, "CloseButton");
            await Until(() => Get<TextBox>(window, "PropABox").Text != "0.0665");

            // n = ln(0.6667 / 0.5) / ln(900 / 500) ≈ 0.4894, and a = 0.5 / 500^n ≈ 0.023878, which
            // the box must show.
            double n = Math.Log(2.0 / 3 / 0.5) / Math.Log(900.0 / 500);
            Assert.Equal(n, prop.GetBallisticN(-1), 9);
            Assert.Equal(0.5 / Math.Pow(500, n), prop.GetBallisticA(-1), 9);
            var stored = Stored("Fired A")!;
            Assert.Equal(2, stored.BurnRateData.Count);
            Assert.Equal(prop.GetBallisticA(-1), stored.GetBallisticA(-1));
            Assert.Equal("0.023878", Get<TextBox>(window, "PropABox").Text);
        }
        finally { Forget(window, "Fired A"); }
    });

    [Fact]
    public Task ErosiveOverrideSaysWhichValueIsInUseAndIsSaved() => HeadlessUi.Run(async () =>
    {
        var prop = Library("Erosive A");
        var window = await Open("Erosive A");
        try
        {
            var label = Get<TextBlock>(window, "PropErosiveBetaDerivedText");
            // With no override, the label names the derived beta of 53 from Library's values.
            Assert.Equal("using derived beta = 53", label.Text);
            Click(window, "PropellantEditSaveButton");
            Get<TextBox>(window, "PropErosiveBetaBox").Text = "60";
            // The label changes as 60 is typed, before any save.
            await Until(() => label.Text == "override in use - derived beta would be 53");
            Get<TextBox>(window, "PropErosiveCombustionTempBox").Text = "abc";
            Click(window, "PropellantEditSaveButton");
            // One bad field stops the whole save, so the typed beta does not reach the propellant
            // either.
            Assert.Equal("Combustion temp override must be blank or a non-negative number.", Get<TextBlock>(window, "StatusText").Text);
            Assert.Null(prop.ErosiveBetaOverride);

            Get<TextBox>(window, "PropErosiveCombustionTempBox").Text = "";
            Click(window, "PropellantEditSaveButton");
            Assert.Equal(60, prop.ErosiveBetaOverride);
            // A blank temperature box saves as no override while the beta of 60 is kept.
            Assert.Null(prop.ErosiveCombustionTempOverride);
            Assert.Equal(60, Stored("Erosive A")!.ErosiveBetaOverride);
        }
        finally { Forget(window, "Erosive A"); }
    });

    /// <summary>The current motor: two BATES grains of <paramref name="propellant"/>, with a test firing of
    /// itself selected as its test data.</summary>
    private static void FiredMotor(string propellant)
    {
        var motor = new Motor { NozzleDia = 0.4, NozzleExitDia = 1.0, NozzleEfficiency = 100, ThrustMethod = 2, ThrustCoefGiven = 1.5, AmbientPressure = 14.7 };
        for (int i = 0; i < 2; i++)
            motor.AddGrain(new Grain { GrainType = Constants.GRAIN_BATES, Length = 3.5, Diameter = 2, CoreDiameter = 0.75, Propellant = propellant });
        // DoBurn runs inside a granted license that is revoked at once, so tests start unlicensed.
        LicenseGate.GrantLicenseForTesting();
        try { Assert.True(motor.DoBurn(false)); }
        finally { LicenseGate.RevokeLicenseForTesting(); }
        var firing = new DataTable("firing");
        Motor.InitTestData(firing);
        var burn = (double[,])motor.BurnData;
        // Time, pressure and thrust of the motor's own burn become its test data, so a fit to it
        // should give back the burning a and n.
        for (int i = 1; i <= burn.GetUpperBound(1); i++)
            firing.Rows.Add(burn[Constants.DATA_TIME, i], burn[Constants.DATA_PRESSURE, i], burn[Constants.DATA_THRUST, i]);
        motor.AddTestData(firing);
        motor.TestDataName = "firing";
        AppSession.CurrentMotor = motor;
    }

    [Fact]
    public Task CharacterizeNeedsALicenceThenWritesTheFittedAIntoThePropellant() => HeadlessUi.Run(async () =>
    {
        // A test firing of the motor itself, burning a = 0.03, n = 0.35.
        var prop = Library("Characterize A", a: 0.03, n: 0.35);
        FiredMotor("Characterize A");
        // a is lowered after the firing, so the fit has to move it back towards 0.03.
        prop.SetBallisticA(-1, 0.02);
        var window = await Open("Characterize A");
        try
        {
            ClickTool(window, "Characterize the propellant against test data");
            // Without a license the tool shows a Not Activated alert and no characterize window
            // opens.
            var refused = await Owned<AlertWindow>(window);
            Assert.Equal("Not Activated", refused.Title);
            Assert.Empty(window.OwnedWindows.OfType<CharacterizeWindow>());
            Click(refused, "OkButton");

            LicenseGate.GrantLicenseForTesting();
            ClickTool(window, "Characterize the propellant against test data");
            var characterize = await Owned<CharacterizeWindow>(window);
            Assert.Equal("Characterize A", Get<TextBlock>(characterize, "BasisText").Text);
            Click(characterize, "FitButton");
            // The fit can take a while, so this wait allows 20 s.
            await Until(() => Get<Button>(characterize, "UpdatePropellantButton").IsEnabled, 20000);
            Click(characterize, "UpdatePropellantButton");
            Click(await Owned<ConfirmDialog>(characterize), "YesButton");
            await Until(() => prop.GetBallisticA(-1) != 0.02, 20000);

            Assert.Equal(0.03, prop.GetBallisticA(-1), 3);
            // n comes back exactly 0.35, so only a was fitted while a lands near 0.03 to three
            // places.
            Assert.Equal(0.35, prop.GetBallisticN(-1));
            Assert.Equal(prop.GetBallisticA(-1), Stored("Characterize A")!.GetBallisticA(-1));
            characterize.Close();
        }
        finally
        {
            LicenseGate.RevokeLicenseForTesting();
            Forget(window, "Characterize A");
        }
    });

    [Fact]
    public Task CharacterizeStoppedBeforeAnyCandidateShowsNoFit() => HeadlessUi.Run(async () =>
    {
        Library("Characterize Stop", a: 0.03, n: 0.35);
        FiredMotor("Characterize Stop");
        LicenseGate.GrantLicenseForTesting();
        var window = await Open("Characterize Stop");
        try
        {
            ClickTool(window, "Characterize the propellant against test data");
            var characterize = await Owned<CharacterizeWindow>(window);
            Click(characterize, "CharacterizeButton");
            // Stop comes right after Start, so no candidate is simulated.
            Click(characterize, "StopButton");
            var alert = await Owned<AlertWindow>(characterize);
            Assert.Equal("No candidate could be simulated, so there is no fit to report.", alert.FindControl<TextBlock>("MessageText")!.Text);
            Click(alert, "OkButton");

            Assert.Equal("No candidate could be simulated, so there is no fit to report.", Get<TextBlock>(characterize, "StatusLabel").Text);
            // With no fit, the fitted boxes keep the propellant's own a and n, and none of the
            // buttons that would apply them are enabled.
            Assert.Equal("0.03", Get<TextBox>(characterize, "FittedABox").Text);
            Assert.Equal("0.35", Get<TextBox>(characterize, "FittedNBox").Text);
            Assert.All(new[] { "ApplyButton", "UpdatePropellantButton", "NewPropellantButton" },
                b => Assert.False(Get<Button>(characterize, b).IsEnabled));
            characterize.Close();
        }
        finally
        {
            LicenseGate.RevokeLicenseForTesting();
            Forget(window, "Characterize Stop");
        }
    });

    [Fact]
    public Task CStarPromptTakesOnlyAPositiveNumber() => HeadlessUi.Run(async () =>
    {
        var host = new Window();
        host.Show();
        try
        {
            var prompt = new CStarValuePromptWindow("Old AP");
            // ShowDialog is left pending while the test types; awaiting it later gives the
            // accepted value.
            var answer = prompt.ShowDialog<double?>(host);
            Assert.Contains("'Old AP' has no C*", Get<TextBlock>(prompt, "MessageText").Text);
            Get<TextBox>(prompt, "ValueBox").Text = "-5";
            Click(prompt, "OkButton");
            // A negative value shows the error and keeps the dialog open; only a positive number
            // is accepted.
            Assert.True(Get<TextBlock>(prompt, "ErrorText").IsVisible);
            Get<TextBox>(prompt, "ValueBox").Text = "4500";
            Click(prompt, "OkButton");
            Assert.Equal(4500, await answer);
        }
        finally { host.Close(); }
    });
}
