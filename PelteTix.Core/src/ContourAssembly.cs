using System;
using System.Collections.Generic;
using System.Globalization;

namespace PelteTix.Core
{
    /// <summary>
    /// Assembles an imported grain shape's free-floating profile paths - the bore, the outer
    /// face, and each separately-authored hole - into classified closed loops:
    /// <list type="bullet">
    /// <item><description>Open paths are chained together within a 1/1000-in joining
    /// tolerance.</description></item>
    /// <item><description>Containment uses a points-inside >50% vote.</description></item>
    /// </list>
    /// Roles are assigned by nesting depth, not by the order rings happen to appear in the file.
    /// </summary>
    public static class ContourAssembly
    {
        /// <summary>
        /// Gap (inches) below which two open-path endpoints are treated as the same point.
        /// </summary>
        private const double JoinToleranceInches = 1.0 / 1000.0;

        /// <summary>
        /// Probe points sampled along a loop for the containment vote.
        /// </summary>
        private const int ContainmentProbes = 9;

        /// <summary>
        /// Assembles already-parsed paths into role-tagged contours: chains any open paths,
        /// recentres on the combined extent, and classifies by nesting depth.
        /// </summary>
        public static List<ShapeContour> Assemble(
            List<List<ShapePoint>> closedLoops,
            List<List<ShapePoint>> openPaths,
            List<string> warnings)
        {
            // Leftovers are null here, so any open path that cannot be closed is dropped and
            // counted in a warning.
            ChainOpenPaths(openPaths, closedLoops, leftovers: null, warnings);
            // Recentring happens before classification. Containment does not depend on
            // translation, so the roles are unaffected.
            Recentre(closedLoops);

            return AssignRoles(closedLoops);
        }

        /// <summary>
        /// Chains open paths into closed loops only - leftover chains stay in
        /// <paramref name="leftovers"/> instead of being reported as dropped.
        /// </summary>
        public static void ChainIntoLoops(
            List<List<ShapePoint>> openPaths,
            List<List<ShapePoint>> closedLoops,
            List<List<ShapePoint>> leftovers,
            List<string> warnings)
        {
            ChainOpenPaths(openPaths, closedLoops, leftovers, warnings);
        }

        private static bool Near(ShapePoint a, ShapePoint b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            // Squared distance is compared against squared tolerance, which avoids a square root.
            // Two points 0.0008 in apart are joined.
            const double tolerance = JoinToleranceInches * JoinToleranceInches;
            return dx * dx + dy * dy <= tolerance;
        }

        /// <summary>
        /// Chains open paths into closed loops with a greedy grow-from-either-end strategy.
        /// Reversing a whole path before appending changes nothing downstream - roles are
        /// assigned by containment.
        /// </summary>
        private static void ChainOpenPaths(
            List<List<ShapePoint>> open,
            List<List<ShapePoint>> closed,
            List<List<ShapePoint>> leftovers,
            List<string> warnings)
        {
            // Only the outer list is copied. The path lists themselves are reversed, trimmed and
            // extended in place, so the caller's open paths are modified.
            var pool = new List<List<ShapePoint>>(open);
            int dropped = 0;

            while (pool.Count > 0)
            {
                var chain = pool[0];
                pool.RemoveAt(0);

                bool grew = true;
                while (grew)
                {
                    grew = false;

                    // A chain with fewer than 3 points cannot enclose an area, so it keeps growing
                    // even if its ends touch.
                    if (Near(chain[0], chain[chain.Count - 1]) && chain.Count >= 3)
                    {
                        break; // already closed where it stands
                    }

                    for (int i = 0; i < pool.Count; i++)
                    {
                        var candidate = pool[i];
                        var chainEnd = chain[chain.Count - 1];

                        if (Near(chainEnd, candidate[0]))
                        {
                            // The candidate's first point duplicates the chain's end, so it is
                            // skipped. The other branches drop the shared point the same way.
                            chain.AddRange(candidate.GetRange(1, candidate.Count - 1));
                        }
                        else if (Near(chainEnd, candidate[candidate.Count - 1]))
                        {
                            candidate.Reverse();
                            chain.AddRange(candidate.GetRange(1, candidate.Count - 1));
                        }
                        else if (Near(chain[0], candidate[candidate.Count - 1]))
                        {
                            candidate.RemoveAt(candidate.Count - 1);
                            chain.InsertRange(0, candidate);
                        }
                        else if (Near(chain[0], candidate[0]))
                        {
                            candidate.Reverse();
                            candidate.RemoveAt(candidate.Count - 1);
                            chain.InsertRange(0, candidate);
                        }
                        else
                        {
                            continue;
                        }

                        pool.RemoveAt(i);
                        grew = true;
                        // The scan restarts from the beginning after each join, because the
                        // chain's ends have moved.
                        break;
                    }
                }

                if (chain.Count >= 3 && Near(chain[0], chain[chain.Count - 1]))
                {
                    // The closing point duplicates the first one, so it is removed. Stored loops
                    // are therefore implicitly closed.
                    chain.RemoveAt(chain.Count - 1);
                    closed.Add(chain);
                }
                else if (leftovers != null)
                {
                    leftovers.Add(chain);
                }
                else
                {
                    dropped++;
                }
            }

            if (dropped > 0)
            {
                warnings.Add(
                    "Dropped " + dropped + " open path(s) that could not be joined into a closed "
                    + "loop. Gaps wider than "
                    + JoinToleranceInches.ToString("0.####", CultureInfo.InvariantCulture)
                    + " in are not bridged - check the profile for unjoined corners.");
            }
        }

        private static void Recentre(List<List<ShapePoint>> loops)
        {
            var all = new List<ShapePoint>();
            foreach (var loop in loops)
            {
                all.AddRange(loop);
            }

            // If no offset is available, the loops are left where they are.
            if (!ShapeGeometry.TryGetRecentreOffset(all, out double dx, out double dy))
            {
                return;
            }

            foreach (var loop in loops)
            {
                for (int i = 0; i < loop.Count; i++)
                {
                    loop[i] = new ShapePoint(loop[i].X - dx, loop[i].Y - dy);
                }
            }
        }

        private static List<ShapeContour> AssignRoles(List<List<ShapePoint>> loops)
        {
            // Nesting depth by containment, with the points-inside-over-50% rule.
            // Odd depth = a hole through solid, even depth = solid.
            var depths = new int[loops.Count];
            // This costs O(loops²) containment tests. A loop's depth is the number of other loops
            // that contain it.
            for (int i = 0; i < loops.Count; i++)
            {
                for (int j = 0; j < loops.Count; j++)
                {
                    if (i != j && IsLoopInside(loops[i], loops[j]))
                    {
                        depths[i]++;
                    }
                }
            }

            // Deterministic canonical order: ascending nesting depth (outermost first), then
            // original order within a depth.
            var indices = new List<int>();
            for (int i = 0; i < loops.Count; i++)
            {
                indices.Add(i);
            }

            // List.Sort is not stable, so the original index is used as an explicit tiebreak.
            indices.Sort((a, b) =>
            {
                int byDepth = depths[a].CompareTo(depths[b]);
                return byDepth != 0 ? byDepth : a.CompareTo(b);
            });

            var result = new List<ShapeContour>(loops.Count);
            foreach (int i in indices)
            {
                // For example, an outer face at depth 0 is Solid, a bore inside it at depth 1 is a
                // Hole, and an island inside that bore at depth 2 is Solid again.
                var role = depths[i] % 2 == 0 ? ContourRole.Propellant : ContourRole.Void;
                result.Add(new ShapeContour(role, loops[i]));
            }

            return result;
        }

        private static bool IsLoopInside(List<ShapePoint> inner, List<ShapePoint> outer)
        {
            int inside = 0;
            // Up to 9 probes are spread evenly by index. For a 20-point loop they fall at indices
            // 0, 2, 4, 6, 8, 11, 13, 15 and 17.
            int total = Math.Min(ContainmentProbes, inner.Count);

            for (int p = 0; p < total; p++)
            {
                var probe = inner[(int)((long)p * inner.Count / total)];
                if (ContainsPoint(outer, probe))
                {
                    inside++;
                }
            }

            // A strict majority is required, so 5 of 9 probes must be inside. This stops a few
            // probes lying on a shared edge from deciding the result.
            return inside * 2 > total;
        }

        // Ray-casting parity test.
        private static bool ContainsPoint(List<ShapePoint> loop, ShapePoint p)
        {
            bool result = false;
            // j starts on the last point, so the closing edge back to point 0 is tested. The last
            // point is not stored as a duplicate of the first.
            int j = loop.Count - 1;

            for (int i = 0; i < loop.Count; j = i++)
            {
                // The half-open comparison counts a vertex lying on the ray only once. It also
                // guarantees the two Y values differ, so the division below is never by zero.
                if ((loop[i].Y > p.Y) != (loop[j].Y > p.Y))
                {
                    double cross = (loop[j].X - loop[i].X) * (p.Y - loop[i].Y)
                                   / (loop[j].Y - loop[i].Y) + loop[i].X;
                    if (p.X < cross)
                    {
                        result = !result;
                    }
                }
            }

            return result;
        }
    }
}
