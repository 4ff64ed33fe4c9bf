using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PelteTix.Core;
using PelteTix.UI.Dialogs;
using PelteTix.UI.Diagnostics;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace PelteTix.UI;

public partial class MainWindow : Window
{
    // Opens the grain-cross-section editor, seeded with the current design and
    // the grain diameter. Accepting it writes the drawn shape onto the selected
    // Custom grains: each grain keeps its own length and segmentation, and only
    // its cross-section and diameter are swapped in.
    private async void OnEditShapeClicked(object? sender, RoutedEventArgs e)
    {
        if (_editorShapeDesign == null && _editorCustomShape != null)
        {
            // The grain has a shape but nothing to seed the editor with, so
            // the editor would open blank. Say so first.
            bool proceed = await new ConfirmDialog("No Editable Design",
                "This cross-section has no editable feature list (it was imported, or built before the shape editor could record one). " +
                "Continuing will open a blank starter design - clicking OK there will replace the current shape with it, not adjust it.\n\n" +
                "Continue anyway?")
                .ShowDialog<bool>(this);
            if (!proceed) return;
        }
        var editor = new GrainShapeEditorWindow(_editorShapeDesign,
            ParseLinear(GrainDiameterBox.Text, 0), FmtLinear, ParseLinear, _metricUnits ? "mm" : "in");
        await editor.ShowDialog(this);
        // A null Result means the editor was cancelled, so the current design, shape and grains
        // stay as they were.
        if (editor.Result == null) return;

        _editorShapeDesign = editor.Result;
        // The compiled shape and its design are always replaced together, so the shape written to
        // grains matches the design the editor will reopen with.
        _editorCustomShape = _editorShapeDesign.Compile("Custom");
        // The box is set before the commit because CommitEditorShapeToSelectedCustomGrains takes
        // the new grain diameter from this text, not from the design.
        GrainDiameterBox.Text = FmtLinear(_editorShapeDesign.OuterDiameter);
        UpdateShapeSummary();

        var written = CommitEditorShapeToSelectedCustomGrains();
        StatusText.Text = written.Count > 0
            ? (written.Count == 1
                ? "Cross-section updated and written to the selected grain."
                : $"Cross-section updated and written to {written.Count} grains.")
            : "Cross-section updated - " + _editorShapeDesign.Features.Count + " feature(s), "
                + _editorCustomShape.Contours.Length + " contours. Apply to write it to the grain.";
        ActivityLog.Log("Grain", "Shape editor: " + _editorShapeDesign.Features.Count + " features, "
            + _editorCustomShape.Contours.Length + " contours, outer diameter "
            + _editorShapeDesign.OuterDiameter.ToString("0.####", CultureInfo.InvariantCulture));

        if (written.Count > 0)
        {
            // Surface a geometry error on any grain the shape was written to.
            ReportGeometryError(_grainRows.FirstOrDefault(r => r.HasGeometryError && written.Contains(r.Index)));
            // The simulation runs without its own error dialog; any geometry error on the written
            // grains was reported just above.
            await TriggerAutoSimulateAsync(showErrorDialog: false);
        }
    }

    // Applies the shape editor's current result to every selected grain of
    // type Custom, leaving everything else about each grain untouched.
    private List<int> CommitEditorShapeToSelectedCustomGrains()
    {
        // The full selection is captured before the grid is rebuilt, so RestoreGrainSelection can
        // reinstate every selected row, including the non-Custom ones that are left untouched.
        var indices = SelectedGrainIndices();
        // A missing grain counts as not Custom and is skipped, so the dereference in the loop
        // below has a grain behind it.
        var customIdx = indices.Where(i => Motor.GetGrain(i)?.GrainType == GrainType.Custom).ToList();
        // An empty list means nothing was changed or marked dirty, and callers take Count 0 as the
        // "Apply to write it" case.
        if (customIdx.Count == 0) return customIdx;

        double newDia = ParseLinear(GrainDiameterBox.Text, 0);
        foreach (int i in customIdx)
        {
            var g = Motor.GetGrain(i)!;
            g.CustomShape = _editorCustomShape;
            g.ShapeDesign = _editorShapeDesign;
            // ParseLinear falls back to 0 on unreadable text, so a blank or bad diameter box
            // leaves each grain's own diameter in place rather than zeroing it.
            if (newDia > 0) g.Diameter = newDia;
        }
        Motor.DataDirty = true; _isDirty = true;
        // Rebuilding the grid replaces the rows, which is why the selection has to be restored
        // straight after.
        PopulateGrainGrid();
        RestoreGrainSelection(indices);
        // Erosion preview state is reset because a burn depth shown against the old shape no
        // longer applies.
        ResetErosion();

        // Only the first written grain is drawn in the cross-section preview, even when several
        // were written.
        var first = Motor.GetGrain(customIdx[0]);
        if (first != null) UpdateCrossSection(first);
        UpdateAxialView();
        Update3DView();
        return customIdx;
    }

    // Like CommitEditorShapeToSelectedCustomGrains, for the revolved-profile
    // path: writes the currently imported profile onto every selected revolved grain
    // grain, leaving everything else about each grain alone.
    private List<int> CommitEditorProfileToSelectedRevolvedGrains()
    {
        var indices = SelectedGrainIndices();
        var revolvedIdx = indices.Where(i => Motor.GetGrain(i)?.GrainType == GrainType.Revolved).ToList();
        if (revolvedIdx.Count == 0) return revolvedIdx;

        foreach (int i in revolvedIdx)
            Motor.GetGrain(i)!.RevolvedProfile = _editorRevolvedProfile;
        Motor.DataDirty = true; _isDirty = true;
        PopulateGrainGrid();
        RestoreGrainSelection(indices);
        ResetErosion();

        var first = Motor.GetGrain(revolvedIdx[0]);
        if (first != null) UpdateCrossSection(first);
        UpdateAxialView();
        Update3DView();
        return revolvedIdx;
    }

    // Reopens the review window on the loaded profile; does nothing until a
    // profile has been imported.
    private async void OnViewProfileClicked(object? sender, RoutedEventArgs e)
    {
        if (_editorRevolvedProfile == null) return;
        var window = new RevolvedProfileImportWindow(_editorRevolvedProfile);
        var accepted = await window.ShowDialog<MeridionalOutline?>(this);
        if (accepted == null) return;

        _editorRevolvedProfile = accepted;
        SetRevolvedDimensionBoxes(accepted);
        UpdateShapeSummary();

        var written = CommitEditorProfileToSelectedRevolvedGrains();
        StatusText.Text = written.Count > 0
            ? ("Profile updated - " + FmtLinear(accepted.MinRadius) + " from the axis, "
                + FmtLinear(accepted.Radius * 2) + " across.")
            : "Profile updated. Apply to write it to the grain.";

        if (written.Count > 0)
        {
            ReportGeometryError(_grainRows.FirstOrDefault(r => r.HasGeometryError && written.Contains(r.Index)));
            await TriggerAutoSimulateAsync(showErrorDialog: false);
        }
    }

    // ----- Cross-section import (DXF / SVG / image) -------------------------
    // Each importer reduces the file to a custom grain shape, which
    // ApplyImportedShape then writes onto the selected Custom grains.
    private async void OnImportDxfClicked(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import grain cross-section from DXF",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("AutoCAD DXF (*.dxf)") { Patterns = new[] { "*.dxf" } },
            },
        });
        if (files == null || files.Count == 0) return;
        // TryGetLocalPath gives no path for a storage item that is not a local file, and the
        // import is then dropped without a message.
        string? path = files[0].TryGetLocalPath();
        if (string.IsNullOrEmpty(path)) return;
        // This is counted once a path is in hand, before the load is known to succeed, unlike the
        // profile import, which counts only after a successful load.
        UsageTelemetry.Count("feature.import_dxf");
        await ImportDxfShape(path);
    }

    // A revolved meridional profile. Unlike the cross-section importers, the
    // result goes through a review window before it is applied: the axis
    // mapping is not knowable from the file alone.
    private async void OnImportProfileClicked(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import revolved grain profile from DXF",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("AutoCAD DXF (*.dxf)") { Patterns = new[] { "*.dxf" } },
            },
        });
        if (files == null || files.Count == 0) return;
        string? path = files[0].TryGetLocalPath();
        if (string.IsNullOrEmpty(path)) return;

        DxfProfileImportResult profileResult;
        // A failed load returns before any editor or grain state is touched.
        try { profileResult = DxfImport.LoadProfile(path); }
        catch (Exception ex)
        {
            StatusText.Text = "Profile import failed: " + ex.Message;
            ActivityLog.LogException("DXF profile import", ex);
            return;
        }
        UsageTelemetry.Count("feature.import_profile_dxf");

        var window = new RevolvedProfileImportWindow(profileResult);
        var accepted = await window.ShowDialog<MeridionalOutline?>(this);
        // Cancelling the review keeps whatever profile was loaded before.
        if (accepted == null) return;

        _editorRevolvedProfile = accepted;
        SetRevolvedDimensionBoxes(accepted);
        UpdateShapeSummary();

        var written = CommitEditorProfileToSelectedRevolvedGrains();

        string detail = accepted.Z.Length + " points, " + FmtLinear(accepted.Length) + " long, "
            + FmtLinear(accepted.Radius * 2) + " across";
        StatusText.Text = written.Count > 0
            ? (written.Count == 1
                ? "Profile imported and written to the selected grain - " + detail + "."
                : $"Profile imported and written to {written.Count} grains - " + detail + ".")
            : "Profile imported - " + detail + ". Apply to write it to the grain.";
        ActivityLog.Log("Grain", "Revolved profile imported from " + Path.GetFileName(path) + ": "
            + accepted.Z.Length + " points, length " + accepted.Length.ToString("0.####", CultureInfo.InvariantCulture)
            + ", diameter " + (accepted.Radius * 2).ToString("0.####", CultureInfo.InvariantCulture)
            + ", written to " + written.Count + " grain(s)");

        if (written.Count > 0)
        {
            ReportGeometryError(_grainRows.FirstOrDefault(r => r.HasGeometryError && written.Contains(r.Index)));
            await TriggerAutoSimulateAsync(showErrorDialog: false);
        }
    }

    private async void OnImportSvgClicked(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import grain cross-section from SVG",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("SVG image (*.svg)") { Patterns = new[] { "*.svg" } } },
        });
        if (files == null || files.Count == 0) return;
        string? path = files[0].TryGetLocalPath();
        if (string.IsNullOrEmpty(path)) return;
        UsageTelemetry.Count("feature.import_svg");
        await ImportSvgShape(path);
    }

    private async void OnImportImageClicked(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import grain cross-section from an image",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Images (*.png;*.jpg;*.jpeg;*.bmp)")
                    { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp" } },
            },
        });
        if (files == null || files.Count == 0) return;

        // A raster has to be sampled at a threshold and scale the user picks,
        // so ask for the import options first.
        string? path = files[0].TryGetLocalPath();
        if (string.IsNullOrEmpty(path)) return;
        var win = new RasterImportOptionsWindow(path);
        var opts = await win.ShowDialog<RasterImportOptions?>(this);
        if (opts == null) return;
        await ImportRasterShape(path, opts);
    }

    // The three cross-section importers all funnel through ApplyImportedShape.
    private async Task ImportDxfShape(string path)
    {
        try
        {
            var result = DxfImport.Load(path);
            await ApplyImportedShape("DXF", path, result.Shape, result.SuggestedDiameter,
                result.DetectedUnits, result.Warnings);
        }
        catch (Exception ex)
        {
            StatusText.Text = "DXF import failed: " + ex.Message;
            ActivityLog.LogException("DXF import", ex);
        }
    }

    private async Task ImportSvgShape(string path)
    {
        try
        {
            var result = SvgImport.Load(path);
            await ApplyImportedShape("SVG", path, result.Shape, result.SuggestedDiameter,
                result.DetectedUnits, result.Warnings);
        }
        catch (Exception ex)
        {
            StatusText.Text = "SVG import failed: " + ex.Message;
            ActivityLog.LogException("SVG import", ex);
        }
    }

    private async Task ImportRasterShape(string path, RasterImportOptions options)
    {
        try
        {
            var result = RasterImport.Load(path, options);
            await ApplyImportedShape("Image", path, result.Shape, result.SuggestedDiameter,
                result.DetectedUnits, result.Warnings);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Image import failed: " + ex.Message;
            ActivityLog.LogException("Image import", ex);
        }
    }

    private async Task ApplyImportedShape(string format, string path, CustomGrainShape shape,
                                         double suggestedDiameter, string detectedUnits,
                                         List<string> warnings)
    {
        // Keep the shape on the editor state up front - it's needed by the
        // commit helper below, and also left in place if nothing is selected,
        // so a later Apply can still write it.
        _editorCustomShape = shape;
        // Clearing the design means a later Edit Shape hits the "No Editable Design" prompt
        // instead of seeding the editor with a stale design that no longer matches this shape.
        _editorShapeDesign = null; // importer output is not a GrainShapeDesign
        UpdateShapeSummary();

        double curDia = ParseLinear(GrainDiameterBox.Text, 0);
        // Keep the existing diameter only when it is already positive and at least the suggested
        // one. For example, a current 50 with a suggested 60 becomes 60, while a current 75 is
        // kept. An unparsable box reads as 0 and so always takes the suggestion.
        bool useSuggested = curDia <= 0 || curDia < suggestedDiameter;
        // This has to happen before CommitEditorShapeToSelectedCustomGrains below, because that
        // method reads its diameter back out of GrainDiameterBox.
        if (useSuggested) GrainDiameterBox.Text = FmtLinear(suggestedDiameter);

        var stamp = new StringBuilder();
        stamp.Append("Imported ").Append(Path.GetFileName(path))
             .Append(" - ").Append(shape.Contours.Length)
             .Append(" contours, ").Append(detectedUnits).Append('.');
        stamp.Append(useSuggested
            ? " Diameter set to " + FmtLinear(suggestedDiameter) + "."
            : " Existing diameter kept - it already fits.");
        // Only the first warning reaches the status line; all of them are written to the activity
        // log further down.
        if (warnings.Count > 0) stamp.Append(' ').Append(warnings[0]);

        // Write the shape onto every selected grain of type Custom, leaving
        // each grain's own length and segmentation alone.
        var written = CommitEditorShapeToSelectedCustomGrains();
        stamp.Append(written.Count > 0
            ? (written.Count == 1 ? " Written to the selected grain." : $" Written to {written.Count} grains.")
            : " Apply to write it to the grain.");
        StatusText.Text = stamp.ToString();
        ActivityLog.Log("Grain", format + " import: " + path + " - " + shape.Contours.Length
            + " contours, units " + detectedUnits + ", suggested diameter "
            + suggestedDiameter.ToString("0.####", CultureInfo.InvariantCulture));
        foreach (string w in warnings) ActivityLog.Log("Grain", format + " import warning: " + w);

        if (written.Count > 0)
        {
            // Surface a geometry error on any grain the shape was written to.
            ReportGeometryError(_grainRows.FirstOrDefault(r => r.HasGeometryError && written.Contains(r.Index)));
            await TriggerAutoSimulateAsync(showErrorDialog: false);
        }
    }

    // Column headers follow the grain type the table is laid out for, with
    // their labels taken from GrainFieldLabels.
    private void UpdateGrainGridHeaders()
    {
        if (GrainGrid == null) return;
        int gtHeader = HeaderGrainType();
        // A column the header type doesn't use is labelled as for type 0, the same value a mixed
        // stack gives.
        SetGrainGridHeader("Core", GrainFieldLabels.Core(CoreUsed(gtHeader) ? gtHeader : 0),
            "Core diameter - edge offset for D grains, major point width for Star grains, " +
            "head-end forward-end core diameter for Tapered Finocyl grains " +
            "(aft end is the Aft core dia column). Blank for Custom grains, whose geometry is " +
            "their cross-section rather than any single dimension.");
        SetGrainGridHeader("Offset", GrainFieldLabels.Offset(OffsetUsed(gtHeader) ? gtHeader : 0),
            "Edge offset for Moon/C Slot/X Core, minor point width for Star, fin THICKNESS for " +
            "Finocyl and Tapered Finocyl - how thick each fin is around the bore, one value for " +
            "the whole grain (the fin count is the Pts column). Blank = unused by this grain's type.");
        SetGrainGridHeader("FinLength", GrainFieldLabels.FinLength(GridFinLengthUsed(gtHeader) ? gtHeader : 0),
            "Finocyl: fin WIDTH - how far each fin reaches out past the core wall. Tapered " +
            "Finocyl: fin LENGTH - how far the fins run forward from the aft (mouth) face, " +
            "with their widths in the Fwd fin width/Aft fin width columns. Blank or 0 for a " +
            "Tapered Finocyl = fins the full depth of the core. Blank = unused by this grain's type.");
        SetGrainGridHeader("Points", GrainFieldLabels.Points(PointsUsed(gtHeader) ? gtHeader : 0),
            "Number of star points, or the number of FINS for a Finocyl/Tapered Finocyl grain. " +
            "Blank = unused by this grain's type.");
        // CoreAft and CoreLen are not gated by a usage check; the tooltip alone switches between
        // the Tapered Core wording and the combined one.
        SetGrainGridHeader("CoreAft", GrainFieldLabels.CoreAft(gtHeader),
            gtHeader == GrainType.TaperedCore
                ? "Tapered Core: core diameter at the blind TIP, forward of the mouth. Equal to Core means a straight bore; smaller is the taper you can actually cast or drill, widening toward the mouth. Blank = unused by this grain's type."
                : "Tapered Finocyl: core diameter at the aft (mouth) end; Tapered Core: core diameter at the blind tip. Blank = unused by this grain's type.");
        SetGrainGridHeader("CoreLen", GrainFieldLabels.CoreLen(gtHeader),
            gtHeader == GrainType.TaperedCore
                ? "Tapered Core: how deep the bore runs, measured back from the aft (mouth) end. 0 is a plain end burner with no core at all; anything shorter than the grain is a blind bore, which inhibits the head end. Blank = unused by this grain's type."
                : "Tapered Finocyl: how deep the bore runs, measured back from the aft (mouth) end. Blank or 0 = a core through the whole grain. Anything shorter is a blind bore, which inhibits the head end. Blank = unused by this grain's type.");
    }

    // The grain type the table's columns are laid out for: the selected row's
    // grain, or else the single type shared by every grain in the motor.
    // A mixed stack gives 0.
    private int HeaderGrainType()
    {
        var row = GrainGrid.SelectedItem as GrainRow;
        // A selected real row decides the layout even when the stack mixes types; the phantom row
        // falls through to the whole-motor check.
        if (row != null && !row.IsPhantom)
        {
            var g = GrainAt(row.Index);
            if (g != null) return g.GrainType;
        }
        int gt = 0;
        // Grains are numbered from 1 to GrainCount inclusive, and missing grains are skipped. An
        // empty motor, or one whose grains are all missing, gives 0.
        for (int i = 1; i <= Motor.GrainCount; i++)
        {
            var g = Motor.GetGrain(i);
            if (g == null) continue;
            if (gt == 0) gt = g.GrainType;
            else if (gt != g.GrainType) return 0;
        }
        return gt;
    }

    private void SetGrainGridHeader(string tag, string text, string tip)
    {
        var col = GrainGrid.Columns.FirstOrDefault(c => c.Tag as string == tag);
        if (col?.Header is TextBlock tb)
        {
            tb.Text = text;
            ToolTip.SetTip(tb, tip);
        }
    }

    // ----- Grain selection: cross-section + grain-level derived values ------
    private void OnGrainSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var row = GrainGrid.SelectedItem as GrainRow;
        ResetErosion();
        UpdateGrainGridHeaders();
        UpdateAxialView();

        if (row == null || row.IsPhantom)
        {
            ClearGrainEditor();
            Update3DView();
            return;
        }
        var g = Motor.GetGrain(row.Index);
        if (g != null)
        {
            WriteGrainIntoEditor(g);
            UpdateCrossSection(g);
            return;
        }
        // This is reached only when a real row's index has no grain behind it.
        Update3DView();               // defensive: keep 3-D in step regardless
    }

    private void UpdateCrossSection(Grain? g)
    {
        RenderCrossSectionBitmap(g);
        Update3DView();
    }

    // Renders the grain's cross-section into the 2-D preview image.
    private void RenderCrossSectionBitmap(Grain? g)
    {
        // A grain with a geometry error blanks the preview rather than attempting to draw it.
        if (!string.IsNullOrEmpty(g == null ? null : SafeGeometryError(g)))
        {
            CrossSectionImage.Source = null;
            return;
        }
        try
        {
            // The bitmap is square, ErodePreviewBitmapPx on each side, and is disposed when this
            // block ends.
            using var bmp = new SKBitmap(ErodePreviewBitmapPx, ErodePreviewBitmapPx, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            g!.ToBitmap(bmp);
            CrossSectionImage.Source = ToAvaloniaBitmap(bmp);
        }
        catch (Exception ex)
        {
            CrossSectionImage.Source = null;
            StatusText.Text = "Cross-section error: " + ex.Message;
        }
    }

    // Refresh the embedded 3-D preview for the current selection; only done
    // while the 3-D tab is showing.
    private void Update3DView()
    {
        // Refreshing is skipped off the 3-D tab, and OnSectionTabChanged calls this again when
        // that tab is shown.
        if (Grain3DPane == null || !Is3DTabSelected()) return;
        try
        {
            Grain3DPane.SetUnits(FmtLinear, _metricUnits ? "mm" : "in");
            // On the phantom row the pane gets no motor and shows PhantomRowViewMessage instead.
            Grain3DPane.SetMotor(PhantomRowSelected ? null : Motor,
                PhantomRowSelected ? PhantomRowViewMessage : null);
            // Burn depth is the slider position times ErodeInchesPerStep.
            Grain3DPane.SetBurnDepth(ErodeSlider.Value * ErodeInchesPerStep());
        }
        catch (Exception ex)
        {
            ActivityLog.Log("Grain", "3-D view refresh failed: " + ex.Message);
        }
    }

    private bool Is3DTabSelected()
        => SectionTabs != null && SectionTabs.SelectedItem == View3DTab;

    // The grain behind the selected row, or null for the phantom row and for
    // an empty selection.
    private Grain? SelectedGrainOrNull()
    {
        var row = GrainGrid.SelectedItem as GrainRow;
        if (row == null || row.IsPhantom) return null;
        return Motor.GetGrain(row.Index);
    }

    private void OnSectionTabChanged(object? sender, SelectionChangedEventArgs e)
    {
        ApplySectionBandHeight();
        // While the saved tab is being restored, the layout is not written back, so the restore
        // does not persist itself.
        if (!_restoringSectionTab) PersistEditorLayout();
        if (!Is3DTabSelected()) return;
        Update3DView();
    }

    // The axial and 3-D bands keep their own heights between tab switches;
    // each is clamped to the room available, and the preview size and slider
    // follow the visible one.
    private void ApplySectionBandHeight()
    {
        if (AxialViewFrame == null || View3DFrame == null) return;
        double room = RoomForSectionBand();
        double axialActual = Math.Min(_axialBandHeight, room);
        double view3DActual = Math.Min(_view3DBandHeight, room);
        // The half-pixel tolerance stops sub-pixel differences from reassigning Height and forcing
        // another layout pass.
        if (Math.Abs(AxialViewFrame.Height - axialActual) > 0.5) AxialViewFrame.Height = axialActual;
        if (Math.Abs(View3DFrame.Height - view3DActual) > 0.5) View3DFrame.Height = view3DActual;
        ApplyCrossSectionPreviewSize(Is3DTabSelected() ? view3DActual : axialActual);
        SyncBandSizeSlider(Is3DTabSelected() ? view3DActual : axialActual);
    }

    // Keeps the size slider showing the height that is actually in use.
    private void SyncBandSizeSlider(double applied)
    {
        if (BandSizeSlider == null) return;
        double range = MaxBandHeight() - MinSectionBandHeight;
        // This maps the height onto 0 to 100. For example, with Min 100 and a max of 500, a height
        // of 300 gives 50. A range of 1 px or less gives 0 instead of dividing by a near-zero
        // span.
        double value = range > 1 ? Math.Clamp((applied - MinSectionBandHeight) / range * 100.0, 0, 100) : 0;
        if (Math.Abs(BandSizeSlider.Value - value) < 0.5) return;
        // The flag makes OnBandSizeChanged ignore this programmatic change. Without it, the
        // handler would turn the clamped value back into a stored band height and resize the
        // split.
        _bandSliderSyncing = true;
        try { BandSizeSlider.Value = value; } finally { _bandSliderSyncing = false; }
    }

    private void OnBandSizeChanged(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (_bandSliderSyncing || SectionTabs == null) return;
        double max = MaxBandHeight();
        // This is the inverse of SyncBandSizeSlider. For example, with Min 100 and a max of 500, a
        // value of 50 gives 300.
        double want = MinSectionBandHeight + (max - MinSectionBandHeight) * (e.NewValue / 100.0);
        // The split is resized first, then the height is stored for whichever band is visible, and
        // ApplySectionBandHeight then clamps it to the room available.
        FitSplitToBand(want);
        if (Is3DTabSelected()) _view3DBandHeight = want; else _axialBandHeight = want;
        ApplySectionBandHeight();
    }

    // Persists the height once the slider change is committed.
    private void OnBandSizeCommitted(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => PersistEditorLayout();

    // Same action as double-tapping the section band.
    private void OnBandFillClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => OnSectionBandDoubleTapped(sender, null);

    // Height of the editor row's content other than the section band, in
    // pixels; 0 when the room for the band is unbounded.
    private double BandOverhead()
    {
        double slot = RoomForSectionBand();
        // With unbounded room there is no fixed slot to measure against, so no overhead is
        // counted.
        if (double.IsInfinity(slot)) return 0;
        var rows = GrainGraphSplit.RowDefinitions;
        // Row 0 is the editor row and row 2 the graph row. Overhead is whatever the editor row
        // holds besides the band slot.
        return rows[0].ActualHeight - slot;
    }

    // Largest band height the split allows, shared by the sizing slider and
    // the splitter, capped at MaxSectionBandHeight.
    private double MaxBandHeight()
    {
        if (GrainGraphSplit == null) return MaxSectionBandHeight;
        var rows = GrainGraphSplit.RowDefinitions;
        double total = rows[0].ActualHeight + rows[2].ActualHeight;
        if (total <= 0) return MaxSectionBandHeight;
        // An expanded graph can shrink to GraphRowMinHeight, so only that much is reserved; a
        // collapsed graph keeps its current height.
        double graphNow = _graphSectionExpanded ? GraphRowMinHeight : rows[2].ActualHeight;
        // For example, with a total of 800, a graph reserve of 150 and an overhead of 100, the cap
        // is 550 before the MaxSectionBandHeight limit.
        double cap = total - graphNow - BandOverhead();
        // The cap is floored at MinSectionBandHeight, so the slider range in SyncBandSizeSlider is
        // never negative.
        if (cap < MinSectionBandHeight) cap = MinSectionBandHeight;
        return Math.Min(cap, MaxSectionBandHeight);
    }

    // Expresses the wanted band height as the fraction of the split's height
    // the editor row needs. Skipped when the graph section is collapsed.
    private void FitSplitToBand(double want)
    {
        // With the graph collapsed the split is left alone, and the band height is only clamped to
        // the current room.
        if (GrainGraphSplit == null || !_graphSectionExpanded) return;
        var rows = GrainGraphSplit.RowDefinitions;
        double total = rows[0].ActualHeight + rows[2].ActualHeight;
        if (total <= 0) return;
        double editorWant = want + BandOverhead();
        double maxForEditor = total - GraphRowMinHeight;
        // The graph row always keeps at least GraphRowMinHeight.
        if (editorWant > maxForEditor) editorWant = maxForEditor;
        // For example, wanting 300 with an overhead of 100 and a total of 800 gives an editor row
        // of 400, so the split fraction is 0.5.
        SetGrainGraphSplit(editorWant / total);
    }
}
