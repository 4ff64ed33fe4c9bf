using System;
using System.Collections.Generic;
using System.Globalization;

namespace PelteTix.Core;

/// <summary>
/// Turns the open fragments of a part profile into one revolvable outline.
/// </summary>
/// <remarks>
///     <para>
///     A drawn half-section usually carries its centreline as a straight fragment, or has none at
///     all. This assembler finds the candidate axes from geometry alone: straight fragments first,
///     longest first, and the drawing's own X axis as an inferred fallback.
///     </para>
///     <para>
///     The closed outline is then projected onto the chosen axis: every point becomes an axial
///     position and a depth from the axis, and the result is the planar half-profile that is revolved
///     into the grain.
///     </para>
/// </remarks>
public static class MeridionalProfileAssembly
{
    /// <summary>
    /// Shared tolerance in drawing units for straightness, for zero-length fragments, for touching
    /// the axis and for straddling y = 0.
    /// </summary>
    private const double OnAxisToleranceInches = 0.001;

    /// <summary>
    ///     Straight fragments lying along an axis, the strongest evidence of which is the centreline.
    /// </summary>
    /// <remarks>
    ///     A fragment is an axis candidate when all of its points lie within the tolerance of its own
    ///     chord. Only straight pieces qualify: the centreline is drawn as a line, so a curve that
    ///     happens to pass near a straight line does not create a second axis. When the drawing has no
    ///     straight fragment at all, the drawing's X axis qualifies as the fallback, provided the
    ///     outline does not straddle it.
    /// </remarks>
    public static List<MeridionalAxis> FindAxisCandidates(List<List<ShapePoint>> leftovers, List<ShapePoint> loop)
    {
        var candidates = new List<MeridionalAxis>();
        if (leftovers != null)
        {
            foreach (List<ShapePoint> fragment in leftovers)
            {
                if (fragment == null || fragment.Count < 2 || !IsStraight(fragment))
                    continue;

                ShapePoint a = fragment[0];
                ShapePoint b = fragment[fragment.Count - 1];
                double ex = b.X - a.X;
                double ey = b.Y - a.Y;
                // A fragment whose ends coincide has no direction, so it cannot serve as an axis
                // even when its points are collinear.
                if (Math.Sqrt(ex * ex + ey * ey) <= OnAxisToleranceInches)
                    continue;
                candidates.Add(new MeridionalAxis(a.X, a.Y, b.X, b.Y, null, false));
            }
        }

        // Longest first: when several straight fragments lie along a line, the longest is the one the
        // draftsman laid out across the full length rather than a piece of it.
        candidates.Sort((p, q) => q.Length.CompareTo(p.Length));
        // Labels are assigned after sorting; a lone candidate gets a generic label, while several
        // are told apart by their endpoints, formatted to three decimals in invariant culture.
        for (int i = 0; i < candidates.Count; i++)
        {
            MeridionalAxis c = candidates[i];
            candidates[i] = new MeridionalAxis(
                c.X1, c.Y1, c.X2, c.Y2,
                candidates.Count == 1 ? "the line in the drawing" : "a line from " + Pt(c.X1, c.Y1) + " to " + Pt(c.X2, c.Y2),
                false);
        }

        // No straight line at all: fall back to the drawing's own X axis when the outline lies on one
        // side of it. Only inferred, and never when the outline straddles the X axis - then y = 0
        // cannot be a centreline.
        if (candidates.Count == 0 && loop != null && loop.Count > 0 && !StraddlesY(loop, 0))
        {
            double minX = double.MaxValue;
            double maxX = double.MinValue;
            foreach (ShapePoint s in loop)
            {
                if (s.X < minX) minX = s.X;
                if (s.X > maxX) maxX = s.X;
            }
            // An outline with no width in X would give a zero-length axis, which Build rejects, so
            // no fallback is offered in that case.
            if (maxX > minX)
                candidates.Add(new MeridionalAxis(minX, 0, maxX, 0, "the drawing's X axis (y = 0)", true));
        }

        return candidates;
    }

    /// <summary>
    ///     Gives an axis the direction grain is laid out along: the head end of the grain first.
    /// </summary>
    /// <remarks>
    ///     A mostly vertical axis is made to point down (decreasing Y); any other axis is made to
    ///     point along increasing X.
    /// </remarks>
    public static MeridionalAxis OrientHeadToAft(MeridionalAxis axis)
    {
        if (axis == null)
            throw new ArgumentNullException(nameof(axis));

        double dx = axis.X2 - axis.X1;
        double dy = axis.Y2 - axis.Y1;
        // Ties go to the X rule: a 45-degree axis counts as horizontal and is made to point along
        // increasing X.
        bool alreadyHeadFirst = Math.Abs(dy) > Math.Abs(dx) ? dy < 0 : dx > 0;
        return alreadyHeadFirst
            ? axis
            : new MeridionalAxis(axis.X2, axis.Y2, axis.X1, axis.Y1, axis.Label, axis.Inferred);
    }

    /// <summary>
    ///     Builds the revolved outline from a closed outline and its axis, mapping every point to
    ///     planar (z, depth_from_axis).
    /// </summary>
    /// <param name="loop">
    ///     The closed outline. May touch the axis - a drawing whose half-section ends on its
    ///     centreline - but must not cross it.
    /// </param>
    /// <param name="axis">The axis of revolution. <see cref="OrientHeadToAft"/> is applied first.</param>
    /// <param name="flip">Whether the axial positions are mirrored.</param>
    /// <param name="warnings">Receives notes about the assembly when not null.</param>
    public static MeridionalOutline Build(List<ShapePoint> loop, MeridionalAxis axis, bool flip, List<string> warnings)
    {
        if (loop == null)
            throw new ArgumentNullException(nameof(loop));
        if (axis == null)
            throw new ArgumentNullException(nameof(axis));
        if (loop.Count < 3)
            throw new InvalidOperationException("A profile needs at least three points to enclose any propellant.");

        axis = OrientHeadToAft(axis);
        double ax = axis.X1;
        double ay = axis.Y1;
        double dx = axis.X2 - axis.X1;
        double dy = axis.Y2 - axis.Y1;
        double length = Math.Sqrt(dx * dx + dy * dy);
        // Written as a negated comparison so that a NaN length is also rejected, not only zero.
        if (!(length > 0))
            throw new InvalidOperationException("The nominated axis has no length, so it does not define a direction.");
        dx /= length;
        dy /= length;

        int count = loop.Count;
        double[] axialLine = new double[count];
        double[] perpLine = new double[count];
        double extent = 0;
        for (int i = 0; i < count; i++)
        {
            double px = loop[i].X - ax;
            double py = loop[i].Y - ay;
            // Axial position is the projection on the unit axis; the perpendicular is the 2D cross
            // product, signed by the side of the axis.
            axialLine[i] = px * dx + py * dy;
            perpLine[i] = dx * py - dy * px;
            double a = Math.Abs(perpLine[i]);
            if (a > extent) extent = a;
        }

        // Negated comparison again, so NaN coordinates land here rather than passing as a valid
        // extent.
        if (!(extent > OnAxisToleranceInches))
            throw new InvalidOperationException(
                "The profile lies along the nominated axis, so it encloses no propellant. Check that the "
              + "axis is the centreline rather than an edge of the profile.");

        // Which side of the axis the outline is on. A fragment lying along the axis has perp 0, so the
        // sign is taken from the far points, which cannot be on the line when the outline has extent.
        double side = 0;
        for (int i = 0; i < count; i++)
        {
            // Exact equality is sound because extent was copied from one of these same absolute
            // values, so at least one point matches.
            if (Math.Abs(perpLine[i]) != extent) continue;
            side = perpLine[i] > 0 ? 1 : -1;
            break;
        }

        var depths = new double[count];
        for (int i = 0; i < count; i++)
        {
            double d = perpLine[i] * side;
            // Points a hair past the axis, within tolerance, are clamped to zero depth rather than
            // rejected, so an outline drawn onto the centreline still builds.
            if (d < -OnAxisToleranceInches)
                throw new InvalidOperationException(
                    "The profile crosses the nominated axis, so it is not a half-section. A revolved profile is drawn on "
                  + "one side of the axis only - if this is a full section, delete the half on the far side, or nominate "
                  + "the drawing's centreline instead of one of its edges.");
            depths[i] = d < 0 ? 0 : d;
        }

        // Mirroring happens after the depth checks, so flipping never changes which side counts as
        // the half-section.
        if (flip)
        {
            for (int i = 0; i < count; i++)
                axialLine[i] = -axialLine[i];
        }

        MeridionalOutline outline = MeridionalOutline.FromProfile(axialLine, depths);

        if (warnings != null)
        {
            if (axis.Inferred)
                warnings.Add("No centreline was found in the drawing, so "
                    + axis.Label
                    + " was used as the axis. Check the bore and outer diameters below before accepting.");
            // The extent test is always true here after the throw above; the real condition is any
            // point within tolerance of the axis.
            if (extent > 0 && MinAbs(perpLine) <= OnAxisToleranceInches)
                warnings.Add("The profile touches the axis, so the bore is closed at that point. Only a cavity "
                    + "connected to the aft end will burn.");
        }

        return outline;
    }

    private static double MinAbs(double[] values)
    {
        double min = double.MaxValue;
        for (int i = 0; i < values.Length; i++)
        {
            double a = Math.Abs(values[i]);
            if (a < min) min = a;
        }
        return min;
    }

    private static bool IsStraight(List<ShapePoint> path)
    {
        // Callers guarantee at least two points; with only two the loop below is empty and any
        // non-degenerate pair is straight.
        ShapePoint a = path[0];
        ShapePoint b = path[path.Count - 1];
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        double length = Math.Sqrt(dx * dx + dy * dy);
        if (!(length > 0))
            return false;
        dx /= length;
        dy /= length;

        for (int i = 1; i < path.Count - 1; i++)
        {
            double px = path[i].X - a.X;
            double py = path[i].Y - a.Y;
            if (Math.Abs(dx * py - dy * px) > OnAxisToleranceInches)
                return false;
        }
        return true;
    }

    private static bool StraddlesY(List<ShapePoint> loop, double y)
    {
        bool above = false;
        bool below = false;
        foreach (ShapePoint p in loop)
        {
            // Points within tolerance of the line count as neither side, so an outline that only
            // touches y = 0 does not straddle it.
            if (p.Y > y + OnAxisToleranceInches) above = true;
            else if (p.Y < y - OnAxisToleranceInches) below = true;
            if (above && below) return true;
        }
        return false;
    }

    // ---- formatting -----------------------------------------------------------

    private static string Fmt(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    private static string Pt(double x, double y) => "(" + Fmt(x) + ", " + Fmt(y) + ")";
}
