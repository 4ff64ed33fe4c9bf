/*
 * Draws a side section of a motor. SetMotor reads each non-null grain once into a GrainSlice
 * snapshot, along with the nozzle figures and flags for hidden hardware, non-round sections and
 * grains that cannot burn. SetBurnDepth and RefreshBurnPreview then re-read the motor's per-grain
 * regression ratios without rebuilding those snapshots. MeasureOverride and Render each call
 * TryComputeGeometry to turn the stored figures into lengths and radii in model inches, filling
 * gaps with the assumed proportions. Render fits those lengths into the control with one
 * PlotTransform scale and lays the grains end to end after the bulkhead. It turns each profile's
 * still-unburned samples into bands through CollectBands and joins segment bands into tapered
 * outlines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using PelteTix.Core;

namespace PelteTix.UI.Rendering;

/// <summary>
/// Side elevation of a motor with its axis horizontal: case walls, the forward
/// bulkhead, every grain's section at the current preview burn depth, and the nozzle
/// (convergent cone, throat land, divergent), followed by a caption with the grain
/// count, grain length, throat and exit diameters.
///
/// Grains with a meridional or voxel section are drawn per segment as tapered bands;
/// grains with only an axial slice profile are drawn as bands, tapered when the motor
/// supplies per-grain regression ratios; grains with neither are drawn as a hatched
/// rectangle. Inhibited faces get a grey marker band.
///
/// When every grain is of type 13 the hardware is hidden: no case wall, bulkhead or
/// nozzle is drawn.
/// </summary>
public sealed class MotorAxialView : Control
{
    // Orange for propellant, grey for hardware and text.
    private static readonly IBrush MetalFill = new SolidColorBrush(Color.Parse("#59808080"));
    private static readonly IPen   MetalPen  = new Pen(new SolidColorBrush(Color.Parse("#99808080")));
    private static readonly IBrush GrainFill = new SolidColorBrush(Color.Parse("#4DFF7A1E"));
    private static readonly IPen   GrainPen  = new Pen(new SolidColorBrush(Color.Parse("#CCFF7A1E")));
    private static readonly IPen   HatchPen  = new Pen(new SolidColorBrush(Color.Parse("#66FF7A1E")));
    private static readonly IBrush InhibitorFill = new SolidColorBrush(Color.Parse("#CCB0B0B0"));
    private static readonly IPen   GhostPen  = new Pen(new SolidColorBrush(Color.Parse("#40FF7A1E")),
        dashStyle: new DashStyle(new double[] { 3, 3 }, 0));
    private static readonly IPen   CentrePen = new Pen(new SolidColorBrush(Color.Parse("#66808080")),
        dashStyle: new DashStyle(new double[] { 6, 4 }, 0));
    private static readonly IBrush CaptionBrush = new SolidColorBrush(Color.Parse("#98808080"));

    // Proportions assumed where the motor does not state them.
    /// <summary>Case wall thickness as a fraction of the largest grain diameter.</summary>
    private const double AssumedWallFraction = 0.035;
    /// <summary>Axial length of the forward bulkhead as a fraction of the largest grain diameter.</summary>
    private const double AssumedBulkheadFraction = 0.30;
    /// <summary>Throat land length as a fraction of the throat diameter, used when the
    /// motor states no throat length.</summary>
    private const double AssumedThroatLandFraction = 0.35;
    /// <summary>Divergent half-angle used when the motor states none.</summary>
    private const double AssumedDivergentHalfAngleDeg = 15;
    /// <summary>Convergent half-angle used when the motor states none.</summary>
    private const double ConvergentHalfAngleDeg = 45;
    /// <summary>Throat diameter as a fraction of the largest grain diameter, used when
    /// the motor states no throat diameter.</summary>
    private const double FallbackThroatFraction = 0.2;
    /// <summary>Share of the available height the case outer diameter may take when
    /// measuring the view's desired width.</summary>
    private const double MinCaseFillFraction = 0.4;
    /// <summary>Width of an inhibitor marker on a grain face, px.</summary>
    private const double InhibitorMarkerPx = 3;
    /// <summary>Padding from control edges to first line of drawing.</summary>
    private const double Padding = 8;
    /// <summary>Caption line height, px.</summary>
    private const double CaptionLineHeight = 14;
    /// <summary>Caption font size, px.</summary>
    private const double CaptionFontSize = 11;
    /// <summary>Sample count requested for a grain's axial slice profile.</summary>
    private const int ProfileSamplePx = 220;

    // Set when every grain is of type 13: only the grains are drawn.
    private bool _hardwareHidden;

    // The motor's nozzle figures; 0 when absent, in which case the drawing falls back
    // to the assumed constants above.
    private double _throatDia;
    /// <summary>
    /// Stated exit diameter; TryComputeGeometry raises it to at least the throat diameter, so 0
    /// draws a nozzle with no divergent section.
    /// </summary>
    private double _exitDia;
    private double _throatLength; // <= 0 defers to the assumed fraction
    /// <summary>
    /// Half-angles in degrees; 0 or less selects the assumed angles, and any value is clamped to
    /// 1..89 before use.
    /// </summary>
    private double _convAngleDeg;
    private double _divAngleDeg;

    // Grains whose section is not round about the axis, and grains that burn nowhere;
    // each adds a caption line.
    private bool _hasAsymmetric;
    /// <summary>
    /// Count of grains with both ends inhibited and no sample that ever burns out; a nonzero count
    /// adds a caption line.
    /// </summary>
    private int _inertGrains;

    // Preview burn depth and the motor's per-grain regression ratios at that depth,
    // keyed by 1-based grain index.
    private double _burnDepth;
    private Motor? _motor;
    /// <summary>
    /// Null when there is no motor or the motor threw; the slices then draw at the uniform preview
    /// depth.
    /// </summary>
    private Dictionary<int, double[]>? _sliceRatios;

    /// <summary>
    /// Rebuilds all per-motor state from scratch, so a null motor leaves an empty view that shows
    /// emptyMessage. A displayScale of 0 or less becomes 1, and an empty unit label becomes "in".
    /// Grains are read only here; Render works from the snapshots.
    /// </summary>
    public void SetMotor(Motor? motor, double displayScale, string unitLabel, string? emptyMessage = null)
    {
        _motor = motor;
        _emptyMessage = emptyMessage ?? "No grains defined";
        _slices.Clear();
        _hasAsymmetric = false;
        _hardwareHidden = false;
        _inertGrains = 0;
        _throatDia = 0;
        _exitDia = 0;
        _throatLength = 0;
        _convAngleDeg = 0;
        _divAngleDeg = 0;
        _displayScale = displayScale > 0 ? displayScale : 1.0;
        _unitLabel = string.IsNullOrEmpty(unitLabel) ? "in" : unitLabel;

        // Any exception from the motor or a grain is swallowed here. Grains already added stay in
        // _slices, and the ratios and redraw below still run.
        try
        {
            var allLongEnd = true;

            if (motor != null)
            {
                _throatDia = motor.NozzleDia;
                _exitDia = motor.NozzleExitDia;
                _throatLength = motor.NozzleThroatLength;
                _convAngleDeg = motor.NozzleConvergenceAngle;
                _divAngleDeg = motor.NozzleDivergenceAngle;

                // Grains are fetched by 1-based index; a null grain is skipped and adds no slice.
                for (var i = 1; i <= motor.GrainCount; i++)
                {
                    var g = motor.GetGrain(i);
                    if (g == null) continue;

                    // A section wins; the axial slice profile is only read without one.
                    var sections = Section(g);
                    // GetAxialSliceProfile is called only when neither the meridional nor the
                    // voxel section exists.
                    var prof = sections == null ? Profile(g) : null;
                    // Only grains that produced some shape can raise the asymmetry caption; a
                    // grain drawn as a plain hatched rectangle never does.
                    if ((prof != null || sections != null)
                        && !IsAxisymmetric(g.GrainType))
                        _hasAsymmetric = true;

                    // Inert = both ends inhibited and no burning surface anywhere.
                    if (g.EndsInhibited >= 2 && BurnsNowhere(prof, sections)) _inertGrains++;
                    if (g.GrainType != 13) allLongEnd = false;

                    _slices.Add(new GrainSlice(g.Length, g.Diameter, g.EndsInhibited, prof, sections));
                }

                // Needs at least one slice, so a motor whose grains were all null or skipped still
                // has hardware enabled.
                _hardwareHidden = allLongEnd && _slices.Count > 0;
            }
        }
        catch { }

        // Ratios are re-read after the slices so they match the new motor at the current burn
        // depth.
        RefreshSliceRatios();

        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>
    /// Asks the motor for per-grain ratios at _burnDepth. A throw falls back to null, so the
    /// preview degrades to uniform regression instead of failing the render.
    /// </summary>
    private void RefreshSliceRatios()
    {
        try
        {
            _sliceRatios = _motor?.PreviewSliceRegressionRatios(_burnDepth);
        }
        catch
        {
            _sliceRatios = null;
        }
    }

    private static Grain.AxialSliceProfile? Profile(Grain g)
    {
        try
        {
            // ProfileSamplePx sets how many radial samples come back, and so the finest band
            // boundary CollectBands can draw.
            return g.GetAxialSliceProfile(ProfileSamplePx);
        }
        catch
        {
            return null;
        }
    }

    private static Grain.AxialSliceProfile[]? Section(Grain g)
    {
        try
        {
            // The meridional section is preferred, and the voxel section is tried only when it is
            // null.
            return g.GetMeridionalSection() ?? g.GetVoxelSection();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Grain types listed here count as round about the axis; any other type with a shape sets the
    /// asymmetry caption.
    /// </summary>
    private static bool IsAxisymmetric(int grainType) =>
        grainType is 1 or 8 or 10 or 13;

    /// <summary>
    /// A section burns nowhere only if every part does, and an empty section counts as burning
    /// nowhere. A profile burns nowhere when each sample's burn-out depth is 0 or less or
    /// +infinity. For example, BurnOut [0, inf, inf] burns nowhere, but [0, 0.3] does not.
    /// </summary>
    private static bool BurnsNowhere(Grain.AxialSliceProfile? profile, Grain.AxialSliceProfile[]? section)
    {
        if (section != null)
        {
            foreach (var part in section)
                if (!BurnsNowhere(part, null)) return false;
            return true;
        }
        if (profile == null) return false;
        foreach (var burnOut in profile.BurnOut)
            if (burnOut > 0 && !double.IsPositiveInfinity(burnOut)) return false;
        return true;
    }

    private readonly List<GrainSlice> _slices = new();
    private double _displayScale = 1.0;
    private string _unitLabel = "in";
    private string _emptyMessage = "No grains defined";

    public MotorAxialView()
    {
    }

    /// <summary>
    /// Sets the preview burn depth in inches (negative values count as zero), re-reads
    /// the motor's regression ratios for it and redraws.
    /// </summary>
    public void SetBurnDepth(double inches)
    {
        // Negative depths count as zero; for example, SetBurnDepth(-0.2) stores 0.
        var clamped = inches > 0 ? inches : 0;
        // Changes under 1e-9 inch are ignored, so repeated calls with the same depth do not
        // re-query the motor or redraw.
        if (Math.Abs(clamped - _burnDepth) < 1e-9) return;
        _burnDepth = clamped;
        RefreshSliceRatios();
        InvalidateVisual();
    }

    /// <summary>
    /// Re-reads the motor's regression ratios at the current burn depth and redraws.
    /// </summary>
    public void RefreshBurnPreview() { RefreshSliceRatios(); InvalidateVisual(); }

    /// <summary>
    /// Builds every length and radius in model inches. Negative grain lengths count as 0, and the
    /// method returns false when no grain has a positive diameter or the lengths sum to zero.
    /// Worked case with maxDia 2, grainsLen 10 and no nozzle figures: Wall 0.07, CaseOuterR 1.07,
    /// BulkheadLen 0.6, throat 0.4, exit 0.4, ConvLen 0.8/tan45 = 0.8, LandLen 0.14, divergent
    /// length 0, NozzleLen 0.94, TotalLen 11.54 and MaxR 1.07.
    /// </summary>
    private bool TryComputeGeometry(out Geometry g)
    {
        g = default;
        double maxDia = 0;
        double grainsLen = 0;
        foreach (var slice in _slices)
        {
            if (slice.OuterDia > maxDia) maxDia = slice.OuterDia;
            grainsLen += Math.Max(0, slice.Length);
        }
        if (maxDia <= 0 || grainsLen <= 0) return false;

        g.Wall = _hardwareHidden ? 0 : maxDia * AssumedWallFraction;
        g.ChamberR = maxDia / 2;
        g.CaseOuterR = g.ChamberR + g.Wall;
        g.BulkheadLen = _hardwareHidden ? 0 : maxDia * AssumedBulkheadFraction;
        g.GrainsLen = grainsLen;

        var throatDia = _throatDia > 0 ? _throatDia : maxDia * FallbackThroatFraction;
        // The throat is capped at the largest grain diameter, so the convergent length below
        // cannot go negative.
        throatDia = Math.Min(throatDia, maxDia);
        // Exit is at least the throat, so the divergent length is zero or more.
        var exitDia = Math.Max(_exitDia, throatDia);
        g.ThroatR = throatDia / 2;
        g.ExitR = exitDia / 2;

        // Clamping to 1..89 degrees keeps the tangent finite and nonzero in the cone length
        // divisions.
        var convDeg = ClampConeAngle(_convAngleDeg > 0 ? _convAngleDeg : ConvergentHalfAngleDeg);
        var divDeg = ClampConeAngle(_divAngleDeg > 0 ? _divAngleDeg : AssumedDivergentHalfAngleDeg);
        g.ConvLen = (g.ChamberR - g.ThroatR) / Math.Tan(convDeg * Math.PI / 180);
        g.LandLen = _throatLength > 0 ? _throatLength : throatDia * AssumedThroatLandFraction;
        var divLen = (g.ExitR - g.ThroatR) / Math.Tan(divDeg * Math.PI / 180);
        g.NozzleLen = g.ConvLen + g.LandLen + divLen;
        // Without hardware the nozzle takes no length, so TotalLen is just the grains.
        if (_hardwareHidden)
        {
            g.ConvLen = 0;
            g.LandLen = 0;
            g.NozzleLen = 0;
        }

        g.TotalLen = g.BulkheadLen + grainsLen + g.NozzleLen;
        // MaxR is the half-height the drawing needs: the case outer radius, or the nozzle exit
        // plus a wall when that is larger.
        g.MaxR = _hardwareHidden ? g.ChamberR : Math.Max(g.CaseOuterR, g.ExitR + g.Wall);
        return g.TotalLen > 0 && g.MaxR > 0;
    }

    private static double ClampConeAngle(double deg) => Math.Min(89, Math.Max(1, deg));

    /// <summary>
    /// One base caption line plus one line for each optional note; Render reserves the same height
    /// and draws the same lines.
    /// </summary>
    private double CaptionHeight() =>
        (1 + (_hasAsymmetric ? 1 : 0) + (_inertGrains > 0 ? 1 : 0)) * CaptionLineHeight;

    /// <summary>
    /// An infinite available size is treated as 0. The desired width is the one at which the case
    /// outer diameter fills MinCaseFillFraction of the plot height, without exceeding the plot
    /// height for MaxR. With plot height 100 and the worked geometry, scale = min(40/2.14,
    /// 100/2.14) ≈ 18.7, giving a width of about 11.54 × 18.7 + 16 ≈ 232 px, or more if more is
    /// available.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var height = double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height;
        var width = double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width;
        var plotH = height - 2 * Padding - CaptionHeight();
        if (plotH <= 0 || !TryComputeGeometry(out var geo))
            return new Size(width, height);

        var scale = Math.Min(plotH * MinCaseFillFraction / (geo.CaseOuterR * 2), plotH / (geo.MaxR * 2));
        return new Size(Math.Max(width, geo.TotalLen * scale + 2 * Padding), height);
    }

    public override void Render(DrawingContext context)
    {
        var t = new PlotTransform();
        base.Render(context);
        var width = Bounds.Width;
        var height = Bounds.Height;
        // Controls smaller than 40×30 px draw nothing at all.
        if (width < 40 || height < 30) return;

        if (_slices.Count == 0)
        {
            DrawCentredText(context, _emptyMessage, width, height);
            return;
        }
        // Slices exist but none has a positive diameter, or they have no total length.
        if (!TryComputeGeometry(out var geo))
        {
            DrawCentredText(context, "Grain dimensions not set", width, height);
            return;
        }

        var wall = geo.Wall;
        var caseOuterR = geo.CaseOuterR;
        var chamberR = geo.ChamberR;
        var bulkheadLen = geo.BulkheadLen;
        var grainsLen = geo.GrainsLen;
        var throatR = geo.ThroatR;
        var exitR = geo.ExitR;
        var convLen = geo.ConvLen;
        var landLen = geo.LandLen;
        var nozzleLen = geo.NozzleLen;
        var totalLen = geo.TotalLen;

        var captionH = CaptionHeight();
        var plotW = width - 2 * Padding;
        var plotH = height - 2 * Padding - captionH;
        if (plotW <= 0 || plotH <= 0) return;

        // One uniform scale for both axes, chosen so that both the full length and 2×MaxR fit; the
        // shape is not stretched.
        t.scale = Math.Min(plotW / totalLen, plotH / (geo.MaxR * 2));
        var drawnW = totalLen * t.scale;
        // Centres the drawing horizontally in the plot area; the axis runs through the middle of
        // the plot height.
        t.OriginX = Padding + (plotW - drawnW) / 2;
        t.CentreY = Padding + plotH / 2;

        if (!_hardwareHidden)
        {
            // Case walls along bulkhead and grains, then the forward bulkhead.
            double caseStart = 0;
            var caseEnd = bulkheadLen + grainsLen;
            // Upper wall, from the case outer radius down to the chamber radius.
            context.DrawRectangle(MetalFill, MetalPen,
                new Rect(t.ModelXToScreen(caseStart), t.ModelRToScreenY(caseOuterR), (caseEnd - caseStart) * t.scale, wall * t.scale));
            // Lower wall: its top edge sits at -chamberR and it extends one wall thickness further
            // down to -caseOuterR.
            context.DrawRectangle(MetalFill, MetalPen,
                new Rect(t.ModelXToScreen(caseStart), t.ModelRToScreenY(-chamberR), (caseEnd - caseStart) * t.scale, wall * t.scale));
            // The bulkhead is a solid block over the full case outer diameter, starting at model x
            // = 0.
            context.DrawRectangle(MetalFill, MetalPen,
                new Rect(t.ModelXToScreen(0), t.ModelRToScreenY(caseOuterR), bulkheadLen * t.scale, caseOuterR * 2 * t.scale));
        }

        // Grains are laid end to end from the aft face of the bulkhead; x advances by each grain's
        // full length whatever is drawn for it.
        var x = bulkheadLen;
        var bands = new List<Rect>();
        var index = 0;
        foreach (var slice in _slices)
        {
            index++;
            // Ratios are looked up by the slice's 1-based position; a missing or empty ratio array
            // means uniform regression.
            var ratios = _sliceRatios != null && _sliceRatios.TryGetValue(index, out var found) && found.Length != 0
                ? found
                : null;
            var len = Math.Max(0, slice.Length);
            var radius = slice.OuterDia / 2;
            // EndsInhibited 0 gives 2 burning ends, 1 gives 1, and 2 or more gives 0; negative
            // values are clamped to 2.
            var burningEnds = Math.Max(0, Math.Min(2, 2 - slice.EndsInhibited));
            // Each burning end recedes by the burn depth. For example, with length 4 and depth
            // 0.25, two burning ends leave 3.5 and one burning end leaves 3.75.
            var burntLen = len - _burnDepth * burningEnds;
            // With both ends burning, the remaining length is centred (the start moves by 0.25 in
            // the example). With one end burning it stays flush with the head, which
            // DrawInhibitors marks as the inhibited face.
            var startX = burningEnds >= 2 ? x + (len - burntLen) / 2 : x;
            var px = t.ModelXToScreen(startX);
            var pw = Math.Max(0, burntLen) * t.scale;

            // A dashed outline of the unburned grain shows how much has been consumed.
            if (_burnDepth > 0)
                context.DrawRectangle(null, GhostPen,
                    new Rect(t.ModelXToScreen(x), t.ModelRToScreenY(radius), len * t.scale, radius * 2 * t.scale));

            // Sections span the grain's full length and ignore end recession and ratios. Each part
            // gets an equal share of the width and is banded at the uniform depth.
            if (slice.Section != null)
            {
                var sx = t.ModelXToScreen(x);
                var sw = len * t.scale;
                var segW = sw / slice.Section.Length;
                var segBands = new List<Rect>[slice.Section.Length];
                for (var k = 0; k < slice.Section.Length; k++)
                {
                    var segment = new List<Rect>();
                    CollectBands(slice.Section[k], _burnDepth, sx + k * segW, segW, t.scale, t.ModelRToScreenY, segment);
                    segBands[k] = segment;
                }
                DrawTaperedBands(context, segBands);
                // An empty section draws nothing and also gets no inhibitor markers.
                if (slice.Section.Length > 0)
                    DrawInhibitors(context, slice.EndsInhibited, sx, sw, segBands[0], segBands[slice.Section.Length - 1]);
                x += len;
            }
            else if (burntLen <= 0)
            {
                // The ends have met, so only the ghost outline remains for this grain.
                x += len;
            }
            else
            {
                // Defaults to the shared list, which the branches below fill, so the inhibitor
                // markers follow whichever bands were drawn.
                var headBands = bands;
                var aftBands = bands;
                if (slice.Profile != null && ratios != null)
                {
                    // The burned width is split into one segment per ratio, and each segment uses
                    // depth × ratio. For example, ratios [1, 0.5] at depth 0.2 band the first half
                    // at 0.2 and the second half at 0.1.
                    var segW = pw / ratios.Length;
                    var segBands = new List<Rect>[ratios.Length];
                    for (var k = 0; k < ratios.Length; k++)
                    {
                        var depth = _burnDepth * ratios[k];
                        var segment = new List<Rect>();
                        CollectBands(slice.Profile, depth, px + k * segW, segW, t.scale, t.ModelRToScreenY, segment);
                        segBands[k] = segment;
                    }
                    DrawTaperedBands(context, segBands);
                    headBands = segBands[0];
                    aftBands = segBands[ratios.Length - 1];
                }
                else if (slice.Profile != null)
                {
                    CollectBands(slice.Profile, _burnDepth, px, pw, t.scale, t.ModelRToScreenY, bands);
                    foreach (var band in bands)
                        context.DrawRectangle(GrainFill, GrainPen, band);
                }
                else
                {
                    // A grain with no profile is drawn as one hatched rectangle over the full
                    // diameter, shortened at its burning ends.
                    bands.Clear();
                    var rect = new Rect(px, t.ModelRToScreenY(radius), pw, radius * 2 * t.scale);
                    context.DrawRectangle(GrainFill, GrainPen, rect);
                    DrawHatch(context, rect);
                    bands.Add(rect);
                }
                DrawInhibitors(context, slice.EndsInhibited, px, pw, headBands, aftBands);
                x += len;
            }
        }

        if (!_hardwareHidden)
        {
            // Four stations: nozzle start, throat entry, throat exit and exit plane. Their bore
            // radii run chamber, throat, throat, exit.
            var nozzleStart = bulkheadLen + grainsLen;
            var stations = new[] { nozzleStart, nozzleStart + convLen, nozzleStart + convLen + landLen, nozzleStart + nozzleLen };
            var inner = new[] { chamberR, throatR, throatR, exitR };
            var outer = new double[4];
            for (var k = 0; k < 4; k++)
                outer[k] = Math.Max(caseOuterR, inner[k] + wall);
            context.DrawGeometry(MetalFill, MetalPen,
                NozzleHalf(stations, inner, outer, t.ModelXToScreen, t.ModelRToScreenY, false));
            context.DrawGeometry(MetalFill, MetalPen,
                NozzleHalf(stations, inner, outer, t.ModelXToScreen, t.ModelRToScreenY, true));
        }

        context.DrawLine(CentrePen, new Point(t.ModelXToScreen(0), t.CentreY), new Point(t.ModelXToScreen(totalLen), t.CentreY));

        // Index 5 is the unit label. The throat and exit figures are the motor's stated values, so
        // an absent one prints as 0 even though the drawing uses a fallback.
        var caption = string.Format(CultureInfo.CurrentCulture,
            "{0} grain{1} · {2} {5} overall · throat {3} · exit {4}",
            _slices.Count, _slices.Count == 1 ? "" : "s", FmtLen(grainsLen), FmtLen(_throatDia), FmtLen(_exitDia), _unitLabel);
        if (_burnDepth > 0)
            caption = caption + " · burned " + FmtLen(_burnDepth) + " " + _unitLabel;

        // The caption block starts above the bottom padding; each optional line goes one line
        // height below the previous one.
        var captionY = height - Padding - captionH;
        context.DrawText(Caption(caption), new Point(Padding, captionY));
        if (_hasAsymmetric)
        {
            context.DrawText(
                Caption("Cut on the horizontal centreline of the preview at left - a shape that isn't round about its axis sections differently on another plane"),
                new Point(Padding, captionY + CaptionLineHeight));
            captionY += CaptionLineHeight;
        }
        if (_inertGrains > 0)
        {
            context.DrawText(
                Caption(string.Format(CultureInfo.CurrentCulture,
                    "{0} grain{1} with no burning surface: no core and both ends inhibited, so nothing here moves as the burn is scrubbed",
                    _inertGrains, _inertGrains == 1 ? "" : "s")),
                new Point(Padding, captionY + CaptionLineHeight));
            captionY += CaptionLineHeight;
        }
    }

    /// <summary>Collects the runs of profile samples still unburned at
    /// <paramref name="depth"/> as screen rectangles of width <paramref name="pw"/>.</summary>
    private static void CollectBands(Grain.AxialSliceProfile profile, double depth, double px, double pw,
        double scale, Func<double, double> Y, List<Rect> into)
    {
        // Walks the samples in order and emits one rectangle per maximal run whose burn-out depth
        // exceeds the given depth. Each run is widened by half a sample spacing at both ends. For
        // example, radii [0.1, 0.2, 0.3, 0.4], spacing 0.1, BurnOut [0.05, 0.2, 0.3, inf] and
        // depth 0.1 give one band from 0.15 to 0.45. A run with zero or negative height is
        // dropped.
        into.Clear();
        var radius = profile.Radius;
        var burnOut = profile.BurnOut;
        var half = profile.Spacing / 2;
        var i = 0;
        while (i < radius.Length)
        {
            if (burnOut[i] <= depth)
            {
                i++;
                continue;
            }
            var start = i;
            while (i < radius.Length && burnOut[i] > depth) i++;
            var low = radius[start] - half;
            var high = radius[i - 1] + half;
            var bandHeight = (high - low) * scale;
            if (bandHeight > 0)
                into.Add(new Rect(px, Y(high), pw, bandHeight));
        }
    }

    /// <summary>Joins consecutive segments with the same band count into tapered outlines.</summary>
    private static void DrawTaperedBands(DrawingContext context, List<Rect>[] segBandsPerSeg)
    {
        // Groups consecutive segments by band count and skips runs with zero bands. For example,
        // counts [2, 2, 1, 1, 0] draw two outlines over segments 0–1, one outline over segments
        // 2–3, and nothing for segment 4. An empty array draws nothing.
        var count = segBandsPerSeg.Length;
        var runStart = 0;
        for (var k = 1; k <= count; k++)
        {
            if (k == count || segBandsPerSeg[k].Count != segBandsPerSeg[runStart].Count)
            {
                if (segBandsPerSeg[runStart].Count > 0)
                    DrawBandRun(context, segBandsPerSeg, runStart, k);
                runStart = k;
            }
        }
    }

    private static void DrawBandRun(DrawingContext context, List<Rect>[] segBandsPerSeg, int start, int endExclusive)
    {
        // Every segment in the run has the same band count, so band i in one segment joins band i
        // in its neighbours.
        var bandCount = segBandsPerSeg[start].Count;
        for (var band = 0; band < bandCount; band++)
        {
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                var first = segBandsPerSeg[start][band];
                ctx.BeginFigure(new Point(first.X, first.Y), true);
                // Traces each segment's top edge left to right, drops down the last right edge,
                // then returns along the bottom edges. Steps between segments become the tapered
                // outline.
                for (var k = start; k < endExclusive; k++)
                {
                    var r = segBandsPerSeg[k][band];
                    ctx.LineTo(new Point(r.X, r.Y));
                    ctx.LineTo(new Point(r.X + r.Width, r.Y));
                }
                var last = segBandsPerSeg[endExclusive - 1][band];
                ctx.LineTo(new Point(last.X + last.Width, last.Y + last.Height));
                for (var k = endExclusive - 1; k >= start; k--)
                {
                    var r = segBandsPerSeg[k][band];
                    ctx.LineTo(new Point(r.X + r.Width, r.Y + r.Height));
                    ctx.LineTo(new Point(r.X, r.Y + r.Height));
                }
                ctx.EndFigure(true);
            }
            context.DrawGeometry(GrainFill, GrainPen, geometry);
        }
    }

    private static void DrawInhibitors(DrawingContext context, int ends, double px, double pw,
        List<Rect> headBands, List<Rect> aftBands)
    {
        if (ends <= 0 || pw <= 0) return;
        // The marker is at most 3 px wide and never wider than half the grain, so the head and aft
        // markers cannot overlap.
        var thickness = Math.Min(InhibitorMarkerPx, pw / 2);
        if (headBands.Count > 0)
            DrawFaceBand(context, px, thickness, headBands);
        // The aft face is marked only when both ends are inhibited; a single inhibited end is
        // drawn on the head face.
        if (ends >= 2 && aftBands.Count > 0)
            DrawFaceBand(context, px + pw - thickness, thickness, aftBands);
    }

    private static void DrawFaceBand(DrawingContext context, double x, double t, List<Rect> bands)
    {
        foreach (var band in bands)
        {
            if (band.Height > 0)
                context.DrawRectangle(InhibitorFill, null, new Rect(x, band.Y, t, band.Height));
        }
    }

    private static void DrawHatch(DrawingContext context, Rect r)
    {
        if (r.Width <= 0 || r.Height <= 0) return;
        using (context.PushClip(r))
        {
            // Draws 45° strokes 7 px apart. Starting one height to the left of the rectangle lets
            // the strokes reach its bottom-left corner, and the clip trims the overhang.
            for (var x = r.X - r.Height; x < r.Right; x += 7)
                context.DrawLine(HatchPen, new Point(x, r.Bottom), new Point(x + r.Height, r.Y));
        }
    }

    /// <summary>One nozzle wall, outlined along <paramref name="outer"/> and back along
    /// the bore radii <paramref name="sr"/>; <paramref name="mirrored"/> draws the lower wall.</summary>
    private static StreamGeometry NozzleHalf(double[] sx, double[] sr, double[] outer,
        Func<double, double> X, Func<double, double> Y, bool mirrored)
    {
        // Negating the radii reflects the outline across the centreline for the lower wall.
        double Sign(double r) => mirrored ? -r : r;

        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // Traces forward along the outer radii, then back along the bore radii, closing a
            // solid wall between them.
            ctx.BeginFigure(new Point(X(sx[0]), Y(Sign(outer[0]))), true);
            for (var k = 1; k < sx.Length; k++)
                ctx.LineTo(new Point(X(sx[k]), Y(Sign(outer[k]))));
            for (var k = sx.Length - 1; k >= 0; k--)
                ctx.LineTo(new Point(X(sx[k]), Y(Sign(sr[k]))));
            ctx.EndFigure(true);
        }
        return geometry;
    }

    /// <summary>
    /// Converts inches to display units and shows at most three decimals. For example, 1.5 with
    /// scale 25.4 prints 38.1.
    /// </summary>
    private string FmtLen(double inches) =>
        (inches * _displayScale).ToString("0.###", CultureInfo.CurrentCulture);

    private static FormattedText Caption(string text) =>
        new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            Typeface.Default, CaptionFontSize, CaptionBrush);

    private static void DrawLabelIn(DrawingContext context, string text, Rect r)
    {
        var formatted = Caption(text);
        // Draws the text centred in the rectangle only when it fits with 8 px horizontal and 4 px
        // vertical slack; otherwise it draws nothing.
        if (formatted.Width + 8 > r.Width || formatted.Height + 4 > r.Height) return;
        context.DrawText(formatted,
            new Point(r.X + (r.Width - formatted.Width) / 2, r.Y + (r.Height - formatted.Height) / 2));
    }

    private static void DrawCentredText(DrawingContext context, string text, double w, double h)
    {
        var formatted = Caption(text);
        context.DrawText(formatted, new Point((w - formatted.Width) / 2, (h - formatted.Height) / 2));
    }

    /// <summary>
    /// An immutable per-grain snapshot taken in SetMotor, so that drawing never calls back into the
    /// grain.
    /// </summary>
    private readonly struct GrainSlice
    {
        public GrainSlice(double length, double outerDia, int endsInhibited,
            Grain.AxialSliceProfile? profile, Grain.AxialSliceProfile[]? section)
        {
            Length = length;
            OuterDia = outerDia;
            EndsInhibited = endsInhibited;
            Profile = profile;
            Section = section;
        }

        public double Length { get; }
        public double OuterDia { get; }
        public int EndsInhibited { get; }
        public Grain.AxialSliceProfile? Profile { get; }
        public Grain.AxialSliceProfile[]? Section { get; }
    }

    /// <summary>Maps model inches to screen pixels: x along the axis, r up from the centreline.</summary>
    private sealed class PlotTransform
    {
        public double OriginX;
        public double scale;
        public double CentreY;

        internal double ModelXToScreen(double xModel) => OriginX + xModel * scale;

        internal double ModelRToScreenY(double rModel) => CentreY - rModel * scale;
    }

    /// <summary>
    /// All values are in model inches; a hidden-hardware motor has zero wall, bulkhead and nozzle
    /// lengths.
    /// </summary>
    private struct Geometry
    {
        public double ChamberR;
        public double CaseOuterR;
        public double Wall;
        public double BulkheadLen;
        public double GrainsLen;
        public double ThroatR;
        public double ExitR;
        public double ConvLen;
        public double LandLen;
        public double NozzleLen;
        public double TotalLen;
        public double MaxR;
    }
}
