using System;
using System.Collections.Generic;

namespace PelteTix.Core.Render3D;

/// <summary>
/// Builds a render mesh for a propellant grain by extruding its cross-section
/// along the grain's length.
///
/// Every outer boundary and perforation becomes a wall. Wall normals are shared
/// across a corner where the section turns by less than the crease angle, so
/// curves render smooth, and split where it turns by more, so sharp corners stay
/// sharp. Caps triangulate the same region at both ends.
/// </summary>
public static class ExtrudedGrainMesher
{
    public const double CreaseAngleDegrees = 30.0;

    public static GrainMesh Build(Grain grain)
    {
        if (grain == null)
            throw new ArgumentNullException(nameof(grain));

        return Build(GrainCrossSection.Build(grain), grain.Length);
    }

    /// <summary>
    /// Extrudes an arbitrary set of cross-section loops over the given length.
    /// Loops may come in either winding: outers are turned counter-clockwise and
    /// holes clockwise before meshing.
    /// </summary>
    public static GrainMesh Build(IList<ShapeContour> contours, double length)
    {
        if (contours == null)
            throw new ArgumentNullException(nameof(contours));
        // The negated comparison also rejects NaN, which a plain "length <= 0" test would let
        // through.
        if (!(length > 0.0))
            throw new ArgumentException("Grain length must be positive to extrude a section.", nameof(length));

        var outers = new List<List<ShapePoint>>();
        var holes = new List<IList<ShapePoint>>();
        for (int i = 0; i < contours.Count; i++)
        {
            var c = contours[i];
            // Null loops and loops with fewer than three points enclose no area and are skipped
            // without error.
            if (c == null || c.Points.Length < 3)
                continue;
            var loop = new List<ShapePoint>(c.Points.Length);
            loop.AddRange(c.Points);
            if (c.Role == ContourRole.Propellant)
                outers.Add(loop);
            else
                holes.Add(loop);
        }

        // A section with no outer loop yields an empty mesh, even if it has holes.
        if (outers.Count == 0)
            return new GrainMesh(new float[0], new float[0], new int[0]);

        // The union can turn islands into new outer loops, so it has to run before the
        // single-shell check below counts outers.
        UnionOverlappingVoids(outers, holes);

        // The extrusion is centred on z = 0 and runs from -halfLength to +halfLength.
        double halfLength = length * 0.5;
        var mesh = new GrainMeshBuilder(1024);
        if (outers.Count == 1)
        {
            AddSolid(mesh, outers[0], holes, halfLength);
            return mesh.Build();
        }

        // With several outer loops each becomes its own solid shell, and each hole
        // goes to the smallest outer loop enclosing it; a hole inside no outer loop
        // is dropped.
        var shellHoles = new List<IList<ShapePoint>>[outers.Count];
        for (int i = 0; i < outers.Count; i++) shellHoles[i] = new List<IList<ShapePoint>>();
        for (int h = 0; h < holes.Count; h++)
        {
            // Containment is judged from the hole's first vertex only.
            int o = SmallestContaining(outers, holes[h][0]);
            if (o >= 0)
                shellHoles[o].Add(holes[h]);
        }
        for (int i = 0; i < outers.Count; i++)
            AddSolid(mesh, outers[i], shellHoles[i], halfLength);

        return mesh.Build();
    }

    // Voids whose edges cross or that nest are merged into one cover: the union's
    // outer loops become holes, and any islands it leaves become outer loops of
    // their own. Disjoint voids are left exactly as they were.
    private static void UnionOverlappingVoids(List<List<ShapePoint>> outers, List<IList<ShapePoint>> holes)
    {
        if (!AnyVoidsCross(holes))
            return;

        // A copy is passed, because the hole list is cleared and refilled from the result.
        List<PolygonUnion.Loop> cover = PolygonUnion.Union(new List<IList<ShapePoint>>(holes));
        // An empty union leaves the original holes in place.
        if (cover.Count == 0)
            return;

        // The union's outer loops replace all of the original holes, including those that did not
        // overlap.
        holes.Clear();
        for (int i = 0; i < cover.Count; i++)
        {
            if (cover[i].IsOuter)
                holes.Add(cover[i].Points);
            else
                outers.Add(cover[i].Points);
        }
    }

    private static bool AnyVoidsCross(List<IList<ShapePoint>> holes)
    {
        for (int a = 0; a < holes.Count; a++)
            for (int b = a + 1; b < holes.Count; b++)
                if (BoundsOverlap(holes[a], holes[b])
                    && (AnyEdgeCrosses(holes[a], holes[b]) || ContainsPoint(holes[a], holes[b][0])
                        || ContainsPoint(holes[b], holes[a][0])))
                    return true;
        return false;
    }

    // Cheap reject for the all-pairs test, so containment and segment crossing
    // only run on pairs whose bounds meet.
    private static bool BoundsOverlap(IList<ShapePoint> a, IList<ShapePoint> b)
    {
        double ax0, ax1, ay0, ay1, bx0, bx1, by0, by1;
        Extent(a, out ax0, out ax1, out ay0, out ay1);
        Extent(b, out bx0, out bx1, out by0, out by1);
        // Bounds are inclusive, so boxes that only share an edge still go on to the exact tests.
        return ax0 <= bx1 && bx0 <= ax1 && ay0 <= by1 && by0 <= ay1;
    }

    private static void Extent(IList<ShapePoint> p, out double minX, out double maxX, out double minY, out double maxY)
    {
        minX = minY = double.PositiveInfinity;
        maxX = maxY = double.NegativeInfinity;
        for (int i = 0; i < p.Count; i++)
        {
            if (p[i].X < minX) minX = p[i].X; if (p[i].X > maxX) maxX = p[i].X;
            if (p[i].Y < minY) minY = p[i].Y; if (p[i].Y > maxY) maxY = p[i].Y;
        }
    }

    private static bool AnyEdgeCrosses(IList<ShapePoint> a, IList<ShapePoint> b)
    {
        for (int i = 0; i < a.Count; i++)
        {
            ShapePoint a1 = a[i], a2 = a[(i + 1) % a.Count];
            for (int j = 0; j < b.Count; j++)
                if (SegmentsCross(a1, a2, b[j], b[(j + 1) % b.Count]))
                    return true;
        }
        return false;
    }

    private static bool SegmentsCross(ShapePoint p1, ShapePoint p2, ShapePoint q1, ShapePoint q2)
    {
        double s1 = Side(q1, q2, p1), s2 = Side(q1, q2, p2);
        double s3 = Side(p1, p2, q1), s4 = Side(p1, p2, q2);
        // Only proper crossings count: a segment that touches or runs along the other has a zero
        // side value and is ignored. Touching voids are merged only if one contains the other's
        // first vertex.
        return ((s1 > 0) != (s2 > 0)) && ((s3 > 0) != (s4 > 0))
            && s1 != 0 && s2 != 0 && s3 != 0 && s4 != 0;
    }

    private static double Side(ShapePoint a, ShapePoint b, ShapePoint c)
    {
        return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
    }

    // The smallest outer loop enclosing the probe point (a hole's first vertex);
    // ties go to the first loop.
    private static int SmallestContaining(List<List<ShapePoint>> outers, ShapePoint probe)
    {
        int best = -1;
        double bestArea = double.PositiveInfinity;
        for (int i = 0; i < outers.Count; i++)
            if (ContainsPoint(outers[i], probe))
            {
                double area = Math.Abs(GrainCrossSection.SignedArea(outers[i]));
                // The negated test replaces the best only on a strictly smaller area, so the first
                // loop wins ties.
                if (!(area >= bestArea))
                {
                    bestArea = area;
                    best = i;
                }
            }
        return best;
    }

    // Ray-cast parity test; a point lying exactly on an edge may fall either way.
    private static bool ContainsPoint(IList<ShapePoint> poly, ShapePoint p)
    {
        bool inside = false;
        int n = poly.Count;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            // The two endpoints lie on opposite sides of the ray's Y, so their Y values differ and
            // the division cannot be by zero.
            if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) &&
                p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                inside = !inside;
        }
        return inside;
    }

    private static void AddSolid(
        GrainMeshBuilder mesh,
        List<ShapePoint> outer,
        IList<IList<ShapePoint>> holes,
        double halfLength)
    {
        // Counter-clockwise outer, clockwise holes, so every wall normal points
        // out of the material.
        var orientedOuter = Oriented(outer, wantCounterClockwise: true);
        AddWall(mesh, orientedOuter, halfLength);

        var orientedHoles = new List<IList<ShapePoint>>(holes.Count);
        for (int h = 0; h < holes.Count; h++)
        {
            if (holes[h] == null || holes[h].Count < 3)
                continue;
            // Copying first leaves the caller's hole list in its original winding.
            var oriented = Oriented(new List<ShapePoint>(holes[h]), wantCounterClockwise: false);
            orientedHoles.Add(oriented);
            AddWall(mesh, oriented, halfLength);
        }

        AddCaps(mesh, orientedOuter, orientedHoles, halfLength);
    }

    private static List<ShapePoint> Oriented(List<ShapePoint> pts, bool wantCounterClockwise)
    {
        // Reversal works on a copy, so the input loop keeps its order.
        var result = new List<ShapePoint>(pts);
        bool isCounterClockwise = GrainCrossSection.SignedArea(result) > 0.0;
        if (isCounterClockwise != wantCounterClockwise)
            result.Reverse();
        return result;
    }

    private static void AddWall(GrainMeshBuilder mesh, List<ShapePoint> loop, double halfLength)
    {
        int n = loop.Count;
        if (n < 3)
            return;

        // Outward normal of edge i, which runs from point i to point i+1.
        var edgeNormals = new Vec3[n];
        for (int i = 0; i < n; i++)
        {
            ShapePoint start = loop[i];
            ShapePoint end = loop[(i + 1) % n];
            // For an edge vector (dx, dy), (dy, -dx) points to its right. With the outer loop
            // counter-clockwise that is out of the material; for example, (0,0) to (1,0) gives
            // (0,-1). Reversed holes flip it into the void.
            edgeNormals[i] = new Vec3(end.Y - start.Y, -(end.X - start.X), 0).Normalized();
        }

        // At a vertex share the corner bisector of its two edges where the walls
        // turn by less than the crease angle, and split only past it.
        double cosCrease = Math.Cos(CreaseAngleDegrees * Math.PI / 180.0);
        var vertexNormals = new Vec3[n];
        var shared = new bool[n];
        for (int i = 0; i < n; i++)
        {
            Vec3 into = edgeNormals[(i + n - 1) % n];
            Vec3 away = edgeNormals[i];
            // Cos 30° is about 0.866. A square corner has a dot product of 0 and splits, while a
            // 12-sided circle turns by 30° and is exactly on the limit, so it shares its normals.
            if (Vec3.Dot(into, away) >= cosCrease)
            {
                shared[i] = true;
                // The two unit normals are 180° apart only when the turn exceeds the crease angle,
                // so this sum is never zero here.
                vertexNormals[i] = (into + away).Normalized();
            }
        }

        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            ShapePoint a = loop[i];
            ShapePoint b = loop[j];
            Vec3 edgeNormal = edgeNormals[i];
            Vec3 normalA = shared[i] ? vertexNormals[i] : edgeNormal;
            Vec3 normalB = shared[j] ? vertexNormals[j] : edgeNormal;

            // Each edge adds its own four vertices, so a split corner can carry two different
            // normals at one position.
            int a0 = mesh.AddVertex(new Vec3(a.X, a.Y, -halfLength), normalA);
            int b0 = mesh.AddVertex(new Vec3(b.X, b.Y, -halfLength), normalB);
            int b1 = mesh.AddVertex(new Vec3(b.X, b.Y, halfLength), normalB);
            int a1 = mesh.AddVertex(new Vec3(a.X, a.Y, halfLength), normalA);
            mesh.AddQuad(a0, b0, b1, a1);
        }
    }

    private static void AddCaps(
        GrainMeshBuilder mesh,
        List<ShapePoint> outer,
        IList<IList<ShapePoint>> holes,
        double halfLength)
    {
        PolygonTriangulator.Triangulate(outer, holes, out List<ShapePoint> points, out List<int> triangles);
        // If the triangulator yields no triangle, the walls stay but both caps are left open.
        if (triangles.Count < 3)
            return;

        var front = new int[points.Count];
        var back = new int[points.Count];
        var frontNormal = new Vec3(0, 0, 1);
        var backNormal = new Vec3(0, 0, -1);
        for (int i = 0; i < points.Count; i++)
        {
            front[i] = mesh.AddVertex(new Vec3(points[i].X, points[i].Y, halfLength), frontNormal);
            back[i] = mesh.AddVertex(new Vec3(points[i].X, points[i].Y, -halfLength), backNormal);
        }

        for (int i = 0; i + 2 < triangles.Count; i += 3)
        {
            mesh.AddTriangle(front[triangles[i]], front[triangles[i + 1]], front[triangles[i + 2]]);
            // The back cap reverses the index order so its triangles face -Z, matching its normal.
            mesh.AddTriangle(back[triangles[i + 2]], back[triangles[i + 1]], back[triangles[i]]);
        }
    }

    /// <summary>Solid area of a cross-section: outers minus holes.</summary>
    public static double SectionArea(IList<ShapeContour> contours)
    {
        double area = 0.0;
        var holes = new List<IList<ShapePoint>>();
        for (int i = 0; i < contours.Count; i++)
        {
            var c = contours[i];
            if (c == null || c.Points.Length < 3)
                continue;
            // The absolute value makes the area independent of winding, so loops in either
            // direction count the same.
            double a = Math.Abs(GrainCrossSection.SignedArea(c.Points));
            if (c.Role == ContourRole.Propellant)
                area += a;
            else
                holes.Add(c.Points);
        }
        // This is the same overlap test the mesher uses, so area and mesh agree on when voids
        // merge.
        if (!AnyVoidsCross(holes))
        {
            // Disjoint voids are subtracted one by one.
            for (int i = 0; i < holes.Count; i++)
                area -= Math.Abs(GrainCrossSection.SignedArea(holes[i]));
            return area;
        }

        // Overlapping voids, which the mesher also unions: subtract each outer loop
        // of the union and add back the islands it encloses, so no overlap counts twice.
        List<PolygonUnion.Loop> cover = PolygonUnion.Union(holes);
        for (int i = 0; i < cover.Count; i++)
        {
            double a = Math.Abs(GrainCrossSection.SignedArea(cover[i].Points));
            // Overlapping voids count once. For example, a union outline of area 3 that encloses a
            // solid island of area 1 removes 2.
            area += cover[i].IsOuter ? -a : a;
        }
        return area;
    }

}
