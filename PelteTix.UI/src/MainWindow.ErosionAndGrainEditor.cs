/*
 * Runs the grain editor's section band and its burn-depth scrub. The band height is kept per tab
 * (axial or 3-D), clamped, applied through ApplySectionBandHeight and persisted after a drag or a
 * double-tap fill or restore, and the square cross-section preview is sized to match it. The
 * erosion slider builds its frames lazily on first touch through EnsureErosionFrames. Each later
 * value change maps a step to a depth in inches that drives the cross-section image, the axial
 * view and the 3-D pane together, and a DispatcherTimer advances the same slider for playback.
 * Grain values move between the editor boxes and a Grain through a paired write/read mapping, and
 * typing in the grid opens and seeds a cell editor.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using PelteTix.Core;
using PelteTix.Core.Render3D;
using PelteTix.UI.Diagnostics;
using PelteTix.UI.Rendering;
using PelteTix.UI.Session;
using Microsoft.Win32;
using SkiaSharp;

namespace PelteTix.UI
{
    public partial class MainWindow
    {
        /// <summary>Sizes the square cross-section preview to the section band.</summary>
        private void ApplyCrossSectionPreviewSize(double bandHeight)
        {
            // Nothing is sized until both controls exist; bandHeight is the height the section
            // views were given.
            if (CrossSectionFrame == null || CrossSectionColumn == null) return;
            double titleReserve = 0;
            // DesiredSize and Bounds are both read because either may still be zero before the
            // first layout pass. When the column is taller than the frame, the difference is
            // subtracted so the column as a whole fits the band.
            double columnHeight = Math.Max(CrossSectionColumn.DesiredSize.Height, CrossSectionColumn.Bounds.Height);
            double frameHeight = CrossSectionFrame.Bounds.Height;
            if (columnHeight > 0 && frameHeight > 0 && columnHeight > frameHeight) titleReserve = columnHeight - frameHeight;
            double controlsReserve = 0;
            // When the tab control is taller than the band, the preview may borrow that excess,
            // but never more than 40.
            if (SectionTabs != null && SectionTabs.Bounds.Height > bandHeight)
                controlsReserve = SectionTabs.Bounds.Height - bandHeight;
            if (controlsReserve > 40)
                controlsReserve = 40;
            // Example: band 300 and tabs 330 give a reserve of 30; a 340 column around a 320 frame
            // gives a title of 20; target is 310, then clamped to the preview's min and max.
            double target = bandHeight + controlsReserve - titleReserve;
            if (target < MinCrossSectionPreview) target = MinCrossSectionPreview;
            if (target > MaxCrossSectionPreview) target = MaxCrossSectionPreview;
            // Sub-pixel differences are ignored so repeated layout passes don't keep rewriting the
            // same size. Width and height are set together to keep the preview square, and the
            // column takes the same width.
            if (Math.Abs(CrossSectionFrame.Height - target) > 0.5)
            {
                CrossSectionFrame.Height = target;
                CrossSectionFrame.Width = target;
                CrossSectionColumn.Width = target;
            }
        }

        /// <summary>How much taller the section band can grow without the grid squeezing below its floor.</summary>
        private double RoomForSectionBand()
        {
            // Infinity means no limit is known yet, while controls are missing or not laid out.
            if (GrainGraphSplit == null || GrainEditorBand == null || GrainSectionHeader == null)
                return double.PositiveInfinity;
            double rowHeight = GrainGraphSplit.RowDefinitions[0].ActualHeight;
            double bandHeight = Math.Max(GrainEditorBand.DesiredSize.Height, GrainEditorBand.Bounds.Height);
            // The visible view frame depends on the tab; whatever the band holds beyond it is
            // chrome that stays fixed as the band grows.
            double bandView = Is3DTabSelected() ? View3DFrame.Bounds.Height : AxialViewFrame.Bounds.Height;
            if (rowHeight <= 0 || bandHeight <= 0 || bandView <= 0)
                return double.PositiveInfinity;
            // Example: row 800, header 30, a 400 band around a 340 view (chrome 60), grid floor
            // 200 and a 24 margin give 800 − 314 = 486. The result never drops below
            // MinSectionBandHeight, even when the row is already full.
            double chrome = bandHeight - bandView;
            double room = rowHeight - (GrainSectionHeader.Bounds.Height + chrome + GrainGridFloor()
                + 24);
            return room < MinSectionBandHeight ? MinSectionBandHeight : room;
        }

        private double CurrentBandHeight()
        {
            // Each tab keeps its own stored height, so switching tabs brings back that tab's size.
            return Is3DTabSelected() ? _view3DBandHeight : _axialBandHeight;
        }

        /// <summary>The height the section band is currently drawn at.</summary>
        private double AppliedBandHeight()
        {
            var frame = Is3DTabSelected() ? View3DFrame : AxialViewFrame;
            if (frame == null) return CurrentBandHeight();
            // The frame's Height stays NaN until one is set on it, and then the stored per-tab
            // value is used.
            double height = frame.Height;
            return double.IsNaN(height) || height <= 0 ? CurrentBandHeight() : height;
        }

        private void OnSectionBandDoubleTapped(object sender, TappedEventArgs e)
        {
            // Row 0 is the grain area and row 2 the graph; their actual heights give the current
            // split.
            var rows = GrainGraphSplit.RowDefinitions;
            double gridHeight = rows[0].ActualHeight;
            double graphHeight = rows[2].ActualHeight;
            double total = gridHeight + graphHeight;
            if (total <= 0) return;

            // A stored prior split above zero marks the filled state. Restoring puts the old split
            // back and returns the current tab to its default band height, not to the height it
            // had before filling.
            bool restoring = _bandFillPriorSplit > 0;
            if (restoring)
            {
                SetGrainGraphSplit(_bandFillPriorSplit);
                _bandFillPriorSplit = 0;
                if (Is3DTabSelected()) _view3DBandHeight = DefaultView3DBandHeight;
                else _axialBandHeight = DefaultAxialBandHeight;
            }
            else
            {
                // Example: grid 600 and graph 400 store a prior split of 0.6; with the graph
                // expanded and a 150 px minimum, the grain share becomes 850/1000 = 0.85. A
                // collapsed graph keeps its current height instead of the minimum.
                _bandFillPriorSplit = gridHeight / total;
                double minGraph = _graphSectionExpanded ? GraphRowMinHeight : graphHeight;
                double maxGrain = total > minGraph ? (total - minGraph) / total : 1.0;
                SetGrainGraphSplit(maxGrain);
                if (Is3DTabSelected()) _view3DBandHeight = MaxSectionBandHeight;
                else _axialBandHeight = MaxSectionBandHeight;
            }
            // Applied before persisting, so the saved layout matches what is on screen.
            ApplySectionBandHeight();
            PersistEditorLayout();
            ActivityLog.Log("UI", restoring ? "Section band restored" : "Section band filled");
        }

        private void SetGrainGraphSplit(double grainShare)
        {
            // Rows 0 and 2 get star weights that sum to 1, so a share of 0.98 becomes 0.95 and
            // 0.05 and neither row can vanish.
            double grain = Math.Clamp(grainShare, 0.1, 0.95);
            GrainGraphSplit.RowDefinitions[0].Height = new GridLength(grain, GridUnitType.Star);
            GrainGraphSplit.RowDefinitions[2].Height = new GridLength(1.0 - grain, GridUnitType.Star);
        }

        private void OnView3DClicked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Headless sessions never show the 3-D view.
            if (AppSession.IsHeadless()) return;
            if (Motor == null || Motor.GrainCount == 0)
            {
                StatusText.Text = "Add a grain to view the motor in 3-D.";
                return;
            }
            // The voxel mesher doesn't cover every grain type yet; refuse the tab
            // rather than offer a 3-D view that quietly renders nothing.
            if (!Grain3DView.CanShow(Motor))
            {
                StatusText.Text = "The 3-D view doesn't cover the grain types in this motor yet.";
                return;
            }
            UsageTelemetry.Count("feature.view_3d", 1);
            // Usage is counted only after both guards pass, and the tab is selected before
            // Update3DView runs.
            SectionTabs.SelectedItem = View3DTab;
            Update3DView();
            ActivityLog.Log("Grain", "3-D view shown on a " + Motor.GrainCount + "-grain motor.");
        }

        private void OnSectionBandDrag(object sender, VectorEventArgs e)
        {
            if (SectionTabs == null) return;
            // The drag's vertical vector is added to the height actually drawn, not the stored
            // one, then clamped to the band's min and max.
            double target = AppliedBandHeight() + e.Vector.Y;
            if (target < MinSectionBandHeight) target = MinSectionBandHeight;
            if (target > MaxSectionBandHeight) target = MaxSectionBandHeight;
            // FitSplitToBand is given the clamped target before the per-tab height is stored and
            // applied.
            FitSplitToBand(target);
            if (Is3DTabSelected()) _view3DBandHeight = target;
            else _axialBandHeight = target;
            ApplySectionBandHeight();
        }

        /// <summary>
        /// The layout is persisted once at the end of a drag rather than on every delta event.
        /// </summary>
        private void OnSectionBandDragCompleted(object sender, VectorEventArgs e)
        {
            PersistEditorLayout();
        }

        private void OnSplitterDragCompleted(object sender, VectorEventArgs e)
        {
            // The grid/graph splitter saves the same editor layout when its drag ends.
            PersistEditorLayout();
        }

        private void UpdateAxialView()
        {
            if (AxialView == null) return;
            // With the phantom row selected, the view gets no motor and a message instead.
            // ValueUnitCheck turns inches into the display unit, so converting 1.0 gives the view
            // the per-inch scale that matches the "mm" or "in" label.
            AxialView.SetMotor(PhantomRowSelected ? null : Motor, UnitConversions.ValueUnitCheck(1.0, 1, LinearUnit),
                _metricUnits ? "mm" : "in", PhantomRowSelected ? PhantomRowViewMessage : null);
        }

        /// <summary>Renders a SkiaSharp bitmap into an Avalonia one for the image control.</summary>
        private static Bitmap ToAvaloniaBitmap(SKBitmap src)
        {
            // The Skia bitmap is round-tripped through an in-memory PNG.
            using var ms = new MemoryStream();
            src.Encode(ms, SKEncodedImageFormat.Png, 100);
            // Rewinding lets Avalonia's decoder read from the start of the encoded data rather
            // than from the end of the stream.
            ms.Position = 0;
            return new Bitmap(ms);
        }

        private void ResetErosion()
        {
            // Playback stops first so the timer can't advance a slider whose frames are being
            // discarded.
            StopErodePlayback();
            // The flag makes OnErodeSliderChanged ignore the Maximum and Value writes below;
            // without it those change events would call EnsureErosionFrames and rebuild the frames
            // just cleared. The finally clears the flag even if a write throws.
            _erodeResetting = true;
            try
            {
                _erodeResult = null;
                ErodeSlider.Maximum = PlaceholderErodeMaximum;
                ErodeSlider.Value = 0;
            }
            finally { _erodeResetting = false; }
            // Every view goes back to depth zero along with the slider.
            AxialView?.SetBurnDepth(0);
            Grain3DPane?.SetBurnDepth(0);
            UpdateErodeDepthText(0);
            UpdateErodePlayhead();
        }

        /// <summary>
        /// Both icon geometries are parsed once and cached in static fields: a triangle for play
        /// and a square for stop.
        /// </summary>
        private static Avalonia.Media.Geometry ErodePlayIconGeometry =>
            _erodePlayIcon ??= Avalonia.Media.Geometry.Parse("M0,0 L10,5 L0,10 Z");
        private static Avalonia.Media.Geometry ErodeStopIconGeometry =>
            _erodeStopIcon ??= Avalonia.Media.Geometry.Parse("M0,0 L10,0 L10,10 L0,10 Z");

        private void OnErodePlayButtonClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // One button both starts and stops playback.
            if (_erodePlaying) { StopErodePlayback(); return; }
            StartErodePlayback();
        }

        private void StartErodePlayback()
        {
            // If there is nothing to scrub (no selected grain, or no frames and not an endburner),
            // playback doesn't start.
            EnsureErosionFrames();
            if (!ErodeScrubReady()) return;
            // Playing from the end rewinds to zero first, otherwise the first tick would stop at
            // once.
            if (ErodeSlider.Value >= ErodeSlider.Maximum) ErodeSlider.Value = 0;
            _erodePlaying = true;
            ErodePlayIcon.Data = ErodeStopIconGeometry;
            ToolTip.SetTip(ErodePlayButton, "Stop the burn animation");
            if (_erodePlayTimer == null) _erodePlayTimer = new DispatcherTimer();
            _erodePlayTimer.Interval = TimeSpan.FromMilliseconds(ErodePlayIntervalMs());
            // Detaching before attaching keeps exactly one Tick handler on the reused timer across
            // repeated starts.
            _erodePlayTimer.Tick -= OnErodePlayTick;
            _erodePlayTimer.Tick += OnErodePlayTick;
            _erodePlayTimer.Start();
        }

        private double ErodePlayIntervalMs()
        {
            // A full sweep of _burnSweepSeconds is spread over Maximum steps (at least 1).
            // Example: 220 steps over 2 s want about 9.1 ms per tick; anything under
            // ErodePlayMinIntervalMs is raised to that floor.
            double steps = Math.Max(1, ErodeSlider.Maximum);
            double want = _burnSweepSeconds * 1000.0 / steps;
            return want < ErodePlayMinIntervalMs ? ErodePlayMinIntervalMs : want;
        }

        private double ErodePlayStep()
        {
            double steps = Math.Max(1, ErodeSlider.Maximum);
            // When the interval isn't floored the step is exactly 1. When it is floored, each tick
            // covers interval ÷ wanted interval steps, rounded, so the sweep still takes about the
            // chosen time: a floor twice the wanted interval gives 2 steps per tick.
            double step = steps * (ErodePlayIntervalMs() / (_burnSweepSeconds * 1000.0));
            return step < 1 ? 1 : Math.Round(step);
        }

        private void OnBurnSpeedChanged(object sender, Avalonia.Controls.SelectionChangedEventArgs e)
        {
            // The speed comes from the selected item's Tag, parsed with the invariant culture;
            // items without a parseable Tag change nothing.
            if (!(BurnSpeedCombo?.SelectedItem is Avalonia.Controls.ComboBoxItem item) || item.Tag == null) return;
            if (!double.TryParse(item.Tag.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture,
                out double seconds)) return;
            // Written as !(seconds > 0) so zero, negatives and NaN are all rejected.
            if (!(seconds > 0)) return;
            _burnSweepSeconds = seconds;
            // A running timer takes the new interval now; the step size follows on its next tick
            // because ErodePlayStep reads the same field.
            if (_erodePlaying && _erodePlayTimer != null)
                _erodePlayTimer.Interval = TimeSpan.FromMilliseconds(ErodePlayIntervalMs());
        }

        private void OnErodePlayTick(object sender, EventArgs e)
        {
            // Each tick only writes the slider value and OnErodeSliderChanged does the rendering.
            // Reaching or passing the end pins the value at Maximum and stops, so the last depth
            // is shown exactly.
            double next = ErodeSlider.Value + ErodePlayStep();
            if (next >= ErodeSlider.Maximum)
            {
                ErodeSlider.Value = ErodeSlider.Maximum;
                StopErodePlayback();
                return;
            }
            ErodeSlider.Value = next;
        }

        private void StopErodePlayback()
        {
            // Stopping leaves the slider where it is; only ResetErosion returns it to zero.
            _erodePlaying = false;
            _erodePlayTimer?.Stop();
            ErodePlayIcon.Data = ErodePlayIconGeometry;
            ToolTip.SetTip(ErodePlayButton, "Play the burn from here to the end of the web, in every view at once. Press again to stop.");
        }

        private void EnsureErosionFrames()
        {
            // A non-null result short-circuits until ResetErosion clears it, so frames are built
            // once per reset. Grain indices are 1-based, so an index below 1 means no grain is
            // selected.
            if (_erodeResult != null) return;
            int idx = SelectedGrainIndex();
            if (idx < 1) return;
            var g = Motor.GetGrain(idx);
            if (g == null) return;
            try
            {
                // Tablets supply their own preview frames; every other type is rasterized into a
                // square bitmap of ErodePreviewBitmapPx and eroded by BurnEroder.
                if (g.GrainType == GrainType.Tablet)
                    _erodeResult = g.GenerateTabletPreviewFrames(ErodePreviewBitmapPx);
                else
                {
                    using var bmp = new SKBitmap(ErodePreviewBitmapPx, ErodePreviewBitmapPx,
                        SKColorType.Bgra8888, SKAlphaType.Unpremul);
                    g.ToBitmap(bmp);
                    _erodeResult = new BurnEroder().RunErosion(bmp, null, default, true);
                }
                // The range is at least 1 and may exceed the frame count when a deeper grain needs
                // more steps.
                ErodeSlider.Maximum = Math.Max(1, ErodeStepCount(g));
            }
            catch (Exception ex)
            {
                // A failure before the result is assigned leaves it null, so the next slider
                // interaction tries again; the message goes to the status bar instead of escaping
                // the input handler.
                StatusText.Text = "Erosion preview error: " + ex.Message;
            }
        }

        private void UpdateErodeDepthText(double depthInches)
        {
            if (ErodeDepthText == null) return;
            // Depth is held in inches and shown in the display unit with three decimals; zero
            // depth shows nothing.
            ErodeDepthText.Text = depthInches > 0
                ? UnitConversions.ValueUnitCheck(depthInches, 1, LinearUnit).ToString("0.000", CultureInfo.CurrentCulture) + " " + (_metricUnits ? "mm" : "in")
                : string.Empty;
        }

        private void OnErodeSliderPointerPressed(object sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            // Pressing or keying the slider builds the frames before its value moves, so the first
            // drag already has the real step range instead of the reset maximum.
            EnsureErosionFrames();
        }

        private void OnErodeSliderKeyDown(object sender, Avalonia.Input.KeyEventArgs e)
        {
            EnsureErosionFrames();
        }

        private void OnErodeSliderChanged(object sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            // Writes made by ResetErosion are ignored here.
            if (_erodeResetting) return;
            EnsureErosionFrames();
            if (!ErodeScrubReady()) return;
            // The value is truncated to a whole step and floored at zero; depth is that step times
            // the per-step inches.
            int step = (int)ErodeSlider.Value;
            if (step < 0) step = 0;
            double depth = step * ErodeInchesPerStep();

            // Step 0 shows the unburnt cross-section rendered from the grain itself.
            if (step == 0)
            {
                var grain = SelectedGrainOrNull();
                if (grain != null) RenderCrossSectionBitmap(grain);
            }
            else if (_erodeResult.Frames.Count == 0)
            {
                // The endburner has no 2-D basis bitmap (it burns in 3-D), but the scrub still
                // advances the schematic axial view and the 3-D solid, so reset the cross-
                // section image only once the depth passes the web — where the grain has
                // vanished and a full-diameter leftover section would be wrong.
                var grain = SelectedGrainOrNull();
                if (grain != null && depth < grain.WebThickness) RenderCrossSectionBitmap(grain);
                else CrossSectionImage.Source = null;
            }
            else
            {
                // Step 1 shows the first erosion frame, hence step − 1. The index is clamped
                // because the slider can run past this grain's frames when another grain burns
                // deeper: with 40 frames and a maximum of 60, steps 40 to 60 all show the last
                // frame.
                int frameIndex = Math.Min(step - 1, _erodeResult.Frames.Count - 1);
                var frame = ToAvaloniaBitmap(_erodeResult.Frames[frameIndex]);
                CrossSectionImage.Source = frame;
            }

            // The axial and 3-D views get the same depth whichever branch ran, so they stay in
            // step even when no 2-D frame exists.
            AxialView?.SetBurnDepth(depth);
            Grain3DPane?.SetBurnDepth(depth);
            UpdateErodeDepthText(depth);
            UpdateErodePlayhead();
        }

        /// <summary>True for an endburner with no core — its only cross-section is solid.</summary>
        private static bool IsEndBurner(Grain g) =>
            g != null && g.GrainType == GrainType.BATES && g.CoreDiameter <= 0;

        /// <summary>Whether the depth scrub has anything to show. An endburner builds no 2-D burn
        /// frames, but it scrubs in 3-D and along the axial view, so the step range stands on its
        /// own.</summary>
        private bool ErodeScrubReady() =>
            _erodeResult != null && (_erodeResult.Frames.Count > 0 || IsEndBurner(SelectedGrainOrNull()));

        /// <summary>Step count the depth slider needs - the grain's own, or deeper when another
        /// grain in the motor burns further, so the slider reaches the deepest web.</summary>
        private int ErodeStepCount(Grain g)
        {
            // Example: a 2.0 in grain steps 2.0/220 ≈ 0.00909 in; a sibling web of 0.43 in needs
            // ceil(47.3) = 48 steps, used when larger than the grain's own count. With no step
            // size only the own count is returned.
            int own = SelectedGrainStepCount(g);
            double stepSize = ErodeInchesPerStep();
            if (stepSize <= 0) return own;
            double deepest = MotorScrubWeb();
            return deepest > 0 ? Math.Max(own, (int)Math.Ceiling(deepest / stepSize)) : own;
        }

        /// <summary>The deepest radial burn in the motor — the scrub must reach it even for
        /// a fit grain, so sibling endburners keep following the slider.</summary>
        private double MotorScrubWeb()
        {
            // The 3-D pane's web seeds the search, so any depth it shows stays reachable.
            double deepest = Grain3DPane?.WebThickness ?? 0;
            if (Motor == null) return deepest;
            for (int i = 1; i <= Motor.GrainCount; i++)
            {
                var g = Motor.GetGrain(i);
                if (g == null) continue;
                try
                {
                    double web;
                    // A grain's own web is preferred and the voxel burn field is the fallback. A
                    // grain that throws is logged and skipped, so one bad grain doesn't block the
                    // range for the rest.
                    if (g.TryGetWebThickness(out web) || TryGetDisplayWeb(g, out web))
                        if (web > deepest) deepest = web;
                }
                catch (Exception ex)
                {
                    ActivityLog.Log("Grain", "Burn-depth range skipped grain " + i + ": " + ex.Message);
                }
            }
            return deepest;
        }

        /// <summary>Steps for the selected grain alone — its erosion frames, or the depth to its
        /// web for an endburner or a shape that burns through in 3-D.</summary>
        private int SelectedGrainStepCount(Grain g)
        {
            // The frame count is the baseline, 0 when no erosion result exists.
            int frames = _erodeResult?.Frames.Count ?? 0;
            double stepSize = ErodeInchesPerStep();
            // An endburner has no 2-D frames, so its steps come from its web divided by the step
            // size.
            if (IsEndBurner(g) && stepSize > 0)
                return Math.Max(frames, (int)Math.Ceiling(g.WebThickness / stepSize));
            // Tapered and revolved shapes burn through in 3-D, so their range is extended the same
            // way to their own or display web.
            if (g != null && (g.GrainType == GrainType.TaperedCore || g.GrainType == GrainType.TaperedFinocyl
                || g.GrainType == GrainType.Revolved) && stepSize > 0)
            {
                double web;
                // Without a web of its own, the grain falls back to the web of its displayed burn field.
                if (!g.TryGetWebThickness(out web) && !TryGetDisplayWeb(g, out web)) return frames;
                return Math.Max(frames, (int)Math.Ceiling(web / stepSize));
            }
            return frames;
        }

        /// <summary>Web thickness taken from the voxel burn field, for a shape with no web of
        /// its own.</summary>
        private static bool TryGetDisplayWeb(Grain g, out double web)
        {
            // web is zeroed first so every false return leaves it at 0.
            web = 0;
            // Only types the voxel mesher can burn are tried.
            if (g == null || !VoxelGrainMesher.CanBurn(g.GrainType)) return false;
            try
            {
                web = VoxelGrainMesher.BuildBurnField(g, 2097152L).WebThickness;
            }
            catch (Exception ex)
            {
                // Logged rather than swallowed; the caller falls back to no display web.
                ActivityLog.Log("Grain", "Burn-depth range from the display field failed: " + ex.Message);
                return false;
            }
            // A non-positive web counts as no web.
            return web > 0;
        }

        private double ErodeInchesPerStep()
        {
            int idx = SelectedGrainIndex();
            if (idx < 1) return 0;
            var g = Motor.GetGrain(idx);
            // The step is the selected grain's diameter divided by 220, so a full diameter spans
            // 220 steps. Zero means no step size, which callers treat as no depth scaling.
            return g != null && g.Diameter > 0 ? g.Diameter / 220.0 : 0;
        }

        /// <summary>One line describing the depth scrub's current range.</summary>
        private string ErodeRangeLine(string what)
        {
            // Diagnostic text, e.g. "x: max=48 value=12 frames=40 step=0.00909 depth=0.109";
            // frames reads −1 before any erosion result exists.
            return $"{what}: max={ErodeSlider.Maximum:0.#} value={ErodeSlider.Value:0.#} " +
                $"frames={(_erodeResult == null ? -1 : _erodeResult.Frames.Count)} " +
                $"step={ErodeInchesPerStep():0.#####} " +
                $"depth={ErodeSlider.Value * ErodeInchesPerStep():0.###}";
        }

        private void ClearGrainEditor()
        {
            // Blanks every geometry box and drops the editor's custom shape state, then refreshes
            // the summary and image.
            foreach (var box in new[] { GrainLengthBox, GrainDiameterBox, CoreBox, OffsetBox,
                FinLengthBox, PointsBox, CoreAftBox, CoreLenBox, FinWFwdBox, FinWAftBox })
                box.Text = "";
            _editorCustomShape = null;
            _editorShapeDesign = null;
            UpdateShapeSummary();
            CrossSectionImage.Source = null;
        }

        /// <summary>Shows the grain's values in the grain editor.</summary>
        private void WriteGrainIntoEditor(Grain g)
        {
            int gt = g.GrainType;
            // The combo index is the type's position in GrainTypeByIndex; an unknown type falls
            // back to the first entry rather than −1.
            GrainTypeCombo.SelectedIndex = Math.Max(0, Array.IndexOf(GrainTypeByIndex, gt));
            GrainLengthBox.Text = FmtGrainLinear(g.Length);
            GrainDiameterBox.Text = FmtGrainLinear(g.Diameter);
            EndsInhibitedBox.SelectedItem = g.EndsInhibited.ToString(CultureInfo.InvariantCulture);

            // CoreBox always shows CoreCellValue, since what the core cell holds depends on the
            // type.
            CoreBox.Text = FmtGrainLinear(CoreCellValue(g));
            // Each case fills only the boxes its type uses; boxes it skips keep whatever text they
            // had. The mapping must stay the reverse of ReadGeometryIntoGrain.
            switch (gt)
            {
                case GrainType.Moon: case GrainType.CSlot: case GrainType.XCore:
                    OffsetBox.Text = FmtGrainLinear(g.Offset);
                    break;
                case GrainType.Star:
                    OffsetBox.Text = FmtGrainLinear(g.StarMinorWidth);
                    PointsBox.Text = g.StarPoints.ToString(CultureInfo.InvariantCulture);
                    break;
                case GrainType.Finocyl:
                    OffsetBox.Text = FmtGrainLinear(g.Offset);
                    FinLengthBox.Text = FmtGrainLinear(g.FinLength);
                    PointsBox.Text = g.StarPoints.ToString(CultureInfo.InvariantCulture);
                    break;
                case GrainType.Revolved:
                    OffsetBox.Text = FmtGrainLinear(g.Offset);
                    break;
                case GrainType.TaperedCore:
                    OffsetBox.Text = FmtGrainLinear(g.CoreLength);
                    FinLengthBox.Text = FmtGrainLinear(g.CoreTipDiameter);
                    break;
                case GrainType.TaperedFinocyl:
                    OffsetBox.Text = FmtGrainLinear(g.Offset);
                    FinLengthBox.Text = FmtGrainLinear(g.FinAxialLength);
                    PointsBox.Text = g.StarPoints.ToString(CultureInfo.InvariantCulture);
                    CoreAftBox.Text = FmtGrainLinear(g.CoreDiameterAft);
                    CoreLenBox.Text = FmtGrainLinear(g.CoreLength);
                    FinWFwdBox.Text = FmtGrainLinear(g.FinWidthFwd);
                    FinWAftBox.Text = FmtGrainLinear(g.FinWidthAft);
                    break;
                default:
                    OffsetBox.Text = "";
                    break;
            }

            // Shape and profile state follow the type, so a custom shape or profile isn't carried
            // over to a grain of another type.
            _editorCustomShape = gt == GrainType.CustomShape ? g.CustomShape : null;
            _editorShapeDesign = gt == GrainType.CustomShape ? g.ShapeDesign : null;
            _editorRevolvedProfile = gt == GrainType.Revolved ? g.RevolvedProfile : null;
            UpdateShapeSummary();

            // An empty propellant leaves both combos alone. The manage combo follows only when no
            // propellant edit is under way and the name is in the session's list.
            if (!string.IsNullOrEmpty(g.Propellant))
            {
                GrainPropellantCombo.SelectedItem = g.Propellant;
                if (!_propellantEditing && AppSession.Propellants.Any(p => p.Name == g.Propellant))
                    PropellantManageCombo.SelectedItem = g.Propellant;
            }
        }

        /// <summary>Write geometry into the grain.</summary>
        private void ReadGeometryIntoGrain(Grain g)
        {
            // The type comes from the combo and is written before any dimension.
            int gt = SelectedGrainType();
            // Old diameter before the write below, so a kept shape can rescale with the case.
            double oldDiameter = g.Diameter;
            // Reference equality tells whether the editor still holds the grain's own shape object
            // rather than a newly chosen design.
            bool keptShape = ReferenceEquals(_editorCustomShape, g.CustomShape);
            g.GrainType = gt;
            // Revolved grains write length and diameter inside their own case, after the profile.
            if (gt != GrainType.Revolved)
            {
                g.Length = ParseLinear(GrainLengthBox.Text, 0);
                g.Diameter = ParseLinear(GrainDiameterBox.Text, 0);
                g.EndsInhibited = ParseInt(EndsInhibitedBox.SelectedItem as string, 0);
            }

            double core = ParseLinear(CoreBox.Text, 0);
            double offset = ParseLinear(OffsetBox.Text, 0);
            // The shared boxes mean different things per type. OffsetBox carries the star minor
            // width for Star and the core length for TaperedCore. FinLengthBox carries the tip
            // diameter for TaperedCore. This mapping must mirror WriteGrainIntoEditor. Unparseable
            // text becomes 0.
            switch (gt)
            {
                case GrainType.BATES: case GrainType.Tablet:
                    g.CoreDiameter = core;
                    break;
                // DGrain stores the core box in Offset, not in CoreDiameter.
                case GrainType.DGrain:
                    g.Offset = core;
                    break;
                case GrainType.Moon:
                    g.CoreDiameter = core;
                    g.Offset = offset;
                    break;
                case GrainType.Star:
                    g.StarMajorWidth = core;
                    g.StarMinorWidth = offset;
                    g.StarPoints = (short)ParseInt(PointsBox.Text, 0);
                    break;
                case GrainType.CSlot: case GrainType.XCore:
                    g.CoreDiameter = core;
                    g.Offset = offset;
                    break;
                case GrainType.Finocyl:
                    g.CoreDiameter = core;
                    g.Offset = offset;
                    g.FinLength = ParseLinear(FinLengthBox.Text, 0);
                    g.StarPoints = (short)ParseInt(PointsBox.Text, 0);
                    break;
                case GrainType.TaperedCore:
                    g.CoreDiameter = core;
                    g.CoreLength = offset;
                    g.CoreTipDiameter = ParseLinear(FinLengthBox.Text, 0);
                    break;
                case GrainType.TaperedFinocyl:
                    g.CoreDiameter = core;
                    g.Offset = offset;
                    g.FinAxialLength = ParseLinear(FinLengthBox.Text, 0);
                    g.StarPoints = (short)ParseInt(PointsBox.Text, 0);
                    g.CoreDiameterAft = ParseLinear(CoreAftBox.Text, 0);
                    g.CoreLength = ParseLinear(CoreLenBox.Text, 0);
                    g.FinWidthFwd = ParseLinear(FinWFwdBox.Text, 0);
                    g.FinWidthAft = ParseLinear(FinWAftBox.Text, 0);
                    break;
                case GrainType.Revolved:
                    // The profile is assigned before length and diameter, so the box values are
                    // what the grain keeps; the editor then takes the profile back from the grain.
                    g.RevolvedProfile = _editorRevolvedProfile;
                    g.Offset = offset;
                    g.Length = ParseLinear(GrainLengthBox.Text, 0);
                    g.Diameter = ParseLinear(GrainDiameterBox.Text, 0);
                    _editorRevolvedProfile = g.RevolvedProfile;
                    break;
                case GrainType.CustomShape:
                    g.CustomShape = _editorCustomShape;
                    g.ShapeDesign = _editorShapeDesign;
                    // Carry the saved design's size to a changed case diameter, so "fill
                    // the case" keeps filling after the case is edited.
                    if (keptShape && oldDiameter > 0)
                        g.RescaleCustomShape(oldDiameter, g.Diameter);
                    // Editor state is taken back from the grain so it holds the grain's own
                    // objects, which keeps the next keptShape check true.
                    _editorCustomShape = g.CustomShape;
                    _editorShapeDesign = g.ShapeDesign;
                    break;
            }
        }

        private void SetGrainPropellant(Grain g)
        {
            // A non-string or empty selection leaves the grain's propellant as it was; a name the
            // setter rejects shows in the status bar.
            if (!(GrainPropellantCombo.SelectedItem is string prop) || prop.Length == 0) return;
            try { g.Propellant = prop; }
            catch (InvalidOperationException ex) { StatusText.Text = ex.Message; }
        }

        private static Grain GrainAt(int index)
        {
            // Valid indices run from 1 to GrainCount; anything else gives null without calling
            // GetGrain.
            return index < 1 || index > Motor.GrainCount ? null : Motor.GetGrain(index);
        }

        private static GrainRow RowOf(DataGridRow row) => row?.DataContext as GrainRow;

        private void OnGrainGridTextInput(object sender, TextInputEventArgs e)
        {
            // Typing a character on a selected cell starts an edit with that character as the new
            // text.
            if (_grainCellEditing) return;                                // an edit is already open
            if (e.Source is TextBox || e.Source is ComboBox) return;      // typing into a cell editor
            if (GrainGrid.CurrentColumn == null) return;
            string text = e.Text;
            // Control characters such as backspace or enter don't seed an edit.
            if (string.IsNullOrEmpty(text) || char.IsControl(text[0])) return;

            // The flag is set before BeginEdit because OnGrainGridBeginningEdit runs inside that
            // call and must skip its select-all. BeginEdit gets a synthetic F2 key-down; if the
            // grid refuses, the flag is cleared again.
            _grainCellEditSeeded = true;
            if (!GrainGrid.BeginEdit(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.F2, Source = GrainGrid }))
            {
                _grainCellEditSeeded = false;
                return;
            }
            // Marking the input handled keeps the character from also reaching the grid.
            e.Handled = true;
            SeedCellEditor(text);
        }

        private void SeedCellEditor(string text)
        {
            // If the focused editor exists now, the caret is put back at Loaded priority to undo
            // any selection the editor's focus handling applies.
            if (TrySeedCellEditor(text))
            {
                // Once the editor's own focus handling has run, put the caret back at the end
                // of the seeded text.
                Dispatcher.UIThread.Post(() => CollapseSeededSelection(text), DispatcherPriority.Loaded);
                return;
            }
            // The editor may not have focus yet; try again once the dispatcher gets to it.
            Dispatcher.UIThread.Post(() => { TrySeedCellEditor(text); return; });
        }

        private bool TrySeedCellEditor(string text)
        {
            // The cell editor is found as the window's focused TextBox.
            var editor = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as TextBox;
            if (editor == null) return false;

            editor.Text = text;
            PutCaretAtEnd(editor);
            // Setting PELTETIX_UI_SEEDSELECTALL to "1" selects the seeded text instead of leaving
            // the caret after it.
            if (Environment.GetEnvironmentVariable("PELTETIX_UI_SEEDSELECTALL") == "1")
                editor.SelectAll();
            return true;
        }

        /// <summary>
        /// Leaves a just-seeded text cell with the caret after its last character rather than the
        /// whole text selected, but only while it still holds exactly what was seeded.
        /// </summary>
        private void CollapseSeededSelection(string text)
        {
            // Does nothing once the edit has ended or the text differs from the seed, so input
            // typed after seeding isn't disturbed.
            if (!_grainCellEditing) return;
            var editor = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as TextBox;
            if (editor == null) return;
            if (editor.Text != text) return;
            PutCaretAtEnd(editor);
        }

        private static void PutCaretAtEnd(TextBox editor)
        {
            // Start, end and caret all become the text length, leaving an empty selection at the
            // end; null text counts as length 0.
            editor.SelectionStart = editor.SelectionEnd = editor.CaretIndex = editor.Text?.Length ?? 0;
        }

        private void OnGrainGridBeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // The phantom row is not a grain, so an edit on it is cancelled.
            if (RowOf(e.Row)?.IsPhantom == true) { e.Cancel = true; return; }   // nothing to edit
            _grainCellEditing = true;
            // A seeded edit keeps its caret after the typed character and skips the select-all.
            if (_grainCellEditSeeded) return;
            // A cell opened by a click or a tab gets its whole value selected, so typing replaces
            // it. Posted so it runs after the grid's own focus handling.
            Dispatcher.UIThread.Post(SelectWholeCellValue, DispatcherPriority.Loaded);
        }

        private void SelectWholeCellValue()
        {
            // The flags are checked again because the edit may have ended, or been seeded, before
            // this posted call runs.
            if (!_grainCellEditing || _grainCellEditSeeded) return;
            var editor = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as TextBox;
            if (editor == null) return;
            editor.SelectAll();
        }

        private async void OnGrainGridCellPointerPressed(object sender, DataGridCellPointerPressedEventArgs e)
        {
            // Only the phantom row reacts; presses on real rows return at once.
            if (RowOf(e.Row)?.IsPhantom != true) return;
            // A single click on the trailing phantom row appends a grain — the grid's own
            // double-click editing is left intact for real rows.
            if (!e.PointerPressedEventArgs.GetCurrentPoint(GrainGrid).Properties.IsLeftButtonPressed) return;
            await AddGrainAsync(0);
        }
    }
}
