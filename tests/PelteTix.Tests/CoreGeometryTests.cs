using PelteTix.Core;
using SkiaSharp;
using Xunit;

namespace PelteTix.Tests;

public class CoreGeometryTests
{
    private const int Grey = unchecked((int)0xFF808080);
    private const int White = unchecked((int)0xFFFFFFFF);
    private const int Black = unchecked((int)0xFF000000);

    [Fact]
    public void AHoleThroughAPolygonsFlatSideIsRefusedAndOneTowardsItsCornerIsNot()
    {
        // A hexagon 3 across its corners has its flats 1.299 from the centre, square to 30°, 90°...
        var design = new GrainShapeDesign { OuterDiameter = 3, OuterKind = ShapeOuterKind.Polygon, OuterSides = 6 };
        design.Features.Add(new ShapeFeature { Kind = ShapeFeatureKind.Holes, Count = 6, Width = 0.4, InnerRadius = 1.2, RotationDegrees = 30 });
        Assert.Contains("outer wall", design.Validate());
        design.Features[0].RotationDegrees = 0;
        Assert.Null(design.Validate());
    }

    [Fact]
    public void AHalfTurnSectorCountsEveryCellOnceWhenPutBack()
    {
        // Cell centres on a 5 x 5 grid about the axis: the row on the x axis lies on both flats of the half turn.
        var lattice = new PelteTix.Core.Voxel.VoxelLattice(5, 5, 1, 1, 1, 1, -2, -2, 0);
        var sector = PelteTix.Core.Voxel.VoxelSector.Of(2);
        Assert.Equal(25, sector.CellWeights(lattice).Sum() * sector.Multiplier, 9);
    }

    [Fact]
    public void MeridionalOutlineRoundTripsThroughItsText()
    {
        var outline = MeridionalOutline.For(4.0, 2.0, 0.8, 3.0, 0.4);

        var back = MeridionalOutline.ParseProfile(outline.FormatPoints());

        Assert.Equal(outline.Z, back.Z);
        Assert.Equal(outline.R, back.R);
        Assert.Equal(outline.ContentHash(), back.ContentHash());
        Assert.False(back.IsParametric);
    }

    [Fact]
    public void ProfileTextThatIsNotPairsOfNumbersIsRejected()
    {
        Assert.Throws<FormatException>(() => MeridionalOutline.ParseProfile("0,0 4,0 4,1,2 0,1"));
        Assert.Throws<FormatException>(() => MeridionalOutline.ParseProfile("0,0 4,x 4,1 0,1"));
    }

    [Fact]
    public void VolumeIsTheCylinderLessItsCore()
    {
        // 4 long, radius 1, a core 3 deep narrowing from radius 0.4 at the aft face to 0.2:
        // 4π less the frustum π/3 · 3 · (0.16 + 0.08 + 0.04).
        var tapered = MeridionalOutline.For(4.0, 2.0, 0.8, 3.0, 0.4);
        Assert.Equal(Math.PI * (4.0 - 0.28), tapered.Volume(), 9);
        Assert.Equal(1.0, tapered.ZTip, 12);

        // A tube, radius 1 over a bore of 0.5, drawn clockwise and away from z = 0: the drawing's
        // direction and position change nothing.
        var drawn = MeridionalOutline.FromProfile(new[] { 3.0, 3.0, 7.0, 7.0 }, new[] { 0.5, 1.0, 1.0, 0.5 });
        Assert.Equal(4.0, drawn.Length, 12);
        Assert.Equal(0.5, drawn.MinRadius, 12);
        Assert.Equal(Math.PI * (1.0 - 0.25) * 4.0, drawn.Volume(), 9);
        Assert.Equal(0.0, drawn.Z.Min(), 12);
    }

    [Fact]
    public void TubeSectionBurnsOutInItsWeb()
    {
        // A tube section: port of radius 10 px inside propellant out to 28 px, on an inert field.
        using var section = Disc(64, 28, 10);

        var result = new BurnEroder().RunErosion(section, null, default, true);

        // One frame per pixel of web, 18, give or take the pixel grid.
        Assert.InRange(result.Frames.Count, 17, 19);
        Assert.Contains(Black, Pixels(result.Frames[^2]));
        int[] last = Pixels(result.Frames[^1]);
        Assert.DoesNotContain(Black, last);
        Assert.Equal(Pixels(section).Count(c => c == Grey), last.Count(c => c == Grey));
    }

    [Fact]
    public void SectionWithNoPortGivesNoFrames()
    {
        using var solid = Disc(32, 12, 0);

        Assert.Empty(new BurnEroder().RunErosion(solid, null, default, true).Frames);
    }

    [Fact]
    public void RevolvedTubeBurnsRadiallyAtItsGeometricArea()
    {
        // A tube 2 long, radius 0.5 over a 0.25 bore, both ends inhibited: the web is 0.25, and at
        // depth d the port wall is 2π (0.25 + d) · 2.
        var raster = new MeridionalRaster(2.0, 1.0, 0.5, 2.0, 0.5, 2, MeridionalFidelity.Preview);
        double pixel = 1.0 / raster.PixelsPerInch;

        Assert.Equal(0.25, raster.WebThickness, 1.5 * pixel);
        Assert.Equal(Math.PI * (0.25 - 0.0625) * 2.0, raster.InitialPropellantVolume, 0.02);
        Assert.Equal(2.0 * Math.PI * 0.25 * 2.0, raster.SurfaceAreaAt(0.0), 0.1);
        Assert.Equal(2.0 * Math.PI * 0.35 * 2.0, raster.SurfaceAreaAt(0.1), 0.1);
        Assert.Equal(0.0, raster.SurfaceAreaAt(0.3));
    }

    /// <summary>A square section: propellant out to <paramref name="outer"/> px from the centre, a
    /// port inside <paramref name="port"/> px, inert beyond.</summary>
    private static SKBitmap Disc(int size, double outer, double port)
    {
        var argb = new int[size * size];
        double c = size / 2.0;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                double dx = x + 0.5 - c, dy = y + 0.5 - c;
                double r = Math.Sqrt(dx * dx + dy * dy);
                argb[y * size + x] = r < port ? White : (r <= outer ? Black : Grey);
            }
        return BurnEroder.BitmapFromArgb(argb, size, size);
    }

    private static int[] Pixels(SKBitmap bitmap) => bitmap.Pixels.Select(p => unchecked((int)(uint)p)).ToArray();
}
