using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using SvgImportResult = PelteTix.Core.DxfImportResult;

namespace PelteTix.Core;

/// <summary>
/// Reads an SVG drawing and returns the cross-section it draws. The drawing's units are
/// resolved to inches of real size, and the diameter is twice the distance of the outline's
/// farthest point from the origin.
///
/// <para>The parser is deliberately small. It understands the readable part of SVG - units in
/// real-world lengths, <c>viewBox</c>, the <c>transform</c> attribute with every form of
/// <c>matrix</c>/<c>translate</c>/<c>scale</c>/<c>rotate</c>/<c>skew</c> and its
/// composition, group inheritance - and the drawing primitives <c>&lt;circle&gt;</c>,
/// <c>&lt;ellipse&gt;</c>, <c>&lt;rect&gt;</c> (with rounded corners), <c>&lt;polygon&gt;</c>,
/// <c>&lt;polyline&gt;</c> and the whole <c>&lt;path&gt;</c> grammar (<c>M L H V C S Q T A
/// Z</c>). Curves are flattened to polylines with the <see cref="ShapeGeometry"/> helpers.
/// Other element types are reported as unsupported so they can be converted to paths in
/// the drawing program. Elements in any XML namespace match by local name.</para>
/// </summary>
public static class SvgImport
{
    /// <summary>
    /// One CSS pixel, 1/96 inch. It is the scale for unitless numbers, "px" and any unit not in the
    /// table.
    /// </summary>
    private const double InchesPerCssPixel = 0.010416666666666666;

    /// <summary>Loads an SVG file. <paramref name="path"/> must point at a readable file.</summary>
    public static SvgImportResult Load(string path)
    {
        if (path is null)
        {
            throw new ArgumentNullException(nameof(path));
        }

        using StreamReader reader = new(path);
        return Parse(reader);
    }

    /// <summary>Parses SVG markup from a string.</summary>
    public static SvgImportResult Parse(string svgText)
    {
        if (svgText is null)
        {
            throw new ArgumentNullException(nameof(svgText));
        }

        using StringReader reader = new(svgText);
        return Parse(reader);
    }

    /// <summary>Parses SVG markup from a reader.</summary>
    public static SvgImportResult Parse(TextReader reader)
    {
        if (reader is null)
        {
            throw new ArgumentNullException(nameof(reader));
        }

        XmlDocument document = new();
        // XmlResolver = null means no external resource is fetched while loading.
        try
        {
            // DtdProcessing.Ignore: SVG doesn't need a DTD and never uses entities, so a file
            // that carries a <!DOCTYPE> declaration parses cleanly instead of failing with
            // "DTD processing is prohibited". (Prohibit would reject legitimate files from
            // Inkscape and other tools over a construct that can't hurt us.)
            XmlReaderSettings settings = new()
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null,
            };
            using XmlReader xmlReader = XmlReader.Create(reader, settings);
            document.Load(xmlReader);
        }
        catch (XmlException ex)
        {
            // Malformed XML becomes InvalidDataException, the same type as the not-SVG and
            // no-geometry errors, so callers catch one type.
            throw new InvalidDataException(
                "This file is not well-formed XML, so it can't be an SVG: " + ex.Message, ex);
        }

        XmlElement? root = document.DocumentElement;
        // Matched by local name, so an <svg> root in any namespace prefix is accepted.
        if (root is null || root.LocalName != "svg")
        {
            throw new InvalidDataException(
                "This does not look like an SVG file - no <svg> root element.");
        }

        List<string> warnings = [];
        ResolveUnits(root, out double unitsToInches, out string unitName, warnings);

        // The drawing's units mean real-world size, and shape profiles are in inches of
        // actual shape: scale the whole tree's output by the resolved unit at the root, then
        // let ordinary transform composition handle everything below.
        List<List<ShapePoint>> closed = [];
        List<List<ShapePoint>> open = [];
        SortedSet<string> unsupported = new();
        // The root matrix is the unit scale, so every point leaves WalkNode already in inches.
        // Transforms parsed below compose inside it, and so are applied to points before the
        // scale.
        WalkNode(root, Matrix2D.UniformScale(unitsToInches), closed, unsupported, warnings);

        if (unsupported.Count > 0)
        {
            warnings.Add("Ignored " + unsupported.Count
                + " unsupported element type(s): "
                + string.Join(", ", new List<string>(unsupported).ToArray())
                + ". If part of the shape is missing, convert those to paths in your drawing"
                + " program.");
        }

        // Elements that were recognised but too small to close (zero radius, fewer than three
        // points) also leave this list empty. In that case this error is raised, not the
        // unsupported-element warning.
        if (closed.Count == 0)
        {
            throw new InvalidDataException(
                "No usable geometry found in this SVG. Supported elements are <circle>,"
                + " <ellipse>, <rect>, <polygon>, <polyline> and <path> - shapes drawn with"
                + " <use>, gradients, clip paths or CSS styling need to be converted to plain"
                + " paths in your drawing program first.");
        }

        // The open list is passed to assembly alongside the closed loops.
        List<ShapeContour> contours = ContourAssembly.Assemble(closed, open, warnings);

        // The diameter is twice the distance of the farthest outline point from the origin.
        double halfDiameter = 0;
        foreach (ShapeContour contour in contours)
        {
            foreach (ShapePoint p in contour.Points)
            {
                // Squared-sum distance. For (3, 4) it is 5, so the diameter from that point alone
                // is 10.
                double magnitude = Math.Sqrt((p.X * p.X) + (p.Y * p.Y));
                if (magnitude > halfDiameter)
                {
                    halfDiameter = magnitude;
                }
            }
        }

        return new SvgImportResult(
            new CustomGrainShape("Imported SVG", contours),
            2 * halfDiameter,
            unitName,
            warnings);
    }

    /// <summary>
    /// Sets how many inches one user unit is, and the display name for it. Order of checks: a
    /// viewBox with a width wins, then a width alone, then the pixel fallback with a warning.
    /// </summary>
    private static void ResolveUnits(XmlElement root, out double scale, out string unitName, List<string> warnings)
    {
        // Document units. The CSS pixel - 1/96 inch - is the rendering fallback every
        // browser and SVG renderer applies to a bare number, so unitless and px mean the
        // same here.
        bool viewBoxed = TryParseViewBox(root.GetAttribute("viewBox"), out double vbWidth, out double vbHeight);
        bool hasWidth = TryParseLength(
            root.GetAttribute("width"), out double width, out string widthUnit);

        // Example: viewBox "0 0 100 100" with width "50mm" gives 50 × 0.03937 = 1.9685 in, so
        // scale = 0.019685 inches per user unit. The vbWidth > 0 check keeps the division finite.
        if (viewBoxed && hasWidth && vbWidth > 0)
        {
            // viewBox widths are user units, the width attribute is a real length: their
            // ratio converts user-space geometry straight to inches of real size
            // (preserveAspectRatio isn't applied).
            scale = width / vbWidth;
            unitName = widthUnit + " (via viewBox)";
            if (TryParseLength(root.GetAttribute("height"), out double height, out _)
                && vbHeight > 0)
            {
                double verticalScale = height / vbHeight;
                // A 1% tolerance keeps rounding in exported sizes from raising the warning; only a
                // real mismatch between the two axes is reported.
                if (Math.Abs(verticalScale - scale) > scale * 0.01)
                {
                    warnings.Add(
                        "This SVG's viewBox does not map uniformly onto its width/height (the"
                        + " horizontal and vertical scale differ by "
                        + (Math.Abs(verticalScale - scale) / scale * 100).ToString("0.#")
                        + "%) - the shape may come in stretched. The horizontal scale was used.");
                }
            }

            return;
        }

        if (hasWidth)
        {
            // widthUnit here holds the display name from TryParseLength ("millimetres", not "mm"),
            // and InchesPerUnit maps it back through DisplayNameToCssUnit. Without that mapping
            // every named unit would fall back to pixels.
            scale = InchesPerUnit(widthUnit);
            unitName = widthUnit;
            return;
        }

        // 96 user units come out as 96 × (1/96) = 1 inch.
        scale = InchesPerCssPixel;
        unitName = "unitless - assumed 96 px/in (the SVG/CSS default)";
        warnings.Add(
            "This SVG does not declare a width or viewBox, so the numbers were taken as CSS"
            + " pixels (96 per inch). If the drawing was meant at a different scale, check the"
            + " diameter against what you expect.");
    }

    // ViewBox parsing accepts commas and any run of whitespace as separators, the way the
    // spec's list syntax reads.
    private static bool TryParseViewBox(string? value, out double width, out double height)
    {
        width = 0;
        height = 0;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string[] parts = value.Split(
            [' ', '\t', '\r', '\n', ','], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 4)
        {
            return false;
        }

        if (!double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double w)
            || !double.TryParse(
                parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double h))
        {
            return false;
        }

        width = w;
        height = h;
        // A zero or negative viewBox size reports false, and the root then falls through to
        // width-only or pixel units.
        return width > 0 && height > 0;
    }

    // A length: a number with an optional CSS unit, e.g. "20", "4.5mm", "0.8in", "12pt".
    // A missing or unknown unit falls through to the pixel assumption; a percentage is
    // rejected.
    private static bool TryParseLength(string? value, out double inches, out string unitName)
    {
        inches = 0;
        unitName = "pixels";
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        value = value.Trim();
        int i = 0;
        // Only digits, '.', '+' and '-' are taken as the number, so an exponent like "1e2in" fails
        // to parse here and the length counts as absent.
        while (i < value.Length && (char.IsDigit(value[i]) || value[i] is '.' or '+' or '-'))
        {
            i++;
        }

        if (!double.TryParse(value[..i], NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
        {
            return false;
        }

        string unit = value[i..].Trim().ToLowerInvariant();
        // Percentages depend on a viewport that is not modelled, so they are treated as having no
        // width.
        if (unit == "%")
        {
            return false;
        }

        unitName = UnitDisplayName(unit);
        inches = number * InchesPerUnit(unit);
        return true;
    }

    private static double InchesPerUnit(string cssUnit) =>
        DisplayNameToCssUnit(cssUnit) switch
        {
            "in" => 1,
            "cm" => 0.39370078740157477,
            "mm" => 0.03937007874015748,
            "pt" => 0.013888888888888888,
            "pc" => 0.16666666666666666,

            // "" (unitless - treat as pixels), "px", and anything else we can't map to a
            // physical scale; the caller wants inches, so the CSS pixel is the safe fallback.
            _ => InchesPerCssPixel,
        };

    private static string UnitDisplayName(string cssUnit) => cssUnit switch
    {
        "in" => "inches",
        "cm" => "centimetres",
        "mm" => "millimetres",
        "pt" => "points",
        "pc" => "picas",
        "" => "unitless (pixels)",
        "px" => "pixels",
        _ => "unrecognized (" + cssUnit + ", assumed pixels)",
    };

    // InchesPerUnit takes CSS unit names, so a display name maps back through here to the
    // same conversions.
    private static string DisplayNameToCssUnit(string nameOrCssUnit) => nameOrCssUnit switch
    {
        "inches" => "in",
        "centimetres" => "cm",
        "millimetres" => "mm",
        "points" => "pt",
        "picas" => "pc",
        _ => nameOrCssUnit,
    };

    private static void WalkNode(
        XmlElement element,
        Matrix2D parentTransform,
        List<List<ShapePoint>> closed,
        SortedSet<string> unsupported,
        List<string> warnings)
    {
        // This is the walked element's own transform. A group's children get it through
        // parentTransform on recursion, so each transform is applied exactly once.
        Matrix2D nodeTransform =
            Matrix2D.Multiply(parentTransform, ParseTransform(element.GetAttribute("transform")));

        foreach (XmlNode child in element.ChildNodes)
        {
            if (child is not XmlElement el)
            {
                continue;
            }

            switch (el.LocalName)
            {
                // Definitions and metadata: nothing to draw.
                case "defs":
                case "metadata":
                case "title":
                case "desc":
                    continue;

                // Groups and nested SVGs carry transforms of their own and contain drawables;
                // recursing accumulates them.
                case "g":
                case "svg":
                    WalkNode(el, nodeTransform, closed, unsupported, warnings);
                    continue;

                case "circle":
                case "ellipse":
                case "rect":
                case "polygon":
                case "polyline":
                case "path":
                    // A drawable's own transform is composed here, because drawables are not
                    // recursed into. Its function list applies to the points first, then the
                    // ancestors' transforms.
                    Matrix2D leafTransform =
                        Matrix2D.Multiply(nodeTransform, ParseTransform(el.GetAttribute("transform")));
                    switch (el.LocalName)
                    {
                        case "circle":
                            ReadCircle(el, leafTransform, closed);
                            break;
                        case "ellipse":
                            ReadEllipse(el, leafTransform, closed);
                            break;
                        case "rect":
                            ReadRect(el, leafTransform, closed);
                            break;
                        case "polygon":
                        case "polyline":
                            ReadPoly(el, leafTransform, closed);
                            break;
                        case "path":
                            ParsePathData(el.GetAttribute("d"), leafTransform, closed);
                            break;
                    }

                    continue;

                // Collected in a SortedSet, so each type is reported once and in a stable order,
                // however many times it appears.
                default:
                    unsupported.Add(el.LocalName);
                    continue;
            }
        }
    }

    private static void ReadCircle(
        XmlElement element, Matrix2D transform, List<List<ShapePoint>> closed)
    {
        double cx = ReadNumber(element, "cx"), cy = ReadNumber(element, "cy");
        double r = ReadNumber(element, "r");
        // A missing r reads as 0 and the circle is skipped. A negative r is skipped too.
        if (r <= 0)
        {
            return;
        }

        AddTransformed(closed, ShapeGeometry.Circle(cx, cy, r), transform);
    }

    private static void ReadEllipse(
        XmlElement element, Matrix2D transform, List<List<ShapePoint>> closed)
    {
        double cx = ReadNumber(element, "cx"), cy = ReadNumber(element, "cy");
        double rx = ReadNumber(element, "rx"), ry = ReadNumber(element, "ry");
        if (rx <= 0 || ry <= 0)
        {
            return;
        }

        AddTransformed(closed, ShapeGeometry.Ellipse(cx, cy, rx, ry, 0), transform);
    }

    // <rect>: rx/ry are the corner radii (each defaults to the other, and is clamped to
    // half the side).
    private static void ReadRect(
        XmlElement element, Matrix2D transform, List<List<ShapePoint>> closed)
    {
        double x = ReadNumber(element, "x"), y = ReadNumber(element, "y");
        double w = ReadNumber(element, "width"), h = ReadNumber(element, "height");
        // Zero or missing size draws nothing, because ReadNumber returns 0 for an absent
        // attribute.
        if (w <= 0 || h <= 0)
        {
            return;
        }

        bool hasRx = element.HasAttribute("rx"), hasRy = element.HasAttribute("ry");
        // Either corner radius defaults to the other when only one is given. Clamping to [0, w/2]
        // and [0, h/2] stops opposite corners from overlapping.
        double rx = hasRx ? ReadNumber(element, "rx") : (hasRy ? ReadNumber(element, "ry") : 0);
        double ry = hasRy ? ReadNumber(element, "ry") : (hasRx ? ReadNumber(element, "rx") : 0);
        rx = Math.Min(Math.Max(0, rx), w / 2);
        ry = Math.Min(Math.Max(0, ry), h / 2);

        AddTransformed(closed, BuildRoundedRect(x, y, w, h, rx, ry), transform);
    }

    // Corners as straight edges joined by elliptical arcs (SVG's own rounded-rect
    // construction), starting from the top edge's left end and going clockwise.
    private static List<ShapePoint> BuildRoundedRect(
        double x, double y, double w, double h, double rx, double ry)
    {
        List<ShapePoint> loop =
        [
            new(x + rx, y),
            new(x + w - rx, y),
        ];
        // Each corner sweeps a quarter turn (π/2) from its start angle: −π/2, 0, π/2 and π, going
        // clockwise in y-down space.
        ShapeGeometry.AppendEllipticalArc(loop, x + w - rx, y + ry, rx, ry, 0, -Math.PI / 2, Math.PI / 2, false, true, false);
        loop.Add(new(x + w, y + h - ry));
        ShapeGeometry.AppendEllipticalArc(loop, x + w - rx, y + h - ry, rx, ry, 0, 0, Math.PI / 2, false, true, false);
        loop.Add(new(x + rx, y + h));
        ShapeGeometry.AppendEllipticalArc(loop, x + rx, y + h - ry, rx, ry, 0, Math.PI / 2, Math.PI / 2, false, true, false);
        loop.Add(new(x, y + ry));
        ShapeGeometry.AppendEllipticalArc(loop, x + rx, y + ry, rx, ry, 0, Math.PI, Math.PI / 2, false, true, false);

        // The last arc ends where the loop began, so an exact duplicate of the first point is
        // removed to avoid a zero-length edge.
        if (loop.Count > 1 && loop[^1].X == loop[0].X && loop[^1].Y == loop[0].Y)
        {
            loop.RemoveAt(loop.Count - 1);
        }

        return loop;
    }

    private static void ReadPoly(
        XmlElement element, Matrix2D transform, List<List<ShapePoint>> closed)
    {
        // The points attribute is "x,y" pairs (commas and/or whitespace between every
        // number); an odd tail (a stray lone coordinate) is dropped.
        List<double> coords = [];
        string points = element.GetAttribute("points");
        int cursor = 0;
        while (cursor < points.Length)
        {
            cursor = SkipSeparators(points, cursor);
            if (cursor >= points.Length)
            {
                break;
            }

            int before = cursor;
            cursor = ReadNumber(points, cursor, out double value);
            // An unreadable character ends the list instead of looping; the coordinates read so
            // far are kept.
            if (cursor == before)
            {
                break;
            }

            coords.Add(value);
        }

        // Six numbers make three points, the fewest that enclose an area. Polylines are closed the
        // same way as polygons.
        if (coords.Count < 6)
        {
            return; // under three points isn't a closed loop
        }

        List<ShapePoint> raw = new(coords.Count / 2);
        // The i + 1 bound drops a trailing unpaired coordinate. For example, 7 numbers give 3
        // points.
        for (int i = 0; i + 1 < coords.Count; i += 2)
        {
            raw.Add(new(coords[i], coords[i + 1]));
        }

        AddTransformed(closed, raw, transform);
    }

    private static void AddTransformed(
        List<List<ShapePoint>> closed, List<ShapePoint> raw, Matrix2D transform)
    {
        List<ShapePoint> mapped = new(raw.Count);
        foreach (ShapePoint point in raw)
        {
            mapped.Add(transform.Apply(point));
        }

        closed.Add(mapped);
    }

    private static double ReadNumber(XmlElement element, string attribute)
    {
        string value = element.GetAttribute(attribute);
        // An absent attribute is 0, the SVG default for cx, cy, x and y.
        if (string.IsNullOrEmpty(value))
        {
            return 0;
        }

        ReadNumber(value, 0, out double number);
        return number;
    }

    // The SVG path grammar: absolute or relative commands M L H V C S Q T A Z. Curves and
    // arcs are flattened into the current subpath; a subpath of fewer than three points is
    // dropped.
    private static void ParsePathData(string d, Matrix2D transform, List<List<ShapePoint>> closed)
    {
        if (string.IsNullOrEmpty(d))
        {
            return;
        }

        int i = 0, end = d.Length;
        char command = '\0';

        ShapePoint current = new(0, 0);        // absolute pen position
        ShapePoint subpathStart = current;     // target of the next Z
        ShapePoint lastCurveControl = current, lastQuadControl = current; // S/T reflections
        bool hasLastCurve = false, hasLastQuad = false;

        // The subpath being traced (absolute coordinates; the element transform applies
        // once at commit).
        bool hasSubpath = false;
        List<ShapePoint> subpath = [];

        i = SkipSeparators(d, i);
        while (i < end)
        {
            if (char.IsLetter(d[i]))
            {
                command = d[i];
                i++;
                i = SkipSeparators(d, i);
            }
            else if (command == '\0')
            {
                break; // stray digits before any command - nothing sensible to do
            }
            else if (char.ToUpperInvariant(command) == 'M' && hasSubpath)
            {
                command = command == 'M' ? 'L' : 'l'; // implicit lineto after a moveto
            }

            bool relative = char.IsLower(command);
            bool curveOp = false, quadOp = false;
            char upper = char.ToUpperInvariant(command);

            if (upper == 'Z')
            {
                current = subpathStart;
                // After Z, command is cleared, so bare numbers that follow stop parsing at the
                // '\0' check. The pen returns to the subpath start, but the open subpath is only
                // committed at the next M or at the end.
                command = '\0';
                i = SkipSeparators(d, i);
                continue;
            }

            // A path that opens with a drawing command starts its subpath at the pen position, (0,
            // 0) for a fresh path.
            if (!hasSubpath && upper != 'M')
            {
                // First command without its own moveto: trace from the pen position.
                subpath = [current];
                subpathStart = current;
                hasSubpath = true;
            }

            switch (upper)
            {
                case 'M':
                {
                    ShapePoint start = ReadPoint(d, ref i, current, relative);
                    // Committing here keeps each M-separated subpath as its own loop. Fewer than
                    // three points cannot enclose area and are dropped.
                    if (hasSubpath && subpath.Count >= 3)
                    {
                        closed.Add(TransformCopy(subpath, transform));
                    }

                    subpath = [start];
                    hasSubpath = true;
                    subpathStart = start;
                    current = start;
                    break;
                }

                case 'L':
                {
                    ShapePoint to = ReadPoint(d, ref i, current, relative);
                    subpath.Add(to);
                    current = to;
                    break;
                }

                case 'H':
                {
                    i = ReadNumber(d, i, out double x);
                    ShapePoint to = new(relative ? current.X + x : x, current.Y);
                    subpath.Add(to);
                    current = to;
                    break;
                }

                case 'V':
                {
                    i = ReadNumber(d, i, out double y);
                    ShapePoint to = new(current.X, relative ? current.Y + y : y);
                    subpath.Add(to);
                    current = to;
                    break;
                }

                case 'C':
                {
                    ShapePoint c1 = ReadPoint(d, ref i, current, relative);
                    ShapePoint c2 = ReadPoint(d, ref i, current, relative);
                    ShapePoint to = ReadPoint(d, ref i, current, relative);
                    ShapeGeometry.AppendCubicBezier(subpath, current, c1, c2, to);
                    current = to;
                    lastCurveControl = c2;
                    curveOp = true;
                    break;
                }

                case 'S':
                {
                    // Without a C or S just before, the first control point is the pen position,
                    // as SVG specifies. Otherwise it is the last control point mirrored through
                    // the pen.
                    ShapePoint c1 = hasLastCurve ? Reflect(current, lastCurveControl) : current;
                    ShapePoint c2 = ReadPoint(d, ref i, current, relative);
                    ShapePoint to = ReadPoint(d, ref i, current, relative);
                    ShapeGeometry.AppendCubicBezier(subpath, current, c1, c2, to);
                    current = to;
                    lastCurveControl = c2;
                    curveOp = true;
                    break;
                }

                case 'Q':
                {
                    ShapePoint c1 = ReadPoint(d, ref i, current, relative);
                    ShapePoint to = ReadPoint(d, ref i, current, relative);
                    ShapeGeometry.AppendQuadraticBezier(subpath, current, c1, to);
                    current = to;
                    lastQuadControl = c1;
                    quadOp = true;
                    break;
                }

                case 'T':
                {
                    ShapePoint c1 = hasLastQuad ? Reflect(current, lastQuadControl) : current;
                    ShapePoint to = ReadPoint(d, ref i, current, relative);
                    ShapeGeometry.AppendQuadraticBezier(subpath, current, c1, to);
                    current = to;
                    lastQuadControl = c1;
                    quadOp = true;
                    break;
                }

                case 'A':
                {
                    i = ReadNumber(d, i, out double rx);
                    i = SkipSeparators(d, i);
                    i = ReadNumber(d, i, out double ry);
                    i = SkipSeparators(d, i);
                    i = ReadNumber(d, i, out double rotationDegrees);
                    i = SkipSeparators(d, i);
                    // Flags are single characters, so "110" reads as large-arc = 1, sweep = 1, and
                    // then 0 as the next number.
                    i = ReadFlag(d, i, out bool largeArc);
                    i = SkipSeparators(d, i);
                    i = ReadFlag(d, i, out bool sweep);
                    i = SkipSeparators(d, i);
                    ShapePoint to = ReadPoint(d, ref i, current, relative);
                    AppendSvgArc(
                        subpath, current, Math.Abs(rx), Math.Abs(ry),
                        rotationDegrees * Math.PI / 180, largeArc, sweep, to);
                    current = to;
                    break;
                }

                default:
                    // With an unknown letter, i would never advance and the loop would repeat
                    // forever, so parsing ends here.
                    i = end; // unknown command letter: stop rather than loop
                    break;
            }

            // These flags are reset after every command, so S or T only reflect a control point
            // when the command directly before was a curve of the same family.
            hasLastCurve = curveOp;
            hasLastQuad = quadOp;
            i = SkipSeparators(d, i);
        }

        if (hasSubpath && subpath.Count >= 3)
        {
            closed.Add(TransformCopy(subpath, transform));
        }
    }

    /// <summary>
    /// Mirrors point through about: reflecting (1, 1) about (2, 2) gives (3, 3).
    /// </summary>
    private static ShapePoint Reflect(ShapePoint about, ShapePoint point) =>
        new(((2 * about.X) - point.X), ((2 * about.Y) - point.Y));

    private static ShapePoint ReadPoint(string s, ref int i, ShapePoint current, bool relative)
    {
        i = ReadNumber(s, i, out double x);
        i = SkipSeparators(s, i);
        i = ReadNumber(s, i, out double y);
        return relative ? new(current.X + x, current.Y + y) : new(x, y);
    }

    private static List<ShapePoint> TransformCopy(List<ShapePoint> raw, Matrix2D transform)
    {
        List<ShapePoint> mapped = new(raw.Count);
        foreach (ShapePoint point in raw)
        {
            mapped.Add(transform.Apply(point));
        }

        return mapped;
    }

    // W3C SVG 1.1 implementation note, "Elliptical arc implementation notes" (F.6.5):
    // convert the endpoint parameterization to the center one and correct radii that are
    // too small.
    private static void AppendSvgArc(
        List<ShapePoint> loop, ShapePoint p1, double rx, double ry, double phi, bool largeArc, bool sweep, ShapePoint p2)
    {
        // A zero radius after Math.Abs makes the arc a straight line to the endpoint, and no
        // centre is computed.
        if (rx <= 0 || ry <= 0)
        {
            loop.Add(p2);
            return;
        }

        double cosPhi = Math.Cos(phi), sinPhi = Math.Sin(phi);
        double dx = (p1.X - p2.X) / 2, dy = (p1.Y - p2.Y) / 2;
        double x1p = (cosPhi * dx) + (sinPhi * dy);
        double y1p = (-sinPhi * dx) + (cosPhi * dy);

        // Radii correction (F.6.6): scale up just enough that the ellipse reaches both
        // endpoints.
        double lambda = (x1p * x1p / (rx * rx)) + (y1p * y1p / (ry * ry));
        // lambda > 1 means the radii cannot span the two endpoints. Scaling both by √lambda makes
        // the ellipse just reach them. For example, rx = ry = 1 with endpoints 4 apart gives
        // lambda = 4, so both radii become 2.
        if (lambda > 1)
        {
            double scale = Math.Sqrt(lambda);
            rx *= scale;
            ry *= scale;
        }

        double rx2 = rx * rx, ry2 = ry * ry;
        // The denominator is floored at 1e-18 so that endpoints which coincide do not divide by
        // zero. The Math.Max(0, sq) below keeps rounding from producing the square root of a
        // negative number.
        double sq = ((rx2 * ry2) - (rx2 * y1p * y1p) - (ry2 * x1p * x1p))
            / Math.Max((rx2 * y1p * y1p) + (ry2 * x1p * x1p), 1e-18);
        // Of the two possible centres, the large-arc and sweep flags choose one. The sign is
        // positive exactly when the flags differ.
        double coeff = ((largeArc != sweep) ? 1 : -1) * Math.Sqrt(Math.Max(0, sq));
        double cxp = coeff * (rx * y1p / ry);
        double cyp = coeff * (-ry * x1p / rx);
        double cx = (cosPhi * cxp) - (sinPhi * cyp) + ((p1.X + p2.X) / 2);
        double cy = (sinPhi * cxp) + (cosPhi * cyp) + ((p1.Y + p2.Y) / 2);

        double theta = SignedAngle(1, 0, (x1p - cxp) / rx, (y1p - cyp) / ry);
        double delta = SignedAngle((x1p - cxp) / rx, (y1p - cyp) / ry, (-x1p - cxp) / rx, (-y1p - cyp) / ry);
        // delta from SignedAngle lies in [−π, π]. It is shifted by a full turn so its sign matches
        // the sweep flag: negative for sweep = 0, positive for sweep = 1.
        if (!sweep && delta > 0)
        {
            delta -= 2 * Math.PI;
        }

        if (sweep && delta < 0)
        {
            delta += 2 * Math.PI;
        }

        ShapeGeometry.AppendEllipticalArc(loop, cx, cy, rx, ry, phi, theta, delta, false, true, false);
    }

    private static double SignedAngle(double ux, double uy, double vx, double vy)
    {
        double dot = (ux * vx) + (uy * vy);
        double length = Math.Sqrt((ux * ux + uy * uy) * (vx * vx + vy * vy));
        // The cosine is clamped to [−1, 1] because rounding can push it slightly outside, and Acos
        // would return NaN. Near-zero vectors read as an angle of 0.
        double magnitude = Math.Acos(
            length < 1e-18 ? 1 : Math.Max(-1, Math.Min(1, dot / length)));
        // The sign of the 2-D cross product makes a counter-clockwise turn in maths axes positive.
        return ((ux * vy) - (uy * vx)) < 0 ? -magnitude : magnitude;
    }

    private static int SkipSeparators(string s, int i)
    {
        while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == ','))
        {
            i++;
        }

        return i;
    }

    /// <summary>
    /// Returns the index after the number. A sign, digits, an optional fraction and an optional
    /// exponent are consumed. On failure the value is 0.
    /// </summary>
    private static int ReadNumber(string s, int i, out double value)
    {
        i = SkipSeparators(s, i);
        int start = i;

        // Sign and integer part.
        if (i < s.Length && (s[i] == '+' || s[i] == '-'))
        {
            i++;
        }

        while (i < s.Length && char.IsDigit(s[i]))
        {
            i++;
        }

        // Fractional part: a '.' and a run of digits. A second '.' starts the next number,
        // so "1.2.3" reads as 1.2 followed by .3.
        if (i < s.Length && s[i] == '.')
        {
            i++;
            while (i < s.Length && char.IsDigit(s[i]))
            {
                i++;
            }
        }

        // Exponent: "e" (or "E") directly after the digits, an optional "+"/"-" and at
        // least one digit.
        if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
        {
            int mark = i;
            i++;
            if (i < s.Length && (s[i] == '+' || s[i] == '-'))
            {
                i++;
            }

            if (i < s.Length && char.IsDigit(s[i]))
            {
                while (i < s.Length && char.IsDigit(s[i]))
                {
                    i++;
                }
            }
            else
            {
                // An 'e' not followed by digits is left unconsumed, so "1em" reads as 1 and the
                // parse stops at "em".
                i = mark; // "1em" etc: the 'e' is a unit, not an exponent - back off
            }
        }

        if (!double.TryParse(s[start..i], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            value = 0;
            // Only a zero-width read advances by one character. A sign with nothing after it, such
            // as "-x", already moved i and stays there.
            if (i == start && i < s.Length)
            {
                // Not a number at all: step past the offending character so a
                // caller skipping chars-until-number can't spin forever on it.
                i = start + 1;
            }
        }

        return i;
    }

    private static int ReadFlag(string s, int i, out bool flag)
    {
        i = SkipSeparators(s, i);
        if (i < s.Length && (s[i] == '0' || s[i] == '1'))
        {
            flag = s[i] == '1';
            return i + 1;
        }

        flag = false;
        return i;
    }

    // Composes the spec's transform functions left to right; the element's final matrix is
    // the accumulated product of its own function list applied to ancestors'.
    private static Matrix2D ParseTransform(string? value)
    {
        Matrix2D result = Matrix2D.Identity;
        if (string.IsNullOrEmpty(value))
        {
            return result;
        }

        int i = 0, end = value.Length;
        while (i < end)
        {
            i = SkipSeparators(value, i);
            if (i >= end)
            {
                break;
            }

            // Anything but a function name here is malformed markup: step past the
            // offending character so nothing here can spin.
            if (!char.IsLetter(value[i]))
            {
                i++;
                continue;
            }

            int nameStart = i;
            while (i < end && char.IsLetter(value[i]))
            {
                i++;
            }

            string name = value[nameStart..i];
            i = SkipSeparators(value, i);
            // A name with no '(' is skipped, and scanning continues from here.
            if (i >= end || value[i] != '(')
            {
                continue;
            }

            i++;
            List<double> args = [];
            while (i < end && value[i] != ')')
            {
                int before = i;
                i = ReadNumber(value, i, out double arg);
                // If ReadNumber makes no progress, the while loop would repeat forever, so
                // argument collection stops.
                if (i == before)
                {
                    break; // not a number: malformed; stop collecting this group
                }

                args.Add(arg);
                i = SkipSeparators(value, i);
            }

            if (i < end && value[i] == ')')
            {
                i++;
            }

            Matrix2D fn = FunctionMatrix(name, args);
            // Appending on the right means the rightmost function in the attribute acts on points
            // first, as SVG specifies. For "translate(10) scale(2)", x = 1 maps to 2 × 1 + 10 =
            // 12.
            result = Matrix2D.Multiply(result, fn);
        }

        return result;
    }

    private static Matrix2D FunctionMatrix(string name, List<double> a)
    {
        switch (name)
        {
            case "translate":
                return Matrix2D.Translate(
                    a.Count > 0 ? a[0] : 0,
                    a.Count > 1 ? a[1] : 0);

            case "scale":
            {
                double sx = a.Count > 0 ? a[0] : 1;
                // scale with one argument is uniform: scale(2) gives sx = sy = 2.
                double sy = a.Count > 1 ? a[1] : sx;
                return new Matrix2D { A = sx, D = sy };
            }

            case "rotate":
            {
                // rotate(angle [cx cy]): rotation about the optional center.
                double angle = (a.Count > 0 ? a[0] : 0) * Math.PI / 180;
                double cos = Math.Cos(angle), sin = Math.Sin(angle);
                // A positive angle turns +x toward +y. In SVG's y-down space that looks clockwise
                // on screen.
                Matrix2D rotation = new() { A = cos, B = sin, C = -sin, D = cos };
                if (a.Count >= 3)
                {
                    // The order translate(c) · rotate · translate(−c) turns the shape about (cx,
                    // cy). A point at the centre stays fixed.
                    return Matrix2D.Multiply(
                        Matrix2D.Multiply(Matrix2D.Translate(a[1], a[2]), rotation),
                        Matrix2D.Translate(-a[1], -a[2]));
                }

                return rotation;
            }

            case "skewX":
                return new Matrix2D { A = 1, D = 1, C = Math.Tan((a.Count > 0 ? a[0] : 0) * Math.PI / 180) };

            case "skewY":
                return new Matrix2D { A = 1, D = 1, B = Math.Tan((a.Count > 0 ? a[0] : 0) * Math.PI / 180) };

            case "matrix":
                // A matrix() with fewer than six numbers falls back to identity instead of reading
                // missing terms.
                if (a.Count >= 6)
                {
                    return new Matrix2D { A = a[0], B = a[1], C = a[2], D = a[3], E = a[4], F = a[5] };
                }

                return Matrix2D.Identity;

            default:
                return Matrix2D.Identity;
        }
    }

    // The six-term affine matrix x' = Ax + Cy + E, y' = Bx + Dy + F: translate folds the
    // movement into E/F, scale and rotate into A..D, skew into C/B.
    private struct Matrix2D
    {
        public double A, B, C, D, E, F;

        public static Matrix2D Identity => new() { A = 1, D = 1 };

        public static Matrix2D UniformScale(double s) => new() { A = s, D = s };

        public static Matrix2D Translate(double tx, double ty) =>
            new() { A = 1, D = 1, E = tx, F = ty };

        /// <summary>
        /// Multiply(m1, m2) maps a point through m2 first and then m1. Parent-times-child
        /// composition therefore applies the child's transform to the geometry before the parent's.
        /// </summary>
        public static Matrix2D Multiply(Matrix2D m1, Matrix2D m2) => new()
        {
            A = (m1.A * m2.A) + (m1.C * m2.B),
            B = (m1.B * m2.A) + (m1.D * m2.B),
            C = (m1.A * m2.C) + (m1.C * m2.D),
            D = (m1.B * m2.C) + (m1.D * m2.D),
            E = (m1.A * m2.E) + (m1.C * m2.F) + m1.E,
            F = (m1.B * m2.E) + (m1.D * m2.F) + m1.F,
        };

        public ShapePoint Apply(ShapePoint p) =>
            new((A * p.X) + (C * p.Y) + E, (B * p.X) + (D * p.Y) + F);
    }
}
