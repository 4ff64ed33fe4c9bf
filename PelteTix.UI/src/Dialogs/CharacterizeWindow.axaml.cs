using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

using PelteTix.Core;
using static PelteTix.Core.Characterization;
using PelteTix.UI.Diagnostics;
using PelteTix.UI.Session;

namespace PelteTix.UI.Dialogs;

/// <summary>
/// Fits a propellant's burn-rate coefficients to an imported static test trace. C* and density are
/// fixed inputs taken from the propellant the run is based on - only <c>a</c> and <c>n</c> are fitted.
/// </summary>
public partial class CharacterizeWindow : Window
{
    //  The basis propellant, motor file name, burn-time convention and propellant database save are
    //  passed in, not reached for through the active motor.
    readonly DataTable? _testData;
    readonly bool _metricUnits;
    readonly Action? _refreshGraph;
    readonly Func<double, double, double, Task<string?>>? _saveNewPropellantAsync;
    readonly Func<double, double, double, Task<bool>>? _updatePropellantAsync;
    readonly Action? _restoreMotor;
    readonly double _cstar;
    readonly Propellant? _basis;
    readonly BurnTimeConvention _burnTimeConvention;
    readonly double _burnTimeCustomFraction;
    readonly Action _savePropellantDatabase;
    readonly string _motorFileName;

    CancellationTokenSource? _cts;
    Task? _runningTask;
    bool _running;
    bool _closed;
    bool _hasFit;
    double _fittedA;
    double _fittedN;

    /// <summary>True while a search is in flight. MainWindow checks this before silently
    /// swapping the motor behind the window's back.</summary>
    public bool IsSearchRunning => _running;

    public CharacterizeWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() runs InitializeComponent first, so the named controls exist before this
    /// constructor fills them in.
    /// </summary>
    public CharacterizeWindow(
        Propellant basis,
        DataTable? testData,
        bool metricUnits,
        Action? refreshGraph,
        Func<double, double, double, Task<string?>>? saveNewPropellantAsync,
        Func<double, double, double, Task<bool>>? updatePropellantAsync,
        Action? restoreMotor,
        BurnTimeConvention burnTimeConvention = BurnTimeConvention.Custom,
        double burnTimeCustomFraction = 0.05,
        Action? savePropellantDatabase = null,
        string? motorFileName = null) : this()
    {
        _basis = basis;
        // The motor name, burn-time convention and propellant database all travel with the window
        // instead of being read off the active motor.
        _motorFileName = motorFileName ?? "";
        _burnTimeConvention = burnTimeConvention;
        _burnTimeCustomFraction = burnTimeCustomFraction;
        // A no-op default lets the add-point handler call the save unconditionally.
        _savePropellantDatabase = savePropellantDatabase ?? (() => { });
        _testData = testData;
        _metricUnits = metricUnits;
        _refreshGraph = refreshGraph;
        _saveNewPropellantAsync = saveNewPropellantAsync;
        _updatePropellantAsync = updatePropellantAsync;
        _restoreMotor = restoreMotor;
        // Without a basis C* is 0. That is allowed for display, but a new propellant cannot be
        // saved with it.
        _cstar = basis?.CStar ?? 0;

        BasisText.Text = basis?.Name ?? "(none)";
        UpdatePropellantButton.Content = basis == null ? "_Update Propellant" : $"_Update '{basis.Name}'";
        CStarLabel.Text = metricUnits ? "C* (m/sec):" : "C* (ft/sec):";
        DensityLabel.Text = metricUnits ? "Density (g/cc):" : "Density (lb/in^3):";
        // Only the display is converted. _cstar itself stays in ft/sec for the fit and the save.
        CStarBox.Text = Fmt(metricUnits
            ? UnitConversions.ConvertFTSEC_MSEC(_cstar)
            : _cstar);
        DensityBox.Text = Fmt(metricUnits
            ? UnitConversions.ConvertLBcuIN_GCC(basis?.Density ?? 0)
            : (basis?.Density ?? 0));
        TestDataText.Text = testData == null
            ? "(none selected)"
            : $"'{testData.TableName}' - {testData.Rows.Count} point(s)";

        //  Until a fit exists, the fitted boxes show the propellant's current a and n.
        FittedABox.Text = Fmt(basis?.GetBallisticA(0) ?? 0);
        FittedNBox.Text = Fmt(basis?.GetBallisticN(0) ?? 0);
    }

    //-----------------------------------------------------------------------------------------

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        //  "Characterize" is the action this window exists for, so it takes the initial focus.
        CharacterizeButton?.Focus();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Set before cancelling so every handler still awaiting work sees the window as closed
        // when it resumes, and stops touching controls.
        _closed = true;
        _cts?.Cancel();

        //  A simulation may still be writing to the motor. Restoring it here would silently swap what
        //  MainWindow is displaying behind its back, so the restore waits for the work to finish.
        var pending = _runningTask;
        // The restore runs only once the running task has finished, whether it completed, faulted
        // or was cancelled. Post puts it back on the UI thread, because the continuation runs on a
        // pool thread.
        if (pending != null && !pending.IsCompleted)
        {
            pending.ContinueWith(_ =>
                Dispatcher.UIThread.Post(() => _restoreMotor?.Invoke()));
        }
        else
        {
            _restoreMotor?.Invoke();
        }

        base.OnClosed(e);
    }

    //-----------------------------------------------------------------------------------------

    /// <summary>
    /// "Measure and Add Point": measures a single per-firing burn-rate datum from this firing and offers
    /// to store it against the basis propellant.
    ///
    /// This runs no simulation and assumes no <c>a</c> or <c>n</c>. Collected across firings at
    /// distinctly different chamber pressures, these points make the a/n fit well posed.
    /// </summary>
    async void OnAddPointClicked(object? sender, RoutedEventArgs e)
    {
        if (_running || !TryReadDensity(out _))
            return;

        if (_basis == null)
        {
            StatusLabel.Text = "This run is not based on a propellant, so there is nowhere to store a measured point. " +
                               "Assign a propellant to the motor's grains first.";
            return;
        }

        var datum = BurnRateDatum.Extract(
            AppSession.CurrentMotor, _testData,
            _burnTimeConvention, _burnTimeCustomFraction);

        if (!datum.Succeeded)
        {
            StatusLabel.Text = datum.FailureMessage!;
            return;
        }

        var point = datum.ToPoint(_testData?.TableName ?? "", _motorFileName);

        // Created here if missing, so the duplicate check and the Remove/Add below always have a
        // list to work with.
        _basis.BurnRateData ??= new List<BurnRateDataPoint>();
        var check = BurnRateData.CheckForDuplicate(_basis.BurnRateData, point);

        var message = new StringBuilder();
        message
            .Append("Measured burn rate for this firing:\n\n")
            .Append($"    {point.Rate.ToString("0.####", CultureInfo.InvariantCulture)} in/sec ")
            .Append($"at {point.Pressure.ToString("0.#", CultureInfo.InvariantCulture)} psi\n")
            .Append($"    web {point.Web.ToString("0.####", CultureInfo.InvariantCulture)} in over ")
            .Append($"{point.BurnTime.ToString("0.###", CultureInfo.InvariantCulture)} sec, ")
            .Append($"throat {point.ThroatDia.ToString("0.####", CultureInfo.InvariantCulture)} in\n\n")
            .Append($"Add this to '{_basis.Name}'?");

        foreach (var warning in datum.Warnings)
            message.Append("\n\n").Append(warning);
        if (check.Kind != DuplicateKind.None)
            message.Append("\n\n").Append(check.Message);

        bool confirmed = await new ConfirmDialog(
            check.Blocks ? "This firing is already recorded" : "Add measured point",
            message.ToString(),
            check.Blocks ? "Replace" : "Add",
            "Cancel").ShowDialog<bool>(this);

        // The confirm dialog can outlive the window, so nothing is stored after a close.
        if (!confirmed || _closed)
            return;

        // A blocking duplicate is replaced rather than added alongside, so the firing count does
        // not grow.
        if (check.Blocks && check.Existing != null)
            _basis.BurnRateData.Remove(check.Existing);

        _basis.BurnRateData.Add(point);
        _savePropellantDatabase();

        // A null description means the data set is ready to fit.
        string readiness = BurnRateData.DescribeFitReadiness(_basis.BurnRateData)
            ?? "This data set can now be fitted - see the propellant's Burn Rate Data window.";

        StatusLabel.Text = $"{(check.Blocks ? "Replaced" : "Added")} a measured point on '{_basis.Name}' - " +
                           $"{_basis.BurnRateData.Count} firing(s) now recorded. " + readiness;

        ActivityLog.Log("Characterize",
            $"{(check.Blocks ? "Replaced" : "Added")} measured point on " +
            $"'{_basis.Name}': {point}");
    }

    async void OnCharacterizeClicked(object? sender, RoutedEventArgs e)
    {
        if (_running || !TryReadDensity(out double density))
            return;

        var motor = AppSession.CurrentMotor;

        SetRunning(true);
        StatusLabel.Text = "Starting...";
        BestLabel.Text = "";
        SearchProgress.Value = 0;
        SearchProgress.IsVisible = true;
        ActivityLog.Log("Characterize",
            $"Search started against '{_testData?.TableName}' " +
            $"(cstar={_cstar:0.#}, density={density:0.#####})");

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        var sink = new ProgressSink(this);
        var options = new CharacterizeOptions
        {
            BurnTime = _burnTimeConvention,
            BurnTimeCustomFraction = _burnTimeCustomFraction
        };

        CharacterizeResult result;
        try
        {
            var task = Task.Run(() => Characterization.Run(
                motor, _testData!, _cstar, density, options, sink, ct));
            _runningTask = task;
            result = await task;
        }
        catch (Exception ex)
        {
            SetRunning(false);
            SearchProgress.IsVisible = false;
            StatusLabel.Text = "Characterization failed: " + ex.Message;
            ActivityLog.LogException("Characterize threw", ex);
            return;
        }
        finally
        {
            // Cleared on success, failure and closing alike, so OnClosed never waits on a task
            // that has already ended.
            _runningTask = null;
        }

        SetRunning(false);
        SearchProgress.IsVisible = false;

        // After the await the window may have closed. The motor restore is left to OnClosed, so
        // nothing is recorded or graphed.
        if (_closed) return;

        // A stopped search that found a candidate comes back Succeeded with the best one so far, so
        // any result that did not succeed has no fit to show.
        if (!result.Succeeded)
        {
            StatusLabel.Text = result.FailureMessage!;
            ActivityLog.Log("Characterize", "Search failed: " + result.FailureMessage);
            await new AlertWindow("Characterize Propellant", result.FailureMessage!).ShowDialog(this);
            return;
        }

        _hasFit = true;
        _fittedA = result.A;
        _fittedN = result.N;
        FittedABox.Text = result.A.ToString("F6", CultureInfo.InvariantCulture);
        FittedNBox.Text = result.N.ToString("F4", CultureInfo.InvariantCulture);

        ApplyButton.IsEnabled = true;
        NewPropellantButton.IsEnabled = true;
        UpdatePropellantButton.IsEnabled = _basis != null;

        StatusLabel.Text = result.Cancelled
            ? $"Stopped after {result.SimulationsRun} simulation(s) - showing the best fit found so far."
            : $"Complete - {result.SimulationsRun} simulation(s).";

        BestLabel.Text = $"Best fit:  a = {result.A:F6}   n = {result.N:F4}   score = {result.Score:F6} " +
                         "(lower is better; 0 would match the test trace's peak, average, burn time and impulse " +
                         "exactly). Use \"Save as New Propellant\" to keep it." +
                         DescribeBurnWindow(result.Features);

        if (!string.IsNullOrEmpty(result.Warning))
        {
            BestLabel.Text += Environment.NewLine + Environment.NewLine + result.Warning;
            ActivityLog.Log("Characterize", "Implausible fit: " + result.Warning.Replace(Environment.NewLine, " "));
        }

        ActivityLog.Log("Characterize",
            $"{(result.Cancelled ? "Stopped" : "Complete")} - " +
            $"a={result.A:0.######} n={result.N:0.####} score={result.Score:0.######} " +
            $"after {result.SimulationsRun} sim(s)");

        //  The implausible-fit warning is also raised as an alert, except in a headless session.
        if (!string.IsNullOrEmpty(result.Warning) && !AppSession.IsHeadless())
            await new AlertWindow("Characterize Propellant", result.Warning!).ShowDialog(this);

        // The alert can outlive the window; OnClosed has then already put the motor back.
        if (_closed) return;

        // The result is graphed straight away, using the same density that was fitted against.
        await ApplyFitToGraphAsync(density);
    }

    static string DescribeBurnWindow(TestDataFeatures? features)
    {
        if (features == null) return "";

        if (!features.BurnWindowDetected)
        {
            return Environment.NewLine +
                   $"No clear ignition rise and tail-off could be found in this trace, so " +
                   $"the whole recorded span ({features.BurnTime:F3} s) was scored as the burn. If the file " +
                   $"carries a long tail past burnout, that will bias the fit toward too low an a.";
        }

        var text = Environment.NewLine +
            $"Measured burn: {features.BurnTime:F3} s " +
            $"({features.StartTime:F3}-{features.EndTime:F3} s), " +
            $"mean {features.AveragePressure:F0} psi, peak {features.PeakPressure:F0} psi.";

        // If the detected window covers under 90% of the file, say how much was left out. For
        // example, 0.72 reads "72%".
        if (features.WindowFractionOfTrace < 0.9)
        {
            text += $" That is {features.WindowFractionOfTrace * 100:F0}% of the imported file; the lead-in and " +
                    $"tail-off outside it were excluded from all four scored features.";
        }

        return text;
    }

    void OnStopClicked(object? sender, RoutedEventArgs e)
    {
        _cts?.Cancel();
        // Cancellation takes effect between simulations, so the one in progress runs to the end.
        StatusLabel.Text = "Stopping after the current simulation...";
    }

    //-----------------------------------------------------------------------------------------

    /// <summary>
    /// "Fit Burn Rate Data": the one-step measured-web solution - this firing's burn rate as its web
    /// thickness over its burn time, integrated from the imported pressure trace, and <c>a</c> solved
    /// at the propellant's own <c>n</c>.
    ///
    /// This runs no simulation and no search. What one firing does NOT give is a trustworthy exponent -
    /// a single grain sweeps Kn about 10%, which is too little pressure leverage to read an exponent off.
    /// The fit is reported at the exponent the propellant already carries and, beneath it, with the
    /// exponent left to float, as a sanity check.
    /// </summary>
    async void OnFitClicked(object? sender, RoutedEventArgs e)
    {
        if (_running || !TryReadDensity(out double density))
            return;

        var motor = AppSession.CurrentMotor;

        SetRunning(true);
        StatusLabel.Text = "Simulating...";
        BestLabel.Text = "";

        //  The exponent the propellant already carries is used to hold the fit; an unset or out-of-range
        //  one is not a choice the propellant has made, so the exponent is then allowed to float.
        double heldN = _basis?.GetBallisticN(0) ?? 0;
        // Only an exponent strictly between 0 and 1 is held. A value of 0, which is also what a
        // missing basis gives, or one of 1 or more lets the exponent float, and heldFit then comes
        // back null.
        bool canHold = heldN > 0 && heldN < 1;

        MeasuredWebTraceResult result;
        MeasuredWebTraceResult? floating;
        try
        {
            // Both derivations run one after the other on the same worker, so the UI thread never
            // blocks on either.
            var task = Task.Run(() =>
            {
                //  The free-exponent fit is the sanity check; the held fit, when there is one, is the
                //  answer this window reports.
                var free = MeasuredWebTrace.Derive(motor, _testData, _cstar, density,
                    _burnTimeConvention, _burnTimeCustomFraction);

                MeasuredWebTraceResult? held = canHold
                    ? MeasuredWebTrace.Derive(motor, _testData, _cstar, density,
                        _burnTimeConvention, _burnTimeCustomFraction, heldExponent: heldN)
                    : null;

                return (free, held);
            });
            _runningTask = task;
            var (freeFit, heldFit) = await task;

            // This return sits inside the try, so the finally still clears _runningTask.
            // SetRunning is skipped because the window is gone.
            if (_closed) return;

            floating = freeFit;
            // The held result is the reported answer when it exists; otherwise the free fit is
            // reported on its own.
            result = heldFit ?? freeFit;
        }
        catch (Exception ex)
        {
            SetRunning(false);
            StatusLabel.Text = "Burn rate fit failed: " + ex.Message;
            ActivityLog.LogException("Characterize burn rate fit threw", ex);
            return;
        }
        finally
        {
            _runningTask = null;
        }

        SetRunning(false);

        if (!result.Succeeded)
        {
            StatusLabel.Text = result.FailureMessage!;
            ActivityLog.Log("Characterize", "Burn rate fit failed: " + result.FailureMessage);
            return;
        }

        _hasFit = true;
        _fittedA = result.A;
        _fittedN = result.N;
        FittedABox.Text = result.A.ToString("F6", CultureInfo.InvariantCulture);
        FittedNBox.Text = result.N.ToString("F4", CultureInfo.InvariantCulture);

        ApplyButton.IsEnabled = true;
        NewPropellantButton.IsEnabled = true;
        UpdatePropellantButton.IsEnabled = _basis != null;

        StatusLabel.Text = result.ExponentWasHeld
            ? $"Solved a with n held at this propellant's {heldN:F4}, over {result.SamplesFitted} steady " +
              $"point(s) of {result.Samples.Count}. One firing determines a well; it does not determine n."
            : $"Web integrated from the measured trace over {result.SamplesFitted} steady " +
              $"point(s) of {result.Samples.Count}, in {result.Iterations} pass(es){(result.Converged ? "" : " - did not converge")}.";

        var text = new StringBuilder();
        text.Append($"a = {result.A:F6}   n = {result.N:F4}");
        if (result.ExponentWasHeld)
            text.Append("   (n held, not fitted)");

        //  The floating result is the point of the sanity check, so it is quoted whether or not it is
        //  believable. Its exponent is used for nothing.
        if (result.ExponentWasHeld && floating != null && floating.Succeeded)
        {
            text.Append($"\n\nLetting the exponent float instead gives a = {floating.A:F6}, ")
                .Append($"n = {floating.N:F4}");

            if (floating.Fit != null)
            {
                text.Append($" (R² = {floating.Fit.RSquared:F4}, pressure span " +
                            $"{floating.Fit.PressureSpanRatio:F2}x)");
            }

            text.Append(". Treat that exponent as a sanity check, not a measurement - " +
                        "a single grain sweeps Kn about 10%, which is not enough leverage to read an exponent off. " +
                        "If it lands far from the value above, suspect the geometry or the trace before the propellant.");
        }

        var fit = result.Fit;

        foreach (var warning in result.Warnings)
            text.Append("\n\n").Append(warning);
        if (fit?.Caveat != null)
            text.Append("\n\n").Append(fit.Caveat);

        text.Append("\n\nTo measure the exponent properly, add a point from each of several " +
                    "firings at distinctly different chamber pressures (\"Measure and Add Point\"), then fit across " +
                    "them in the propellant's Burn Rate Data window.");

        BestLabel.Text = text.ToString();
        ActivityLog.Log("Characterize",
            $"Burn rate fit (measured web): a={result.A:0.######} n={result.N:0.####} " +
            $"held={result.ExponentWasHeld} R2={fit?.RSquared ?? 0:0.####} span={fit?.PressureSpanRatio ?? 0:0.##}x " +
            $"over {result.SamplesFitted}/{result.Samples.Count} point(s), {result.Iterations} pass(es), " +
            $"converged={result.Converged}" +
            (floating != null && floating.Succeeded && result.ExponentWasHeld
                ? $"; free-exponent a={floating.A:0.######} n={floating.N:0.####}"
                : ""));
    }

    async void OnApplyClicked(object? sender, RoutedEventArgs e)
    {
        if (!_hasFit || _running)
            return;

        if (!TryReadDensity(out double density))
            return;

        if (!await ApplyFitToGraphAsync(density) || _closed)
            return;

        StatusLabel.Text = "Graphed with the fitted a and n. Nothing has been saved - close this window to put the motor back.";
    }

    /// <summary>False when the re-burn threw; the failure is then shown and logged here.</summary>
    async Task<bool> ApplyFitToGraphAsync(double density)
    {
        // This writes the fitted a and n into the live session motor and re-burns it. The change
        // stays until the window closes and _restoreMotor puts the motor back.
        var motor = AppSession.CurrentMotor;
        SetRunning(true);
        try
        {
            var task = Task.Run(() =>
            {
                Characterization.ApplyFit(motor, _fittedA, _fittedN, _cstar, density);
                motor.TestDataName = _testData?.TableName ?? "";
                return motor.DoBurn(true);
            });
            _runningTask = task;
            await task;
        }
        catch (Exception ex)
        {
            if (!_closed)
                StatusLabel.Text = "Graphing the fit failed: " + ex.Message;
            ActivityLog.LogException("Characterize graphing the fit threw", ex);
            return false;
        }
        finally
        {
            _runningTask = null;
            SetRunning(false);
        }

        if (!_closed)
            _refreshGraph?.Invoke();
        return true;
    }

    //-----------------------------------------------------------------------------------------

    /// <summary>
    /// Writes the fitted <c>a</c> and <c>n</c> back onto the propellant the run was based on, replacing
    /// its current values in the propellant database.
    ///
    /// Unlike <see cref="OnNewPropellantClicked"/> this does not create anything, so it asks first, on a
    /// window that says what will change. It only ever touches the propellant this run was based on.
    /// </summary>
    async void OnUpdatePropellantClicked(object? sender, RoutedEventArgs e)
    {
        if (!_hasFit || _running || _basis == null || _updatePropellantAsync == null)
            return;

        if (!TryReadDensity(out double density))
            return;

        //  Compare against the propellant as it stands now, which may already have been edited.
        double oldA = _basis.GetBallisticA(0);
        double oldN = _basis.GetBallisticN(0);
        double oldDensity = _basis.Density;

        var text = new StringBuilder()
            .Append($"Replace the burn rate coefficients on '{_basis.Name}'?\n\n")
            .Append($"    a:        {Fmt(oldA)}  ->  {Fmt(_fittedA)}\n")
            .Append($"    n:        {Fmt(oldN)}  ->  {Fmt(_fittedN)}\n");

        // The density line appears only when the box value differs from the stored one. Both are
        // in the native lb/in^3 by this point.
        if (density != oldDensity)
            text.Append($"    density:  {Fmt(oldDensity)}  ->  {Fmt(density)}\n");

        text.Append("\nC* is not changed - the fit was run against it.\n\n")
            .Append("This propellant is shared: any other motor file that uses it will simulate " +
                    "with the new values from now on. There is no undo.");

        bool confirmed = await new ConfirmDialog(
            $"Update '{_basis.Name}'",
            text.ToString(),
            "Update",
            "Cancel").ShowDialog<bool>(this);

        if (!confirmed)
            return;

        // A false result leaves the fit and the buttons as they were, so the user can try again.
        if (!await _updatePropellantAsync(_fittedA, _fittedN, density))
            return;

        StatusLabel.Text = $"Updated '{_basis.Name}' - a = {Fmt(_fittedA)}, n = {Fmt(_fittedN)}.";
        BestLabel.Text = "";

        // Clearing _hasFit keeps SetRunning from enabling the save buttons again for a fit that
        // has already been written.
        _hasFit = false;
        ApplyButton.IsEnabled = false;
        NewPropellantButton.IsEnabled = false;
        UpdatePropellantButton.IsEnabled = false;
    }

    async void OnNewPropellantClicked(object? sender, RoutedEventArgs e)
    {
        if (!_hasFit || _running)
            return;

        // A new propellant takes its C* from the basis, so a missing basis (where _cstar is 0) or
        // a non-positive C* is stopped here. Update keeps the existing C* and does not need this
        // check.
        if (_cstar <= 0)
        {
            await new AlertWindow("Save as New Propellant",
                "C* must be a positive value before a new propellant can be saved. " +
                "The propellant this run was based on is missing C* - fix that propellant's C* first, then characterize again.")
                .ShowDialog(this);
            return;
        }

        if (!TryReadDensity(out double density))
            return;

        // An empty or null name means nothing was saved. The fit stays available and the buttons
        // stay enabled.
        string? name = await _saveNewPropellantAsync!(_fittedA, _fittedN, density);
        if (string.IsNullOrEmpty(name))
            return;

        StatusLabel.Text = $"Saved '{name}' and assigned it to every grain.";
        BestLabel.Text = "";

        _hasFit = false;
        ApplyButton.IsEnabled = false;
        NewPropellantButton.IsEnabled = false;
    }

    void OnCloseClicked(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    bool TryReadDensity(out double nativeDensity)
    {
        nativeDensity = 0;

        // Parsing with the invariant culture matches Fmt, so a value this window wrote into the
        // box reads back unchanged. Zero and negative values are rejected along with text that
        // does not parse.
        if (!double.TryParse(DensityBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double value) ||
            value <= 0)
        {
            StatusLabel.Text = "Density must be a positive number.";
            DensityBox.Focus();
            return false;
        }

        // Everything downstream works in lb/in^3. In metric mode the box holds g/cc and is
        // converted here; otherwise it is used as typed.
        nativeDensity = _metricUnits
            ? UnitConversions.ConvertGCC_LBcuIN(value)
            : value;

        return true;
    }

    void SetRunning(bool running)
    {
        _running = running;

        CharacterizeButton.IsEnabled = !running;
        FitButton.IsEnabled = !running;
        DensityBox.IsEnabled = !running;
        StopButton.IsVisible = running;
        // Only the Close button is disabled. The window can still be closed through its frame
        // while work runs, which is why OnClosed cancels and defers the restore.
        CloseButton.IsEnabled = !running;

        //  While work is running the fit cannot be graphed or saved; once it finishes, an existing
        //  fit can be again.
        if (running)
        {
            ApplyButton.IsEnabled = false;
            NewPropellantButton.IsEnabled = false;
            UpdatePropellantButton.IsEnabled = false;
        }
        else if (_hasFit)
        {
            ApplyButton.IsEnabled = true;
            NewPropellantButton.IsEnabled = true;
            UpdatePropellantButton.IsEnabled = _basis != null;
        }
    }

    /// <summary>
    /// Up to six decimals with trailing zeros dropped, so 0.0350000 shows as "0.035" and 2 shows as
    /// "2".
    /// </summary>
    static string Fmt(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);

    //-----------------------------------------------------------------------------------------

    /// <summary>
    /// Pushes progress back to the UI thread at a modest rate.
    /// </summary>
    sealed class ProgressSink : IProgress<CharacterizeProgress>
    {
        //  One update per 100 ms reads as continuous. The graph is capped much lower: a full
        //  redraw of the motor is closer in cost to a simulation than to a label write.
        const int LabelIntervalMs = 100;
        const int GraphIntervalMs = 750;

        readonly CharacterizeWindow _window;
        readonly Stopwatch _sw = Stopwatch.StartNew();
        /// <summary>
        /// Starting both stamps at -1000 lets the very first report through both gates: at about 0
        /// ms, 0 - (-1000) = 1000 clears the 100 ms label interval and the 750 ms graph interval.
        /// </summary>
        long _lastLabelMs = -1000;
        long _lastGraphMs = -1000;

        public ProgressSink(CharacterizeWindow window)
        {
            _window = window;
        }

        public void Report(CharacterizeProgress p)
        {
            long now = _sw.ElapsedMilliseconds;

            //  The graph still tracks a new best, just rate-capped - it is the thing the user is
            //  watching. The label carries the same numbers and is written on its own, faster tick.
            bool graph = p.IsNewBest && now - _lastGraphMs >= GraphIntervalMs;

            // A due graph redraw bypasses the label throttle, so a new best is never dropped just
            // because a label write went out moments before.
            if (!graph && now - _lastLabelMs < LabelIntervalMs)
                return;

            // Any report that gets through also writes the label, so the label clock is reset even
            // when a graph redraw is what let it through.
            _lastLabelMs = now;
            if (graph) _lastGraphMs = now;

            // The worker thread waits here until the UI thread has applied this update, so the
            // search never gets ahead of the label, progress bar or graph redraw it asked for.
            // Report must therefore be called from the background search under Task.Run and never
            // from the UI thread itself.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                _window.StatusLabel.Text = p.Message ??
                    $"Pass {p.Pass} of {p.PassCount} - testing a = {p.A:F5}, n = {p.N:F4}   " +
                    $"({p.SimulationsRun} simulation(s) run)";

                // double.MaxValue stands for no candidate scored yet, so the best line keeps its
                // previous text until there is a real score.
                if (p.BestScore < double.MaxValue)
                {
                    _window.BestLabel.Text =
                        $"Best so far:  a = {p.BestA:F6}   n = {p.BestN:F4}   score = {p.BestScore:F6}";
                }

                if (p.PassCandidateCeiling > 0)
                {
                    // The bar spans all passes. Pass 2 of 4 with 30 of 60 candidates tried gives
                    // 0.5 for the pass and 100 × (1 + 0.5) / 4 = 37.5%. Min keeps a pass that
                    // tries more than its ceiling from overshooting into the next, and Max(1, ...)
                    // avoids dividing by a zero pass count.
                    double passFraction = Math.Min(1.0, (double)p.PassCandidatesTried / p.PassCandidateCeiling);
                    _window.SearchProgress.Value = 100.0 * (p.Pass - 1 + passFraction) / Math.Max(1, p.PassCount);
                }

                if (graph)
                {
                    //  Redraws the main graph so the user can see the fit shaping.
                    _window._refreshGraph?.Invoke();
                }
            }).GetAwaiter().GetResult();
        }
    }
}
