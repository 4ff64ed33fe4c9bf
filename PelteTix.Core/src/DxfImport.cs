using System.Globalization;

namespace PelteTix.Core;

/// <summary>
/// Reads an ASCII DXF, keeps its outlines, and hands them to
/// <see cref="CustomGrainShape"/> with the diameter measured from the geometry.
///
/// <para>No DXF library is pulled in: the format this needs (LINE, LWPOLYLINE,
/// POLYLINE with bulge, CIRCLE, ARC, and $INSUNITS) is small.</para>
/// </summary>
public static class DxfImport
{
    /// <summary>One DXF group: a code line and the value line after it.</summary>
    private struct DxfPair
    {
        public int Code;
        public string Value;

        public DxfPair(int code, string value)
        {
            Code = code;
            Value = value;
        }
    }

    // ------------------------------------------------------------------
    // Entry points
    // ------------------------------------------------------------------

    /// <summary>
    /// Import the grain's cross section from a DXF file.
    /// </summary>
    public static DxfImportResult Load(string path)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));
        using var reader = new StreamReader(path);
        return Parse(reader);
    }

    public static DxfImportResult Parse(TextReader reader)
    {
        if (reader == null) throw new ArgumentNullException(nameof(reader));

        // DXF is a flat sequence of (code, value) pairs - one code per line.
        var pairs = ReadPairs(reader);

        var warnings = new List<string>();
        ResolveUnits(pairs, out double scaleToInches, out string unitName, warnings);

        var closedPaths = new List<List<ShapePoint>>();
        var openPaths = new List<List<ShapePoint>>();
        ReadEntities(pairs, scaleToInches, closedPaths, openPaths, warnings);
        // DXF's y points up; the cross-section's points down.
        foreach (List<ShapePoint> path in closedPaths.Concat(openPaths))
            for (int i = 0; i < path.Count; i++) path[i] = new ShapePoint(path[i].X, -path[i].Y);

        if (closedPaths.Count == 0 && openPaths.Count == 0)
        {
            throw new InvalidDataException(
                "No usable geometry found in this DXF. Supported entities are LINE, " +
                "CIRCLE, ARC, LWPOLYLINE and POLYLINE - shapes drawn as SPLINE or " +
                "ELLIPSE need to be converted to polylines or arcs in your CAD " +
                "program first.");
        }

        List<ShapeContour> contours = ContourAssembly.Assemble(
            closedPaths, openPaths, warnings);

        if (contours.Count == 0)
        {
            throw new InvalidDataException(
                "This DXF has geometry but no closed outline - every path has loose " +
                "ends. A grain cross-section has to be made of closed loops; check " +
                "for gaps at the corners of the profile, or join the segments into a " +
                "polyline in your CAD program.");
        }

        // Diameter measured from the geometry: twice the distance of the
        // farthest contour point from the drawing's origin.
        double maxOuterExtent = 0.0;
        foreach (ShapeContour contour in contours)
        {
            foreach (ShapePoint p in contour.Points)
            {
                // This is measured from the drawing's origin, not from the shape's own centre. An
                // off-centre drawing therefore reports a larger diameter.
                double r = Math.Sqrt(p.X * p.X + p.Y * p.Y);
                if (r > maxOuterExtent) maxOuterExtent = r;
            }
        }

        var custom = new CustomGrainShape("Imported DXF", contours);
        return new DxfImportResult(custom, maxOuterExtent * 2.0, unitName, warnings);
    }

    /// <summary>
    /// Import a revolved-profile drawing: a half-section of the grain, drawn
    /// as one closed loop and revolved about an axis found in the drawing.
    /// When exactly one axis candidate is found the outline is built;
    /// otherwise the candidates are returned for the caller to choose from.
    /// </summary>
    public static DxfProfileImportResult LoadProfile(string path)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));
        using var reader = new StreamReader(path);
        return ParseProfile(reader);
    }

    public static DxfProfileImportResult ParseProfile(TextReader reader)
    {
        if (reader == null) throw new ArgumentNullException(nameof(reader));

        var pairs = ReadPairs(reader);

        var warnings = new List<string>();
        ResolveUnits(pairs, out double scaleToInches, out string unitName, warnings);

        var closedPaths = new List<List<ShapePoint>>();
        var openPaths = new List<List<ShapePoint>>();
        ReadEntities(pairs, scaleToInches, closedPaths, openPaths, warnings);

        if (closedPaths.Count == 0 && openPaths.Count == 0)
        {
            throw new InvalidDataException(
                "No usable geometry found in this DXF. Supported entities are LINE, " +
                "CIRCLE, ARC, LWPOLYLINE and POLYLINE - shapes drawn as SPLINE or " +
                "ELLIPSE need to be converted to polylines or arcs in your CAD " +
                "program first.");
        }

        // The outer boundary must be one closed loop: loose pieces are chained
        // into loops where their ends meet.
        var chained = new List<List<ShapePoint>>();
        // Open pieces that chain into loops are expected to join closedPaths. Only closedPaths is
        // counted below.
        ContourAssembly.ChainIntoLoops(openPaths, closedPaths, chained, warnings);

        if (closedPaths.Count == 0)
        {
            throw new InvalidDataException(
                "This DXF has geometry but no closed outline - every path has loose " +
                "ends. A revolved profile has to be one closed loop; check for gaps " +
                "at the corners of the profile, or join the segments into a polyline " +
                "in your CAD program.");
        }

        // A second loop is most often a drawing border, a title block or a
        // hatch boundary - none of them a cross-section - so the count is a
        // hard stop rather than a warning.
        if (closedPaths.Count > 1)
        {
            throw new InvalidDataException(
                $"This DXF has {closedPaths.Count} closed outlines, and a revolved " +
                $"profile is one. Delete everything but the grain's half-section (a " +
                $"drawing border, a title block or a hatch boundary each read as an " +
                $"outline), then import again.");
        }

        List<ShapePoint> loop = closedPaths[0];

        List<MeridionalAxis> candidates =
            MeridionalProfileAssembly.FindAxisCandidates(chained, loop);

        MeridionalOutline outline = null;
        MeridionalAxis chosen = null;
        // With two or more candidates, no outline is built and the caller chooses. With none, a
        // warning explains why.
        if (candidates.Count == 1)
        {
            chosen = candidates[0];
            // The false argument is passed through as given.
            outline = MeridionalProfileAssembly.Build(loop, chosen, false, warnings);
        }
        else if (candidates.Count == 0)
        {
            warnings.Add(
                "No centreline was found, and the profile crosses the drawing's X " +
                "axis, so the axis of revolution could not be deduced. Draw the " +
                "centreline as a line, or move the half-section to one side of y = 0.");
        }

        return new DxfProfileImportResult(outline, loop, chosen, candidates, unitName, warnings);
    }

    // ------------------------------------------------------------------
    // Tokenizer
    // ------------------------------------------------------------------

    private static List<DxfPair> ReadPairs(TextReader reader)
    {
        var pairs = new List<DxfPair>();
        string line;
        bool sawPair = false;

        while ((line = reader.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0) continue;

            // Only the first non-blank line is checked. After any pair has been read, a value that
            // happens to start with this text is not mistaken for a binary header.
            if (!sawPair && line.StartsWith("AutoCAD Binary DXF", StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "This is a binary DXF. Re-export it as an ASCII DXF (in most CAD " +
                    "programs, choose 'ASCII DXF' or 'R12 ASCII' in the save/export " +
                    "dialog).");
            }

            if (!int.TryParse(line, NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
            {
                // Only the first group code decides whether this is a DXF at
                // all; a stray line later on is skipped.
                if (!sawPair)
                {
                    throw new InvalidDataException(
                        "This file does not look like a DXF - it does not start with a DXF " +
                        "group code.");
                }
                continue;
            }

            // The value is read unconditionally, so even a blank value line stays paired with its
            // code. If the file ends after a code, that dangling code is discarded.
            string value = reader.ReadLine();
            if (value == null) break;

            pairs.Add(new DxfPair(code, value.Trim()));
            sawPair = true;
        }

        return pairs;
    }

    /// <summary>
    /// Unparseable numbers read as 0. The format is invariant-culture, so a decimal comma under a
    /// local culture cannot shift the values.
    /// </summary>
    private static double ParseDouble(string s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0.0;

    private static int ParseInt(string s) =>
        int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;

    // ------------------------------------------------------------------
    // Header: units
    // ------------------------------------------------------------------

    /// <summary>
    /// Scale, unit name, and $INSUNITS - shapes live in inches, and a drawing
    /// in millimetres is not one.
    /// </summary>
    private static void ResolveUnits(
        List<DxfPair> pairs,
        out double scaleFromUnits,
        out string unitName,
        List<string> warnings)
    {
        int insunits = 0;
        for (int i = 0; i < pairs.Count - 1; i++)
        {
            // Only the first $INSUNITS is used. If it is absent, insunits stays 0 and the unitless
            // warning applies.
            if (pairs[i].Code != 9 || pairs[i].Value != "$INSUNITS") continue;

            // The value is the code-70 pair before the next header variable.
            for (int j = i + 1; j < pairs.Count && pairs[j].Code != 9; j++)
            {
                if (pairs[j].Code == 70)
                {
                    insunits = ParseInt(pairs[j].Value);
                    break;
                }
            }
            break;
        }

        switch (insunits)
        {
            case 1:
                scaleFromUnits = 1.0;
                unitName = "inches";
                break;
            case 2:
                scaleFromUnits = 12.0;
                unitName = "feet";
                break;
            case 4:
                // The value is 1/25.4, so 25.4 mm becomes exactly 1 inch.
                scaleFromUnits = 0.03937007874015748;
                unitName = "millimetres";
                break;
            case 5:
                // The value is 1/2.54.
                scaleFromUnits = 0.39370078740157477;
                unitName = "centimetres";
                break;
            case 6:
                // The value is 1000/25.4.
                scaleFromUnits = 39.37007874015748;
                unitName = "metres";
                break;
            case 0:
                scaleFromUnits = 1.0;
                unitName = "unitless - assumed inches";
                warnings.Add(
                    "This DXF does not declare its units, so the numbers were taken as " +
                    "inches. If the drawing was in millimetres, the shape will come in " +
                    "about 25 times too large - check the diameter against what you " +
                    "expect.");
                break;
            default:
                scaleFromUnits = 1.0;
                unitName = "unrecognized - assumed inches";
                warnings.Add(
                    $"This DXF declares a unit PelteTix does not handle ($INSUNITS={insunits}), " +
                    $"so the numbers were taken as inches. Check the diameter against what you " +
                    $"expect.");
                break;
        }
    }

    // ------------------------------------------------------------------
    // ENTITIES section
    // ------------------------------------------------------------------

    /// <summary>
    /// Walk the ENTITIES section, converting each supported entity into
    /// shape points, sorted into closed paths and open pieces. Unsupported
    /// entity types are named in a warning.
    /// </summary>
    private static void ReadEntities(
        List<DxfPair> pairs,
        double scale,
        List<List<ShapePoint>> closedPaths,
        List<List<ShapePoint>> openPaths,
        List<string> warnings)
    {
        int start = FindEntitiesSection(pairs);
        // Without an ENTITIES section there is no geometry. The caller then reports it as empty.
        if (start < 0) return;

        var unsupported = new SortedSet<string>();

        int i = start;
        while (i < pairs.Count)
        {
            // Pairs other than code 0 outside an entity are skipped until the next code 0 is
            // found.
            if (pairs[i].Code != 0) { i++; continue; }

            string type = pairs[i].Value;
            // Stops at the end of the section, so entities from later sections are never read.
            if (type == "ENDSEC" || type == "EOF") break;

            int next = NextEntityStart(pairs, i + 1);

            switch (type)
            {
                case "LINE":
                    ReadLine(pairs, i, next, scale, openPaths);
                    break;
                case "CIRCLE":
                    ReadCircle(pairs, i, next, scale, closedPaths);
                    break;
                case "ARC":
                    ReadArc(pairs, i, next, scale, openPaths);
                    break;
                case "LWPOLYLINE":
                    ReadLwPolyline(pairs, i, next, scale, closedPaths, openPaths);
                    break;
                case "POLYLINE":
                    // POLYLINE owns the VERTEX and SEQEND records that follow it. It returns the
                    // index past them, so the walk resumes after the whole sequence rather than at
                    // its first VERTEX.
                    next = ReadPolyline(pairs, i, scale, closedPaths, openPaths);
                    break;
                case "VERTEX":
                case "SEQEND":
                    // Consumed by ReadPolyline.
                    break;
                default:
                    unsupported.Add(type);
                    break;
            }

            i = next;
        }

        if (unsupported.Count > 0)
        {
            warnings.Add(
                $"Ignored {unsupported.Count} unsupported entity type(s): " +
                $"{string.Join(", ", new List<string>(unsupported))}. If part of the " +
                $"shape is missing, convert those to polylines or arcs and re-export.");
        }
    }

    private static int FindEntitiesSection(List<DxfPair> pairs)
    {
        for (int i = 0; i < pairs.Count - 1; i++)
        {
            if (pairs[i].Code == 0 && pairs[i].Value == "SECTION" &&
                pairs[i + 1].Code == 2 && pairs[i + 1].Value == "ENTITIES")
            {
                // Entity records start after the SECTION and name pairs.
                return i + 2;
            }
        }
        return -1;
    }

    /// <summary>Index of the next code-0 pair at or after <paramref name="from"/>.</summary>
    private static int NextEntityStart(List<DxfPair> pairs, int from)
    {
        for (int i = from; i < pairs.Count; i++)
            if (pairs[i].Code == 0) return i;
        // Returning Count lets the last entity run to the end of the list.
        return pairs.Count;
    }

    private static void ReadLine(
        List<DxfPair> pairs, int start, int end, double scale,
        List<List<ShapePoint>> open)
    {
        double x1 = 0, y1 = 0, x2 = 0, y2 = 0;
        for (int i = start; i < end; i++)
        {
            switch (pairs[i].Code)
            {
                case 10: x1 = ParseDouble(pairs[i].Value); break;
                case 20: y1 = ParseDouble(pairs[i].Value); break;
                case 11: x2 = ParseDouble(pairs[i].Value); break;
                case 21: y2 = ParseDouble(pairs[i].Value); break;
            }
        }
        open.Add(new List<ShapePoint>
        {
            new ShapePoint(x1 * scale, y1 * scale),
            new ShapePoint(x2 * scale, y2 * scale)
        });
    }

    private static void ReadCircle(
        List<DxfPair> pairs, int start, int end, double scale,
        List<List<ShapePoint>> closed)
    {
        double cx = 0, cy = 0, r = 0;
        for (int i = start; i < end; i++)
        {
            switch (pairs[i].Code)
            {
                case 10: cx = ParseDouble(pairs[i].Value); break;
                case 20: cy = ParseDouble(pairs[i].Value); break;
                case 40: r = ParseDouble(pairs[i].Value); break;
            }
        }
        // A zero or negative radius, including one that failed to parse, produces no path.
        if (r <= 0.0) return;

        var path = new List<ShapePoint>();
        // A full turn from angle 0 with the end left out. Including the end would repeat the first
        // point in a path that is already stored as closed.
        AppendArc(path, cx * scale, cy * scale, r * scale, 0.0, 2 * Math.PI, true, false, true);
        closed.Add(path);
    }

    private static void ReadArc(
        List<DxfPair> pairs, int start, int end, double scale,
        List<List<ShapePoint>> open)
    {
        double cx = 0, cy = 0, r = 0, startDeg = 0, endDeg = 0;
        for (int i = start; i < end; i++)
        {
            switch (pairs[i].Code)
            {
                case 10: cx = ParseDouble(pairs[i].Value); break;
                case 20: cy = ParseDouble(pairs[i].Value); break;
                case 40: r = ParseDouble(pairs[i].Value); break;
                case 50: startDeg = ParseDouble(pairs[i].Value); break;
                case 51: endDeg = ParseDouble(pairs[i].Value); break;
            }
        }
        // This applies the same radius rule as CIRCLE.
        if (r <= 0.0) return;

        double a0 = startDeg * Math.PI / 180.0;
        double sweep = (endDeg - startDeg) * Math.PI / 180.0;
        while (sweep <= 0.0) sweep += 2 * Math.PI;   // DXF arcs run counterclockwise

        var path = new List<ShapePoint>();
        // Both ends are kept, because this arc is an open piece. Its endpoints are what contour
        // assembly later matches against neighbouring pieces.
        AppendArc(path, cx * scale, cy * scale, r * scale, a0, sweep, true, true, false);
        open.Add(path);
    }

    /// <summary>
    /// LWPOLYLINE: bulges live on the vertex that starts each segment; the
    /// close flag is bit 0 of code 70.
    /// </summary>
    private static void ReadLwPolyline(
        List<DxfPair> pairs, int start, int end, double scale,
        List<List<ShapePoint>> closed, List<List<ShapePoint>> open)
    {
        bool isClosed = false;
        var xs = new List<double>();
        var ys = new List<double>();
        var bulges = new List<double>();

        for (int i = start; i < end; i++)
        {
            switch (pairs[i].Code)
            {
                case 70: isClosed = (ParseInt(pairs[i].Value) & 1) != 0; break;
                case 10:
                    xs.Add(ParseDouble(pairs[i].Value));
                    // Each vertex starts with a zero bulge, so code 42 only has to overwrite the
                    // newest entry. This keeps bulges index-aligned with xs, and that holds even
                    // when a vertex carries no bulge.
                    bulges.Add(0.0);
                    break;
                case 20:
                    ys.Add(ParseDouble(pairs[i].Value));
                    break;
                case 42:
                    // A code 42 that appears before any vertex has no segment to belong to and is
                    // dropped.
                    if (bulges.Count > 0) bulges[bulges.Count - 1] = ParseDouble(pairs[i].Value);
                    break;
            }
        }

        // If the x and y counts differ, the surplus coordinates are dropped. Fewer than two
        // vertices make no segment at all.
        int n = Math.Min(xs.Count, ys.Count);
        if (n < 2) return;

        var verts = new List<ShapePoint>(n);
        for (int i = 0; i < n; i++)
            verts.Add(new ShapePoint(xs[i] * scale, ys[i] * scale));

        EmitPolyline(verts, bulges, isClosed, closed, open);
    }

    /// <summary>
    /// POLYLINE: a header followed by VERTEX records and a SEQEND.
    /// Returns the index just past the SEQEND.
    /// </summary>
    private static int ReadPolyline(
        List<DxfPair> pairs, int start, double scale,
        List<List<ShapePoint>> closed, List<List<ShapePoint>> open)
    {
        // The header runs up to the first VERTEX. Only the header's code 70 is read, so a vertex's
        // own code 70 flags cannot change the close flag.
        int afterHeader = NextEntityStart(pairs, start + 1);

        bool isClosed = false;
        for (int i = start; i < afterHeader; i++)
            if (pairs[i].Code == 70) isClosed = (ParseInt(pairs[i].Value) & 1) != 0;

        var verts = new List<ShapePoint>();
        var bulges = new List<double>();

        int i2 = afterHeader;
        // Vertices are read only while the records are consecutive VERTEX entities. A missing
        // SEQEND simply ends the sequence at the next entity.
        while (i2 < pairs.Count && pairs[i2].Code == 0 && pairs[i2].Value == "VERTEX")
        {
            int vertEnd = NextEntityStart(pairs, i2 + 1);
            double x = 0, y = 0, bulge = 0;
            for (int i = i2; i < vertEnd; i++)
            {
                switch (pairs[i].Code)
                {
                    case 10: x = ParseDouble(pairs[i].Value); break;
                    case 20: y = ParseDouble(pairs[i].Value); break;
                    case 42: bulge = ParseDouble(pairs[i].Value); break;
                }
            }
            verts.Add(new ShapePoint(x * scale, y * scale));
            bulges.Add(bulge);
            i2 = vertEnd;
        }

        // Skip the SEQEND that closes a POLYLINE entity.
        if (i2 < pairs.Count && pairs[i2].Code == 0 && pairs[i2].Value == "SEQEND")
            i2 = NextEntityStart(pairs, i2 + 1);

        // This applies the same two-vertex minimum as LWPOLYLINE.
        if (verts.Count >= 2)
            EmitPolyline(verts, bulges, isClosed, closed, open);

        return i2;
    }

    /// <summary>
    /// Expand a polyline's bulged segments into arc points and file the
    /// result as a closed or an open path.
    /// </summary>
    private static void EmitPolyline(
        List<ShapePoint> verts, List<double> bulges, bool isClosed,
        List<List<ShapePoint>> closed, List<List<ShapePoint>> open)
    {
        var pts = new List<ShapePoint>();
        // A closed polyline has one extra segment, running from the last vertex back to the first.
        // The modulo on the next line handles that wrap.
        int segs = isClosed ? verts.Count : verts.Count - 1;

        for (int i = 0; i < segs; i++)
        {
            ShapePoint from = verts[i];
            ShapePoint to = verts[(i + 1) % verts.Count];
            double b = i < bulges.Count ? bulges[i] : 0.0;

            pts.Add(from);
            if (Math.Abs(b) > 1e-12)
                AppendBulge(pts, from, to, b);
        }

        // Only an open path needs its final vertex appended. In a closed path the last segment
        // ends at the first point, which is already in the list.
        if (!isClosed)
            pts.Add(verts[verts.Count - 1]);

        if (isClosed)
            closed.Add(pts);
        else
            open.Add(pts);
    }

    /// <summary>
    /// Expand a DXF bulge on segment a-&gt;b into arc points.
    ///
    /// bulge = tan(included_angle / 4); positive bulges curve left of the
    /// a-&gt;b direction. From that, center and radius follow.
    /// </summary>
    private static void AppendBulge(
        List<ShapePoint> pts, ShapePoint a, ShapePoint b, double bulge)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        double chord = Math.Sqrt(dx * dx + dy * dy);
        if (chord <= 0.0) return;

        // A bulge is tan(included angle / 4), so the included angle is 4*atan(bulge). Bulge 1
        // gives 4*atan(1) = pi, which is a semicircle. A negative bulge gives a negative
        // (clockwise) sweep.
        double includedAngle = 4.0 * Math.Atan(bulge);          // signed, radians
        double halfAngle = includedAngle / 2.0;

        double sinHalf = Math.Sin(halfAngle);
        // A bulge that is effectively zero has already been filtered out by the caller. This guard
        // is there so a half angle that is numerically zero cannot divide the chord by zero.
        if (Math.Abs(sinHalf) < 1e-12) return;                  // degenerate

        // The radius comes out signed, taking the sign of the bulge. Multiplying it by the
        // perpendicular below puts the centre on the correct side for either sign. Only its
        // absolute value is passed on as the arc radius. Example: chord 2 with bulge 1 gives a
        // half angle of pi/2, a radius of 1 and an offset of 0, so the centre sits on the chord's
        // midpoint.
        double radius = chord / (2.0 * sinHalf);
        // This is the distance from the chord midpoint to the centre along the perpendicular. It
        // goes to zero for a semicircle. It changes sign once the included angle passes pi, and
        // that moves the centre across the chord.
        double offset = radius * Math.Cos(halfAngle);

        // Unit vector perpendicular to a->b, pointing at the center for a
        // positive bulge.
        double nx = -dy / chord;
        double ny = dx / chord;

        double cx = (a.X + b.X) / 2.0 + nx * offset;
        double cy = (a.Y + b.Y) / 2.0 + ny * offset;

        double startAngle = Math.Atan2(a.Y - cy, a.X - cx);
        // Both ends are left out, because EmitPolyline adds the segment's start vertex itself, and
        // the next segment (or the closing step) adds the end vertex. Including them here would
        // produce duplicate points.
        AppendArc(pts, cx, cy, Math.Abs(radius), startAngle, includedAngle,
            includeStart: false, includeEnd: false, correctEndpoints: false);
    }

    /// <summary>
    /// Points along a circular arc. correctEndpoints asks for the first and
    /// last points to be the exact arc endpoints.
    /// </summary>
    private static void AppendArc(
        List<ShapePoint> pts, double cx, double cy, double radius,
        double startAngle, double sweep,
        bool includeStart, bool includeEnd, bool correctEndpoints)
    {
        ShapeGeometry.AppendArc(pts, cx, cy, radius, startAngle, sweep,
            includeStart, includeEnd, correctEndpoints);
    }

}

/// <summary>
/// Thrown when a feature this build is not licensed for is used. It names
/// the feature so the caller can say what is missing.
/// </summary>
public class FeatureNotLicensedException : Exception
{
    public string Feature { get; private set; }

    public FeatureNotLicensedException(string feature)
        : base($"This build is not licensed for the '{feature}' feature.")
    {
        Feature = feature;
    }
}

/// <summary>
/// The one place a feature name is checked against the loaded license.
/// </summary>
public static class FeatureGate
{
    /// <summary>
    /// The revolved-profile geometry feature.
    /// </summary>
    public const string RevolvedGrain = "revolved-grain";

    public static bool IsLicensed(string feature)
    {
        // A null or empty name is never licensed, so Require throws for it.
        if (string.IsNullOrEmpty(feature)) return false;
        return LicenseGate.HasFeature(feature);
    }

    /// <summary>
    /// Check at the point of use. A no-op for a licensed build; throws
    /// FeatureNotLicensedException (naming the feature) otherwise.
    /// </summary>
    public static void Require(string feature)
    {
        if (!IsLicensed(feature))
        {
            throw new FeatureNotLicensedException(feature);
        }
    }
}
