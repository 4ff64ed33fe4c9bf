/*
 * Holds a custom grain cross-section as a list of closed contours, each marked as propellant or
 * void, with points measured from the motor axis at the origin. Contours are written to and read
 * back from text as "x,y" pairs. The shape can be scaled about the origin and hashed by its
 * geometry. Validate checks it against a grain diameter and returns the first problem it finds as
 * a message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PelteTix.Core
{
    /// <summary>
    /// One closed 2D contour of a custom-grain cross-section, in the plane perpendicular to the motor
    /// axis (<see cref="ShapePoint.X"/> = radial distance <c>r</c>, <see cref="ShapePoint.Y"/> =
    /// the other in-plane axis), tagged as propellant or void.
    /// </summary>
    public sealed class ShapeContour
    {
        public ShapeContour(ContourRole role, IList<ShapePoint> points)
        {
            if (points == null) throw new ArgumentNullException("points");
            Role = role;
            // The points are copied into a new array, so later changes to the caller's list do not
            // reach this contour.
            ShapePoint[] copy = new ShapePoint[points.Count];
            points.CopyTo(copy, 0);
            Points = copy;
        }

        public ContourRole Role { get; private set; }
        public ShapePoint[] Points { get; private set; }

        /// <summary>
        /// Shoelace formula. Unit square (0,0),(1,0),(1,1),(0,1) sums 0+0+1+1=2, giving area 1. The
        /// sign flips with winding order, so callers that only need the size take the absolute
        /// value.
        /// </summary>
        public double SignedArea()
        {
            double sum = 0;
            // j starts at the last vertex, so the edge closing the contour back to the first point
            // is included.
            int j = Points.Length - 1;
            for (int i = 0; i < Points.Length; j = i++)
                sum += Points[j].X * Points[i].Y - Points[i].X * Points[j].Y;
            return sum / 2.0;
        }

        /// <summary>Point list as "x,y x,y …" for XML attributes.</summary>
        public string FormatPoints()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < Points.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                // The "R" format gives a text that parses back to the same double, so ParsePoints
                // restores the exact coordinates and ContentHash stays the same.
                sb.Append(Points[i].X.ToString("R", CultureInfo.InvariantCulture));
                sb.Append(',');
                sb.Append(Points[i].Y.ToString("R", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        public static ShapeContour ParsePoints(ContourRole role, string text)
        {
            List<ShapePoint> points = new List<ShapePoint>();
            // Null or blank text gives a contour with no points. Validate rejects that later
            // because it has fewer than 3 points.
            if (text != null)
            {
                string[] tokens = text.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string t in tokens)
                {
                    // A token with no comma, or with more than one, throws. "1,2,3" fails here
                    // instead of being read as a point.
                    string[] parts = t.Split(',');
                    if (parts.Length != 2) throw new FormatException("Custom grain contour point '" + t + "' is not a 'x,y' pair.");
                    double x, y;
                    if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                        || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                        throw new FormatException("Custom grain contour point '" + t + "' has a coordinate that isn't a number.");
                    points.Add(new ShapePoint(x, y));
                }
            }
            return new ShapeContour(role, points);
        }
    }

    public sealed class CustomGrainShape
    {
        public CustomGrainShape(string name, IList<ShapeContour> contours)
        {
            if (contours == null) throw new ArgumentNullException("contours");
            // A null name is stored as "", so Name is never null.
            Name = name ?? "";
            ShapeContour[] copy = new ShapeContour[contours.Count];
            contours.CopyTo(copy, 0);
            Contours = copy;
        }

        public string Name { get; private set; }
        public ShapeContour[] Contours { get; private set; }

        /// <summary>Largest vertex radius across every contour — must be within the motor's grain radius.</summary>
        public double MaxRadius()
        {
            // Starts at 0, so a shape with no points reports radius 0.
            double max = 0;
            foreach (ShapeContour c in Contours)
                foreach (ShapePoint p in c.Points)
                {
                    double rr = Math.Sqrt(p.X * p.X + p.Y * p.Y);
                    if (rr > max) max = rr;
                }
            return max;
        }

        /// <summary>Copy with every vertex multiplied by <paramref name="factor"/>.</summary>
        public CustomGrainShape ScaledBy(double factor)
        {
            ShapeContour[] scaled = new ShapeContour[Contours.Length];
            for (int i = 0; i < Contours.Length; i++)
            {
                ShapeContour c = Contours[i];
                ShapePoint[] pts = new ShapePoint[c.Points.Length];
                for (int j = 0; j < pts.Length; j++)
                    pts[j] = new ShapePoint(c.Points[j].X * factor, c.Points[j].Y * factor);
                scaled[i] = new ShapeContour(c.Role, pts);
            }
            return new CustomGrainShape(Name, scaled);
        }

        /// <summary>FNV-1a over the point *content* — the roles and every vertex's exact bits —
        /// so shapes with identical geometry hash alike.</summary>
        public long ContentHash()
        {
            // 64-bit FNV offset basis. The Name is not hashed, and the contour order and point
            // order both change the result.
            ulong h = 14695981039346656037ul;
            foreach (ShapeContour c in Contours)
            {
                h = Mix(h, (ulong)c.Role, 1099511628211ul);
                // The point count is mixed in between contours, so the same points split among
                // contours in a different way give a different hash.
                h = Mix(h, (ulong)c.Points.Length, 1099511628211ul);
                foreach (ShapePoint p in c.Points)
                {
                    // The raw bits are hashed, so 0.0 and -0.0 produce different hashes.
                    h = Mix(h, (ulong)BitConverter.DoubleToInt64Bits(p.X), 1099511628211ul);
                    h = Mix(h, (ulong)BitConverter.DoubleToInt64Bits(p.Y), 1099511628211ul);
                }
            }
            return (long)h;
        }

        private static ulong Mix(ulong hash, ulong value, ulong prime)
        {
            // Feeds the value's 8 bytes from lowest to highest, XOR first and then multiply, one
            // byte per round.
            for (int i = 0; i < 8; i++) { hash ^= (value >> (i * 8)) & 0xFF; hash *= prime; }
            return hash;
        }

        /// <returns>A reason this shape can't drive a motor of <paramref name="grainDiameter"/> OD,
        /// or null when it's usable.</returns>
        public string Validate(double grainDiameter, double radiusTolerance)
        {
            // Checks run in a fixed order and the first failure is returned. Per-contour problems
            // are reported before the diameter is checked.
            if (Contours.Length == 0) return "Custom grain shape has no contours - it needs at least an outer propellant boundary.";
            bool hasPropellant = false;
            for (int i = 0; i < Contours.Length; i++)
            {
                ShapeContour c = Contours[i];
                if (c.Role == ContourRole.Propellant) hasPropellant = true;
                // Contours are numbered from 1 in messages.
                if (c.Points.Length < 3) return "Custom grain contour " + (i + 1) + " has only " + c.Points.Length + " point(s) - a closed contour needs at least 3.";
                foreach (ShapePoint p in c.Points)
                    if (double.IsNaN(p.X) || double.IsNaN(p.Y) || double.IsInfinity(p.X) || double.IsInfinity(p.Y))
                        return "Custom grain contour " + (i + 1) + " has a point that isn't a finite coordinate.";
                // Only an area of exactly zero is rejected. A sliver with a tiny area passes.
                if (Math.Abs(c.SignedArea()) <= 0) return "Custom grain contour " + (i + 1) + " encloses no area - its points are coincident or colinear.";
            }
            if (!hasPropellant) return "Custom grain shape has no propellant contour - every contour is a void, so there is nothing to burn.";
            if (grainDiameter <= 0) return "Custom grain needs a diameter greater than zero.";
            double maxR = MaxRadius(), gr = grainDiameter / 2.0;
            // Diameter 2 with tolerance 0.01 gives radius 1. A maxR of 1.005 passes, while 1.02
            // fails and suggests a diameter of 2.04.
            if (maxR > gr + radiusTolerance)
                return "Custom grain shape extends " + maxR.ToString("0.###") + " from the axis, past the grain radius (" + gr.ToString("0.###") + "). Increase the grain diameter to at least " + (maxR * 2).ToString("0.###") + ", or move the shape's outer points inward.";
            return null;
        }
    }
}
