using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PelteTix.Core;

/// <summary>
/// The meridional half-section of a grain of revolution: a closed polygon in the (z, r) plane, z
/// along the axis from the head face (z = 0) to the aft face (z = Length) and r the distance from
/// the axis. The polygon runs counter-clockwise in (z, r), so the outer wall is walked towards the
/// head and the propellant lies to the left of every edge.
/// </summary>
/// <remarks>
/// The parametric family (<see cref="For"/>) is a cylinder with an optional tapered core opening at
/// the aft face: radius <see cref="CoreRadiusMouth"/> there, narrowing linearly to
/// <see cref="CoreRadiusTip"/> at <see cref="ZTip"/>. A drawn outline (<see cref="FromProfile"/>,
/// <see cref="ParseProfile"/>) is any polygon on one side of the axis.
/// </remarks>
public sealed class MeridionalOutline
{
    private MeridionalOutline(double[] z, double[] r, bool parametric, double zTip, double coreRadiusTip, double coreRadiusMouth)
    {
        Z = z;
        R = r;
        IsParametric = parametric;
        ZTip = zTip;
        CoreRadiusTip = coreRadiusTip;
        CoreRadiusMouth = coreRadiusMouth;

        double maxZ = 0, maxR = 0, minR = r.Length > 0 ? double.MaxValue : 0;
        for (int i = 0; i < z.Length; i++)
        {
            if (z[i] > maxZ) maxZ = z[i];
            if (r[i] > maxR) maxR = r[i];
            if (r[i] < minR) minR = r[i];
        }
        Length = maxZ;
        Radius = maxR;
        MinRadius = minR;
    }

    /// <summary>Axial positions of the polygon's points, from 0 at the head face.</summary>
    public double[] Z { get; }

    /// <summary>Distances from the axis of the polygon's points; the polygon closes back to the first.</summary>
    public double[] R { get; }

    public double Length { get; }

    /// <summary>The largest distance from the axis: the grain's outer radius.</summary>
    public double Radius { get; }

    /// <summary>The smallest distance from the axis: 0 for a profile that reaches the axis.</summary>
    public double MinRadius { get; }

    /// <summary>Whether this is the closed-form cylinder-and-core family rather than a drawn profile.</summary>
    public bool IsParametric { get; }

    /// <summary>Axial position of the core's forward end; 0 when the core runs the full length.</summary>
    public double ZTip { get; }
    public double CoreRadiusTip { get; }

    /// <summary>Core radius at the aft face, where it opens into the chamber.</summary>
    public double CoreRadiusMouth { get; }
    public bool HasCore => CoreRadiusMouth > 0;

    /// <summary>
    /// A cylinder of <paramref name="length"/> and <paramref name="diameter"/> with a core of
    /// <paramref name="coreDiameter"/> at the aft face running <paramref name="coreLength"/> forward
    /// to a tip of <paramref name="coreTipDiameter"/>. No core diameter or length gives a solid cylinder.
    /// </summary>
    public static MeridionalOutline For(double length, double diameter, double coreDiameter, double coreLength, double coreTipDiameter)
    {
        double radius = diameter / 2;
        bool hasCore = coreDiameter > 0 && coreLength > 0;
        double mouth = hasCore ? coreDiameter / 2 : 0;
        double tip = hasCore ? Math.Max(0, coreTipDiameter / 2) : 0;
        double zTip = hasCore ? Math.Max(0, length - coreLength) : 0;

        var z = new List<double>(6);
        var r = new List<double>(6);
        void Add(double zi, double ri) { z.Add(zi); r.Add(ri); }
        if (!hasCore)
        {
            Add(0, 0);
            Add(length, 0);
        }
        else
        {
            // Along the axis to the tip, out to the tip radius, then along the core wall to the mouth.
            if (zTip > 0)
            {
                Add(0, 0);
                Add(zTip, 0);
            }
            if (tip > 0 || zTip <= 0) Add(zTip, tip);
            Add(length, mouth);
        }
        Add(length, radius);
        Add(0, radius);
        return new MeridionalOutline(z.ToArray(), r.ToArray(), true, zTip, tip, mouth);
    }

    /// <summary>
    /// The grain's outline: a revolved grain's stored profile, otherwise the parametric outline from
    /// its length, diameter and core.
    /// </summary>
    public static MeridionalOutline ForGrain(Grain grain)
    {
        if (grain == null) throw new ArgumentNullException(nameof(grain));
        if (grain.GrainType == Constants.GRAIN_REVOLVED && grain.RevolvedProfile != null)
            return grain.RevolvedProfile;
        return For(grain.Length, grain.Diameter, grain.CoreDiameter, grain.CoreLength, grain.CoreTipDiameter);
    }

    /// <summary>
    /// A drawn outline from its points, shifted so the headmost point sits at z = 0 and turned
    /// counter-clockwise in (z, r) if it was drawn the other way.
    /// </summary>
    public static MeridionalOutline FromProfile(double[] z, double[] r)
    {
        if (z == null) throw new ArgumentNullException(nameof(z));
        if (r == null) throw new ArgumentNullException(nameof(r));
        if (z.Length != r.Length) throw new ArgumentException("A profile needs as many radii as axial positions.", nameof(r));

        int n = z.Length;
        double minZ = n > 0 ? double.MaxValue : 0;
        for (int i = 0; i < n; i++)
            if (z[i] < minZ) minZ = z[i];

        var zs = new double[n];
        var rs = new double[n];
        bool reverse = SignedArea(z, r) < 0;
        for (int i = 0; i < n; i++)
        {
            int src = reverse ? n - 1 - i : i;
            zs[i] = z[src] - minZ;
            rs[i] = r[src];
        }
        return new MeridionalOutline(zs, rs, false, 0, 0, 0);
    }

    /// <summary>Reads the "z,r z,r ..." text <see cref="FormatPoints"/> writes.</summary>
    /// <exception cref="FormatException">A token is not a pair of numbers.</exception>
    public static MeridionalOutline ParseProfile(string text)
    {
        var z = new List<double>();
        var r = new List<double>();
        if (text != null)
        {
            foreach (string t in text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = t.Split(',');
                if (parts.Length != 2
                    || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double zi)
                    || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double ri))
                    throw new FormatException("Revolved profile point '" + t + "' is not a 'z,r' pair of numbers.");
                z.Add(zi);
                r.Add(ri);
            }
        }
        return FromProfile(z.ToArray(), r.ToArray());
    }

    /// <summary>The points as "z,r z,r ...", round-trippable and culture-independent.</summary>
    public string FormatPoints()
    {
        var sb = new StringBuilder();
        for (int i = 0; i < Z.Length; i++)
        {
            if (i > 0) sb.Append(' ');
            sb.Append(Z[i].ToString("R", CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(R[i].ToString("R", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>
    /// The core's radius at axial position <paramref name="z"/>: for the parametric family the taper
    /// from tip to mouth (0 ahead of the tip); for a drawn outline the inner edge of the first span.
    /// </summary>
    public double CoreRadiusAt(double z)
    {
        if (!IsParametric)
        {
            var spans = new double[Z.Length + 2];
            return SpansAt(z, spans) > 0 && spans[0] > 0 ? spans[0] : 0;
        }
        if (!HasCore || z < ZTip) return 0;
        double run = Length - ZTip;
        if (!(run > 0)) return CoreRadiusMouth;
        double t = (z - ZTip) / run;
        if (t > 1) t = 1;
        return CoreRadiusTip + (CoreRadiusMouth - CoreRadiusTip) * t;
    }

    /// <summary>
    /// The propellant spans across radius at axial position <paramref name="z"/>, written to
    /// <paramref name="buffer"/> as (inner, outer) pairs in increasing radius; returns the pair count.
    /// An edge counts at z when its ends straddle it half-open (z1 &lt;= z &lt; z2 or the reverse), so
    /// a station on a vertex is counted once and the aft face z = Length has no span. The buffer
    /// needs a slot per outline point.
    /// </summary>
    public int SpansAt(double z, double[] buffer)
    {
        if (buffer == null) throw new ArgumentNullException(nameof(buffer));
        int n = Z.Length;
        int count = 0;
        for (int i = 0; i < n; i++)
        {
            int j = i + 1 == n ? 0 : i + 1;
            double z1 = Z[i], z2 = Z[j];
            if ((z1 <= z) == (z2 <= z)) continue;
            buffer[count++] = R[i] + (z - z1) / (z2 - z1) * (R[j] - R[i]);
        }
        Array.Sort(buffer, 0, count);
        return count / 2;
    }

    /// <summary>
    /// Whether the meridional point (z, r) is propellant, by the same half-open rules as
    /// <see cref="SpansAt"/>: inner &lt; r &lt;= outer.
    /// </summary>
    public bool IsPropellant(double z, double r)
    {
        int n = Z.Length;
        bool inside = false;
        for (int i = 0; i < n; i++)
        {
            int j = i + 1 == n ? 0 : i + 1;
            double z1 = Z[i], z2 = Z[j];
            if ((z1 <= z) == (z2 <= z)) continue;
            double crossing = R[i] + (z - z1) / (z2 - z1) * (R[j] - R[i]);
            // Counting the crossings at or beyond r: an odd count puts r inside a span.
            if (crossing >= r) inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// The same profile moved radially so its innermost point is <paramref name="minRadius"/> from
    /// the axis.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">The distance is negative or not a number.</exception>
    public MeridionalOutline WithMinRadius(double minRadius)
    {
        if (!(minRadius >= 0) || double.IsInfinity(minRadius))
            throw new ArgumentOutOfRangeException(nameof(minRadius), "The distance from the axis must be zero or more.");
        if (minRadius == MinRadius) return this;
        double shift = minRadius - MinRadius;
        var r = new double[R.Length];
        for (int i = 0; i < r.Length; i++) r[i] = R[i] + shift;
        return new MeridionalOutline((double[])Z.Clone(), r, false, 0, 0, 0);
    }

    /// <summary>
    /// The volume of the solid the outline sweeps about the axis, by Pappus: 2π times the polygon's
    /// first moment about the axis.
    /// </summary>
    public double Volume()
    {
        int n = Z.Length;
        double sum = 0;
        for (int i = 0; i < n; i++)
        {
            int j = i + 1 == n ? 0 : i + 1;
            sum += (R[i] + R[j]) * (Z[i] * R[j] - Z[j] * R[i]);
        }
        return Math.Abs(sum) * Math.PI / 3;
    }

    /// <summary>FNV-1a over the point count and every coordinate's exact bits.</summary>
    public long ContentHash()
    {
        const ulong prime = 1099511628211ul;
        ulong h = 14695981039346656037ul;
        h = Mix(h, (ulong)Z.Length, prime);
        for (int i = 0; i < Z.Length; i++)
        {
            h = Mix(h, (ulong)BitConverter.DoubleToInt64Bits(Z[i]), prime);
            h = Mix(h, (ulong)BitConverter.DoubleToInt64Bits(R[i]), prime);
        }
        return (long)h;
    }

    private static ulong Mix(ulong hash, ulong value, ulong prime)
    {
        for (int i = 0; i < 8; i++) { hash ^= (value >> (i * 8)) & 0xFF; hash *= prime; }
        return hash;
    }

    /// <summary>Shoelace area in (z, r), positive counter-clockwise.</summary>
    private static double SignedArea(double[] z, double[] r)
    {
        double sum = 0;
        int n = z.Length;
        for (int i = 0; i < n; i++)
        {
            int j = i + 1 == n ? 0 : i + 1;
            sum += z[i] * r[j] - z[j] * r[i];
        }
        return sum / 2;
    }
}

/// <summary>
/// A candidate axis of revolution in drawing coordinates, from (X1, Y1) to (X2, Y2). Inferred marks
/// an axis deduced from the drawing rather than drawn in it.
/// </summary>
public sealed class MeridionalAxis
{
    public MeridionalAxis(double x1, double y1, double x2, double y2, string label, bool inferred)
    {
        X1 = x1;
        Y1 = y1;
        X2 = x2;
        Y2 = y2;
        Label = label;
        Inferred = inferred;
    }

    public double X1 { get; }
    public double Y1 { get; }
    public double X2 { get; }
    public double Y2 { get; }
    public string Label { get; }
    public bool Inferred { get; }

    public double Length
    {
        get
        {
            double dx = X2 - X1, dy = Y2 - Y1;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
