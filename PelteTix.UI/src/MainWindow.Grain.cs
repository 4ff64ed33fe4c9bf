using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using PelteTix.Core;
using SkiaSharp;
using PelteTix.UI.Diagnostics;
using PelteTix.UI.Dialogs;
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Threading;
using PelteTix.UI.Session;

namespace PelteTix.UI;

public partial class MainWindow
{
    // ===============================================================
    // Grid edit handling: a finished cell/row edit on the grid syncs
    // that one row into its Grain object immediately (no timers) and
    // re-reads the row so derived columns update.
    // ===============================================================

    /// <summary>Cell/row edit finished on the grid: commit the edited
    /// row into its grain, naming the edited column by its Tag.</summary>
    private void OnGrainGridCellEditEnded(object sender, DataGridCellEditEndedEventArgs e)
    {
        // Both flags are cleared on commit and on cancel alike, so a cancelled edit never leaves
        // the grid marked as editing or seeded.
        _grainCellEditing = false;
        _grainCellEditSeeded = false;
        if (e.EditAction != DataGridEditAction.Commit) return;
        // A null row maps to -1 and the range check below drops it along with stale indices.
        int idx = e.Row?.Index ?? -1;
        if (idx < 0 || idx >= _grainRows.Count) return;
        // The committed cell's bound-column Tag is reliable; header text
        // is not (it can shift with DisplayIndex/order). Used to suppress
        // warnings about a column that isn't meaningful for the geometry.
        CommitGrainRow(_grainRows[idx], e.Column?.Tag as string);
    }

    /// <summary>Writes one grid row into its Grain and runs the
    /// follow-through.</summary>
    private void CommitGrainRow(GrainRow row, string? editedField)
    {
        // Phantom rows are skipped before any grain lookup.
        if (row == null || row.IsPhantom) return;
        // Programmatic cell-text changes raise their own edit/selection
        // noise: ignore it while row events are suppressed, or it would
        // ping-pong with the sync below.
        if (_suppressGrainRowEvents) return;
        // If the row's grain no longer exists, the edit is dropped with no status or log.
        var g = GrainAt(row.Index);
        if (g == null) return;
        try
        {
            // A value typed into a column that means nothing for this
            // grain type would do nothing: warn, discard it and re-render
            // the row instead of silently applying a no-op.
            string? editWarning = UnusedCellWarning(row, editedField);
            // A warning returns before anything is written, so neither dirty flag is set and the
            // recalc never runs.
            if (editWarning != null)
            {
                StatusText.Text = editWarning;
                Dispatcher.UIThread.Post(() =>
                {
                    RenderGrainRow(row, GrainAt(row.Index));
                });
                return;
            }
            WriteRowIntoGrain(row, g);
            Motor.DataDirty = true;
            _isDirty = true;
            StatusText.Text = $"Grain #{row.Index} updated";
            ActivityLog.Log("Grain", $"Grid edit #{row.Index} {editedField}: {SafeGrainTypeText(g)} " +
                $"L={Fmt(g.Length)} D={Fmt(g.Diameter)} core={Fmt(SafeCoreDiameter(g))} inhib={g.EndsInhibited}");

            // DEFER the re-render/recalc: this edit-ended handler runs
            // INSIDE the DataGrid's cell-edit-ended commit, so the row is
            // only refreshed once the grid has finished that commit.
            Dispatcher.UIThread.Post(() =>
            {
                FinishGrainRowCommit(row);
            });
        }
        catch (Exception ex)
        {
            StatusText.Text = "Grain edit error: " + ex.Message;
            ActivityLog.LogException("Grain grid edit", ex);
        }
    }

    /// <summary>
    /// Deferred half of <see cref="CommitGrainRow"/>: runs on the UI
    /// queue AFTER the grid's own commit, where it is safe to re-render
    /// the row, refresh headers/geometry-error state, update the editor
    /// for the selected row and start the recalc.
    /// </summary>
    private async void FinishGrainRowCommit(GrainRow row)
    {
        try
        {
            // Looked up again because the grain list can change between the Post and this run; a
            // vanished grain ends the commit quietly.
            var g = GrainAt(row.Index);
            if (g == null) return;
            RenderGrainRow(row, g);
            UpdateGrainGridHeaders();
            ReportGeometryError(row);
            UpdateAxialView();
            // Only the selected row drives the editor, erosion reset and cross-section; edits to
            // other rows touch just their own row and the shared views.
            if (ReferenceEquals(GrainGrid.SelectedItem, row))
            {
                WriteGrainIntoEditor(g);
                ResetErosion();
                UpdateCrossSection(g);
            }
            // Awaited inside the try because this is async void: an exception that escaped here
            // would not reach any caller.
            await TriggerAutoSimulateAsync(false);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Grain edit error: " + ex.Message;
            ActivityLog.LogException("Grain grid edit (post-commit)", ex);
        }
    }

    /// <summary>Applies the numeric/propellant cells of a grid row to the
    /// grain object, per this grain's type (core meaning etc.).</summary>
    private void WriteRowIntoGrain(GrainRow row, Grain g)
    {
        // Parse relative to the CURRENT values, so a blank cell keeps the
        // grain's value instead of writing 0 straight back into it.
        double curCore = CoreCellValue(g);
        double curOffset = g.GrainType == GrainType.Star ? g.StarMinorWidth : SafeOffset(g);
        double curDiameter = g.Diameter;
        // An unrecognised type name keeps the grain's current type.
        int newType = GrainTypeFromName(row.Type, g.GrainType);

        // Type first, so the geometry lands on the type that will render
        // it; the current values were read above, before the switch.
        g.GrainType = newType;

        g.Length = ParseLinear(row.Length, g.Length);
        // PointSource (13) skips these two: its Diameter is written in the switch below and
        // EndsInhibited is left as it was.
        if (newType != 13) g.Diameter = ParseLinear(row.Diameter, g.Diameter);
        if (newType != 13) g.EndsInhibited = ParseInt(row.Inhibited, g.EndsInhibited);

        // Core and Offset fall back to the values read before the type change, so a blank cell
        // keeps the old geometry.
        double core = ParseLinear(row.Core, curCore);
        double offset = ParseLinear(row.Offset, curOffset);
        switch (newType)
        {
            case 1: case 8:          // End/Side Burn
                g.CoreDiameter = core;
                break;
            // Disk keeps the Core column's value in Offset, and its Offset column is ignored.
            case 2: g.Offset = core; break;     // Disk
            case 3: case 5: case 6:  // Cylindrical variants
                g.CoreDiameter = core; g.Offset = offset;
                break;
            case 4:                  // Moon
                // Moon reuses the columns: Core becomes the major width and Offset the minor
                // width.
                g.StarMajorWidth = core;
                g.StarMinorWidth = offset;
                g.StarPoints = (short)ParseInt(row.Points, g.StarPoints);
                break;
            case 7:                  // Star
                g.CoreDiameter = core; g.Offset = offset;
                g.FinLength = ParseLinear(row.FinLength, g.FinLength);
                g.StarPoints = (short)ParseInt(row.Points, g.StarPoints);
                break;
            case 10:                 // BATESTaperEnds
                g.CoreDiameter = core;
                g.CoreLength = ParseLinear(row.CoreLen, g.CoreLength);
                g.CoreTipDiameter = ParseLinear(row.CoreAft, g.CoreTipDiameter);
                break;
            case 12:                 // StarTaperEnds
                g.CoreDiameter = core; g.Offset = offset;
                g.FinAxialLength = ParseLinear(row.FinLength, g.FinAxialLength);
                g.StarPoints = (short)ParseInt(row.Points, g.StarPoints);
                g.CoreDiameterAft = ParseLinear(row.CoreAft, g.CoreDiameterAft);
                g.CoreLength = ParseLinear(row.CoreLen, g.CoreLength);
                g.FinWidthFwd = ParseLinear(row.FinWFwd, g.FinWidthFwd);
                g.FinWidthAft = ParseLinear(row.FinWAft, g.FinWidthAft);
                break;
            case 13:                 // PointSource: Offset/Diameter are the
                                     // only meaningful columns.
                g.Offset = offset;
                g.Diameter = ParseLinear(row.Diameter, g.Diameter);
                break;
            case 11:                 // Custom shape: resize the profile
                // curDiameter was captured before Diameter was overwritten above, so this rescales
                // from the old size to the new one, e.g. 50 to 75. A zero old diameter skips the
                // rescale.
                if (curDiameter > 0)
                    g.RescaleCustomShape(curDiameter, g.Diameter);
                break;
        }
        // A blank or unchanged propellant cell keeps the grain's propellant.
        if (!string.IsNullOrEmpty(row.Propellant) && row.Propellant != g.Propellant)
        {
            string previous = g.Propellant;
            // The setter can refuse a propellant; the message goes to the status line and the
            // previous one is put back. When there was none before, nothing is restored, and a
            // refused restore is ignored.
            try { g.Propellant = row.Propellant; }
            catch (InvalidOperationException ex)
            {
                StatusText.Text = ex.Message;
                if (!string.IsNullOrEmpty(previous))
                {
                    try { g.Propellant = previous; }
                    catch (InvalidOperationException) { }
                }
            }
        }
    }

    /// <summary>Status-line warning when the edited column means nothing
    /// for the row's grain type and holds a value; null otherwise.</summary>
    private string? UnusedCellWarning(GrainRow row, string? editedField)
    {
        // An unrecognised type name is checked as type 1.
        int type = GrainTypeFromName(row.Type, 1);
        string typeName = row.Type;
        // Only the column just edited is checked, and an empty cell never warns, so clearing a
        // stray value is always accepted.
        if (editedField == "Core" && !CoreUsed(type) && !string.IsNullOrEmpty(row.Core))
            return typeName + " grains don't use the Core column - their geometry is the shape itself";
        if (editedField == "Offset" && !OffsetUsed(type) && !string.IsNullOrEmpty(row.Offset))
            return typeName + " grains don't use the Offset column - value discarded";
        // Fin length belongs only to Star (7) and StarTaperEnds (12).
        if (editedField == "FinLength" && type != GrainType.Finocyl && type != GrainType.TaperedFinocyl && !string.IsNullOrEmpty(row.FinLength))
            return typeName + " grains don't use the Fin len column - value discarded";
        if (editedField == "Points" && !PointsUsed(type) && !string.IsNullOrEmpty(row.Points))
            return typeName + " grains don't use the Points column - value discarded";
        if (editedField == "CoreAft" && !CoreTaperUsed(type) && !string.IsNullOrEmpty(row.CoreAft))
            return typeName + " grains don't use the Aft core dia column - value discarded";
        if (editedField == "CoreLen" && !CoreTaperUsed(type) && !string.IsNullOrEmpty(row.CoreLen))
            return typeName + " grains don't use the Core length column - value discarded";
        if (editedField == "FinWFwd" && !AftTaperUsed(type) && !string.IsNullOrEmpty(row.FinWFwd))
            return typeName + " grains don't use the Fwd fin width column - value discarded";
        if (editedField == "FinWAft" && !AftTaperUsed(type) && !string.IsNullOrEmpty(row.FinWAft))
            return typeName + " grains don't use the Aft fin width column - value discarded";
        return null;
    }

    private async System.Threading.Tasks.Task AddGrainAsync(int afterIndex)
    {
        try
        {
            // Grain indices start at 1, so afterIndex below 1 copies the last grain (index
            // GrainCount) and leaves the copy at the end.
            bool atTop = afterIndex < 1;
            int srcIndex = atTop ? Motor.GrainCount : afterIndex;   // copy source
            // With no grains, there is no source and the fields below seed the new grain.
            Grain? src = GrainAt(srcIndex);
            var g = new Grain();
            if (src != null)
            {
                CopyGrain(src, g);
            }
            else
            {
                // Empty motor: start from the editor fields, then
                // propellant falls back through SetGrainPropellant and
                // the first propellant choice - a fresh grain needs a
                // propellant to be simulated.
                ReadGeometryIntoGrain(g);
                SetGrainPropellant(g);
                if (string.IsNullOrEmpty(g.Propellant) && _propellantChoices.Count > 0)
                {
                    // A refused first choice is ignored, leaving the grain without a propellant.
                    try { g.Propellant = _propellantChoices[0]; }
                    catch (InvalidOperationException) { }
                }
            }
            Motor.AddGrain(g);

            // The new grain was appended at the end: move it up to sit
            // right after the picked row. afterIndex below 1 leaves it at
            // the end as a copy of the last grain.
            for (int p = Motor.GrainCount; !atTop && p > afterIndex + 1; p--)
                Motor.GrainMoveUp(p);

            int newIndex = atTop ? Motor.GrainCount : afterIndex + 1;
            Motor.DataDirty = true;
            _isDirty = true;
            PopulateGrainGrid();
            RestoreGrainSelection(new[] { newIndex });
            StatusText.Text = src != null ? $"Grain #{newIndex} added (copy of #{srcIndex})"
                                          : $"Grain #{newIndex} added";
            ActivityLog.Log("Grain", $"Added #{newIndex} ({SafeGrainTypeText(g)})" +
                                      (src != null ? $" as a copy of #{srcIndex}" : " from the editor fields"));
            await TriggerAutoSimulateAsync(false);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Add grain error: " + ex.Message;
            ActivityLog.LogException("Add grain (grid)", ex);
        }
    }

    /// <summary>Copies shape + dimensions + propellant between grains -
    /// the everyday operation the grid exists for.</summary>
    private void CopyGrain(Grain src, Grain dst)
    {
        int t = src.GrainType;
        dst.GrainType = t;
        dst.Length = src.Length;
        dst.Diameter = src.Diameter;
        dst.EndsInhibited = src.EndsInhibited;
        switch (t)
        {
            case 1: case 8: dst.CoreDiameter = src.CoreDiameter; break;
            case 2: dst.Offset = src.Offset; break;
            case 3: case 5: case 6:
                dst.CoreDiameter = src.CoreDiameter; dst.Offset = src.Offset;
                break;
            case 4:
                dst.StarMajorWidth = src.StarMajorWidth;
                dst.StarMinorWidth = src.StarMinorWidth;
                dst.StarPoints = src.StarPoints;
                break;
            case 7:
                dst.CoreDiameter = src.CoreDiameter; dst.Offset = src.Offset;
                dst.FinLength = src.FinLength; dst.StarPoints = src.StarPoints;
                break;
            case 10:
                dst.CoreDiameter = src.CoreDiameter;
                dst.CoreLength = src.CoreLength;
                dst.CoreTipDiameter = src.CoreTipDiameter;
                break;
            case 12:
                dst.CoreDiameter = src.CoreDiameter; dst.Offset = src.Offset;
                dst.FinAxialLength = src.FinAxialLength; dst.StarPoints = src.StarPoints;
                dst.CoreDiameterAft = src.CoreDiameterAft;
                dst.CoreLength = src.CoreLength;
                dst.FinWidthFwd = src.FinWidthFwd;
                dst.FinWidthAft = src.FinWidthAft;
                break;
            case 11:
                // ShapeDesign goes through Clone, and a null design stays null.
                dst.CustomShape = src.CustomShape;
                dst.ShapeDesign = src.ShapeDesign?.Clone();
                break;
            case 13: dst.RevolvedProfile = src.RevolvedProfile; break;
        }
        // A blank source propellant is not copied. If the copy is refused, the message goes to the
        // status line and dst keeps its own propellant.
        if (!string.IsNullOrEmpty(src.Propellant))
        {
            try { dst.Propellant = src.Propellant; }
            catch (InvalidOperationException ex) { StatusText.Text = ex.Message; }
        }
    }

    private async System.Threading.Tasks.Task DeleteSelectedGrainsAsync()
    {
        try
        {
            var idxs = SelectedGrainIndices();
            if (idxs.Count == 0)
            {
                StatusText.Text = "Select a grain to delete";
                return;
            }
            if (idxs.Count > 1)
            {
                // Ctrl/Shift multi-selection -> one consolidated dialog
                // (the test seam bypasses it).
                bool ok = Environment.GetEnvironmentVariable("PELTETIX_UI_GRIDDELETE") == "1";
                if (!ok)
                    ok = await new ConfirmDialog("Delete Grains",
                        $"Delete {idxs.Count} selected grains (#{string.Join(", #", idxs)})?"
                        ).ShowDialog<bool>(this);
                if (!ok) return;
            }
            // Highest index first, so each removal leaves the indices still to be removed
            // unchanged. Deleting 2 and 4 removes 4 and then 2.
            foreach (int idx in idxs.OrderByDescending(i => i))
                Motor.RemoveGrain(idx);
            Motor.DataDirty = true;
            _isDirty = true;
            PopulateGrainGrid();
            if (GrainRowCount > 0)
                GrainGrid.SelectedIndex = Math.Min(idxs[0] - 1, GrainRowCount - 1);
            StatusText.Text = idxs.Count == 1 ? $"Grain #{idxs[0]} deleted"
                             : $"{idxs.Count} grains deleted";
            ActivityLog.Log("Grain", $"Deleted #{string.Join(",", idxs)}");
            await TriggerAutoSimulateAsync(false);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Grain delete error: " + ex.Message;
            ActivityLog.LogException("Grain delete", ex);
        }
    }

    // === GUI DRIVER (test seam only): `*grid-edit <i>:<Column>=<value>` ===
    private void ApplyScriptedGridEdit(string spec)
    {
        // "1:Length=44" -> row #1, column Length, value 44.
        int colon = spec.IndexOf(':');
        int eq = spec.IndexOf('=');
        // eq < colon also rejects a spec with no '=', since IndexOf then returns -1.
        if (colon < 0 || eq < colon) return;
        if (!int.TryParse(spec.Substring(0, colon), out int idx)) return;
        var row = _grainRows.FirstOrDefault(r => r.Index == idx);
        if (row == null) return;
        // The column name is trimmed but the value is not, so spaces after '=' reach the cell
        // text.
        string col = spec.Substring(colon + 1, eq - colon - 1).Trim();
        string val = spec.Substring(eq + 1);
        switch (col)
        {
            case "Length":     row.Length = val; break;
            case "Diameter":   row.Diameter = val; break;
            case "Core":       row.Core = val; break;
            case "Offset":     row.Offset = val; break;
            case "FinLength":  row.FinLength = val; break;
            case "Points":     row.Points = val; break;
            case "CoreAft":    row.CoreAft = val; break;
            case "CoreLen":    row.CoreLen = val; break;
            case "FinWFwd":    row.FinWFwd = val; break;
            case "FinWAft":    row.FinWAft = val; break;
            case "Inhibited":  row.Inhibited = val; return;
            case "Type":       row.Type = val; return;
            case "Propellant": row.Propellant = val; return;
            default: return;
        }
        CommitGrainRow(row, col);
    }

    private string DescribeCellPseudoClasses(GrainRow row) =>
        // All cells of a row, left to right, with their pseudo-classes.
        string.Join(" ", GrainGrid.GetVisualDescendants().OfType<DataGridCell>()
            .Where(c => ReferenceEquals(c.DataContext, row))
            .OrderBy(c => c.Bounds.X)
            .Select((c, i) => $"{i}:{string.Join("", c.Classes.Where(n => n.StartsWith(":")))}"));

    private static bool TryParseGesture(string gesture, out Key key, out KeyModifiers modifiers)
    {
        modifiers = KeyModifiers.None;
        var rest = gesture;
        // Modifiers are stripped in the order Alt, Shift, Ctrl. "Shift+Ctrl+A" parses, but
        // "Ctrl+Shift+A" leaves "Shift+A" and fails.
        foreach (string mod in new[] { "Alt", "Shift", "Ctrl" })
        {
            if (rest.StartsWith(mod + "+", StringComparison.OrdinalIgnoreCase))
            {
                modifiers |= mod switch
                {
                    "Alt" => KeyModifiers.Alt,
                    "Shift" => KeyModifiers.Shift,
                    _ => KeyModifiers.Control,
                };
                rest = rest.Substring(mod.Length + 1);
            }
        }
        // Whatever follows the modifiers must parse as a Key name, ignoring case.
        return Enum.TryParse(rest, ignoreCase: true, out key);
    }

    private static void RaiseTextInput(Interactive target, string text)
    {
        target.RaiseEvent(new TextInputEventArgs
        {
            RoutedEvent = InputElement.TextInputEvent,
            Text = text,
            Source = target,
        });
    }

    // === TEST SEAM helpers ===

    /// <summary>Raises a button's Click event by the button's name.</summary>
    private static void ClickByName(Window window, string name) =>
        window.FindControl<Button>(name)?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Saves one window to PNG via RenderTargetBitmap (test
    /// seam only).</summary>
    private static void SaveWindowPng(Window window, string path)
    {
        using var bitmap = new Avalonia.Media.Imaging.RenderTargetBitmap(
            new PixelSize((int)window.ClientSize.Width, (int)window.ClientSize.Height));
        bitmap.Render(window);
        using var stream = File.Create(path);
        bitmap.Save(stream);
    }

    // === ThermoIngredientsWindow driver (test seam only) ===
    /// <summary>Fills the thermo ingredients editor from a
    /// `name=amount,...` recipe and an optional chamber pressure.</summary>
    private static void FillThermoEditor(PelteTix.UI.Dialogs.ThermoIngredientsWindow editor,
        string recipe, string pressure)
    {
        var wanted = recipe.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        var container = editor.FindControl<StackPanel>("RowsPanel")!;
        // Existing rows are cleared first, so the editor ends up with exactly the recipe rows that
        // AddRowButton creates.
        container.Children.Clear();
        while (container.Children.OfType<DockPanel>().Count() < wanted.Count)
            ClickByName(editor, "AddRowButton");
        var cards = container.Children.OfType<DockPanel>().ToList();
        for (int i = 0; i < cards.Count; i++)
        {
            var nameBox = cards[i].Children.OfType<AutoCompleteBox>().FirstOrDefault();
            var amountBox = cards[i].Children.OfType<TextBox>().FirstOrDefault();
            if (nameBox == null || amountBox == null) continue;
            // Cards beyond the recipe are blanked rather than removed.
            if (i >= wanted.Count) { nameBox.Text = ""; amountBox.Text = ""; continue; }
            // The last '=' splits name from amount. An entry with no '=' after its first character
            // is used whole as the name, with a blank amount.
            int eq = wanted[i].LastIndexOf('=');
            string wantedName = eq > 0 ? wanted[i].Substring(0, eq).Trim() : wanted[i];
            // Snap to the list entry that matches ignoring case, so the
            // stored name equals the list entry; else keep the typed name.
            nameBox.Text = nameBox.ItemsSource?.Cast<string>()
                .FirstOrDefault(n => string.Equals(n, wantedName, StringComparison.CurrentCultureIgnoreCase))
                ?? wantedName;
            amountBox.Text = eq > 0 ? wanted[i].Substring(eq + 1).Trim() : "";
        }
        // A blank pressure leaves the editor's current chamber pressure as it is.
        if (!string.IsNullOrEmpty(pressure))
            editor.FindControl<TextBox>("ChamberPressureBox")!.Text = pressure;
    }

    /// <summary>Diagnostic dump of the thermo editor: its rows, pressure,
    /// error, preview results and products.</summary>
    private static string DescribeThermoEditor(PelteTix.UI.Dialogs.ThermoIngredientsWindow editor)
    {
        // A missing TextBlock reads as an empty string, so the dump never fails on absent
        // controls.
        string Text(string name) => editor.FindControl<TextBlock>(name)?.Text ?? "";
        var rows = editor.ReadRows()
            .Where(r => !Session.ThermoRecipe.IsBlank(r))
            .Select(r => r.Name + "=" + r.Amount);
        var products = (editor.FindControl<ItemsControl>("ProductsList")?.ItemsSource ?? Array.Empty<object>())
            .Cast<object>().Select(p => p?.ToString());
        var sb = new StringBuilder();
        sb.AppendLine("editor rows=[" + string.Join(", ", rows) + "] " +
                      "psi=" + editor.FindControl<TextBox>("ChamberPressureBox")?.Text + " " +
                      "stale=" + editor.FindControl<TextBlock>("StaleText")?.IsVisible + " " +
                      $"error='{Text("ErrorText")}'");
        sb.AppendLine("preview cstar=" + Text("ResultCStarText") + " isp=" + Text("ResultIspText") +
                      " throatIsp=" + Text("ResultThroatIspText") + " " +
                      "Tf=" + Text("ResultTempText") + " gamma=" + Text("ResultGammaText") + " " +
                      "molarMass=" + Text("ResultMolarMassText") + " density=" + Text("ResultDensityText"));
        sb.AppendLine("products=[" + string.Join(" | ", products) + "]");
        return sb.ToString();
    }

    /// <summary>The Thermo card's own trace: button state, the last
    /// decision-prompt answer, and the stored propellant's ingredient
    /// snapshot.</summary>
    private string DescribeThermo()
    {
        // Empty until the thermo editor has been read back or the prompt answered.
        if (_thermoEditorReadback == null && _thermoPromptAnsweredWith == null) return "";
        var sb = new StringBuilder();
        sb.AppendLine("buttonVisible=" + PropellantIngredientsButton.IsVisible + " " +
                      "buttonEnabled=" + PropellantIngredientsButton.IsEnabled);
        sb.Append(_thermoEditorReadback);
        sb.AppendLine("prompt=" + (_thermoPromptAnsweredWith ?? "(not asked)"));
        sb.AppendLine("target='" + _thermoTargetName + "' comboNowShows='" +
                      PropellantManageCombo.SelectedItem + "'");
        var stored = _thermoTargetName != null
            ? Session.AppSession.Propellants.FirstOrDefault(p => p.Name == _thermoTargetName) : null;
        if (stored != null)
            sb.AppendLine("stored '" + stored.Name + "' ingredients=[" +
                string.Join(", ", stored.Ingredients.Select(
                    i => $"{i.Name} {i.MassFraction * 100:0.####}%")) + "] " +
                $"generated={stored.HasGeneratedThermoValues} stale={stored.ThermoValuesAreStale} " +
                $"generatedUtc={stored.ThermoGeneratedUtc:o} dataVersion={stored.ThermoDataVersion}");
        return sb.ToString();
    }
}
