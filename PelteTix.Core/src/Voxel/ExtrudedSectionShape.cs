using SkiaSharp;

namespace PelteTix.Core.Voxel;

/// <summary>
/// A section made of closed contours, swept over the length of the grain: a prism, not a
/// revolved body.
///
/// Nothing is rounded. A node is a corner and an edge is a straight line; the field is the
/// distance to that polygon. Each loop's interior is propellant, or void if the loop is a
/// hole, and the end faces burn or not according to the inhibit setting.
///
/// Rotational symmetry is measured against the polygon itself: the boundary is rotated and
/// tested for lying on itself. <see cref="SymmetryOrder"/> is the order found.
/// </summary>
public sealed class ExtrudedSectionShape : IVoxelShape, IVoxelSurface
{
    /// <summary>
    /// Loops that survived construction, each with at least three nodes; edges are flattened below
    /// in the same order, so a loop's edges occupy a contiguous range of the edge arrays.
    /// </summary>
    private readonly Loop[] mLoops;
    private readonly double[] mAx, mAy, mBx, mBy, mMinX, mMaxX, mMinY, mMaxY;
    /// <summary>
    /// Per-edge layer flag. OnBoundary only matches edges of the same layer, and a cell is classed
    /// 2 only when its nearest edge burns.
    /// </summary>
    private readonly bool[] mBurns;
    private readonly double mDiameter;
    private readonly double mLength;
    private readonly double mHeadZ;
    private readonly double mWallRadius;
    private readonly bool mWallBurns;
    private readonly int mEndsInhibited;
    private readonly VoxelFeature mFeature;
    private readonly int mSymmetryOrder;

    public ExtrudedSectionShape(IList<ShapeContour> contours, double length, double headZ,
        double wallRadius, int endsInhibited, bool wallBurns)
    {
        if (contours is null)
        {
            throw new ArgumentNullException(nameof(contours));
        }
        if (!(length > 0d))
        {
            throw new ArgumentException("Grain length must be positive.", nameof(length));
        }

        List<Loop> loops = new(contours.Count);
        for (int k = 0; k < contours.Count; k++)
        {
            ShapeContour c = contours[k];
            // Null contours and those with fewer than three points are skipped silently; the call
            // throws only if nothing is left.
            if (c is null || c.Points.Length < 3)
            {
                continue;
            }
            int n = c.Points.Length;
            Loop lp = new();
            lp.X = new double[n];
            lp.Y = new double[n];
            lp.IsVoid = c.Role == ContourRole.Void;
            for (int k2 = 0; k2 < n; k2++)
            {
                lp.X[k2] = c.Points[k2].X;
                lp.Y[k2] = c.Points[k2].Y;
            }
            loops.Add(lp);
        }
        if (loops.Count == 0)
        {
            throw new ArgumentException("A section needs at least one contour with three points.", nameof(contours));
        }

        mLoops = loops.ToArray();
        mLength = length;
        mHeadZ = headZ;
        // A negative or zero wall radius means there is no wall, and that selects the hole-only
        // burning rule below.
        mWallRadius = wallRadius > 0d ? wallRadius : 0d;
        mEndsInhibited = endsInhibited;
        mWallBurns = wallBurns;

        // Flatten every edge once. The distance query only needs the edges whose boxes come
        // near the cell being classified, so a grain with hundreds of nodes stays cheap.
        int segs = 0;
        for (int k = 0; k < mLoops.Length; k++)
        {
            segs += mLoops[k].X.Length;
        }
        mAx = new double[segs];
        mAy = new double[segs];
        mBx = new double[segs];
        mBy = new double[segs];
        mMinX = new double[segs];
        mMaxX = new double[segs];
        mMinY = new double[segs];
        mMaxY = new double[segs];
        mBurns = new bool[segs];

        // Whether an edge burns: with a burning wall every edge does; otherwise an edge
        // burns when it lies inside the wall radius, or, without a wall, when it bounds a hole.
        double thresh = mWallRadius * 0.999;
        double maxRadSq = 0d;
        int s = 0;
        for (int k = 0; k < mLoops.Length; k++)
        {
            double[] xs = mLoops[k].X, ys = mLoops[k].Y;
            int n = xs.Length;
            for (int i = 0; i < n; i++)
            {
                // The last node joins back to the first, so each loop contributes exactly as many
                // edges as it has nodes.
                int j = i + 1 == n ? 0 : i + 1;
                mAx[s] = xs[i];
                mAy[s] = ys[i];
                mBx[s] = xs[j];
                mBy[s] = ys[j];
                mMinX[s] = xs[i] < xs[j] ? xs[i] : xs[j];
                mMaxX[s] = xs[i] > xs[j] ? xs[i] : xs[j];
                mMinY[s] = ys[i] < ys[j] ? ys[i] : ys[j];
                mMaxY[s] = ys[i] > ys[j] ? ys[i] : ys[j];
                if (mWallBurns)
                {
                    mBurns[s] = true;
                }
                else if (mWallRadius > 0d)
                {
                    // The wall is the outer skin of the grain. The midpoint picks the edge.
                    double mx = (xs[i] + xs[j]) * 0.5;
                    double my = (ys[i] + ys[j]) * 0.5;
                    mBurns[s] = mx * mx + my * my < thresh * thresh;
                }
                else
                {
                    // No outer skin at all: only the edges of holes burn.
                    mBurns[s] = mLoops[k].IsVoid;
                }
                s++;
                // Only nodes are measured, so the diameter is twice the farthest node's distance
                // from the axis. Every edge of a polygon lies within that circle, so this is
                // enough.
                double d = xs[i] * xs[i] + ys[i] * ys[i];
                if (d > maxRadSq)
                {
                    maxRadSq = d;
                }
            }
        }

        mDiameter = 2.0 * Math.Sqrt(maxRadSq);
        // Both measures read the edge arrays and mDiameter, so they must run after the loop above.
        mFeature = MeasureNarrowestGap();
        mSymmetryOrder = MeasureSymmetry();
    }

    public double Diameter => mDiameter;
    public double Length => mLength;
    /// <summary>
    /// 0 leaves both end faces burning, 1 inhibits only the head face, and 2 or more inhibits both.
    /// </summary>
    public bool HeadFaceBurns => mEndsInhibited == 0;
    public bool AftFaceBurns => mEndsInhibited < 2;
    public int SymmetryOrder => mSymmetryOrder;

    private const int MaxFold = 12;

    /// <summary>The order of symmetry about the axis; 1 if there isn't any. A section that
    /// mirrors onto itself reports twice the largest rotational fold found, or 2 when no
    /// rotation up to <see cref="MaxFold"/> maps it onto itself.</summary>
    private int MeasureSymmetry()
    {
        // Without a positive diameter the tolerance-based test is meaningless, and fewer than
        // three edges cannot form a section.
        if (!(mDiameter > 0d) || mAx.Length < 3)
        {
            return 1;
        }

        // The mirror symmetry about the x axis is required before any rotation is tried.
        if (!Invariant(1d, 0d, 0d, -1d))
        {
            return 1;
        }

        // Folds are tried from the largest down, so the first match is the largest fold; for
        // example a section matching at 6 returns 12, even though 3 and 2 would also match.
        for (int n = MaxFold; n >= 2; n--)
        {
            double a = 2.0 * Math.PI / n;
            double ca = Math.Cos(a), sa = Math.Sin(a);
            if (Invariant(ca, -sa, sa, ca))
            {
                return 2 * n;
            }
        }
        return 2;
    }

    // Tolerance for the symmetry test.
    private const double SymmetryTolerance = 0.002; // diameters

    /// <summary>True if the boundary maps onto itself under this linear map and under its
    /// transpose.</summary>
    private bool Invariant(double m00, double m01, double m10, double m11)
    {
        // The second call uses the transposed matrix, which for a rotation is the rotation in the
        // opposite direction, so the map must hold both ways.
        return MapsIntoBoundary(m00, m01, m10, m11) &&
               MapsIntoBoundary(m00, m10, m01, m11);
    }

    private bool MapsIntoBoundary(double m00, double m01, double m10, double m11)
    {
        // About 128 samples across the diameter, but never closer than 0.016, which caps the cost
        // for small grains.
        double step = mDiameter / 128.0;
        if (step < 0.016)
        {
            step = 0.016;
        }
        for (int s = 0; s < mAx.Length; s++)
        {
            double ax = mAx[s], ay = mAy[s];
            double dx = mBx[s] - ax, dy = mBy[s] - ay;
            // The sampling stops short of t = 1; each edge's end point is sampled as the start of
            // the next edge.
            int n = (int)Math.Ceiling(Math.Sqrt(dx * dx + dy * dy) / step);
            if (n < 1)
            {
                n = 1;
            }
            for (int i = 0; i < n; i++)
            {
                double t = (double)i / n;
                double x = ax + t * dx, y = ay + t * dy;
                if (!OnBoundary(m00 * x + m01 * y, m10 * x + m11 * y, mBurns[s]))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>Whether this point lies on an edge of the same layer, within the tolerance.</summary>
    private bool OnBoundary(double x, double y, bool burns)
    {
        double tol = SymmetryTolerance * mDiameter;
        for (int s = 0; s < mAx.Length; s++)
        {
            // Boxes are widened by the tolerance, so a point just outside an axis-aligned edge is
            // still tested.
            if (mBurns[s] != burns ||
                x < mMinX[s] - tol || x > mMaxX[s] + tol ||
                y < mMinY[s] - tol || y > mMaxY[s] + tol)
            {
                continue;
            }
            if (SegmentDistance(x, y, s) <= tol)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The narrowest gap between a node of one loop and an edge of another.</summary>
    private VoxelFeature MeasureNarrowestGap()
    {
        // Only node-to-edge distances between different loops are measured; gaps within one loop
        // are not counted.
        double best = double.MaxValue;
        int segs = 0;
        int[] first = new int[mLoops.Length];
        for (int q = 0; q < mLoops.Length; q++)
        {
            first[q] = segs;
            segs += mLoops[q].X.Length;
        }

        for (int p = 0; p < mLoops.Length; p++)
        {
            double[] px = mLoops[p].X, py = mLoops[p].Y;
            for (int q = 0; q < mLoops.Length; q++)
            {
                if (q == p)
                {
                    continue;
                }
                int lo = first[q], hi = first[q] + mLoops[q].X.Length;
                for (int i = 0; i < px.Length; i++)
                {
                    for (int s = lo; s < hi; s++)
                    {
                        double d = SegmentDistance(px[i], py[i], s);
                        if (d < best)
                        {
                            best = d;
                        }
                    }
                }
            }
        }

        // With a single loop no pair exists, and half the diameter is reported instead.
        if (best == double.MaxValue)
        {
            return new VoxelFeature(mDiameter * 0.5, "Grain radius");
        }
        return new VoxelFeature(best, "Web thickness");
    }

    public VoxelFeature MinimumFeature => mFeature;

    /// <summary>
    /// The section does not depend on Z, so it is built once per lattice and shared.
    /// </summary>
    private VoxelLattice mSectionLattice;
    private float[] mSectionField;
    private byte[] mSectionClass;
    private readonly object mGate = new object();

    private void EnsureSection(VoxelLattice g, out float[] sectionField, out byte[] sectionClass)
    {
        lock (mGate)
        {
            // The cache is keyed by lattice identity, not by its values. A new lattice with equal
            // dimensions rebuilds the section.
            if (ReferenceEquals(mSectionLattice, g))
            {
                sectionField = mSectionField;
                sectionClass = mSectionClass;
                return;
            }
            int nx = g.Nx, ny = g.Ny, pw = nx * ny;
            float[] f = new float[pw];
            byte[] c = new byte[pw];
            // The starting search radius is large enough to cover every edge from any cell, so the
            // first cell in each row always finds a nearest edge.
            double bound = (mDiameter + Math.Abs(g.X0) + Math.Abs(g.Y0)) * 2d + 1d;
            for (int j = 0; j < ny; j++)
            {
                double py = g.YAt(j);
                int row = j * nx;
                double work = bound;   // per-row cut-down bound
                for (int i = 0; i < nx; i++)
                {
                    double px = g.XAt(i);
                    int near;
                    // The bound starts at the previous cell's distance plus one cell width. Moving
                    // one cell changes the distance by at most Hx, so the true nearest edge still
                    // passes the box filter.
                    double d = UnsignedDistance(px, py, work + g.Hx, out near);
                    work = d;
                    Classify(px, py, out bool p, out bool v);
                    bool inside = p && !v;
                    // The sign is positive in propellant and negative elsewhere, including inside
                    // holes.
                    f[row + i] = (float)(inside ? d : -d);
                    byte cls;
                    if (inside)
                    {
                        cls = 1;
                    }
                    else if (near >= 0 && mBurns[near])
                    {
                        cls = 2;
                    }
                    else
                    {
                        cls = 0;
                    }
                    c[row + i] = cls;
                }
            }
            mSectionField = f;
            mSectionClass = c;
            mSectionLattice = g;
            sectionField = f;
            sectionClass = c;
        }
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
        EnsureSection(g, out float[] section, out _);
        double z = g.ZAt(k) - mHeadZ;
        // The axial distance is to the nearer end face; the field is the smaller of that and the
        // section distance, so it stays positive only within both.
        float axial = (float)(z < mLength - z ? z : mLength - z);
        int pw = (int)g.PlaneStride;
        for (int i = 0; i < pw; i++)
        {
            float f = section[i];
            field[i] = axial < f ? axial : f;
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
        EnsureSection(g, out _, out byte[] section);
        double z = g.ZAt(k) - mHeadZ;
        int pw = (int)g.PlaneStride;
        // Planes beyond either end take one class throughout: 2 if that face burns, 0 if it does
        // not.
        if (z < 0d || z >= mLength)
        {
            // The test z >= mLength puts the plane exactly at the aft end outside the grain.
            byte c = (z < 0d ? HeadFaceBurns : AftFaceBurns) ? (byte)2 : (byte)0;
            for (int i = 0; i < pw; i++)
            {
                plane[i] = c;
            }
            return;
        }
        // Planes inside the grain are copies of the shared section, so callers must not rely on
        // writing into the cached array.
        Array.Copy(section, plane, pw);
    }

    /// <summary>Whether this point is inside a propellant loop and whether it is inside a
    /// hole. A point inside no loop is in neither.</summary>
    private void Classify(double x, double y, out bool inProp, out bool inVoid)
    {
        inProp = false;
        inVoid = false;
        for (int L = 0; L < mLoops.Length; L++)
        {
            Loop lp = mLoops[L];
            double[] xs = lp.X, ys = lp.Y;
            int n = xs.Length;
            bool inside = false;
            // Even-odd ray test. An edge is counted only when its end points lie on opposite sides
            // of y, so horizontal edges never divide by zero.
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                // Count crossings of a ray running towards larger x.
                if ((ys[i] > y) != (ys[j] > y))
                {
                    double cross = (xs[j] - xs[i]) * (y - ys[i]) / (ys[j] - ys[i]) + xs[i];
                    if (x < cross)
                    {
                        inside = !inside;
                    }
                }
            }
            if (!inside)
            {
                continue;
            }
            if (lp.IsVoid)
            {
                // Void overrides propellant in any order, so a hole drawn inside a solid loop
                // stays void.
                inVoid = true;    // a hole is void even where it lies inside another part
            }
            else
            {
                inProp = true;
            }
        }
    }

    /// <summary>Distance to the nearest edge of this section; edges whose boxes lie farther
    /// than the bound supplied by the caller are skipped.</summary>
    private double UnsignedDistance(double x, double y, double bound, out int nearest)
    {
        double d = bound;
        nearest = -1;
        for (int s = 0; s < mAx.Length; s++)
        {
            // d shrinks as closer edges are found, so later box tests grow tighter. When no edge
            // lies within the bound, the bound itself is returned and nearest is -1.
            if (x < mMinX[s] - d || x > mMaxX[s] + d || y < mMinY[s] - d || y > mMaxY[s] + d)
            {
                continue;
            }
            double e = SegmentDistance(x, y, s);
            if (e <= d)
            {
                d = e;
                nearest = s;
            }
        }
        return d;
    }

    private double SegmentDistance(double x, double y, int s)
    {
        double ax = mAx[s], ay = mAy[s];
        double dx = mBx[s] - ax, dy = mBy[s] - ay;
        double px = x - ax, py = y - ay;
        double len2 = dx * dx + dy * dy;
        // An edge of zero length is measured to its start node.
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
        return Math.Sqrt(ex * ex + ey * ey);
    }

    private sealed class Loop
    {
        public double[] X;
        public double[] Y;
        public bool IsVoid;
    }
}
