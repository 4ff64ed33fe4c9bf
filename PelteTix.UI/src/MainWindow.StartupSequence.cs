/*
 * Runs the main window's first-start work and splits it into two paths on one flag taken from the
 * environment. Interactive runs go through the licence dialog, licensing and telemetry start-up,
 * the update and file-association checks, the C* prompts and the command-line file. Automated runs
 * skip all of that, load a motor from PELTETIX_UI_AUTOLOAD and then run each scripted step whose
 * variable is set. The scripted steps import shapes and data, take screenshots, simulate, export,
 * drive the grain grid, propellant and layout controls, and write diagnostic text files. They all
 * share the loaded Motor, the grid rows and the controls, so each step sees what the ones before
 * it changed. Several of them overwrite the same PELTETIX_UI_DIAGLOG file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using PelteTix.Core;
using PelteTix.UI.Diagnostics;
using PelteTix.UI.Dialogs;
using PelteTix.UI.Licensing;
using PelteTix.UI.Rendering;
using PelteTix.UI.Reporting;
using PelteTix.UI.Session;
using SkiaSharp;
using MenuItem = Avalonia.Controls.MenuItem;
using MessageBox = PelteTix.UI.Dialogs.AlertWindow;
using Separator = Avalonia.Controls.Separator;

namespace PelteTix.UI
{
    partial class MainWindow : Window
    {
        /// <summary>
        /// Runs once when the window starts. Interactive start-ups go through the licence gate,
        /// licensing, telemetry, update and association checks, and missing C* prompts. Automated
        /// start-ups skip all of those and run the scripted steps driven by PELTETIX_UI_* variables.
        /// The steps run in a fixed order, and later steps see the state earlier ones left behind.
        /// </summary>
        private async Task RunStartupSequenceAsync()
        {
            // Both layout updates run before the automated check, so interactive and automated
            // start-ups both get them.
            UpdateGrainSectionMinHeight();
            UpdateLegendOverlay();
            // Only the variables in this list mark a run as automated. The other scripted steps
            // below only run after PELTETIX_UI_AUTOLOAD, which is in the list, so they are covered
            // too. A variable counts as soon as it is defined, even if it is empty.
            bool isAutomated = Environment.GetEnvironmentVariable("PELTETIX_UI_AUTOLOAD") != null || Environment.GetEnvironmentVariable("PELTETIX_UI_AUTOSIM") != null || Environment.GetEnvironmentVariable("PELTETIX_UI_SAVEPNG") != null || Environment.GetEnvironmentVariable("PELTETIX_UI_SAVECSV") != null || Environment.GetEnvironmentVariable("PELTETIX_UI_SAVEREPORT") != null || Environment.GetEnvironmentVariable("PELTETIX_UI_TESTPRINT") != null || Environment.GetEnvironmentVariable("PELTETIX_UI_SHOWPRINTPICKER") != null || Environment.GetEnvironmentVariable("PELTETIX_UI_SAVEXSECT") != null || Environment.GetEnvironmentVariable("PELTETIX_UI_SAVEWINDOWPNG") != null || Environment.GetEnvironmentVariable("PELTETIX_UI_IMPORTTESTDATA") != null || Environment.GetEnvironmentVariable("PELTETIX_UI_IMPORTDXF") != null || Environment.GetEnvironmentVariable("PELTETIX_UI_IMPORTSVG") != null || Environment.GetEnvironmentVariable("PELTETIX_UI_IMPORTIMAGE") != null || Environment.GetEnvironmentVariable("PELTETIX_UI_IMPORTRIC") != null || Environment.GetEnvironmentVariable("PELTETIX_UI_SHOWIMAGEDIALOG") != null || Environment.GetEnvironmentVariable("PELTETIX_UI_SHOWSHAPEEDITOR") != null || Environment.GetEnvironmentVariable("PELTETIX_UI_EXPORTSHAPEDXF") != null || Environment.GetEnvironmentVariable("PELTETIX_UI_SHOWLICENSE") != null || Environment.GetEnvironmentVariable("PELTETIX_UI_SHOWABOUT") != null || Environment.GetEnvironmentVariable("PELTETIX_UI_SHOWNOZZLEOPT") != null || Environment.GetEnvironmentVariable("PELTETIX_UI_THERMO") != null;
            // The reason is only computed for interactive runs. A null reason skips the dialog, so
            // automated runs never see the agreement, even when nothing has been accepted yet.
            string? licenseReason = isAutomated ? null : LicenseAcceptanceGate.Reason(_appSettings);
            if (licenseReason != null)
            {
                ActivityLog.Log("App", "Showing the license agreement because " + licenseReason);
                // The modal dialog is awaited, and its bool result decides whether start-up goes
                // on.
                bool accepted = await new LicenseAgreementWindow().ShowDialog<bool>(this);
                ActivityLog.Log("App", accepted ? "License agreement accepted" : "License agreement declined - exiting");
                if (!accepted)
                {
                    // Declining closes the main window and returns before licensing, telemetry or
                    // any file loading runs.
                    Close();
                    return;
                }
                // The acceptance goes into the same _appSettings object that Reason was given,
                // together with the terms' hash, the current app version and the UTC time.
                LicenseAcceptanceGate.RecordAcceptance(_appSettings, "2026-09-29", LicenseTerms.Sha256, LicenseAcceptanceGate.CurrentAppVersion, DateTime.UtcNow);
                // An install id is only created when none is stored, so an existing id survives a
                // later re-acceptance.
                if (string.IsNullOrEmpty(_appSettings.InstallId))
                {
                    _appSettings.InstallId = Guid.NewGuid().ToString();
                }
                // A single Save persists both the recorded acceptance and any new install id.
                _appSettings.Save();
            }

            // This screenshot step comes before the PELTETIX_UI_AUTOLOAD check, so it works
            // without a motor. It is also outside the try block, so the catch at the end does not
            // handle its failures.
            string? licenseShotPath = Environment.GetEnvironmentVariable("PELTETIX_UI_SHOWLICENSE");
            if (!string.IsNullOrEmpty(licenseShotPath))
            {
                // The window opens in view-only mode only when PELTETIX_UI_LICENSEVIEWONLY is
                // exactly "1". Any other value, or no value, gives the normal window.
                var licenseWindow = new LicenseAgreementWindow(Environment.GetEnvironmentVariable("PELTETIX_UI_LICENSEVIEWONLY") == "1");
                licenseWindow.Show(this);
                // The 300 ms wait gives the newly shown window time to lay out and draw before it
                // is rendered into the bitmap.
                await Task.Delay(300);
                // The bitmap size comes from the window's Width and Height, cast to int, so a
                // width of 640.6 becomes 640 pixels.
                using (var bitmap = new RenderTargetBitmap(new PixelSize((int)licenseWindow.Width, (int)licenseWindow.Height)))
                {
                    bitmap.Render(licenseWindow);
                    // File.Create truncates any existing file at the path. The bitmap is then
                    // saved into it as a PNG.
                    using (var stream = File.Create(licenseShotPath))
                    {
                        bitmap.Save(stream);
                    }
                }
                // The window is closed after capture, so it does not stay open over the main
                // window for the later steps.
                licenseWindow.Close();
            }

            string? aboutShotPath = Environment.GetEnvironmentVariable("PELTETIX_UI_SHOWABOUT");
            if (!string.IsNullOrEmpty(aboutShotPath))
            {
                var aboutWindow = new AboutWindow();
                aboutWindow.Show(this);
                await Task.Delay(300);
                // Unlike the other screenshots, this bitmap is sized from the About window's
                // ClientSize and not from Width and Height.
                using (var bitmap = new RenderTargetBitmap(new PixelSize((int)aboutWindow.ClientSize.Width, (int)aboutWindow.ClientSize.Height)))
                {
                    bitmap.Render(aboutWindow);
                    using (var stream = File.Create(aboutShotPath))
                    {
                        bitmap.Save(stream);
                    }
                }
                aboutWindow.Close();
            }

            // The licensing service is started on both paths, before the title banner is
            // refreshed. The scripted trial and activation steps further down also rely on it.
            LicenseService.Initialize();
            UpdateLicenseTitleBanner();
            if (!isAutomated)
            {
                // Telemetry is only started on interactive runs, with the current tier. A single
                // count of 1 is then recorded under "units.metric" or "units.imperial", depending
                // on _metricUnits.
                UsageTelemetry.Initialize(LicenseGate.Tier);
                UsageTelemetry.Count(_metricUnits ? "units.metric" : "units.imperial", 1L);
            }
            // The pending licence retry is not awaited. Its continuation runs on the thread pool
            // (TaskScheduler.Default) once the retry ends, whether it completed, faulted or was
            // cancelled.
            if (!isAutomated)
            {
                ((Task)LicenseService.RetryPendingIfAnyAsync()).ContinueWith((Task _) =>
                {
                    // The banner touches window controls, so the update is posted to the UI thread
                    // and not run on the pool thread.
                    Dispatcher.UIThread.Post(UpdateLicenseTitleBanner);
                    // Pending telemetry is uploaded without being awaited, so nothing waits for
                    // the upload to finish.
                    _ = TelemetryClient.UploadPendingAsync();
                    // The due-date licence check is started from the pool thread, and nothing
                    // awaits it.
                    _ = CheckLicenseIfDueAsync();
                    // Expiry handling is posted to the UI thread and started there. Its task is
                    // discarded.
                    Dispatcher.UIThread.Post(() =>
                    {
                        _ = HandleLicenseExpiryAsync();
                    });
                }, TaskScheduler.Default);
            }
            if (!isAutomated && _appSettings.LicenseAgreementReportPending)
            {
                // The acceptance report is only sent while the pending flag in settings is set. It
                // is not awaited, so start-up carries on while it runs.
                ReportLicenseAcceptanceAsync();
            }
            if (!isAutomated)
            {
                // ClampNextVersionCheck is given the stored time and the local current time.
                // Settings are only saved when the clamped value differs, which avoids a write on
                // every start.
                DateTime? nextCheck = ClampNextVersionCheck(_appSettings.NextVersionCheckAt, DateTime.Now);
                if (nextCheck != _appSettings.NextVersionCheckAt)
                {
                    _appSettings.NextVersionCheckAt = nextCheck;
                    _appSettings.Save();
                }
            }
            // The check runs when automatic checks are on and either no next time is stored or
            // that time has passed. A stored time later than now skips it.
            if (!isAutomated && _appSettings.AutoCheckForUpdates
                && (!_appSettings.NextVersionCheckAt.HasValue || _appSettings.NextVersionCheckAt.Value <= DateTime.Now))
            {
                // The update check is started and not awaited.
                CheckForUpdatesAsync(false, false);
            }
            if (!isAutomated && OperatingSystem.IsWindows())
            {
                // The association prompt is offered until it has been answered once. After that,
                // only the repair runs.
                if (!_appSettings.FileAssociationPromptAnswered)
                {
                    OfferBsxAssociationAsync();
                }
                else
                {
                    // The repair runs on the thread pool through Task.Run, so the rest of start-up
                    // does not wait for it.
                    Task.Run(new Action(RepairBsxAssociationIfBroken));
                }
            }

            // Each propellant without a C* gets its own modal prompt. The prompts are awaited one
            // after another, in the order the names are stored.
            if (!isAutomated && AppSession.MissingCStarPropellantNames.Count > 0)
            {
                var stillMissing = new List<string>();
                bool anyUpdated = false;
                foreach (string missingName in AppSession.MissingCStarPropellantNames)
                {
                    // The context holds the name that MatchesPropellantName compares against when
                    // the propellant is looked up below.
                    var editContext = new PropellantEditContext();
                    editContext.name = missingName;
                    double? cStar = await new CStarValuePromptWindow(editContext.name).ShowDialog<double?>(this);
                    // The propellant is looked up after the dialog closes, and the first name
                    // match is taken.
                    Propellant? propellant = AppSession.Propellants.FirstOrDefault(new Func<Propellant, bool>(editContext.MatchesPropellantName));
                    // A value is only stored when it is positive and the propellant still exists.
                    // A cancelled prompt (null), a value of 0 or below, or no match keeps the name
                    // on the still-missing list.
                    if (cStar.HasValue && cStar.Value > 0d && propellant != null)
                    {
                        propellant.CStar = cStar.Value;
                        anyUpdated = true;
                    }
                    else
                    {
                        stillMissing.Add(editContext.name);
                    }
                }
                // The propellant database is saved once, and only when at least one C* was set.
                if (anyUpdated)
                {
                    AppSession.SavePropellantDatabase();
                }
                if (stillMissing.Count > 0)
                {
                    // One alert lists every propellant still missing a C*, each on its own line.
                    await new AlertWindow("Propellants Missing C*", "The following propellants still have no C* (characteristic velocity) value and cannot be used for simulations until one is set (Propellant tab):\n\n" + string.Join("\n", stillMissing)).ShowDialog(this);
                }
            }

            // A file passed on the command line is only opened interactively. Automated runs load
            // their motor through PELTETIX_UI_AUTOLOAD instead.
            if (!isAutomated && !string.IsNullOrEmpty(Program.StartupFilePath))
            {
                // The command-line file is loaded without being awaited.
                LoadMotorFileFromPathAsync(Program.StartupFilePath);
            }

            string? autoLoadPath = Environment.GetEnvironmentVariable("PELTETIX_UI_AUTOLOAD");
            // Interactive runs always stop here. An automated run without PELTETIX_UI_AUTOLOAD
            // also stops here. For example, with only PELTETIX_UI_SHOWABOUT set, the About
            // screenshot is taken and nothing below runs.
            if (string.IsNullOrEmpty(autoLoadPath))
            {
                return;
            }

            // Any exception ends all remaining steps. The message goes to the status bar, and the
            // full exception text overwrites the diagnostic log when PELTETIX_UI_DIAGLOG is set.
            try
            {
                // The context carries the owner window and the paths and recipe that the
                // background helpers below read: exhaustTrialsPath, propSaveAs and thermoRecipe.
                var automation = new AutomationContext();
                automation.OwnerWindow = this;
                // The file is read into a new motor. _currentFilePath is then set, so the report
                // and print steps later receive the loaded path.
                AppSession.NewMotor();
                Motor.ReadFromFile(autoLoadPath);
                _currentFilePath = autoLoadPath;
                RefreshFromMotor();
                // The grid reports its first row as selected only later; the steps below work on
                // the grain editor, so it shows that grain now, as a selection by hand does.
                if (SelectedGrainOrNull() is Grain first) WriteGrainIntoEditor(first);
                // The plot is cleared after loading, so a plot saved later shows only results from
                // a simulation run in this sequence.
                ClearPlot();
                StatusText.Text = "Loaded " + Path.GetFileName(autoLoadPath);

                string? testDataPath = Environment.GetEnvironmentVariable("PELTETIX_UI_IMPORTTESTDATA");
                // The step is skipped when the variable is empty or the file does not exist.
                if (!string.IsNullOrEmpty(testDataPath) && File.Exists(testDataPath))
                {
                    (DataTable imported, int count) = ParseTestDataText(await File.ReadAllTextAsync(testDataPath));
                    // Nothing is committed when the count is 0.
                    if (count > 0)
                    {
                        // The test data is named after the file without its extension, so
                        // "static1.csv" becomes "static1".
                        CommitImportedTestData(imported, Path.GetFileNameWithoutExtension(testDataPath), count);
                        // Test data is switched on unless PELTETIX_UI_DONTUSETESTDATA is exactly
                        // "1".
                        UseTestDataCheck.IsChecked = Environment.GetEnvironmentVariable("PELTETIX_UI_DONTUSETESTDATA") != "1";
                    }
                }

                string? dxfPath = Environment.GetEnvironmentVariable("PELTETIX_UI_IMPORTDXF");
                if (!string.IsNullOrEmpty(dxfPath) && File.Exists(dxfPath))
                {
                    // When grains exist but none is selected, the first row is selected, so the
                    // imported shape has a grain to be applied to.
                    if (Motor.GrainCount > 0 && GrainGrid.SelectedIndex < 0)
                    {
                        GrainGrid.SelectedIndex = 0;
                    }
                    // IndexOf looks up the combo index for grain type 11 in GrainTypeByIndex. If
                    // the type is not listed, IndexOf returns -1 and Math.Max turns that into
                    // index 0.
                    GrainTypeCombo.SelectedIndex = Math.Max(0, Array.IndexOf(GrainTypeByIndex, 11));
                    // The import is awaited. The editor is then applied to the selected grain only
                    // when the motor has grains.
                    await ImportDxfShape(dxfPath);
                    if (Motor.GrainCount > 0)
                    {
                        await ApplyGrainAsync();
                    }
                }

                // This follows the same steps as the DXF import and runs after it, so when both
                // variables are set, the SVG shape is the one applied last.
                string? svgPath = Environment.GetEnvironmentVariable("PELTETIX_UI_IMPORTSVG");
                if (!string.IsNullOrEmpty(svgPath) && File.Exists(svgPath))
                {
                    if (Motor.GrainCount > 0 && GrainGrid.SelectedIndex < 0)
                    {
                        GrainGrid.SelectedIndex = 0;
                    }
                    GrainTypeCombo.SelectedIndex = Math.Max(0, Array.IndexOf(GrainTypeByIndex, 11));
                    await ImportSvgShape(svgPath);
                    if (Motor.GrainCount > 0)
                    {
                        await ApplyGrainAsync();
                    }
                }

                string? imagePath = Environment.GetEnvironmentVariable("PELTETIX_UI_IMPORTIMAGE");
                if (!string.IsNullOrEmpty(imagePath) && File.Exists(imagePath))
                {
                    // The raster options start from their defaults. Only the variables that are
                    // set change them.
                    var rasterOptions = new RasterImportOptions();
                    string? widthText = Environment.GetEnvironmentVariable("PELTETIX_UI_IMPORTIMAGE_WIDTH");
                    if (!string.IsNullOrEmpty(widthText))
                    {
                        // The width text goes through ParseLinear, the same parser that is handed
                        // to the shape editor below.
                        rasterOptions.WidthInches = ParseLinear(widthText, 0d);
                    }
                    string? thresholdText = Environment.GetEnvironmentVariable("PELTETIX_UI_IMPORTIMAGE_THRESHOLD");
                    // A threshold is only accepted when it parses as a byte (0 to 255). "300"
                    // fails to parse, so the default threshold stays.
                    if (!string.IsNullOrEmpty(thresholdText) && byte.TryParse(thresholdText, out byte threshold))
                    {
                        rasterOptions.Threshold = threshold;
                    }
                    // The image is only inverted when PELTETIX_UI_IMPORTIMAGE_INVERT is exactly
                    // "1".
                    rasterOptions.InvertDarkIsBackground = Environment.GetEnvironmentVariable("PELTETIX_UI_IMPORTIMAGE_INVERT") == "1";
                    if (Motor.GrainCount > 0 && GrainGrid.SelectedIndex < 0)
                    {
                        GrainGrid.SelectedIndex = 0;
                    }
                    GrainTypeCombo.SelectedIndex = Math.Max(0, Array.IndexOf(GrainTypeByIndex, 11));
                    await ImportRasterShape(imagePath, rasterOptions);
                    if (Motor.GrainCount > 0)
                    {
                        await ApplyGrainAsync();
                    }
                }

                string? ricPath = Environment.GetEnvironmentVariable("PELTETIX_UI_IMPORTRIC");
                if (!string.IsNullOrEmpty(ricPath) && File.Exists(ricPath))
                {
                    // The RIC import is awaited and does not depend on a grain being selected.
                    await ImportRicAsync(ricPath);
                }

                string? imageDialogShotPath = Environment.GetEnvironmentVariable("PELTETIX_UI_SHOWIMAGEDIALOG");
                if (!string.IsNullOrEmpty(imageDialogShotPath))
                {
                    // The source variable may be unset, in which case null goes to the options
                    // window as is.
                    string? imageDialogSource = Environment.GetEnvironmentVariable("PELTETIX_UI_SHOWIMAGEDIALOG_SOURCE");
                    var rasterOptionsWindow = new RasterImportOptionsWindow(imageDialogSource);
                    rasterOptionsWindow.Show(this);
                    await Task.Delay(300);
                    using (var bitmap = new RenderTargetBitmap(new PixelSize((int)rasterOptionsWindow.Width, (int)rasterOptionsWindow.Height)))
                    {
                        bitmap.Render(rasterOptionsWindow);
                        using (var stream = File.Create(imageDialogShotPath))
                        {
                            bitmap.Save(stream);
                        }
                    }
                    rasterOptionsWindow.Close();
                }

                string? shapeEditorShotPath = Environment.GetEnvironmentVariable("PELTETIX_UI_SHOWSHAPEEDITOR");
                string? shapeDxfPath = Environment.GetEnvironmentVariable("PELTETIX_UI_EXPORTSHAPEDXF");
                if (!string.IsNullOrEmpty(shapeEditorShotPath) || !string.IsNullOrEmpty(shapeDxfPath))
                {
                    // GetGrain is only called, with 1, when the motor has grains. With none, the
                    // editor opens with a null design and a diameter of 0.
                    Grain? firstGrain = Motor.GrainCount > 0 ? Motor.GetGrain(1) : null;
                    GrainShapeDesign? shapeDesign = firstGrain != null ? firstGrain.ShapeDesign : null;
                    double grainDiameter = firstGrain != null ? firstGrain.Diameter : 0d;
                    // The window's own format and parse delegates and a unit label ("mm" or "in")
                    // are passed in, so the editor works in the window's current units.
                    var grainShapeWindow = new GrainShapeEditorWindow(shapeDesign, grainDiameter, new Func<double, string>(FmtLinear), new Func<string, double, double>(ParseLinear), _metricUnits ? "mm" : "in");
                    grainShapeWindow.Show(this);
                    if (!string.IsNullOrEmpty(shapeDxfPath))
                    {
                        // The DXF export runs straight after Show and before any screenshot wait,
                        // so it works with or without the screenshot.
                        grainShapeWindow.ExportDxf(shapeDxfPath);
                    }
                    if (!string.IsNullOrEmpty(shapeEditorShotPath))
                    {
                        // This capture waits 2500 ms, much longer than the 300 ms used for the
                        // other dialogs.
                        await Task.Delay(2500);
                        using (var bitmap = new RenderTargetBitmap(new PixelSize((int)grainShapeWindow.Width, (int)grainShapeWindow.Height)))
                        {
                            bitmap.Render(grainShapeWindow);
                            using (var stream = File.Create(shapeEditorShotPath))
                            {
                                bitmap.Save(stream);
                            }
                        }
                    }
                    // The editor is closed whichever of the two variables caused it to open.
                    grainShapeWindow.Close();
                }

                automation.exhaustTrialsPath = Environment.GetEnvironmentVariable("PELTETIX_UI_EXHAUSTTRIALS");
                if (!string.IsNullOrEmpty(automation.exhaustTrialsPath))
                {
                    // TryConsumeTrialSimulation is called until TrialSimulationsRemaining reaches
                    // 0, so the simulation below runs with no trials left.
                    while (LicenseService.TrialSimulationsRemaining > 0)
                    {
                        LicenseGate.TryConsumeTrialSimulation();
                    }
                    // The alert screenshot helper starts on the thread pool before the simulation
                    // is triggered, so it is already running when the simulation is attempted.
                    _ = Task.Run(() => automation.SaveAlertScreenshot());
                    await TriggerAutoSimulateAsync(false);
                }

                string? freshMotorPath = Environment.GetEnvironmentVariable("PELTETIX_UI_FRESHMOTORTEST");
                if (!string.IsNullOrEmpty(freshMotorPath))
                {
                    // A new motor is created first. The efficiency text read straight afterwards
                    // records what a new motor shows in that field.
                    OnNewClicked(this, new RoutedEventArgs());
                    string? efficiencyAfterNew = EfficiencyBox.Text;
                    // A throat of "0.5" with an empty exit field is written to the motor. The exit
                    // field is read afterwards to see what the write left in it.
                    ThroatDiaBox.Text = "0.5";
                    ExitDiaBox.Text = "";
                    WriteFieldsToMotor();
                    string? exitDiaAfterThroatSet = ExitDiaBox.Text;
                    // The throat is then set to "0" for the simulation below. This happens after
                    // WriteFieldsToMotor, so the motor keeps the earlier values until the
                    // simulation reads the fields.
                    ThroatDiaBox.Text = "0";
                    // The watcher checks every 100 ms, up to 50 times (about 5 seconds), and
                    // closes the first AlertWindow it finds. The closed flag is set inside the
                    // UI-thread call and read once that call has finished.
                    _ = Task.Run(async () =>
                    {
                        for (int i = 0; i < 50; i++)
                        {
                            await Task.Delay(100);
                            bool closed = false;
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                                {
                                    // Open windows are only listed under the classic desktop
                                    // lifetime. Under any other lifetime, nothing is closed.
                                    Window? alert = desktop.Windows.FirstOrDefault(w => w is AlertWindow);
                                    if (alert != null)
                                    {
                                        alert.Close();
                                        closed = true;
                                    }
                                }
                            });
                            if (closed)
                            {
                                break;
                            }
                        }
                    });
                    // The simulation is awaited with the throat field at "0". Only after it
                    // returns is the throat box's focus recorded.
                    await RunSimulationAsync(false);
                    bool throatFocused = ThroatDiaBox.IsFocused;
                    // The three results go on one line as key=value pairs separated by spaces.
                    File.WriteAllText(freshMotorPath, $"efficiency_after_new={efficiencyAfterNew} " + $"exit_dia_after_throat_set={exitDiaAfterThroatSet} " + $"throat_focused_after_zero_alert={throatFocused}");
                }

                string? raceTestPath = Environment.GetEnvironmentVariable("PELTETIX_UI_RACETEST");
                // The race test needs at least one grain.
                if (!string.IsNullOrEmpty(raceTestPath) && Motor.GrainCount > 0)
                {
                    Stopwatch stopwatch = Stopwatch.StartNew();
                    // The second trigger starts after the throat text changes to "0.9" and before
                    // the first trigger has been awaited, so the two requests overlap.
                    Task firstRun = TriggerAutoSimulateAsync(false);
                    ThroatDiaBox.Text = "0.9";
                    Task secondRun = TriggerAutoSimulateAsync(false);
                    await firstRun;
                    await secondRun;
                    // After both tasks end, the loop waits while a run is active or pending, up to
                    // 100 × 50 ms (about 5 seconds).
                    for (int retry = 0; retry < 100 && (_simRunning || _simulatePending); retry++)
                    {
                        await Task.Delay(50);
                    }
                    stopwatch.Stop();
                    // The file compares the throat field with the NozzleDia the motor ended up
                    // with, and adds the elapsed time and _resultsPlainText under the key
                    // peak_pressure.
                    File.WriteAllText(raceTestPath, $"throat_field={ThroatDiaBox.Text} throat_simulated={Motor.NozzleDia} elapsed_ms={stopwatch.ElapsedMilliseconds} peak_pressure={_resultsPlainText}");
                }

                // Only the exact value "1" simulates. Any other value, such as "0", still marks
                // the run as automated but runs no simulation.
                if (Environment.GetEnvironmentVariable("PELTETIX_UI_AUTOSIM") == "1")
                {
                    await RunSimulationAsync(false);
                    // The wait allows up to 200 × 50 ms (about 10 seconds) for the simulation to
                    // finish, so the exports below see its results when it finishes in time.
                    for (int retry = 0; retry < 200 && (_simRunning || _simulatePending); retry++)
                    {
                        await Task.Delay(50);
                    }
                }

                string? pngPath = Environment.GetEnvironmentVariable("PELTETIX_UI_SAVEPNG");
                if (!string.IsNullOrEmpty(pngPath))
                {
                    // The plot is saved at 900 × 500 pixels after the simulation wait.
                    ThrustPlot.Plot.SavePng(pngPath, 900, 500);
                }
                string? csvPath = Environment.GetEnvironmentVariable("PELTETIX_UI_SAVECSV");
                if (!string.IsNullOrEmpty(csvPath))
                {
                    ExportCsvTo(csvPath);
                }
                string? reportPath = Environment.GetEnvironmentVariable("PELTETIX_UI_SAVEREPORT");
                if (!string.IsNullOrEmpty(reportPath))
                {
                    // The PDF gets a plot image from RenderReportPlotPng, the unit flag, the
                    // loaded path and the notices built with false.
                    MotorReportPdf.Generate(reportPath, Motor, RenderReportPlotPng(), _metricUnits, _currentFilePath, BuildResultNotices(false));
                }
                string? testPrintPath = Environment.GetEnvironmentVariable("PELTETIX_UI_TESTPRINT");
                if (!string.IsNullOrEmpty(testPrintPath) && OperatingSystem.IsWindows())
                {
                    // The page bitmap is rendered with the same inputs as the PDF report. The
                    // using block disposes it once printing returns.
                    using (SKBitmap page = MotorReportPdf.RenderPageBitmap(Motor, RenderReportPlotPng(), _metricUnits, _currentFilePath, BuildResultNotices(false), 4))
                    {
                        // The page goes to the printer named in the string, together with
                        // testPrintPath. This step only runs on Windows.
                        ReportPrinter.Print(page, "Microsoft Print to PDF", 1, testPrintPath);
                    }
                }

                string? printPickerShotPath = Environment.GetEnvironmentVariable("PELTETIX_UI_SHOWPRINTPICKER");
                // The printer picker screenshot also only runs on Windows.
                if (!string.IsNullOrEmpty(printPickerShotPath) && OperatingSystem.IsWindows())
                {
                    var printerPickerWindow = new PrinterPickerWindow();
                    printerPickerWindow.Show(this);
                    await Task.Delay(300);
                    using (var bitmap = new RenderTargetBitmap(new PixelSize((int)printerPickerWindow.Width, (int)printerPickerWindow.Height)))
                    {
                        bitmap.Render(printerPickerWindow);
                        using (var stream = File.Create(printPickerShotPath))
                        {
                            bitmap.Save(stream);
                        }
                    }
                    printerPickerWindow.Close();
                }

                string? activationEmail = Environment.GetEnvironmentVariable("PELTETIX_UI_TESTACTIVATE_EMAIL");
                if (!string.IsNullOrEmpty(activationEmail))
                {
                    // Activation is tried with the given email and an empty second argument. The
                    // banner is refreshed afterwards, so the title in the diagnostic shows the
                    // result.
                    ActivateResponse response = await LicenseService.ActivateAsync(activationEmail, "");
                    UpdateLicenseTitleBanner();
                    string? activationDiagPath = Environment.GetEnvironmentVariable("PELTETIX_UI_DIAGLOG");
                    if (!string.IsNullOrEmpty(activationDiagPath))
                    {
                        // This writes to PELTETIX_UI_DIAGLOG, which any later step that writes
                        // there will overwrite.
                        File.WriteAllText(activationDiagPath, $"status={response.Status} isActivated={LicenseService.IsActivated} " + $"summary={LicenseService.StatusSummary} title={Title}");
                    }
                }

                string? activationShotPath = Environment.GetEnvironmentVariable("PELTETIX_UI_SHOWACTIVATION");
                if (!string.IsNullOrEmpty(activationShotPath))
                {
                    var activationWindow = new ActivationWindow();
                    activationWindow.Show(this);
                    // The value "offline", in any letter case, selects index 1 of the tab control
                    // named MethodTabs. If that control is not found, the default tab stays.
                    if (string.Equals(Environment.GetEnvironmentVariable("PELTETIX_UI_SHOWACTIVATION_TAB"), "offline", StringComparison.OrdinalIgnoreCase))
                    {
                        TabControl? methodTabs = activationWindow.FindControl<TabControl>("MethodTabs");
                        if (methodTabs != null)
                        {
                            // The tab is switched before the 300 ms wait, so the capture shows the
                            // chosen tab.
                            methodTabs.SelectedIndex = 1;
                        }
                    }
                    await Task.Delay(300);
                    using (var bitmap = new RenderTargetBitmap(new PixelSize((int)activationWindow.Width, (int)activationWindow.Height)))
                    {
                        bitmap.Render(activationWindow);
                        using (var stream = File.Create(activationShotPath))
                        {
                            bitmap.Save(stream);
                        }
                    }
                    activationWindow.Close();
                }

                string? nozzleOptShotPath = Environment.GetEnvironmentVariable("PELTETIX_UI_SHOWNOZZLEOPT");
                if (!string.IsNullOrEmpty(nozzleOptShotPath) && Motor.GrainCount > 0)
                {
                    // The optimizer gets the motor, the units and callbacks for applying an exit
                    // diameter and the plot theme. It is captured after 400 ms.
                    var nozzleOptimizerWindow = new NozzleOptimizerWindow(Motor, LinearUnit, PressureUnit, _metricUnits, new Action<double>(ApplyOptimizedExitDia), new Action<ScottPlot.Plot>(ApplyPlotTheme));
                    nozzleOptimizerWindow.Show(this);
                    await Task.Delay(400);
                    using (var bitmap = new RenderTargetBitmap(new PixelSize((int)nozzleOptimizerWindow.Width, (int)nozzleOptimizerWindow.Height)))
                    {
                        bitmap.Render(nozzleOptimizerWindow);
                        using (var stream = File.Create(nozzleOptShotPath))
                        {
                            bitmap.Save(stream);
                        }
                    }
                    nozzleOptimizerWindow.Close();
                }

                string? erodeDiagPath = Environment.GetEnvironmentVariable("PELTETIX_UI_ERODEDIAG");
                if (!string.IsNullOrEmpty(erodeDiagPath) && Motor.GrainCount > 0)
                {
                    var erodeLog = new StringBuilder();
                    // Five labelled range lines are logged in order: after generating the frames,
                    // after scrubbing to 9, after resetting, after regenerating, and after
                    // scrubbing to the slider's maximum. The log is written in a single file
                    // write.
                    EnsureErosionFrames();
                    erodeLog.AppendLine(ErodeRangeLine("generated"));
                    ErodeSlider.Value = 9d;
                    erodeLog.AppendLine(ErodeRangeLine("scrubbed to 9"));
                    ResetErosion();
                    erodeLog.AppendLine(ErodeRangeLine("after reset"));
                    EnsureErosionFrames();
                    erodeLog.AppendLine(ErodeRangeLine("regenerated"));
                    ErodeSlider.Value = ErodeSlider.Maximum;
                    erodeLog.AppendLine(ErodeRangeLine("scrubbed to the end"));
                    File.WriteAllText(erodeDiagPath, erodeLog.ToString());
                }

                string? crossSectionPath = Environment.GetEnvironmentVariable("PELTETIX_UI_SAVEXSECT");
                if (!string.IsNullOrEmpty(crossSectionPath) && Motor.GrainCount > 0)
                {
                    string? erodeValueText = Environment.GetEnvironmentVariable("PELTETIX_UI_ERODEVALUE");
                    // With an integer erode value, the slider is set to the smaller of that value
                    // and its maximum. For example, 50 with a maximum of 30 gives 30.
                    if (!string.IsNullOrEmpty(erodeValueText) && int.TryParse(erodeValueText, out int erodeValue))
                    {
                        EnsureErosionFrames();
                        ErodeSlider.Value = Math.Min(erodeValue, ErodeSlider.Maximum);
                        // The preview is only saved when the image's source is a Bitmap. Otherwise
                        // no file is written.
                        if (CrossSectionImage.Source is Bitmap frame)
                        {
                            using (var stream = File.Create(crossSectionPath))
                            {
                                frame.Save(stream);
                            }
                        }
                    }
                    else
                    {
                        // Without an erode value, grain 1 is drawn into a square bitmap
                        // ErodePreviewBitmapPx pixels on a side and encoded as PNG.
                        using (var grainBitmap = new SKBitmap(ErodePreviewBitmapPx, ErodePreviewBitmapPx, SKColorType.Bgra8888, SKAlphaType.Unpremul))
                        {
                            Motor.GetGrain(1).ToBitmap(grainBitmap);
                            using (var stream = File.Create(crossSectionPath))
                            {
                                grainBitmap.Encode(stream, SKEncodedImageFormat.Png, 100);
                            }
                        }
                    }
                }

                string? resultsTabText = Environment.GetEnvironmentVariable("PELTETIX_UI_SELECTRESULTSTAB");
                if (!string.IsNullOrEmpty(resultsTabText) && int.TryParse(resultsTabText, out int resultsTab))
                {
                    // A parsed integer becomes the results tab index as is.
                    ResultsTabControl.SelectedIndex = resultsTab;
                }

                string? erodePlayText = Environment.GetEnvironmentVariable("PELTETIX_UI_ERODEPLAY");
                if (!string.IsNullOrEmpty(erodePlayText) && int.TryParse(erodePlayText, out int erodePlayMs) && Motor.GrainCount > 0)
                {
                    // The first click starts playback. A second click after the given milliseconds
                    // stops it, unless PELTETIX_UI_ERODEKEEPPLAYING is "1".
                    OnErodePlayButtonClick(this, new RoutedEventArgs());
                    await Task.Delay(erodePlayMs);
                    if (Environment.GetEnvironmentVariable("PELTETIX_UI_ERODEKEEPPLAYING") != "1")
                    {
                        OnErodePlayButtonClick(this, new RoutedEventArgs());
                    }
                }

                string? gridNew = Environment.GetEnvironmentVariable("PELTETIX_UI_GRIDNEW");
                // A new motor is created here when PELTETIX_UI_GRIDNEW is exactly "1", before the
                // selection and edit steps below act on the grid.
                if (gridNew == "1")
                {
                    OnNewClicked(this, new RoutedEventArgs());
                }
                string? gridSelect = Environment.GetEnvironmentVariable("PELTETIX_UI_GRIDSELECT");
                if (!string.IsNullOrEmpty(gridSelect))
                {
                    // The list is comma-separated. Empty entries are dropped, entries are trimmed
                    // and unparsable ones are skipped, so "0, 2,x,,3" gives [0, 2, 3].
                    List<int> selection = gridSelect.Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => int.TryParse(s.Trim(), out int index) ? index : (int?)null)
                        .Where(n => n.HasValue)
                        .Select(n => n.Value)
                        .ToList();
                    // When no entry parses, the selection is left as it was.
                    if (selection.Count > 0)
                    {
                        RestoreGrainSelection(selection);
                    }
                }
                string? gridEdit = Environment.GetEnvironmentVariable("PELTETIX_UI_GRIDEDIT");
                if (!string.IsNullOrEmpty(gridEdit))
                {
                    // Edits are separated by semicolons and applied in order. One 300 ms wait
                    // follows the whole batch.
                    foreach (string edit in gridEdit.Split(';', StringSplitOptions.RemoveEmptyEntries))
                    {
                        ApplyScriptedGridEdit(edit);
                    }
                    await Task.Delay(300);
                }
                if (Environment.GetEnvironmentVariable("PELTETIX_UI_GRIDINSERT") == "1")
                {
                    // The new grain is added at the currently selected grain index.
                    await AddGrainAsync(SelectedGrainIndex());
                }
                string? gridAddRow = Environment.GetEnvironmentVariable("PELTETIX_UI_GRIDADDROW");
                // A count that does not parse adds nothing, and so does 0 or a negative count.
                // Each added grain goes to index 0.
                if (!string.IsNullOrEmpty(gridAddRow) && int.TryParse(gridAddRow, out int rowsToAdd))
                {
                    for (int i = 0; i < rowsToAdd; i++)
                    {
                        await AddGrainAsync(0);
                    }
                }
                if (Environment.GetEnvironmentVariable("PELTETIX_UI_GRIDSELECTPHANTOM") == "1" && _grainRows.Count > 0)
                {
                    // The last entry of _grainRows is selected.
                    GrainGrid.SelectedIndex = _grainRows.Count - 1;
                }
                string? gridType = Environment.GetEnvironmentVariable("PELTETIX_UI_GRIDTYPE");
                if (!string.IsNullOrEmpty(gridType))
                {
                    // Each semicolon-separated entry is typed into a cell in turn, and each one is
                    // awaited before the next.
                    foreach (string typed in gridType.Split(';', StringSplitOptions.RemoveEmptyEntries))
                    {
                        await TypeIntoGrainCellAsync(typed);
                    }
                }
                string? gridComboKey = Environment.GetEnvironmentVariable("PELTETIX_UI_GRIDCOMBOKEY");
                if (!string.IsNullOrEmpty(gridComboKey))
                {
                    foreach (string comboKey in gridComboKey.Split(';', StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Combo keys are passed with true and cell keys (below) with false. Both
                        // go through the same focus-chain dump.
                        await DumpGridFocusChainAsync(comboKey, true);
                    }
                }
                string? gridCellKey = Environment.GetEnvironmentVariable("PELTETIX_UI_GRIDCELLKEY");
                if (!string.IsNullOrEmpty(gridCellKey))
                {
                    foreach (string cellKey in gridCellKey.Split(';', StringSplitOptions.RemoveEmptyEntries))
                    {
                        await DumpGridFocusChainAsync(cellKey, false);
                    }
                }
                string? gridFocusCell = Environment.GetEnvironmentVariable("PELTETIX_UI_GRIDFOCUSCELL");
                // Split keeps empty parts, so "a::b" gives three parts. Without a colon, the step
                // is skipped.
                if (!string.IsNullOrEmpty(gridFocusCell) && gridFocusCell.Contains(':'))
                {
                    var cellLocator = new GrainCellLocator();
                    cellLocator.focusParts = gridFocusCell.Split(':', StringSplitOptions.None);
                    int rowIndex = _grainRows.ToList().FindIndex(new Predicate<GrainRow>(cellLocator.MatchesRowFocus));
                    // Nothing happens when no row matches.
                    if (rowIndex >= 0)
                    {
                        GrainGrid.SelectedIndex = rowIndex;
                        // The 250 ms wait lets the row selection settle before the current column
                        // is set.
                        await Task.Delay(250);
                        // FirstOrDefault gives null when no column matches, and the trace then
                        // shows "null".
                        GrainGrid.CurrentColumn = GrainGrid.Columns.FirstOrDefault(new Func<DataGridColumn, bool>(cellLocator.MatchesColumnFocus));
                        GrainGrid.Focus();
                        _gridTypeTrace.Add($"focusCell '{gridFocusCell}' -> selectedIndex={GrainGrid.SelectedIndex} " + $"currentColumn={GrainGrid.CurrentColumn?.Tag ?? "null"} gridFocused={GrainGrid.IsFocused}");
                    }
                }
                string? gridKey = Environment.GetEnvironmentVariable("PELTETIX_UI_GRIDKEY");
                // TryParseGesture turns the text into a key and modifiers. Text that does not
                // parse skips the step.
                if (!string.IsNullOrEmpty(gridKey) && TryParseGesture(gridKey, out Key key, out KeyModifiers modifiers))
                {
                    GrainGrid.Focus();
                    // A KeyDown event is raised on the grid, with the grid as its source, after
                    // the grid is focused. This makes the grid handle the key as if it had been
                    // pressed.
                    GrainGrid.RaiseEvent(new KeyEventArgs
                    {
                        RoutedEvent = InputElement.KeyDownEvent,
                        Key = key,
                        KeyModifiers = modifiers,
                        Source = GrainGrid
                    });
                    await Task.Delay(400);
                }
                if (Environment.GetEnvironmentVariable("PELTETIX_UI_GRIDDELETE") == "1")
                {
                    await DeleteSelectedGrainsAsync();
                }
                // The grid diagnostic is written if any grid step was requested.
                // PELTETIX_UI_GRIDSELECT counts whenever it is defined, even if empty. Several
                // steps share PELTETIX_UI_DIAGLOG, and each write overwrites the file, so the last
                // one wins.
                if (!string.IsNullOrEmpty(gridEdit) || gridSelect != null || gridNew == "1" || !string.IsNullOrEmpty(gridAddRow) || !string.IsNullOrEmpty(gridKey) || !string.IsNullOrEmpty(gridType) || !string.IsNullOrEmpty(gridComboKey) || !string.IsNullOrEmpty(gridCellKey) || !string.IsNullOrEmpty(gridFocusCell) || Environment.GetEnvironmentVariable("PELTETIX_UI_GRIDINSERT") == "1" || Environment.GetEnvironmentVariable("PELTETIX_UI_GRIDDELETE") == "1")
                {
                    string? gridDiagPath = Environment.GetEnvironmentVariable("PELTETIX_UI_DIAGLOG");
                    if (!string.IsNullOrEmpty(gridDiagPath))
                    {
                        // DescribeGrains is written over whatever an earlier step left in the
                        // diagnostic file.
                        File.WriteAllText(gridDiagPath, DescribeGrains());
                    }
                }

                string? propSelect = Environment.GetEnvironmentVariable("PELTETIX_UI_PROPSELECT");
                if (!string.IsNullOrEmpty(propSelect))
                {
                    // The combo's selected item is set to the given name string.
                    PropellantManageCombo.SelectedItem = propSelect;
                }
                if (Environment.GetEnvironmentVariable("PELTETIX_UI_PROPEDIT") == "1")
                {
                    OnPropellantEditSaveClicked(this, new RoutedEventArgs());
                }
                string? propField = Environment.GetEnvironmentVariable("PELTETIX_UI_PROPFIELD");
                if (!string.IsNullOrEmpty(propField))
                {
                    // The field is given as "name=value", so "cstar=1500" puts "1500" into
                    // PropCStarBox. The name is trimmed and lowercased, and the value is used as
                    // is. "=5" has its separator at 0 and is ignored, and unknown names are
                    // ignored too.
                    int separator = propField.IndexOf('=');
                    if (separator > 0)
                    {
                        TextBox? targetBox = propField.Substring(0, separator).Trim().ToLowerInvariant() switch
                        {
                            "density" => PropDensityBox,
                            "cstar" => PropCStarBox,
                            "a" => PropABox,
                            "n" => PropNBox,
                            "specheat" => PropSpecHeatBox,
                            "molarmass" => PropMolarMassBox,
                            _ => null
                        };
                        if (targetBox != null)
                        {
                            targetBox.Text = propField.Substring(separator + 1);
                        }
                    }
                }
                automation.propSaveAs = Environment.GetEnvironmentVariable("PELTETIX_UI_PROPSAVEAS");
                if (!string.IsNullOrEmpty(automation.propSaveAs))
                {
                    // The save waiter starts on the thread pool before the save-as handler runs.
                    // The sequence then waits 1200 ms.
                    _ = Task.Run(() => automation.StartPropSaveWaiter());
                    OnPropellantSaveAsClicked(this, new RoutedEventArgs());
                    await Task.Delay(1200);
                }
                automation.thermoRecipe = Environment.GetEnvironmentVariable("PELTETIX_UI_THERMO");
                if (!string.IsNullOrEmpty(automation.thermoRecipe))
                {
                    var thermoRunner = new ThermoAutomationRunner();
                    thermoRunner.Automation = automation;
                    // The action defaults to "ok" and the confirmation to "yes". Both are trimmed
                    // and lowercased.
                    thermoRunner.action = (Environment.GetEnvironmentVariable("PELTETIX_UI_THERMOACTION") ?? "ok").Trim().ToLowerInvariant();
                    thermoRunner.confirmWith = (Environment.GetEnvironmentVariable("PELTETIX_UI_THERMOCONFIRM") ?? "yes").Trim().ToLowerInvariant();
                    thermoRunner.thermoPressure = Environment.GetEnvironmentVariable("PELTETIX_UI_THERMOPRESSURE");
                    thermoRunner.showThermo = Environment.GetEnvironmentVariable("PELTETIX_UI_SHOWTHERMO");
                    thermoRunner.showIngredientEditor = Environment.GetEnvironmentVariable("PELTETIX_UI_SHOWINGREDIENTEDITOR");
                    // The runner loop is started on the thread pool, ahead of the ingredients
                    // handler it works alongside.
                    _ = Task.Run(() => thermoRunner.RunAutomationLoop());
                    // The target name is taken from the combo before the ingredients window opens.
                    // A non-string item gives null.
                    _thermoTargetName = PropellantManageCombo.SelectedItem as string;
                    OnPropellantIngredientsClicked(this, new RoutedEventArgs());
                    // The fixed 4000 ms wait is the only time the loop gets before the sequence
                    // moves on.
                    await Task.Delay(4000);
                }
                if (!string.IsNullOrEmpty(propSelect) || !string.IsNullOrEmpty(automation.propSaveAs) || !string.IsNullOrEmpty(automation.thermoRecipe))
                {
                    string? propDiagPath = Environment.GetEnvironmentVariable("PELTETIX_UI_DIAGLOG");
                    if (!string.IsNullOrEmpty(propDiagPath))
                    {
                        // The thermo description comes first, followed by the propellant
                        // description.
                        File.WriteAllText(propDiagPath, DescribeThermo() + DescribePropellants());
                    }
                }

                string? legend = Environment.GetEnvironmentVariable("PELTETIX_UI_LEGEND");
                if (!string.IsNullOrEmpty(legend))
                {
                    // "minimize", in any letter case, minimizes the legend. Any other non-empty
                    // value, such as "restore", shows it in full.
                    SetLegendMinimized(legend.Equals("minimize", StringComparison.OrdinalIgnoreCase));
                    await Task.Delay(300);
                    UpdateLegendOverlay();
                    string? legendDiagPath = Environment.GetEnvironmentVariable("PELTETIX_UI_DIAGLOG");
                    if (!string.IsNullOrEmpty(legendDiagPath))
                    {
                        // The chip positions come from the canvas Left and Top values of the two
                        // legend buttons.
                        File.WriteAllText(legendDiagPath, $"minimized={_legendMinimized} alignment={_legendAlignment}\n" + $"legendVisible={ThrustPlot.Plot.Legend.IsVisible} " + $"legendSize={ThrustPlot.Plot.Legend.LastRenderSize.Width}x{ThrustPlot.Plot.Legend.LastRenderSize.Height} " + $"dataRect={ThrustPlot.Plot.LastRender.DataRect}\n" + $"minimizeChip visible={LegendMinimizeButton.IsVisible} " + $"at={Canvas.GetLeft(LegendMinimizeButton)},{Canvas.GetTop(LegendMinimizeButton)}\n" + $"restoreChip visible={LegendRestoreButton.IsVisible} " + $"at={Canvas.GetLeft(LegendRestoreButton)},{Canvas.GetTop(LegendRestoreButton)}\n");
                    }
                }

                string? grainEditor = Environment.GetEnvironmentVariable("PELTETIX_UI_GRAINEDITOR");
                if (!string.IsNullOrEmpty(grainEditor))
                {
                    // "toggle", in any letter case, calls the click handler. Any other value sets
                    // the state directly, expanded only for "expand", and marks it as overridden.
                    // The cross-section and graph steps below follow the same rule.
                    if (grainEditor.Equals("toggle", StringComparison.OrdinalIgnoreCase))
                    {
                        OnGrainEditorToggleClicked(this, new RoutedEventArgs());
                    }
                    else
                    {
                        ApplyGrainEditorExpanded(grainEditor.Equals("expand", StringComparison.OrdinalIgnoreCase));
                        _grainEditorOverridden = true;
                    }
                }
                string? crossSection = Environment.GetEnvironmentVariable("PELTETIX_UI_CROSSSECTION");
                if (!string.IsNullOrEmpty(crossSection))
                {
                    if (crossSection.Equals("toggle", StringComparison.OrdinalIgnoreCase))
                    {
                        OnCrossSectionToggleClicked(this, new RoutedEventArgs());
                    }
                    else
                    {
                        ApplyCrossSectionExpanded(crossSection.Equals("expand", StringComparison.OrdinalIgnoreCase));
                        _crossSectionOverridden = true;
                    }
                }
                string? graphSection = Environment.GetEnvironmentVariable("PELTETIX_UI_GRAPHSECTION");
                if (!string.IsNullOrEmpty(graphSection))
                {
                    if (graphSection.Equals("toggle", StringComparison.OrdinalIgnoreCase))
                    {
                        OnGraphSectionToggleClicked(this, new RoutedEventArgs());
                    }
                    else
                    {
                        ApplyGraphSectionExpanded(graphSection.Equals("expand", StringComparison.OrdinalIgnoreCase));
                        _graphSectionOverridden = true;
                    }
                }

                // The 3D tab is only selected when Grain3DView.CanShow accepts the motor. The 600
                // ms wait follows.
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PELTETIX_UI_VIEW3D")) && Grain3DView.CanShow(Motor))
                {
                    SectionTabs.SelectedItem = View3DTab;
                    await Task.Delay(600);
                }
                if (Environment.GetEnvironmentVariable("PELTETIX_UI_NEWAFTER3D") == "1")
                {
                    OnNewClicked(this, new RoutedEventArgs());
                    await Task.Delay(600);
                }
                if (Environment.GetEnvironmentVariable("PELTETIX_UI_BANDFILL") == "1")
                {
                    // The band's double-tap handler is called directly, with null event arguments.
                    OnSectionBandDoubleTapped(SectionBandSplitter, null);
                    await Task.Delay(300);
                }
                string? bandSizeText = Environment.GetEnvironmentVariable("PELTETIX_UI_BANDSIZE");
                // The size is parsed with the invariant culture, so "42.5" is read with a dot. It
                // is then clamped to 0..100, so 150 becomes 100.
                if (!string.IsNullOrEmpty(bandSizeText) && double.TryParse(bandSizeText, NumberStyles.Float, CultureInfo.InvariantCulture, out double bandSize))
                {
                    BandSizeSlider.Value = Math.Clamp(bandSize, 0d, 100d);
                    await Task.Delay(400);
                }
                string? bandDiagPath = Environment.GetEnvironmentVariable("PELTETIX_UI_BANDDIAG");
                if (!string.IsNullOrEmpty(bandDiagPath))
                {
                    // This diagnostic uses its own PELTETIX_UI_BANDDIAG path, so the DIAGLOG
                    // writers do not overwrite it. Values are formatted "0.#", so 123.46 prints as
                    // "123.5".
                    File.WriteAllText(bandDiagPath,
                        $"is3d={Is3DTabSelected()} room={RoomForSectionBand():0.#} " +
                        $"applied={AppliedBandHeight():0.#} remembered={CurrentBandHeight():0.#} " +
                        $"axialFrame={AxialViewFrame.Height:0.#} view3DFrame={View3DFrame.Height:0.#} " +
                        $"tabs={SectionTabs.Bounds.Height:0.#} " +
                        $"preview={CrossSectionFrame.Width:0.#}x{CrossSectionFrame.Height:0.#} " +
                        $"max={MaxBandHeight():0.#} slider={BandSizeSlider.Value:0.#} " +
                        $"pane={GrainGraphSplit.RowDefinitions[0].ActualHeight:0.#} " +
                        $"graphPane={GrainGraphSplit.RowDefinitions[2].ActualHeight:0.#} " +
                        $"editorBand={GrainEditorBand.DesiredSize.Height:0.#}");
                }
                // The section diagnostic is only written for the grain-editor and cross-section
                // steps, not for the graph step.
                if (!string.IsNullOrEmpty(grainEditor) || !string.IsNullOrEmpty(crossSection))
                {
                    string? sectionDiagPath = Environment.GetEnvironmentVariable("PELTETIX_UI_DIAGLOG");
                    await Task.Delay(300);
                    // Settings are loaded again after the 300 ms wait, so the diagnostic shows the
                    // expanded states that were saved.
                    WindowSettings savedSettings = WindowSettings.Load();
                    if (!string.IsNullOrEmpty(sectionDiagPath))
                    {
                        File.WriteAllText(sectionDiagPath, $"grainEditorExpanded={_grainEditorExpanded} fieldsVisible={GrainEditorFields.IsVisible} " + $"crossSectionExpanded={_crossSectionExpanded} visualsVisible={CrossSectionPanel.IsVisible} " + $"previewSize={CrossSectionFrame.Width}x{CrossSectionFrame.Height} " + $"persisted={savedSettings.GrainEditorExpanded}/{savedSettings.CrossSectionExpanded} " + $"grainRows={_grainRows.Count} " + $"splitterFloor={GrainGraphSplit.RowDefinitions[0].MinHeight}");
                    }
                }

                string? windowShotPath = Environment.GetEnvironmentVariable("PELTETIX_UI_SAVEWINDOWPNG");
                if (!string.IsNullOrEmpty(windowShotPath))
                {
                    // The whole main window is captured at its Width and Height after a 400 ms
                    // wait.
                    await Task.Delay(400);
                    using (var bitmap = new RenderTargetBitmap(new PixelSize((int)Width, (int)Height)))
                    {
                        bitmap.Render(this);
                        using (var stream = File.Create(windowShotPath))
                        {
                            bitmap.Save(stream);
                        }
                    }
                }

                string? diagAfterText = Environment.GetEnvironmentVariable("PELTETIX_UI_DIAGAFTER");
                // After the delay, the grain description overwrites the DIAGLOG file. This is the
                // last DIAGLOG write in the sequence.
                if (!string.IsNullOrEmpty(diagAfterText) && int.TryParse(diagAfterText, out int diagDelayMs))
                {
                    await Task.Delay(diagDelayMs);
                    string? finalDiagPath = Environment.GetEnvironmentVariable("PELTETIX_UI_DIAGLOG");
                    if (!string.IsNullOrEmpty(finalDiagPath))
                    {
                        File.WriteAllText(finalDiagPath, DescribeGrains());
                    }
                }
            }
            catch (Exception ex)
            {
                // The same "Error opening file" prefix is used whichever step failed. No steps
                // after the failing one run.
                StatusText.Text = "Error opening file: " + ex.Message;
                string? diagLogPath = Environment.GetEnvironmentVariable("PELTETIX_UI_DIAGLOG");
                if (!string.IsNullOrEmpty(diagLogPath))
                {
                    // The full exception text replaces any diagnostic an earlier step wrote.
                    File.WriteAllText(diagLogPath, ex.ToString());
                }
            }
        }
    }
}
