/*
 * Runs the main window's propellant editor and its test-data tab. PopulatePropellantFields fills
 * the text boxes from a propellant, then refreshes the erosive "derived" labels and the burn-rate
 * plot, both of which read back from those same boxes. Editing is a mode held in
 * _propellantEditing and _propellantEditOriginalName. New and Edit set these fields and lock the
 * combo and the other buttons; Save, Save As and Cancel leave the mode through
 * ExitPropellantEditMode. Saves write the boxes into the propellant through WritePropellantFields
 * and persist the library with AppSession.SavePropellantDatabase. The test-data grid keeps a copy
 * of the selected DataTable in _testDataRows, and each committed cell edit is written back to the
 * table row by row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using Avalonia.Input;
using Avalonia.Threading;
using PelteTix.Core;
using PelteTix.UI.Session;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.Text.Json;
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.TickGenerators;

namespace PelteTix.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Passing null (New mode) clears the boxes: text fields become empty, numbers become 0 and
        /// the specific heat ratio becomes 1.25. Density and C* are held in lb/in³ and ft/s and
        /// shown in g/cc and m/s when metric is on. a and n are read with the -1 argument, the same
        /// one WritePropellantFields uses to write them back.
        /// </summary>
        private void PopulatePropellantFields(Propellant? p)
        {
            PropNameBox.Text = p?.Name ?? "";
            PropDensityBox.Text = Fmt(_metricUnits ? UnitConversions.ConvertLBcuIN_GCC(p?.Density ?? 0) : p?.Density ?? 0);
            PropCStarBox.Text = Fmt(_metricUnits ? UnitConversions.ConvertFTSEC_MSEC(p?.CStar ?? 0) : p?.CStar ?? 0);
            PropABox.Text = Fmt(p?.GetBallisticA(-1) ?? 0);
            PropNBox.Text = Fmt(p?.GetBallisticN(-1) ?? 0);
            PropSpecHeatBox.Text = Fmt(p?.SpecificHeatRatio ?? 1.25);
            PropMolarMassBox.Text = Fmt(p?.MolarMass ?? 0);
            // A null override becomes an empty box, and SetErosiveDerivedLabel reads an empty box
            // as "use the derived value".
            PropErosiveBetaBox.Text = FmtNullable(p?.ErosiveBetaOverride);
            PropErosiveViscosityBox.Text = FmtNullable(p?.ErosiveViscosityOverride);
            PropErosivePrandtlBox.Text = FmtNullable(p?.ErosivePrandtlOverride);
            PropErosiveSurfaceTempBox.Text = FmtNullable(p?.ErosiveSurfaceTempOverride);
            PropErosiveSolidSpecificHeatBox.Text = FmtNullable(p?.ErosiveSolidSpecificHeatOverride);
            PropErosiveCombustionTempBox.Text = FmtNullable(p?.ErosiveCombustionTempOverride);
            PropErosiveRoughnessBox.Text = FmtNullable(p?.ErosiveRoughnessOverride);
            PropNotesBox.Text = p?.Notes ?? "";
            // Must follow the box assignments, because it parses the a, n, C*, specific heat and
            // molar mass boxes that were just set.
            UpdateErosiveDerivedLabels();
            // Remembered so UpdateBurnRatePlot can use this propellant's pressure bands; in New
            // mode it is null, so the plot falls back to the typed a and n.
            _burnRatePlotPropellant = p;
            UpdateBurnRatePlot();
        }

        /// <summary>
        /// Gives the blank-box convention for a missing override used by PopulatePropellantFields.
        /// </summary>
        private static string FmtNullable(double? value) => value.HasValue ? Fmt(value.Value) : "";

        /// <summary>
        /// Draws r = a·Pc^n as 200 evenly spaced points from 0 up to BurnRatePlotMaxPressurePsi. It
        /// uses the plotted propellant's pressure bands when there are any, and the a and n typed
        /// in the boxes otherwise.
        /// </summary>
        private void UpdateBurnRatePlot()
        {
            // Without the plot control there is nothing to draw into.
            if (BurnRatePlot == null) return;

            var plot = BurnRatePlot.Plot;
            plot.Clear();
            ApplyPlotTheme(plot);

            // The parse results are discarded; only the out values matter, and the a <= 0 test
            // below decides whether the typed law is drawn.
            _ = TryParseNonNegative(PropABox.Text, out double a);
            _ = TryParseNonNegative(PropNBox.Text, out double n);
            // A propellant counts as a fit only with at least one band; the typed a/n then label
            // nothing and the caption says so.
            var fit = _burnRatePlotPropellant is not null && _burnRatePlotPropellant.PVPs.Count > 0
                ? _burnRatePlotPropellant
                : null;

            // Neither a usable a nor any bands: the plot is left empty and the caption blank.
            if (a <= 0 && fit is null)
            {
                BurnRatePlotCaption.Text = "";
                plot.Axes.AutoScale();
                BurnRatePlot.Refresh();
                return;
            }

            double maxPsi = BurnRatePlotMaxPressurePsi();
            const int pointCount = 200;
            var xs = new double[pointCount];
            var rs = new double[pointCount];
            for (int i = 0; i < pointCount; i++)
            {
                // Example: with maxPsi = 1500, i = 0 gives 0 psi, i = 199 gives 1500 psi, and the
                // step is 1500/199 ≈ 7.54 psi. At Pc = 0 the power is 0 for n > 0, so the curve
                // starts at the origin.
                double pcPsi = maxPsi * i / (pointCount - 1);
                // With bands, a and n are looked up at each pressure, so the curve can change
                // slope where one band ends and the next begins.
                double rateInPerSec = fit is not null
                    ? fit.GetBallisticA(pcPsi) * Math.Pow(pcPsi, fit.GetBallisticN(pcPsi))
                    : a * Math.Pow(pcPsi, n);
                // The calculator keeps the burn rate in inches internally; the
                // plot axes, like the rest of the UI, track the metric toggle.
                xs[i] = _metricUnits ? UnitConversions.ConvertPSI_KPA(pcPsi) : pcPsi;
                rs[i] = _metricUnits ? UnitConversions.ConvertINCH_MM(rateInPerSec) : rateInPerSec;
            }

            plot.Add.ScatterLine(xs, rs).LineWidth = 2;
            plot.XLabel(_metricUnits ? "Pc (KPa)" : "Pc (psi)");
            plot.YLabel(_metricUnits ? "r (mm/sec)" : "r (in/sec)");
            plot.Axes.Bottom.Label.FontSize = 11;
            plot.Axes.Left.Label.FontSize = 11;
            plot.Axes.Bottom.TickLabelStyle.FontSize = 9;
            plot.Axes.Left.TickLabelStyle.FontSize = 9;
            // AutoScale is followed by explicit limits: x from 0 to the last pressure, y from 0 to
            // 5% above the fastest rate (e.g. a peak of 0.50 in/s gives a top of 0.525).
            plot.Axes.AutoScale();
            plot.Axes.SetLimits(0, xs[pointCount - 1], 0, rs.Max() * 1.05);
            BurnRatePlot.Refresh();

            // The caption tells the user which source the curve came from, since with bands the
            // a/n boxes are ignored.
            BurnRatePlotCaption.Text = fit is not null
                ? $"From this propellant's {fit.PVPs.Count} pressure band(s), not the a/n above."
                : "r = " + Fmt(a) + " * Pc^" + Fmt(n);
        }

        /// <summary>
        /// Upper Pc of the burn-rate plot. The simulation's own peak, when there is
        /// one, with a 20% margin; <see cref="BurnRatePlotMinimumMaxPsi"/> when there
        /// isn't - or when the latest run never saw any pressure - so the plot always
        /// has a sensible range.
        /// </summary>
        private double BurnRatePlotMaxPressurePsi()
        {
            // Before any simulation has run, the fixed minimum range is used.
            if (!_hasSimData) return BurnRatePlotMinimumMaxPsi;

            double maxSimPsi = 0;
            // Burn data points are read from index 1 through RealPointCount() inclusive.
            int n = RealPointCount();
            for (int i = 1; i <= n; i++)
                maxSimPsi = Math.Max(maxSimPsi, Motor.GetBurnDataPoint(BurnDataField.Pressure, i));

            // Example: a simulated peak of 1000 psi gives 1200 psi, unless the minimum is larger,
            // in which case the minimum wins.
            return Math.Max(BurnRatePlotMinimumMaxPsi, maxSimPsi * 1.2);
        }

        /// <summary>
        /// Both refreshes parse the current text boxes, so this keeps the labels and the plot in
        /// step with whatever was just typed.
        /// </summary>
        private void OnErosiveOverrideFieldChanged(object? sender, RoutedEventArgs e)
        {
            UpdateErosiveDerivedLabels();
            UpdateBurnRatePlot();
        }

        /// <summary>
        /// Rebuilds the note shown beside each erosive override box. Beta is derived from the typed
        /// a and n, and Tf from the typed C*, specific heat ratio and molar mass. The other symbols
        /// use the fixed values passed here.
        /// </summary>
        private void UpdateErosiveDerivedLabels()
        {
            _ = TryParseNonNegative(PropABox.Text, out double a);
            _ = TryParseNonNegative(PropNBox.Text, out double n);
            double derivedBeta = Propellant.DeriveErosiveBeta(a, n);
            SetErosiveDerivedLabel(PropErosiveBetaBox, PropErosiveBetaDerivedText, derivedBeta, "beta");
            SetErosiveDerivedLabel(PropErosiveViscosityBox, PropErosiveViscosityDerivedText, 2.6e-05, "mu");
            SetErosiveDerivedLabel(PropErosivePrandtlBox, PropErosivePrandtlDerivedText, 0.8, "Pr");
            SetErosiveDerivedLabel(PropErosiveSurfaceTempBox, PropErosiveSurfaceTempDerivedText, 1300.0, "Ts");
            SetErosiveDerivedLabel(PropErosiveSolidSpecificHeatBox, PropErosiveSolidSpecificHeatDerivedText, 0.3, "cs");
            _ = TryParseNonNegative(PropCStarBox.Text, out double cstarField);
            // The C* box shows m/s in metric mode, so the value goes back to ft/s, the unit the
            // propellant stores, before the derivation.
            double cstarFtSec = _metricUnits ? UnitConversions.ConvertMSEC_FTSEC(cstarField) : cstarField;
            _ = TryParseNonNegative(PropSpecHeatBox.Text, out double specHeat);
            _ = TryParseNonNegative(PropMolarMassBox.Text, out double molarMass);
            double derivedCombustionTemp = Propellant.DeriveCombustionTemp(cstarFtSec, specHeat, molarMass);
            SetErosiveDerivedLabel(PropErosiveCombustionTempBox, PropErosiveCombustionTempDerivedText, derivedCombustionTemp, "Tf");
            SetErosiveDerivedLabel(PropErosiveRoughnessBox, PropErosiveRoughnessDerivedText, 0.0, "roughness");
        }

        /// <summary>
        /// A blank or whitespace-only box means the derived value is in use. Otherwise the label
        /// shows what the derived value would be beside the typed override.
        /// </summary>
        private static void SetErosiveDerivedLabel(TextBox box, TextBlock label, double derivedValue, string symbol)
        {
            string derivedText = Fmt(derivedValue);
            label.Text = string.IsNullOrWhiteSpace(box.Text)
                ? $"using derived {symbol} = {derivedText}"
                : $"override in use - derived {symbol} would be {derivedText}";
        }

        /// <summary>
        /// The name can be unlocked separately. Edit keeps it locked because Save finds the
        /// existing propellant by its original name and then reselects the combo by the typed name,
        /// and the two must match.
        /// </summary>
        private void SetPropellantFieldsEnabled(bool enabled, bool nameEditable)
        {
            PropNameBox.IsEnabled = enabled && nameEditable;
            PropDensityBox.IsEnabled = enabled;
            PropCStarBox.IsEnabled = enabled;
            PropABox.IsEnabled = enabled;
            PropNBox.IsEnabled = enabled;
            PropSpecHeatBox.IsEnabled = enabled;
            PropMolarMassBox.IsEnabled = enabled;
            PropErosiveBetaBox.IsEnabled = enabled;
            PropErosiveViscosityBox.IsEnabled = enabled;
            PropErosivePrandtlBox.IsEnabled = enabled;
            PropErosiveSurfaceTempBox.IsEnabled = enabled;
            PropErosiveSolidSpecificHeatBox.IsEnabled = enabled;
            PropErosiveCombustionTempBox.IsEnabled = enabled;
            PropErosiveRoughnessBox.IsEnabled = enabled;
            PropNotesBox.IsEnabled = enabled;
        }

        /// <summary>
        /// A null original name marks the coming Save as an add. Every other action button is
        /// disabled, so Save or Cancel are the only ways out. Save As stays off because there is no
        /// source to copy.
        /// </summary>
        private void OnPropellantNewClicked(object? sender, RoutedEventArgs e)
        {
            _propellantEditing = true;
            _propellantEditOriginalName = null;
            PropellantManageCombo.SelectedItem = null;
            PopulatePropellantFields(null);
            SetPropellantFieldsEnabled(enabled: true, nameEditable: true);
            PropNameBox.Focus();
            PropellantManageCombo.IsEnabled = false;
            PropellantNewButton.IsEnabled = false;
            PropellantDeleteButton.IsEnabled = false;
            PropellantIngredientsButton.IsEnabled = false;
            PropellantBurnRateDataButton.IsEnabled = false;
            PropellantEditSaveButton.IsEnabled = true;
            PropellantEditSaveButton.Content = "Save";
            PropellantSaveAsButton.IsEnabled = false;
            PropellantCancelButton.IsVisible = true;
        }

        /// <summary>
        /// One button with two states: in view mode it switches to edit; in edit mode it validates
        /// and saves.
        /// </summary>
        private async void OnPropellantEditSaveClicked(object? sender, RoutedEventArgs e)
        {
            if (!_propellantEditing)
            {
                // Currently in view mode - switch to edit
                string? selected = PropellantManageCombo.SelectedItem as string;
                if (selected == null) return;
                // Nothing happens if the selected name has no propellant behind it.
                var prop = AppSession.Propellants.FirstOrDefault(p => p.Name == selected);
                if (prop == null) return;
                _propellantEditing = true;
                _propellantEditOriginalName = prop.Name;
                // The name stays locked; only its values can change.
                SetPropellantFieldsEnabled(enabled: true, nameEditable: false);
                PropellantManageCombo.IsEnabled = false;
                PropellantNewButton.IsEnabled = false;
                PropellantDeleteButton.IsEnabled = false;
                PropellantIngredientsButton.IsEnabled = false;
                PropellantBurnRateDataButton.IsEnabled = false;
                PropellantEditSaveButton.Content = "Save";
                // Save As copies the propellant open for editing (PropellantSaveAsSourceName).
                PropellantSaveAsButton.IsEnabled = true;
                PropellantCancelButton.IsVisible = true;
                PropDensityBox.Focus();
                return;
            }

            // Save mode
            if (!TryReadPropellantFields(out var fields, out var err))
            {
                StatusText.Text = err;
                return;
            }

            // In Edit mode the name box is disabled, so this is the loaded name; in New mode it is
            // the trimmed typed name.
            var name = PropNameBox.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(name))
            {
                StatusText.Text = "Propellant name cannot be empty";
                return;
            }

            Propellant propellant;
            // A null original name means the form was opened with New.
            if (_propellantEditOriginalName == null)
            {
                // New propellant - check for duplicate name
                if (AppSession.Propellants.Any(p => p.Name == name))
                {
                    StatusText.Text = $"Propellant '{name}' already exists";
                    return;
                }
                // The new propellant is added to the library first and then filled in by
                // WritePropellantFields below.
                propellant = new Propellant { Name = name };
                AppSession.Propellants.Add(propellant);
            }
            else
            {
                // Edit mode updates the library's own instance in place rather than replacing it.
                var existing = AppSession.Propellants.First(p => p.Name == _propellantEditOriginalName);
                propellant = existing;
            }

            // The result only decides whether the log line below gets the hand-edited note.
            bool handEdited = WritePropellantFields(propellant, fields);

            // Captured before ExitPropellantEditMode clears the original name, which would make
            // every save look like an edit.
            bool added = _propellantEditOriginalName == null;
            AppSession.SavePropellantDatabase();
            ExitPropellantEditMode();
            // The combo's list is rebuilt before the selection is set, so a newly added name is
            // present to select.
            RefreshPropellantCombo();
            PropellantManageCombo.SelectedItem = name;
            StatusText.Text = added ? $"Added new propellant '{name}'" : $"Saved changes to '{name}'";
            UI.Diagnostics.ActivityLog.Log("Propellant",
                $"Edited propellant '{propellant.Name}': " +
                $"density={propellant.Density:0.#####} cstar={propellant.CStar:0.#} a={fields.BurnRateCoefficient:0.#####} n={fields.PressureExponent:0.####} specHeat={fields.SpecHeat:0.###} molarMass={fields.MolarMass:0.###} " +
                $"(ISPStar={propellant.ISPStar:0.#}, {propellant.PVPs.Count} PVP band(s))" +
                (handEdited ? " (hand-edited - no longer marked as computed)" : ""));
            // freshThermo is false because only the typed values changed here.
            await TriggerAutoSimulateAsync(freshThermo: false);
        }

        /// <summary>Writes the typed propellant fields into <paramref name="propellant"/>, for Save and
        /// Save As alike. True when a typed value drops its "computed by the thermo analysis" mark.</summary>
        private bool WritePropellantFields(Propellant propellant, PropellantFieldValues fields)
        {
            // Metric form values go back to the stored units (lb/in³ and ft/s) before anything is
            // compared or assigned.
            double density = _metricUnits ? UnitConversions.ConvertGCC_LBcuIN(fields.Density) : fields.Density;
            double cstar = _metricUnits ? UnitConversions.ConvertMSEC_FTSEC(fields.CStar) : fields.CStar;
            // Called before the fields below are assigned, while the propellant still holds its
            // earlier values. Its result adds the hand-edited note to Save's log line.
            bool handEdited = PropellantThermoRegeneration.NoteFieldsWritten(propellant, cstar, fields.SpecHeat, fields.MolarMass, density);
            propellant.Density = density;
            propellant.CStar = cstar;
            // a and n go to the -1 slot that PopulatePropellantFields reads with GetBallisticA(-1)
            // and GetBallisticN(-1).
            propellant.SetBallisticA(-1, fields.BurnRateCoefficient);
            propellant.SetBallisticN(-1, fields.PressureExponent);
            propellant.SpecificHeatRatio = fields.SpecHeat;
            propellant.MolarMass = fields.MolarMass;
            propellant.ErosiveBetaOverride = fields.ErosiveBetaOverride;
            propellant.ErosiveViscosityOverride = fields.ErosiveViscosityOverride;
            propellant.ErosivePrandtlOverride = fields.ErosivePrandtlOverride;
            propellant.ErosiveSurfaceTempOverride = fields.ErosiveSurfaceTempOverride;
            propellant.ErosiveSolidSpecificHeatOverride = fields.ErosiveSolidSpecificHeatOverride;
            propellant.ErosiveCombustionTempOverride = fields.ErosiveCombustionTempOverride;
            propellant.ErosiveRoughnessOverride = fields.ErosiveRoughnessOverride;
            propellant.Notes = fields.Notes;
            return handEdited;
        }

        /// <summary>
        /// Copies the source propellant under a new name, taking the values currently typed in the
        /// boxes. In edit mode the source itself keeps its saved values and only the copy gets the
        /// typed ones. Unlike Save, no simulation is started afterwards.
        /// </summary>
        private async void OnPropellantSaveAsClicked(object? sender, RoutedEventArgs e)
        {
            var sourceName = PropellantSaveAsSourceName();
            // Null in New mode, or in view mode with nothing selected.
            if (sourceName == null) return;
            var source = AppSession.Propellants.FirstOrDefault(p => p.Name == sourceName);
            if (source == null) return;

            // Validate against whatever is currently typed in the fields; the
            // copy takes those values.
            if (!TryReadPropellantFields(out var fields, out var err))
            {
                StatusText.Text = err;
                return;
            }

            // The suggested name comes from SuggestCopyName, and the dialog also gets the current
            // library. An empty or null reply cancels, with nothing changed and any edit mode
            // still open.
            string? newName = await new Dialogs.PropellantNameWindow(SuggestCopyName(sourceName), AppSession.Propellants).ShowDialog<string?>(this);
            if (string.IsNullOrEmpty(newName)) return;

            // The clone keeps the source's name until it is renamed on the next line.
            var clone = ClonePropellant(source);
            clone.Name = newName;
            // As in Save: typed values that differ drop the copied "computed by the thermo analysis" mark.
            WritePropellantFields(clone, fields);
            AppSession.Propellants.Add(clone);
            AppSession.SavePropellantDatabase();
            ExitPropellantEditMode();
            RefreshPropellantCombo();
            PropellantManageCombo.SelectedItem = newName;
            StatusText.Text = $"Saved as new propellant '{newName}'";
            UI.Diagnostics.ActivityLog.Log("Propellant",
                $"Saved '{sourceName}' as new '{newName}': density={clone.Density:0.#####} " +
                $"cstar={clone.CStar:0.#} a={fields.BurnRateCoefficient:0.#####} n={fields.PressureExponent:0.####} specHeat={fields.SpecHeat:0.###} molarMass={fields.MolarMass:0.###} " +
                $"(carried over ISPStar={clone.ISPStar:0.#}, {clone.PVPs.Count} PVP band(s))");
        }

        /// <summary>
        /// Opens the burn-rate data dialog for the selected propellant. The dialog is handed a
        /// callback that saves the library. After it closes, the boxes and the plot are reloaded
        /// from the propellant and a simulation is started.
        /// </summary>
        private async void OnPropellantBurnRateDataClicked(object? sender, RoutedEventArgs e)
        {
            string? selected = PropellantManageCombo.SelectedItem as string;
            var prop = selected != null ? AppSession.Propellants.FirstOrDefault(p => p.Name == selected) : null;
            if (prop == null) return;

            UI.Diagnostics.UsageTelemetry.Count("feature.burn_rate_data");

            var win = new Dialogs.BurnRateDataWindow(prop, () => AppSession.SavePropellantDatabase());
            await win.ShowDialog(this);
            PopulatePropellantFields(prop);
            UI.Diagnostics.ActivityLog.Log("Propellant",
                $"Burn rate data window closed for '{prop.Name}': {prop.BurnRateData?.Count ?? 0} point(s), " +
                $"a={prop.GetBallisticA(-1):0.#####} n={prop.GetBallisticN(-1):0.####}");
            await TriggerAutoSimulateAsync();
        }

        /// <summary>
        /// Lets the user set a recipe and chamber pressure, then recomputes the propellant's
        /// performance values from them. The ingredient table comes from the overlay file, or from
        /// the built-in table alone if loading throws. When the propellant's values have unknown
        /// origin, the user is asked before they are replaced. Every path that is not cancelled
        /// saves the library.
        /// </summary>
        private async void OnPropellantIngredientsClicked(object? sender, RoutedEventArgs e)
        {
            string? selected = PropellantManageCombo.SelectedItem as string;
            var prop = selected != null ? AppSession.Propellants.FirstOrDefault(p => p.Name == selected) : null;
            if (prop == null) return;

            PelteTix.Thermo.Ingredients.IngredientTable ingredients;
            try
            {
                ingredients = PelteTix.Thermo.Ingredients.IngredientTable.Load(
                    PelteTix.Thermo.Ingredients.IngredientTable.DefaultOverlayPath);
            }
            catch (Exception ex)
            {
                // Any load failure is logged and the built-in table is used instead, so the dialog
                // still opens.
                ingredients = PelteTix.Thermo.Ingredients.IngredientTable.SeedOnly();
                UI.Diagnostics.ActivityLog.Log("Thermo", "Ingredient overlay could not be loaded (" + ex.Message + ") - using the built-in table only.");
            }
            UI.Diagnostics.UsageTelemetry.Count("feature.thermo");

            // A propellant with no stored chamber pressure starts the dialog at 1000 psi.
            var win = new Dialogs.ThermoIngredientsWindow(
                prop,
                ingredients,
                prop.ThermoChamberPressurePsi ?? 1000.0,
                null);

            var result = await win.ShowDialog<Dialogs.ThermoIngredientsWindow.Result?>(this);
            // A null result means the dialog was cancelled; the propellant is left untouched.
            if (result == null) return;
            // The dialog's ingredient editor may have added ingredients the recipe now uses.
            ingredients = win.Table;

            // The recipe and pressure are stored before the confirmation and the analysis, so even
            // "Keep existing" and a failed analysis save them.
            prop.Ingredients = result.Ingredients;
            prop.ThermoChamberPressurePsi = result.ChamberPressurePsi;

            // Performance values of unknown origin: ask before replacing them.
            if (Session.PropellantThermoRegeneration.Decide(prop) ==
                Session.ThermoRegenerationDecision.AskFirst)
            {
                var confirm = new Dialogs.ConfirmDialog(
                    "Replace propellant values?",
                    $"'{prop.Name}' already has performance values, and PelteTix has no record of where they came from - they may be numbers you measured or looked up.\n\nComputing from the ingredients will replace its C*, specific heat ratio, molar mass and density.",
                    "_Replace values",
                    "_Keep existing");
                var choice = await confirm.ShowDialog<bool>(this);

                // Declining keeps the old C*, specific heat ratio, molar mass and density but
                // still saves the new recipe.
                if (!choice)
                {
                    AppSession.SavePropellantDatabase();
                    StatusText.Text = "Ingredients saved. Performance values left as they were.";
                    return;
                }
            }

            // Uses the table the dialog returned, which may hold ingredients added in the dialog.
            var applyOutcome = Session.PropellantThermoRegeneration.Apply(
                prop, result.ChamberPressurePsi, ingredients);

            // An analysis that produced nothing keeps the last good values and
            // says why.
            if (!applyOutcome.Applied)
            {
                AppSession.SavePropellantDatabase();
                // The failure message is shown and logged as-is, and the save just above keeps the
                // recipe.
                StatusText.Text = applyOutcome.FailureMessage!;
                UI.Diagnostics.ActivityLog.Log("Thermo",
                    $"Analysis of '{prop.Name}' failed: {applyOutcome.FailureMessage}");
                return;
            }

            // Saved before the fields are repopulated and before the simulation runs.
            AppSession.SavePropellantDatabase();

            // Show the result in the same fields scanned-in and typed values land in.
            PopulatePropellantFields(prop);

            StatusText.Text =
                $"Computed '{prop.Name}' from {prop.Ingredients.Count} ingredient(s) " +
                $"at {result.ChamberPressurePsi:0} psi.";
            UI.Diagnostics.ActivityLog.Log("Thermo",
                $"Computed '{prop.Name}' at {result.ChamberPressurePsi:0} psi: " +
                $"cstar={prop.CStar:0.#} ft/s specHeat={prop.SpecificHeatRatio:0.####} " +
                $"molarMass={prop.MolarMass:0.##} density={prop.Density:0.#####} " +
                $"Tf={prop.ErosiveCombustionTempOverride:0} R " +
                $"mix=[{string.Join(", ", prop.Ingredients.Select(i => $"{i.Name} {i.MassFraction * 100:0.##}%"))}]");
            await TriggerAutoSimulateAsync();
        }

        /// <summary>
        /// The propellant Save As should copy: the one that is open for editing,
        /// or the one selected in view mode.
        /// </summary>
        private string? PropellantSaveAsSourceName() =>
            _propellantEditing ? _propellantEditOriginalName : PropellantManageCombo.SelectedItem as string;

        /// <summary>
        /// "&lt;name&gt; copy", then "&lt;name&gt; copy 2", "&lt;name&gt; copy 3", ... - the first
        /// that isn't already taken, so repeated Save As clicks always land on
        /// something valid rather than colliding with a copy you just made.
        /// </summary>
        private static string SuggestCopyName(string sourceName)
        {
            // The lambda captures candidate itself, so each loop test checks the latest candidate.
            // Example: for "KNSB", if "KNSB copy" and "KNSB copy 2" exist, the result is "KNSB
            // copy 3". Names are compared exactly.
            string candidate = sourceName + " copy";
            for (int i = 2; AppSession.Propellants.Any(p => p.Name == candidate); i++)
                candidate = $"{sourceName} copy {i}";
            return candidate;
        }

        /// <summary>
        /// A value copy of <paramref name="source"/> - fresh <see cref="Pvp"/>
        /// instances rather than sharing the list, so editing the copy never
        /// reaches back into the source.
        /// </summary>
        private static Propellant ClonePropellant(Propellant source)
        {
            // The scalar properties are copied in the initializer. The band list is rebuilt from
            // new Pvp objects. The -1 a, n and combustion temperature are then copied through
            // their setters, and finally the thermo data through CopyThermoFrom.
            var clone = new Propellant
            {
                Name = source.Name,
                Density = source.Density,
                CStar = source.CStar,
                ISPStar = source.ISPStar,
                MolarMass = source.MolarMass,
                SpecificHeatRatio = source.SpecificHeatRatio,
                UnitsCSTAR = source.UnitsCSTAR,
                Notes = source.Notes,
                Loading = source.Loading,
                ErosiveBetaOverride = source.ErosiveBetaOverride,
                ErosiveViscosityOverride = source.ErosiveViscosityOverride,
                ErosivePrandtlOverride = source.ErosivePrandtlOverride,
                ErosiveSurfaceTempOverride = source.ErosiveSurfaceTempOverride,
                ErosiveSolidSpecificHeatOverride = source.ErosiveSolidSpecificHeatOverride,
                ErosiveCombustionTempOverride = source.ErosiveCombustionTempOverride,
                ErosiveRoughnessOverride = source.ErosiveRoughnessOverride
            };
            clone.PVPs = source.PVPs
                .Select(pvp => new Pvp { PcLow = pvp.PcLow, PcHigh = pvp.PcHigh, A = pvp.A, N = pvp.N, ISPChar = pvp.ISPChar, CombustionTemp = pvp.CombustionTemp, SpecificHeatRatio = pvp.SpecificHeatRatio, MolarMass = pvp.MolarMass })
                .ToList();
            clone.SetBallisticA(-1, source.GetBallisticA(-1));
            clone.SetBallisticN(-1, source.GetBallisticN(-1));
            clone.SetCombustionTemp(-1, source.GetCombustionTemp(-1));
            clone.CopyThermoFrom(source);
            return clone;
        }

        private void OnPropellantCancelClicked(object? sender, RoutedEventArgs e)
        {
            // Read before ExitPropellantEditMode clears it, since it tells New mode (null) apart
            // from Edit mode.
            var savedName = _propellantEditOriginalName;
            ExitPropellantEditMode();

            // Restore the combo selection to what it was before entering edit mode.
            if (savedName == null)
            {
                // Was in "New" mode - no saved name; fall back to the selected
                // grain's propellant if it exists, else the first propellant.
                int idx = SelectedGrainIndex();
                var g = idx >= 1 ? Motor.GetGrain(idx) : null;
                var fallback = g != null && AppSession.Propellants.Any(p => p.Name == g.Propellant)
                    ? g.Propellant
                    : SortedPropellantNames().FirstOrDefault();
                PropellantManageCombo.SelectedItem = fallback;
            }
            else
            {
                PropellantManageCombo.SelectedItem = savedName;
            }
            // An unchanged selection raises no SelectionChanged, so the discarded edits are
            // replaced with the library's values here.
            PopulatePropellantFields(AppSession.Propellants.FirstOrDefault(p => p.Name == PropellantManageCombo.SelectedItem as string));
        }

        /// <summary>
        /// Returns to view mode: all boxes locked, the combo and New enabled, and the other action
        /// buttons enabled only when the combo has a selection.
        /// </summary>
        private void ExitPropellantEditMode()
        {
            _propellantEditing = false;
            _propellantEditOriginalName = null;
            SetPropellantFieldsEnabled(enabled: false, nameEditable: false);
            PropellantManageCombo.IsEnabled = true;
            PropellantNewButton.IsEnabled = true;
            PropellantEditSaveButton.Content = "Edit";
            PropellantCancelButton.IsVisible = false;
            bool selected = PropellantManageCombo.SelectedItem != null;
            PropellantEditSaveButton.IsEnabled = selected;
            PropellantDeleteButton.IsEnabled = selected;
            PropellantSaveAsButton.IsEnabled = selected;
            PropellantIngredientsButton.IsEnabled = selected;
            PropellantBurnRateDataButton.IsEnabled = selected;
        }

        #region diagnostic data

        /// <summary>
        /// Table names are read from positions 1 through TestDataCollectionCount. The motor's
        /// current test-data name stays selected if it is still in the list; otherwise the first
        /// name is selected, or nothing when the list is empty.
        /// </summary>
        private void RefreshTestDataCombo()
        {
            var names = Enumerable.Range(1, Motor.TestDataCollectionCount)
                .Select(i => Motor.GetTestDataCollectionTableName(i)).ToList();

            var current = Motor.TestDataName;
            TestDataCombo.ItemsSource = names;
            TestDataCombo.SelectedItem = !string.IsNullOrEmpty(current) && names.Contains(current) ? current : names.FirstOrDefault();

            // The flag is raised only while the checkbox is set from the motor, so handlers that
            // check it can tell this apart from a user click.
            _suppressFieldEvents = true;
            UseTestDataCheck.IsChecked = Motor.UseTestData;
            _suppressFieldEvents = false;
            UpdateImportedSeriesVisibility();
            UpdateTestDataSummary();
        }

        /// <summary>
        /// The imported-series options are shown only when at least one table exists and test data
        /// is switched on; an unset checkbox counts as off.
        /// </summary>
        private void UpdateImportedSeriesVisibility()
        {
            bool familyActive = Motor.TestDataCollectionCount > 0
                && (UseTestDataCheck.IsChecked ?? false);
            ImportedPressureCheck.IsVisible = familyActive;
            ImportedThrustCheck.IsVisible = familyActive;
            ThrustFromImportedCheck.IsVisible = familyActive;
        }

        /// <summary>
        /// Matches by table name; a null selection or a name with no table gives null.
        /// </summary>
        private DataTable? SelectedTestData()
        {
            var name = TestDataCombo.SelectedItem as string;
            return Motor.TestDataCollection.FirstOrDefault(t => t.TableName == name);
        }

        /// <summary>
        /// Table-level buttons follow whether a table is selected. The row-delete button is set in
        /// RefreshTestDataGrid.
        /// </summary>
        private void UpdateTestDataSummary()
        {
            var selected = SelectedTestData();
            bool haveAny = selected != null;
            TestDataDeleteButton.IsEnabled = haveAny;
            TestDataTrimButton.IsEnabled = haveAny;
            TestDataAddRowButton.IsEnabled = haveAny;

            RefreshTestDataGrid(selected);
        }

        /// <summary>
        /// The grid is bound to _testDataRows, so it is emptied first and refilled from the table's
        /// Time, Pressure and Thrust columns in row order. With no table selected, the grid is
        /// simply left empty.
        /// </summary>
        private void RefreshTestDataGrid(DataTable? selected)
        {
            _testDataRows.Clear();
            if (selected == null) return;

            foreach (DataRow row in selected.Rows)
            {
                _testDataRows.Add(new TestDataRow
                {
                    Time = Convert.ToDouble(row["Time"]),
                    Pressure = Convert.ToDouble(row["Pressure"]),
                    Thrust = Convert.ToDouble(row["Thrust"])
                });
            }

            // Set again after the refill, since the grid's selection may have changed.
            TestDataDeleteRowButton.IsEnabled = TestDataGrid.SelectedItems.Count > 0;
        }

        private void OnTestDataGridSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            TestDataDeleteRowButton.IsEnabled = TestDataGrid.SelectedItems.Count > 0;
        }

        private void OnTestDataGridCellEditEnded(object? sender, DataGridCellEditEndedEventArgs e)
        {
            // Only committed edits reach the table; a cancelled edit leaves it as it was.
            if (e.EditAction != DataGridEditAction.Commit) return;
            // The grid row's position is used as the table row's position, which holds because the
            // copy was built in table order.
            SyncTestDataRow(e.Row.Index);
        }

        /// <summary>Writes one grid row back to the active data table, then refreshes.</summary>
        private void SyncTestDataRow(int idx)
        {
            var selected = SelectedTestData();
            // An index outside either the table or its grid copy is ignored rather than written.
            if (selected == null || idx < 0 || idx >= selected.Rows.Count || idx >= _testDataRows.Count) return;

            var src = _testDataRows[idx];
            selected.Rows[idx]["Time"] = src.Time;
            selected.Rows[idx]["Pressure"] = src.Pressure;
            selected.Rows[idx]["Thrust"] = src.Thrust;
            // Both the motor and the window are marked dirty, so the edit counts as an unsaved
            // change.
            Motor.DataDirty = true;
            _isDirty = true;

            // The plot and the results text are redrawn only when a simulation result exists to
            // show with the data.
            if (_hasSimData)
            {
                PlotResults();
                UpdateResultsText();
            }
        }

        private void OnTestDataAddRowClicked(object? sender, RoutedEventArgs e)
        {
            var selected = SelectedTestData();
            if (selected == null) return;

            // The new row starts at the last row's time, or at zero when the
            // table is empty.
            double time = selected.Rows.Count > 0
                ? Convert.ToDouble(selected.Rows[selected.Rows.Count - 1]["Time"])
                : 0.0;
            // The three values fill the table's columns in position order.
            selected.Rows.Add(time, 0.0, 0.0);

            Motor.DataDirty = true;
            _isDirty = true;
            // Rebuilds the grid so the new row shows up.
            UpdateTestDataSummary();
        }
        #endregion
    }
}
