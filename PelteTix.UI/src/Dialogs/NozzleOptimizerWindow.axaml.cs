/*
 * A dialog that searches for the nozzle exit diameter giving the most total impulse for one motor,
 * at a single back pressure or across a climb from pad to burnout elevation. The pressure box and
 * the elevation box are kept in step through a shared re-entrancy flag, and climb mode swaps both
 * for pad and burnout boxes. A run reads the boxes into options, runs NozzleOptimizer.Run on a
 * background task with a cancellation token and progress reports, and then shows the result as
 * text and a plot. The _running, _closed, _cts and _result fields tie these steps to the Stop,
 * Close and Apply buttons. The core works in inches, psi, lbf-sec and feet, and conversion happens
 * only at the display boundary.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PelteTix.Core;
using PelteTix.UI.Diagnostics;
using PelteTix.UI.Rendering;
using ScottPlot;
using ScottPlot.Plottables;

namespace PelteTix.UI.Dialogs
{
    public partial class NozzleOptimizerWindow : Window
    {
        /// <summary>
        /// Unit codes handed to UnitConversions.ValueUnitCheck for the native units the core uses.
        /// Every display conversion goes from one of these to the caller's unit, and every typed
        /// value goes back the other way.
        /// </summary>
        private const int LinearInchUnit = 1;
        private const int PressurePsiUnit = 5;
        private const int ImpulseLbfSecUnit = 7;
        private const int ImpulseNewtonSecUnit = 8;
        /// <summary>
        /// Metric elevation boxes hold metres: multiply to get feet for the core, divide to show.
        /// For example, 1500 m × 3.2808 ≈ 4921 ft.
        /// </summary>
        private const double FeetPerMetre = 3.280839895;

        private readonly Motor _motor;
        private readonly int _linearUnit;
        private readonly int _pressureUnit;
        private readonly bool _metricUnits;
        private readonly Action<double> _applyExitDia;
        /// <summary>
        /// Both callbacks come from the caller and may be null; each use checks for null first.
        /// </summary>
        private readonly Action<Plot> _applyPlotTheme;

        /// <summary>
        /// A new source is created for every run; Stop and window close both cancel whichever one
        /// is current.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Blocks a second run while one is in flight and is exposed through IsSweepRunning.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Set in OnClosed so that a sweep or progress report finishing after close stops touching
        /// controls.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Assigned only when a run succeeds, and read by Apply.
        /// </summary>
        private NozzleOptimizer.OptimizeResult _result;
        /// <summary>
        /// True while code is writing one of the two linked boxes, so the other box's handler
        /// returns instead of writing back.
        /// </summary>
        private bool _syncingAmbient;

        public bool IsSweepRunning { get { return _running; } }

        /// <summary>
        /// Only builds the controls and leaves _motor null, so Run and the other handlers that read
        /// the motor need the overload below.
        /// </summary>
        public NozzleOptimizerWindow()
        {
            InitializeComponent();
        }

        public NozzleOptimizerWindow(Motor motor, int linearUnit, int pressureUnit, bool metricUnits,
                                     Action<double> applyExitDia, Action<Plot> applyPlotTheme) : this()
        {
            // The motor is required, but both callbacks are optional.
            _motor = motor ?? throw new ArgumentNullException("motor");
            _linearUnit = linearUnit;
            _pressureUnit = pressureUnit;
            _metricUnits = metricUnits;
            _applyExitDia = applyExitDia;
            _applyPlotTheme = applyPlotTheme;

            AmbientLabel.Text = "Optimize for ambient (" + PressureSuffix + "):";
            AmbientHint.Text = _metricUnits ? "101.4 KPa is sea level" : "14.7 psi is sea level";
            // The motor stores ambient pressure in psi; it is shown in the caller's pressure unit,
            // rounded to 4 places.
            AmbientBox.Text = Fmt(ToDisplayPressure(_motor.AmbientPressure), 4);
            CurrentExitText.Text = Fmt(ToDisplayLinear(_motor.NozzleExitDia), 3) + " " + LinearSuffix;

            OptAltitudeLabel.Text = "...or for elevation ASL (" + AltitudeSuffix + "):";
            OptAltitudeHint.Text = _metricUnits
                ? "300 m 97.8 | 1500 m 84.6 | 3000 m 70.1 | 15 km 12.0 KPa"
                : "1k ft 14.17 | 5k 12.23 | 10k 10.11 | 50k 1.68 psi";
            // The elevation box is derived from the pressure just placed, so it is filled after
            // it.
            SyncAltitudeFromPressure();

            // The climb defaults off, but conjuring up an altitude to put in the boxes is the friction the whole
            // feature exists to remove - offer the motor's own climb when the motor is the thing being designed.
            OptPadLabel.Text = "Pad elevation ASL (" + AltitudeSuffix + "):";
            OptBurnoutLabel.Text = "Burnout elevation ASL (" + AltitudeSuffix + "):";
            // Pad and burnout are filled from the motor only when the motor has its own ramp.
            // Otherwise they stay empty until OnOptClimbToggled seeds them.
            if (_motor.AmbientAltitudeRamp)
            {
                OptPadBox.Text = FmtAltitude(_motor.AmbientStartAltitudeFt);
                OptBurnoutBox.Text = FmtAltitude(_motor.AmbientEndAltitudeFt);
                OptClimbCheck.IsChecked = true;
            }
            // Runs even when the box was not ticked, so the climb fields start hidden and the
            // single-altitude boxes start enabled.
            UpdateClimbVisibility();

            InitPlot();
        }

        private string LinearSuffix { get { return _metricUnits ? "mm" : "in"; } }
        private string PressureSuffix { get { return _metricUnits ? "KPa" : "psi"; } }
        private string ImpulseSuffix { get { return _metricUnits ? "N-sec" : "lb-sec"; } }

        /// <summary>
        /// Each ToDisplay/ToNative pair is a mutual inverse; ToNative is applied to what the user
        /// types.
        /// </summary>
        private double ToDisplayLinear(double inches) { return UnitConversions.ValueUnitCheck(inches, LinearInchUnit, _linearUnit); }
        private double ToNativeLinear(double shown) { return UnitConversions.ValueUnitCheck(shown, _linearUnit, LinearInchUnit); }
        private double ToDisplayPressure(double psi) { return UnitConversions.ValueUnitCheck(psi, PressurePsiUnit, _pressureUnit); }
        private double ToNativePressure(double shown) { return UnitConversions.ValueUnitCheck(shown, _pressureUnit, PressurePsiUnit); }
        private string AltitudeSuffix { get { return _metricUnits ? "m" : "ft"; } }

        // Back pressure and elevation ASL are two readings of one thing, and the sweeps only ever see the pressure.
        // Keep the boxes tied: type a pressure, see the altitude it corresponds to; type an altitude, the pressure
        // becomes the one ISA gives at that elevation. The atmosphere is one relation, not two fields to agree.
        private void SyncAltitudeFromPressure()
        {
            if (_syncingAmbient) return;
            _syncingAmbient = true;
            try
            {
                double v;
                // Empty, unparseable, zero or negative pressure blanks the elevation box, because
                // no elevation corresponds to it.
                if (!double.TryParse((AmbientBox.Text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) || v <= 0)
                {
                    OptAltitudeBox.Text = "";
                    return;
                }
                // Written with the "0" format and no digit grouping, so OnOptAltitudeTextChanged
                // can parse it back with NumberStyles.Float.
                OptAltitudeBox.Text = AltitudeShownRaw(ToNativePressure(v)).ToString("0", CultureInfo.InvariantCulture);
            }
            finally { _syncingAmbient = false; }
        }

        // The altitude the standard atmosphere puts at a back pressure, in the units shown.
        private double AltitudeShownRaw(double psi)
        {
            double ft = Atmosphere.AltitudeFtAtPressurePsi(psi);
            double shown = _metricUnits ? ft / FeetPerMetre : ft;
            // Rounded to whole units, away from zero, so a typed whole number can be compared with
            // it exactly in OnOptAltitudeTextChanged.
            return Math.Round(shown, MidpointRounding.AwayFromZero);
        }

        private string AltitudeShown(double psi)
        {
            // The digit grouping is for summary text only; this string is never written into a box
            // that gets parsed.
            return AltitudeShownRaw(psi).ToString("#,##0", CultureInfo.InvariantCulture);
        }

        private void OnAmbientTextChanged(object sender, TextChangedEventArgs e)
        {
            SyncAltitudeFromPressure();
        }

        /// <summary>
        /// Whole units with no grouping, so TryParseAltitudeFt can read it back.
        /// </summary>
        private string FmtAltitude(double nativeFeet)
        {
            double shown = _metricUnits ? nativeFeet / FeetPerMetre : nativeFeet;
            return shown.ToString("0", CultureInfo.InvariantCulture);
        }

        // The altitude boxes arrive in shown units; everything downstream is native feet.
        private bool TryParseAltitudeFt(TextBox box, out double feet)
        {
            // Feet stays 0 on failure. Negative values parse and are accepted.
            feet = 0;
            double shown;
            if (!double.TryParse((box.Text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out shown)) return false;
            feet = _metricUnits ? shown * FeetPerMetre : shown;
            return true;
        }

        private bool ClimbMode { get { return OptClimbCheck.IsChecked == true; } }

        private void OnOptClimbToggled(object sender, RoutedEventArgs e)
        {
            // Only an empty pad box triggers seeding, and then both pad and burnout take the
            // single elevation, so the climb starts with zero length at the current altitude. Pad
            // text the user already typed is kept.
            if (ClimbMode && string.IsNullOrWhiteSpace(OptPadBox.Text))
            {
                OptPadBox.Text = OptAltitudeBox.Text;
                OptBurnoutBox.Text = OptAltitudeBox.Text;
            }
            UpdateClimbVisibility();
        }

        private void UpdateClimbVisibility()
        {
            // Called on both directions of the toggle and from the constructor.
            bool on = ClimbMode;
            OptPadLabel.IsVisible = on;
            OptPadBox.IsVisible = on;
            OptBurnoutLabel.IsVisible = on;
            OptBurnoutBox.IsVisible = on;
            OptClimbHint.IsVisible = on;
            OptClimbHint.Text = on ? "back pressure falls across the burn" : "";

            // One altitude and a climb are alternatives; a single pressure box sitting beside them would read as if
            // it still constrained the climb, and it does not.
            AmbientBox.IsEnabled = !on;
            OptAltitudeBox.IsEnabled = !on;
        }

        private void OnOptAltitudeTextChanged(object sender, TextChangedEventArgs e)
        {
            // Set while SyncAltitudeFromPressure writes this box, which stops the two handlers
            // from bouncing off each other.
            if (_syncingAmbient) return;
            double altShown;
            // A partial entry such as an empty box or a lone minus sign leaves the pressure
            // untouched.
            if (!double.TryParse((OptAltitudeBox.Text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out altShown)) return;

            // Only rewrite the pressure box when the typed number is not already the one its own altitude reads
            // back as - otherwise every keystroke fights the pressure box's own sync.
            double pressure;
            // If the current pressure already reads back, after the same rounding, as the typed
            // elevation, nothing is written. This keeps a typed pressure instead of replacing it
            // with a 4-place ISA value.
            if (double.TryParse((AmbientBox.Text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out pressure) && pressure > 0
                && AltitudeShownRaw(ToNativePressure(pressure)) == altShown) return;

            // When this write reaches OnAmbientTextChanged, SyncAltitudeFromPressure sees the flag
            // and leaves the elevation the user is typing alone.
            _syncingAmbient = true;
            try
            {
                double altFt = _metricUnits ? altShown * FeetPerMetre : altShown;
                AmbientBox.Text = Fmt(ToDisplayPressure(Atmosphere.PressurePsiAtAltitudeFt(altFt)), 4);
            }
            finally { _syncingAmbient = false; }
        }

        /// <summary>
        /// Chooses the target from _metricUnits rather than from a caller-supplied unit: N-sec when
        /// metric, otherwise lbf-sec to lbf-sec.
        /// </summary>
        private double ToDisplayImpulse(double lbfSec) { return UnitConversions.ValueUnitCheck(lbfSec, ImpulseLbfSecUnit, _metricUnits ? ImpulseNewtonSecUnit : ImpulseLbfSecUnit); }

        private static string Fmt(double value, int places)
        {
            // Rounds first, then prints up to that many decimals with trailing zeros dropped. For
            // example, Fmt(2.50, 3) gives "2.5".
            return Math.Round(value, places).ToString("0." + new string('#', places), CultureInfo.InvariantCulture);
        }

        private void InitPlot()
        {
            var plot = SweepPlot.Plot;
            plot.Clear();
            PlotInteractions.DisableBenchmarkGesture(SweepPlot);
            // The theme is applied after Clear and before the labels, the same order PlotCurve
            // uses.
            if (_applyPlotTheme != null) _applyPlotTheme(plot);
            plot.XLabel("Nozzle exit diameter (" + LinearSuffix + ")");
            plot.YLabel("Total impulse (" + ImpulseSuffix + ")");
            SweepPlot.Refresh();
        }

        private async void OnRunClicked(object sender, RoutedEventArgs e)
        {
            // A second click while a sweep runs is ignored.
            if (_running) return;

            // A blank box falls back to the motor's stored ambient pressure; a non-blank box must
            // parse as a number above zero.
            double ambientNative = _motor.AmbientPressure;
            if (!string.IsNullOrWhiteSpace(AmbientBox.Text))
            {
                double typed;
                if (!double.TryParse(AmbientBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out typed) || typed <= 0)
                {
                    await new AlertWindow("Find Best Nozzle Exit Diameter",
                        "Ambient pressure must be a number greater than zero. At zero back pressure there is no optimum to find - a bigger cone is always better in a vacuum.").ShowDialog(this);
                    return;
                }
                ambientNative = ToNativePressure(typed);
            }

            // Options always carry a pressure; climb mode adds the ramp altitudes on top of it.
            var options = new NozzleOptimizer.OptimizeOptions { AmbientPressurePsi = ambientNative };

            if (ClimbMode)
            {
                double padFt, burnoutFt;
                if (!TryParseAltitudeFt(OptPadBox, out padFt) || !TryParseAltitudeFt(OptBurnoutBox, out burnoutFt))
                {
                    await new AlertWindow("Find Best Nozzle Exit Diameter",
                        "Optimizing across a climb needs both a pad elevation and a burnout elevation, as numbers. Untick the climb box to size the cone for a single altitude instead.").ShowDialog(this);
                    return;
                }
                // Pad and burnout can come in either order. The lower elevation has the highest
                // pressure, so if even that is zero or less, no point on the climb has back
                // pressure.
                if (Atmosphere.PressurePsiAtAltitudeFt(Math.Min(padFt, burnoutFt)) <= 0)
                {
                    await new AlertWindow("Find Best Nozzle Exit Diameter",
                        "There is effectively no back pressure anywhere in that climb, so there is no optimum to find - a bigger cone is always better in a vacuum.").ShowDialog(this);
                    return;
                }
                options.RampStartAltitudeFt = padFt;
                options.RampEndAltitudeFt = burnoutFt;
            }

            _cts = new CancellationTokenSource();

            // Switched before the await so Stop is visible and the inputs are locked for the whole
            // sweep.
            SetRunning(true);
            StatusLabel.Text = "Sweeping exit diameters...";
            SummaryLabel.Text = "";
            ApplyButton.IsEnabled = false;

            // Progress<T> captures the UI context when it is built here, so OnProgress runs on the
            // UI thread.
            var progress = new Progress<NozzleOptimizer.OptimizeProgress>(OnProgress);

            NozzleOptimizer.OptimizeResult result = null;
            string error = null;
            try
            {
                var token = _cts.Token;
                // The token goes both to Task.Run and to the sweep. A stop can surface either as
                // the exception caught below or as a returned result with Cancelled set.
                result = await Task.Run(() => NozzleOptimizer.Run(_motor, options, progress, token), token);
            }
            catch (OperationCanceledException) { /* Stop button - result stays null */ }
            catch (Exception ex)
            {
                error = ex.Message;
                ActivityLog.Log("NozzleOptimize", "Failed: " + ex);
            }

            // After the window closes, the controls are no longer updated; OnClosed has already
            // cancelled the sweep.
            if (_closed) return;
            SetRunning(false);

            if (error != null)
            {
                StatusLabel.Text = "The sweep did not finish: " + error;
                return;
            }
            // A null result with no error only comes from the OperationCanceledException path.
            if (result == null)
            {
                StatusLabel.Text = "Stopped. The motor's nozzle is unchanged.";
                return;
            }
            if (!result.Succeeded)
            {
                StatusLabel.Text = result.FailureMessage;
                return;
            }

            _result = result;
            ShowResult(result);
        }

        private void OnProgress(NozzleOptimizer.OptimizeProgress p)
        {
            if (_closed) return;
            // A zero ceiling is skipped to avoid dividing by zero. The ceiling is an estimate, so
            // the percentage is capped at 100.
            if (p.SimulationCeiling > 0)
                SweepProgress.Value = Math.Min(100, 100.0 * p.SimulationsRun / p.SimulationCeiling);

            StatusLabel.Text = string.Format(CultureInfo.InvariantCulture,
                "Pass {0} of {1} - simulation {2} of about {3}. Best so far: {4} {5} at {6} {7}.",
                p.Pass, p.PassCount, p.SimulationsRun, p.SimulationCeiling,
                Fmt(ToDisplayImpulse(p.BestImpulse), 1), ImpulseSuffix,
                Fmt(ToDisplayLinear(p.BestExitDia), 3), LinearSuffix);
        }

        private void ShowResult(NozzleOptimizer.OptimizeResult result)
        {
            double bestDispDia = ToDisplayLinear(result.BestExitDia);
            double curDispDia = ToDisplayLinear(result.OriginalExitDia);
            // Width of the range of diameters that keep 99.5% of the best impulse; it is shown
            // only when positive.
            double bandWidth = ToDisplayLinear(result.ToleranceBand(0.005));

            StatusLabel.Text = string.Format(CultureInfo.InvariantCulture,
                "Best exit diameter {0} {1} (expansion ratio {2}), against the current {3} {1}. Total impulse {4} {5}, {6}{7}% versus the motor as designed.",
                Fmt(bestDispDia, 3), LinearSuffix, Fmt(result.BestExpansionRatio, 2),
                Fmt(curDispDia, 3),
                Fmt(ToDisplayImpulse(result.BestImpulse), 1), ImpulseSuffix,
                result.ImpulseGain >= 0 ? "+" : "", Fmt(result.ImpulseGain * 100.0, 2));

            var notes = new System.Text.StringBuilder();
            if (result.UsedRamp)
            {
                // The closed form below is evaluated at ONE back pressure - say which one, or a closed-form curve
                // can read as an error when it is really a different sizing.
                notes.Append(string.Format(CultureInfo.InvariantCulture,
                    "Optimized across a climb from {0} to {1} {2}. ",
                    FmtAltitude(result.RampStartAltitudeFt), FmtAltitude(result.RampEndAltitudeFt), AltitudeSuffix));
            }
            // A band of zero or less is left out of the summary.
            if (bandWidth > 0)
                notes.Append(string.Format(CultureInfo.InvariantCulture,
                    "Anything within about {0} {1} of that keeps 99.5% of the impulse. ",
                    Fmt(bandWidth, 3), LinearSuffix));
            notes.Append(string.Format(CultureInfo.InvariantCulture,
                result.UsedRamp
                    ? "Closed-form ideal optimum {0} {1} (expansion ratio {2}) at MEOP {3} {4} over ambient {5} {4} ({8} {9}, the midpoint of the climb), gamma {6}. {7} simulations"
                    : "Closed-form ideal optimum {0} {1} (expansion ratio {2}) at MEOP {3} {4} over ambient {5} {4} ({8} {9}), gamma {6}. {7} simulations",
                Fmt(ToDisplayLinear(result.ClosedFormExitDia), 3), LinearSuffix, Fmt(result.ClosedFormExpansionRatio, 2),
                Fmt(ToDisplayPressure(result.MeopPsi), 0), PressureSuffix, Fmt(ToDisplayPressure(result.AmbientPressurePsi), 1),
                Fmt(result.Gamma, 3), result.SimulationsRun,
                AltitudeShown(result.AmbientPressurePsi), AltitudeSuffix));
            // Completes the sentence that ends with the simulation count, adding the refined step
            // when one was reached.
            notes.Append(result.FineStepAchieved > 0
                ? string.Format(CultureInfo.InvariantCulture, ", refined to {0} {1}.", Fmt(ToDisplayLinear(result.FineStepAchieved), 4), LinearSuffix)
                : ".");

            if (result.ClosedFormExitDia > 0)
            {
                // Guarded by the positive check above. For example, best 1.0 in against
                // closed-form 1.2 in gives 0.833, which is below 0.9, so the note is added.
                double ratio = result.BestExitDia / result.ClosedFormExitDia;
                // The closed form assumes the chamber sits at MEOP. When a pressure curve says otherwise the two are
                // answering different questions, and they will disagree by much more than 10% - that is the curve
                // working, not a fault in either one.
                if (ratio < 0.9 || ratio > 1.1)
                    notes.Append(" The two disagree by more than 10%, which is normal when a motor spends little of its burn near peak pressure - the swept answer is the one measured on this motor's actual pressure trace.");
            }
            // A stopped sweep can still return a result that succeeded, so Apply stays available
            // for the best diameter found so far.
            if (result.Cancelled)
                notes.Append(" Stopped early, so the curve is incomplete and the best shown is only the best of what was swept.");

            SummaryLabel.Text = notes.ToString();
            ApplyButton.IsEnabled = true;

            PlotCurve(result);
            // Logged in native inches. The custom format prints the gain as a signed percent, so
            // 0.0123 becomes "+1.23%".
            ActivityLog.Log("NozzleOptimize", string.Format(CultureInfo.InvariantCulture,
                "best {0:0.####} in vs current {1:0.####} in, {2:+0.##%;-0.##%}, {3} sims",
                result.BestExitDia, result.OriginalExitDia, result.ImpulseGain, result.SimulationsRun));
        }

        private void PlotCurve(NozzleOptimizer.OptimizeResult result)
        {
            var plot = SweepPlot.Plot;
            plot.Clear();
            if (_applyPlotTheme != null) _applyPlotTheme(plot);

            // Each swept point is mapped into display units in the order result.Points gives.
            double[] xs = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(result.Points, p => ToDisplayLinear(p.ExitDia)));
            double[] ys = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(result.Points, p => ToDisplayImpulse(p.TotalImpulse)));

            var line = plot.Add.ScatterLine(xs, ys);
            line.LineWidth = 2;
            line.LegendText = "Total impulse";

            var marker = plot.Add.Marker(ToDisplayLinear(result.BestExitDia), ToDisplayImpulse(result.BestImpulse));
            marker.MarkerShape = MarkerShape.FilledSquare;
            marker.MarkerSize = 12;
            marker.LegendText = "Optimum";

            var current = plot.Add.VerticalLine(ToDisplayLinear(result.OriginalExitDia));
            current.LineWidth = 1;
            current.LinePattern = LinePattern.Dashed;
            current.LegendText = "Current";

            // The closed-form line is drawn only when that diameter is positive, matching the
            // ratio check in ShowResult.
            if (result.ClosedFormExitDia > 0)
            {
                var closed = plot.Add.VerticalLine(ToDisplayLinear(result.ClosedFormExitDia));
                closed.LineWidth = 1;
                closed.LinePattern = LinePattern.Dotted;
                closed.LegendText = "Closed-form ideal";
            }

            plot.XLabel("Nozzle exit diameter (" + LinearSuffix + ")");
            plot.YLabel("Total impulse (" + ImpulseSuffix + ")");
            plot.ShowLegend();
            // Autoscales after every plottable is added, so the axes take in the curve and both
            // vertical lines.
            plot.Axes.AutoScale();

            // The placeholder is replaced on the first result and stays hidden after that.
            PlotPlaceholder.IsVisible = false;
            SweepPlot.IsVisible = true;
            SweepPlot.Refresh();
        }

        /// <summary>Applies the optimum back to the caller's working design. Saving is the caller's to do, via the
        /// normal Save button: this window must not write files behind the editor's back, or "Cancel" stops meaning
        /// anything.</summary>
        private void OnApplyClicked(object sender, RoutedEventArgs e)
        {
            // _result is set only on success, so Apply does nothing before a successful run. It
            // may be clicked more than once.
            if (_result == null || !_result.Succeeded) return;
            if (_applyExitDia != null) _applyExitDia(_result.BestExitDia);
            StatusLabel.Text = "Applied " + Fmt(ToDisplayLinear(_result.BestExitDia), 3) + " " + LinearSuffix + ". Save the motor to keep it.";
        }

        private void OnStopClicked(object sender, RoutedEventArgs e)
        {
            // _cts is null until the first run.
            if (_cts != null) _cts.Cancel();
        }

        private void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SetRunning(bool running)
        {
            _running = running;
            RunButton.IsVisible = !running;
            StopButton.IsVisible = running;
            // In climb mode the pressure and elevation boxes stay disabled after a run, matching
            // UpdateClimbVisibility.
            AmbientBox.IsEnabled = !running && !ClimbMode;
            OptAltitudeBox.IsEnabled = !running && !ClimbMode;
            OptClimbCheck.IsEnabled = !running;
            // Pad and burnout are re-enabled whether or not climb mode is on; when it is off they
            // are hidden anyway.
            OptPadBox.IsEnabled = !running;
            OptBurnoutBox.IsEnabled = !running;
            SweepProgress.IsVisible = running;
            // Reset on both start and stop, so each run's bar begins at zero.
            SweepProgress.Value = 0;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Set before cancelling so anything that resumes after the cancel already sees the
            // window as closed.
            _closed = true;
            if (_cts != null) _cts.Cancel();
            base.OnClosed(e);
        }
    }
}
