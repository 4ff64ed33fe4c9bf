/*
 * Turns the motor's latest simulation into the Results text and runs the window's file commands:
 * new, open, import, save, save as, recent files, CSV and engine export, and the printed report.
 * UpdateResultsText gathers notices and peak values, formats them in the chosen units, and hands
 * the text to SetResultsText, which splits it into runs and colours the port/throat line by its
 * severity. Editing a field writes the fields into Motor, marks both Motor and the window dirty,
 * and starts an auto-simulation. Saving goes through SaveTo, which reports failures and refreshes
 * the recent-files menu. ConfirmDiscardUnsavedChangesAsync guards New against losing edits.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using PelteTix.UI.Diagnostics;
using PelteTix.UI.Dialogs;
using PelteTix.UI.Licensing;
using PelteTix.UI.Session;
using ScottPlot;
using Avalonia.Threading;
using System;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.RegularExpressions;
using PelteTix.Core;
using static PelteTix.Core.UnitConversions;

namespace PelteTix.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>Notes that belong under Results: simulator warnings and off-default settings. The thrust-cutoff note is
        /// left out when <paramref name="includeThrustCutoffNote"/> is false.</summary>
        private string[] BuildResultNotices(bool includeThrustCutoffNote)
        {
            // The simulator's issues are copied under a lock on _simIssues, so the list is not
            // changed while it is being read; any further notices follow them.
            var notices = new List<string>();
            lock (_simIssues) notices.AddRange(_simIssues);
            // The low-efficiency warning appears only below 75%; a value of exactly 75 produces no
            // notice.
            if (Motor.NozzleEfficiency < 75)
                notices.Add($"Warning: Other Cf losses is set to {Motor.NozzleEfficiency}% - typical values are 90-96%, and this field no " +
                    "longer needs to cover divergence loss, which the nozzle cone's divergence angle handles. Thrust and impulse results are scaled down accordingly.");
            // The printed report passes false here, so the thrust-cutoff note appears only in the
            // on-screen text.
            if (includeThrustCutoffNote && Motor.ThrustEndFraction > 0)
                notices.Add("Note: simulation ended at " + (Motor.ThrustEndFraction * 100).ToString("0.###", CultureInfo.InvariantCulture) +
                    "% of max thrust - burn time and total impulse exclude the tail past that point.");
            return notices.ToArray();
        }

        private void UpdateResultsText()
        {
            // Peak pressure, force and mass flow come from a scan of the burn data, not from
            // stored peaks. Points 1 through n are read, and each maximum starts at 0, so a run
            // with no points reports 0 and negative samples never lower a peak.
            int n = RealPointCount();
            double maxPressure = 0, maxForce = 0, maxMassFlow = 0;
            for (int i = 1; i <= n; i++)
            {
                maxPressure = Math.Max(maxPressure, Motor.GetBurnDataPoint(2, i));
                maxForce = Math.Max(maxForce, Motor.GetBurnDataPoint(3, i));
                maxMassFlow = Math.Max(maxMassFlow, Motor.GetBurnDataPoint(5, i));
            }

            // When this setting is on, total impulse uses unit code 8 and the "N-sec" label even
            // in imperial mode. Every other force value still follows ForceUnit.
            bool impulseNewtonSeconds = _appSettings.LockTotalImpulseToNewtonSeconds;
            int impulseUnit = impulseNewtonSeconds ? 8 : ForceUnit;

            double impulse = ValueUnitCheck(Motor.TotalImpulse, 7, impulseUnit);
            double pressure = ValueUnitCheck(maxPressure, 5, PressureUnit);
            double peakForce = ValueUnitCheck(maxForce, 7, ForceUnit);
            double avgForce = ValueUnitCheck(Motor.ThrustAvg, 7, ForceUnit);
            double propMass = ValueUnitCheck(Motor.PropellantMass, 9, MassUnit);
            double web = ValueUnitCheck(Motor.WebThickness, 1, LinearUnit);
            double peakFlux = ValueUnitCheck(Motor.MassFluxPeak, 13, MassFluxUnit);
            double peakMassFlow = ValueUnitCheck(maxMassFlow, 11, MassFlowUnit);
            double propLen = ValueUnitCheck(Motor.PropellantLength, 1, LinearUnit);
            // Free volume is converted directly, either to cc or left in in^3, rather than through
            // ValueUnitCheck like the other values.
            double coreArea = _metricUnits ? ConvertIN3_CC(Motor.CoreVolume) : Motor.CoreVolume;

            string impulseLbl = impulseNewtonSeconds || _metricUnits ? "N-sec" : "lb-sec";
            string pressureLbl = _metricUnits ? "KPa" : "psi";
            string forceLbl = _metricUnits ? "N" : "lbf";
            string propMassLbl = _metricUnits ? "g" : "lb";
            string linearLbl = _metricUnits ? "mm" : "in";
            string coreLbl = _metricUnits ? "cc" : "in^3";
            string propDensLbl = ConvertConstantToUnit(MassFluxUnit);
            string volDensLbl = ConvertConstantToUnit(MassFlowUnit);
            // Metric flux gets one decimal and imperial flux three.
            string fluxFormat = _metricUnits ? "0.0" : "0.000";

            var ic = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            // Each notice is followed by a blank line, so notices stand apart above the figures.
            foreach (string notice in BuildResultNotices(true))
            {
                sb.AppendLine(notice);
                sb.AppendLine();
            }
            sb.AppendLine("Designation:     " + Motor.GetDesignation(false) + "  (" + Motor.GetMotorClass(false) + ")");
            sb.AppendLine("Total impulse:   " + impulse.ToString("0.0", ic) + " " + impulseLbl);
            sb.AppendLine("Burn time:       " + Motor.BurnTime.ToString("0.00", ic) + " s");
            sb.AppendLine("Peak pressure:   " + pressure.ToString("0", ic) + " " + pressureLbl);
            sb.AppendLine("Peak thrust:     " + peakForce.ToString("0.0", ic) + " " + forceLbl);
            sb.AppendLine("Avg thrust:      " + avgForce.ToString("0.0", ic) + " " + forceLbl);
            // Isp is skipped when propellant mass is zero, which avoids dividing by zero. The
            // quotient is rounded to a whole number before it is formatted.
            if (Motor.PropellantMass != 0)
                sb.AppendLine("Delivered Isp:   " + Math.Round(Motor.TotalImpulse / Motor.PropellantMass).ToString("0", ic) + " s");
            sb.AppendLine("Kn max:          " + Motor.KNMax.ToString("0.0", ic));
            sb.AppendLine("Kn min:          " + Motor.KNMin.ToString("0.0", ic));
            sb.AppendLine("Kn avg:          " + Motor.KNAvg.ToString("0.0", ic));
            // Erosive burning has three states. It is "off" when sliced burn is disabled. It shows
            // the peak augmentation when that is positive. Otherwise it reports that nothing
            // triggered this run.
            string erosive = !Motor.UseSlicedBurn
                ? "off"
                : Motor.PeakErosiveAugmentationPercent > 0
                    ? "on, peak burn rate augmentation +" + Motor.PeakErosiveAugmentationPercent.ToString("0.0", ic) + "%"
                    : "on, no augmentation triggered this run";
            sb.AppendLine("Erosive burning: " + erosive);
            // A factor of 1 or more means no divergence loss, so the line is omitted. For example,
            // a factor of 0.983 prints "1.7% of momentum thrust".
            if (Motor.NozzleDivergenceLossFactor < 1)
                sb.AppendLine("Divergence loss: " + ((1 - Motor.NozzleDivergenceLossFactor) * 100).ToString("0.0", ic) + "% of momentum thrust (" +
                    Motor.NozzleDivergenceAngle.ToString("0.#", ic) + " deg half-angle)");
            // The ambient line appears only when the ambient altitude ramp is enabled. Its start
            // and end pressures are converted like peak pressure, and the altitudes are formatted
            // by FmtAltitude with an m or ft label.
            if (Motor.AmbientAltitudeRamp)
            {
                string altitudeLbl = _metricUnits ? "m" : "ft";
                double ambientStart = ValueUnitCheck(Motor.AmbientPressure, 5, PressureUnit);
                double ambientEnd = ValueUnitCheck(Motor.AmbientEndPressure, 5, PressureUnit);
                sb.AppendLine("Ambient:         " + ambientStart.ToString("0.00", ic) + " to " + ambientEnd.ToString("0.00", ic) + " " + pressureLbl +
                    ", climbing " + FmtAltitude(Motor.AmbientStartAltitudeFt) + " to " + FmtAltitude(Motor.AmbientEndAltitudeFt) + " " + altitudeLbl +
                    " (linear in elevation over the burn)");
            }
            sb.AppendLine("Web thickness:   " + web.ToString("0.00", ic) + " " + linearLbl);
            // The severity code decides which suffix is added: 2 adds the erosive-risk warning, 1
            // adds the marginal note, and anything else adds nothing. A ratio of zero or less
            // prints "n/a (no core)" with no suffix.
            double portRatio = Motor.PortToThroatRatio;
            int portSeverity = Motor.PortThroatSeverityOf(portRatio);
            string portLine = "Port/throat:     " + (portRatio > 0
                ? portRatio.ToString("0.00", ic) + "   (throat/port " + Motor.ThroatToPortRatio.ToString("0.000", ic) + ")" +
                    (portSeverity == 2 ? "   LOW - erosive burning risk" : portSeverity == 1 ? "   marginal (2.0 is the usual minimum)" : string.Empty)
                : "n/a (no core)");
            // portLine is kept as its own string so that SetResultsText can find it again by exact
            // equality. Any change to how the line is built must still produce one line of text.
            sb.AppendLine(portLine);
            sb.AppendLine("Propellant mass: " + propMass.ToString("0.000", ic) + " " + propMassLbl);
            sb.AppendLine("Propellant length: " + propLen.ToString("0.00", ic) + " " + linearLbl);
            sb.AppendLine("Initial free volume: " + coreArea.ToString("0.00", ic) + " " + coreLbl);
            // The CuO/Al igniter range is printed only when there is burning surface. The
            // free-volume figure is printed only when the free volume is positive.
            if (Motor.PropellantSurfaceArea > 0)
                sb.AppendLine("CuO/Al igniter:  " + Motor.IgniterMassCuOAlGrams.ToString("0.00", ic) + " - " +
                    Motor.IgniterMassCuOAlGramsFieldPractice.ToString("0.00", ic) + " g  (by burning surface; model floor to field practice)");
            if (Motor.CoreVolume > 0)
            {
                sb.AppendLine("Free-vol igniter: " + Motor.IgniterMassFreeVolumeGrams.ToString("0.00", ic) + " g  (by free volume)");
                // The extra advice appears only when the free-volume mass exceeds the
                // field-practice figure and there is burning surface to compare against.
                if (Motor.IgniterMassFreeVolumeGrams > Motor.IgniterMassCuOAlGramsFieldPractice && Motor.PropellantSurfaceArea > 0)
                    sb.AppendLine("                 Free volume is large for this burning surface - size to the larger figure.");
            }
            sb.AppendLine("Peak mass flux:  " + peakFlux.ToString(fluxFormat, ic) + " " + propDensLbl + " (grain " + Motor.MassFluxPeakGrain.ToString() + ")");
            sb.AppendLine("Peak mass flow:  " + peakMassFlow.ToString("0.000", ic) + " " + volDensLbl);
            // The port line and its severity travel with the text, so the highlight follows each
            // new set of results.
            SetResultsText(sb.ToString(), portLine, portSeverity);
        }

        /// <summary>
        /// The pending-report flag is cleared and saved only when AcceptTermsAsync returns true. A
        /// false result or an exception leaves the flag set. Exceptions are logged and not
        /// rethrown, so a failed report never reaches the caller.
        /// </summary>
        private async Task ReportLicenseAcceptanceAsync()
        {
            try
            {
                // With no current license the email is sent as an empty string.
                string email = LicenseService.CurrentLicense?.Email ?? string.Empty;
                if (!await LicenseClient.AcceptTermsAsync(_appSettings.InstallId, email, LicenseService.IsActivated)) return;
                _appSettings.LicenseAgreementReportPending = false;
                _appSettings.Save();
            }
            catch (Exception ex)
            {
                ActivityLog.Log("App", "License acceptance not reported: " + ex.Message);
            }
        }

        /// <summary>Shows the results text; the line equal to <paramref name="highlightLine"/> is marked by <paramref name="severity"/>
        /// (1 = marginal, 2 = severe).</summary>
        private void SetResultsText(string text, string? highlightLine = null, int severity = 0)
        {
            // The unformatted text is kept in _resultsPlainText alongside the styled inlines.
            _resultsPlainText = text ?? string.Empty;
            var inlines = ResultsText.Inlines;
            // A TextBlock may have no inline collection yet, so one is created and attached before
            // it is filled.
            if (inlines == null)
            {
                inlines = new InlineCollection();
                ResultsText.Inlines = inlines;
            }
            FillResultsInlines(inlines, _resultsPlainText, highlightLine, severity);
        }

        /// <summary>
        /// The text is rebuilt as one Run per line, with a LineBreak between runs but none after
        /// the last. Text ending in a newline, as AppendLine output does, therefore ends with an
        /// empty run. Only the lines exactly equal to highlightLine get colours, and only for
        /// severity 1 or 2.
        /// </summary>
        public static void FillResultsInlines(InlineCollection inlines, string text, string highlightLine, int severity)
        {
            // Clearing first makes the method safe to call again on the same collection without
            // duplicating content.
            inlines.Clear();
            IBrush? highlightBackground = null;
            IBrush? highlightForeground = null;
            if (severity == 2)
            {
                // Severity 2 uses white text on red; severity 1 uses near-black text on pale
                // yellow. Any other severity sets no brushes, which turns the highlight off.
                highlightBackground = new SolidColorBrush(Avalonia.Media.Color.FromRgb(211, 47, 47));
                highlightForeground = Avalonia.Media.Brushes.White;
            }
            else if (severity == 1)
            {
                highlightBackground = new SolidColorBrush(Avalonia.Media.Color.FromRgb(255, 224, 138));
                highlightForeground = new SolidColorBrush(Avalonia.Media.Color.FromRgb(26, 26, 26));
            }
            // Windows line endings become "\n" before splitting, so no "\r" is left in the runs or
            // spoils the equality test.
            string[] lines = (text ?? string.Empty).Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                var run = new Run(lines[i]);
                if (highlightBackground != null && highlightLine != null && lines[i] == highlightLine)
                {
                    run.Background = highlightBackground;
                    run.Foreground = highlightForeground;
                }
                inlines.Add(run);
                if (i < lines.Length - 1) inlines.Add(new LineBreak());
            }
        }

        private async void OnThrustMethodChanged(object? sender, SelectionChangedEventArgs e)
        {
            // The coefficient box's enabled state is updated before the change is applied, so the
            // UI matches the new selection.
            UpdateThrustCoefEnabled();
            await OnMotorFieldChangedAsync();
        }

        private async void OnMotorFieldChanged(object? sender, RoutedEventArgs e)
        {
            await OnMotorFieldChangedAsync();
        }

        /// <summary>
        /// While _suppressFieldEvents is set, field events change nothing. Otherwise the fields are
        /// written into Motor first, so the axial view and the auto-simulation both see the edited
        /// values.
        /// </summary>
        private async Task OnMotorFieldChangedAsync()
        {
            if (_suppressFieldEvents) return;
            WriteFieldsToMotor();
            Motor.DataDirty = true;
            _isDirty = true;
            UpdateAxialView();
            await TriggerAutoSimulateAsync(false);
        }

        private void UpdateThrustCoefEnabled()
        {
            // The thrust coefficient box is editable only when the thrust method combo's second
            // entry, index 1, is selected.
            if (ThrustCoefBox != null) ThrustCoefBox.IsEnabled = ThrustMethodCombo.SelectedIndex == 1;
            UpdateAmbientRampControls();
        }

        // ----- File handling -----

        private async Task<bool> ConfirmDiscardUnsavedChangesAsync()
        {
            // A clean window passes straight through. Returning true means the caller may discard
            // the current motor.
            if (!_isDirty) return true;
            var dlg = new UnsavedChangesDialog(_currentFilePath != null ? Path.GetFileName(_currentFilePath) : null);
            var result = await dlg.ShowDialog<UnsavedChangesResult>(this);
            switch (result)
            {
                case UnsavedChangesResult.Save:
                    if (_currentFilePath != null) await SaveTo(_currentFilePath);
                    else await SaveAsAsync();
                    // SaveTo clears _isDirty only on success, and SaveAsAsync returns without
                    // saving when the picker is cancelled. Either way a dirty flag still set here
                    // means the discard is refused.
                    return !_isDirty; // false if the user cancelled the Save As
                case UnsavedChangesResult.DontSave:
                    return true;
                default: // Cancel or dismiss
                    return false;
            }
        }

        private async void OnNewClicked(object? sender, RoutedEventArgs e)
        {
            // The new motor replaces the session's motor, and the file path and dirty flag are
            // reset before the fields and plot are refreshed from it.
            if (!await ConfirmDiscardUnsavedChangesAsync()) return;
            AppSession.NewMotor();
            _currentFilePath = null;
            _isDirty = false;
            RefreshFromMotor();
            ClearPlot();
            StatusText.Text = "New motor";
            ActivityLog.Log("File", "New motor");
        }

        private async void OnOpenClicked(object? sender, RoutedEventArgs e)
        {
            var picker = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Open a PelteTix motor file", AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("PelteTix motor (*.bsx)") { Patterns = new[] { "*.bsx" } } }
            });
            // Only one file can be chosen. A dismissed picker yields no file and nothing happens.
            var file = picker.FirstOrDefault();
            if (file == null) return;
            LoadMotorFileFromPathAsync(file.Path.LocalPath);
        }

        private async void OnImportRicClicked(object? sender, RoutedEventArgs e)
        {
            var picker = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import an openMotor motor file", AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("openMotor motor (*.ric)") { Patterns = new[] { "*.ric" } } }
            });
            var file = picker.FirstOrDefault();
            if (file == null) return;
            // The chosen path is passed to ImportRicAsync, the same way opened .bsx files go to
            // the loader.
            await ImportRicAsync(file.Path.LocalPath);
        }

        /// <param name="recentFiles">Caller may pass the already-loaded instance to avoid a redundant load.</param>
        private void RefreshRecentFilesMenu(RecentFiles? recentFiles = null)
        {
            // The list is loaded from storage only when the caller did not pass one in. SaveTo
            // passes the instance it just updated.
            recentFiles ??= RecentFiles.Load();
            // The menu has ten fixed slots. Paths beyond the tenth are not shown, and unused slots
            // are hidden.
            MenuItem[] items = { RecentFile0, RecentFile1, RecentFile2, RecentFile3, RecentFile4, RecentFile5, RecentFile6, RecentFile7, RecentFile8, RecentFile9 };
            for (int i = 0; i < items.Length; i++)
            {
                if (i < recentFiles.Paths.Count)
                {
                    // Underscores are doubled because Avalonia menu headers treat a single
                    // underscore as an access-key marker. The tooltip holds the full, unshortened
                    // path.
                    items[i].Header = (i + 1) + " " + ShortenPath(recentFiles.Paths[i]).Replace("_", "__");
                    ToolTip.SetTip(items[i], recentFiles.Paths[i]);
                    items[i].IsVisible = true;
                }
                else items[i].IsVisible = false;
            }
            RecentFilesMenu.IsEnabled = recentFiles.Paths.Count > 0;
        }

        private void OnRecentFileClicked(object? sender, RoutedEventArgs e)
        {
            // The menu item's Tag holds its slot index as text. A missing or non-numeric tag ends
            // the click silently.
            if (sender is not MenuItem { Tag: not null } item ||
                !int.TryParse(item.Tag.ToString(), out int index)) return;
            // The list is read fresh from storage, so the index refers to the current list. An
            // index past its end is ignored.
            var recentFiles = RecentFiles.Load();
            if (index < 0 || index >= recentFiles.Paths.Count) return;
            string path = recentFiles.Paths[index];
            // A path that no longer exists is reported in the status bar instead of being opened.
            if (!File.Exists(path)) { StatusText.Text = "File no longer exists: " + path; return; }
            LoadMotorFileFromPathAsync(path);
        }

        private async void OnSaveClicked(object? sender, RoutedEventArgs e)
        {
            if (_currentFilePath == null) { await SaveAsAsync(); return; }
            await SaveTo(_currentFilePath);
        }

        private async void OnSaveAsClicked(object? sender, RoutedEventArgs e)
        {
            await SaveAsAsync();
        }

        private async void OnExportEngClicked(object? sender, RoutedEventArgs e)
        {
            // A motor with no grains is refused before the dialog opens.
            if (Motor.GrainCount == 0) { StatusText.Text = "Add grains and simulate before exporting"; return; }
            UsageTelemetry.Count("feature.export_eng");
            await new ExportEngWindow(_metricUnits).ShowDialog(this);
            // The motor and window are marked dirty after the dialog closes, whatever was done in
            // it.
            Motor.DataDirty = true;
            _isDirty = true;
        }

        private async void OnPrintReportClicked(object? sender, RoutedEventArgs e)
        {
            if (!_hasSimData) { StatusText.Text = "Run a simulation before printing a report"; return; }
            UsageTelemetry.Count("feature.report_pdf");
            // The report gets the plot renderer as a callback and the notices without the
            // thrust-cutoff note.
            await new PrintReportWindow(_metricUnits, _currentFilePath, RenderReportPlotPng, BuildResultNotices(false)).ShowDialog(this);
        }

        /// <summary>Renders the thrust plot as a PNG at double scale for the printed report.</summary>
        private byte[] RenderReportPlotPng()
        {
            // The plot's own ScaleFactor is changed for the render and restored in finally, so the
            // on-screen plot keeps its scale even if rendering throws. At scale 2 the 1040x600
            // image is drawn at double size.
            var plot = ThrustPlot.Plot;
            var previousScale = plot.ScaleFactor;
            try
            {
                plot.ScaleFactor = 2;
                return plot.GetImageBytes(1040, 600, ImageFormat.Png);
            }
            finally
            {
                plot.ScaleFactor = previousScale;
            }
        }

        private async void OnExportCsvClicked(object? sender, RoutedEventArgs e)
        {
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export Data", DefaultExtension = "csv",
                SuggestedFileName = _currentFilePath != null ? Path.GetFileNameWithoutExtension(_currentFilePath) : "Motor",
                FileTypeChoices = new[] { new FilePickerFileType("CSV Files (*.csv)") { Patterns = new[] { "*.csv" } } }
            });
            // A cancelled picker returns null and nothing is written. Errors in the export are
            // shown in the status bar and logged rather than thrown.
            if (file == null) return;
            try
            {
                ExportCsvTo(file.Path.LocalPath);
                StatusText.Text = "Exported " + Path.GetFileName(file.Path.LocalPath);
                ActivityLog.Log("File", "Exported CSV " + file.Path.LocalPath);
            }
            catch (Exception ex)
            {
                StatusText.Text = "Export CSV error: " + ex.Message;
                ActivityLog.LogException("Export CSV", ex);
            }
        }

        private void ExportCsvTo(string path)
        {
            // Test data goes into the CSV only when the checkbox is ticked and a test data set is
            // selected. The CSV uses the current pressure and force units.
            bool includeTestData = UseTestDataCheck.IsChecked == true && SelectedTestData() != null;
            Motor.ExportCSV(path, PressureUnit, ForceUnit, includeTestData, "");
        }

        /// <summary>Default file name for Save As: the motor's name, else the current file's name, else "Motor".</summary>
        private string SuggestedSaveFileName()
        {
            // A name made empty by sanitising falls through to the current file's name, then to
            // "Motor".
            string fromName = SanitizeFileName(Motor.Name);
            if (fromName.Length > 0) return fromName;
            if (_currentFilePath != null) return Path.GetFileNameWithoutExtension(_currentFilePath);
            return "Motor";
        }

        /// <summary>Strips characters that are invalid in any common OS file name and caps the length; returns "" when the result is empty.</summary>
        internal static string SanitizeFileName(string? name)
        {
            // Characters come from the running platform's invalid list. For example, "Motor/A. "
            // loses "/" and becomes "MotorA. ", then trimming spaces and dots gives "MotorA". Past
            // 100 characters the name is cut and trimmed again, so a cut never leaves a trailing
            // dot or space.
            if (string.IsNullOrWhiteSpace(name)) return "";
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new System.Text.StringBuilder(name.Length);
            foreach (char c in name) if (Array.IndexOf(invalid, c) < 0) sb.Append(c);
            string cleaned = sb.ToString().Trim().TrimEnd('.', ' ');
            const int maxLength = 100;
            return cleaned.Length <= maxLength ? cleaned : cleaned.Substring(0, maxLength).TrimEnd('.', ' ');
        }

        private async Task SaveAsAsync()
        {
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save PelteTix motor file", DefaultExtension = "bsx",
                SuggestedFileName = SuggestedSaveFileName(),
                FileTypeChoices = new[] { new FilePickerFileType("PelteTix motor (*.bsx)") { Patterns = new[] { "*.bsx" } } }
            });
            // The current path changes only after SaveTo succeeds, so a failed Save As keeps the
            // old path and title banner.
            if (file == null) return;
            if (!await SaveTo(file.Path.LocalPath)) return;
            _currentFilePath = file.Path.LocalPath;
            UpdateLicenseTitleBanner();
        }

        private async Task<bool> SaveTo(string path)
        {
            // Capture the message reported during the save so the user sees why it failed.
            string? failureMessage = null;
            // The motor's issue reporter is wrapped so the last message reported during the save
            // becomes the alert text, while still reaching the earlier handler. The finally block
            // puts the earlier handler back even when the save throws.
            var previousReportIssue = Motor.ReportIssue;
            Motor.ReportIssue = (message, severity) => { failureMessage = message; previousReportIssue(message, severity); };
            bool ok;
            // Fields are written into Motor before saving, so the file holds what is on screen.
            // Exceptions from either step count as failure, and their message is shown.
            try { WriteFieldsToMotor(); ok = Motor.SaveToFile(path); }
            catch (Exception ex) { failureMessage = ex.Message; ok = false; }
            finally { Motor.ReportIssue = previousReportIssue; }
            if (!ok)
            {
                StatusText.Text = "Save failed";
                await new AlertWindow("Save Failed", failureMessage ?? "The file could not be saved.").ShowDialog(this);
                return false;
            }
            // Success clears the dirty flag, which ConfirmDiscardUnsavedChangesAsync relies on. It
            // also adds the path to the recent list and passes that same list to the menu refresh.
            _isDirty = false;
            StatusText.Text = "Saved " + Path.GetFileName(path);
            ActivityLog.Log("File", "Saved " + path);
            var recentFiles = RecentFiles.Load();
            recentFiles.Add(path);
            RefreshRecentFilesMenu(recentFiles);
            return true;
        }

        private static string ShortenPath(string path, int maxLength = 60)
        {
            // Long paths keep the root and file name. For example, a 90-character path with root
            // "C:\" and a 20-character file name becomes "C:\...\" plus the name, 27 characters.
            // If even that exceeds maxLength, only "..." and the name remain.
            if (path.Length <= maxLength) return path;
            string fileName = Path.GetFileName(path);
            string shortened = Path.GetPathRoot(path) + "..." + Path.DirectorySeparatorChar + fileName;
            return shortened.Length <= maxLength ? shortened : "..." + fileName;
        }

        /// <summary>
        /// Formats a value with up to six decimals and no trailing zeros in the invariant culture.
        /// For example, 1.5 gives "1.5" and 0.1234567 gives "0.123457".
        /// </summary>
        private static string Fmt(double value)
            => value.ToString("0.######", CultureInfo.InvariantCulture);

        /// <summary>A length value in the unit the settings chose.</summary>
        private string FmtLinear(double nativeValue)
            => Fmt(UnitConversions.ValueUnitCheck(nativeValue, 1, LinearUnit));

        /// <summary>A grain dimension with at least three decimals.</summary>
        internal static string FmtGrainValue(double value)
            => value.ToString("0.000###", CultureInfo.InvariantCulture);

        /// <summary>
        /// The length is converted to LinearUnit and then formatted with three to six decimals. For
        /// example, 1.5 gives "1.500" and 1.2345678 gives "1.234568".
        /// </summary>
        private string FmtGrainLinear(double nativeValue)
            => FmtGrainValue(UnitConversions.ValueUnitCheck(nativeValue, 1, LinearUnit));
    }
}
