using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using PelteTix.Core;
using PelteTix.Core.OpenMotorImport;
using PelteTix.UI.Dialogs;

namespace PelteTix.UI;

/// <summary>
/// The small state holders the window's handlers pass to LINQ, the thread pool and the plot:
/// each carries what one caller captures, with the matches and steps it runs on that state.
/// </summary>
public partial class MainWindow
{
    /// <summary>One PlotResults pass: the plot, the simulated time axis (points 1..PointCount)
    /// and the conversions into the display units.</summary>
    private sealed class PlotBuildContext
    {
        public MainWindow Owner = null!;
        public ScottPlot.Plot plot = null!;
        public int PointCount;
        public double[] time = [];

        /// <summary>Adds one burn-data column against time, converted when a conversion is
        /// given, on the right-hand axis when one is given.</summary>
        public void AddSeries(bool visible, int field, string label, ScottPlot.IYAxis? axis, Func<double, double>? convert)
        {
            if (!visible) return;
            var values = new double[PointCount];
            for (int i = 1; i <= PointCount; i++)
            {
                double value = Motor.GetBurnDataPoint(field, i);
                values[i - 1] = convert == null ? value : convert(value);
            }
            AddLine(time, values, label, axis);
        }

        /// <summary>Adds one column of the imported test data against its own time axis.</summary>
        public void AddTestSeries(bool visible, double[] raw, string label, Func<double, double> convert, ref TestDataBuffer testData)
        {
            if (!visible) return;
            var values = new double[testData.TestCount];
            for (int i = 0; i < testData.TestCount; i++) values[i] = convert(raw[i]);
            AddLine(testData.testTime, values, label, null);
        }

        private void AddLine(double[] xs, double[] ys, string label, ScottPlot.IYAxis? axis)
        {
            var line = plot.Add.ScatterLine(xs, ys);
            line.LegendText = label;
            line.LineWidth = SeriesLineWidth;
            if (axis != null) line.Axes.YAxis = axis;
        }

        // The motor's burn data is in psi, lbf and its native mass flux/flow units.
        public double ConvertPressure(double psi) => UnitConversions.ValueUnitCheck(psi, 5, Owner.PressureUnit);
        public double ConvertForce(double lbf) => UnitConversions.ValueUnitCheck(lbf, 7, Owner.ForceUnit);
        public double ConvertMassFlux(double value) => UnitConversions.ValueUnitCheck(value, 13, Owner.MassFluxUnit);
        public double ConvertMassFlow(double value) => UnitConversions.ValueUnitCheck(value, 11, Owner.MassFlowUnit);

        // Imported test data is read as psi and lbf, as the motor's imported-data columns are.
        public double ConvertTestPressure(double psi) => ConvertPressure(psi);
        public double ConvertTestForce(double lbf) => ConvertForce(lbf);

        /// <summary>The thrust the nozzle would give at an imported chamber pressure.</summary>
        public double ConvertThrustFromPressure(double psi) => ConvertForce(Motor.TestThrustFromPressure(psi));
    }

    /// <summary>A grain cell named by grain number and column Tag ("index:field=text").</summary>
    private sealed class GrainCellMatcher
    {
        public int index;
        public string field = "";

        public bool MatchesRowIndex(GrainRow row) => row.Index == index;
        public bool MatchesColumnTag(DataGridColumn column) => column.Tag as string == field;
    }

    /// <summary>A grain cell to focus, given as "index:Column".</summary>
    private sealed class GrainCellLocator
    {
        public string[] focusParts = [];

        public bool MatchesRowFocus(GrainRow row) => int.TryParse(focusParts[0], out int index) && row.Index == index;
        public bool MatchesColumnFocus(DataGridColumn column) => column.Tag as string == focusParts[1];
    }

    /// <summary>A propellant looked up by name.</summary>
    private sealed class PropellantEditContext
    {
        public string name = "";

        public bool MatchesPropellantName(Propellant propellant) => propellant.Name == name;
    }

    /// <summary>An openMotor file to import; the import itself runs on the thread pool.</summary>
    private sealed class RicImportRequest
    {
        public string path = "";

        public RicImportResult ImportRic() => RicImporter.ImportFile(path);
    }

    /// <summary>The propellant an openMotor import brings, checked against stored names.</summary>
    private sealed class ImportedPropellantHolder
    {
        public Propellant propellant = null!;

        public bool MatchesPropellant(Propellant stored) => stored.Name == propellant.Name;
    }

    /// <summary>The propellant being deleted and the one selected after it.</summary>
    private sealed class PropellantDeleteRequest
    {
        public string? name;
        public string? fallback;

        public bool MatchesName(Propellant propellant) => propellant.Name == name;
        public bool MatchesFallbackName(Propellant propellant) => propellant.Name == fallback;
    }

    /// <summary>
    /// State the scripted start-up steps (PELTETIX_UI_*) share with the waiters they start on
    /// the thread pool. A waiter watches for the dialog its step is about to open and answers it,
    /// since the step itself is held up until that dialog closes.
    /// </summary>
    private sealed class AutomationContext
    {
        public MainWindow OwnerWindow = null!;
        public string? exhaustTrialsPath;
        public string? propSaveAs;
        public string? thermoRecipe;

        /// <summary>Saves the out-of-trials alert to exhaustTrialsPath, then closes it.</summary>
        public async Task SaveAlertScreenshot()
        {
            AlertWindow? alert = await WaitForWindowAsync<AlertWindow>(50);
            if (alert == null) return;
            // Time to lay out and draw before the window is rendered to the bitmap.
            await Task.Delay(300);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                SaveWindowPng(alert, exhaustTrialsPath!);
                alert.Close();
            });
        }

        /// <summary>Answers the Save As name prompt with propSaveAs and records the answer.</summary>
        public async Task StartPropSaveWaiter()
        {
            PropellantNameWindow? prompt = await WaitForWindowAsync<PropellantNameWindow>(50);
            if (prompt == null) return;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                OwnerWindow._propSaveAsDialogName = propSaveAs;
                prompt.Close(propSaveAs);
            });
        }

        /// <summary>The first open window of type T, polled every 100 ms for at most the given
        /// number of tries; null when none appears.</summary>
        public async Task<T?> WaitForWindowAsync<T>(int tries) where T : Window
        {
            for (int i = 0; i < tries; i++)
            {
                await Task.Delay(100);
                T? window = await Dispatcher.UIThread.InvokeAsync(() =>
                    (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?
                        .Windows.OfType<T>().FirstOrDefault());
                if (window != null) return window;
            }
            return null;
        }
    }

    /// <summary>
    /// Drives the thermo ingredients editor that PELTETIX_UI_THERMO opens: fills in the recipe,
    /// analyzes it, saves the requested pictures, records the editor's readback, closes it by the
    /// action ("cancel" cancels, anything else saves) and answers the replace prompt if one comes.
    /// </summary>
    private sealed class ThermoAutomationRunner
    {
        public AutomationContext Automation = null!;
        public string action = "ok";
        public string confirmWith = "yes";
        public string? thermoPressure;
        public string? showThermo;
        public string? showIngredientEditor;

        public async Task RunAutomationLoop()
        {
            MainWindow owner = Automation.OwnerWindow;
            ThermoIngredientsWindow? editor = await Automation.WaitForWindowAsync<ThermoIngredientsWindow>(30);
            if (editor == null) return;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                FillThermoEditor(editor, Automation.thermoRecipe ?? "", thermoPressure ?? "");
                ClickByName(editor, "AnalyzeButton");
            });
            await Task.Delay(300);
            if (!string.IsNullOrEmpty(showThermo))
                await Dispatcher.UIThread.InvokeAsync(() => SaveWindowPng(editor, showThermo));

            if (!string.IsNullOrEmpty(showIngredientEditor))
            {
                // The ingredient editor opens modal over the thermo editor; it is pictured and
                // closed again before the thermo editor goes on.
                await Dispatcher.UIThread.InvokeAsync(() => ClickByName(editor, "EditIngredientsButton"));
                IngredientEditorWindow? ingredientEditor = await Automation.WaitForWindowAsync<IngredientEditorWindow>(20);
                if (ingredientEditor != null)
                {
                    await Task.Delay(300);
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        SaveWindowPng(ingredientEditor, showIngredientEditor);
                        ingredientEditor.Close();
                    });
                    await Task.Delay(200);
                }
            }

            bool cancel = action == "cancel";
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                owner._thermoEditorReadback = DescribeThermoEditor(editor);
                ClickByName(editor, cancel ? "CancelButton" : "OkButton");
            });
            if (cancel) return;

            // The replace prompt comes only for performance values of unknown origin.
            ConfirmDialog? prompt = await Automation.WaitForWindowAsync<ConfirmDialog>(15);
            if (prompt == null) return;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                owner._thermoPromptAnsweredWith = confirmWith;
                ClickByName(prompt, confirmWith == "no" ? "NoButton" : "YesButton");
            });
        }
    }
}
