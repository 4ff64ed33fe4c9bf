using System;
using System.Collections.Generic;

namespace PelteTix.Core;

/// <summary>
/// Curves flattened to polylines for grain outlines: circles, ellipses, arcs and Bézier segments.
/// </summary>
/// <remarks>
/// Round shapes are sampled on a regular angular grid of <see cref="SegmentsFor"/> steps, and the
/// sampled vertices are pushed out by √(d / sin d) for a step of d radians, so the polygon encloses
/// the true curve's area rather than the smaller inscribed one. Arc endpoints are the one exception
/// when asked for: they can be put exactly on the curve, where straight edges meet it.
/// </remarks>
public static class ShapeGeometry
{
    /// <summary>Largest gap allowed between a chord and the arc it replaces, in drawing units.</summary>
    private const double ChordTolerance = 0.0005;

    /// <summary>A full circle never takes fewer than this many segments, however small: 71 keeps every
    /// chord's midpoint, at cos(π/n) of the vertex radius, beyond 0.999 of it, where the 3-D burn field
    /// still counts an edge as the case wall.</summary>
    private const int MinFullCircleSegments = 71;
    private const int MaxFullCircleSegments = 1024;
    private const int MaxCurveSegments = 256;

    /// <summary>
    /// How many straight segments approximate an arc of <paramref name="radius"/> over
    /// <paramref name="sweep"/> radians: enough to keep every chord within the tolerance of the arc,
    /// on a full-circle grid of 71 to 1024 steps. 0 when there is no arc to draw.
    /// </summary>
    public static int SegmentsFor(double radius, double sweep)
    {
        double turn = Math.Abs(sweep);
        if (!(radius > 0.0) || !(turn > 0.0) || double.IsInfinity(radius) || double.IsInfinity(turn)) return 0;

        // A chord over step θ sits r(1 - cos(θ/2)) inside the arc; the step that meets the
        // tolerance sets the full-circle count. Example: r = 1 gives θ ≈ 0.063, so 100 segments.
        int full = MaxFullCircleSegments;
        if (ChordTolerance < radius)
        {
            double step = 2.0 * Math.Acos(1.0 - ChordTolerance / radius);
            full = (int)Math.Ceiling(2.0 * Math.PI / step);
        }
        if (full < MinFullCircleSegments) full = MinFullCircleSegments;
        if (full > MaxFullCircleSegments) full = MaxFullCircleSegments;

        int n = (int)Math.Ceiling(full * turn / (2.0 * Math.PI) - 1e-9);
        return n < 1 ? 1 : n;
    }

    /// <summary>A closed circle, counter-clockwise from the +x direction, with no repeated point.</summary>
    public static List<ShapePoint> Circle(double cx, double cy, double radius) => Ellipse(cx, cy, radius, radius, 0.0);

    /// <summary>
    /// A closed ellipse with semi-axes <paramref name="rx"/> and <paramref name="ry"/>, the rx axis
    /// turned <paramref name="rotation"/> radians from +x; counter-clockwise, no repeated point.
    /// </summary>
    public static List<ShapePoint> Ellipse(double cx, double cy, double rx, double ry, double rotation)
    {
        int n = SegmentsFor(Math.Max(rx, ry), 2.0 * Math.PI);
        var pts = new List<ShapePoint>(n);
        if (n < 3 || !(rx > 0.0) || !(ry > 0.0)) return pts;
        double d = 2.0 * Math.PI / n;
        double scale = AreaScale(d);
        double cosRot = Math.Cos(rotation), sinRot = Math.Sin(rotation);
        for (int k = 0; k < n; k++)
        {
            double t = k * d;
            pts.Add(EllipsePoint(cx, cy, rx * scale, ry * scale, cosRot, sinRot, t));
        }
        return pts;
    }

    /// <summary>
    /// Appends a circular arc from <paramref name="startAngle"/> over <paramref name="sweep"/> radians
    /// (negative turns clockwise). The endpoints are written only when included; with
    /// <paramref name="correctEndpoints"/> they lie exactly on the circle instead of on the
    /// area-corrected radius of the points between.
    /// </summary>
    public static void AppendArc(List<ShapePoint> pts, double cx, double cy, double radius,
        double startAngle, double sweep, bool includeStart, bool includeEnd, bool correctEndpoints)
    {
        AppendEllipticalArc(pts, cx, cy, radius, radius, 0.0, startAngle, sweep, includeStart, includeEnd, correctEndpoints);
    }

    /// <summary>
    /// Appends an arc of the ellipse with semi-axes <paramref name="rx"/>, <paramref name="ry"/> turned
    /// <paramref name="rotation"/> radians, from parametric angle <paramref name="startAngle"/> over
    /// <paramref name="sweep"/>. Endpoints as in <see cref="AppendArc"/>.
    /// </summary>
    public static void AppendEllipticalArc(List<ShapePoint> pts, double cx, double cy, double rx, double ry,
        double rotation, double startAngle, double sweep, bool includeStart, bool includeEnd, bool correctEndpoints)
    {
        if (pts == null) throw new ArgumentNullException(nameof(pts));
        double cosRot = Math.Cos(rotation), sinRot = Math.Sin(rotation);
        int n = SegmentsFor(Math.Max(Math.Abs(rx), Math.Abs(ry)), sweep);
        // A degenerate arc is a point: only the endpoints it was asked for are written.
        if (n < 1)
        {
            if (includeStart) pts.Add(EllipsePoint(cx, cy, rx, ry, cosRot, sinRot, startAngle));
            if (includeEnd) pts.Add(EllipsePoint(cx, cy, rx, ry, cosRot, sinRot, startAngle + sweep));
            return;
        }

        double d = sweep / n;
        double scale = AreaScale(Math.Abs(d));
        double endScale = correctEndpoints ? 1.0 : scale;
        if (includeStart) pts.Add(EllipsePoint(cx, cy, rx * endScale, ry * endScale, cosRot, sinRot, startAngle));
        for (int k = 1; k < n; k++)
            pts.Add(EllipsePoint(cx, cy, rx * scale, ry * scale, cosRot, sinRot, startAngle + k * d));
        if (includeEnd) pts.Add(EllipsePoint(cx, cy, rx * endScale, ry * endScale, cosRot, sinRot, startAngle + sweep));
    }

    /// <summary>
    /// Appends a cubic Bézier from <paramref name="from"/> (already in the list, so not repeated)
    /// through controls <paramref name="c1"/>, <paramref name="c2"/> to <paramref name="to"/>, which
    /// is written last.
    /// </summary>
    public static void AppendCubicBezier(List<ShapePoint> pts, ShapePoint from, ShapePoint c1, ShapePoint c2, ShapePoint to)
    {
        if (pts == null) throw new ArgumentNullException(nameof(pts));
        // The second differences of the control points bound how far the curve strays from its
        // chords: n segments keep within (3/4)·M/n², so n = √(0.75·M / tolerance).
        double m = Math.Max(SecondDifference(from, c1, c2), SecondDifference(c1, c2, to));
        int n = CurveSegments(0.75 * m);
        for (int k = 1; k < n; k++)
        {
            double t = (double)k / n, u = 1.0 - t;
            double a = u * u * u, b = 3.0 * u * u * t, c = 3.0 * u * t * t, e = t * t * t;
            pts.Add(new ShapePoint(a * from.X + b * c1.X + c * c2.X + e * to.X,
                                   a * from.Y + b * c1.Y + c * c2.Y + e * to.Y));
        }
        pts.Add(to);
    }

    /// <summary>
    /// Appends a quadratic Bézier from <paramref name="from"/> (not repeated) through control
    /// <paramref name="c"/> to <paramref name="to"/>, which is written last.
    /// </summary>
    public static void AppendQuadraticBezier(List<ShapePoint> pts, ShapePoint from, ShapePoint c, ShapePoint to)
    {
        if (pts == null) throw new ArgumentNullException(nameof(pts));
        int n = CurveSegments(0.25 * SecondDifference(from, c, to));
        for (int k = 1; k < n; k++)
        {
            double t = (double)k / n, u = 1.0 - t;
            double a = u * u, b = 2.0 * u * t, e = t * t;
            pts.Add(new ShapePoint(a * from.X + b * c.X + e * to.X, a * from.Y + b * c.Y + e * to.Y));
        }
        pts.Add(to);
    }

    /// <summary>
    /// The offset that moves a set of points onto the origin: the centre of their bounding box. False,
    /// with a zero offset, when there are no points or any is not finite.
    /// </summary>
    public static bool TryGetRecentreOffset(IList<ShapePoint> points, out double dx, out double dy)
    {
        dx = 0.0;
        dy = 0.0;
        if (points == null || points.Count == 0) return false;
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (ShapePoint p in points)
        {
            if (!double.IsFinite(p.X) || !double.IsFinite(p.Y)) return false;
            if (p.X < minX) minX = p.X;
            if (p.X > maxX) maxX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.Y > maxY) maxY = p.Y;
        }
        dx = (minX + maxX) * 0.5;
        dy = (minY + maxY) * 0.5;
        return true;
    }

    /// <summary>√(d / sin d): the radius factor that gives a regular polygon of step d the circle's area.</summary>
    private static double AreaScale(double d) => d > 0.0 && d < Math.PI ? Math.Sqrt(d / Math.Sin(d)) : 1.0;

    private static ShapePoint EllipsePoint(double cx, double cy, double rx, double ry, double cosRot, double sinRot, double t)
    {
        double x = rx * Math.Cos(t), y = ry * Math.Sin(t);
        return new ShapePoint(cx + x * cosRot - y * sinRot, cy + x * sinRot + y * cosRot);
    }

    private static double SecondDifference(ShapePoint a, ShapePoint b, ShapePoint c)
    {
        double x = a.X - 2.0 * b.X + c.X, y = a.Y - 2.0 * b.Y + c.Y;
        return Math.Sqrt(x * x + y * y);
    }

    private static int CurveSegments(double bound)
    {
        if (!(bound > 0.0)) return 1;
        double n = Math.Ceiling(Math.Sqrt(bound / ChordTolerance));
        return n < 1 ? 1 : (n > MaxCurveSegments ? MaxCurveSegments : (int)n);
    }
}
