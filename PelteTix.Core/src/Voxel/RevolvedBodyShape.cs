namespace PelteTix.Core.Voxel;

/// <summary>
/// The propellant of a body of revolution, described by its meridional outline. The body is
/// the same under any rotation about the axis, so <see cref="SymmetryOrder"/> is fixed.
/// </summary>
public sealed class RevolvedBodyShape : IVoxelShape, IVoxelSurface
{
    private readonly MeridionalOutline mOutline;
    private readonly double mHeadZ;
    private readonly int mEndsInhibited;
    private readonly VoxelFeature mFeature;

    // The segments of the outline, leaving out those that lie on the axis.
    private readonly double[] mAz, mAr, mBz, mBr;

    private VoxelLattice mRadiusLattice;
    private double[] mRadius;

    /// <summary>The reach field: for each meridional cell, whether it is void reached by the
    /// flood or lies next to such a cell in the axial or radial direction.</summary>
    private byte[] mReach;
    /// <summary>
    /// This field is public but not used by the shown code; SymmetryOrder returns 24.
    /// </summary>
    public const int Fold = 12;

    // Axial samples used to measure the narrowest web of a drawn outline.
    private const int WebSamples = 400;

    private readonly object mGate = new object();

    public RevolvedBodyShape(MeridionalOutline outline, double headZ, int endsInhibited)
    {
        if (outline is null)
        {
            throw new ArgumentNullException(nameof(outline));
        }
        mOutline = outline;
        mHeadZ = headZ;
        mEndsInhibited = endsInhibited;

        int n = outline.Z.Length;
        double[] az = new double[n], ar = new double[n], bz = new double[n], br = new double[n];
        int m = 0;
        for (int k = 0; k < n; k++)
        {
            int k2 = k + 1 == n ? 0 : k + 1;
            // Segments whose ends both have r <= 0 lie on the axis and are left out of the
            // distance field.
            bool outerSide = outline.R[k] <= 0d && outline.R[k2] <= 0d;
            if (outerSide)
            {
                continue;
            }
            az[m] = outline.Z[k];
            ar[m] = outline.R[k];
            bz[m] = outline.Z[k2];
            br[m] = outline.R[k2];
            m++;
        }
        mAz = new double[m];
        mAr = new double[m];
        mBz = new double[m];
        mBr = new double[m];
        Array.Copy(az, mAz, m);
        Array.Copy(ar, mAr, m);
        Array.Copy(bz, mBz, m);
        Array.Copy(br, mBr, m);

        mFeature = MeasureNarrowestWeb();
    }

    public MeridionalOutline Outline => mOutline;

    public double Diameter => mOutline.Radius * 2d;
    public double Length => mOutline.Length;

    public bool HeadFaceBurns => mEndsInhibited == 0;
    public bool AftFaceBurns => mEndsInhibited < 2;
    public int SymmetryOrder => 24;

    /// <summary>
    /// The narrowest propellant the solid contains. For a parametric outline it is the wall
    /// left between the core and the outer radius, or the tip depth if smaller; for a drawn
    /// one each sample measures the radial width of every span at that station.
    /// </summary>
    private VoxelFeature MeasureNarrowestWeb()
    {
        double best = mOutline.Radius;
        if (!mOutline.IsParametric)
        {
            // Sized for every node's crossing plus two; the index arithmetic assumes SpansAt
            // writes pairs (inner, outer) and returns the pair count.
            double[] spans = new double[mOutline.Z.Length + 2];
            for (int s = 0; s <= WebSamples; s++)
            {
                double z = mOutline.Length * s / (double)WebSamples;
                // The ends are nudged inward so no sample lands exactly on an end face.
                if (z <= 0d)
                {
                    z = mOutline.Length * 1e-9;
                }
                if (z >= mOutline.Length)
                {
                    z = mOutline.Length * 0.999999999;
                }
                int n = mOutline.SpansAt(z, spans);
                for (int k = 0; k < n; k++)
                {
                    double w = spans[2 * k + 1] - spans[2 * k];
                    // Spans of zero or negative width are ignored; if none is narrower, the outer
                    // radius stays the result.
                    if (w > 0d && w < best)
                    {
                        best = w;
                    }
                }
            }
            return new VoxelFeature(best, "Web thickness");
        }

        if (mOutline.HasCore)
        {
            // The wider core end sets the thinnest wall.
            double rad = Math.Max(mOutline.CoreRadiusMouth, mOutline.CoreRadiusTip);
            double web = mOutline.Radius - rad;
            if (web < best)
            {
                best = web;
            }
            if (mOutline.ZTip > 0d && mOutline.ZTip < best)
            {
                best = mOutline.ZTip;
            }
        }
        return new VoxelFeature(best, "Web thickness");
    }

    public VoxelFeature MinimumFeature => mFeature;

    private double[] EnsureRadii(VoxelLattice g)
    {
        lock (mGate)
        {
            if (ReferenceEquals(mRadiusLattice, g))
            {
                return mRadius;
            }
            int nx = g.Nx, ny = g.Ny;
            double[] r = new double[nx * ny];
            for (int j = 0; j < ny; j++)
            {
                double y = g.YAt(j);
                int row = j * nx;
                for (int i = 0; i < nx; i++)
                {
                    double x = g.XAt(i);
                    r[row + i] = Math.Sqrt(x * x + y * y);
                }
            }
            mRadius = r;
            mRadiusLattice = g;
            return r;
        }
    }

    public void ClassifyPlane(VoxelLattice g, int k, byte[] plane)
    {
        if (g is null)
        {
            throw new ArgumentNullException(nameof(g));
        }
        if (plane is null)
        {
            throw new ArgumentNullException(nameof(plane));
        }
        double[] radius = EnsureRadii(g);
        double z = g.ZAt(k) - mHeadZ;
        int pw = (int)g.PlaneStride;

        // Same end-face rule as the extruded shape: 2 for a burning face, 0 otherwise.
        if (z < 0d || z >= mOutline.Length)
        {
            byte c = (z < 0d ? HeadFaceBurns : AftFaceBurns) ? (byte)2 : (byte)0;
            for (int i = 0; i < pw; i++)
            {
                plane[i] = c;
            }
            return;
        }

        if (!mOutline.IsParametric)
        {
            ClassifyDrawnPlane(radius, z, pw, plane);
            return;
        }

        double core = mOutline.CoreRadiusAt(z);
        bool hasCore = core > 0d;
        double rmax = mOutline.Radius;
        for (int i = 0; i < pw; i++)
        {
            double r = radius[i];
            byte c;
            if (r > rmax)
            {
                c = 0;
            }
            else if (hasCore && r <= core)
            {
                c = 2;
            }
            else
            {
                c = 1;
            }
            plane[i] = c;
        }
    }

    private void ClassifyDrawnPlane(double[] radius, double z, int n, byte[] plane)
    {
        // One set of spans for the whole plane: a cell inside a span is propellant, a cell
        // beyond the outermost span is void, and any other cell takes its value from the
        // reach field.
        double[] scratch = new double[mOutline.Z.Length + 2];
        double zc = z;
        if (zc >= mOutline.Length)
        {
            // This guard is unreachable from ClassifyPlane, which already returns for z at or
            // beyond Length.
            zc = mOutline.Length * 0.999999999999;
        }
        int spans = mOutline.SpansAt(zc, scratch);
        // The outer radius of the last span bounds the solid at this station; with no spans every
        // cell is void.
        double rmax = spans > 0 ? scratch[spans * 2 - 1] : 0d;

        byte[] reach = EnsureReach();
        int row = ReachRow(z);

        for (int i = 0; i < n; i++)
        {
            double r = radius[i];
            if (r > rmax)
            {
                plane[i] = 0;
                continue;
            }
            bool inSpan = false;
            for (int k = 0; k < spans; k++)
            {
                double w0 = scratch[2 * k], w1 = scratch[2 * k + 1];
                if (r > w1)
                {
                    continue;
                }
                // A span with w0 <= 0 starts at the axis. An r exactly equal to w0 belongs to
                // neither span and falls to the reach field.
                if (w0 <= 0d || r > w0)
                {
                    inSpan = true;
                }
                break;
            }
            if (inSpan)
            {
                plane[i] = 1;
                continue;
            }
            plane[i] = reach[row * ReachRadialCells + ReachCol(r)];
        }
    }

    /// <summary>The reach field, computed once per outline: propellant cells are marked on a
    /// meridional grid, the void is flooded from the axis and the burning end faces, and every
    /// cell that is flooded or borders a flooded cell is recorded as reached.</summary>
    private byte[] EnsureReach()
    {
        lock (mGate)
        {
            // Computed once per shape, unlike the radius cache, because it depends only on the
            // outline.
            if (mReach is not null)
            {
                return mReach;
            }
            int nz = ReachAxialCells, nr = ReachRadialCells;
            byte[] cls = new byte[nz * nr];
            double[] spans = new double[mOutline.Z.Length + 2];
            double[] outer = new double[nz];
            for (int ix = 0; ix < nz; ix++)
            {
                // Cells are sampled at their centres: 600 axial by 300 radial across the outline
                // length and radius.
                double z = mOutline.Length * (ix + 0.5) / nz;
                int n = mOutline.SpansAt(z, spans);
                outer[ix] = n > 0 ? spans[n * 2 - 1] : 0d;
                for (int k = 0; k < n; k++)
                {
                    double w0 = spans[2 * k], w1 = spans[2 * k + 1];
                    for (int ir = 0; ir < nr; ir++)
                    {
                        double r = mOutline.Radius * (ir + 0.5) / nr;
                        if (r > w1)
                        {
                            continue;
                        }
                        if (w0 <= 0d || r > w0)
                        {
                            cls[ix * nr + ir] = 1;
                        }
                    }
                }
            }
            FloodVoid(cls, nz, nr, outer);

            // A cell is reached if it was flooded or has a flooded neighbour in the axial or
            // radial direction.
            byte[] closed = new byte[cls.Length];
            for (int ix = 0; ix < nz; ix++)
            {
                for (int ir = 0; ir < nr; ir++)
                {
                    // The one-cell dilation marks both a void cell and the propellant cells next
                    // to it as 2.
                    bool reachable = cls[ix * nr + ir] == 2
                        || (ix > 0 && cls[(ix - 1) * nr + ir] == 2)
                        || (ix + 1 < nz && cls[(ix + 1) * nr + ir] == 2)
                        || (ir > 0 && cls[ix * nr + ir - 1] == 2)
                        || (ir + 1 < nr && cls[ix * nr + ir + 1] == 2);
                    closed[ix * nr + ir] = reachable ? (byte)2 : (byte)0;
                }
            }
            mReach = closed;
            return mReach;
        }
    }

    /// <summary>Flood-fills the void cells within the outer radius that are reachable from
    /// the axis and from any burning end face. Four-connected in the meridional plane.</summary>
    private void FloodVoid(byte[] cls, int nz, int nr, double[] outer)
    {
        // The stack starts at four times nr and doubles in Seed when full, which is why it is
        // passed by ref.
        int[] stack = new int[nr * 4];
        int top = 0;
        // Only cells whose radius lies within that station's outer radius can be flooded, so void
        // outside the body is never seeded.
        Func<int, int, bool> inside = (ix, ir) => mOutline.Radius * (ir + 0.5) / nr <= outer[ix];

        for (int iz = 0; iz < nz; iz++)
        {
            // The column next to the axis is always seeded; void that connects to the bore fills
            // from there.
            Seed(cls, iz, 0, nr, inside, ref stack, ref top);
        }
        if (HeadFaceBurns)
        {
            for (int ir = 0; ir < nr; ir++)
            {
                Seed(cls, 0, ir, nr, inside, ref stack, ref top);
            }
        }
        if (AftFaceBurns)
        {
            for (int ir = 0; ir < nr; ir++)
            {
                Seed(cls, nz - 1, ir, nr, inside, ref stack, ref top);
            }
        }

        while (top > 0)
        {
            int idx = stack[--top];
            int ix = idx / nr, ir = idx % nr;
            if (ix > 0)
            {
                Seed(cls, ix - 1, ir, nr, inside, ref stack, ref top);
            }
            if (ix + 1 < nz)
            {
                Seed(cls, ix + 1, ir, nr, inside, ref stack, ref top);
            }
            if (ir > 0)
            {
                Seed(cls, ix, ir - 1, nr, inside, ref stack, ref top);
            }
            if (ir + 1 < nr)
            {
                Seed(cls, ix, ir + 1, nr, inside, ref stack, ref top);
            }
        }
    }

    private static void Seed(byte[] cls, int x, int y, int nr, Func<int, int, bool> inside, ref int[] stack, ref int top)
    {
        if (!inside(x, y))
        {
            return;
        }
        int idx = x * nr + y;
        // Propellant (1) and cells already flooded (2) both stop the fill, so each cell is pushed
        // at most once.
        if (cls[idx] != 0)
        {
            return;
        }
        cls[idx] = 2;
        if (top == stack.Length)
        {
            Array.Resize(ref stack, stack.Length * 2);
        }
        stack[top++] = idx;
    }

    /// <summary>Reach-field dimensions along the axis and the radius.</summary>
    private const int ReachAxialCells = 600;
    private const int ReachRadialCells = 300;

    private int ReachRow(double z)
    {
        // Fractions are truncated and clamped to the grid, so z = Length maps to the last row.
        int ix = (int)(z / mOutline.Length * ReachAxialCells);
        return ix < 0 ? 0 : (ix < ReachAxialCells ? ix : ReachAxialCells - 1);
    }

    private int ReachCol(double r)
    {
        int ir = (int)(r / mOutline.Radius * ReachRadialCells);
        return ir < 0 ? 0 : (ir < ReachRadialCells ? ir : ReachRadialCells - 1);
    }

    public void SampleFieldPlane(VoxelLattice g, int k, float[] field)
    {
        if (g is null)
        {
            throw new ArgumentNullException(nameof(g));
        }
        if (field is null)
        {
            throw new ArgumentNullException(nameof(field));
        }
        double[] radius = EnsureRadii(g);
        double z = g.ZAt(k) - mHeadZ;
        int pw = (int)g.PlaneStride;
        for (int i = 0; i < pw; i++)
        {
            double r = radius[i];
            double d = OutlineDistance(z, r);
            // IsPropellant gives the sign. Axis segments are left out, so a point on the axis
            // measures to the nearest segment that is not on the axis.
            field[i] = (float)(mOutline.IsPropellant(z, r) ? d : -d);
        }
    }

    /// <summary>Unsigned distance from a meridional point to the nearest drawn segment.</summary>
    private double OutlineDistance(double z, double r)
    {
        double best = double.MaxValue;
        for (int i = 0; i < mAz.Length; i++)
        {
            double ax = mAz[i], ay = mAr[i];
            double dx = mBz[i] - ax, dy = mBr[i] - ay;
            double px = z - ax, py = r - ay;
            double len2 = dx * dx + dy * dy;
            double t = len2 > 0d ? (px * dx + py * dy) / len2 : 0d;
            if (t < 0d)
            {
                t = 0d;
            }
            else if (t > 1d)
            {
                t = 1d;
            }
            double ex = px - t * dx, ey = py - t * dy;
            double d = ex * ex + ey * ey;
            if (d < best)
            {
                best = d;
            }
        }
        // With no segments left the distance reads as 0 everywhere.
        return best == double.MaxValue ? 0d : Math.Sqrt(best);
    }
}
