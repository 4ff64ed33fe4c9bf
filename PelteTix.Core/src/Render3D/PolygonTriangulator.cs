using System;
using System.Collections.Generic;

namespace PelteTix.Core.Render3D
{
    /// <summary>
    /// Triangulates grain cross-section polygons for 3D rendering — ear-clipping of the outer
    /// ring after each hole has been bridged into it, with a triangle fan as fallback when no
    /// ear can be clipped. The outer ring is oriented counter-clockwise and holes clockwise
    /// before bridging, regardless of the input winding.
    /// </summary>
    public static class PolygonTriangulator
    {
        /// <summary>
        /// Two vertices count as coincident when both coordinates agree within this tolerance.
        /// </summary>
        private const double CoincidenceTolerance = 1e-12;

        /// <summary>
        /// Triangulates a cross-section with optional holes. The outputs are always new lists,
        /// left empty when the outer ring is undersized.
        /// </summary>
        /// <param name="outer">Outer ring points; returns with both outputs empty if fewer than 3.</param>
        /// <param name="holes">Inner rings; rings with fewer than 3 points are skipped.</param>
        /// <param name="outVertices">Returned vertices of the bridged ring.</param>
        /// <param name="outIndices">Returned triangle indices into outVertices, three per triangle.</param>
        public static void Triangulate(
            IList<ShapePoint> outer,
            IList<IList<ShapePoint>> holes,
            out List<ShapePoint> outVertices,
            out List<int> outIndices)
        {
            outVertices = new List<ShapePoint>();
            outIndices = new List<int>();

            // Outputs are assigned before this early return, so callers always receive non-null,
            // possibly empty, lists.
            if (outer == null || outer.Count < 3)
            {
                return;
            }

            // Ear tests accept only counter-clockwise corners, so the outer ring must be
            // counter-clockwise.
            List<ShapePoint> loop = Oriented(outer, wantCounterClockwise: true);

            if (holes != null && holes.Count > 0)
            {
                List<List<ShapePoint>> boresOut = new List<List<ShapePoint>>();
                for (int h = 0; h < holes.Count; h++)
                {
                    if (holes[h] != null && holes[h].Count >= 3)
                    {
                        // Holes are wound opposite to the outer ring. After splicing, the merged
                        // ring then keeps the interior on its left throughout.
                        boresOut.Add(Oriented(holes[h], wantCounterClockwise: false));
                    }
                }

                // Bridging proceeds from the hole reaching farthest right inward.
                boresOut.Sort(CompareByRightmostX);
                for (int h = 0; h < boresOut.Count; h++)
                {
                    loop = BridgeHole(loop, boresOut[h]);
                }
            }

            outVertices.AddRange(loop);
            EarClip(loop, outIndices);
        }

        // Most distant bore first, so a later hole's rightward ray cannot cross a bridge
        // already cut to a nearer hole.
        private static int CompareByRightmostX(List<ShapePoint> a, List<ShapePoint> b)
        {
            // Arguments are swapped (b against a) to give a descending order by rightmost x.
            return RightmostX(b).CompareTo(RightmostX(a));
        }

        private static double RightmostX(List<ShapePoint> poly)
        {
            double x = double.NegativeInfinity;
            for (int i = 0; i < poly.Count; i++)
            {
                if (poly[i].X > x)
                {
                    x = poly[i].X;
                }
            }

            return x;
        }

        /// <summary>
        /// Copies a ring and reverses it when its winding contradicts the request, so the
        /// ear-clipping invariants hold regardless of how the input was wound.
        /// </summary>
        private static List<ShapePoint> Oriented(IList<ShapePoint> pts, bool wantCounterClockwise)
        {
            List<ShapePoint> copy = new List<ShapePoint>(pts.Count);
            copy.AddRange(pts);

            bool counterClockwise = GrainCrossSection.SignedArea(copy) > 0d;
            if (counterClockwise != wantCounterClockwise)
            {
                copy.Reverse();
            }

            return copy;
        }

        private static List<ShapePoint> BridgeHole(List<ShapePoint> loop, List<ShapePoint> hole)
        {
            // A ray from the rightmost vertex runs right with no other point of the same hole in
            // its way.
            int h = IndexOfRightmost(hole);
            int connector = FindHoleBridge(loop, hole[h]);
            // Even an ear-style connector is rejected if the seam would cut an edge, including
            // edges of holes already bridged.
            if (connector >= 0 && !SeamIsClear(loop, hole[h], connector))
            {
                connector = -1;
            }
            if (connector < 0)
            {
                connector = FindVisibleVertex(loop, hole[h]);
            }
            // When no connector is found the hole is left out, and the loop is returned unchanged.
            if (connector < 0)
            {
                return loop;
            }

            // The extra two slots hold the repeated hole vertex and repeated connector, which
            // close the zero-width seam.
            List<ShapePoint> merged = new List<ShapePoint>(loop.Count + hole.Count + 2);
            for (int i = 0; i <= connector; i++)
            {
                merged.Add(loop[i]);
            }
            // The hole is stored clockwise: walking away from its rightmost vertex is
            // already the bridge-loop orientation.
            for (int k = 0; k < hole.Count; k++)
            {
                merged.Add(hole[(h + k) % hole.Count]);
            }
            // These duplicates form the two sides of the seam. IsEar skips coincident points so
            // they do not block every ear along it.
            merged.Add(hole[h]);
            merged.Add(loop[connector]);
            for (int i = connector + 1; i < loop.Count; i++)
            {
                merged.Add(loop[i]);
            }
            return merged;
        }

        private static int IndexOfRightmost(List<ShapePoint> poly)
        {
            int index = 0;
            for (int i = 1; i < poly.Count; i++)
            {
                if (poly[i].X > poly[index].X
                    || (poly[i].X == poly[index].X && poly[i].Y < poly[index].Y))
                {
                    index = i;
                }
            }

            return index;
        }

        // Casts a ray rightward from the hole's rightmost vertex and takes the endpoint with
        // the larger x of the nearest edge it hits. If other loop vertices lie in the
        // triangle between the ray, the hit point and that endpoint, the one at the smallest
        // angle to the ray that faces the hole is used instead.
        private static int FindHoleBridge(List<ShapePoint> loop, ShapePoint from)
        {
            int n = loop.Count;
            double target = double.PositiveInfinity;
            int connector = -1;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                ShapePoint a = loop[i];
                ShapePoint b = loop[j];
                // This is a half-open test on y, so a vertex exactly at from.Y is counted for only
                // one of its edges. Horizontal edges never pass it, so the division below is never
                // by zero.
                if (a.Y > from.Y != b.Y > from.Y)
                {
                    double x = a.X + (from.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y);
                    if (x >= from.X && x < target)
                    {
                        target = x;
                        // The endpoint with the larger x lies at or beyond the hit point, to the
                        // right of the hole.
                        connector = a.X > b.X ? i : j;
                        // A hit exactly at the ray origin means the loop already touches the hole
                        // vertex, and that vertex is the connector.
                        if (x == from.X)
                        {
                            return connector;
                        }
                    }
                }
            }

            if (connector < 0)
            {
                return -1;
            }

            ShapePoint last = loop[connector];
            double nearParameter = double.PositiveInfinity;
            int nearEnd = connector;
            for (int i = 0; i < n; i++)
            {
                if (i == connector)
                {
                    continue;
                }

                ShapePoint a = loop[i];
                // Only vertices between the hole vertex and the connector in x can fall inside the
                // candidate triangle.
                if (a.X < from.X || a.X > last.X || a.X == from.X)
                {
                    continue;
                }

                // The triangle spanned by the ray origin, the hit point and the connector.
                bool rayGoesUp = from.Y < last.Y;
                // Both orderings feed InTriangle, which accepts either winding; the ordering only
                // changes the sign pattern.
                ShapePoint q1 = new ShapePoint(rayGoesUp ? from.X : target, from.Y);
                ShapePoint q2 = new ShapePoint(rayGoesUp ? target : from.X, from.Y);
                if (!InTriangle(a, q1, last, q2))
                {
                    continue;
                }

                // Tangent of the angle between the ray and the direction to this vertex;
                // ties go to the vertex farther right.
                double step = Math.Abs(from.Y - a.Y) / (a.X - from.X);
                // A smaller tangent means a smaller angle to the ray, so the seam runs closer to
                // the ray's clear direction.
                if (step > nearParameter)
                {
                    continue;
                }

                if (step == nearParameter && a.X <= loop[nearEnd].X)
                {
                    continue;
                }

                // A vertex that is inside the triangle but faces away from the hole would give a
                // seam leaving the polygon interior.
                if (!PointsInward(loop, i, from))
                {
                    continue;
                }

                nearEnd = i;
                nearParameter = step;
            }

            return nearEnd;
        }

        // Whether target lies within the interior angle of the loop at the given vertex,
        // for convex and reflex corners alike.
        private static bool PointsInward(List<ShapePoint> loop, int index, ShapePoint target)
        {
            int n = loop.Count;
            ShapePoint previous = loop[(index + n - 1) % n];
            ShapePoint reflex = loop[index];
            ShapePoint next = loop[(index + 1) % n];
            // A non-negative turn means a convex corner on a counter-clockwise ring. In that case
            // the target must lie between both edges.
            if (Cross(previous, reflex, next) >= 0d)
            {
                return Cross(reflex, next, target) >= 0d && Cross(reflex, target, previous) >= 0d;
            }

            // At a reflex corner the interior spans more than 180°, so lying on the inner side of
            // either edge is enough.
            return Cross(reflex, target, previous) > 0d || Cross(reflex, next, target) > 0d;
        }

        // Inclusive of the boundary, for either triangle winding.
        private static bool InTriangle(ShapePoint p, ShapePoint a, ShapePoint b, ShapePoint c)
        {
            double c1 = Cross(a, b, p);
            double c2 = Cross(b, c, p);
            double c3 = Cross(c, a, p);
            bool hasNegative = c1 < 0d || c2 < 0d || c3 < 0d;
            bool hasPositive = c1 > 0d || c2 > 0d || c3 > 0d;
            // Zero cross products count on neither side, so boundary points and degenerate
            // triangles both report inside.
            return !(hasNegative && hasPositive);
        }

        private static int FindVisibleVertex(List<ShapePoint> loop, ShapePoint from)
        {
            int n = loop.Count;
            int connector = -1;
            double nearX = double.PositiveInfinity;
            for (int i = 0; i < n; i++)
            {
                ShapePoint a = loop[i];
                ShapePoint b = loop[(i + 1) % n];
                if (a.Y > from.Y != b.Y > from.Y)
                {
                    // The same half-open crossing rule as FindHoleBridge applies, so b.Y differs
                    // from a.Y here too.
                    double t = (from.Y - a.Y) / (b.Y - a.Y);
                    double x = a.X + (b.X - a.X) * t;
                    if (x >= from.X && x < nearX)
                    {
                        nearX = x;
                        connector = a.X > b.X ? i : (i + 1) % n;
                    }
                }
            }

            if (connector >= 0 && SeamIsClear(loop, from, connector))
            {
                return connector;
            }

            // This falls back to the nearest vertex at or right of the hole vertex whose straight
            // seam crosses no loop edge. It costs O(n²).
            int best = -1;
            double bestDist = double.PositiveInfinity;
            for (int i = 0; i < n; i++)
            {
                if (loop[i].X < from.X)
                {
                    continue;
                }

                double dx = loop[i].X - from.X;
                double dy = loop[i].Y - from.Y;
                double dist = dx * dx + dy * dy;
                if (dist >= bestDist || !SeamIsClear(loop, from, i))
                {
                    continue;
                }

                bestDist = dist;
                best = i;
            }

            return best;
        }

        // Edges touching the target vertex are skipped, or every connector would fail its own seam.
        private static bool SeamIsClear(List<ShapePoint> loop, ShapePoint from, int target)
        {
            ShapePoint goal = loop[target];
            int n = loop.Count;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                // Edges ending at the connector meet the seam at its end and would otherwise
                // always count as crossing.
                if (i == target || j == target)
                {
                    continue;
                }

                if (SegmentsCross(from, goal, loop[i], loop[j]))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool SegmentsCross(ShapePoint p1, ShapePoint p2, ShapePoint q1, ShapePoint q2)
        {
            double d1 = Cross(q1, q2, p1);
            double d2 = Cross(q1, q2, p2);
            double d3 = Cross(p1, p2, q1);
            double d4 = Cross(p1, p2, q2);
            // Signs are compared with > 0, so a zero cross product is grouped with negative values
            // when deciding a crossing.
            return (d1 > 0d) != (d2 > 0d) && (d3 > 0d) != (d4 > 0d);
        }

        private static void EarClip(List<ShapePoint> poly, List<int> indices)
        {
            int n = poly.Count;
            if (n < 3)
            {
                return;
            }

            List<int> remaining = new List<int>(n);
            for (int i = 0; i < n; i++)
            {
                remaining.Add(i);
            }

            int iterations = 0;
            // Each clipped ear removes one vertex. The cap only stops a pass that never shrinks
            // the ring, after which the fan takes over.
            int maxIterations = n * n + 16;
            while (remaining.Count > 3)
            {
                bool earFound = false;
                for (int r = 0; r < remaining.Count; r++)
                {
                    // Neighbours are taken in the remaining ring, not the original one, because
                    // clipped vertices are gone.
                    int ai = remaining[(r + remaining.Count - 1) % remaining.Count];
                    int bi = remaining[r];
                    int ci = remaining[(r + 1) % remaining.Count];

                    if (IsEar(poly, remaining, ai, bi, ci))
                    {
                        indices.Add(ai);
                        indices.Add(bi);
                        indices.Add(ci);
                        remaining.RemoveAt(r);
                        earFound = true;
                        break;
                    }
                }

                // A fan over a non-convex remainder can overlap or leave gaps. It is used only so
                // every vertex still ends up in some triangle.
                if (!earFound || ++iterations > maxIterations)
                {
                    // No ear can be clipped: a fan covers the remaining ring.
                    for (int k = 1; k + 1 < remaining.Count; k++)
                    {
                        indices.Add(remaining[0]);
                        indices.Add(remaining[k]);
                        indices.Add(remaining[k + 1]);
                    }
                    return;
                }
            }

            if (remaining.Count == 3)
            {
                indices.Add(remaining[0]);
                indices.Add(remaining[1]);
                indices.Add(remaining[2]);
            }
        }

        private static bool IsEar(
            List<ShapePoint> poly,
            List<int> remaining,
            int ia,
            int ib,
            int ic)
        {
            ShapePoint a = poly[ia];
            ShapePoint b = poly[ib];
            ShapePoint c = poly[ic];

            // Only strictly counter-clockwise corners are ears. Collinear or reflex corners are
            // skipped, which also avoids zero-area triangles.
            if (Cross(a, b, c) <= 0d)
            {
                return false;
            }

            for (int r = 0; r < remaining.Count; r++)
            {
                int vi = remaining[r];
                if (vi == ia || vi == ib || vi == ic)
                {
                    continue;
                }

                ShapePoint q = poly[vi];
                // Bridge seams repeat points exactly. Without this skip each copy would sit on a
                // triangle corner and block the ear.
                if (Coincident(q, a) || Coincident(q, b) || Coincident(q, c))
                {
                    continue;
                }

                if (PointInTriangle(q, a, b, c))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool Coincident(ShapePoint p, ShapePoint q)
        {
            return Math.Abs(p.X - q.X) <= CoincidenceTolerance
                && Math.Abs(p.Y - q.Y) <= CoincidenceTolerance;
        }

        // Inclusive, so a vertex lying on an edge of the test triangle blocks
        // the ear instead of being clipped away with it.
        private static bool PointInTriangle(ShapePoint p, ShapePoint a, ShapePoint b, ShapePoint c)
        {
            double d1 = Cross(a, b, p);
            double d2 = Cross(b, c, p);
            double d3 = Cross(c, a, p);
            // All three tests use >= 0, so this accepts only a counter-clockwise triangle. That
            // matches IsEar, which passes only such triangles.
            return d1 >= 0d && d2 >= 0d && d3 >= 0d;
        }

        private static double Cross(ShapePoint a, ShapePoint b, ShapePoint c)
        {
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }
    }
}
