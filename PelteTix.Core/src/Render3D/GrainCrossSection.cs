using System;
using System.Collections.Generic;

namespace PelteTix.Core.Render3D
{
    /// <summary>
    /// The outline of a constant-cross-section grain: one two-dimensional shape that holds at
    /// every axial station.
    ///
    /// The outline is returned centred on the symmetry axis: a single solid
    /// <see cref="ContourRole.Propellant"/> contour, plus its bore void where the type has one,
    /// or the grain's own <see cref="CustomShape.Contours"/> as-is for a custom shape.  Types with
    /// no such cross-section are the caller's to exclude (<see cref="IsExtruded"/>).
    /// </summary>
    public static class GrainCrossSection
    {
        /// <summary>
        /// True for the constant-cross-section types, the ones <see cref="Build"/> accepts.
        /// </summary>
        public static bool IsExtruded(int grainType)
        {
            // Types 9 and 10 fall through to false, so Build rejects them; adding a type here also
            // needs a case in Build or AddVoids.
            switch (grainType)
            {
                case 1:
                case 2:
                case 3:
                case 4:
                case 5:
                case 6:
                case 7:
                case 8:
                case 11:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns contours centred on the axis; throws on a null grain, a non-extruded type, a
        /// custom grain without a shape, or a non-positive diameter.
        /// </summary>
        public static List<ShapeContour> Build(Grain grain)
        {
            if (grain == null) throw new ArgumentNullException("grain");
            int type = grain.GrainType;
            if (!IsExtruded(type))
                throw new InvalidOperationException(
                    "GrainCrossSection describes constant-section grains only; " + grain.GrainTypeText +
                    " has its own mesh producer.");

            if (type == 11)
            {
                if (grain.CustomShape == null)
                    throw new InvalidOperationException(
                        "Custom grain has no shape to mesh - check GeometryError first.");
                // A fresh list around the custom contours, so callers can add to it without
                // touching the grain's own array.
                List<ShapeContour> given = new List<ShapeContour>(grain.CustomShape.Contours.Length);
                given.AddRange(grain.CustomShape.Contours);
                return given;
            }

            // The check is written as !(R > 0) so a NaN diameter is rejected along with zero and
            // negatives.
            double R = grain.Diameter * 0.5;
            if (!(R > 0.0))
                throw new InvalidOperationException("Grain diameter must be positive to mesh a cross-section.");

            List<ShapeContour> c = new List<ShapeContour>(4);

            // Segment and slotted disc: one closed propellant outline, no separate void.
            if (type == 2) { AddOutline(c, SegmentRemainder(R, grain.Offset)); return c; }
            if (type == 5) { AddOutline(c, SlottedDisc(R, grain.Offset, grain.CoreDiameter * 0.5)); return c; }

            // The solid outer disc comes first, so the propellant contour is always at index 0 for
            // the bored types.
            c.Add(new ShapeContour(ContourRole.Propellant, ShapeGeometry.Circle(0.0, 0.0, R)));
            AddVoids(grain, type, R, c);
            return c;
        }

        private static void AddOutline(List<ShapeContour> contours, List<ShapePoint> points)
        {
            // A null or degenerate outline (for example a segment cut fully away) adds nothing,
            // leaving an empty list.
            if (points != null && points.Count >= 3)
                contours.Add(new ShapeContour(ContourRole.Propellant, points));
        }

        /// <summary>
        /// The bore void for the disc-like types; anything beyond the grain outline is clipped
        /// to it, except the centred round bore.
        /// </summary>
        private static void AddVoids(Grain grain, int type, double R, List<ShapeContour> contours)
        {
            // r2 is the bore radius; types 1, 8 and 3 add no void when it is zero or negative.
            double r2 = grain.CoreDiameter * 0.5;
            switch (type)
            {
                case 1:
                case 8:
                    // A centred round bore is never clipped: a bore wider than the grain stays as
                    // given.
                    if (r2 > 0.0) AddVoid(contours, ShapeGeometry.Circle(0.0, 0.0, r2), R, false);
                    break;
                case 3:
                    // The offset bore can poke past the wall, so it is clipped to the outer
                    // circle.
                    if (r2 > 0.0) AddVoid(contours, ShapeGeometry.Circle(grain.Offset, 0.0, r2), R, true);
                    break;
                case 6:
                    // The larger of Offset and CoreDiameter sets the arm reach, the smaller the
                    // arm width; e.g. 40 and 10 give reach 20, half-width 5.
                    AddVoid(contours, Plus(Math.Max(grain.Offset, grain.CoreDiameter) * 0.5,
                                           Math.Min(grain.Offset, grain.CoreDiameter) * 0.5), R, true);
                    break;
                case 4:
                    AddVoid(contours, Star(grain.StarPoints, grain.StarMajorWidth * 0.5,
                                           grain.StarMinorWidth * 0.5), R, true);
                    break;
                case 7:
                    // The fin tip radius is the core radius plus FinLength, and Offset serves as
                    // the full fin width here.
                    AddVoid(contours, Finocyl(r2, grain.FinLength + r2, grain.StarPoints,
                                              grain.Offset * 0.5), R, true);
                    break;
                default:
                    throw new InvalidOperationException(
                        "Unhandled extruded grain type " + type.ToString() + " in GrainCrossSection.");
            }
        }

        /// <summary>
        /// Appends the void, optionally clipped to the outer circle, when it still has at least
        /// three points.
        /// </summary>
        private static void AddVoid(List<ShapeContour> contours, List<ShapePoint> points,
                                   double outerRadius, bool clip)
        {
            // Shape builders return null for non-positive sizes, which means no void at all.
            if (points == null || points.Count < 3) return;
            List<ShapePoint> p = clip ? ClipToCircle(points, outerRadius) : points;
            // Clipping can leave fewer than three points when the void lies wholly outside the
            // grain.
            if (p.Count >= 3) contours.Add(new ShapeContour(ContourRole.Void, p));
        }

        /// <summary>
        /// The part of a circle of <paramref name="radius"/> on the far side of the chord at
        /// x = <paramref name="cut"/>: the chord closed by the wall arc.
        /// </summary>
        /// <returns>The closed contour, or null when nothing of the grain remains.</returns>
        private static List<ShapePoint> SegmentRemainder(double radius, double cut)
        {
            // A chord at or beyond the wall cuts nothing off, so the whole circle remains.
            if (cut >= radius) return ShapeGeometry.Circle(0.0, 0.0, radius);
            if (cut <= -radius) return null;
            // kept is the angle from the +x axis to each chord end; e.g. cut 0.5, radius 1 gives
            // 60°, so the arc sweeps 240° on the far side.
            double kept = Math.Acos(cut / radius);
            double half = Math.Sqrt(radius * radius - cut * cut);
            // The chord runs upward from (cut, −half) to (cut, +half), then the arc continues
            // counter-clockwise from the upper end back to the lower end.
            List<ShapePoint> pts = new List<ShapePoint> { new ShapePoint(cut, -half), new ShapePoint(cut, half) };
            AppendWallArc(pts, radius, kept, 2.0 * Math.PI - 2.0 * kept);
            return pts;
        }

        private static List<ShapePoint> SlottedDisc(double radius, double depth, double halfWidth)
        {
            // With no slot depth or width the disc is whole.
            if (!(depth > 0.0) || !(halfWidth > 0.0)) return ShapeGeometry.Circle(0.0, 0.0, radius);
            double cut = radius - depth;
            double flat = radius * radius - halfWidth * halfWidth;
            // If the slot is as wide as the disc, or its floor lies beyond where the sides meet
            // the wall, the slot acts as a full-width cut at its floor.
            if (flat <= 0.0 || cut >= Math.Sqrt(flat)) return SegmentRemainder(radius, cut);
            // A floor at or past the far wall leaves no propellant.
            if (cut <= -radius) return null;
            // The slot reaches the wall: the circle from one slot side round to the other,
            // then down the slot to its floor and back.
            double ioa = Math.Sqrt(flat);
            // inlet is the angle where the slot sides meet the wall; the arc runs
            // counter-clockwise from the upper side round to the lower side.
            double inlet = Math.Atan2(halfWidth, ioa);
            List<ShapePoint> pts = new List<ShapePoint> { new ShapePoint(ioa, halfWidth) };
            AppendWallArc(pts, radius, inlet, 2.0 * Math.PI - 2.0 * inlet);
            pts.Add(new ShapePoint(ioa, -halfWidth));
            // The floor corners close the notch back to the first point at (ioa, halfWidth).
            pts.Add(new ShapePoint(cut, -halfWidth));
            pts.Add(new ShapePoint(cut, halfWidth));
            return pts;
        }

        /// <summary>The wall arc from <paramref name="fromAngle"/> over <paramref name="sweep"/>,
        /// at the circle's own vertex spacing, ends excluded.</summary>
        private static void AppendWallArc(List<ShapePoint> pts, double radius, double fromAngle, double sweep)
        {
            // Using the full circle's segment count puts arc vertices on the same angular grid as
            // ShapeGeometry.Circle, so outlines match where they meet.
            int n = ShapeGeometry.SegmentsFor(radius, 2.0 * Math.PI);
            if (n <= 0) return;
            double d = 2.0 * Math.PI / (double)n;
            // The vertices are pushed out by √(d/sin d) so the polygon's area matches the true
            // circle; e.g. 64 segments scale the radius by about 1.0016.
            double rf = radius * Math.Sqrt(d / Math.Sin(d));
            if (sweep > 0.0)
            {
                double end = fromAngle + sweep;
                // Starts at the first grid angle strictly past fromAngle; the end points are added
                // by the caller, so repeating them would produce duplicate vertices.
                int k = (int)Math.Floor(fromAngle / d) + 1;
                while (k * d <= fromAngle + 1.0e-12) k++;
                // The 1e-12 slack keeps a grid angle that lands on the end from being emitted
                // twice.
                for (; k * d < end - 1.0e-12; k++)
                    pts.Add(new ShapePoint(rf * Math.Cos(k * d), rf * Math.Sin(k * d)));
            }
            else
            {
                double end = fromAngle + sweep;
                // For a negative sweep the grid is walked downward, again skipping both ends.
                int k = (int)Math.Ceiling(fromAngle / d) - 1;
                while (k * d >= fromAngle - 1.0e-12) k--;
                for (; k * d > end + 1.0e-12; k--)
                    pts.Add(new ShapePoint(rf * Math.Cos(k * d), rf * Math.Sin(k * d)));
            }
        }

        private static List<ShapePoint> Rectangle(double x0, double x1, double y0, double y1)
        {
            return new List<ShapePoint> { new ShapePoint(x0, y0), new ShapePoint(x1, y0),
                                          new ShapePoint(x1, y1), new ShapePoint(x0, y1) };
        }

        /// <summary>
        /// The plus: four arms of the given reach and half-width.  A half-width at least as
        /// large as the reach gives the whole square.
        /// </summary>
        private static List<ShapePoint> Plus(double reach, double halfWidth)
        {
            if (!(reach > 0.0) || !(halfWidth > 0.0)) return null;
            // Once the arm half-width reaches the arm length, the arms fill the square.
            if (halfWidth >= reach) return Rectangle(-halfWidth, halfWidth, -halfWidth, halfWidth);
            // Twelve corners counter-clockwise, starting at the lower corner of the +x arm's end.
            double R1 = reach, R2 = halfWidth;
            return new List<ShapePoint>
            {
                new ShapePoint(R1, -R2), new ShapePoint(R1, R2), new ShapePoint(R2, R2),
                new ShapePoint(R2, R1), new ShapePoint(-R2, R1), new ShapePoint(-R2, R2),
                new ShapePoint(-R1, R2), new ShapePoint(-R1, -R2), new ShapePoint(-R2, -R2),
                new ShapePoint(-R2, -R1), new ShapePoint(R2, -R1), new ShapePoint(R2, -R2),
            };
        }

        /// <summary>
        /// The star: <paramref name="points"/> tips at <paramref name="majorRadius"/> and the
        /// same number of valleys at <paramref name="minorRadius"/>.
        /// </summary>
        private static List<ShapePoint> Star(int points, double majorRadius, double minorRadius)
        {
            // Fewer than one point or a non-positive radius gives no star, and AddVoid then skips
            // the void.
            if (points < 1 || !(majorRadius > 0.0) || !(minorRadius > 0.0)) return null;
            int n = points * 2;
            List<ShapePoint> pts = new List<ShapePoint>(n);
            for (int k = 0; k < n; k++)
            {
                double rad = (k % 2 == 0) ? majorRadius : minorRadius;
                // Tips sit at even k, starting on the +x axis, and valleys halfway between.
                double a = ((double)k / (double)n) * 2.0 * Math.PI;
                pts.Add(new ShapePoint(rad * Math.Cos(a), rad * Math.Sin(a)));
            }
            return pts;
        }

        /// <summary>
        /// The finocyl: each fin is a rectangle of half-width <paramref name="halfWidth"/>
        /// running from the core out to <paramref name="tipRadius"/>, with core wall arcs
        /// between the fins.  Fins at least as wide as the core take the union instead.
        /// </summary>
        private static List<ShapePoint> Finocyl(double coreRadius, double tipRadius,
                                                int count, double halfWidth)
        {
            if (!(coreRadius > 0.0)) return null;
            // With no fins or no width, only the round core remains.
            if (count < 1 || !(halfWidth > 0.0)) return ShapeGeometry.Circle(0.0, 0.0, coreRadius);
            // Fins at least as wide as the core, or whose roots overlap, have no core arc between
            // their roots, so a union of shapes is needed instead.
            if (halfWidth >= coreRadius || 2.0 * Math.Asin(halfWidth / coreRadius) > 2.0 * Math.PI / count)
                return FinocylUnion(coreRadius, tipRadius, count, halfWidth);
            // Fins that don't reach past the core add nothing.
            if (tipRadius <= coreRadius) return ShapeGeometry.Circle(0.0, 0.0, coreRadius);

            // alpha is the half-angle the fin root takes up on the core; e.g. half-width 1 on core
            // radius 2 gives 30°.
            double alpha = Math.Asin(halfWidth / coreRadius);
            // R·cos(α), formed as √(R² − h²).
            double ioa = Math.Sqrt(coreRadius * coreRadius - halfWidth * halfWidth);
            double mu = 2.0 * Math.PI / count;
            List<ShapePoint> pts = new List<ShapePoint>();
            for (int j = 0; j < count; j++)
            {
                double mid = j * mu;
                double cx = Math.Cos(mid), cy = Math.Sin(mid);
                double nx = -cy, ny = cx;               // unit normal across the fin
                pts.Add(new ShapePoint(ioa * cx - halfWidth * nx, ioa * cy - halfWidth * ny));
                pts.Add(new ShapePoint(tipRadius * cx - halfWidth * nx, tipRadius * cy - halfWidth * ny));
                pts.Add(new ShapePoint(tipRadius * cx + halfWidth * nx, tipRadius * cy + halfWidth * ny));
                pts.Add(new ShapePoint(ioa * cx + halfWidth * nx, ioa * cy + halfWidth * ny));
                // The core arc runs from this fin's root edge to the next fin's; if the fins
                // overlap at the root, no arc is drawn.
                double toStart = mid + alpha, toEnd = mid + mu - alpha;
                if (toEnd > toStart) ShapeGeometry.AppendArc(pts, 0.0, 0.0, coreRadius, toStart, toEnd - toStart, false, false, true);
            }
            return pts;
        }

        /// <summary>
        /// A finocyl whose fins are at least as wide as the core: the union of the core circle
        /// and the <paramref name="count"/> fin strips, keeping the largest outer loop.
        /// </summary>
        private static List<ShapePoint> FinocylUnion(double coreRadius, double tipRadius,
                                                     int count, double halfWidth)
        {
            // The strips reach at least the core radius so each one overlaps the circle.
            double outer = tipRadius > coreRadius ? tipRadius : coreRadius;
            List<IList<ShapePoint>> leaves = new List<IList<ShapePoint>>(count + 1);
            leaves.Add(ShapeGeometry.Circle(0.0, 0.0, coreRadius));
            double mu = 2.0 * Math.PI / count;
            for (int j = 0; j < count; j++)
            {
                double mid = j * mu;
                double cx = Math.Cos(mid), cy = Math.Sin(mid);
                double nx = -cy, ny = cx;
                List<ShapePoint> lens = new List<ShapePoint>(4);
                // Each strip starts at the centre, not at the core, so the union stays connected.
                lens.Add(new ShapePoint(-halfWidth * nx, -halfWidth * ny));
                lens.Add(new ShapePoint(outer * cx - halfWidth * nx, outer * cy - halfWidth * ny));
                lens.Add(new ShapePoint(outer * cx + halfWidth * nx, outer * cy + halfWidth * ny));
                lens.Add(new ShapePoint(halfWidth * nx, halfWidth * ny));
                leaves.Add(lens);
            }
            List<List<ShapePoint>> blobs = PolygonUnion.UnionOuterLoops(leaves);
            if (blobs.Count == 0) return ShapeGeometry.Circle(0.0, 0.0, coreRadius);
            // If the union splits into separate loops, only the one of largest area is kept; the
            // rest are dropped.
            List<ShapePoint> outerBlob = blobs[0];
            double outerArea = Math.Abs(SignedArea(outerBlob));
            for (int i = 1; i < blobs.Count; i++)
            {
                double a = Math.Abs(SignedArea(blobs[i]));
                // Written as !(a <= outerArea) so a NaN area also replaces the current one.
                if (!(a <= outerArea)) { outerArea = a; outerBlob = blobs[i]; }
            }
            return outerBlob;
        }

        /// <summary>
        /// Clips a polygon to the circle of <paramref name="radius"/> about the origin: inside
        /// vertices are kept, crossing edges get their points on the circle, and wall arcs are
        /// spliced in between an exit and the next entry, in the polygon's own winding.
        /// </summary>
        public static List<ShapePoint> ClipToCircle(List<ShapePoint> polygon, double radius)
        {
            List<ShapePoint> output = new List<ShapePoint>();
            if (polygon == null || polygon.Count < 3 || !(radius > 0.0)) return output;
            // The winding decides which way the inserted wall arcs turn, so the clipped outline
            // keeps the input's orientation.
            bool ccw = SignedArea(polygon) > 0.0;
            int n = polygon.Count;

            bool outside = false, inside = false;
            for (int i = 0; i < n; i++)
            {
                if (Radius(polygon[i]) > radius) outside = true; else inside = true;
            }
            // With every vertex inside, the polygon comes back unchanged as a copy.
            if (!outside) { output.AddRange(polygon); return output; }
            // With every vertex outside, the result is the full circle when the polygon encloses
            // it, otherwise empty; an edge cutting across the disc is not handled here.
            if (!inside) return ContainsOrigin(polygon) ? ShapeGeometry.Circle(0.0, 0.0, radius)
                                                        : output;

            double fromAngle = 0.0;
            bool mid = false;
            for (int i = 0; i < n; i++)
            {
                ShapePoint A = polygon[i];
                ShapePoint B = polygon[(i + 1) % n];
                bool a = Radius(A) <= radius, b = Radius(B) <= radius;
                if (a) output.Add(A);
                if (a == b) continue;
                ShapePoint x = CircleCrossing(A, B, radius, a);
                if (a)
                {
                    output.Add(x);
                    // Remembers where the outline left the circle, so the arc can be spliced in
                    // when it enters again.
                    fromAngle = Math.Atan2(x.Y, x.X);
                    mid = true;
                }
                else
                {
                    double toAngle = Math.Atan2(x.Y, x.X);
                    if (mid) AppendSweep(output, radius, fromAngle, toAngle, ccw);
                    mid = false;
                    output.Add(x);
                }
            }
            // An exit after the last entry in loop order wraps around, so its arc is closed at the
            // first entry and placed at the end of the list.
            if (mid)
            {
                // Close the open arc at the first edge that re-enters the circle.
                for (int i = 0; i < n; i++)
                {
                    ShapePoint A = polygon[i];
                    ShapePoint B = polygon[(i + 1) % n];
                    if (Radius(A) <= radius || Radius(B) > radius) continue;
                    ShapePoint x = CircleCrossing(A, B, radius, false);
                    AppendSweep(output, radius, fromAngle, Math.Atan2(x.Y, x.X), ccw);
                    break;
                }
            }
            return output;
        }

        private static void AppendSweep(List<ShapePoint> pts, double radius,
                                        double fromAngle, double toAngle, bool ccw)
        {
            double sweep = toAngle - fromAngle;
            // Forces the sweep to turn the polygon's way, adding a full turn if needed; equal
            // angles thus give a full turn, not zero.
            if (ccw) { while (sweep <= 0.0) sweep += 2.0 * Math.PI; }
            else { while (sweep >= 0.0) sweep -= 2.0 * Math.PI; }
            if (Math.Abs(sweep) < 1.0e-12) return;
            AppendWallArc(pts, radius, fromAngle, sweep);
        }

        /// <summary>Where the segment meets the circle: the larger root when leaving, the smaller
        /// when entering, clamped to the segment.</summary>
        private static ShapePoint CircleCrossing(ShapePoint a, ShapePoint b,
                                                 double radius, bool leaving)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double aa = dx * dx + dy * dy;
            // A zero-length edge has no crossing, so its start point is returned.
            if (aa <= 0.0) return a;
            double bb = 2.0 * (a.X * dx + a.Y * dy);
            double cc = a.X * a.X + a.Y * a.Y - radius * radius;
            double disc = bb * bb - 4.0 * aa * cc;
            // Rounding can make a tangent touch slightly negative; it is treated as a single
            // touching point.
            if (disc < 0.0) disc = 0.0;
            double root = Math.Sqrt(disc);
            double t1 = (-bb - root) / (2.0 * aa);
            double t2 = (-bb + root) / (2.0 * aa);
            double t = leaving ? t2 : t1;
            // Clamping keeps the crossing on the segment despite rounding.
            if (t < 0.0) t = 0.0;
            if (t > 1.0) t = 1.0;
            return new ShapePoint(a.X + dx * t, a.Y + dy * t);
        }

        private static double Radius(ShapePoint p) { return Math.Sqrt(p.X * p.X + p.Y * p.Y); }

        private static bool ContainsOrigin(List<ShapePoint> poly)
        {
            bool inside = false;
            int n = poly.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                // Even-odd ray cast from the origin along +x; an edge counts only when its ends
                // lie on opposite sides of y = 0.
                if ((poly[i].Y > 0.0) != (poly[j].Y > 0.0) &&
                    (poly[j].X - poly[i].X) * (0.0 - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X > 0.0)
                    inside = !inside;
            }
            return inside;
        }
        /// <summary>
        /// Signed area (positive counter-clockwise) by the shoelace formula.
        /// </summary>
        public static double SignedArea(IList<ShapePoint> pts)
        {
            double area = 0.0;
            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                ShapePoint a = pts[i];
                ShapePoint b = pts[(i + 1) % n];
                area += a.X * b.Y - b.X * a.Y;
            }
            return area * 0.5;
        }
    }
}
