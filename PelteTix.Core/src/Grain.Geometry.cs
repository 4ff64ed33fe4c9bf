using System;
using PelteTix.Core.Render3D;
using PelteTix.Core.Voxel;

namespace PelteTix.Core;

// Burn-back geometry. Every figure is in inches and is evaluated at BurnDepth, the distance every
// burning surface has regressed. The constant-section types (1-8, 11) are a cross-section swept
// along the length: a burning perimeter and a propellant face area by depth, closed form for the
// round, tablet, flat and moon cores, otherwise from the raster erosion of GrainCrossSection's
// contours. Types 10 and 13 burn on the meridional raster, type 12 on the voxel raster.
public sealed partial class Grain
{
    /// <summary>
    /// When true (the default) the cross-section types without a round core take their burning
    /// perimeter from the raster erosion; when false the D grain and moon burner use their closed
    /// form. Shapes with no closed form always use the raster.
    /// </summary>
    public static bool UseEroderForSA { get; set; } = true;

    /// <summary>Pixels across the diameter of the cross-section raster the erosion tables come from.</summary>
    private const int SectionRasterPixels = 1000;

    private double mdblBurnDepth;

    // Built on first use and dropped whenever a dimension changes.
    private bool mbModelBuilt;
    private bool mbModelValid;
    private SectionBurn moSection;
    private MeridionalRaster moMeridional;          // simulation fidelity, from DoGrainErosion
    private MeridionalRaster moMeridionalPreview;
    private TaperedFinocylRaster moVoxel;           // simulation fidelity, from DoGrainErosion
    private TaperedFinocylRaster moVoxelPreview;
    private bool mbVolumeEroded;

    /// <summary>
    /// Inches regressed from the initial surfaces; 0 is the unburnt grain. The simulation sets it
    /// each time step and returns it to 0 before and after a run.
    /// </summary>
    public double BurnDepth
    {
        get { return mdblBurnDepth; }
        set { mdblBurnDepth = value; }
    }

    /// <summary>The axial-slice state of the sliced (erosive) burn; null until InitializeSlices.</summary>
    public GrainSlices Slices { get; private set; }

    /// <summary>Starts a fresh slice state: <paramref name="sliceCount"/> slices all at <paramref name="initialDepth"/>.</summary>
    public void InitializeSlices(int sliceCount, double initialDepth = 0)
    {
        Slices = new GrainSlices(sliceCount, initialDepth);
    }

    /// <summary>One axial slice of the grain at its own regression depth.</summary>
    public readonly struct SliceSection
    {
        public SliceSection(bool blocked, double portArea, double portPerimeter, double radialArea, double axialArea)
        {
            Blocked = blocked;
            PortArea = portArea;
            PortPerimeter = portPerimeter;
            RadialArea = radialArea;
            AxialArea = axialArea;
        }

        /// <summary>No port through this slice: flow restarts downstream of it.</summary>
        public bool Blocked { get; }
        /// <summary>Port cross-section area, in².</summary>
        public double PortArea { get; }
        /// <summary>Burning perimeter of the port, in.</summary>
        public double PortPerimeter { get; }
        /// <summary>Burning area of the port walls within the slice, in².</summary>
        public double RadialArea { get; }
        /// <summary>Burning end-face area within the slice, in².</summary>
        public double AxialArea { get; }
    }

    /// <summary>Burning surface area at BurnDepth, in²; 0 at and past burn-out.</summary>
    public double SurfaceArea
    {
        get
        {
            if (!BuildModel()) return 0;
            double d = Math.Max(0, mdblBurnDepth);
            if (d >= InitialWebThickness) return 0;
            if (moSection != null)
            {
                return moSection.Perimeter(d) * (mdblLength - BurningEnds * d) + BurningEnds * moSection.Face(d);
            }
            return miGrainType == Constants.GRAIN_TAPERED_FINOCYL ? VoxelModel().SurfaceAreaAt(d) : MeridionalModel().SurfaceAreaAt(d);
        }
    }

    /// <summary>Port cross-section area at BurnDepth, in²: the bore, or the port opening at the aft face
    /// for the grains whose bore varies along the length.</summary>
    public double PortCrossSectionArea
    {
        get
        {
            if (!BuildModel()) return 0;
            double d = Math.Max(0, mdblBurnDepth);
            if (moSection != null)
            {
                double disc = Math.PI * moSection.R * moSection.R;
                return d >= InitialWebThickness ? disc : disc - moSection.Face(d);
            }
            if (miGrainType == Constants.GRAIN_TAPERED_FINOCYL)
            {
                TaperedFinocylRaster raster = VoxelModel();
                // A preview raster keeps no station tables; at depth 0 the aft face's own bore stands in.
                if (raster.Stations == null) return d == 0 ? AftFaceVoidArea() : 0;
                return raster.MouthPortArea(d);
            }
            return MeridionalModel().MouthPortArea(d);
        }
    }

    /// <summary>The grain's envelope (the chamber space it occupies), in³: π·D²/4·L. Volume less
    /// VolumePropellant is its free volume.</summary>
    public double Volume
    {
        get { return Math.PI * mdblDiameter * mdblDiameter / 4.0 * mdblLength; }
    }

    /// <summary>Propellant remaining at BurnDepth, in³; 0 at and past burn-out.</summary>
    public double VolumePropellant
    {
        get
        {
            if (!BuildModel()) return 0;
            double d = Math.Max(0, mdblBurnDepth);
            if (d >= InitialWebThickness) return 0;
            if (moSection != null) return moSection.Face(d) * (mdblLength - BurningEnds * d);
            if (miGrainType == Constants.GRAIN_TAPERED_FINOCYL) return VoxelModel().PropellantVolumeAt(d);
            // Unburnt, the outline's own volume is exact and needs no erosion.
            return d == 0 ? MeridionalOutline.ForGrain(this).Volume() : MeridionalModel().PropellantVolumeAt(d);
        }
    }

    /// <summary>Web still to burn at BurnDepth, inches (never below 0).</summary>
    public double WebThickness
    {
        get { return Math.Max(0, InitialWebThickness - Math.Max(0, mdblBurnDepth)); }
    }

    /// <summary>The web of the unburnt grain: the depth at which the last propellant burns away.</summary>
    public double InitialWebThickness
    {
        get
        {
            if (!BuildModel()) return 0;
            if (moSection != null)
            {
                double web = moSection.Web;
                int ends = BurningEnds;
                if (ends > 0) web = Math.Min(web, mdblLength / ends);
                return double.IsInfinity(web) ? 0 : web;
            }
            return miGrainType == Constants.GRAIN_TAPERED_FINOCYL ? VoxelModel().WebThickness : MeridionalModel().WebThickness;
        }
    }

    /// <summary>
    /// The web of the unburnt grain when it is known without running an erosion; false for a
    /// grain whose web needs one that has not run yet, or whose geometry is in error.
    /// </summary>
    public bool TryGetWebThickness(out double web)
    {
        web = 0;
        if (!BuildModel()) return false;
        if (moSection == null && !mbVolumeEroded) return false;
        web = InitialWebThickness;
        return true;
    }

    /// <summary>False while the grain still needs its erosion pre-pass before the simulation's
    /// surface areas are final, and for a grain whose geometry is in error.</summary>
    public bool SurfaceAreaReady
    {
        get
        {
            if (!BuildModel()) return false;
            if (moSection != null) return moSection.Tables != null || moSection.Kind != SectionKind.Raster;
            return mbVolumeEroded;
        }
    }

    /// <summary>
    /// Slice <paramref name="slice"/> of <paramref name="sliceCount"/> (0 at the head end) with its
    /// surfaces regressed by <paramref name="depth"/>.
    /// </summary>
    public SliceSection EvaluateSlice(double depth, int slice, int sliceCount)
    {
        if (!BuildModel() || sliceCount < 1) return new SliceSection(true, 0, 0, 0, 0);
        double d = Math.Max(0, depth);
        if (moSection != null)
        {
            // The burning ends move in by each slice's depth. The head face sits in the first slice
            // it has not burnt through and the aft face in the last (the other slices' depths come
            // from Slices; without them every slice is taken at this depth).
            double[] depths = Slices != null && Slices.Depths.Length == sliceCount ? Slices.Depths : null;
            double DepthOf(int k) => k == slice || depths == null ? d : Math.Max(0, depths[k]);
            double pitch = mdblLength / sliceCount;
            int headSlice = 0, aftSlice = sliceCount - 1;
            if (HeadBurns) while (headSlice < sliceCount && DepthOf(headSlice) >= (headSlice + 1) * pitch) headSlice++;
            if (AftBurns) while (aftSlice >= 0 && mdblLength - DepthOf(aftSlice) <= aftSlice * pitch) aftSlice--;
            bool head = HeadBurns && slice == headSlice, aft = AftBurns && slice == aftSlice;
            double length = Math.Min((slice + 1) * pitch, aft ? mdblLength - d : double.MaxValue)
                - Math.Max(slice * pitch, head ? d : 0);
            double disc = Math.PI * moSection.R * moSection.R;
            if (slice < headSlice || slice > aftSlice || d >= moSection.Web || length <= 0)
            {
                // Burnt out: the slice is open case.
                return new SliceSection(false, disc, 2.0 * Math.PI * moSection.R, 0, 0);
            }
            double face = moSection.Face(d);
            double perimeter = moSection.Perimeter(d);
            double port = disc - face;
            return new SliceSection(port <= 0, port, perimeter, perimeter * length, ((head ? 1 : 0) + (aft ? 1 : 0)) * face);
        }

        // The station tables need the simulation-fidelity erosion.
        EnsureVolumeEroded(null, default);
        int stations = miGrainType == Constants.GRAIN_TAPERED_FINOCYL ? VoxelStationTables.StationCount : MeridionalRaster.StationCount;
        double from = (double)slice * stations / sliceCount, to = (double)(slice + 1) * stations / sliceCount;
        double radial = 0, axial = 0, portArea = double.PositiveInfinity, portPerimeter = 0;
        bool blocked = false;
        for (int station = (int)Math.Floor(from); station < stations && station < to; station++)
        {
            // Each station counts by the share of it that lies inside the slice.
            double share = Math.Min(to, station + 1) - Math.Max(from, station);
            if (share <= 0) continue;
            radial += share * StationRadialArea(station, d);
            axial += share * StationAxialArea(station, d);
            // The narrowest open port carries the slice's flow; a closed station blocks it.
            double port = StationPortArea(station, d);
            if (port <= 0) blocked = true;
            else if (port < portArea) { portArea = port; portPerimeter = StationPortPerimeter(station, d); }
        }
        if (double.IsInfinity(portArea)) portArea = 0;
        return new SliceSection(blocked, portArea, portPerimeter, radial, axial);
    }

    private double StationRadialArea(int station, double d) => moVoxel != null ? moVoxel.StationRadialArea(station, d) : moMeridional.StationRadialArea(station, d);

    private double StationAxialArea(int station, double d) => moVoxel != null ? moVoxel.StationAxialArea(station, d) : moMeridional.StationAxialArea(station, d);

    private double StationPortArea(int station, double d) => moVoxel != null ? moVoxel.PortAreaAt(station, d) : moMeridional.PortAreaAt(station, d);

    private double StationPortPerimeter(int station, double d) => moVoxel != null ? moVoxel.PortPerimeterAt(station, d) : moMeridional.PortPerimeterAt(station, d);

    /// <summary>Burning end faces: 2 less the inhibited ones.</summary>
    private int BurningEnds => Math.Max(0, Math.Min(2, 2 - EndsInhibited));

    private bool HeadBurns => EndsInhibited <= 0;

    private bool AftBurns => EndsInhibited < 2;

    /// <summary>Drops everything built from the dimensions.</summary>
    private void Invalidate()
    {
        mbModelBuilt = false;
        mbModelValid = false;
        moSection = null;
        moMeridional = null;
        moMeridionalPreview = null;
        moVoxel = null;
        moVoxelPreview = null;
        mbVolumeEroded = false;
    }

    /// <summary>Sets up the geometry model for the present dimensions; false when they are in error.</summary>
    private bool BuildModel()
    {
        // The choice between closed form and raster follows UseEroderForSA, which may change at any time.
        if (mbModelBuilt && moSection != null && moSection.UsesEroderFlag && moSection.BuiltWithEroder != UseEroderForSA)
        {
            mbModelBuilt = false;
        }
        if (mbModelBuilt) return mbModelValid;
        moSection = null;
        mbModelValid = GeometryError == null;
        if (mbModelValid && GrainCrossSection.IsExtruded(miGrainType))
        {
            moSection = NewSection();
        }
        mbModelBuilt = true;
        return mbModelValid;
    }

    private SectionBurn NewSection()
    {
        double R = mdblDiameter / 2.0;
        var section = new SectionBurn { R = R };
        switch (miGrainType)
        {
            case Constants.GRAIN_BATES:
                section.Kind = SectionKind.Round;
                section.Core = mdblCoreDiameter / 2.0;
                return section;
            case Constants.GRAIN_TABLET:
                section.Kind = SectionKind.Tablet;
                section.Core = mdblCoreDiameter / 2.0;
                return section;
            case Constants.GRAIN_D:
            case Constants.GRAIN_MOON:
                section.UsesEroderFlag = true;
                section.BuiltWithEroder = UseEroderForSA;
                if (!UseEroderForSA)
                {
                    section.Kind = miGrainType == Constants.GRAIN_D ? SectionKind.Flat : SectionKind.Moon;
                    section.Core = mdblCoreDiameter / 2.0;
                    section.Offset = mdblOffset;
                    return section;
                }
                break;
        }
        section.Kind = SectionKind.Raster;
        section.Source = this;
        return section;
    }

    /// <summary>The meridional raster of a type 10 or 13 grain: the simulation one once eroded, else a preview.</summary>
    private MeridionalRaster MeridionalModel()
    {
        if (moMeridional != null) return moMeridional;
        if (moMeridionalPreview == null) moMeridionalPreview = NewMeridionalRaster(MeridionalFidelity.Preview);
        return moMeridionalPreview;
    }

    private MeridionalRaster NewMeridionalRaster(MeridionalFidelity fidelity)
    {
        return miGrainType == Constants.GRAIN_REVOLVED
            ? new MeridionalRaster(moRevolvedProfile, EndsInhibited, fidelity)
            : new MeridionalRaster(mdblLength, mdblDiameter, mdblCoreDiameter, mdblCoreLength, mdblCoreTipDiameter, EndsInhibited, fidelity);
    }

    /// <summary>The voxel raster of a type 12 grain: the simulation one once eroded, else a preview.</summary>
    private TaperedFinocylRaster VoxelModel()
    {
        if (moVoxel != null) return moVoxel;
        if (moVoxelPreview == null) moVoxelPreview = NewVoxelRaster(VoxelFidelity.Preview);
        return moVoxelPreview;
    }

    private TaperedFinocylRaster NewVoxelRaster(VoxelFidelity fidelity)
    {
        return new TaperedFinocylRaster(mdblLength, mdblDiameter, mdblCoreDiameter, mdblCoreDiameterAft, mdblCoreLength,
            mdblFinAxialLength, mdblFinWidthFwd, mdblFinWidthAft, mdblOffset, miStarPoints, EndsInhibited, fidelity);
    }

    /// <summary>Runs the simulation-fidelity erosion of a type 10, 12 or 13 grain, once.</summary>
    private void EnsureVolumeEroded(IProgress<ProgressReport> progress, System.Threading.CancellationToken ct)
    {
        if (mbVolumeEroded) return;
        if (miGrainType == Constants.GRAIN_TAPERED_FINOCYL)
        {
            TaperedFinocylRaster raster = NewVoxelRaster(VoxelFidelity.Simulation);
            raster.Erosion(progress, ct);
            moVoxel = raster;
        }
        else
        {
            MeridionalRaster raster = NewMeridionalRaster(MeridionalFidelity.Simulation);
            raster.Erosion(progress, ct);
            moMeridional = raster;
        }
        mbVolumeEroded = true;
    }

    private enum SectionKind { Round, Tablet, Flat, Moon, Raster }

    /// <summary>
    /// A constant cross-section's burn-back: the burning perimeter and the propellant face area at a
    /// depth, and the depth at which the section is gone (infinite when nothing burns radially).
    /// </summary>
    private sealed class SectionBurn
    {
        public SectionKind Kind;
        public double R;
        public double Core;          // core radius
        public double Offset;        // the flat's or the moon core's offset from the axis
        public bool UsesEroderFlag;
        public bool BuiltWithEroder;
        public Grain Source;         // the grain a raster section is built from
        public SectionTables Tables;

        public double Web
        {
            get
            {
                switch (Kind)
                {
                    case SectionKind.Round: return Core > 0 ? R - Core : double.PositiveInfinity;
                    case SectionKind.Tablet: return Core > 0 ? (R - Core) / 2.0 : R;
                    case SectionKind.Flat: return Offset < R ? Offset + R : double.PositiveInfinity;
                    case SectionKind.Moon: return Core > 0 ? R + Math.Abs(Offset) - Core : double.PositiveInfinity;
                    default: return BuiltTables().Web;
                }
            }
        }

        /// <summary>False for a section with no port at all (no core, or a flat that cuts nothing).</summary>
        private bool HasPort => Kind == SectionKind.Raster || Kind == SectionKind.Tablet
            || (Kind == SectionKind.Flat ? Offset < R : Core > 0);

        public double Perimeter(double d)
        {
            if (d >= Web) return 0;
            if (!HasPort) return 0;
            switch (Kind)
            {
                case SectionKind.Round:
                    return 2.0 * Math.PI * (Core + d);
                case SectionKind.Tablet:
                    return 2.0 * Math.PI * (R - d) + (Core > 0 ? 2.0 * Math.PI * (Core + d) : 0);
                case SectionKind.Flat:
                {
                    double c = Offset - d;
                    return 2.0 * Math.Sqrt(Math.Max(0, R * R - c * c));
                }
                case SectionKind.Moon:
                {
                    double rho = Core + d, e = Math.Abs(Offset);
                    if (rho + e <= R) return 2.0 * Math.PI * rho;
                    // The core circle's arc inside the wall: cos θ <= (R² - e² - ρ²) / (2eρ).
                    double c = (R * R - e * e - rho * rho) / (2.0 * e * rho);
                    return 2.0 * rho * (Math.PI - Math.Acos(Math.Max(-1, Math.Min(1, c))));
                }
                default:
                    return BuiltTables().Perimeter(d);
            }
        }

        /// <summary>Propellant area of the cross-section at depth <paramref name="d"/>.</summary>
        public double Face(double d)
        {
            if (d >= Web) return 0;
            if (!HasPort) return Math.PI * R * R;
            switch (Kind)
            {
                case SectionKind.Round:
                {
                    double rho = Core > 0 ? Core + d : 0;
                    return Math.PI * (R * R - rho * rho);
                }
                case SectionKind.Tablet:
                {
                    double rho = Core > 0 ? Core + d : 0;
                    return Math.PI * ((R - d) * (R - d) - rho * rho);
                }
                case SectionKind.Flat:
                {
                    // The disc on the far side of the chord at x = c.
                    double c = Math.Max(-R, Math.Min(R, Offset - d));
                    return R * R * Math.Acos(-c / R) + c * Math.Sqrt(R * R - c * c);
                }
                case SectionKind.Moon:
                {
                    double rho = Core + d, e = Math.Abs(Offset);
                    return Math.PI * R * R - LensArea(R, rho, e);
                }
                default:
                    return BuiltTables().Face(d);
            }
        }

        private SectionTables BuiltTables()
        {
            if (Tables == null) Tables = SectionTables.Build(Source, SectionRasterPixels, null, default);
            return Tables;
        }

        /// <summary>The overlap of circles of radius <paramref name="a"/> and <paramref name="b"/> whose centres are <paramref name="e"/> apart.</summary>
        private static double LensArea(double a, double b, double e)
        {
            if (e >= a + b) return 0;
            if (e <= Math.Abs(a - b)) return Math.PI * Math.Min(a, b) * Math.Min(a, b);
            double alpha = Math.Acos(Math.Max(-1, Math.Min(1, (e * e + a * a - b * b) / (2.0 * e * a))));
            double beta = Math.Acos(Math.Max(-1, Math.Min(1, (e * e + b * b - a * a) / (2.0 * e * b))));
            double k = (-e + a + b) * (e + a - b) * (e - a + b) * (e + a + b);
            return a * a * alpha + b * b * beta - 0.5 * Math.Sqrt(Math.Max(0, k));
        }
    }
}
