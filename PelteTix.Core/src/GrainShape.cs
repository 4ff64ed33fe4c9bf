namespace PelteTix.Core;

/// <summary>One feature of a user-designed grain: a ring of round holes or radial slots.</summary>
public sealed class ShapeFeature
{
    public ShapeFeatureKind Kind { get; set; }
    public int Count { get; set; }
    public double Width { get; set; }
    public double InnerRadius { get; set; }
    public double OuterRadius { get; set; }
    public double RotationDegrees { get; set; }

    /// <summary>Tilt of a slot feature, in degrees, about the slot's radial midpoint
    /// (0 = the normal radial slot). Applies to slot features only.</summary>
    public double TiltDegrees { get; set; }
    public bool RoundEnds { get; set; }

    public ShapeFeature Clone() => new()
    {
        Kind = Kind,
        Count = Count,
        Width = Width,
        InnerRadius = InnerRadius,
        OuterRadius = OuterRadius,
        RotationDegrees = RotationDegrees,
        TiltDegrees = TiltDegrees,
        RoundEnds = RoundEnds,
    };
}

/// <summary>The parametric description of a custom grain - an outer boundary plus any number
/// of round holes and slots. Lives in the core so it round-trips with the rest of the grain
/// model, independent of how the design form is laid out on screen.</summary>
public sealed class GrainShapeDesign
{
    public GrainShapeDesign()
    {
        OuterKind = ShapeOuterKind.Circle;
        OuterDiameter = 1.0;
        OuterSides = 6;
        Features = new List<ShapeFeature>();
    }

    public ShapeOuterKind OuterKind { get; set; }
    public double OuterDiameter { get; set; }
    public int OuterSides { get; set; }
    public double OuterRotationDegrees { get; set; }
    public List<ShapeFeature> Features { get; private set; }

    public GrainShapeDesign Clone()
    {
        var c = new GrainShapeDesign
        {
            OuterKind = OuterKind,
            OuterDiameter = OuterDiameter,
            OuterSides = OuterSides,
            OuterRotationDegrees = OuterRotationDegrees,
        };
        foreach (var f in Features) c.Features.Add(f.Clone());
        return c;
    }

    /// <summary>A copy with every length scaled by <paramref name="factor"/>. OuterSides and
    /// angles are dimensionless and pass through.</summary>
    public GrainShapeDesign ScaledBy(double factor)
    {
        var c = Clone();
        c.OuterDiameter *= factor;
        foreach (var f in c.Features)
        {
            f.Width *= factor;
            f.InnerRadius *= factor;
            f.OuterRadius *= factor;
        }
        return c;
    }

    // ------------------------------------------------------------ validation

    /// <summary>Checks the design for features that are individually legal but, taken
    /// together, wrong - most importantly any hole or slot that breaks through the grain's
    /// side wall, which would leave the grain open to its casing. Returns a human-readable
    /// message for the first problem found, or null when the design is clean.</summary>
    public string Validate()
    {
        if (OuterDiameter <= 0) return "Outer diameter must be greater than zero.";
        if (OuterKind == ShapeOuterKind.Polygon && OuterSides < 3)
            return "A polygon outer boundary needs at least 3 sides.";

        double rOuter = OuterDiameter / 2.0;

        for (int i = 0; i < Features.Count; i++)
        {
            var f = Features[i];
            string tag = $"Feature {i + 1} ({f.Kind})";
            if (f.Count < 1) return $"{tag} needs a count of at least 1.";
            if (f.Width <= 0)
                return $"{tag} needs a {(f.Kind == ShapeFeatureKind.Holes ? "hole diameter" : "slot width")} greater than zero.";

            if (f.Kind == ShapeFeatureKind.Slots)
            {
                // A slot whose outer radius isn't beyond its inner radius has no depth.
                if (f.OuterRadius <= f.InnerRadius)
                    return $"{tag} has an outer radius ({f.OuterRadius:0.###}) that isn't beyond its inner radius ({f.InnerRadius:0.###}).";

                // The slot's farthest reach past the outer boundary over every instance, taken
                // from BuildSlot's own outline so the check can never disagree with what actually
                // gets compiled.
                double excess = double.NegativeInfinity;
                for (int k = 0; k < f.Count; k++)
                    foreach (var pt in BuildSlot(f, f.RotationDegrees * Math.PI / 180.0 + 2 * Math.PI * k / f.Count))
                        excess = Math.Max(excess, WallExcess(pt, 0));
                if (excess > 0)
                    return $"{tag} reaches past the grain's outer wall - it would open the side of the grain. " +
                           $"Move it in by at least {excess:0.###}.";
            }
            else
            {
                // Each hole is a circle of radius W/2 about its center on the bolt circle;
                // every instance is checked against the outer boundary.
                if (f.InnerRadius < 0) return $"{tag} cannot have a negative bolt-circle radius.";
                double excess = double.NegativeInfinity;
                for (int k = 0; k < f.Count; k++)
                {
                    double a = f.RotationDegrees * Math.PI / 180.0 + 2 * Math.PI * k / f.Count;
                    var c = new ShapePoint(f.InnerRadius * Math.Cos(a), f.InnerRadius * Math.Sin(a));
                    excess = Math.Max(excess, WallExcess(c, f.Width / 2.0));
                }
                if (excess > 0)
                    return $"{tag} reaches past the grain's outer wall - it would open the side of the grain. " +
                           $"Keep the bolt-circle radius under {f.InnerRadius - excess:0.###}.";
            }
        }
        return null;
    }

    // How far a disc of the given radius about p reaches past the outer boundary (<= 0 when inside).
    private double WallExcess(ShapePoint p, double radius)
    {
        double rOuter = OuterDiameter / 2.0;
        if (OuterKind != ShapeOuterKind.Polygon)
            return Math.Sqrt(p.X * p.X + p.Y * p.Y) + radius - rOuter;
        int n = OuterSides;
        double apothem = rOuter * Math.Cos(Math.PI / n);
        double rotation = OuterRotationDegrees * Math.PI / 180.0;
        double worst = double.NegativeInfinity;
        for (int k = 0; k < n; k++)
        {
            double a = rotation + 2 * Math.PI * (k + 0.5) / n;
            worst = Math.Max(worst, p.X * Math.Cos(a) + p.Y * Math.Sin(a) + radius - apothem);
        }
        return worst;
    }

    // ------------------------------------------------------------ compile

    /// <summary>Compiles the design into a <see cref="CustomGrainShape"/>.</summary>
    public CustomGrainShape Compile(string name)
    {
        var contours = new List<ShapeContour>();
        contours.Add(new ShapeContour(ContourRole.Propellant, BuildOuter()));

        foreach (var f in Features)
        {
            if (f.Count < 1) continue;
            for (int i = 0; i < f.Count; i++)
            {
                double angle = f.RotationDegrees * Math.PI / 180.0 + 2 * Math.PI * i / f.Count;
                var outline = f.Kind == ShapeFeatureKind.Holes ? BuildHole(f, angle) : BuildSlot(f, angle);
                if (outline != null && outline.Count >= 3)
                    contours.Add(new ShapeContour(ContourRole.Void, outline));
            }
        }
        return new CustomGrainShape(name ?? "", contours);
    }

    private List<ShapePoint> BuildOuter()
    {
        double r = OuterDiameter / 2.0;
        if (OuterKind == ShapeOuterKind.Circle) return ShapeGeometry.Circle(0, 0, r);
        int n = OuterSides < 3 ? 3 : OuterSides;
        double rotation = OuterRotationDegrees * Math.PI / 180.0;
        var pts = new List<ShapePoint>(n);
        for (int i = 0; i < n; i++)
        {
            double a = rotation + 2 * Math.PI * i / n;
            pts.Add(new ShapePoint(r * Math.Cos(a), r * Math.Sin(a)));
        }
        return pts;
    }

    private static List<ShapePoint> BuildHole(ShapeFeature f, double angle)
    {
        double cx = f.InnerRadius * Math.Cos(angle);
        double cy = f.InnerRadius * Math.Sin(angle);
        return ShapeGeometry.Circle(cx, cy, f.Width / 2.0);
    }

    private static List<ShapePoint> BuildSlot(ShapeFeature f, double angle)
    {
        double hw = f.Width / 2.0;
        double r0 = f.InnerRadius;
        double r1 = f.OuterRadius;
        if (r1 <= r0 || hw <= 0) return null;

        var pts = new List<ShapePoint>();
        if (f.RoundEnds)
        {
            pts.Add(new ShapePoint(r0, -hw));
            pts.Add(new ShapePoint(r1, -hw));
            ShapeGeometry.AppendArc(pts, r1, 0, hw, -Math.PI / 2, Math.PI, false, false, false);
            pts.Add(new ShapePoint(r1, hw));
            pts.Add(new ShapePoint(r0, hw));
            ShapeGeometry.AppendArc(pts, r0, 0, hw, +Math.PI / 2, Math.PI, false, false, false);
        }
        else
        {
            pts.Add(new ShapePoint(r0, -hw));
            pts.Add(new ShapePoint(r1, -hw));
            pts.Add(new ShapePoint(r1, hw));
            pts.Add(new ShapePoint(r0, hw));
        }

        if (f.TiltDegrees != 0)
        {
            // Tilt the slot about its midline so it reads as a canted wall angle rather
            // than a swing around the origin. Cutter-local, so the instance rotation
            // below then positions a correctly-canted slot per slot.
            double rmid = (r0 + r1) / 2.0;
            double ct = Math.Cos(f.TiltDegrees * Math.PI / 180.0);
            double stv = Math.Sin(f.TiltDegrees * Math.PI / 180.0);
            for (int q = 0; q < pts.Count; q++)
            {
                double px = pts[q].X - rmid;
                double py = pts[q].Y;
                pts[q] = new ShapePoint(px * ct - py * stv + rmid, px * stv + py * ct);
            }
        }

        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        var rotated = new List<ShapePoint>(pts.Count);
        foreach (var p in pts)
            rotated.Add(new ShapePoint(p.X * cos - p.Y * sin, p.X * sin + p.Y * cos));
        return rotated;
    }

    // ------------------------------------------------------------ io

    /// <summary>Serialises the design to a self-contained text blob.</summary>
    public string Format()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("outer,").Append(OuterKind).Append(',')
          .Append(Inv(OuterDiameter)).Append(',')
          .Append(OuterSides.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(Inv(OuterRotationDegrees));
        foreach (var f in Features)
        {
            sb.Append('\n');
            sb.Append("feature,").Append(f.Kind).Append(',')
              .Append(f.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',')
              .Append(Inv(f.Width)).Append(',')
              .Append(Inv(f.InnerRadius)).Append(',')
              .Append(Inv(f.OuterRadius)).Append(',')
              .Append(Inv(f.RotationDegrees)).Append(',')
              .Append(f.RoundEnds ? "round" : "square").Append(',')
              .Append(Inv(f.TiltDegrees));
        }
        return sb.ToString();
    }

    public static GrainShapeDesign Parse(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var design = new GrainShapeDesign();
        bool any = false;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            var p = line.Split(',');
            if (p[0] == "outer" && p.Length >= 5)
            {
                design.OuterKind = p[1] == "Polygon" ? ShapeOuterKind.Polygon : ShapeOuterKind.Circle;
                design.OuterDiameter = Num(p[2]);
                design.OuterSides = (int)Num(p[3]);
                design.OuterRotationDegrees = Num(p[4]);
                any = true;
            }
            else if (p[0] == "feature" && p.Length >= 8)
            {
                design.Features.Add(new ShapeFeature
                {
                    Kind = p[1] == "Slots" ? ShapeFeatureKind.Slots : ShapeFeatureKind.Holes,
                    Count = (int)Num(p[2]),
                    Width = Num(p[3]),
                    InnerRadius = Num(p[4]),
                    OuterRadius = Num(p[5]),
                    RotationDegrees = Num(p[6]),
                    RoundEnds = p[7] == "round",
                    TiltDegrees = p.Length >= 9 ? Num(p[8]) : 0,
                });
            }
        }
        return any ? design : null;
    }

    private static string Inv(double v) => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    private static double Num(string s)
    {
        double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double v);
        return v;
    }
}
