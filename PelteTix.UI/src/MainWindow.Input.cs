/*
 * Handles the window's test data editing, propellant field checks and grain field layout. Test
 * data can be imported from a CSV file or the clipboard; both feed one path that parses the text,
 * asks for a name and then commits the table to Motor. Row deletes, trims, set deletes and toggles
 * change Motor's test data, then set Motor.DataDirty and _isDirty, refresh the summary or combo,
 * and redraw results only when _hasSimData is set. Grain helpers turn grid and combo selections
 * into indices and type codes. UpdateGrainFieldVisibility sets which grain fields show, then ends
 * by calling LayOutGrainFields, which packs only the visible fields into the grid.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PelteTix.Core;
using PelteTix.UI.Dialogs;
using PelteTix.UI.Diagnostics;

namespace PelteTix.UI;

public partial class MainWindow
{
    /// <summary>
    /// Removes the grid's selected rows from the chosen test data set, marks both dirty flags, and
    /// reports whether Motor shifted the times.
    /// </summary>
    private void OnTestDataDeleteRowClicked(object? sender, RoutedEventArgs e)
    {
        // With no set selected there is nothing to delete from.
        DataTable? data = SelectedTestData();
        if (data is null) return;

        // Every selected row, rather than just the single row under the focused cell.
        var indices = TestDataGrid.SelectedItems
            .OfType<TestDataRow>()
            .Select(row => _testDataRows.IndexOf(row))
            .Where(i => i >= 0 && i < data.Rows.Count)
            .Distinct()
            .OrderByDescending(i => i)
            .ToList();
        // Nothing usable was selected, so nothing is removed and no flag or status changes.
        if (indices.Count == 0) return;

        // Deleting the first row(s) starts the set later; rebase so it still starts at 0.
        double shift = Motor.RemoveTestDataRows(data, indices);
        // Both flags are set: Motor's flag marks its data as changed and _isDirty marks the
        // window's unsaved state.
        Motor.DataDirty = true;
        _isDirty = true;
        UpdateTestDataSummary();
        // The graph and results text only need redrawing when simulation results exist to show
        // against the edited set.
        if (_hasSimData)
        {
            PlotResults();
            UpdateResultsText();
        }
        // A non-zero shift means RemoveTestDataRows changed the remaining times, so the status
        // says they were rebased.
        StatusText.Text = shift != 0
            ? $"Deleted {indices.Count} test data row(s); times rebased so the set starts at 0"
            : $"Deleted {indices.Count} test data row(s)";
        ActivityLog.Log("TestData", $"Deleted {indices.Count} row(s) from '{data.TableName}'");
    }

    /// <summary>
    /// Keeps Motor.TestDataName in step with the combo; with nothing selected the name becomes the
    /// empty string.
    /// </summary>
    private void OnTestDataSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // A view preference, not simulation data, so DataDirty is left alone.
        Motor.TestDataName = TestDataCombo.SelectedItem as string ?? "";
        UpdateTestDataSummary();
    }

    /// <summary>
    /// Asks for confirmation, then removes the set whose name matches the combo's selection and
    /// reselects whatever the refreshed combo offers.
    /// </summary>
    private async void OnTestDataDeleteClicked(object? sender, RoutedEventArgs e)
    {
        string? name = TestDataCombo.SelectedItem as string;
        if (name is null) return;

        ConfirmDialog confirm = new("Delete Test Data",
            "Are you sure you want to delete the test data set '" + name + "'?");
        if (!await confirm.ShowDialog<bool>(this)) return;

        // Remove the first data set matching the selected name.
        for (int i = 1; i <= Motor.TestDataCollectionCount; i++)
        {
            if (Motor.GetTestDataCollectionTableName(i) == name)
            {
                Motor.TestDataCollectionRemove(i);
                break;
            }
        }
        Motor.DataDirty = true;
        _isDirty = true;

        // The combo is rebuilt first, and TestDataName is then read back from it, because the
        // deleted name is no longer on offer.
        RefreshTestDataCombo();
        Motor.TestDataName = TestDataCombo.SelectedItem as string ?? "";
        if (_hasSimData) PlotResults();   // the deleted set leaves the graph
        StatusText.Text = "Test data deleted";
        ActivityLog.Log("TestData", "Deleted '" + name + "'");
    }

    /// <summary>
    /// Drops a user-chosen number of points from the start of the selected set.
    /// </summary>
    private async void OnTestDataTrimClicked(object? sender, RoutedEventArgs e)
    {
        DataTable? data = SelectedTestData();
        // A set with fewer than two rows cannot be trimmed and still keep a row.
        if (data is null || data.Rows.Count < 2) return;

        string? answer = await new TextPromptWindow("Trim Test Data",
            "Number of data points to trim from the start of the set:", "1").ShowDialog<string?>(this);
        // A cancelled prompt, text that is not an integer, or a count below 1 ends the handler
        // with no change.
        if (!int.TryParse(answer, out int count) || count < 1) return;
        // Example: with 10 rows and an answer of 50, count becomes 9, so rows 0 to 8 go and one
        // row stays.
        count = Math.Min(count, data.Rows.Count - 1);   // always leave at least one row

        // Unlike the row delete, the shift this call returns is not read here, so the status text
        // does not mention rebasing.
        Motor.RemoveTestDataRows(data, Enumerable.Range(0, count));
        Motor.DataDirty = true;
        _isDirty = true;
        UpdateTestDataSummary();
        if (_hasSimData)
        {
            PlotResults();
            UpdateResultsText();
        }
        StatusText.Text = "Test data trimmed";
        ActivityLog.Log("TestData", $"Trimmed {count} point(s) from '{data.TableName}'");
    }

    /// <summary>
    /// Stores the checkbox state in Motor, marks both dirty flags, updates which imported series
    /// are shown, then starts the automatic simulation.
    /// </summary>
    private async void OnUseTestDataChanged(object? sender, RoutedEventArgs e)
    {
        // The guard keeps PopulateFields from re-entering this handler.
        if (_suppressFieldEvents) return;

        Motor.UseTestData = UseTestDataCheck.IsChecked == true;
        Motor.DataDirty = true;
        _isDirty = true;
        ActivityLog.Log("TestData", $"Use in simulation = {UseTestDataCheck.IsChecked == true}");
        UpdateImportedSeriesVisibility();
        await TriggerAutoSimulateAsync(false);
    }

    /// <summary>
    /// Lets the user pick one .csv file, reads all of its text, and passes it on with the file's
    /// name as the suggested set name.
    /// </summary>
    private async void OnTestDataImportFileClicked(object? sender, RoutedEventArgs e)
    {
        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import test data",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Comma delimited data (*.csv)") { Patterns = new[] { "*.csv" } } }
        });

        IStorageFile? file = files.FirstOrDefault();
        // A cancelled picker returns no files, so nothing is imported.
        if (file is null) return;
        string text;
        try
        {
            using Stream stream = await file.OpenReadAsync();
            using StreamReader reader = new(stream);
            text = await reader.ReadToEndAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await new AlertWindow("Import Test Data", "Could not read " + file.Name + ": " + ex.Message).ShowDialog(this);
            return;
        }
        // Example: a file named run3.csv is suggested as "run3".
        await ImportTestDataText(text, Path.GetFileNameWithoutExtension(file.Name));
    }

    /// <summary>
    /// Imports text from the clipboard; blank or whitespace-only text, or a missing clipboard,
    /// gives an alert instead.
    /// </summary>
    private async void OnTestDataImportClipboardClicked(object? sender, RoutedEventArgs e)
    {
        IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        // With no top-level window there is no clipboard, and text stays null.
        string? text = clipboard is not null ? await clipboard.TryGetTextAsync() : null;
        if (string.IsNullOrWhiteSpace(text))
        {
            await new AlertWindow("Import Test Data",
                "No text data was found on the clipboard to import.").ShowDialog(this);
            return;
        }
        await ImportTestDataText(text, "Test Data");
    }

    /// <summary>
    /// Turns delimited text into a new test data table and counts the rows added; a line becomes a
    /// row only when its first field parses as a number.
    /// </summary>
    private static (DataTable Data, int RowCount) ParseTestDataText(string text)
    {
        DataTable dtData = new();
        Motor.InitTestData(dtData);

        int rowCount = 0;
        // Windows, Unix and old Mac line endings are all split on, and empty lines are dropped.
        foreach (string line in text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Tab-delimited pastes need no format conversion.
            string[] fields = line.Contains('\t') ? line.Split('\t') : line.Split(',');
            // Lines whose first field is not a number, such as a header line
            // "time,pressure,thrust", are skipped without counting.
            if (fields.Length == 0 || !TryParseField(fields[0], out double time)) continue;

            // A missing or unreadable pressure or thrust field becomes 0, since TryParseField sets
            // 0 on failure. Example: "0.5,120" gives time 0.5, pressure 120, thrust 0.
            TryParseField(fields.Length > 1 ? fields[1] : null, out double pressureValue);
            TryParseField(fields.Length > 2 ? fields[2] : null, out double thrustValue);
            // Values are added by position in the order time, pressure, thrust.
            dtData.Rows.Add(time, pressureValue, thrustValue);
            rowCount++;
        }

        return (dtData, rowCount);
    }

    /// <summary>
    /// Parses one field in the invariant culture after trimming whitespace and then double quotes,
    /// so " \"12.5\" " reads as 12.5. NumberStyles.Any also takes forms such as "1e3"; a null field
    /// fails with value 0.
    /// </summary>
    private static bool TryParseField(string? field, out double value)
    {
        value = 0;
        return field is not null
            && double.TryParse(field.Trim().Trim('"'), NumberStyles.Any, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Names the parsed table and adds it to Motor, marks both dirty flags, then rebuilds the combo
    /// and selects the new name so it becomes the shown set.
    /// </summary>
    private void CommitImportedTestData(DataTable dtData, string name, int rowCount)
    {
        // The name is set before AddTestData so the table is added under it, and the combo lookup
        // below can then find it.
        dtData.TableName = name;
        Motor.AddTestData(dtData);
        Motor.DataDirty = true;
        _isDirty = true;
        RefreshTestDataCombo();
        TestDataCombo.SelectedItem = name;
        StatusText.Text = $"Imported {rowCount} test data point(s) as '{name}'";
        ActivityLog.Log("TestData", $"Imported {rowCount} point(s) as '{name}'");
    }

    /// <summary>
    /// Shared import path for file and clipboard text: parse, reject empty results, ask for a name,
    /// then commit.
    /// </summary>
    private async Task ImportTestDataText(string text, string suggestedName)
    {
        (DataTable dtData, int rowCount) = ParseTestDataText(text);

        // Text with no numeric first fields imports nothing; the alert states the expected line
        // format.
        if (rowCount == 0)
        {
            await new AlertWindow("Import Test Data",
                "No data could be imported. Expected format: time,pressure,thrust (thrust optional), one point per line.").ShowDialog(this);
            return;
        }

        // The names of all existing sets are passed to the naming dialog.
        List<string> existingNames = Enumerable.Range(1, Motor.TestDataCollectionCount)
            .Select(i => Motor.GetTestDataCollectionTableName(i)).ToList();
        string? name = await new TestDataNameWindow(suggestedName, existingNames).ShowDialog<string?>(this);
        // A cancelled or empty name drops the parsed table, and Motor is left unchanged.
        if (string.IsNullOrEmpty(name)) return;
        CommitImportedTestData(dtData, name, rowCount);
    }

    /// <summary>
    /// Reads the propellant boxes into a PropellantFieldValues. The checks run in a fixed order and
    /// stop at the first bad box, returning false with that box's message while values stays
    /// default.
    /// </summary>
    private bool TryReadPropellantFields(out PropellantFieldValues values, out string? error)
    {
        values = default;
        error = null;

        // The six main properties are required, and each must parse as a number of zero or more.
        if (!TryParseNonNegative(PropDensityBox.Text, out double density))
        {
            error = "Density must be a non-negative number.";
            return false;
        }
        if (!TryParseNonNegative(PropCStarBox.Text, out double cStar))
        {
            error = "C* must be a non-negative number.";
            return false;
        }
        if (!TryParseNonNegative(PropABox.Text, out double aCoefficient))
        {
            error = "a must be a non-negative number.";
            return false;
        }
        if (!TryParseNonNegative(PropNBox.Text, out double nCoefficient))
        {
            error = "n must be a non-negative number.";
            return false;
        }
        if (!TryParseNonNegative(PropSpecHeatBox.Text, out double specHeat))
        {
            error = "Specific heat ratio must be a non-negative number.";
            return false;
        }
        if (!TryParseNonNegative(PropMolarMassBox.Text, out double molarMass))
        {
            error = "Molar mass must be a non-negative number.";
            return false;
        }

        // Blank = no override.
        if (!TryParseNullableNonNegative(PropErosiveBetaBox.Text, out double? erosiveBeta))
        {
            error = "Beta override must be blank or a non-negative number.";
            return false;
        }
        if (!TryParseNullableNonNegative(PropErosiveViscosityBox.Text, out double? erosiveViscosity))
        {
            error = "Viscosity override must be blank or a non-negative number.";
            return false;
        }
        if (!TryParseNullableNonNegative(PropErosivePrandtlBox.Text, out double? erosivePrandtl))
        {
            error = "Prandtl override must be blank or a non-negative number.";
            return false;
        }
        if (!TryParseNullableNonNegative(PropErosiveSurfaceTempBox.Text, out double? erosiveSurfaceTemp))
        {
            error = "Surface temp override must be blank or a non-negative number.";
            return false;
        }
        if (!TryParseNullableNonNegative(PropErosiveSolidSpecificHeatBox.Text, out double? erosiveSolidSpecificHeat))
        {
            error = "Solid specific heat override must be blank or a non-negative number.";
            return false;
        }
        if (!TryParseNullableNonNegative(PropErosiveCombustionTempBox.Text, out double? erosiveCombustionTemp))
        {
            error = "Combustion temp override must be blank or a non-negative number.";
            return false;
        }
        if (!TryParseNullableNonNegative(PropErosiveRoughnessBox.Text, out double? erosiveRoughness))
        {
            error = "Surface roughness override must be blank or a non-negative number.";
            return false;
        }

        values = new PropellantFieldValues
        {
            Density = density,
            CStar = cStar,
            BurnRateCoefficient = aCoefficient,
            PressureExponent = nCoefficient,
            SpecHeat = specHeat,
            MolarMass = molarMass,
            ErosiveBetaOverride = erosiveBeta,
            ErosiveViscosityOverride = erosiveViscosity,
            ErosivePrandtlOverride = erosivePrandtl,
            ErosiveSurfaceTempOverride = erosiveSurfaceTemp,
            ErosiveSolidSpecificHeatOverride = erosiveSolidSpecificHeat,
            ErosiveCombustionTempOverride = erosiveCombustionTemp,
            ErosiveRoughnessOverride = erosiveRoughness,
            Notes = PropNotesBox.Text ?? ""
        };
        return true;
    }

    /// <summary>
    /// Null, blank or non-numeric text fails. Negative values fail too, and so does "NaN", because
    /// NaN &gt;= 0 is false.
    /// </summary>
    private static bool TryParseNonNegative(string? text, out double value)
    {
        return double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value)
            && value >= 0;
    }

    /// <summary>Blank parses as no value; otherwise the text must be a non-negative number.</summary>
    private static bool TryParseNullableNonNegative(string? text, out double? value)
    {
        // Whitespace-only text counts as blank, so it succeeds with null before any parsing is
        // tried.
        if (string.IsNullOrWhiteSpace(text))
        {
            value = null;
            return true;
        }
        if (TryParseNonNegative(text, out double parsed))
        {
            value = parsed;
            return true;
        }
        // Example: "-1" is not blank and fails the non-negative check, so this returns false with
        // a null value.
        value = null;
        return false;
    }

    /// <summary>Safe accessor for the selected grain type. Defaults to 1.</summary>
    private int SelectedGrainType()
    {
        // The combo index is mapped through GrainTypeByIndex, so the order of the combo's entries
        // does not have to match the type codes.
        if (GrainTypeCombo.SelectedIndex < 0) return 1;
        return GrainTypeByIndex[GrainTypeCombo.SelectedIndex];
    }

    /// <summary>
    /// Returns the index of the first selected grain, or -1 if nothing is selected
    /// (including when only the phantom/add-grain row is selected).
    /// </summary>
    private int SelectedGrainIndex()
    {
        // A selection of anything other than a real grain row gives -1.
        return GrainGrid.SelectedItem is GrainRow row && !row.IsPhantom ? row.Index : -1;
    }

    /// <summary>
    /// Returns the row indices of every selected grain (phantom row excluded), sorted ascending,
    /// for multiselect operations (e.g. delete). Returns an empty list when nothing is selected.
    /// </summary>
    private List<int> SelectedGrainIndices()
    {
        // Cast requires every selected item to be a GrainRow. Sorting ascending gives a stable
        // order whatever order the rows were clicked in.
        return GrainGrid.SelectedItems.Cast<GrainRow>()
            .Where(r => !r.IsPhantom)
            .Select(r => r.Index)
            .OrderBy(i => i)
            .ToList();
    }

    /// <summary>
    /// Re-selects the grain rows whose indices are in <paramref name="indices"/> after a grid
    /// re-bind (sort, populate). Clears the selection first so the state is exact.
    /// </summary>
    private void RestoreGrainSelection(IReadOnlyCollection<int> indices)
    {
        GrainGrid.SelectedItems.Clear();
        // Only non-phantom rows whose Index is listed get selected again; listed indices with no
        // matching row are ignored.
        foreach (GrainRow row in _grainRows)
        {
            if (!row.IsPhantom && indices.Contains(row.Index))
                GrainGrid.SelectedItems.Add(row);
        }
    }

    /// <summary>
    /// The phantom add-grain row is left unselected, so operations on the selection never see it.
    /// </summary>
    private void OnSelectAllGrainsClicked(object? sender, RoutedEventArgs e)
    {
        // Select every real (non-phantom) grain row
        GrainGrid.SelectedItems.Clear();
        foreach (GrainRow row in _grainRows)
        {
            if (!row.IsPhantom) GrainGrid.SelectedItems.Add(row);
        }
    }

    private void OnGrainTypeChanged(object? sender, SelectionChangedEventArgs e)
    {
        UpdateGrainFieldVisibility();
    }

    /// <summary>
    /// Shows or hides each grain field for the selected type, relabels the fields with the current
    /// length unit, sets type-specific tooltips, and then re-packs the grid.
    /// </summary>
    private void UpdateGrainFieldVisibility()
    {
        if (CoreLabel is null) return; // UI not fully built yet

        int type = SelectedGrainType();
        // Every length label ends in this unit, e.g. "(mm):" when _metricUnits is set and "(in):"
        // otherwise.
        string linUnit = _metricUnits ? "mm" : "in";

        bool coreUsed = CoreUsed(type);
        CoreLabel.IsVisible = coreUsed;
        CoreBox.IsVisible = coreUsed;
        CoreLabel.Text = GrainFieldLabels.Core(type) + " (" + linUnit + "):";

        // The offset field also shows for the tapered core type, even where OffsetUsed alone would
        // hide it.
        bool offsetUsed = OffsetUsed(type) || type == GrainType.TaperedCore;
        OffsetLabel.IsVisible = offsetUsed;
        OffsetBox.IsVisible = offsetUsed;
        OffsetLabel.Text = GrainFieldLabels.Offset(type) + " (" + linUnit + "):";

        bool finUsed = type is 7 or 12 or 10;
        FinLengthLabel.IsVisible = finUsed;
        FinLengthLabel.Text = GrainFieldLabels.FinLength(type) + " (" + linUnit + "):";
        FinLengthBox.IsVisible = finUsed;

        bool pointsUsed = PointsUsed(type);
        PointsLabel.IsVisible = pointsUsed;
        PointsBox.IsVisible = pointsUsed;
        PointsLabel.Text = GrainFieldLabels.Points(type) + ":";

        // Per-end core geometry and tapered fins apply to type 12 only.
        bool te = type == GrainType.TaperedFinocyl;
        // These eight controls show or hide together. Their labels are still rewritten below when
        // hidden, so the text is already current if they appear later.
        foreach (Control c in new Control[] { CoreAftLabel, CoreAftBox, CoreLenLabel, CoreLenBox, FinWFwdLabel, FinWFwdBox, FinWAftLabel, FinWAftBox })
            c.IsVisible = te;
        CoreAftLabel.Text = GrainFieldLabels.CoreAft(type) + " (" + linUnit + "):";
        CoreLenLabel.Text = GrainFieldLabels.CoreLen(type) + " (" + linUnit + "):";
        FinWFwdLabel.Text = GrainFieldLabels.FinWFwd(type) + " (" + linUnit + "):";
        FinWAftLabel.Text = GrainFieldLabels.FinWAft(type) + " (" + linUnit + "):";

        // A null tip clears the tooltip, so these hints only exist while the tapered finocyl
        // fields are shown.
        ToolTip.SetTip(CoreLenBox, te ? "How deep the bore runs, measured back from the aft (mouth) end. Blank or 0 means a core through the whole grain; anything shorter is a blind bore, which forces the head end inhibited." : null);
        ToolTip.SetTip(FinWFwdBox, te
            ? "Distance from the grain's AXIS out to the fin tip at the forward end of the fin run - not the reach past the core wall. Blank or 0 means the same as the aft width, i.e. an untapered fin."
            : null);
        ToolTip.SetTip(FinWAftBox, te
            ? "Distance from the grain's AXIS out to the fin tip at the aft (mouth) face. Blank or 0 means the same as the forward width. A fin that dies out is a width equal to the core radius there, not a zero."
            : null);
        ToolTip.SetTip(FinLengthBox, te
            ? "How far the fins run forward from the aft (mouth) face. Blank or 0 means fins the full depth of the core."
            : null);

        bool endsUsed = type != GrainType.Revolved;   // a revolved profile has no end-inhibit setting
        EndsInhibitedLabel.IsVisible = endsUsed;
        EndsInhibitedBox.IsVisible = endsUsed;
        // The end-inhibit tooltip is set only for the tapered core type and cleared for every
        // other type.
        ToolTip.SetTip(EndsInhibitedBox, type == GrainType.TaperedCore
            ? "1 = the head (non-cored) end is inhibited - the normal case for this grain, and the aft face with the core mouth still burns. 2 = both inhibited, leaving only the core. 0 (both faces burn) applies only to a core that runs the whole length: where the core stops short, the plug of propellant forward of its tip sits against the forward closure and is always inhibited, so 0 reads back as 1."
            : null);

        // Custom shape / profile + import buttons
        bool isCustomShape = type == GrainType.Custom;
        bool isRevolved = type == GrainType.Revolved;
        ShapeLabel.IsVisible = isCustomShape || isRevolved;
        ShapePanel.IsVisible = isCustomShape || isRevolved;
        ShapeLabel.Text = isRevolved ? "Profile:" : "Shape:";
        // Revolved (type 13) has no 2D editor: its shape comes from the imported profile.
        EditShapeButton.IsVisible = isCustomShape;
        ImportDxfButton.IsVisible = isCustomShape;
        ImportSvgButton.IsVisible = isCustomShape;
        ImportImageButton.IsVisible = isCustomShape;
        ImportProfileButton.IsVisible = isRevolved;
        // The view button also needs a loaded profile, not just the revolved type.
        ViewProfileButton.IsVisible = isRevolved && _editorRevolvedProfile is not null;

        // Revolved (type 13): the length + diameter boxes stay enabled and scale the profile.
        GrainLengthBox.IsEnabled = true;
        GrainDiameterBox.IsEnabled = true;
        ToolTip.SetTip(GrainLengthBox, isRevolved ? RevolvedScalesProfileTip : null);
        ToolTip.SetTip(GrainDiameterBox, isRevolved ? RevolvedScalesProfileTip : null);

        // Layout runs last because LayOutGrainFields skips fields whose label is hidden, so it
        // depends on the visibility set above.
        LayOutGrainFields(type);
    }

    /// <summary>
    /// Packs the visible grain parameters into <see cref="GrainFieldsGrid"/>, grouping them into
    /// rows by grain type. Hidden ones take no space. Called whenever visibility changes.
    /// </summary>
    private void LayOutGrainFields(int type)
    {
        (Control label, Control box) Pair(Control label, Control box) => (label, box);
        var length = Pair(GrainLengthLabel, GrainLengthBox);
        var diameter = Pair(GrainDiameterLabel, GrainDiameterBox);
        var core = Pair(CoreLabel, CoreBox);
        var offset = Pair(OffsetLabel, OffsetBox);
        var finLength = Pair(FinLengthLabel, FinLengthBox);
        var points = Pair(PointsLabel, PointsBox);
        var coreAft = Pair(CoreAftLabel, CoreAftBox);
        var coreLen = Pair(CoreLenLabel, CoreLenBox);
        var finWFwd = Pair(FinWFwdLabel, FinWFwdBox);
        var finWAft = Pair(FinWAftLabel, FinWAftBox);

        // Each type lists rows of label and box pairs; types not named here share the default
        // layout.
        var rows = type switch
        {
            GrainType.Star => new[] { new[] { length, diameter }, new[] { points, core, offset } },
            GrainType.Finocyl => new[] { new[] { length, diameter }, new[] { core }, new[] { points, finLength, offset } },
            GrainType.TaperedCore => new[] { new[] { length, diameter }, new[] { core, finLength, offset } },
            GrainType.TaperedFinocyl => new[] { new[] { length, diameter }, new[] { core, coreAft, coreLen }, new[] { points, offset, finLength }, new[] { finWFwd, finWAft } },
            _ => new[] { new[] { length, diameter }, new[] { core, offset } }
        };
        // Placement starts at grid row 1, and each visible pair takes two columns: label, then
        // box.
        int row = 1;
        foreach (var rowPairs in rows)
        {
            int column = 0;
            foreach ((Control label, Control box) in rowPairs)
            {
                // Only the label's visibility is checked; a hidden field leaves no gap in its row.
                if (!label.IsVisible) continue;
                Grid.SetRow(label, row);
                Grid.SetColumn(label, column);
                // Labels after the first in a row get an 8-unit left margin to separate them from
                // the box before. Example: for Star, row 1 puts length in columns 0 and 1 and
                // diameter in 2 and 3.
                label.Margin = column == 0 ? new Thickness(0, 3) : new Thickness(8, 3, 0, 3);
                Grid.SetRow(box, row);
                Grid.SetColumn(box, column + 1);
                column += 2;
            }
            // A row whose pairs are all hidden does not use a grid row, so the rows after it move
            // up.
            if (column > 0) row++;
        }
        // The shape row goes straight after the last used row, and Auto rows are added until the
        // grid has that many.
        int shapeRow = row;
        while (GrainFieldsGrid.RowDefinitions.Count <= shapeRow)
            GrainFieldsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        Grid.SetRow(ShapeLabel, shapeRow);
        Grid.SetRow(ShapePanel, shapeRow);
    }

    /// <summary>
    /// Fills the length/diameter/offset boxes from a profile's spine.
    /// </summary>
    private void SetRevolvedDimensionBoxes(MeridionalOutline profile)
    {
        // The diameter box gets twice the profile's Radius, and the offset box gets its MinRadius.
        GrainLengthBox.Text = FmtGrainLinear(profile.Length);
        GrainDiameterBox.Text = FmtGrainLinear(profile.Radius * 2);
        OffsetBox.Text = FmtGrainLinear(profile.MinRadius);   // the bore offset field
    }

    /// <summary>
    /// Writes a one-line summary of the editor's shape: profile point count and size for type 13,
    /// or contour and void counts for a custom shape.
    /// </summary>
    private void UpdateShapeSummary()
    {
        if (ShapeSummary is null) return; // UI not fully built yet
        // View button visibility is reapplied here, so a change to _editorRevolvedProfile shows
        // even when the grain type has not changed.
        if (ViewProfileButton is not null)
            ViewProfileButton.IsVisible = SelectedGrainType() == 13 && _editorRevolvedProfile is not null;
        if (SelectedGrainType() == 13)
        {
            ShapeSummary.Text = _editorRevolvedProfile is null
                ? "none - import a DXF half-section"
                : string.Format(CultureInfo.InvariantCulture,
                    "{0} points, {1} long, {2} across",
                    _editorRevolvedProfile.Z.Length,
                    FmtLinear(_editorRevolvedProfile.Length),
                    FmtLinear(_editorRevolvedProfile.Radius * 2));
            return;
        }
        if (_editorCustomShape is null)
        {
            ShapeSummary.Text = "none - import a DXF";
            return;
        }
        // Voids are counted so the summary can report them apart from the total contour count.
        int voids = 0;
        foreach (ShapeContour c in _editorCustomShape.Contours)
            if (c.Role == ContourRole.Void) voids++;
        // Example: three contours with one void read "3 contours (1 void), fits …". The tail gives
        // the feature count when a design exists, and "imported" otherwise.
        ShapeSummary.Text = string.Format(CultureInfo.InvariantCulture,
            "{0} contour{1} ({2} void{3}), fits {4}{5}",
            _editorCustomShape.Contours.Length,
            _editorCustomShape.Contours.Length == 1 ? "" : "s",
            voids,
            voids == 1 ? "" : "s",
            FmtLinear(_editorCustomShape.MaxRadius() * 2),
            _editorShapeDesign is { } d ? " · " + d.Features.Count + " features" : " · imported");
    }
}
