using System;

namespace PelteTix.Core.Voxel
{
    /// <summary>Boundary-distance field source for the tapered, filleted finocyl grain.</summary>
    /// <remarks>
    /// The voxel counterpart of <see cref="TaperedFinocylGrain"/>'s analytic geometry, at an explicit
    /// <see cref="VoxelFidelity"/>. Construction reads the same parameters the analytic grain uses, so the two
    /// cross-check at matched mesh parameters.
    /// </remarks>
    public sealed class TaperedFinocylRaster
    {
        /// <summary>
        /// Default byte ceiling on one voxel run. A run that would need more is refused as a budget
        /// violation, so on a small machine the lattice becomes coarser. Clamped to
        /// <see cref="MinSimulationBudgetBytes"/>..<see cref="MaxSimulationBudgetBytes"/>.
        /// </summary>
        public const long DefaultSimulationBudgetBytes = 512L << 20;

        /// <summary>Floor for <see cref="SimulationBudgetBytes"/>.</summary>
        public const long MinSimulationBudgetBytes = 64L << 20;

        /// <summary>Ceiling for <see cref="SimulationBudgetBytes"/>.</summary>
        public const long MaxSimulationBudgetBytes = 8000L << 20;

        /// <summary>Byte ceiling on a <see cref="VoxelFidelity.Preview"/> raster.</summary>
        public const long PreviewBudgetBytes = 4L << 20;

        /// <summary>Axial ratio handed to the lattice builder.</summary>
        private const double AxialRatio = 3.0;

        private readonly TaperedFinocylShape mShape;
        private readonly VoxelLattice mLattice;
        private readonly VoxelSector mSector;
        private VoxelErosionResult mErosion;

        /// <summary>
        /// Process-wide and unsynchronised: a change affects only rasters built afterwards, because
        /// BudgetFor is read once in the public constructor and the lattice is fixed there.
        /// </summary>
        private static long sSimulationBudgetBytes = DefaultSimulationBudgetBytes;

        /// <summary>Ceiling on a <see cref="VoxelFidelity.Simulation"/> raster, in bytes. Values outside
        /// <see cref="MinSimulationBudgetBytes"/>..<see cref="MaxSimulationBudgetBytes"/> are clamped.</summary>
        public static long SimulationBudgetBytes
        {
            get => sSimulationBudgetBytes;
            // Out-of-range values are clamped rather than rejected, so a setter call never throws;
            // for example 16 MiB becomes the 64 MiB floor.
            set => sSimulationBudgetBytes = ClampBudget(value);
        }

        /// <summary>Clamps a requested budget to <see cref="MinSimulationBudgetBytes"/>..<see cref="MaxSimulationBudgetBytes"/>.</summary>
        public static long ClampBudget(long budgetBytes) => Math.Clamp(budgetBytes, MinSimulationBudgetBytes, MaxSimulationBudgetBytes);

        /// <param name="fidelity">Level of detail; <see cref="VoxelFidelity.Simulation"/> by default.</param>
        public TaperedFinocylRaster(double length, double diameter, double coreDiameter,
            double coreDiameterAft, double coreLength, double finLength,
            double finWidthFwd, double finWidthAft, double finThickness,
            int finCount, int endsInhibited, VoxelFidelity fidelity = VoxelFidelity.Simulation)
            : this(length, diameter, coreDiameter, coreDiameterAft, coreLength, finLength, finWidthFwd, finWidthAft,
                   finThickness, finCount, endsInhibited, fidelity, BudgetFor(fidelity), true)
        {
        }

        /// <param name="budgetBytes">Ceiling on this run, regardless of the process-wide
        /// <see cref="SimulationBudgetBytes"/>.</param>
        /// <param name="useSymmetry">Reduce the geometry to its fundamental domain when the simulation allows
        /// it (<see cref="VoxelSector"/>).</param>
        internal TaperedFinocylRaster(double length, double diameter, double coreDiameter,
            double coreDiameterAft, double coreLength, double finLength,
            double finWidthFwd, double finWidthAft, double finThickness,
            int finCount, int endsInhibited, VoxelFidelity fidelity, long budgetBytes, bool useSymmetry = true)
        {
            // The shape validates its arguments first, so a bad dimension throws before any
            // lattice is sized.
            mShape = new TaperedFinocylShape(length, diameter, coreDiameter, coreDiameterAft, coreLength,
                finLength, finWidthFwd, finWidthAft, finThickness, finCount, endsInhibited);
            Fidelity = fidelity;
            BudgetBytes = budgetBytes;
            // Only a simulation-fidelity run may use the symmetric wedge; previews stay on the full grain.
            mSector = VoxelSector.For(mShape, useSymmetry && fidelity == VoxelFidelity.Simulation);
            // A wedge lattice covers only one sector of order mSector.Order, so the same budget
            // buys finer cells than sampling the whole grain would.
            mLattice = mSector.IsWedge
                ? VoxelLattice.ForSector(diameter, length, budgetBytes, AxialRatio, mSector.Order)
                : VoxelLattice.ForGrain(diameter, length, budgetBytes, AxialRatio);
        }

        /// <summary>Preview or Simulation; fixed at construction (the lattice depends on it).</summary>
        public VoxelFidelity Fidelity { get; private set; }

        /// <summary>The byte ceiling this raster's lattice was sampled under.</summary>
        public long BudgetBytes { get; private set; }

        /// <summary>The cell-centred lattice; inspect it to report the run.</summary>
        public VoxelLattice Lattice => mLattice;

        /// <summary>The geometry the simulation runs: a symmetric wedge when the fundamental domain is
        /// usable, the whole grain otherwise.</summary>
        public VoxelSector Sector => mSector;

        /// <summary>Core radius and fin-tip radius at axial position <paramref name="z"/>.</summary>
        public void SectionAt(double z, out double coreRadius, out double finTipRadius) =>
            mShape.SectionAt(z, out coreRadius, out finTipRadius);

        /// <summary>Resolution check of the lattice against the shape's thinnest feature.</summary>
        public VoxelResolutionCheck Resolution => VoxelResolutionCheck.For(mShape.MinimumFeature, mLattice);

        /// <summary>The byte ceiling a given fidelity's raster is sampled under.</summary>
        public static long BudgetFor(VoxelFidelity fidelity) =>
            fidelity == VoxelFidelity.Preview ? PreviewBudgetBytes : SimulationBudgetBytes;

        /// <summary>Erodes once and caches the result; history and tables are kept for a simulation run.</summary>
        public VoxelErosionResult Erosion(IProgress<ProgressReport> progress = null, System.Threading.CancellationToken ct = default)
        {
            // The null check is not synchronised; two threads calling at once may each run the
            // erosion, and the last assignment wins.
            if (mErosion == null)
            {
                // The same flag drives both retained history and tables, so a preview erosion
                // yields null Stations and the station accessors below return 0.
                bool simulation = Fidelity == VoxelFidelity.Simulation;
                // Progress and cancellation apply only on the first call; later calls return the
                // cached result, and a cancelled run leaves mErosion null so the next call starts
                // over.
                mErosion = VoxelErosion.Run(mShape, mLattice, mSector, simulation, simulation, progress, ct);
            }
            return mErosion;
        }

        /// <summary>Erosion-ready tables on the axial mesh, from the retained history; null for a preview.</summary>
        public VoxelStationTables Stations => Erosion().Stations;

        /// <summary>Port area at the forward-face depth, m².</summary>
        public double MouthPortArea(double depth) => Stations?.MouthPortArea(depth) ?? 0.0;

        /// <summary>Port cross-section area at a tube station, m².</summary>
        public double PortAreaAt(int station, double depth) => Stations?.PortAreaAt(station, depth) ?? 0.0;

        /// <summary>Wetted port perimeter at a tube station, m.</summary>
        public double PortPerimeterAt(int station, double depth) => Stations?.PortPerimeterAt(station, depth) ?? 0.0;

        /// <summary>Station-resolved radial burning area, m².</summary>
        public double StationRadialArea(int station, double depth) => Stations?.StationRadialArea(station, depth) ?? 0.0;

        /// <summary>Station-resolved axial burning area, m².</summary>
        public double StationAxialArea(int station, double depth) => Stations?.StationAxialArea(station, depth) ?? 0.0;

        /// <summary>Total burning area at recession depth <paramref name="depth"/>.</summary>
        public double SurfaceAreaAt(double depth) => Erosion().SurfaceAreaAt(depth);

        /// <summary>Propellant volume remaining at recession depth <paramref name="depth"/>.</summary>
        public double PropellantVolumeAt(double depth) => Erosion().PropellantVolumeAt(depth);

        /// <summary>Initial propellant volume.</summary>
        public double InitialVolume => Erosion().InitialVolume;

        /// <summary>Web thickness from the erosion.</summary>
        public double WebThickness => Erosion().WebThickness;

        /// <summary>True once the erosion has run.</summary>
        public bool HasErosion => mErosion != null;
    }
}
