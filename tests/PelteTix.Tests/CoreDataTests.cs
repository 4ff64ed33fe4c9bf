/*
 * Checks the core data paths against hand-worked values: the standard-atmosphere pressure model
 * and its inverse, raster, SVG and DXF grain-shape imports, DXF export read back through import,
 * and pressure-range rows on a propellant. Raster tests draw small images with SkiaSharp through
 * WritePng, load them with RasterImport, and delete the temporary file in a finally block. The SVG
 * and DXF tests work from inline text, and the DXF cases compare their results with an SVG of the
 * same drawing, whose y axis points the other way. Every assertion reads contour roles, signed
 * areas, point averages and the suggested diameter.
 */
using System;
using System.IO;
using System.Linq;
using PelteTix.Core;
using SkiaSharp;
using Xunit;

namespace PelteTix.Tests;

public class CoreDataTests
{
    /// <summary>
    /// Pascals in one psi; the pascal values from the standard are divided by this to compare with
    /// the psi the model returns.
    /// </summary>
    private const double PascalsPerPsi = 6894.757293168;
    private const double FeetPerMetre = 3.280839895;

    // U.S. Standard Atmosphere 1976, pressure at geometric altitude.
    [Theory]
    [InlineData(0.0, 101325.0)]
    [InlineData(1000.0, 89876.0)]
    [InlineData(10000.0, 26500.0)]
    [InlineData(20000.0, 5529.3)]
    [InlineData(30000.0, 1197.0)]
    public void Atmosphere_MatchesStandardAndRoundTrips(double altitudeM, double pressurePa)
    {
        // Feet per metre, so the metre altitudes of the standard table can be passed to the
        // feet-based model.
        double altitudeFt = altitudeM * FeetPerMetre;
        double psi = Atmosphere.PressurePsiAtAltitudeFt(altitudeFt);

        // The tolerance is 0.1% of the expected value: at sea level 101325 Pa is about 14.696 psi,
        // allowing about ±0.0147 psi.
        Assert.Equal(pressurePa / PascalsPerPsi, psi, pressurePa / PascalsPerPsi * 0.001);
        // The inverse must return the altitude to within half a foot, so the two functions agree
        // layer by layer.
        Assert.Equal(altitudeFt, Atmosphere.AltitudeFtAtPressurePsi(psi), 0.5);
    }

    [Fact]
    public void Atmosphere_BeyondTheStandard()
    {
        // Below sea level the lowest layer carries on; above the 86 km top there is no pressure,
        // and no pressure maps back to the top.
        Assert.True(Atmosphere.PressurePsiAtAltitudeFt(-1000) > Atmosphere.PressurePsiAtAltitudeFt(0));
        Assert.Equal(-1000, Atmosphere.AltitudeFtAtPressurePsi(Atmosphere.PressurePsiAtAltitudeFt(-1000)), 0.5);
        Assert.Equal(0, Atmosphere.PressurePsiAtAltitudeFt(300000));
        double topFt = Atmosphere.AltitudeFtAtPressurePsi(0);
        // 86 km is about 282,152 ft; the tolerance is 10 m, about 32.8 ft.
        Assert.Equal(86000 * FeetPerMetre, topFt, 10 * FeetPerMetre);
        Assert.Equal(0, Atmosphere.PressurePsiAtAltitudeFt(topFt + 1));
    }

    [Theory]
    [InlineData(0xFFFFFFFFu)]
    [InlineData(0x00000000u)] // a transparent background reads as white paper, not ink
    public void RasterImport_TracesARingWithItsBore(uint background)
    {
        // 100 px across 2 in: ink ring of radius 40 px (0.8 in) around a 15 px (0.3 in) bore.
        string path = WritePng(100, 100, canvas =>
        {
            // The uint is ARGB, so 0x00000000 is fully transparent and 0xFFFFFFFF is opaque white.
            canvas.Clear(new SKColor(background));
            // With antialiasing off every pixel is pure black or pure white, so the traced edges
            // and areas come out the same on every run.
            using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = false };
            canvas.DrawCircle(50, 50, 40, paint);
            paint.Color = SKColors.White;
            canvas.DrawCircle(50, 50, 15, paint);
        });
        try
        {
            // 2 in over 100 px gives 0.02 in per pixel, so the 40 px ring radius is 0.8 in and the
            // 15 px bore is 0.3 in.
            var result = RasterImport.Load(path, new RasterImportOptions { WidthInches = 2.0 });

            Assert.Equal(2, result.Shape.Contours.Length);
            Assert.Equal(ContourRole.Propellant, result.Shape.Contours[0].Role);
            Assert.Equal(ContourRole.Void, result.Shape.Contours[1].Role);
            Assert.Equal(1.6, result.SuggestedDiameter, 0.05);
            // Distances are taken from the origin, so this passes only if the import puts the
            // ring's centre at (0, 0).
            double boreRadius = result.Shape.Contours[1].Points.Max(p => Math.Sqrt(p.X * p.X + p.Y * p.Y));
            Assert.Equal(0.3, boreRadius, 0.05);
            // Net grain area is π·(0.64 − 0.09) ≈ 1.728 in², with 0.03 in² allowed for pixel
            // stair-stepping.
            Assert.Equal(Math.PI * (0.8 * 0.8 - 0.3 * 0.3),
                Math.Abs(result.Shape.Contours[0].SignedArea()) - Math.Abs(result.Shape.Contours[1].SignedArea()), 0.03);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void RasterImport_InvertAndRefusals()
    {
        // Light ink on dark: inverted, the white square is the grain.
        string light = WritePng(40, 40, canvas =>
        {
            canvas.Clear(SKColors.Black);
            using var paint = new SKPaint { Color = SKColors.White };
            canvas.DrawRect(10, 10, 20, 20, paint);
        });
        string blank = WritePng(10, 10, canvas => canvas.Clear(SKColors.White));
        try
        {
            // 4 in over 40 px gives 0.1 in per pixel. After inversion the white 20 px square is
            // the ink, 2 in on a side.
            var result = RasterImport.Load(light, new RasterImportOptions { WidthInches = 4.0, InvertDarkIsBackground = true });
            ShapeContour square = Assert.Single(result.Shape.Contours);
            Assert.Equal(ContourRole.Propellant, square.Role);
            // 20 px at 0.1 in/px, less the four half-pixel corner cuts.
            Assert.Equal(4.0 - 4 * 0.5 * 0.05 * 0.05, Math.Abs(square.SignedArea()), 1e-9);

            // An all-white image has no ink to trace, and the load is refused.
            Assert.Throws<InvalidDataException>(() => RasterImport.Load(blank, new RasterImportOptions { WidthInches = 1 }));
            // Options with no width set are refused before any tracing.
            Assert.Throws<ArgumentOutOfRangeException>(() => RasterImport.Load(light, new RasterImportOptions()));
        }
        finally
        {
            File.Delete(light);
            File.Delete(blank);
        }
    }

    [Fact]
    public void RasterImport_JoinsDiagonallyTouchingInk()
    {
        string path = WritePng(4, 4, canvas =>
        {
            canvas.Clear(SKColors.White);
            using var paint = new SKPaint { Color = SKColors.Black };
            // The two ink pixels meet only at a corner, at (1,1) and (2,2). A single contour means
            // diagonal neighbours count as connected.
            canvas.DrawRect(1, 1, 1, 1, paint);
            canvas.DrawRect(2, 2, 1, 1, paint);
        });
        try
        {
            var result = RasterImport.Load(path, new RasterImportOptions { WidthInches = 4.0 });
            Assert.Single(result.Shape.Contours);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void SvgImport_CircleWithHole()
    {
        const string svg =
            "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"3in\" height=\"3in\" viewBox=\"0 0 3 3\">" +
            "<circle cx=\"1.5\" cy=\"1.5\" r=\"1.25\"/><circle cx=\"1.5\" cy=\"1.5\" r=\"0.5\"/></svg>";

        // The viewBox maps 3 units onto 3 in, so one unit is one inch. The outer circle of radius
        // 1.25 gives the 2.5 in diameter, and the hole of radius 0.5 stays centred.
        var result = SvgImport.Parse(svg);

        Assert.Equal(2, result.Shape.Contours.Length);
        Assert.Equal(ContourRole.Propellant, result.Shape.Contours[0].Role);
        Assert.Equal(ContourRole.Void, result.Shape.Contours[1].Role);
        Assert.Equal(2.5, result.SuggestedDiameter, 0.01);
        Assert.Equal(0.5, result.Shape.Contours[1].Points.Max(p => Math.Sqrt(p.X * p.X + p.Y * p.Y)), 0.01);
    }

    [Fact]
    public void DxfExport_ReadsBackThroughDxfImport()
    {
        // A 2 × 2 square centred on the origin, with an area of 4. Its corners lie √2 from the
        // centre, so the suggested diameter is 2√2.
        var outer = new[] { new ShapePoint(-1, -1), new ShapePoint(1, -1), new ShapePoint(1, 1), new ShapePoint(-1, 1) };
        // Above the centre: the shape's y points down.
        var slot = new[] { new ShapePoint(-0.5, -0.6), new ShapePoint(0.5, -0.6), new ShapePoint(0.5, -0.4), new ShapePoint(-0.5, -0.4) };
        var shape = new CustomGrainShape("square", new[]
        {
            new ShapeContour(ContourRole.Propellant, outer),
            new ShapeContour(ContourRole.Void, slot),
        });
        // Export and import run through in-memory text, so no file is written.
        var text = new StringWriter();
        DxfExport.Write(text, shape);

        var result = DxfImport.Parse(new StringReader(text.ToString()));

        Assert.Equal(2, result.Shape.Contours.Length);
        Assert.Equal(ContourRole.Propellant, result.Shape.Contours[0].Role);
        Assert.Equal(ContourRole.Void, result.Shape.Contours[1].Role);
        Assert.Equal(4.0, Math.Abs(result.Shape.Contours[0].SignedArea()), 1e-9);
        // The slot is 1 wide and 0.2 tall, for an area of 0.2. Its four y values average to −0.5,
        // and this survives the round trip only if export and import flip y the same way.
        Assert.Equal(0.2, Math.Abs(result.Shape.Contours[1].SignedArea()), 1e-9);
        Assert.Equal(-0.5, result.Shape.Contours[1].Points.Average(p => p.Y), 1e-9);
        Assert.Equal(2 * Math.Sqrt(2), result.SuggestedDiameter, 1e-9);
        // A CAD program reads the slot above the centre too.
        Assert.Contains("20\n0.6", text.ToString().ReplaceLineEndings("\n"));
    }

    [Fact]
    public void DxfImport_HoleDrawnUpAndRightLandsWhereTheSvgOfTheSameDrawingPutsIt()
    {
        // The header's $INSUNITS of 1 marks the drawing as inches. The outer circle is at the
        // origin with radius 1.25, and the hole is at (0.5, 0.5) with radius 0.3, up and to the
        // right in DXF's y-up frame.
        const string dxf = "0\nSECTION\n2\nHEADER\n9\n$INSUNITS\n70\n1\n0\nENDSEC\n0\nSECTION\n2\nENTITIES\n" +
            "0\nCIRCLE\n8\n0\n10\n0\n20\n0\n40\n1.25\n0\nCIRCLE\n8\n0\n10\n0.5\n20\n0.5\n40\n0.3\n0\nENDSEC\n0\nEOF\n";
        // The same drawing in SVG, whose y points down: the hole sits up and right of the centre.
        const string svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"3in\" height=\"3in\" viewBox=\"0 0 3 3\">" +
            "<circle cx=\"1.5\" cy=\"1.5\" r=\"1.25\"/><circle cx=\"2\" cy=\"1\" r=\"0.3\"/></svg>";

        ShapeContour fromDxf = DxfImport.Parse(new StringReader(dxf)).Shape.Contours.Single(c => c.Role == ContourRole.Void);
        ShapeContour fromSvg = SvgImport.Parse(svg).Shape.Contours.Single(c => c.Role == ContourRole.Void);

        // Comparing the centroids of the holes shows that both importers end up with the same
        // orientation and origin.
        Assert.Equal(fromSvg.Points.Average(p => p.X), fromDxf.Points.Average(p => p.X), 0.02);
        Assert.Equal(fromSvg.Points.Average(p => p.Y), fromDxf.Points.Average(p => p.Y), 0.02);
    }

    [Fact]
    public void Propellant_PressureRangeRowsApplyInsideTheirRange()
    {
        var p = new Propellant();
        // A pressure of −1 writes the base values that apply outside every row.
        p.SetBallisticA(-1, 0.03);
        p.SetBallisticN(-1, 0.35);
        p.SetCombustionTemp(-1, 3000);
        p.PVPs.Add(new Pvp { PcLow = 100, PcHigh = 500, A = 0.04, N = 0.3, CombustionTemp = 2900 });
        p.PVPs.Add(new Pvp { PcLow = 500, PcHigh = 1500, A = 0.05, N = 0.4, CombustionTemp = 3100 });

        // The base values at -1, below the first row, at and above the last row's top.
        foreach (double pc in new[] { -1.0, 50.0, 1500.0, 2000.0 })
        {
            // The rows are half-open, [PcLow, PcHigh). So 1500 falls outside the last row, and 50
            // falls below the first row.
            Assert.Equal(0.03, p.GetBallisticA(pc));
            Assert.Equal(0.35, p.GetBallisticN(pc));
            Assert.Equal(3000, p.GetCombustionTemp(pc));
        }
        // With no pressure given, the read returns the base value.
        Assert.Equal(0.03, p.GetBallisticA());
        // Each row from its low end, inclusive, to just under its high end.
        Assert.Equal(0.04, p.GetBallisticA(100));
        Assert.Equal(0.3, p.GetBallisticN(499.9));
        Assert.Equal(2900, p.GetCombustionTemp(250));
        Assert.Equal(0.05, p.GetBallisticA(500));
        Assert.Equal(0.4, p.GetBallisticN(1499.9));
        Assert.Equal(3100, p.GetCombustionTemp(1000));

        // Writes land where reads come from: the covering row, else the base.
        p.SetBallisticA(750, 0.06);
        // 2000 lies outside every row, so this write changes the base, while the 750 write lands
        // in the second row and leaves the first row's A alone.
        p.SetBallisticA(2000, 0.02);
        Assert.Equal(0.06, p.PVPs[1].A);
        Assert.Equal(0.02, p.GetBallisticA(-1));
        Assert.Equal(0.04, p.PVPs[0].A);
    }

    private static string WritePng(int width, int height, Action<SKCanvas> draw)
    {
        // The "N" GUID format is 32 hex digits with no hyphens, which keeps the temp names unique
        // across parallel runs.
        string path = Path.Combine(Path.GetTempPath(), "peltetix-raster-" + Guid.NewGuid().ToString("N") + ".png");
        using (var bitmap = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Premul))
        {
            // The canvas scope closes before encoding, so the drawing is finished on the bitmap
            // before it is written.
            using (var canvas = new SKCanvas(bitmap)) draw(canvas);
            using var stream = File.Create(path);
            bitmap.Encode(stream, SKEncodedImageFormat.Png, 100);
        }
        return path;
    }
}
