using System;
using System.Collections.Generic;
using System.Threading;
using PelteTix.Core.Render3D;
using PelteTix.Core.Voxel;
using SkiaSharp;

namespace PelteTix.Core;

// The erosion pre-pass, the cross-section raster it and the views are built on, the axial
// profiles the motor view draws, and the shape check of the custom-shape editor.
public sealed partial class Grain
{
    private const byte ClassInert = 0;
    private const byte ClassPropellant = 1;
    private const byte ClassVoid = 2;

    /// <summary>Squared-distance sentinel for a pixel no void reaches (as the voxel transform uses).</summary>
    private const double Unreached = 1e20;

    /// <summary>Pixels across the raster the shape check works on.</summary>
    private const int AnalysisPixels = 400;

    /// <summary>Share of the propellant still left when the flame first reaches the case wall
    /// above which the shape check warns of slivers.</summary>
    private const double SliverWarningFraction = 0.05;

    /// <summary>
    /// Everything an erosion result depends on. Grains with equal signatures erode identically,
    /// so the pre-pass solves one and the others adopt its result.
    /// </summary>
    public readonly record struct ErosionSignature(int GrainType, int EndsInhibited, double Length, double Diameter,
        double CoreDiameter, double CoreDiameterAft, double CoreLength, double CoreTipDiameter, double Offset,
        double StarMinorWidth, double StarMajorWidth, short StarPoints, double FinLength, double FinAxialLength,
        double FinWidthFwd, double FinWidthAft, long ShapeHash, long ProfileHash, long BudgetBytes);

    /// <summary>A cut along the grain's axis: samples across it and the depth at which each burns away.</summary>
    public sealed class AxialSliceProfile
    {
        public AxialSliceProfile(double[] radius, double[] burnOut, double spacing)
        {
            Radius = radius;
            BurnOut = burnOut;
            Spacing = spacing;
        }

        /// <summary>Sample positions across the diameter, inches from the axis, ascending.</summary>
        public double[] Radius { get; }
        /// <summary>Burn depth at which each sample burns away: 0 for void or outside the grain,
        /// infinity where the flame never reaches.</summary>
        public double[] BurnOut { get; }
        /// <summary>Distance between samples, inches.</summary>
        public double Spacing { get; }
    }

    /// <summary>True for a grain whose surfaces come from an erosion, with its signature.</summary>
    public bool TryGetErosionSignature(out ErosionSignature signature)
    {
        signature = default;
        if (!NeedsErosion) return false;
        signature = new ErosionSignature(miGrainType, EndsInhibited, mdblLength, mdblDiameter,
            mdblCoreDiameter, mdblCoreDiameterAft, mdblCoreLength, mdblCoreTipDiameter, mdblOffset,
            mdblStarMinorWidth, mdblStarMajorWidth, miStarPoints, mdblFinLength, mdblFinAxialLength,
            mdblFinWidthFwd, mdblFinWidthAft,
            moCustomShape == null ? 0 : moCustomShape.ContentHash(),
            moRevolvedProfile == null ? 0 : moRevolvedProfile.ContentHash(),
            miGrainType == Constants.GRAIN_TAPERED_FINOCYL ? TaperedFinocylRaster.SimulationBudgetBytes : 0);
        return true;
    }

    /// <summary>
    /// The erosion pre-pass: builds the simulation-fidelity burn tables this grain's surfaces come
    /// from. Closed-form grains have nothing to do.
    /// </summary>
    public void DoGrainErosion(IProgress<ProgressReport> progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (NeedsErosion)
        {
            if (moSection != null)
            {
                if (moSection.Tables == null) moSection.Tables = SectionTables.Build(this, SectionRasterPixels, progress, ct);
            }
            else
            {
                EnsureVolumeEroded(progress, ct);
            }
        }
        progress?.Report(new ProgressReport("Eroding the grain", 100));
    }

    /// <summary>Takes over the erosion result of a grain with the same signature.</summary>
    public void AdoptErosionFrom(Grain other)
    {
        if (other == null || !BuildModel() || !other.BuildModel()) return;
        if (moSection != null)
        {
            if (other.moSection != null && other.moSection.Kind == moSection.Kind) moSection.Tables = other.moSection.Tables;
        }
        else if (other.mbVolumeEroded)
        {
            moMeridional = other.moMeridional;
            moVoxel = other.moVoxel;
            mbVolumeEroded = true;
        }
    }

    /// <summary>Cells in this grain's simulation erosion; 0 for a closed-form grain.</summary>
    public long ErosionPixelEstimate
    {
        get
        {
            if (!NeedsErosion) return 0;
            if (moSection != null) return (long)SectionRasterPixels * SectionRasterPixels;
            if (miGrainType == Constants.GRAIN_TAPERED_FINOCYL) return NewVoxelRaster(VoxelFidelity.Simulation).Lattice.Count;
            MeridionalRaster raster = NewMeridionalRaster(MeridionalFidelity.Simulation);
            return (long)raster.Width * raster.Rows;
        }
    }

    private bool NeedsErosion => BuildModel() && (moSection == null || moSection.Kind == SectionKind.Raster);

    /// <summary>
    /// Draws the cross-section into <paramref name="bitmap"/>, the diameter across its shorter side:
    /// black propellant, white void, grey outside the grain - the raster the eroder takes. Grains
    /// whose section varies along the length show their aft face.
    /// </summary>
    public void ToBitmap(SKBitmap bitmap)
    {
        if (bitmap == null) throw new ArgumentNullException(nameof(bitmap));
        SectionRaster raster = RasterSection(bitmap.Width, bitmap.Height, false, false, default);
        bitmap.Pixels = Colours(raster.Class);
    }

    /// <summary>
    /// The burn of a tablet's cross-section frame by frame: a <paramref name="pixels"/>-square
    /// raster eroded from its core and its burning wall alike.
    /// </summary>
    public ErosionResult GenerateTabletPreviewFrames(int pixels)
    {
        SectionRaster raster = RasterSection(pixels, pixels, true, false, default);
        using var bitmap = new SKBitmap(pixels, pixels, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        bitmap.Pixels = Colours(raster.Class);
        return new BurnEroder().RunErosion(bitmap, null, default, true);
    }

    /// <summary>
    /// The cross-section's horizontal centreline, <paramref name="pixels"/> samples across the
    /// diameter, with each sample's burn-out depth. Null for a grain whose section varies along
    /// its length (see GetMeridionalSection and GetVoxelSection).
    /// </summary>
    public AxialSliceProfile GetAxialSliceProfile(int pixels)
    {
        if (!BuildModel() || !GrainCrossSection.IsExtruded(miGrainType) || pixels < 1) return null;
        SectionRaster raster = RasterSection(pixels, pixels, BurnSurface.WallBurns(miGrainType), true, default);
        // The row just above the axis.
        int row = Math.Max(0, pixels / 2 - 1);
        var radius = new double[pixels];
        var burnOut = new double[pixels];
        for (int i = 0; i < pixels; i++)
        {
            int cell = row * pixels + i;
            radius[i] = (i + 0.5 - pixels / 2.0) * raster.Pixel;
            burnOut[i] = raster.Class[cell] == ClassPropellant ? raster.BurnOut(cell) : 0;
        }
        return new AxialSliceProfile(radius, burnOut, raster.Pixel);
    }

    /// <summary>
    /// A type 10 or 13 grain cut through its axis, one profile per section station from the head
    /// end aft, each across the full diameter; null for other types.
    /// </summary>
    public AxialSliceProfile[] GetMeridionalSection()
    {
        if ((miGrainType != Constants.GRAIN_CORED_END_BURNER && miGrainType != Constants.GRAIN_REVOLVED) || !BuildModel()) return null;
        MeridionalRaster raster = MeridionalModel();
        double[][] depths = raster.SectionBurnDepths();
        int rows = raster.Rows;
        var parts = new AxialSliceProfile[depths.Length];
        for (int s = 0; s < depths.Length; s++)
        {
            // Row 0 is the outer wall: the lower half runs from -wall up to the axis, the upper
            // half mirrors it from the axis out to +wall.
            var radius = new double[2 * rows];
            var burnOut = new double[2 * rows];
            for (int y = 0; y < rows; y++)
            {
                radius[y] = -raster.RowRadius(y);
                burnOut[y] = depths[s][y];
                radius[2 * rows - 1 - y] = raster.RowRadius(y);
                burnOut[2 * rows - 1 - y] = depths[s][y];
            }
            parts[s] = new AxialSliceProfile(radius, burnOut, 1.0 / raster.PixelsPerInch);
        }
        return parts;
    }

    /// <summary>
    /// A type 12 grain cut through its axis on a coarse voxel lattice, one profile per lattice
    /// plane from the head end aft; null for other types.
    /// </summary>
    public AxialSliceProfile[] GetVoxelSection()
    {
        if (miGrainType != Constants.GRAIN_TAPERED_FINOCYL || !BuildModel()) return null;
        var shape = new TaperedFinocylShape(mdblLength, mdblDiameter, mdblCoreDiameter, mdblCoreDiameterAft, mdblCoreLength,
            mdblFinAxialLength, mdblFinWidthFwd, mdblFinWidthAft, mdblOffset, miStarPoints, EndsInhibited);
        VoxelLattice lattice = VoxelLattice.ForGrain(shape.Diameter, shape.Length, VoxelGrainMesher.DraftBudgetBytes, VoxelGrainMesher.AxialRatio);
        float[] field = VoxelDistanceTransform.CreateField(lattice);
        int nx = lattice.Nx;
        long stride = lattice.PlaneStride;
        int row = lattice.Ny / 2;
        var plane = new byte[stride];
        var rowClass = new byte[lattice.Nz][];
        for (int k = 0; k < lattice.Nz; k++)
        {
            shape.ClassifyPlane(lattice, k, plane);
            long basis = k * stride;
            for (long p = 0; p < stride; p++)
                if (plane[p] == (byte)VoxelClass.Burnt) field[basis + p] = 0f;
            rowClass[k] = new byte[nx];
            Array.Copy(plane, (long)row * nx, rowClass[k], 0, nx);
        }
        VoxelDistanceTransform.Transform(field, lattice);

        // Distances past the lattice diagonal belong to cells no void reaches.
        double unreachable = Math.Sqrt(Math.Pow(lattice.Nx * lattice.Hx, 2) + Math.Pow(lattice.Ny * lattice.Hy, 2) + Math.Pow(lattice.Nz * lattice.Hz, 2));
        var parts = new List<AxialSliceProfile>();
        for (int k = 0; k < lattice.Nz; k++)
        {
            double z = lattice.ZAt(k);
            if (z < 0 || z > mdblLength) continue;
            var radius = new double[nx];
            var burnOut = new double[nx];
            long basis = k * stride + (long)row * nx;
            for (int i = 0; i < nx; i++)
            {
                radius[i] = lattice.XAt(i);
                if (rowClass[k][i] != (byte)VoxelClass.Propellant) continue;
                double d = Math.Sqrt(field[basis + i]);
                burnOut[i] = d < unreachable ? d : double.PositiveInfinity;
            }
            parts.Add(new AxialSliceProfile(radius, burnOut, lattice.Hx));
        }
        return parts.ToArray();
    }

    /// <summary>
    /// Checks a cross-section for what makes a poor grain: no port at all, propellant not joined
    /// to the case wall, and a large share of it left as slivers when the flame first reaches
    /// the wall. Types without a constant cross-section get no findings.
    /// </summary>
    public List<ShapeDiagnostic> AnalyseShape(CancellationToken ct)
    {
        var found = new List<ShapeDiagnostic>();
        if (!BuildModel() || !GrainCrossSection.IsExtruded(miGrainType)) return found;
        bool wallBurns = BurnSurface.WallBurns(miGrainType);
        SectionRaster raster = RasterSection(AnalysisPixels, AnalysisPixels, wallBurns, true, ct);
        ct.ThrowIfCancellationRequested();
        int n = AnalysisPixels, count = n * n;
        byte[] cls = raster.Class;

        int voids = 0, propellant = 0;
        for (int i = 0; i < count; i++)
        {
            if (cls[i] == ClassVoid) voids++;
            else if (cls[i] == ClassPropellant) propellant++;
        }
        if (propellant == 0) return found;
        if (voids == 0)
        {
            found.Add(new ShapeDiagnostic { Message = "This cross-section has no port, so the grain burns only on its end faces." });
            return found;
        }
        if (wallBurns) return found;

        // Pieces of propellant (4-connected) that never touch the inert wall region would be loose in the case.
        var piece = new int[count];
        var stack = new Stack<int>();
        int loose = 0, pieces = 0;
        double wallDepth = double.PositiveInfinity;
        for (int start = 0; start < count; start++)
        {
            if (cls[start] != ClassPropellant || piece[start] != 0) continue;
            pieces++;
            bool bonded = false;
            piece[start] = pieces;
            stack.Push(start);
            while (stack.Count > 0)
            {
                int cell = stack.Pop();
                int x = cell % n, y = cell / n;
                for (int k = 0; k < 4; k++)
                {
                    int nx = x + (k == 0 ? -1 : k == 1 ? 1 : 0), ny = y + (k == 2 ? -1 : k == 3 ? 1 : 0);
                    if (nx < 0 || ny < 0 || nx >= n || ny >= n) { bonded = true; continue; }
                    int next = ny * n + nx;
                    if (cls[next] == ClassInert)
                    {
                        bonded = true;
                        wallDepth = Math.Min(wallDepth, raster.BurnOut(cell));
                    }
                    else if (cls[next] == ClassPropellant && piece[next] == 0)
                    {
                        piece[next] = pieces;
                        stack.Push(next);
                    }
                }
            }
            if (!bonded) loose++;
            ct.ThrowIfCancellationRequested();
        }
        if (loose > 0)
        {
            found.Add(new ShapeDiagnostic
            {
                Message = loose == 1
                    ? "One piece of propellant is not joined to the case wall, so nothing holds it in place."
                    : loose + " pieces of propellant are not joined to the case wall, so nothing holds them in place."
            });
        }

        // Slivers: what is still unburnt when the flame first reaches the wall burns out with a
        // falling thrust. A port already open to the wall (a D or slot) runs along it from the start.
        bool portAtWall = false;
        for (int i = 0; i < count && !portAtWall; i++)
        {
            if (cls[i] != ClassVoid) continue;
            int x = i % n, y = i / n;
            portAtWall = (x > 0 && cls[i - 1] == ClassInert) || (x < n - 1 && cls[i + 1] == ClassInert)
                || (y > 0 && cls[i - n] == ClassInert) || (y < n - 1 && cls[i + n] == ClassInert);
        }
        if (!portAtWall && !double.IsInfinity(wallDepth))
        {
            int left = 0;
            for (int i = 0; i < count; i++)
                if (cls[i] == ClassPropellant && raster.BurnOut(i) > wallDepth) left++;
            double share = (double)left / propellant;
            if (share > SliverWarningFraction)
            {
                found.Add(new ShapeDiagnostic
                {
                    Message = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "About {0:0}% of the propellant is still unburnt when the flame first reaches the case wall; it burns out as slivers, with a long thrust tail-off.",
                        share * 100.0)
                });
            }
        }
        return found;
    }

    /// <summary>The cross-section as a raster, with (on request) each propellant pixel's distance to the void.</summary>
    private sealed class SectionRaster
    {
        public byte[] Class;
        public double Pixel;
        public double[] Distance2;

        /// <summary>Depth at which a propellant pixel burns away: its centre's distance to the nearest
        /// void pixel less half a pixel (the boundary runs between them); infinity when none reaches it.</summary>
        public double BurnOut(int cell)
        {
            double d2 = Distance2[cell];
            return d2 >= Unreached / 2 ? double.PositiveInfinity : Math.Sqrt(d2) - Pixel / 2;
        }
    }

    /// <summary>
    /// Rasterizes this grain's cross-section (its aft face when the section varies) onto a
    /// <paramref name="width"/> by <paramref name="height"/> grid centred on the axis, the diameter
    /// across the shorter side, row 0 at the top. With <paramref name="outsideBurns"/> what lies
    /// outside the wall is void rather than inert.
    /// </summary>
    private SectionRaster RasterSection(int width, int height, bool outsideBurns, bool withDistances, CancellationToken ct)
    {
        string error = GeometryError;
        if (error != null) throw new InvalidOperationException(error);
        if (width < 1 || height < 1) throw new ArgumentOutOfRangeException(nameof(width));
        List<ShapeContour> contours = SectionContours(out double radius, out byte insideClass);
        // A burning wall needs void beyond it, so such a grain is drawn two pixels in from the edges.
        int margin = outsideBurns ? 2 : 0;
        double pixel = 2.0 * radius / Math.Max(1, Math.Min(width, height) - 2 * margin);
        byte[] cls = Classify(contours, radius, insideClass, outsideBurns ? ClassVoid : ClassInert, width, height, pixel);
        ct.ThrowIfCancellationRequested();
        var raster = new SectionRaster { Class = cls, Pixel = pixel };
        if (withDistances) raster.Distance2 = SquaredDistanceToVoid(cls, width, height, pixel, ct);
        return raster;
    }

    /// <summary>
    /// The contours of the cross-section, its radius and what fills the disc where no contour
    /// lies: propellant for the built-in shapes, whose wall is the circle itself rather than the
    /// polygon standing in for it; nothing (inert) on a custom shape, whose contours say all
    /// there is; void around the rings of a revolved grain's aft face.
    /// </summary>
    private List<ShapeContour> SectionContours(out double radius, out byte insideClass)
    {
        radius = mdblDiameter / 2.0;
        insideClass = miGrainType == Constants.GRAIN_CUSTOM ? ClassInert : ClassPropellant;
        double far = radius + 1.0;
        switch (miGrainType)
        {
            case Constants.GRAIN_D:
                // The cut-away beyond the flat, as GrainCrossSection's segment leaves it.
                return mdblOffset >= radius ? new List<ShapeContour>()
                    : new List<ShapeContour> { Rectangle(mdblOffset, far, -far, far) };
            case Constants.GRAIN_C:
                // The slot from its floor out through the wall; clipped to the disc this is
                // GrainCrossSection's slotted disc, full-width cut included.
                return !(mdblOffset > 0) || !(mdblCoreDiameter > 0) ? new List<ShapeContour>()
                    : new List<ShapeContour> { Rectangle(radius - mdblOffset, far, -mdblCoreDiameter / 2.0, mdblCoreDiameter / 2.0) };
        }
        if (GrainCrossSection.IsExtruded(miGrainType)) return GrainCrossSection.Build(this);

        if (miGrainType == Constants.GRAIN_TAPERED_FINOCYL)
        {
            // The aft face is a plain finocyl with the aft core and fin-tip radii.
            var shape = new TaperedFinocylShape(mdblLength, mdblDiameter, mdblCoreDiameter, mdblCoreDiameterAft, mdblCoreLength,
                mdblFinAxialLength, mdblFinWidthFwd, mdblFinWidthAft, mdblOffset, miStarPoints, EndsInhibited);
            shape.SectionAt(mdblLength, out double core, out double tip);
            var face = new Grain
            {
                GrainType = Constants.GRAIN_FINOCYL,
                Length = mdblLength,
                Diameter = mdblDiameter,
                CoreDiameter = 2.0 * core,
                FinLength = Math.Max(0, tip - core),
                Offset = mdblOffset,
                StarPoints = miStarPoints,
            };
            return GrainCrossSection.Build(face);
        }

        // Revolved grains: the rings of propellant the outline spans at the aft face.
        insideClass = ClassVoid;
        MeridionalOutline outline = MeridionalOutline.ForGrain(this);
        radius = outline.Radius;
        var spans = new double[outline.Z.Length + 2];
        int spanCount = outline.SpansAt(outline.Length * (1.0 - 1e-6), spans);
        var rings = new List<ShapeContour>();
        for (int s = 0; s < spanCount; s++)
        {
            // A ring out at the wall is drawn past it, so the disc, not the polygon, sets its edge.
            double outer = spans[2 * s + 1] >= radius ? radius + 1.0 : spans[2 * s + 1];
            rings.Add(new ShapeContour(ContourRole.Propellant, ShapeGeometry.Circle(0.0, 0.0, outer)));
            if (spans[2 * s] > 0) rings.Add(new ShapeContour(ContourRole.Void, ShapeGeometry.Circle(0.0, 0.0, spans[2 * s])));
        }
        return rings;
    }

    private static ShapeContour Rectangle(double x0, double x1, double y0, double y1)
    {
        return new ShapeContour(ContourRole.Void, new[] { new ShapePoint(x0, y0), new ShapePoint(x1, y0), new ShapePoint(x1, y1), new ShapePoint(x0, y1) });
    }

    /// <summary>
    /// Classes every pixel: outside the radius <paramref name="outsideClass"/>, inside it
    /// <paramref name="insideClass"/> overpainted by the contours from the largest to the smallest,
    /// so the innermost contour around a point decides it (a rod inside a void inside the grain).
    /// Section y grows down the rows, as pixel y does in the shape editor's design frame.
    /// </summary>
    private static byte[] Classify(List<ShapeContour> contours, double radius, byte insideClass, byte outsideClass,
        int width, int height, double pixel)
    {
        var cls = new byte[width * height];
        var reach = new double[height];        // half-width of the grain on each row, -1 off it
        for (int j = 0; j < height; j++)
        {
            double y = (j + 0.5 - height / 2.0) * pixel;
            reach[j] = y * y <= radius * radius ? Math.Sqrt(radius * radius - y * y) : -1;
            for (int i = 0; i < width; i++)
            {
                double x = (i + 0.5 - width / 2.0) * pixel;
                cls[j * width + i] = Math.Abs(x) <= reach[j] ? insideClass : outsideClass;
            }
        }

        var order = new List<ShapeContour>(contours);
        order.RemoveAll(c => c == null || c.Points.Length < 3);
        order.Sort((a, b) => Math.Abs(b.SignedArea()).CompareTo(Math.Abs(a.SignedArea())));
        var crossings = new List<double>();
        foreach (ShapeContour contour in order)
        {
            byte role = contour.Role == ContourRole.Void ? ClassVoid : ClassPropellant;
            ShapePoint[] pts = contour.Points;
            for (int j = 0; j < height; j++)
            {
                if (reach[j] < 0) continue;
                double y = (j + 0.5 - height / 2.0) * pixel;
                crossings.Clear();
                for (int k = 0, m = pts.Length - 1; k < pts.Length; m = k++)
                {
                    ShapePoint a = pts[m], b = pts[k];
                    if ((a.Y > y) != (b.Y > y))
                        crossings.Add(a.X + (y - a.Y) * (b.X - a.X) / (b.Y - a.Y));
                }
                crossings.Sort();
                // Even-odd: pixel centres from each entering crossing up to the next one.
                for (int k = 0; k + 1 < crossings.Count; k += 2)
                {
                    double x0 = Math.Max(crossings[k], -reach[j]), x1 = Math.Min(crossings[k + 1], reach[j]);
                    int i0 = Math.Max(0, (int)Math.Ceiling(x0 / pixel + width / 2.0 - 0.5));
                    int i1 = Math.Min(width - 1, (int)Math.Floor(x1 / pixel + width / 2.0 - 0.5));
                    for (int i = i0; i <= i1; i++) cls[j * width + i] = role;
                }
            }
        }
        return cls;
    }

    /// <summary>Squared distance from every pixel centre to the nearest void pixel centre, in in²:
    /// the separable transform along the rows, then the columns.</summary>
    private static double[] SquaredDistanceToVoid(byte[] cls, int width, int height, double pixel, CancellationToken ct)
    {
        var field = new double[width * height];
        var scratch = new BurnEroder.TransformScratch(Math.Max(width, height));
        double[] f = scratch.F, d = scratch.D;
        double pixelSq = pixel * pixel;
        for (int j = 0; j < height; j++)
        {
            int row = j * width;
            for (int i = 0; i < width; i++) f[i] = cls[row + i] == ClassVoid ? 0 : Unreached;
            BurnEroder.DistanceTransform1D(scratch, width, pixelSq);
            for (int i = 0; i < width; i++) field[row + i] = d[i];
        }
        ct.ThrowIfCancellationRequested();
        for (int i = 0; i < width; i++)
        {
            for (int j = 0; j < height; j++) f[j] = field[j * width + i];
            BurnEroder.DistanceTransform1D(scratch, height, pixelSq);
            for (int j = 0; j < height; j++) field[j * width + i] = d[j];
        }
        return field;
    }

    /// <summary>The aft face's void area, for a type 12 grain before its erosion has run.</summary>
    private double AftFaceVoidArea()
    {
        SectionRaster raster = RasterSection(400, 400, false, false, default);
        int voids = 0;
        foreach (byte c in raster.Class) if (c == ClassVoid) voids++;
        return voids * raster.Pixel * raster.Pixel;
    }

    private static SKColor[] Colours(byte[] cls)
    {
        var colours = new SKColor[cls.Length];
        for (int i = 0; i < cls.Length; i++)
        {
            colours[i] = cls[i] == ClassPropellant ? SKColors.Black
                : cls[i] == ClassVoid ? SKColors.White : new SKColor(0x80, 0x80, 0x80);
        }
        return colours;
    }

    /// <summary>
    /// A constant cross-section's burn-back by raster erosion: every propellant pixel burns away at
    /// its distance from the initial void, so the area burnt by each depth step gives the face area,
    /// and its rate of growth the burning perimeter.
    /// </summary>
    private sealed class SectionTables
    {
        /// <summary>Depth steps either side of a step that its perimeter is averaged over.</summary>
        private const int PerimeterWindow = 3;

        private double mPixel;
        private double[] mBurned;       // area burnt away by depth s * mPixel
        private double[] mPerimeter;    // burning perimeter at depth s * mPixel
        private double mFace0;

        /// <summary>Depth at which the last reachable propellant burns; infinite with no void at all.</summary>
        public double Web { get; private set; }

        public static SectionTables Build(Grain grain, int pixels, IProgress<ProgressReport> progress, CancellationToken ct)
        {
            progress?.Report(new ProgressReport("Eroding the grain", 0));
            SectionRaster raster = grain.RasterSection(pixels, pixels, false, true, ct);
            progress?.Report(new ProgressReport("Eroding the grain", 70));
            double cellArea = raster.Pixel * raster.Pixel;
            var histogram = new List<double>();
            double face0 = 0;
            bool anyVoid = false;
            for (int cell = 0; cell < raster.Class.Length; cell++)
            {
                if (raster.Class[cell] == ClassVoid) anyVoid = true;
                if (raster.Class[cell] != ClassPropellant) continue;
                face0 += cellArea;
                double depth = raster.BurnOut(cell);
                if (double.IsInfinity(depth)) continue;
                // Step s holds the pixels burning away between depths (s-1) and s.
                int step = Math.Max(1, (int)Math.Ceiling(depth / raster.Pixel));
                while (histogram.Count <= step) histogram.Add(0);
                histogram[step] += cellArea;
            }
            ct.ThrowIfCancellationRequested();

            var tables = new SectionTables { mPixel = raster.Pixel, mFace0 = face0 };
            int last = Math.Max(0, histogram.Count - 1);
            tables.mBurned = new double[last + 1];
            double burned = 0;
            for (int s = 0; s <= last; s++)
            {
                burned += s < histogram.Count ? histogram[s] : 0;
                tables.mBurned[s] = burned;
            }
            tables.mPerimeter = new double[last + 1];
            for (int s = 0; s <= last && last > 0; s++)
            {
                // The slope of the burnt area over the steps around s. The first step is left out:
                // where the pixel boundary sits against the true one offsets the area, not its slope.
                int lo = last > 2 ? Math.Max(1, s - PerimeterWindow) : 0;
                int hi = Math.Min(last, lo + 2 * PerimeterWindow);
                lo = Math.Max(0, Math.Min(lo, hi - 1));
                tables.mPerimeter[s] = (tables.mBurned[hi] - tables.mBurned[lo]) / ((hi - lo) * raster.Pixel);
            }
            tables.Web = anyVoid ? last * raster.Pixel : double.PositiveInfinity;
            progress?.Report(new ProgressReport("Eroding the grain", 100));
            return tables;
        }

        public double Perimeter(double depth) => depth >= Web ? 0 : Interpolate(mPerimeter, depth);

        public double Face(double depth) => mFace0 - Interpolate(mBurned, Math.Min(depth, Web));

        private double Interpolate(double[] series, double depth)
        {
            double position = Math.Max(0, depth) / mPixel;
            int s = (int)Math.Floor(position);
            if (s >= series.Length - 1) return series[series.Length - 1];
            return series[s] + (series[s + 1] - series[s]) * (position - s);
        }
    }
}
