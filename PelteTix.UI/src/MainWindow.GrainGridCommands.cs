/*
 * Handles the grain spreadsheet and the motor nozzle and ambient fields of the main window, and
 * builds text dumps of propellant and grain state for diagnostics. Grain commands follow one
 * order: change the grains held by Motor, set both dirty flags, rebuild the grid with
 * PopulateGrainGrid, reselect, then call TriggerAutoSimulateAsync. Keyboard and context-menu
 * handlers work out which rows or cells a command targets before any grain changes. Field text is
 * parsed in the invariant culture and converted from display units to native inches, psi and feet,
 * with the Motor's current value used as the fallback. The throat picker menus write the throat
 * box and then hand off to OnMotorFieldChangedAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using PelteTix.Core;
using PelteTix.Thermo;
using PelteTix.UI.Diagnostics;
using PelteTix.UI.Session;
using Avalonia.Controls;

namespace PelteTix.UI;

public partial class MainWindow
{
    // ---------------- diagnostics ----------------
    //
    // Read-only dump of the in-memory propellant and grain state, for diagnostics.

    private string DescribePropellants()
    {
        // The first line records the state of the propellant-management controls, then one line
        // follows for each propellant in the session.
        var sb = new StringBuilder();
        sb.AppendLine(
            $"dialogAnsweredWith='{_propSaveAsDialogName}' selected='{PropellantManageCombo.SelectedItem}' " +
            $"editing={_propellantEditing} saveAsEnabled={PropellantSaveAsButton.IsEnabled} status='{StatusText.Text}'");
        // Sorting is ordinal and ignores case, so "apcp" comes before "Blue" and the dump order
        // does not depend on the order of the session list.
        foreach (var p in AppSession.Propellants.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
        {
            sb.AppendLine(
                $"'{p.Name}' density={Fmt(p.Density)} cstar={Fmt(p.CStar)} " +
                $"a={Fmt(p.GetBallisticA())} n={Fmt(p.GetBallisticN())} specHeat={Fmt(p.SpecificHeatRatio)} ispStar={Fmt(p.ISPStar)} " +
                $"molarMass={Fmt(p.MolarMass)} cstarUnits={p.UnitsCSTAR} pvps={p.PVPs.Count} notes='{p.Notes}'");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Lists the same grains three ways so they can be compared: as Motor holds them, as trace
    /// entries, and as the grid's row models.
    /// </summary>
    private string DescribeGrains()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"GrainCount={Motor.GrainCount} status='{StatusText.Text}'");
        sb.AppendLine($"propellantChoices=[{string.Join(", ", _propellantChoices)}]");
        // The Count > 0 guard keeps an empty row list from being read at index -1.
        sb.AppendLine($"rowCount={_grainRows.Count} grainRows={GrainRowCount} " +
                      $"lastRowIsPhantom={_grainRows.Count > 0 && _grainRows[_grainRows.Count - 1].IsPhantom} " +
                      $"phantomSelected={PhantomRowSelected} selectedGrain={SelectedGrainIndex()}");
        foreach (var trace in _gridTypeTrace)
            sb.AppendLine("trace: " + trace);
        // Motor grains are numbered from 1, so the loop runs from 1 to GrainCount inclusive.
        for (var i = 1; i <= Motor.GrainCount; i++)
        {
            var g = Motor.GetGrain(i);
            sb.AppendLine(
                $"#{i} type={SafeGrainTypeText(g)} L={Fmt(g.Length)} D={Fmt(g.Diameter)} " +
                $"core={Fmt(SafeCoreDiameter(g))} offset={Fmt(SafeOffset(g))} fin={Fmt(g.FinLength)} " +
                $"starMaj={Fmt(g.StarMajorWidth)} starMin={Fmt(g.StarMinorWidth)} pts={g.StarPoints} inhib={g.EndsInhibited} prop='{g.Propellant}'");
        }
        // Rows are listed by list position, because the phantom row has no grain Index of its own
        // to print.
        for (var i = 0; i < _grainRows.Count; i++)
        {
            var row = _grainRows[i];
            if (row.IsPhantom)
                sb.AppendLine($"row[{i}] PHANTOM indexText='{row.IndexText}'");
            else
                sb.AppendLine(
                    $"row#{row.Index} type='{row.Type}' L='{row.Length}' D='{row.Diameter}' core='{row.Core}' " +
                    $"offset='{row.Offset}' fin='{row.FinLength}' pts='{row.Points}' inhib='{row.Inhibited}' prop='{row.Propellant}'");
        }
        return sb.ToString();
    }

    // ---------------- grain spreadsheet (small EditableGrid) ----------------

    private async void OnGridInsertGrainClicked(object sender, RoutedEventArgs e)
        => await AddGrainAsync(SelectedGrainIndex());

    private async void OnGridDeleteGrainsClicked(object sender, RoutedEventArgs e)
        => await DeleteSelectedGrainsAsync();

    /// <summary>
    /// False when nothing is selected or when the selected item is not a GrainRow.
    /// </summary>
    private bool PhantomRowSelected => (GrainGrid.SelectedItem as GrainRow)?.IsPhantom ?? false;

    // A combo box only hands the arrow keys to the grid when it isn't dropped
    // down and Alt isn't held.
    private static bool ArrowsBelongToGrid(ComboBox combo, KeyEventArgs e)
    {
        // An open drop-down keeps the arrows so they move through its items.
        if (combo.IsDropDownOpen)
            return false;
        // Alt+arrows are left to bubble to the window handler.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Alt))
            return false;
        // Only the four arrow keys pass, so every other key makes this return false.
        return e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down;
    }

    // The editable ComboBox of one grain row's Type/Propellant cell, found in
    // the visual tree.
    private ComboBox? FindCellComboBox(GrainRow row, bool wantType)
        => GrainGrid.GetVisualDescendants().OfType<ComboBox>()
            .FirstOrDefault(c => ReferenceEquals(c.DataContext, row)
                                 && ReferenceEquals(c.ItemsSource, GrainTypeNames) == wantType);

    /// <summary>
    /// Works only in the Type or Propellant column of a real grain row. Any false result lets the
    /// caller keep handling the key.
    /// </summary>
    private bool TryOpenCurrentCellDropDown()
    {
        var tag = GrainGrid.CurrentColumn?.Tag as string;
        if (tag != "Type" && tag != "Propellant")
            return false;
        if (GrainGrid.SelectedItem is not GrainRow { IsPhantom: false } row)
            return false;
        // The Type combo is told apart from the Propellant combo by whether its ItemsSource is the
        // GrainTypeNames instance itself.
        var combo = FindCellComboBox(row, wantType: tag == "Type");
        if (combo is null)
            return false;
        // Focus comes first so the opened list receives the following arrow and Enter keys.
        combo.Focus();
        combo.IsDropDownOpen = true;
        return true;
    }

    // Steps the grain-row selection itself rather than moving GrainGrid.CurrentColumn.
    private void MoveGrainRowSelection(int delta)
    {
        if (_grainRows.Count == 0)
            return;
        // Clamp keeps the result inside the row list. With 5 rows and row 4 selected, Down gives
        // 5, which clamps to 4, so nothing changes. With no selection (-1), Up clamps to row 0.
        var target = Math.Clamp(GrainGrid.SelectedIndex + delta, 0, _grainRows.Count - 1);
        if (target != GrainGrid.SelectedIndex)
            GrainGrid.SelectedIndex = target;
    }

    /// <summary>
    /// The checks run in priority order: cell editing, typing sources, Delete and Insert, opening a
    /// drop-down, the phantom row, then arrow navigation. Each branch that acts returns at once.
    /// </summary>
    private async void OnGrainGridKeyDown(object? sender, KeyEventArgs e)
    {
        // Plain Enter while a cell is being edited commits the edit and is marked handled so it
        // goes no further.
        if (_grainCellEditing && e.Key == Key.Return && e.KeyModifiers == KeyModifiers.None)
        {
            e.Handled = true;
            GrainGrid.CommitEdit();
            return;
        }
        // While a cell is being edited, every other key belongs to the editor.
        if (_grainCellEditing)
            return;
        // Keys typed into a text box or drop-down item are left alone, so Delete or Space edits
        // the text rather than deleting or adding grains.
        if (e.Source is TextBox or ComboBoxItem)
            return;
        // Delete removes grains only when keyboard focus is inside the grid and no modifier is
        // held.
        if (GrainGrid.IsKeyboardFocusWithin && e.Key == Key.Delete && e.KeyModifiers == KeyModifiers.None)
        {
            await DeleteSelectedGrainsAsync();
            e.Handled = true;
            return;
        }
        if (GrainGrid.IsKeyboardFocusWithin && e.Key == Key.Insert && e.KeyModifiers == KeyModifiers.None)
        {
            // Insert passes the selected grain index to AddGrainAsync, whereas the phantom row
            // below passes 0.
            await AddGrainAsync(SelectedGrainIndex());
            e.Handled = true;
            return;
        }
        // F4 or Alt+Up/Down opens the current cell's drop-down. If none can be opened, the key
        // falls through to the later checks.
        if ((e.Key == Key.F4 || (e.Key is Key.Up or Key.Down && e.KeyModifiers.HasFlag(KeyModifiers.Alt)))
            && TryOpenCurrentCellDropDown())
        {
            e.Handled = true;
            return;
        }
        // Enter or Space on the phantom row adds a grain.
        if ((e.Key == Key.Return || e.Key == Key.Space) && PhantomRowSelected)
        {
            e.Handled = true;
            await AddGrainAsync(0);
            return;
        }
        // Everything below applies only to keys from a control bound to a grain row.
        if (e.Source is not Control { DataContext: GrainRow })
            return;
        // Any modifier key ends handling here, so modified arrows are not used for navigation.
        if (e.KeyModifiers != KeyModifiers.None)
            return;

        // Left or Right on a closed combo moves to the Type column and is always swallowed, so
        // horizontal arrows never leave the combo through the code below.
        if ((e.Key == Key.Left || e.Key == Key.Right) && e.Source is ComboBox { IsDropDownOpen: false })
        {
            // Select the current row's Type cell without opening it.
            if (GrainGrid.SelectedIndex >= 0 && GrainGrid.CurrentColumn.Tag is not "Type")
            {
                // Columns are matched by their Tag string, the same tags
                // TryOpenCurrentCellDropDown reads.
                foreach (var col in GrainGrid.Columns)
                {
                    if (col.Tag is "Type")
                    {
                        GrainGrid.CurrentColumn = col;
                        break;
                    }
                }
            }
            e.Handled = true;
            return;
        }
        // A source that is not a ComboBox is replaced by a dummy combo with IsDropDownOpen set to
        // true, which makes ArrowsBelongToGrid return false. So only arrows from a closed combo
        // reach the selection step.
        if (!ArrowsBelongToGrid(e.Source as ComboBox ?? new ComboBox { IsDropDownOpen = true }, e))
            return;

        // Left/Right from a closed combo were already swallowed above, and an open combo is
        // rejected by ArrowsBelongToGrid, so in practice only Up (-1) and Down (+1) get here.
        // Focus goes back to the grid, off the combo the arrow came from.
        GrainGrid.Focus();
        // Down gives +1 and Up gives -1.
        MoveGrainRowSelection(e.Key is Key.Down or Key.Right ? 1 : -1);
        e.Handled = true;
    }

    /// <summary>
    /// Finds the DataGridRow holding the clicked visual and maps it to a GrainRow with RowOf. A
    /// phantom row or a click outside any row leaves the selection unchanged.
    /// </summary>
    private void OnGrainGridContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        var rowVisual = (e.Source as Visual)?.GetVisualAncestors().OfType<DataGridRow>().FirstOrDefault();
        if (RowOf(rowVisual) is not { IsPhantom: false } target)
            return;
        // Keep the current selection when right-clicking a grain already in
        // it; otherwise anchor the selection to the clicked grain.
        if (GrainGrid.SelectedItems.Contains(target))
            return;
        // Clearing and then adding makes the clicked grain the only selection, so the context-menu
        // commands act on it.
        GrainGrid.SelectedItems.Clear();
        GrainGrid.SelectedItems.Add(target);
    }

    // ---------------- grain editor buttons ----------------

    // Plain Add Grain appends, independent of the current selection.
    private async void OnAddGrainClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            var g = new Grain();
            // Base new-grain fields on whatever the fields currently show.
            ReadGeometryIntoGrain(g);
            // The propellant is applied after the geometry, the same order ApplyGrainAsync uses.
            SetGrainPropellant(g);
            Motor.AddGrain(g);
            // Two flags are set: the static Motor.DataDirty and this window's _isDirty.
            PelteTix.Core.Motor.DataDirty = true; _isDirty = true;
            // PopulateGrainGrid rebuilds the rows, so the selection has to be set again after it.
            PopulateGrainGrid();
            // Selects the last grain row, which is the one just appended. The guard avoids setting
            // index -1 when there are no rows.
            if (GrainRowCount > 0)
                GrainGrid.SelectedIndex = GrainRowCount - 1;
            StatusText.Text = "Grain added";
            ActivityLog.Log("Grain", $"Added #{Motor.GrainCount} ({g.GrainTypeText})");

            // The simulation call sits inside the try, so its failures are also reported in the
            // status line and the activity log.
            await TriggerAutoSimulateAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Add grain error: " + ex.Message;
            ActivityLog.LogException("Add grain", ex);
        }
    }

    private async void OnRemoveGrainClicked(object? sender, RoutedEventArgs e) => await DeleteSelectedGrainsAsync();

    /// <summary>
    /// SelectedGrainIndex is 1-based and values below 1 mean no grain. If grain #3 (row 2) moves
    /// up, it becomes #2 at row 1, which is idx - 2. For #1, Max gives row 0.
    /// </summary>
    private async void OnGrainUpClicked(object? sender, RoutedEventArgs e)
    {
        var idx = SelectedGrainIndex();
        if (idx < 1) return;
        Motor.GrainMoveUp(idx);
        PelteTix.Core.Motor.DataDirty = true; _isDirty = true;
        PopulateGrainGrid();
        GrainGrid.SelectedIndex = Math.Max(0, idx - 2);

        await TriggerAutoSimulateAsync();
    }

    private async void OnGrainDownClicked(object? sender, RoutedEventArgs e)
    {
        // If grain #3 (row 2) moves down, it becomes #4 at row 3, which is idx. Min caps the
        // selection at the last row when the grain was already last.
        var idx = SelectedGrainIndex();
        if (idx < 1) return;
        Motor.GrainMoveDown(idx);
        PelteTix.Core.Motor.DataDirty = true; _isDirty = true;
        PopulateGrainGrid();
        GrainGrid.SelectedIndex = Math.Min(idx, Math.Max(0, GrainRowCount - 1));

        await TriggerAutoSimulateAsync();
    }

    // Apply writes the geometry/propellant fields onto the selected grain,
    // or onto every multi-selected grain at once.
    private async void OnApplyGrainClicked(object? sender, RoutedEventArgs e) => await ApplyGrainAsync();

    /// <summary>
    /// Applies the current field values to each selected grain, by 1-based index, then refreshes
    /// the grid, the selection, the propellant combo and the cross-section.
    /// </summary>
    private async Task ApplyGrainAsync()
    {
        var idxs = SelectedGrainIndices();
        if (idxs.Count == 0) { StatusText.Text = "Select a grain to apply changes to"; return; }
        try
        {
            Grain? firstGrain = null;
            foreach (var idx in idxs)
            {
                var g = Motor.GetGrain(idx);
                // An index with no grain is skipped rather than treated as an error.
                if (g == null) continue;
                ReadGeometryIntoGrain(g);
                SetGrainPropellant(g);
                // The ??= keeps the first grain that was actually changed; it drives the
                // propellant combo, the cross-section and the log text.
                firstGrain ??= g;
            }
            PelteTix.Core.Motor.DataDirty = true; _isDirty = true;
            PopulateGrainGrid();
            // Reselects the same grain indices on the rebuilt rows.
            RestoreGrainSelection(idxs);
            // The propellant combo follows the first grain only when propellant editing is off and
            // the session knows that name, so the combo is never given a name it does not list.
            if (!_propellantEditing && firstGrain is not null &&
                !string.IsNullOrEmpty(firstGrain.Propellant) &&
                AppSession.Propellants.Any(p => p.Name == firstGrain.Propellant))
                PropellantManageCombo.SelectedItem = firstGrain.Propellant;
            ResetErosion();
            if (firstGrain is not null) UpdateCrossSection(firstGrain);
            StatusText.Text = idxs.Count == 1 ? "Grain updated" : $"Applied changes to {idxs.Count} grains";
            // Reports the first applied row that has a geometry error, or null when there is none.
            ReportGeometryError(_grainRows.FirstOrDefault(r => r.HasGeometryError && idxs.Contains(r.Index)));
            ActivityLog.Log("Grain", idxs.Count == 1
                ? $"Applied changes to #{idxs[0]} ({firstGrain?.GrainTypeText})"
                : $"Applied changes to {idxs.Count} grains (#{string.Join(",", idxs)})");

            await TriggerAutoSimulateAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Apply grain error: " + ex.Message;
            ActivityLog.LogException("Apply grain", ex);
        }
    }

    // ---------------- motor reader/writer ----------------

    private void WriteFieldsToMotor()
    {
        // Every parse falls back to the Motor's current value, so text that does not parse leaves
        // that property unchanged.
        Motor.NozzleDia = ParseLinear(ThroatDiaBox.Text, Motor.NozzleDia);
        Motor.NozzleExitDia = ParseLinear(ExitDiaBox.Text, Motor.NozzleExitDia);
        // The exit diameter is clamped to at least the throat. With a throat of 0.5 and an exit of
        // 0.4, the exit becomes 0.5 and its box is rewritten in the display unit.
        if (Motor.NozzleExitDia < Motor.NozzleDia)
        {
            Motor.NozzleExitDia = Motor.NozzleDia;
            ExitDiaBox.Text = Fmt(UnitConversions.ValueUnitCheck(Motor.NozzleExitDia, 1, LinearUnit));
        }
        // Efficiency is rounded and stored as a short.
        Motor.NozzleEfficiency = (short)Math.Round(ParseDouble(EfficiencyBox.Text, Motor.NozzleEfficiency));
        Motor.AmbientPressure = ParsePressure(AmbientPressureBox.Text, Motor.AmbientPressure);
        Motor.AmbientStartAltitudeFt = ParseAltitude(AmbientAltitudeBox.Text, Motor.AmbientStartAltitudeFt);
        Motor.AmbientEndAltitudeFt = ParseAltitude(AmbientEndAltitudeBox.Text, Motor.AmbientEndAltitudeFt);
        Motor.AmbientAltitudeRamp = AmbientClimbCheck.IsChecked ?? false;
        Motor.ThrustCoefGiven = ParseDouble(ThrustCoefBox.Text, Motor.ThrustCoefGiven);
        // Combo index 1 maps to method 2. Any other index, including -1, maps to method 1.
        Motor.ThrustMethod = (short)(ThrustMethodCombo.SelectedIndex == 1 ? 2 : 1);
        Motor.NozzleErosionRate = ParseLinear(NozzleErosionRateBox.Text, Motor.NozzleErosionRate);
        Motor.NozzleThroatLength = ParseLinear(NozzleThroatLengthBox.Text, Motor.NozzleThroatLength);
        Motor.NozzleConvergenceAngle = ParseDouble(NozzleConvergenceAngleBox.Text, Motor.NozzleConvergenceAngle);
        Motor.NozzleDivergenceAngle = ParseDouble(NozzleDivergenceAngleBox.Text, Motor.NozzleDivergenceAngle);
        // A null notes box is stored as an empty string.
        Motor.MotorNotes = MotorNotesBox.Text ?? string.Empty;
    }

    // Throat diameter picker in 1/64" steps, grouped in bands of 16, plus a
    // submenu of Loki nozzle sizes.
    private ContextMenu BuildThroatFractionMenu()
    {
        // from takes the values 1, 17, 33 and 49, giving four band submenus of sixteen entries,
        // such as 17/64" – 32/64".
        var bands = new ContextMenu();
        for (var from = 1; from <= 64; from += 16)
        {
            var to = from + 15;
            var band = new MenuItem { Header = $"{from}/64\" – {to}/64\"" };
            for (var f = from; f <= to; f++)
            {
                // A for-loop variable is shared by all iterations, so without this copy every
                // handler would see the final value, 65.
                var captured = f;
                // An example label is 8/64"  (0.1250).
                var mi = new MenuItem { Header = $"{f}/64\"  ({f / 64.0:0.0000})" };
                mi.Click += async (_, _) => await ApplyThroatFractionAsync(captured);
                band.Items.Add(mi);
            }
            bands.Items.Add(band);
        }
        bands.Items.Add(new Separator());
        bands.Items.Add(BuildLokiNozzleMenuItem());
        return bands;
    }

    private async Task ApplyThroatFractionAsync(int sixtyFourths)
    {
        // Reads the value in native inches, with the motor's throat as the fallback.
        var current = ParseLinear(ThroatDiaBox.Text, Motor.NozzleDia);
        var fraction = sixtyFourths / 64.0;
        // Sub-1" throats get the bare fraction; larger ones keep their
        // integer part and swap only the fraction.
        var newDia = current < 1 ? fraction : Math.Floor(current) + fraction;
        // Picking 16/64" with a current value of 1.3 gives 1.25, and with 0.3 gives 0.25. Picking
        // 64/64" on 1.5 gives 2.0.
        ThroatDiaBox.Text = FmtLinear(newDia);
        ActivityLog.Log("Nozzle", $"Throat dia set via 1/64\" picker: {sixtyFourths}/64\" -> {Fmt(newDia)} in");
        await OnMotorFieldChangedAsync();
    }

    // Loki nozzle numbers (throat = number/64") by motor; an entry with no
    // exit diameter changes only the throat.
    private Avalonia.Controls.MenuItem BuildLokiNozzleMenuItem()
    {
        // One submenu for each motor in LokiNozzleCatalog, each holding one entry per nozzle
        // number with an optional exit diameter.
        var root = new MenuItem { Header = "Loki Nozzle #'s" };
        foreach (var (motor, nozzles) in LokiNozzleCatalog)
        {
            var sub = new MenuItem { Header = motor };
            foreach (var (n, exit) in nozzles)
            {
                // Loop-capture discipline: the click handler gets its own copies.
                var (number, capturedExit) = (n, exit);
                // The exit diameter appears in the label only when the catalog gives one.
                var label = exit.HasValue
                    ? $"#{number}  ({number / 64.0:0.0000}\" throat / {exit.Value:0.000}\" exit)"
                    : $"#{number}  ({number / 64.0:0.0000}\" throat)";
                var mi = new MenuItem { Header = label };
                mi.Click += async (_, _) => await ApplyLokiNozzleAsync(number, capturedExit);
                sub.Items.Add(mi);
            }
            root.Items.Add(sub);
        }
        return root;
    }

    private async Task ApplyLokiNozzleAsync(int nozzleNumber, double? exitDia)
    {
        // The throat is the number over 64, so #24 gives 0.375 in.
        var throat = nozzleNumber / 64.0;
        ThroatDiaBox.Text = FmtLinear(throat);
        if (exitDia.HasValue)
        {
            // The catalog exit value is written as inches. Without one, the exit box keeps its
            // current text.
            ExitDiaBox.Text = FmtLinear(exitDia.Value);
            ActivityLog.Log("Nozzle", $"Throat/exit set via Loki nozzle #{nozzleNumber} -> throat {Fmt(throat)} in, exit {Fmt(exitDia.Value)} in");
        }
        else
        {
            ActivityLog.Log("Nozzle", $"Throat set via Loki nozzle #{nozzleNumber} -> throat {Fmt(throat)} in (no published Loki exit diameter for this motor size)");
        }
        await OnMotorFieldChangedAsync();
    }

    /// <summary>
    /// Unit id 1 is native inches, as the inline comment notes. Unparsable text returns the
    /// fallback unconverted, since it is already native.
    /// </summary>
    private double ParseLinear(string text, double nativeFallback)
        => double.TryParse(text, System.Globalization.NumberStyles.Any,
               System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? UnitConversions.ValueUnitCheck(v, LinearUnit, 1)   // display unit -> native inches
            : nativeFallback;

    /// <summary>
    /// Same pattern as ParseLinear, using unit id 5 (native psi).
    /// </summary>
    private double ParsePressure(string text, double nativeFallback)
        => double.TryParse(text, System.Globalization.NumberStyles.Any,
               System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? UnitConversions.ValueUnitCheck(v, PressureUnit, 5)   // display unit -> native psi
            : nativeFallback;

    // Unitless fields: invariant-culture text, the fallback when it does not parse.
    private static double ParseDouble(string? text, double fallback)
        => double.TryParse(text, System.Globalization.NumberStyles.Any,
               System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;

    /// <summary>
    /// Integer style only, so "2.5" returns the fallback.
    /// </summary>
    private static int ParseInt(string? text, int fallback)
        => int.TryParse(text, System.Globalization.NumberStyles.Integer,
               System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;

    // Altitude is shown in feet or metres and stored in feet.
    private string FmtAltitude(double nativeFeet)
        => (_metricUnits ? nativeFeet / 3.280839895 : nativeFeet)
            .ToString("0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Metric input is converted with feet per metre, so 1000 m is stored as about 3280.84 ft.
    /// </summary>
    private double ParseAltitude(string text, double nativeFallback)
    {
        if (!double.TryParse(text, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var v))
            return nativeFallback;
        return _metricUnits ? v * 3.280839895 : v;   // display unit -> native feet
    }

    // ---------------- hosted editor controls ----------------

    private async void OnAmbientAltitudeChanged(object? sender, RoutedEventArgs e)
    {
        // The guard keeps programmatic field fills from recalculating the pressure.
        if (_suppressFieldEvents) return;
        // NaN as the fallback marks unparsable text, which leaves the pressure box untouched.
        var altitudeFt = ParseAltitude(AmbientAltitudeBox.Text, double.NaN);
        if (double.IsNaN(altitudeFt)) return;
        // Auto-populate Ambient Pressure from the altitude, leaving it editable.
        var pressurePsi = Atmosphere.PressurePsiAtAltitudeFt(altitudeFt);
        // The psi result is converted into the display pressure unit before it is shown.
        AmbientPressureBox.Text = Fmt(UnitConversions.ValueUnitCheck(pressurePsi, 5, PressureUnit));
        await OnMotorFieldChangedAsync();
    }

    private async void OnAmbientClimbToggled(object? sender, RoutedEventArgs e)
    {
        // Suppressed during field fill (PopulateFieldsFromMotor sets the checkbox).
        if (_suppressFieldEvents) return;
        UpdateAmbientClimbVisibility();

        // When the climb is switched on and the end altitude is still zero,
        // start it from the start altitude.
        if (AmbientClimbCheck.IsChecked == true &&
            ParseAltitude(AmbientEndAltitudeBox.Text, 0) == 0)
        {
            // Both boxes use the same display unit, so the text is copied without conversion.
            AmbientEndAltitudeBox.Text = AmbientAltitudeBox.Text;
        }

        await OnMotorFieldChangedAsync();
    }

    // Label/field pairs of the motor nozzle card, with their grid indices.
    private (TextBlock, Control, TextBlock, Control, int, int)[] MotorNozzlePairs() => new (TextBlock, Control, TextBlock, Control, int, int)[]
    {
        (ThroatDiaLabel, ThroatDiaBox, ExitDiaLabel, ExitDiaBox, 0, 1),
        (AmbientLabel, AmbientPressureBox, AmbientAltitudeLabel, AmbientAltitudeBox, 3, 4),
        (NozzleErosionRateLabel, NozzleErosionRateBox, NozzleThroatLengthLabel, NozzleThroatLengthBox, 9, 10),
        (NozzleConvergenceAngleLabel, NozzleConvergenceAngleBox, NozzleDivergenceAngleLabel, NozzleDivergenceAngleBox, 11, 12),
    };
}
