using System;
using PelteTix.Core.Voxel;

namespace PelteTix.Core;

/// <summary>
/// One propellant grain: its type and dimensions (inches), the propellant it is cast from and
/// any per-grain ballistic overrides. The burn-back geometry, evaluated at <see cref="BurnDepth"/>,
/// is in Grain.Geometry.cs; the erosion tables, sections and bitmaps in Grain.Erosion.cs.
/// </summary>
public sealed partial class Grain
{
    // Type codes under the names the motor file reader and writer use. The file stores the
    // numeric code (Constants.GRAIN_*); these names follow the fields each code saves.
    /// <summary>Round core, inhibited-end cylinder: code 1.</summary>
    public const int GRAIN_INHIBITED_ENDS = Constants.GRAIN_BATES;
    /// <summary>Tablet, burning on its wall too: code 8.</summary>
    public const int GRAIN_END_BURNER = Constants.GRAIN_TABLET;
    /// <summary>D grain, a flat cut at an edge offset: code 2.</summary>
    public const int GRAIN_ROD_AND_TUBE = Constants.GRAIN_D;
    /// <summary>Offset round core (moon burner): code 3.</summary>
    public const int GRAIN_BATES = Constants.GRAIN_MOON;
    /// <summary>Star core: code 4.</summary>
    public const int GRAIN_STAR = Constants.GRAIN_STAR;
    /// <summary>C slot cut in from the wall: code 5.</summary>
    public const int GRAIN_CYLINDRICAL_SLOT = Constants.GRAIN_C;
    /// <summary>X core: code 6.</summary>
    public const int GRAIN_DOG_BONE = Constants.GRAIN_X;
    /// <summary>Finocyl: code 7.</summary>
    public const int GRAIN_FINOCYL = Constants.GRAIN_FINOCYL;
    /// <summary>Retired pie segment: code 9, refused on load.</summary>
    public const int GRAIN_PIE_SEGMENT = Constants.GRAIN_PIE_SEGMENT_RETIRED;
    /// <summary>Tapered core / cored end-burner: code 10.</summary>
    public const int GRAIN_CIRC_TAPERED = Constants.GRAIN_CORED_END_BURNER;
    /// <summary>Custom cross-section: code 11.</summary>
    public const int GRAIN_CUSTOM_SHAPE = Constants.GRAIN_CUSTOM;
    /// <summary>Tapered finocyl: code 12.</summary>
    public const int GRAIN_FREE_NOZZLE = Constants.GRAIN_TAPERED_FINOCYL;
    /// <summary>Revolved profile: code 13.</summary>
    public const int GRAIN_REVOLVED_PROFILE = Constants.GRAIN_REVOLVED;

    /// <summary>Looks a propellant up by name; set by the host (the UI's propellant list).</summary>
    public static Func<string, Propellant> ResolvePropellant { get; set; }

    private int miGrainType = Constants.GRAIN_BATES;
    private double mdblLength;
    private double mdblDiameter;
    private int miEndsInhibited;
    private double mdblCoreDiameter;
    private double mdblOffset;
    private double mdblStarMinorWidth;
    private double mdblStarMajorWidth;
    private short miStarPoints;
    private double mdblFinLength;
    private double mdblCoreLength;
    private double mdblCoreTipDiameter;
    private double mdblCoreDiameterAft;
    private double mdblFinAxialLength;
    private double mdblFinWidthFwd;
    private double mdblFinWidthAft;
    private CustomGrainShape moCustomShape;
    private GrainShapeDesign moShapeDesign;
    private MeridionalOutline moRevolvedProfile;

    private Propellant moPropellant;
    private double? mdblBallisticAOverride;
    private double? mdblBallisticNOverride;
    private double? mdblCStarOverride;
    private double? mdblDensityOverride;

    public int GrainType
    {
        get { return miGrainType; }
        set { miGrainType = value; Invalidate(); }
    }

    /// <summary>Grain length, inches. On a revolved grain a new length stretches the profile.</summary>
    public double Length
    {
        get { return mdblLength; }
        set
        {
            mdblLength = value;
            if (miGrainType == Constants.GRAIN_REVOLVED && moRevolvedProfile != null
                && value > 0 && moRevolvedProfile.Length > 0 && !Same(value, moRevolvedProfile.Length))
            {
                RevolvedProfile = ScaledProfile(moRevolvedProfile, value / moRevolvedProfile.Length, 1.0);
            }
            Invalidate();
        }
    }

    /// <summary>Outer diameter, inches. On a revolved grain a new diameter scales the profile's radii.</summary>
    public double Diameter
    {
        get { return mdblDiameter; }
        set
        {
            mdblDiameter = value;
            if (miGrainType == Constants.GRAIN_REVOLVED && moRevolvedProfile != null
                && value > 0 && moRevolvedProfile.Radius > 0 && !Same(value, 2.0 * moRevolvedProfile.Radius))
            {
                RevolvedProfile = ScaledProfile(moRevolvedProfile, 1.0, value / (2.0 * moRevolvedProfile.Radius));
            }
            Invalidate();
        }
    }

    /// <summary>
    /// 0 = both ends burn, 1 = the head end is inhibited (the aft face burns), 2 = both inhibited.
    /// A tapered grain whose bore stops short of the head reads back at least 1: the plug ahead of
    /// the bore sits against the forward closure.
    /// </summary>
    public int EndsInhibited
    {
        get { return miEndsInhibited < 1 && HasBlindBore ? 1 : miEndsInhibited; }
        set { miEndsInhibited = value; Invalidate(); }
    }

    /// <summary>
    /// A type 10 grain without a bore the whole length (no mouth diameter or core length is no
    /// bore at all), or a type 12 whose bore is shorter than the grain (0 is a full-length bore).
    /// </summary>
    private bool HasBlindBore
    {
        get
        {
            if (miGrainType == Constants.GRAIN_CORED_END_BURNER)
                return !(mdblCoreDiameter > 0 && mdblCoreLength >= mdblLength);
            return miGrainType == Constants.GRAIN_TAPERED_FINOCYL && mdblCoreLength > 0 && mdblCoreLength < mdblLength;
        }
    }

    public double CoreDiameter
    {
        get { return mdblCoreDiameter; }
        set { mdblCoreDiameter = value; Invalidate(); }
    }

    /// <summary>
    /// The type's second dimension: edge offset (D, moon, C slot, X), fin thickness (finocyls) or,
    /// on a revolved grain, the profile's distance from the axis.
    /// </summary>
    public double Offset
    {
        get { return mdblOffset; }
        set
        {
            mdblOffset = value;
            if (miGrainType == Constants.GRAIN_REVOLVED && moRevolvedProfile != null
                && value >= 0 && !Same(value, moRevolvedProfile.MinRadius))
            {
                RevolvedProfile = moRevolvedProfile.WithMinRadius(value);
            }
            Invalidate();
        }
    }

    public double StarMinorWidth
    {
        get { return mdblStarMinorWidth; }
        set { mdblStarMinorWidth = value; Invalidate(); }
    }

    public double StarMajorWidth
    {
        get { return mdblStarMajorWidth; }
        set { mdblStarMajorWidth = value; Invalidate(); }
    }

    /// <summary>Star points, or the fin count of a finocyl.</summary>
    public short StarPoints
    {
        get { return miStarPoints; }
        set { miStarPoints = value; Invalidate(); }
    }

    /// <summary>Finocyl fin reach past the core wall.</summary>
    public double FinLength
    {
        get { return mdblFinLength; }
        set { mdblFinLength = value; Invalidate(); }
    }

    /// <summary>Bore length, measured forward from the aft (mouth) face.</summary>
    public double CoreLength
    {
        get { return mdblCoreLength; }
        set { mdblCoreLength = value; Invalidate(); }
    }

    /// <summary>Tapered core: the bore diameter at its forward tip (CoreDiameter is at the mouth).</summary>
    public double CoreTipDiameter
    {
        get { return mdblCoreTipDiameter; }
        set { mdblCoreTipDiameter = value; Invalidate(); }
    }

    /// <summary>Tapered finocyl: the core diameter at the aft face (CoreDiameter is forward).</summary>
    public double CoreDiameterAft
    {
        get { return mdblCoreDiameterAft; }
        set { mdblCoreDiameterAft = value; Invalidate(); }
    }

    /// <summary>Tapered finocyl: how far the fins run forward from the aft face.</summary>
    public double FinAxialLength
    {
        get { return mdblFinAxialLength; }
        set { mdblFinAxialLength = value; Invalidate(); }
    }

    /// <summary>Tapered finocyl: fin-tip radius from the axis at the forward end of the fins.</summary>
    public double FinWidthFwd
    {
        get { return mdblFinWidthFwd; }
        set { mdblFinWidthFwd = value; Invalidate(); }
    }

    /// <summary>Tapered finocyl: fin-tip radius from the axis at the aft face.</summary>
    public double FinWidthAft
    {
        get { return mdblFinWidthAft; }
        set { mdblFinWidthAft = value; Invalidate(); }
    }

    public CustomGrainShape CustomShape
    {
        get { return moCustomShape; }
        set { moCustomShape = value; Invalidate(); }
    }

    /// <summary>The editable design the custom shape was compiled from, when it has one.</summary>
    public GrainShapeDesign ShapeDesign
    {
        get { return moShapeDesign; }
        set { moShapeDesign = value; }
    }

    /// <summary>The revolved grain's half-section. Setting it (or resizing it through Length,
    /// Diameter or Offset) takes the grain's length, diameter and axis offset from the profile.</summary>
    public MeridionalOutline RevolvedProfile
    {
        get { return moRevolvedProfile; }
        set
        {
            moRevolvedProfile = value;
            if (value != null)
            {
                mdblLength = value.Length;
                mdblDiameter = 2.0 * value.Radius;
                mdblOffset = value.MinRadius;
            }
            Invalidate();
        }
    }

    /// <summary>
    /// The propellant's name, "" when none is set. Setting it looks the name up through
    /// <see cref="ResolvePropellant"/>; a name that is not found is refused with an
    /// InvalidOperationException and the grain keeps its propellant.
    /// </summary>
    public string Propellant
    {
        get { return moPropellant == null ? "" : moPropellant.Name; }
        set
        {
            Propellant found = string.IsNullOrEmpty(value) || ResolvePropellant == null ? null : ResolvePropellant(value);
            if (found == null)
            {
                throw new InvalidOperationException("Propellant '" + value + "' is not in the propellant list.");
            }
            moPropellant = found;
        }
    }

    /// <summary>The propellant object, or null when none is set.</summary>
    public Propellant PropellantObj
    {
        get { return moPropellant; }
    }

    /// <summary>Burn-rate coefficient: the grain's override, else the propellant's at
    /// <paramref name="p"/> psi (-1 = its base value).</summary>
    public double GetBallisticA(double p = -1)
    {
        if (mdblBallisticAOverride.HasValue) return mdblBallisticAOverride.Value;
        return moPropellant == null ? 0 : moPropellant.GetBallisticA(p);
    }

    /// <summary>Burn-rate exponent: the grain's override, else the propellant's at
    /// <paramref name="p"/> psi (-1 = its base value).</summary>
    public double GetBallisticN(double p = -1)
    {
        if (mdblBallisticNOverride.HasValue) return mdblBallisticNOverride.Value;
        return moPropellant == null ? 0 : moPropellant.GetBallisticN(p);
    }

    public void SetBallisticAOverride(double a) { mdblBallisticAOverride = a; }

    public void SetBallisticNOverride(double n) { mdblBallisticNOverride = n; }

    /// <summary>Drops every per-grain override (a, n, C* and density) so the propellant's values apply again.</summary>
    public void ClearBallisticOverrides()
    {
        mdblBallisticAOverride = null;
        mdblBallisticNOverride = null;
        mdblCStarOverride = null;
        mdblDensityOverride = null;
    }

    /// <summary>C* (ft/s): the grain's override, else the propellant's.</summary>
    public double CStar
    {
        get { return mdblCStarOverride ?? (moPropellant == null ? 0 : moPropellant.CStar); }
        set { mdblCStarOverride = value; }
    }

    /// <summary>Density (lb/in³): the grain's override, else the propellant's.</summary>
    public double Density
    {
        get { return mdblDensityOverride ?? (moPropellant == null ? 0 : moPropellant.Density); }
        set { mdblDensityOverride = value; }
    }

    /// <summary>The type's name as the grain list shows it; an unknown code throws InvalidOperationException.</summary>
    public string GrainTypeText
    {
        get
        {
            switch (miGrainType)
            {
                case Constants.GRAIN_BATES: return "BATES";
                case Constants.GRAIN_TABLET: return "Tablet";
                case Constants.GRAIN_D: return "D Grain";
                case Constants.GRAIN_MOON: return "Moon";
                case Constants.GRAIN_STAR: return "Star";
                case Constants.GRAIN_C: return "C Slot";
                case Constants.GRAIN_X: return "X Core";
                case Constants.GRAIN_FINOCYL: return "Finocyl";
                case Constants.GRAIN_CORED_END_BURNER: return "Tapered Core";
                case Constants.GRAIN_TAPERED_FINOCYL: return "Tapered Finocyl";
                case Constants.GRAIN_CUSTOM: return "Custom";
                case Constants.GRAIN_REVOLVED: return "Revolved Profile";
                default: throw new InvalidOperationException("Unknown grain type " + miGrainType.ToString());
            }
        }
    }

    /// <summary>True once every dimension the type needs has been given a positive value.</summary>
    public bool IsFullyDimensioned
    {
        get
        {
            if (miGrainType == Constants.GRAIN_REVOLVED) return moRevolvedProfile != null;
            if (!(mdblLength > 0) || !(mdblDiameter > 0)) return false;
            switch (miGrainType)
            {
                case Constants.GRAIN_BATES:
                case Constants.GRAIN_TABLET:
                case Constants.GRAIN_D:
                    return true;                  // no core / no cut is a legal end-burner
                case Constants.GRAIN_MOON:
                    return mdblCoreDiameter > 0;
                case Constants.GRAIN_STAR:
                    return miStarPoints > 0 && mdblStarMinorWidth > 0 && mdblStarMajorWidth > 0;
                case Constants.GRAIN_C:
                case Constants.GRAIN_X:
                    return mdblCoreDiameter > 0 && mdblOffset > 0;
                case Constants.GRAIN_FINOCYL:
                    return mdblCoreDiameter > 0 && mdblOffset > 0 && mdblFinLength > 0 && miStarPoints > 0;
                case Constants.GRAIN_CORED_END_BURNER:
                    return true;
                case Constants.GRAIN_TAPERED_FINOCYL:
                    return mdblCoreDiameter > 0 && mdblOffset > 0 && miStarPoints > 0
                        && (mdblFinWidthFwd > 0 || mdblFinWidthAft > 0);
                case Constants.GRAIN_CUSTOM:
                    return moCustomShape != null;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Why the dimensions describe no grain that can be drawn or burnt, or null when they do.
    /// </summary>
    public string GeometryError
    {
        get
        {
            int type = miGrainType;
            if (type == Constants.GRAIN_REVOLVED)
                return moRevolvedProfile == null ? "No profile has been imported for this revolved grain." : null;
            if (type == Constants.GRAIN_PIE_SEGMENT_RETIRED || type < Constants.GRAIN_BATES || type > Constants.GRAIN_REVOLVED)
                return "Unknown grain type " + type.ToString() + ".";
            if (!(mdblLength > 0)) return "The grain length must be greater than zero.";
            if (!(mdblDiameter > 0)) return "The grain diameter must be greater than zero.";
            if (miEndsInhibited < 0 || miEndsInhibited > 2) return "Inhibited ends must be 0, 1 or 2.";
            double R = mdblDiameter / 2.0;
            switch (type)
            {
                case Constants.GRAIN_BATES:
                case Constants.GRAIN_TABLET:
                    if (mdblCoreDiameter < 0) return "The core diameter cannot be negative.";
                    if (mdblCoreDiameter >= mdblDiameter) return "The core diameter must be smaller than the grain diameter.";
                    return null;
                case Constants.GRAIN_D:
                    if (mdblOffset <= -R) return "The flat is cut at or past the far wall, so no propellant is left.";
                    return null;
                case Constants.GRAIN_MOON:
                    if (mdblCoreDiameter >= mdblDiameter) return "The core diameter must be smaller than the grain diameter.";
                    if (Math.Abs(mdblOffset) >= R) return "The core offset puts the core's centre outside the grain.";
                    return null;
                case Constants.GRAIN_STAR:
                    if (miStarPoints < 1) return "A star needs at least one point.";
                    if (mdblStarMinorWidth >= mdblDiameter) return "The star's minor width fills the whole grain.";
                    return null;
                case Constants.GRAIN_C:
                    if (mdblCoreDiameter >= mdblDiameter) return "The slot is as wide as the grain.";
                    if (mdblOffset >= mdblDiameter) return "The slot is cut right through the grain.";
                    return null;
                case Constants.GRAIN_X:
                    if (Math.Min(mdblCoreDiameter, mdblOffset) >= mdblDiameter) return "The X core's arms are wider than the grain.";
                    return null;
                case Constants.GRAIN_FINOCYL:
                    if (mdblCoreDiameter >= mdblDiameter) return "The core diameter must be smaller than the grain diameter.";
                    if (mdblCoreDiameter / 2.0 + mdblFinLength >= R) return "The fins reach the grain's outer wall.";
                    return null;
                case Constants.GRAIN_CORED_END_BURNER:
                    if (mdblCoreDiameter < 0 || mdblCoreTipDiameter < 0 || mdblCoreLength < 0) return "The core dimensions cannot be negative.";
                    if (mdblCoreDiameter >= mdblDiameter || mdblCoreTipDiameter >= mdblDiameter) return "The core diameter must be smaller than the grain diameter.";
                    return null;
                case Constants.GRAIN_TAPERED_FINOCYL:
                    if (Math.Max(mdblCoreDiameter, mdblCoreDiameterAft) >= mdblDiameter) return "The core diameter must be smaller than the grain diameter.";
                    if (Math.Max(mdblFinWidthFwd, mdblFinWidthAft) >= R) return "The fins reach the grain's outer wall.";
                    try
                    {
                        new TaperedFinocylShape(mdblLength, mdblDiameter, mdblCoreDiameter, mdblCoreDiameterAft, mdblCoreLength,
                            mdblFinAxialLength, mdblFinWidthFwd, mdblFinWidthAft, mdblOffset, miStarPoints, miEndsInhibited);
                    }
                    catch (ArgumentException ex)
                    {
                        return ex.Message;
                    }
                    return null;
                case Constants.GRAIN_CUSTOM:
                    if (moCustomShape == null) return "No shape has been drawn or imported for this custom grain.";
                    return moCustomShape.Validate(mdblDiameter, ShapeFitToleranceFor(mdblDiameter));
                default:
                    return null;
            }
        }
    }

    /// <summary>How far past the grain radius a custom shape's points may sit and still fit:
    /// half a percent of the diameter.</summary>
    public static double ShapeFitToleranceFor(double diameter)
    {
        return Math.Abs(diameter) * 0.005;
    }

    /// <summary>Scales the custom shape (and its design) with a change of grain diameter.</summary>
    public void RescaleCustomShape(double oldDiameter, double newDiameter)
    {
        if (!(oldDiameter > 0) || !(newDiameter > 0) || oldDiameter == newDiameter) return;
        double factor = newDiameter / oldDiameter;
        if (moCustomShape != null) CustomShape = moCustomShape.ScaledBy(factor);
        if (moShapeDesign != null) moShapeDesign = moShapeDesign.ScaledBy(factor);
    }

    private static bool Same(double a, double b)
    {
        return Math.Abs(a - b) <= 1e-9 * Math.Max(Math.Abs(a), Math.Abs(b));
    }

    private static MeridionalOutline ScaledProfile(MeridionalOutline profile, double axial, double radial)
    {
        double[] z = new double[profile.Z.Length];
        double[] r = new double[profile.R.Length];
        for (int i = 0; i < z.Length; i++) z[i] = profile.Z[i] * axial;
        for (int i = 0; i < r.Length; i++) r[i] = profile.R[i] * radial;
        return MeridionalOutline.FromProfile(z, r);
    }
}
