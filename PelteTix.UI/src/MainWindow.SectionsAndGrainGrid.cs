using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace PelteTix.UI;

/// <summary>
/// Code-behind for the PelteTix main window.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>The open motor, shared through the application session.</summary>
    private static Core.Motor Motor
    {
        // The session is read on every access, so a motor replaced in the session is picked up
        // without refreshing this property.
        get { return PelteTix.UI.Session.AppSession.CurrentMotor; }
    }

    /// <summary>
    /// Pushes the entire edited Motor back into the visible fields on the main
    /// window after a whole-motor file load. Safe to call more than once.
    /// </summary>
    private void RefreshFromMotor()
    {
        // The propellant list is refreshed before the grid is rebuilt. The refresh clears the
        // shared choices back to the library names, so running it after the grid would drop the
        // names added for grains whose propellant is not in the library.
        RefreshPropellantCombo();
        RefreshTestDataCombo();
        PopulateGrainGrid();
        ResetErosion();
        Update3DView();
        ThroatDiaBox.Text = Fmt(Core.UnitConversions.ValueUnitCheck(Motor.NozzleDia, 1, LinearUnit));
        ExitDiaBox.Text = Fmt(Core.UnitConversions.ValueUnitCheck(Motor.NozzleExitDia, 1, LinearUnit));
        EfficiencyBox.Text = Motor.NozzleEfficiency.ToString(CultureInfo.InvariantCulture);
        AmbientPressureBox.Text = Fmt(Core.UnitConversions.ValueUnitCheck(Motor.AmbientPressure, 5, PressureUnit));
        // The flag is raised only around this assignment, so setting the check box from the motor
        // is distinguishable from an operator edit.
        _suppressFieldEvents = true;
        AmbientClimbCheck.IsChecked = Motor.AmbientAltitudeRamp;
        _suppressFieldEvents = false;
        // Without an altitude ramp the start altitude is derived from the loaded pressure.
        AmbientAltitudeBox.Text = FmtAltitude(Motor.AmbientAltitudeRamp ?
                                      Motor.AmbientStartAltitudeFt :
                                      Core.Atmosphere.AltitudeFtAtPressurePsi(Motor.AmbientPressure));
        AmbientEndAltitudeBox.Text = FmtAltitude(Motor.AmbientEndAltitudeFt);
        UpdateAmbientClimbVisibility();
        ThrustCoefBox.Text = Fmt(Motor.ThrustCoefGiven);
        NozzleErosionRateBox.Text = Fmt(Core.UnitConversions.ValueUnitCheck(Motor.NozzleErosionRate, 1, LinearUnit));
        NozzleThroatLengthBox.Text = Fmt(Core.UnitConversions.ValueUnitCheck(Motor.NozzleThroatLength, 1, LinearUnit));
        NozzleConvergenceAngleBox.Text = Fmt(Motor.NozzleConvergenceAngle);
        NozzleDivergenceAngleBox.Text = Fmt(Motor.NozzleDivergenceAngle);
        // Thrust method 2 selects the second entry, anything else the first.
        _suppressFieldEvents = true;
        ThrustMethodCombo.SelectedIndex = Motor.ThrustMethod == 2 ? 1 : 0;
        _suppressFieldEvents = false;
        MotorNotesBox.Text = Motor.MotorNotes ?? string.Empty;
        UpdateThrustCoefEnabled();
        UpdateLicenseTitleBanner();
        // The count excludes the phantom row, so the first grain is selected only when the motor
        // has at least one grain.
        if (GrainRowCount > 0)
        {
            GrainGrid.SelectedIndex = 0;
        }
    }

    /// <summary>The host OS in the names an operator would use for it.</summary>
    private static string PlatformName
    {
        get
        {
            // Any platform that is neither Windows nor macOS is reported as Linux.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return "Windows";
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return "macOS";
            }
            return "Linux";
        }
    }

    /// <summary>
    /// Shows the open file in the window title, prefixed with the remaining
    /// trial simulations while the product is not activated.
    /// </summary>
    private void UpdateLicenseTitleBanner()
    {
        string title = _currentFilePath == null
            ? s_titleBase
            : s_titleBase + " - " + System.IO.Path.GetFileName(_currentFilePath);
        // The trial count is read on each call, so calling this again after a simulation updates
        // the title.
        Title = Licensing.LicenseService.IsActivated
            ? title
            : $"[Unregistered - {Licensing.LicenseService.TrialSimulationsRemaining} simulation(s) remaining] " + title;
    }

    /// <summary>
    /// Appends a line to the simulation issue list. Thread-safe; critical
    /// issues are also kept in their own list.
    /// </summary>
    private void OnMotorIssue(string message, Core.Motor.IssueSeverity severity)
    {
        // One lock guards both lists, so a critical issue never appears in one list without the
        // other. The log write stays outside the lock.
        lock (_simIssues)
        {
            _simIssues.Add($"[{severity}] {message}");
            if (severity == Core.Motor.IssueSeverity.Critical)
            {
                _criticalIssues.Add(message);
            }
        }

        Diagnostics.ActivityLog.Log("SimIssue", $"[{severity}] {message}");
    }

    // SECTION COLLAPSE
    //
    // The Grain, Graph, Motor, Propellant and Results sections each collapse to
    // their title bar.

    /// <summary>The height of a realized grain grid row, measured once and then cached.</summary>
    private double MeasuredGridRowHeight()
    {
        // Only a measured height is cached. A fallback value is returned uncached, so later calls
        // measure again once a row has been realized.
        if (_measuredGridRowHeight > 0)
        {
            return _measuredGridRowHeight;
        }

        if (GrainGrid == null)
        {
            return GrainGridRowHeight;
        }

        // Rows that are not realized yet have zero bounds and are passed over.
        foreach (DataGridRow row in GrainGrid.GetVisualDescendants().OfType<DataGridRow>())
        {
            if (row.Bounds.Height > 0)
            {
                _measuredGridRowHeight = row.Bounds.Height;
                return _measuredGridRowHeight;
            }
        }

        return GrainGridRowHeight;
    }

    /// <summary>The height of a realized grain grid column header, measured once and then cached.</summary>
    private double MeasuredGridHeaderHeight()
    {
        if (_measuredGridHeaderHeight > 0)
        {
            return _measuredGridHeaderHeight;
        }

        if (GrainGrid == null)
        {
            return GrainGridHeaderHeight;
        }

        foreach (DataGridColumnHeader header in GrainGrid.GetVisualDescendants().OfType<DataGridColumnHeader>())
        {
            if (header.Bounds.Height > 0)
            {
                _measuredGridHeaderHeight = header.Bounds.Height;
                return _measuredGridHeaderHeight;
            }
        }

        return GrainGridHeaderHeight;
    }

    /// <summary>
    /// Keeps the grain grid and the grain section from shrinking below the
    /// grid's floor; the section's minimum is capped at 300.
    /// </summary>
    private void UpdateGrainSectionMinHeight()
    {
        if (GrainGraphSplit == null || GrainGrid == null || GrainEditorBand == null)
        {
            return;
        }

        double headerHeight = GrainSectionHeader.Bounds.Height;
        double bandHeight = GrainEditorBand.Bounds.Height;
        // Before the first layout pass both heights are zero, and the minimums keep their previous
        // values.
        if (headerHeight <= 0 || bandHeight <= 0)
        {
            return;
        }

        double gridFloor = GrainGridFloor();
        // For example, a header of 30, a band of 120 and a floor of 100 give 30 + 120 + 100 + 16 =
        // 266. Any sum above 300 is held at 300.
        double sectionMin = Math.Min(300, headerHeight + bandHeight + gridFloor + 16);
        // A new value is written only when it differs by more than half a pixel, so repeated calls
        // with the same floor leave the layout untouched.
        if (Math.Abs(GrainGrid.MinHeight - gridFloor) > 0.5)
        {
            GrainGrid.MinHeight = gridFloor;
        }

        RowDefinition firstRow = GrainSectionRows.RowDefinitions[0];
        if (Math.Abs(firstRow.MinHeight - gridFloor) > 0.5)
        {
            firstRow.MinHeight = gridFloor;
        }

        if (Math.Abs(GrainGraphSplit.RowDefinitions[0].MinHeight - sectionMin) > 0.5)
        {
            GrainGraphSplit.RowDefinitions[0].MinHeight = sectionMin;
        }
    }

    /// <summary>
    /// Selects the cross-section preview shown or collapsed.
    /// </summary>
    private void ApplyCrossSectionExpanded(bool expanded)
    {
        _crossSectionExpanded = expanded;
        CrossSectionPanel.IsVisible = expanded;
        CrossSectionChevron.Data = expanded ? ExpandedChevron : CollapsedChevron;
        CrossSectionHint.Text = expanded ? "" : CollapsedHint;
        if (!expanded)
        {
            // An erode replay cannot keep running in a hidden preview.
            StopErodePlayback();
        }
    }

    private void OnGrainEditorToggleClicked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ApplyGrainEditorExpanded(!_grainEditorExpanded);
        // The layout is saved on every toggle, not only at close.
        PersistEditorLayout();
        Diagnostics.ActivityLog.Log("UI", _grainEditorExpanded ? "Grain editor fields shown" : "Grain editor fields hidden");
    }

    /// <summary>
    /// The per-grain cross-section preview behind its own show/hide button.
    /// </summary>
    private void OnCrossSectionToggleClicked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ApplyCrossSectionExpanded(!_crossSectionExpanded);
        PersistEditorLayout();
        Diagnostics.ActivityLog.Log("UI", _crossSectionExpanded ? "Cross-section preview shown" : "Cross-section preview hidden");
    }

    private void PersistEditorLayout()
    {
        // Until the saved layout has been applied, the fields hold their initial values, and
        // writing them would replace the stored layout.
        if (!_layoutRestored)
        {
            return;
        }

        // This is a read-modify-write, so settings that this window does not own survive the save.
        Session.WindowSettings settings = Session.WindowSettings.Load();
        WriteEditorLayout(settings);
        settings.Save();
    }

    private void WriteEditorLayout(Session.WindowSettings settings)
    {
        // Overridden states are left as they stand in the settings.
        if (!_grainEditorOverridden)
        {
            settings.GrainEditorExpanded = _grainEditorExpanded;
        }

        if (!_crossSectionOverridden)
        {
            settings.CrossSectionExpanded = _crossSectionExpanded;
        }

        settings.MotorSectionExpanded = _motorSectionExpanded;
        settings.PropellantSectionExpanded = _propellantSectionExpanded;
        settings.ResultsSectionExpanded = _resultsSectionExpanded;
        if (!_graphSectionOverridden)
        {
            settings.GraphSectionExpanded = _graphSectionExpanded;
        }

        settings.AxialBandHeight = _axialBandHeight;
        settings.View3DBandHeight = _view3DBandHeight;
        // The 3D tab flag is written only with a UI present. A headless run keeps the stored
        // value.
        if (!Session.AppSession.IsHeadless())
        {
            settings.View3DTabSelected = Is3DTabSelected();
        }

        WriteSplitPositions(settings);
    }

    private void WriteSplitPositions(Session.WindowSettings settings)
    {
        if (GrainGraphSplit == null || MainContent == null)
        {
            return;
        }

        RowDefinitions graphRows = GrainGraphSplit.RowDefinitions;
        if (!_graphSectionExpanded)
        {
            // Collapsed state is never persisted: keep the expanded layout's split,
            // derived from the '*' units held while the section was open.
            settings.GrainGraphSplit = _grainStarHeight / (_grainStarHeight + _graphStarHeight);
        }
        else if (graphRows[0].Height.IsStar && graphRows[2].Height.IsStar)
        {
            // When both rows are still in '*' units, the split is the grain row's share. For
            // example, 3* and 1* give 0.75. A zero total leaves the stored value unchanged.
            double total = graphRows[0].Height.Value + graphRows[2].Height.Value;
            if (total > 0)
            {
                settings.GrainGraphSplit = graphRows[0].Height.Value / total;
            }
        }
        else
        {
            // A user drag replaced the star sizing with fixed pixels; their
            // actual heights still carry the ratio.
            double grainActual = graphRows[0].ActualHeight;
            double graphActual = graphRows[2].ActualHeight;
            if (grainActual > 0 && graphActual > 0)
            {
                // For example, 450 px over 150 px gives 0.75, the same ratio a star layout would
                // store.
                settings.GrainGraphSplit = grainActual / (grainActual + graphActual);
            }
        }

        // Columns 0 and 2 are compared, leaving out column 1 between them, as with the grain and
        // graph rows.
        ColumnDefinitions columns = MainContent.ColumnDefinitions;
        if (columns[0].Width.IsStar && columns[2].Width.IsStar)
        {
            double total = columns[0].Width.Value + columns[2].Width.Value;
            if (total > 0)
            {
                settings.MainSplit = columns[0].Width.Value / total;
            }
        }
        else
        {
            double mainActual = columns[0].ActualWidth;
            double analysisActual = columns[2].ActualWidth;
            if (mainActual > 0 && analysisActual > 0)
            {
                settings.MainSplit = mainActual / (mainActual + analysisActual);
            }
        }
    }

    private void ApplySectionExpanded(Button header, Avalonia.Controls.Shapes.Path chevron, TextBlock hint, Control body, bool expanded)
    {
        body.IsVisible = expanded;
        chevron.Data = expanded ? ExpandedChevron : CollapsedChevron;
        hint.Text = expanded ? "" : CollapsedHint;
        // The "collapsed" style class follows the body's visibility.
        header.Classes.Set("collapsed", !expanded);
    }

    private void ApplyMotorSectionExpanded(bool expanded)
    {
        _motorSectionExpanded = expanded;
        ApplySectionExpanded(MotorSectionHeader, MotorSectionChevron, MotorSectionHint, MotorSectionBody, expanded);
    }

    private void ApplyPropellantSectionExpanded(bool expanded)
    {
        _propellantSectionExpanded = expanded;
        ApplySectionExpanded(PropellantSectionHeader, PropellantSectionChevron, PropellantSectionHint, PropellantSectionBody, expanded);
    }

    private void ApplyResultsSectionExpanded(bool expanded)
    {
        _resultsSectionExpanded = expanded;
        ApplySectionExpanded(ResultsSectionHeader, ResultsSectionChevron, ResultsSectionHint, ResultsTabControl, expanded);
    }

    private void ApplyGraphSectionExpanded(bool expanded)
    {
        _graphSectionExpanded = expanded;
        ApplySectionExpanded(GraphSectionHeader, GraphSectionChevron, GraphSectionHint, GraphSectionBody, expanded);
        // The splitter is hidden together with the graph body, so a collapsed graph cannot be
        // dragged open.
        GrainGraphSplitter.IsVisible = expanded;

        // The star units are kept while collapsed for restoring the ratio.
        RowDefinitions graphRows = GrainGraphSplit.RowDefinitions;
        // The star units are read before the rows are resized. A row already in pixel sizing keeps
        // the older units, so expanding returns to the last star ratio rather than a dragged
        // height.
        if (!expanded)
        {
            if (graphRows[0].Height.IsStar)
            {
                _grainStarHeight = graphRows[0].Height.Value;
            }

            if (graphRows[2].Height.IsStar)
            {
                _graphStarHeight = graphRows[2].Height.Value;
            }

            graphRows[1].Height = new GridLength(0);
            // The minimum is cleared before the row becomes Auto, so the graph row can shrink to
            // its title bar below GraphRowMinHeight.
            graphRows[2].MinHeight = 0;
            graphRows[2].Height = GridLength.Auto;
        }
        else
        {
            // The 4 px splitter row and the graph minimum are restored before the star units are
            // reapplied.
            graphRows[1].Height = new GridLength(4);
            graphRows[2].MinHeight = GraphRowMinHeight;
            graphRows[0].Height = new GridLength(_grainStarHeight, GridUnitType.Star);
            graphRows[2].Height = new GridLength(_graphStarHeight, GridUnitType.Star);
        }
    }

    private void OnGraphSectionToggleClicked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ApplyGraphSectionExpanded(!_graphSectionExpanded);
        PersistEditorLayout();
        Diagnostics.ActivityLog.Log("UI", _graphSectionExpanded ? "Graph shown" : "Graph hidden");
    }

    private void OnMotorSectionToggleClicked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ApplyMotorSectionExpanded(!_motorSectionExpanded);
        PersistEditorLayout();
        Diagnostics.ActivityLog.Log("UI", _motorSectionExpanded ? "Motor & Nozzle section shown" : "Motor & Nozzle section hidden");
    }

    private void OnPropellantSectionToggleClicked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ApplyPropellantSectionExpanded(!_propellantSectionExpanded);
        PersistEditorLayout();
        Diagnostics.ActivityLog.Log("UI", _propellantSectionExpanded ? "Propellant section shown" : "Propellant section hidden");
    }

    private void OnResultsSectionToggleClicked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ApplyResultsSectionExpanded(!_resultsSectionExpanded);
        PersistEditorLayout();
        Diagnostics.ActivityLog.Log("UI", _resultsSectionExpanded ? "Results section shown" : "Results section hidden");
    }

    private async void OnWindowClosing(object sender, WindowClosingEventArgs e)
    {
        if (_isDirty && !_closeConfirmed)
        {
            Diagnostics.ActivityLog.Log("App", "Closing with unsaved changes - prompting");
        }

        if (_isDirty && !_closeConfirmed)
        {
            // Cancel is set before the first await. The closing handler returns at that await and
            // the close goes ahead unless it is already cancelled.
            e.Cancel = true;
            _closing = true;

            Dialogs.UnsavedChangesDialog dialog = new Dialogs.UnsavedChangesDialog(
                _currentFilePath != null ? System.IO.Path.GetFileName(_currentFilePath) : null);
            Dialogs.UnsavedChangesResult result = await dialog.ShowDialog<Dialogs.UnsavedChangesResult>(this);
            if (result == Dialogs.UnsavedChangesResult.Save)
            {
                // Without a file path, the save goes through Save As, which the operator may
                // cancel.
                if (_currentFilePath != null)
                {
                    await SaveTo(_currentFilePath);
                }
                else
                {
                    await SaveAsAsync();
                }
                // A Save As dialog cancel leaves the document dirty - stay open.
                if (_isDirty)
                {
                    _closing = false;
                    return;
                }
            }
            else if (result == Dialogs.UnsavedChangesResult.Cancel)
            {
                _closing = false;
                return;
            }

            // Discard also arrives here. Close() runs this handler again, and with the
            // confirmation flag set it takes the clean-close path that stores the window and
            // layout.
            _closeConfirmed = true;
            Close();
            return;
        }

        // Clean close: write the layout a relaunch should come back to, with
        // the window dimensions only out of the normal state.
        Session.WindowSettings settings = Session.WindowSettings.Load();
        // The state is always stored, but the position and size only in the normal state, so a
        // maximized window does not overwrite the restore bounds.
        settings.WindowState = WindowState.ToString();
        if (WindowState == WindowState.Normal)
        {
            settings.Left = Position.X;
            settings.Top = Position.Y;
            // The cast truncates fractional sizes toward zero.
            settings.Width = (int)Width;
            settings.Height = (int)Height;
        }

        WriteEditorLayout(settings);
        settings.Save();

        Diagnostics.UsageTelemetry.WriteSpool(_appSettings.InstallId, Licensing.LicenseService.MachineId);
        Diagnostics.ActivityLog.Log("App", "Closing normally");
    }

    /// <summary>
    /// Rebuilds the grain grid rows from the motor, followed by a phantom row
    /// for adding a grain.
    /// </summary>
    private void PopulateGrainGrid()
    {
        // The try/finally clears the flag even if building a row throws, so later edits are not
        // silently ignored.
        _suppressGrainRowEvents = true;
        try
        {
            // The grid is detached while the list is emptied and refilled, and reattached only
            // when the list is complete.
            GrainGrid.ItemsSource = null;
            _grainRows.Clear();
            // Grains are numbered from 1, and row Index carries that number.
            for (int i = 1; i <= Motor.GrainCount; i++)
            {
                Core.Grain grain = Motor.GetGrain(i);
                // A grain may name a propellant missing from the library; keep it selectable.
                if (!string.IsNullOrEmpty(grain.Propellant) && !_propellantChoices.Contains(grain.Propellant))
                {
                    _propellantChoices.Add(grain.Propellant);
                }

                GrainRow row = new GrainRow(CommitGrainRow, GrainTypeNames, _propellantChoices) { Index = i };
                RenderGrainRow(row, grain);
                _grainRows.Add(row);
            }

            // The phantom row is always last, and the row count relies on this.
            _grainRows.Add(GrainRow.Phantom(GrainTypeNames, _propellantChoices));
            GrainGrid.ItemsSource = _grainRows;
        }
        finally
        {
            _suppressGrainRowEvents = false;
        }

        UpdateAxialView();
        UpdateGrainGridHeaders();
        UpdateGrainSectionMinHeight();
    }

    /// <summary>The number of grain rows, without the phantom row.</summary>
    private int GrainRowCount => _grainRows.Count - 1;

    /// <summary>
    /// Fills one grid row from a grain, emptying the cells the type does not use.
    /// </summary>
    private void RenderGrainRow(GrainRow row, Core.Grain g)
    {
        if (row == null || g == null)
        {
            return;
        }

        // The Rendering flag is cleared in finally, so a failed read cannot leave the row marked
        // as rendering.
        row.Rendering = true;
        try
        {
            int type = g.GrainType;
            row.Type = SafeGrainTypeText(g);
            row.Length = FmtGrainLinear(g.Length);
            row.Diameter = FmtGrainLinear(g.Diameter);
            // Cells a type does not use are set to empty text rather than zero.
            row.Inhibited = type == Core.GrainType.Revolved ? "" : g.EndsInhibited.ToString(CultureInfo.InvariantCulture);
            row.Core = CoreUsed(type) ? FmtGrainLinear(CoreCellValue(g)) : "";
            // For type 4 the Offset cell shows the star minor width, not the offset.
            row.Offset = OffsetUsed(type) ? (type == Core.GrainType.Star ? FmtGrainLinear(g.StarMinorWidth) : FmtGrainLinear(SafeOffset(g))) : "";
            // The Fin Length cell shows the axial fin length for type 12 and the fin length for
            // type 7.
            row.FinLength = type == Core.GrainType.TaperedFinocyl ? FmtGrainLinear(g.FinAxialLength) : (type == Core.GrainType.Finocyl ? FmtGrainLinear(g.FinLength) : "");
            row.Points = PointsUsed(type) ? g.StarPoints.ToString(CultureInfo.InvariantCulture) : "";
            // For type 10 the Core Aft cell shows the core tip diameter.
            row.CoreAft = type == Core.GrainType.TaperedFinocyl ? FmtGrainLinear(g.CoreDiameterAft) : (type == Core.GrainType.TaperedCore ? FmtGrainLinear(g.CoreTipDiameter) : "");
            row.CoreLen = (type == Core.GrainType.TaperedFinocyl || type == Core.GrainType.TaperedCore) ? FmtGrainLinear(g.CoreLength) : "";
            row.FinWFwd = type == Core.GrainType.TaperedFinocyl ? FmtGrainLinear(g.FinWidthFwd) : "";
            row.FinWAft = type == Core.GrainType.TaperedFinocyl ? FmtGrainLinear(g.FinWidthAft) : "";
            row.Propellant = g.Propellant;
            // On every repaint: the mark tracks the grain's present geometry.
            row.GeometryError = SafeGeometryError(g);
            // Only an error-free row is reported to the tracker here.
            if (!row.HasGeometryError)
            {
                _geometryErrors.Valid(row.Index);
            }
        }
        finally
        {
            row.Rendering = false;
        }
    }

    /// <summary>
    /// Writes a grain row's impossible-geometry state to the operator: a status
    /// line on every call, an alert only when the tracker allows announcing it.
    /// </summary>
    private void ReportGeometryError(GrainRow row)
    {
        if (row == null || !row.HasGeometryError)
        {
            return;
        }

        // The status line and the log entry are written on every call, even when no alert follows.
        StatusText.Text = $"Grain {row.Index}: {row.GeometryError}";
        Diagnostics.ActivityLog.Log("Grain", $"Geometry error on grain {row.Index}: {row.GeometryError}");
        Core.Grain g = GrainAt(row.Index);
        if (g == null || !SafeIsFullyDimensioned(g))
        {
            // A grain that is not fully dimensioned yet gets no alert.
            return;
        }

        if (!_geometryErrors.ShouldAnnounce(row.Index))
        {
            return;
        }

        AnnounceGeometryError(row.Index, row.GeometryError);
    }

    /// <summary>
    /// Shows the geometry alert. Posted, not shown inline, so it runs outside
    /// the caller's frame.
    /// </summary>
    private void AnnounceGeometryError(int index, string message)
    {
        // A headless run gets no dialog. The status line and log entry are still written.
        if (Session.AppSession.IsHeadless())
        {
            return;
        }

        // Under Post the lambda runs as async void, so an exception leaving it would reach the
        // dispatcher. It is caught and logged instead.
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                await new Dialogs.AlertWindow(
                    $"Grain {index}: check the geometry",
                    message + "\n\nThe cross-section is blank and the grain is marked in the list until this is fixed. " +
                    "PelteTix cannot simulate the motor while any grain's dimensions describe a shape like this.").ShowDialog(this);
            }
            catch (Exception ex)
            {
                Diagnostics.ActivityLog.Log("Grain", $"Geometry alert failed: {ex.Message}");
            }
        });
    }

    // Guarded property reads, so rendering a row can never throw while a
    // grain's dimensions are incomplete.
    private static string SafeGeometryError(Core.Grain g) { try { return g.GeometryError; } catch { return null; } }
    /// <summary>
    /// Any exception counts as not fully dimensioned, which suppresses the alert.
    /// </summary>
    private static bool SafeIsFullyDimensioned(Core.Grain g) { try { return g.IsFullyDimensioned; } catch { return false; } }
    /// <summary>
    /// Only InvalidOperationException is turned into a default here. Any other exception still
    /// propagates, unlike the two readers above, which catch everything.
    /// </summary>
    private static string SafeGrainTypeText(Core.Grain g) { try { return g.GrainTypeText; } catch (InvalidOperationException) { return ""; } }
    private static double SafeCoreDiameter(Core.Grain g) { try { return g.CoreDiameter; } catch (InvalidOperationException) { return 0d; } }
    private static double SafeOffset(Core.Grain g) { try { return g.Offset; } catch (InvalidOperationException) { return 0d; } }
    /// <summary>What the Core cell and box hold: a D grain's edge offset, a star's major point width, else the core diameter.</summary>
    private static double CoreCellValue(Core.Grain g) => g.GrainType switch { Core.GrainType.DGrain => SafeOffset(g), Core.GrainType.Star => g.StarMajorWidth, _ => SafeCoreDiameter(g) };

    // Which grid cells a grain type uses.
    private static bool OffsetUsed(int type) { return type == Core.GrainType.Moon || type == Core.GrainType.CSlot || type == Core.GrainType.XCore || type == Core.GrainType.Star || type == Core.GrainType.Finocyl || type == Core.GrainType.TaperedFinocyl || type == Core.GrainType.Revolved; }
    private static bool PointsUsed(int type) { return type == Core.GrainType.Star || type == Core.GrainType.Finocyl || type == Core.GrainType.TaperedFinocyl; }
    private static bool AftTaperUsed(int type) { return type == Core.GrainType.TaperedFinocyl; }
    private static bool CoreTaperUsed(int type) { return type == Core.GrainType.TaperedFinocyl || type == Core.GrainType.TaperedCore; }
    /// <summary>
    /// Every code except 11 and 13 uses the core cell, including codes not listed anywhere.
    /// </summary>
    private static bool CoreUsed(int type) { return type != Core.GrainType.Custom && type != Core.GrainType.Revolved; }

    /// <summary>Maps a grid Type cell to the grain type code, or the fallback when unrecognized.</summary>
    private static int GrainTypeFromName(string name, int fallback)
    {
        // The match is exact and case-sensitive. An unmatched or null name returns the fallback.
        // GrainTypeByIndex must stay aligned entry for entry with GrainTypeNames.
        int i = Array.IndexOf(GrainTypeNames, name);
        return i < 0 ? fallback : GrainTypeByIndex[i];
    }

    /// <summary>
    /// Whether the grid's fin length cell applies to a grain type.
    /// </summary>
    private static bool GridFinLengthUsed(int type) { return type == Core.GrainType.Finocyl || type == Core.GrainType.TaperedFinocyl; }

    // PROPELLANT TAB

    /// <summary>The propellant library names sorted case-insensitively, for every list of them.</summary>
    private static List<string> SortedPropellantNames()
    {
        // OrderBy is stable, so names that differ only in case keep their library order.
        // Duplicates are kept.
        List<string> sorted = System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Select(Session.AppSession.Propellants, p => p.Name),
                n => n,
                StringComparer.OrdinalIgnoreCase));
        return sorted;
    }

    /// <summary>Reloads the propellant lists, preserving the current selections where possible.</summary>
    private void RefreshPropellantCombo()
    {
        List<string> sorted = SortedPropellantNames();

        // Refreshed in place rather than replaced: the grain grid's propellant
        // list keeps the same collection.
        _propellantChoices.Clear();
        foreach (string name in sorted)
        {
            _propellantChoices.Add(name);
        }
        // Renotify the grain rows so their cells pick up membership changes.
        foreach (GrainRow open in _grainRows)
        {
            // The phantom row has no propellant to renotify.
            if (!open.IsPhantom)
            {
                open.RenotifyPropellant();
            }
        }

        string currentEditor = GrainPropellantCombo.SelectedItem as string;
        // Both combo boxes receive the same new list instance.
        GrainPropellantCombo.ItemsSource = sorted;
        // The previous selection is restored only if that exact, case-sensitive name is still in
        // the library.
        if (currentEditor != null && sorted.Contains(currentEditor))
        {
            GrainPropellantCombo.SelectedItem = currentEditor;
        }

        string currentManager = PropellantManageCombo.SelectedItem as string;
        PropellantManageCombo.ItemsSource = sorted;
        if (currentManager != null && sorted.Contains(currentManager))
        {
            PropellantManageCombo.SelectedItem = currentManager;
        }
        else if (sorted.Count > 0)
        {
            PropellantManageCombo.SelectedItem = sorted[0];
        }
    }

    private void OnPropellantManageSelectionChanged(object sender, global::Avalonia.Controls.SelectionChangedEventArgs e)
    {
        // While a propellant is being edited, selection changes do not repopulate the fields.
        if (_propellantEditing)
        {
            return;
        }

        string name = PropellantManageCombo.SelectedItem as string;
        // The first propellant with an exact, case-sensitive name match is used.
        Core.Propellant selected = name != null ? Session.AppSession.Propellants.FirstOrDefault(p => p.Name == name) : null;
        PopulatePropellantFields(selected);

        // With no propellant selected, every action that needs one is disabled.
        PropellantEditSaveButton.IsEnabled = selected != null;
        PropellantDeleteButton.IsEnabled = selected != null;
        PropellantSaveAsButton.IsEnabled = selected != null;
        PropellantIngredientsButton.IsEnabled = selected != null;
        PropellantBurnRateDataButton.IsEnabled = selected != null;
    }
}
