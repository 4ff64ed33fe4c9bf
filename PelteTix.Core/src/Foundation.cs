using System;

namespace PelteTix.Core;

// ============================================================================
// PelteTix.Core — Constants
// ============================================================================

/// <summary>Grain-geometry codes, unit codes, and 0-indexed snapshot data-field indices.</summary>
public static class Constants
{
    // Grain geometry codes.
    /// <summary>Bates cylinder.</summary>
    public const short GRAIN_BATES = 1;
    /// <summary>D-cut grain.</summary>
    public const short GRAIN_D = 2;
    /// <summary>Moon-burner (offset-arc end cut).</summary>
    public const short GRAIN_MOON = 3;
    /// <summary>Star grain (configurable points).</summary>
    public const short GRAIN_STAR = 4;
    /// <summary>C-shaped slot on the cylindrical wall.</summary>
    public const short GRAIN_C = 5;
    /// <summary>X/cross port.</summary>
    public const short GRAIN_X = 6;
    /// <summary>Finocyl (continuous 4-fold port + fins).</summary>
    public const short GRAIN_FINOCYL = 7;

    /// <summary>Tapered finocyl: the <see cref="GRAIN_FINOCYL"/> cross section varying along the grain length.</summary>
    public const short GRAIN_TAPERED_FINOCYL = 12;
    /// <summary>Tablet/inhibited grain.</summary>
    public const short GRAIN_TABLET = 8;
    /// <summary>Pie segment — retired code, kept reserved.</summary>
    public const short GRAIN_PIE_SEGMENT_RETIRED = 9;
    /// <summary>Cored end-burner.</summary>
    public const short GRAIN_CORED_END_BURNER = 10;

    /// <summary>Custom cross-section.</summary>
    public const short GRAIN_CUSTOM = 11;

    /// <summary>Revolved cross-section.</summary>
    public const short GRAIN_REVOLVED = 13;

    /// <summary>The simulator's PI double constant.</summary>
    public const double PI = 3.141592653589793;

    /// <summary>Standard gravity ≈ 32.174 ft/s² — lbf-IPA thrust conversion.</summary>
    public const double G_C = 32.174;

    // ------------------------------------------------------------------
    // Units
    // ------------------------------------------------------------------

    /// <summary>Imperial (ft, lb).</summary>
    public const int UNITS_IMPERIAL = 1;
    /// <summary>Metric (m, kg).</summary>
    public const int UNITS_METRIC = 2;
    /// <summary>Feet/second.</summary>
    public const int UNITS_FT_SEC = 3;
    /// <summary>Metres/second.</summary>
    public const int UNITS_M_SEC = 4;
    /// <summary>Pounds per square inch.</summary>
    public const int UNITS_PSI = 5;
    /// <summary>Kilopascals.</summary>
    public const int UNITS_KPA = 6;
    /// <summary>Pounds-force.</summary>
    public const int UNITS_LBF = 7;
    /// <summary>Newtons.</summary>
    public const int UNITS_N = 8;
    /// <summary>Pound-mass.</summary>
    public const int UNITS_LBM = 9;
    /// <summary>Grams.</summary>
    public const int UNITS_GRAM = 10;
    /// <summary>Pound-mass per second.</summary>
    public const int UNITS_LBM_SEC = 11;
    /// <summary>Kilograms per second.</summary>
    public const int UNITS_KG_SEC = 12;
    /// <summary>Pound-mass per square inch per second.</summary>
    public const int UNITS_LBM_IN2_SEC = 13;
    /// <summary>Kilograms per square metre per second.</summary>
    public const int UNITS_KG_M2_SEC = 14;

    // Data-field indices into SimulationSnapshot.Data. Must match these indices
    // exactly -- this is a hard data-layout requirement.

    /// <summary>Data index: elapsed time (s).</summary>
    public const int DATA_TIME = 0;
    /// <summary>Data index: Kn (port/throat area ratio).</summary>
    public const int DATA_KN = 1;
    /// <summary>Data index: chamber pressure (model).</summary>
    public const int DATA_PRESSURE = 2;
    /// <summary>Data index: thrust (model).</summary>
    public const int DATA_THRUST = 3;
    /// <summary>Data index: mass flux (model).</summary>
    public const int DATA_MFLUX = 4;
    /// <summary>Data index: mass flow (model).</summary>
    public const int DATA_MFLOW = 5;
    /// <summary>Data index: thrust coefficient Cf (model).</summary>
    public const int DATA_CF = 6;
    /// <summary>Data index: grain burn depth.</summary>
    public const int DATA_BURNDEPTH = 7;
    /// <summary>Data index: burning surface area.</summary>
    public const int DATA_SURFACEAREA = 8;
    /// <summary>Data index: nozzle erosion.</summary>
    public const int DATA_NOZZLEEROSION = 9;
    /// <summary>Data index: pressure (test).</summary>
    public const int DATA_PRESSURE_TEST = 10;
    /// <summary>Data index: thrust (test).</summary>
    public const int DATA_THRUST_TEST = 11;
    /// <summary>Data index: thrust coefficient Cf (test).</summary>
    public const int DATA_CF_TEST = 12;
    /// <summary>Data index: mass flux (test).</summary>
    public const int DATA_MFLUX_TEST = 13;
    /// <summary>Data index: mass flow (test).</summary>
    public const int DATA_MFLOW_TEST = 14;
    /// <summary>Data index: burn rate (test).</summary>
    public const int DATA_BURNRATE_TEST = 15;
    /// <summary>Data index: raw thrust (test).</summary>
    public const int DATA_THRUST_TEST_RAW = 16;
    /// <summary>Data index: thrust (test) recomputed from pressure curve.</summary>
    public const int DATA_THRUST_TEST_FROM_PC = 17;
    /// <summary>Data index: effective Kn.</summary>
    public const int DATA_KN_EFF = 18;
    /// <summary>Snapshot data field count.</summary>
    public const int DATA_FIELD_COUNT = 19;
}

/// <summary>Burn-data rows by name, for <see cref="Motor.GetBurnDataPoint"/>; the same indices as
/// <see cref="Constants"/>' DATA_* fields.</summary>
public static class BurnDataField
{
    /// <summary>Chamber pressure (model).</summary>
    public const int Pressure = Constants.DATA_PRESSURE;
}

/// <summary>
/// Grain type codes under the names the UI uses. Each is a <see cref="Constants"/> GRAIN_* code,
/// matched by the fields the editor shows for it.
/// </summary>
public static class GrainType
{
    /// <summary>No grain type.</summary>
    public const int None = 0;
    /// <summary>BATES: core diameter only; no core makes an end burner.</summary>
    public const int BATES = Constants.GRAIN_BATES;
    /// <summary>D grain: the flat's edge offset.</summary>
    public const int DGrain = Constants.GRAIN_D;
    /// <summary>Moon burner: core diameter and offset.</summary>
    public const int Moon = Constants.GRAIN_MOON;
    /// <summary>Star: major and minor widths and the point count.</summary>
    public const int Star = Constants.GRAIN_STAR;
    /// <summary>C slot: slot width and depth.</summary>
    public const int CSlot = Constants.GRAIN_C;
    /// <summary>X core: core diameter and slot width.</summary>
    public const int XCore = Constants.GRAIN_X;
    /// <summary>Finocyl: core diameter, fin width, fin length and fin count.</summary>
    public const int Finocyl = Constants.GRAIN_FINOCYL;
    /// <summary>Tablet: core diameter.</summary>
    public const int Tablet = Constants.GRAIN_TABLET;
    /// <summary>Tapered core: mouth diameter, core length and tip diameter.</summary>
    public const int TaperedCore = Constants.GRAIN_CORED_END_BURNER;
    /// <summary>Custom cross-section.</summary>
    public const int CustomShape = Constants.GRAIN_CUSTOM;
    public const int Custom = Constants.GRAIN_CUSTOM;
    /// <summary>Tapered finocyl.</summary>
    public const int TaperedFinocyl = Constants.GRAIN_TAPERED_FINOCYL;
    /// <summary>Revolved profile.</summary>
    public const int Revolved = Constants.GRAIN_REVOLVED;
}

// ============================================================================
// PelteTix.Core — Enumerations
// ============================================================================

/// <summary>How burn time is measured from a thrust curve.</summary>
public enum BurnTimeConvention
{
    /// <summary>Bisected tail-off.</summary>
    BisectedTailOff,
    /// <summary>Ten percent of peak.</summary>
    TenPercentOfPeak,
    /// <summary>Five percent of peak.</summary>
    FivePercentOfPeak,
    /// <summary>User-defined threshold.</summary>
    Custom
}

/// <summary>Role of a contour in a cross section.</summary>
public enum ContourRole
{
    /// <summary>Propellant region.</summary>
    Propellant,
    /// <summary>Void region.</summary>
    Void
}

/// <summary>Kind of duplicate detected between data sets.</summary>
public enum DuplicateKind
{
    /// <summary>Not a duplicate.</summary>
    None,
    /// <summary>Same provenance.</summary>
    ExactProvenance,
    /// <summary>Near-identical values.</summary>
    NearIdenticalValues,
    /// <summary>Replicate with the same throat.</summary>
    SameThroatReplicate
}

/// <summary>Fidelity of meridional sampling.</summary>
public enum MeridionalFidelity
{
    /// <summary>Full simulation fidelity.</summary>
    Simulation,
    /// <summary>Reduced preview fidelity.</summary>
    Preview
}

/// <summary>Kind of feature cut into a shape.</summary>
public enum ShapeFeatureKind
{
    /// <summary>Holes.</summary>
    Holes,
    /// <summary>Slots.</summary>
    Slots
}

/// <summary>Outer boundary kind of a shape.</summary>
public enum ShapeOuterKind
{
    /// <summary>Circle.</summary>
    Circle,
    /// <summary>Polygon.</summary>
    Polygon
}

// ============================================================================
// PelteTix.Core — License types
// ============================================================================

/// <summary>License-check outcome.</summary>
public enum LicenseCheck
{
    /// <summary>Signature valid, not expired, machine code matches.</summary>
    Valid,
    /// <summary>Signature verification failed.</summary>
    BadSignature,
    /// <summary>License expiry date has passed.</summary>
    Expired,
    /// <summary>Machine code does not match.</summary>
    MachineMismatch,
    /// <summary>Key file is malformed or unreadable.</summary>
    Malformed
}
