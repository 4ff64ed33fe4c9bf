using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using PelteTix.Core;
using PelteTix.Thermo;
using PelteTix.UI.Dialogs;
using PelteTix.UI.Diagnostics;
using PelteTix.UI.Licensing;
using PelteTix.UI.Session;

namespace PelteTix.UI
{
    public partial class MainWindow : Window
    {
        #region File Menu and Actions

        /// <summary>
        /// Loads the given motor file into the editor - the same effect as File > Open, but
        /// without the file dialog. Used when the application is given a file to open (for
        /// example when a .mot file is double-clicked in a file explorer).
        /// </summary>
        public async void LoadMotorFileFromPathAsync(string? path)
        {
            // If the user declines to discard unsaved changes, nothing is loaded and the current
            // motor is left as it is.
            if (!await ConfirmDiscardUnsavedChangesAsync()) return;
            bool loaded = false;
            try
            {
                AppSession.NewMotor();
                // Disables the window while the file loads in the background. The finally block
                // re-enables it even when LoadFile throws.
                IsEnabled = false;
                try
                {
                    await Task.Run(() => Motor.ReadFromFile(path));
                }
                finally
                {
                    IsEnabled = true;
                }
                loaded = true;
                _currentFilePath = path;
                // A file whose propellant values differ from the loaded ones starts out dirty, so
                // the user is prompted to save.
                _isDirty = Motor.LoadDivergedFromFile;
                RefreshFromMotor();
                ClearPlot();
                StatusText.Text = $"Loaded {Path.GetFileName(path)}" + (_isDirty ? " - propellant values differ from the file; save to update it" : "");
                ActivityLog.Log("File", $"Opened {path}");
                // The recent-files list is updated only after a successful load.
                var recent = RecentFiles.Load();
                recent.Add(path);
                RefreshRecentFilesMenu(recent);
                await TriggerAutoSimulateAsync(silent: true);
            }
            catch (Exception ex)
            {
                if (!loaded)
                {
                    // The previous motor was already replaced, so the editor must no longer point
                    // at the previous file.
                    AppSession.NewMotor();
                    _currentFilePath = null;
                    _isDirty = false;
                    RefreshFromMotor();
                    ClearPlot();
                }
                StatusText.Text = "Open failed";
                await new AlertWindow("Open Failed", $"Error opening file: {ex.Message}").ShowDialog(this);
            }
        }

        #endregion


        #region Grid Navigation Diagnostics

        private async Task DumpGridFocusChainAsync(string spec, bool focusCombo)
        {
            // The spec has the form "index:column:keys", for example "3:Type:Down,Enter". Anything
            // without exactly three parts or a numeric index is ignored with no trace entry.
            string[] p = spec.Split(':');
            if (p.Length != 3 || !int.TryParse(p[0], out int index)) return;

            // The index is matched against GrainRow.Index, not the list position; ri is the
            // position used for GrainGrid.SelectedIndex.
            int ri = _grainRows.ToList().FindIndex(r => r.Index == index);
            GrainRow? row = ri < 0 ? null : _grainRows[ri];
            if (row == null)
            {
                _gridTypeTrace.Add($"'{spec}' -> no such grain row"); return;
            }
            // Any column name other than "Type" (any case) targets the Material combo.
            bool isType = p[1].Equals("Type", StringComparison.OrdinalIgnoreCase);
            var combo = FindCellComboBox(row, isType);
            if (combo == null) { _gridTypeTrace.Add($"'{spec}' -> combo not realized"); return; }

            Interactive focus;
            if (focusCombo)
            {
                // Put the combo (cell waiting state) - focus the open editor.
                GrainGrid.SelectedIndex = ri;
                GrainGrid.CurrentColumn = GrainGrid.Columns.FirstOrDefault(c =>
                    isType ? c.Tag as string == "Type" : c.Tag as string == "Propellant");
                if (!combo.IsDropDownOpen) combo.Focus();
                focus = combo;
            }
            else
            {
                // Target the grid cell before opening the combo.
                GrainGrid.SelectedIndex = ri;
                GrainGrid.CurrentColumn = GrainGrid.Columns.FirstOrDefault(c =>
                    isType ? c.Tag as string == "Type" : c.Tag as string == "Propellant");
                GrainGrid.Focus();
                focus = GrainGrid;
            }

            // Gives the selection and focus changes above time to settle before the first key is
            // sent.
            await Task.Delay(250);
            string[] keys = p[2].Split(',', StringSplitOptions.RemoveEmptyEntries);
            foreach (string k in keys)
            {
                // A gesture that does not parse is skipped and leaves no trace line.
                if (!TryParseGesture(k.Trim(), out var key, out var mods)) continue;
                string? before = combo.SelectedItem as string;
                int beforeRow = GrainGrid.SelectedIndex;
                bool beforeOpen = combo.IsDropDownOpen;
                object? beforeCol = GrainGrid.CurrentColumn?.Tag ?? "null";
                var beforeFocus = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
                // The key goes to whatever element holds focus now, so focus moves caused by
                // earlier keys are followed. The previous target is used only when nothing
                // focusable is found.
                focus = beforeFocus as Interactive ?? focus;
                focus.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = mods, Source = focus });
                // Waits for the key's effects to apply before the "after" state is recorded.
                await Task.Delay(300);
                _gridTypeTrace.Add(
                    $"'{spec}' [{k}] -> open {beforeOpen}->{combo.IsDropDownOpen} " +
                    $"value '{before}'->'{combo.SelectedItem as string}' " +
                    $"selectedRow {beforeRow}->{GrainGrid.SelectedIndex} " +
                    $"currentColumn {beforeCol}->{GrainGrid.CurrentColumn?.Tag ?? "null"} " +
                    $"focused {beforeFocus?.GetType().Name ?? "null"}->{TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement()?.GetType().Name ?? "null"} " +
                    $"gridFocused={GrainGrid.IsFocused} cells=[{DescribeCellPseudoClasses(row)}]");
            }
        }

        #endregion


        #region Simulate

        /// <summary>
        /// Runs the full pipeline: thermochemistry, burn-surface/grain mass marching and the
        /// interior ballistics solve. On failure it stops, shows the problem in the results and
        /// pops up a message box stating what is wrong and what to fix.
        /// </summary>
        private async Task RunSimulationAsync(bool auto = false)
        {
            if (_simRunning)
            {
                // A run is already in flight (e.g. a settings change came in before the previous
                // run finished): cancel it rather than starting a second concurrent solve, and
                // remember the request so this one is honored once the current solve unwinds.
                _simCts?.Cancel();
                _simulatePending = true;
                return;
            }
            if (_characterizeWindow?.IsSearchRunning == true)
            {
                StatusText.Text = "A propellant characterization is running - stop it first";
                return;
            }
            if (_nozzleOptimizerWindow?.IsSweepRunning == true)
            {
                StatusText.Text = "A nozzle exit diameter sweep is running - stop it first";
                // Not a "pending re-run" - the sweep keeps running and must not be re-entered.
                return;
            }
            // Set before the trial check so nothing else can start a run meanwhile. The
            // trial-exhausted path clears it again.
            _simRunning = true;
            // Each run gets its own token source, so cancelling a superseded run does not affect
            // the next one.
            _simCts?.Dispose();
            _simCts = new CancellationTokenSource();
            if (!LicenseService.IsActivated && LicenseService.TrialSimulationsRemaining <= 0)
            {
                _simRunning = false;
                _outOfTrialsAlertShown = true;
                await new AlertWindow("Not Activated",
                    "This installation of PelteTix has not been activated, and you have " +
                    "used up the available simulations for this session. You can close and restart PelteTix to " +
                    "run more, or activate PelteTix (Help > Activate...) to remove this limit.").ShowDialog(this);
                return;
            }
            WriteFieldsToMotor();
            // The background pass adds to these lists, so they are always cleared and copied under
            // this lock.
            lock (_simIssues)
            {
                _simIssues.Clear();
                _criticalIssues.Clear();
            }
            int runRef = ActivityLog.LogBlock("Simulate",
                $"Starting simulation - {_currentFilePath ?? "(unsaved)"}", BuildMotorSnapshot());
            UsageTelemetry.Count("sim.run");
            UsageTelemetry.CountGrainCount(Motor.GrainCount);
            // Grains are numbered from 1. A missing grain is counted as type 0.
            for (int g = 1; g <= Motor.GrainCount; g++) UsageTelemetry.CountGrainType(Motor.GetGrain(g)?.GrainType ?? 0);
            if (Core.Motor.UseSlicedBurn) UsageTelemetry.Count("feature.erosive");
            var runClock = System.Diagnostics.Stopwatch.StartNew();
            ClearPlot();
            SimProgress.IsIndeterminate = false;
            SimProgress.Value = 5;
            SimProgress.IsVisible = true;
            StatusText.Text = "Calculating grain erosion...";
            // The plot's inner overlay is hidden now but still shares the run: the p-t chart's
            // own overlay appears once it becomes the displayed tab, already showing the
            // progress bar and stage text as they stand right now.
            PlotProgress.IsIndeterminate = false;
            PlotProgress.Value = 5;
            PlotProgressText.Text = "Calculating grain erosion...";
            PlotProgressDetail.Text = "";
            PlotProgressOverlay.IsVisible = true;
            // Progress is reported from the background thread, so each update is posted to the UI.
            var sink = new UiPostingProgress(this);
            var ct = _simCts.Token;
            try
            {
                // Control state is read here on the UI thread, before the work moves to the
                // background.
                bool useTestData = UseTestDataCheck.IsChecked == true && SelectedTestData() != null;
                // Passing ct to Task.Run as well means a cancel that arrives before the pass
                // starts also ends in OperationCanceledException.
                await Task.Run(() => RunDesignPass(sink, ct, useTestData), ct);
                SimProgress.Value = 100;
                string[] issues, criticals;
                lock (_simIssues)
                {
                    issues = _simIssues.ToArray();
                    criticals = _criticalIssues.ToArray();
                }
                // Any critical issue discards the whole run. Non-critical issues only change the
                // status text.
                if (criticals.Length > 0)
                {
                    // Stop here: nothing derived from this run is valid. Show the problem and
                    // pop up a message so the problem is reported, never shown as a plot.
                    _hasSimData = false;
                    string message = string.Join("\n\n", criticals);
                    SetResultsText("Simulation did not run:\n\n" + message);
                    // The run has ended: a late progress report landing while the alert is up
                    // must not overwrite this outcome.
                    SimProgress.IsVisible = false;
                    StatusText.Text = "Simulation failed - see message";
                    ActivityLog.Log("Simulate", $"(from #{runRef}) FAILED: {message.Replace("\n", " / ")}");
                    UsageTelemetry.Count("sim.failed");
                    if (!auto && !AppSession.IsHeadless())
                    {
                        bool pendingBeforeAlert = _simulatePending;
                        await new AlertWindow("Simulation Problem", message).ShowDialog(this);
                        // A request queued while the alert was up came from a field leaving its
                        // focus to the alert; it would only raise the same problem again.
                        _simulatePending = pendingBeforeAlert;
                        // The throat box is focused only when the message contains this exact
                        // text.
                        if (message.Contains("Nozzle throat diameter is required"))
                        {
                            ThroatDiaBox.Focus();
                            ThroatDiaBox.SelectAll();
                        }
                    }
                }
                else
                {
                    _hasSimData = true;
                    PlotResults();
                    UpdateResultsText();
                    StatusText.Text = issues.Length == 0
                        ? "Simulation complete"
                        : $"Simulation complete - {issues.Length} message(s); see results";
                    ActivityLog.LogBlock("Simulate", $"(from #{runRef}) Complete", _resultsPlainText);
                    UsageTelemetry.CountSimulationDuration(runClock.Elapsed);
                }
            }
            catch (OperationCanceledException)
            {
                // A newer request (settings change, or user edit) superseded this run - that
                // path already logged the real story, so there is no failure to report.
                ActivityLog.Log("Simulate", $"(from #{runRef}) cancelled - a newer request superseded it");
                UsageTelemetry.Count("sim.cancelled");
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Simulation error: {ex.Message}";
                ActivityLog.LogException($"Simulate (from #{runRef}) threw", ex);
                UsageTelemetry.Count("sim.failed");
                UsageTelemetry.CountError(ex);
            }
            finally
            {
                // This runs on every outcome, cancellation included, so _simRunning is clear
                // before the pending re-run below.
                SimProgress.IsVisible = false;
                PlotProgressOverlay.IsVisible = false;
                _simRunning = false;
                UpdateLicenseTitleBanner();
                AxialView?.RefreshBurnPreview();   // a fresh postBurn is now on the grains for the Relief Slice
            }
            // A re-run requested while this solve was running is honored once, now, whatever the
            // Auto Simulate setting (onLoad bypasses it).
            if (_simulatePending)
            {
                _simulatePending = false;
                await TriggerAutoSimulateAsync(onLoad: true, silent: false);
            }
        }

        /// <summary>
        /// The background half of a run: the motor's burn (grain erosion, then the ballistics
        /// solve), reporting 0..100 to the sink. Problems arrive in _simIssues/_criticalIssues
        /// through OnMotorIssue; a burn that fails without naming a reason is recorded as a
        /// critical issue, so it is never shown as a plot.
        /// </summary>
        private void RunDesignPass(IProgress<int> progress, CancellationToken ct, bool useTestData)
        {
            // An unactivated session spends one of its trial simulations on each run.
            if (!LicenseService.IsActivated) LicenseGate.TryConsumeTrialSimulation();
            bool ok = Motor.DoBurn(useTestData, progress, ct);
            // A superseded run unwinds as a cancellation, not as a failure.
            ct.ThrowIfCancellationRequested();
            if (ok) return;
            lock (_simIssues)
            {
                if (_criticalIssues.Count == 0) _criticalIssues.Add("The simulation did not complete.");
            }
        }

        private async Task<string?> CharacterizeCurrentPropellantAsync(double a, double n, double nativeDensity)
        {
            // Grain 1's propellant is the source. With no propellant object, null is returned
            // before any dialog is shown.
            var source = Motor.GetGrain(1).PropellantObj;
            if (source == null) return null;
            var dialog = new PropellantNameWindow(
                SuggestCopyName(source.Name), AppSession.Propellants);
            // The name dialog is owned by the characterization window while that window is open,
            // so it appears above it.
            var owner = _characterizeWindow ?? (Window)this;
            string? name = await dialog.ShowDialog<string?>(owner);
            // A cancelled or empty name saves nothing.
            if (string.IsNullOrEmpty(name)) return null;

            // The copy is edited, so the source propellant keeps its original values.
            var clone = ClonePropellant(source);
            clone.Name = name;
            clone.SetBallisticA(-1, a);
            clone.SetBallisticN(-1, n);
            clone.Density = nativeDensity;
            // The database is saved before grains are assigned, so the new propellant persists
            // even if some assignments fail.
            AppSession.Propellants.Add(clone);
            AppSession.SavePropellantDatabase();
            foreach (var g in Motor.GrainCollection)
            {
                // A grain that rejects the name is logged and skipped, and the remaining grains
                // are still assigned.
                try { g.Propellant = name; }
                catch (InvalidOperationException ex) { ActivityLog.Log("Characterize", $"Assign failed: {ex.Message}"); }
            }
            _isDirty = true;
            RefreshPropellantCombo();
            PropellantManageCombo.SelectedItem = name;
            PopulateGrainGrid();
            StatusText.Text = $"Saved characterized propellant '{name}' and assigned it to every grain";
            ActivityLog.Log("Characterize",
                $"Saved '{name}' from '{source.Name}': a={a:0.######} n={n:0.####} " +
                $"density={nativeDensity:0.#####} cstar={clone.CStar:0.#} (assigned to {Motor.GrainCount} grain(s))");
            // Runs as a non-auto simulation so any failure pops up a message.
            await RunSimulationAsync(auto: false);
            return name;
        }

        #endregion

    }
}
