/*
 * Computes the boundary of the union of simple polygons. Clean normalizes each ring and the result
 * is turned counter-clockwise. Extent scales two tolerances to the input's size: snap is the grid
 * on which endpoints are matched, and eps is the coincidence threshold. Corner supplies the grid
 * origin. Split cuts every edge wherever another polygon's edge meets it, Discard drops shared,
 * duplicate and covered pieces, and Chain walks the surviving pieces end to start into closed
 * loops. Discard and Chain receive the same origin and snap, so PointCode gives matching endpoints
 * equal keys in both stages.
 */
using System;
using System.Collections.Generic;

namespace PelteTix.Core.Render3D
{
    /// <summary>
    /// Union of simple polygons (grain cross-sections): every edge is split where other
    /// polygons' edges cross or overlap it, pieces shared between polygons or lying inside
    /// another polygon are discarded, and the remaining pieces are chained into closed
    /// loops. Counter-clockwise loops are outer boundaries, clockwise loops are holes.
    /// </summary>
    public static class PolygonUnion
    {
        /// <summary>
        /// One closed boundary of the union. Points lists each vertex once, without repeating the
        /// first at the end. IsOuter is true for counter-clockwise loops.
        /// </summary>
        public sealed class Loop
        {
            public Loop(List<ShapePoint> points, bool isOuter)
            {
                Points = points;
                IsOuter = isOuter;
            }

            public List<ShapePoint> Points { get; private set; }

            public bool IsOuter { get; private set; }
        }

        /// <summary>
        /// Unions the polygons into their boundary loops. Input rings are normalized to
        /// counter-clockwise; rings with fewer than three distinct points or zero area
        /// are dropped.
        /// </summary>
        public static List<Loop> Union(IList<IList<ShapePoint>> polygons)
        {
            // For null or empty input an empty list is returned, never null.
            List<Loop> result = new List<Loop>();
            if (polygons == null || polygons.Count == 0)
            {
                return result;
            }

            List<ShapePoint[]> polys = new List<ShapePoint[]>();
            for (int p = 0; p < polygons.Count; p++)
            {
                // Clean returns null for rings that are too short or have no area; those rings are
                // skipped.
                ShapePoint[] clean = Clean(polygons[p]);
                if (clean == null)
                {
                    continue;
                }

                // All rings are made counter-clockwise, so two polygons sharing a side traverse it
                // in opposite directions, which Discard detects. It also means the surviving outer
                // pieces keep a counter-clockwise direction.
                if (GrainCrossSection.SignedArea(clean) < 0d)
                {
                    Array.Reverse(clean);
                }

                polys.Add(clean);
            }

            if (polys.Count == 0)
            {
                return result;
            }

            // A single ring needs no splitting. It is returned as one outer loop, copied into a
            // new list.
            if (polys.Count == 1)
            {
                result.Add(new Loop(new List<ShapePoint>(polys[0]), true));
                return result;
            }

            double extent = Extent(polys);
            // The negated comparison also rejects a NaN extent, which a plain extent <= 0 test
            // would let through. Example: input spanning x 0..10 and y 0..4 gives extent 10, so
            // snap is 1e-6 and eps is 1e-8.
            if (!(extent > 0d))
            {
                return result;
            }

            // snap is the grid on which endpoints are matched; eps decides coincidence of
            // points and edges during splitting and the on-boundary test.
            double snap = extent * 1e-7;
            double eps = extent * 1e-9;

            double cornerX;
            double cornerY;
            // Corner is the minimum x and minimum y over all points. PointCode measures from it,
            // so grid indices start near zero.
            Corner(polys, out cornerX, out cornerY);

            List<Seg> segs = Discard(Split(polys, eps), polys, cornerX, cornerY, snap, eps);

            // Chain appends to result. Chains that never close add nothing.
            Chain(segs, cornerX, cornerY, snap, result);
            return result;
        }

        /// <summary>
        /// The union's outer boundaries, each a counter-clockwise loop; holes are
        /// left out.
        /// </summary>
        public static List<List<ShapePoint>> UnionOuterLoops(IList<IList<ShapePoint>> polygons)
        {
            List<Loop> loops = Union(polygons);
            List<List<ShapePoint>> result = new List<List<ShapePoint>>();
            for (int i = 0; i < loops.Count; i++)
            {
                if (loops[i].IsOuter)
                {
                    // The Points lists are handed out as stored in each Loop, not copied.
                    result.Add(loops[i].Points);
                }
            }

            return result;
        }

        // Splits every edge at the parameters where other polygons' edges meet it.
        private static List<Seg> Split(List<ShapePoint[]> polys, double eps)
        {
            List<Seg> segs = new List<Seg>();
            // ts is reused for each edge. It is seeded with 0 and 1 so the edge's own endpoints
            // always bound the pieces.
            List<double> ts = new List<double>();

            for (int i = 0; i < polys.Count; i++)
            {
                ShapePoint[] a = polys[i];
                for (int e = 0; e < a.Length; e++)
                {
                    ShapePoint ap = a[e];
                    ShapePoint aq = a[(e + 1) % a.Length];

                    ts.Clear();
                    ts.Add(0d);
                    ts.Add(1d);
                    for (int j = 0; j < polys.Count; j++)
                    {
                        // A polygon's edges are not tested against each other; only other polygons
                        // contribute split points.
                        if (j == i)
                        {
                            continue;
                        }

                        ShapePoint[] b = polys[j];
                        for (int f = 0; f < b.Length; f++)
                        {
                            AddSplits(ap, aq, b[f], b[(f + 1) % b.Length], eps, ts);
                        }
                    }

                    ts.Sort();

                    ShapePoint from = ap;
                    double fromT = 0d;
                    for (int k = 1; k < ts.Count; k++)
                    {
                        double t = ts[k];
                        // Parameters within 1e-12 of the last used one are skipped, so repeated
                        // hits from edges meeting at the same spot yield a single cut.
                        if (t - fromT <= 1e-12)
                        {
                            continue;
                        }

                        // The last piece ends on aq exactly rather than on an interpolated point,
                        // so its end code matches the start of the ring's next edge.
                        ShapePoint to = t >= 1d
                            ? aq
                            : new ShapePoint(ap.X + (aq.X - ap.X) * t, ap.Y + (aq.Y - ap.Y) * t);
                        // A piece that is shorter than eps in both coordinates is dropped. from
                        // still advances, so the next piece starts where this one would have
                        // ended.
                        if (!Same(from, to, eps))
                        {
                            Seg s;
                            s.A = from;
                            s.B = to;
                            // Poly records the source ring, so Discard does not test a piece
                            // against the polygon it came from.
                            s.Poly = i;
                            s.Dead = false;
                            segs.Add(s);
                        }

                        from = to;
                        fromT = t;
                    }
                }
            }

            return segs;
        }

        // Split parameters on edge (a, b) from edge (c, d): the crossing point for
        // non-parallel edges, or the projections of c and d onto this edge when the
        // two are collinear. Parameters outside (0, 1) are ignored.
        private static void AddSplits(ShapePoint a, ShapePoint b, ShapePoint c, ShapePoint d, double eps, List<double> ts)
        {
            double rx = b.X - a.X;
            double ry = b.Y - a.Y;
            double sx = d.X - c.X;
            double sy = d.Y - c.Y;
            double la2 = rx * rx + ry * ry;
            // A zero-length edge has no parameter range and gets no splits.
            if (la2 <= 0d)
            {
                return;
            }

            double cross = rx * sy - ry * sx;
            double wx = c.X - a.X;
            double wy = c.Y - a.Y;
            double la = Math.Sqrt(la2);
            double ld = Math.Sqrt(sx * sx + sy * sy);
            // cross equals la * ld * sin(angle), so this tests sin(angle) against eps. A
            // zero-length other edge uses 1 in place of ld.
            if (Math.Abs(cross) <= eps * la * (ld > 0d ? ld : 1d))
            {
                // This value is la times the distance of c from the line through a and b. Parallel
                // edges farther apart than eps share nothing.
                if (Math.Abs(wx * ry - wy * rx) > eps * la)
                {
                    return;
                }

                // These are the parameters of c and d projected onto this edge. Example: with this
                // edge from x 0 to 10 and the other from 4 to 14, they give 0.4 and 1.4, and AddT
                // keeps only 0.4.
                AddT(ts, (wx * rx + wy * ry) / la2);
                AddT(ts, ((c.X + sx - a.X) * rx + (c.Y + sy - a.Y) * ry) / la2);
                return;
            }

            // By Cramer's rule, t is the crossing's position along this edge and u its position
            // along the other. tol and tolU convert eps into each edge's parameter units, so a
            // crossing up to eps beyond an endpoint still counts.
            double t = (wx * sy - wy * sx) / cross;
            double u = (wx * ry - wy * rx) / cross;
            double tol = eps / la;
            double tolU = ld > 0d ? eps / ld : 0d;
            if (t < -tol || t > 1d + tol || u < -tolU || u > 1d + tolU)
            {
                return;
            }

            AddT(ts, t);
        }

        private static void AddT(List<double> ts, double t)
        {
            if (double.IsNaN(t) || double.IsInfinity(t))
            {
                return;
            }

            // 0 and 1 are already present, and anything outside is off the edge, so only interior
            // parameters cut.
            if (t <= 0d || t >= 1d)
            {
                return;
            }

            ts.Add(t);
        }

        // Drops pieces that are not on the union's boundary: segments traversed in both
        // directions (a side shared by two polygons) go entirely, duplicates in one
        // direction keep a single copy, and any piece whose midpoint lies strictly inside
        // another polygon (even-odd ray casting) goes as well.
        private static List<Seg> Discard(List<Seg> segs, List<ShapePoint[]> polys, double ox, double oy, double snap, double eps)
        {
            // Pieces are grouped by their unordered snapped endpoint codes. Pieces from different
            // polygons that coincide within snap therefore share a bucket.
            Dictionary<Edge, List<int>> byEdge = new Dictionary<Edge, List<int>>();
            for (int i = 0; i < segs.Count; i++)
            {
                Edge e = new Edge(PointCode(segs[i].A, ox, oy, snap), PointCode(segs[i].B, ox, oy, snap));
                List<int> bucket;
                if (!byEdge.TryGetValue(e, out bucket))
                {
                    bucket = new List<int>();
                    byEdge[e] = bucket;
                }

                bucket.Add(i);
            }

            foreach (List<int> bucket in byEdge.Values)
            {
                if (bucket.Count < 2)
                {
                    continue;
                }

                // Opposite directions mean a shared side: all copies go. Same direction
                // means duplicates: only the first is kept.
                bool sawForward = false;
                bool sawReverse = false;
                for (int i = 0; i < bucket.Count; i++)
                {
                    // Forward orders the endpoints by x, then by y, so the direction does not
                    // depend on which polygon produced the piece.
                    if (Forward(segs[bucket[i]].A, segs[bucket[i]].B))
                    {
                        sawForward = true;
                    }
                    else
                    {
                        sawReverse = true;
                    }
                }

                if (sawForward && sawReverse)
                {
                    for (int i = 0; i < bucket.Count; i++)
                    {
                        // Seg is a struct, so the list hands out a copy and the flag must be
                        // stored back.
                        Seg s = segs[bucket[i]];
                        s.Dead = true;
                        segs[bucket[i]] = s;
                    }
                }
                else
                {
                    for (int i = 1; i < bucket.Count; i++)
                    {
                        Seg s = segs[bucket[i]];
                        s.Dead = true;
                        segs[bucket[i]] = s;
                    }
                }
            }

            List<Seg> kept = new List<Seg>(segs.Count);
            for (int i = 0; i < segs.Count; i++)
            {
                if (segs[i].Dead)
                {
                    continue;
                }

                ShapePoint f = segs[i].A;
                ShapePoint t = segs[i].B;
                // Pieces are cut at every crossing, so the midpoint stands for the whole piece
                // when testing coverage.
                ShapePoint probe = new ShapePoint((f.X + t.X) * 0.5, (f.Y + t.Y) * 0.5);
                bool covered = false;
                for (int j = 0; j < polys.Count && !covered; j++)
                {
                    // Even-odd casting is unreliable for a probe on a polygon's outline, so a
                    // boundary hit within eps skips that polygon. Such overlaps were already
                    // settled by the shared-side rule.
                    if (j == segs[i].Poly || OnBoundary(probe, polys[j], eps))
                    {
                        continue;
                    }

                    // Coverage by any one other polygon is enough; the loop stops as soon as it is
                    // found.
                    covered = Contains(polys[j], probe);
                }

                if (!covered)
                {
                    kept.Add(segs[i]);
                }
            }

            return kept;
        }

        private static void Chain(List<Seg> segs, double ox, double oy, double snap, List<Loop> result)
        {
            // Maps each snapped start code to the indices of the pieces that begin there.
            Dictionary<long, List<int>> outgoing = new Dictionary<long, List<int>>();
            for (int i = 0; i < segs.Count; i++)
            {
                long from = PointCode(segs[i].A, ox, oy, snap);
                List<int> bucket;
                if (!outgoing.TryGetValue(from, out bucket))
                {
                    bucket = new List<int>();
                    outgoing[from] = bucket;
                }

                bucket.Add(i);
            }

            bool[] used = new bool[segs.Count];
            for (int i = 0; i < segs.Count; i++)
            {
                if (used[i])
                {
                    continue;
                }

                List<ShapePoint> loop = new List<ShapePoint>();
                int cur = i;
                long startKey = PointCode(segs[i].A, ox, oy, snap);
                bool closed = false;
                // Pieces are marked used as they are walked. The guard caps the walk at one step
                // per piece plus one.
                for (int guard = 0; guard <= segs.Count; guard++)
                {
                    used[cur] = true;
                    loop.Add(segs[cur].A);
                    long endKey = PointCode(segs[cur].B, ox, oy, snap);
                    // Closure is detected by snapped code rather than exact equality. Only each
                    // piece's start is added, so the closing point is not repeated.
                    if (endKey == startKey)
                    {
                        closed = true;
                        break;
                    }

                    int next = NextSegment(segs, outgoing, used, cur, endKey);
                    if (next < 0)
                    {
                        break;
                    }

                    cur = next;
                }

                // Open chains and loops of fewer than three points are skipped. Their pieces stay
                // marked used.
                if (!closed || loop.Count < 3)
                {
                    continue;
                }

                double area = GrainCrossSection.SignedArea(loop);
                if (Math.Abs(area) <= 0d)
                {
                    continue;
                }

                // Positive signed area means counter-clockwise and therefore an outer boundary.
                // With counter-clockwise input, holes in the union come out clockwise.
                result.Add(new Loop(loop, area > 0d));
            }
        }

        // Takes the unused outgoing segment with the largest counter-clockwise turn from
        // the incoming direction.
        private static int NextSegment(List<Seg> segs, Dictionary<long, List<int>> outgoing, bool[] used, int cur, long endKey)
        {
            List<int> bucket;
            if (!outgoing.TryGetValue(endKey, out bucket))
            {
                return -1;
            }

            double qx = segs[cur].B.X - segs[cur].A.X;
            double qy = segs[cur].B.Y - segs[cur].A.Y;
            int best = -1;
            double bestAngle = double.NegativeInfinity;
            for (int i = 0; i < bucket.Count; i++)
            {
                int candidate = bucket[i];
                if (used[candidate])
                {
                    continue;
                }

                double rx = segs[candidate].B.X - segs[candidate].A.X;
                double ry = segs[candidate].B.Y - segs[candidate].A.Y;
                // Atan2 of cross and dot gives the signed turn in (-π, π]. Example: coming in
                // along +x with candidates along +y (π/2) and -y (-π/2), the +y piece wins.
                double angle = Math.Atan2(qx * ry - qy * rx, qx * rx + qy * ry);
                if (angle > bestAngle)
                {
                    bestAngle = angle;
                    best = candidate;
                }
            }

            return best;
        }

        private static ShapePoint[] Clean(IList<ShapePoint> pts)
        {
            if (pts == null || pts.Count < 3)
            {
                return null;
            }

            List<ShapePoint> clean = new List<ShapePoint>(pts.Count);
            for (int i = 0; i < pts.Count; i++)
            {
                // With tolerance 0, only exactly repeated consecutive points are removed.
                if (clean.Count > 0 && Same(clean[clean.Count - 1], pts[i], 0d))
                {
                    continue;
                }

                clean.Add(pts[i]);
            }

            // Trailing copies of the first point are removed, so a ring given closed becomes an
            // open ring.
            while (clean.Count > 1 && Same(clean[0], clean[clean.Count - 1], 0d))
            {
                clean.RemoveAt(clean.Count - 1);
            }

            if (clean.Count < 3)
            {
                return null;
            }

            // Rings whose points are all collinear have zero area and are rejected.
            if (GrainCrossSection.SignedArea(clean) == 0d)
            {
                return null;
            }

            return clean.ToArray();
        }

        private static double Extent(List<ShapePoint[]> polys)
        {
            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            for (int p = 0; p < polys.Count; p++)
            {
                ShapePoint[] a = polys[p];
                for (int i = 0; i < a.Length; i++)
                {
                    if (a[i].X < minX)
                    {
                        minX = a[i].X;
                    }

                    if (a[i].X > maxX)
                    {
                        maxX = a[i].X;
                    }

                    if (a[i].Y < minY)
                    {
                        minY = a[i].Y;
                    }

                    if (a[i].Y > maxY)
                    {
                        maxY = a[i].Y;
                    }
                }
            }

            double width = maxX - minX;
            double height = maxY - minY;
            // Only the larger side is returned, so thin inputs are still scaled by their longest
            // extent.
            return width > height ? width : height;
        }

        private static bool Same(ShapePoint a, ShapePoint b, double eps)
        {
            return Math.Abs(a.X - b.X) <= eps && Math.Abs(a.Y - b.Y) <= eps;
        }

        private static bool Contains(ShapePoint[] poly, ShapePoint p)
        {
            bool inside = false;
            // j trails i by one vertex, starting at the last vertex so that the closing edge is
            // tested.
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                double xi = poly[i].X;
                double yi = poly[i].Y;
                double xj = poly[j].X;
                double yj = poly[j].Y;
                // The strict comparison on both ends counts a vertex lying exactly on the ray's
                // line only once.
                if ((yi > p.Y) != (yj > p.Y))
                {
                    // This is the x at which the edge meets the horizontal line through p. Each
                    // crossing to the right of p toggles inside.
                    double x = (xj - xi) * (p.Y - yi) / (yj - yi) + xi;
                    if (p.X < x)
                    {
                        inside = !inside;
                    }
                }
            }

            return inside;
        }

        private static bool OnBoundary(ShapePoint p, ShapePoint[] poly, double eps)
        {
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                if (DistanceToSegment(p, poly[j], poly[i]) <= eps)
                {
                    return true;
                }
            }

            return false;
        }

        private static double DistanceToSegment(ShapePoint p, ShapePoint a, ShapePoint b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            // The projection parameter is clamped to [0, 1]. A zero-length segment uses t = 0,
            // which gives the distance to a.
            double t = len2 > 0d ? ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2 : 0d;
            if (t < 0d)
            {
                t = 0d;
            }
            else if (t > 1d)
            {
                t = 1d;
            }

            double ex = p.X - (a.X + t * dx);
            double ey = p.Y - (a.Y + t * dy);
            return Math.Sqrt(ex * ex + ey * ey);
        }

        private static long PointCode(ShapePoint p, double ox, double oy, double snap)
        {
            // The offset from the corner is rounded to the nearest multiple of snap. Example: with
            // snap 1e-6, an offset of (2.4e-6, 1e-6) gives i = 2 and j = 1.
            long i = (long)Math.Round((p.X - ox) / snap);
            long j = (long)Math.Round((p.Y - oy) / snap);
            // i fills the high 32 bits. j is masked so that a negative j cannot sign-extend over
            // them.
            return (i << 32) ^ (j & 0xffffffffL);
        }

        private static void Corner(List<ShapePoint[]> polys, out double x, out double y)
        {
            x = double.MaxValue;
            y = double.MaxValue;
            for (int p = 0; p < polys.Count; p++)
            {
                ShapePoint[] a = polys[p];
                for (int i = 0; i < a.Length; i++)
                {
                    if (a[i].X < x)
                    {
                        x = a[i].X;
                    }

                    if (a[i].Y < y)
                    {
                        y = a[i].Y;
                    }
                }
            }
        }

        private static bool Forward(ShapePoint a, ShapePoint b)
        {
            // A precedes b by x, or by y when the x values are equal.
            return a.X != b.X ? a.X < b.X : a.Y < b.Y;
        }

        // Unordered point codes, so a coincident segment reads the same key in either
        // orientation and pairs with its opposite-direction copy.
        private struct Edge : IEquatable<Edge>
        {
            private readonly long mLow;
            private readonly long mHigh;

            public Edge(long a, long b)
            {
                if (a <= b)
                {
                    mLow = a;
                    mHigh = b;
                }
                else
                {
                    mLow = b;
                    mHigh = a;
                }
            }

            public bool Equals(Edge other)
            {
                return mLow == other.mLow && mHigh == other.mHigh;
            }

            public override bool Equals(object obj)
            {
                return obj is Edge && Equals((Edge)obj);
            }

            public override int GetHashCode()
            {
                // Both codes feed the hash, matching the order-free equality defined by the
                // constructor.
                return mLow.GetHashCode() * 397 ^ mHigh.GetHashCode();
            }
        }

        private struct Seg
        {
            public ShapePoint A;
            public ShapePoint B;
            public int Poly;
            public bool Dead;
        }
    }
}
