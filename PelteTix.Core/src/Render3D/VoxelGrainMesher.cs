using PelteTix.Core.Voxel;
using System;

namespace PelteTix.Core.Render3D;

/// <summary>
/// Turns a grain record into a triangle mesh by the voxel path: the grain's shape is sampled on a voxel
/// lattice sized to a byte budget, marched into a surface, and clipped to the grain's wedge of symmetry
/// where it has one. The same lattices back the burn-depth fields built here.
/// </summary>
public static class VoxelGrainMesher
{
    /// <summary>
    /// Byte budget of the display lattice (16 MB).
    /// </summary>
    public const long DisplayBudgetBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Aspect ratio the lattice is built to, axial:transverse.
    /// </summary>
    public const double AxialRatio = 2.0;

    /// <summary>
    /// Smaller lattice budget for a coarse draft build (2 MB).
    /// </summary>
    public const long DraftBudgetBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Only grain type 12 goes through the voxel mesher; every other type is refused by Build and
    /// is reached by BuildBurnField through its own branch.
    /// </summary>
    public static bool CanMesh(int grainType) => grainType == 12;

    public static GrainMesh Build(Grain grain) => Build(ShapeOf(grain));

    static TaperedFinocylShape ShapeOf(Grain grain)
    {
        // Checked here so that both Build(Grain) and BuildBurnField fail on a null grain before
        // any field is read.
        if (grain == null) throw new ArgumentNullException(nameof(grain));
        if (!CanMesh(grain.GrainType))
            throw new ArgumentException("Grain type " + grain.GrainTypeText +
                " is not meshed by the voxel path.", nameof(grain));

        return new TaperedFinocylShape(
            grain.Length, grain.Diameter, grain.CoreDiameter, grain.CoreDiameterAft,
            grain.CoreLength, grain.FinAxialLength, grain.FinWidthFwd, grain.FinWidthAft,
            grain.Offset, grain.StarPoints, grain.EndsInhibited);
    }

    /// <summary>
    /// Explicit-shape entry point: meshes the given shape at the display budget.
    /// </summary>
    public static GrainMesh Build(TaperedFinocylShape shape) => Build(shape, DisplayBudgetBytes);

    /// <summary>
    /// Grain types that have a burn-depth field: the voxel-meshed grain, the extruded cross-sections,
    /// and the two revolved types (10 and 13).
    /// </summary>
    public static bool CanBurn(int grainType) =>
           CanMesh(grainType)
        || GrainCrossSection.IsExtruded(grainType)
        || grainType == 10 || grainType == 13;

    /// <summary>
    /// The grain's burn-depth field at the requested budget, built from the shape that matches its type.
    /// </summary>
    public static BurnDepthField BuildBurnField(Grain grain, long budgetBytes)
    {
        if (grain == null) throw new ArgumentNullException(nameof(grain));

        if (CanMesh(grain.GrainType))
        {
            var shape = ShapeOf(grain);
            // The second argument is passed as true on every call in this class, so the mesh and
            // the burn field are built over the same sector.
            var sector = VoxelSector.For(shape, true);
            return BurnDepthField.Build(shape, LatticeFor(
                shape.Diameter, shape.Length, budgetBytes, sector), sector);
        }
        if (GrainCrossSection.IsExtruded(grain.GrainType))
        {
            // Extruded types use contours swept along the axis, so the lattice takes its length
            // from the grain and its transverse size from the shape.
            var shape = SectionShapeOf(grain);
            var sector = VoxelSector.For(shape, true);
            // The lattice is built from the origin and is not yet centred, while the shape starts
            // at -Length/2, so it has to be shifted below.
            var lattice = LatticeFor(shape.Diameter, grain.Length, budgetBytes, sector);
            // Centred on the grain's own axial extent, the same frame the shape is built in.
            return BurnDepthField.Build(shape, Centred(lattice, grain.Length), sector);
        }
        // Types 10 and 13 are the revolved grains; their meridian outline is also built about the
        // axial origin and needs the same shift.
        if (grain.GrainType == 10 || grain.GrainType == 13)
        {
            var shape = MeridianShapeOf(grain);
            var sector = VoxelSector.For(shape, true);
            var lattice = LatticeFor(shape.Diameter, grain.Length, budgetBytes, sector);
            return BurnDepthField.Build(shape, Centred(lattice, grain.Length), sector);
        }
        // Reached only for types that CanBurn rejects, so the two checks have to stay in step.
        throw new ArgumentException("Grain type " + grain.GrainTypeText + " has no burn field.", nameof(grain));
    }

    /// <summary>The grain's cross-section contours swept along its length, centred on the axial origin.
    /// The sweep offset is the largest distance of any propellant contour point from the axis; custom
    /// grains pass 0.</summary>
    internal static ExtrudedSectionShape SectionShapeOf(Grain grain)
    {
        var contours = GrainCrossSection.Build(grain);
        double sweepOffset = 0;
        // Custom grains (type 11) keep a sweep offset of 0 even when they have propellant
        // contours.
        if (grain.GrainType != 11)
            for (int i = 0; i < contours.Count; i++)
            {
                var c = contours[i];
                // Null contours and void contours are skipped; only propellant points set the
                // offset. For example, a propellant point at (3, 4) gives an offset of 5.
                if (c == null || c.Role != ContourRole.Propellant) continue;
                for (int p = 0; p < c.Points.Length; p++)
                {
                    var pt = c.Points[p];
                    double d = Math.Sqrt(pt.X * pt.X + pt.Y * pt.Y);
                    if (d > sweepOffset) sweepOffset = d;
                }
            }
        // The axial start of -Length/2 puts the shape's centre on z = 0. This must agree with the
        // shift done by Centred.
        return new ExtrudedSectionShape(contours, grain.Length, -grain.Length * 0.5, sweepOffset, grain.EndsInhibited,
            BurnSurface.WallBurns(grain.GrainType));
    }

    /// <summary>The grain's meridian outline revolved about the axis, centred on the axial origin.
    /// </summary>
    internal static RevolvedBodyShape MeridianShapeOf(Grain grain)
    {
        return new RevolvedBodyShape(MeridionalOutline.ForGrain(grain), -grain.Length * 0.5, grain.EndsInhibited);
    }

    /// <summary>The lattice shifted along the axis so it is centred on the grain's own axial extent.</summary>
    static VoxelLattice Centred(VoxelLattice g, double length) => new VoxelLattice(
        g.Nx, g.Ny, g.Nz, g.Hx, g.Hy, g.Hz, g.X0, g.Y0, g.Z0 - length * 0.5 - g.Hz * 0.5);

    /// <summary>
    /// Meshes a prebuilt burn-depth field on its own lattice, clipped to the field's own wedge.
    /// </summary>
    public static GrainMesh Build(BurnDepthField field)
    {
        if (field == null) throw new ArgumentNullException(nameof(field));
        // The mesh is clipped to the sector stored with the field, so it is clipped to the same
        // wedge the field was sampled on.
        return MeshWedge.Clip(MarchingCubes.Build(field, field.Lattice), field.Sector);
    }

    /// <summary>
    /// A lattice for the whole grain at the given budget; for a wedge, a lattice over just the sector at
    /// the whole grain's pitch.
    /// </summary>
    static VoxelLattice LatticeFor(double diameter, double length, long budgetBytes, VoxelSector sector)
    {
        // The whole-grain lattice is always built first because its spacing sets the pitch, even
        // when only a wedge is kept.
        VoxelLattice whole = VoxelLattice.ForGrain(diameter, length, budgetBytes, AxialRatio);
        if (!sector.IsWedge) return whole;
        // The wedge lattice reuses the whole grain's Hx and Hz, so a wedge mesh has the same
        // resolution as a full one at that budget and uses fewer bytes.
        return VoxelLattice.ForSectorAtPitch(diameter, length, whole.Hx, whole.Hz, sector.Order);
    }

    /// <summary>
    /// The shared build: a lattice at the given budget, marched and clipped to the shape's wedge.
    /// </summary>
    internal static GrainMesh Build(TaperedFinocylShape shape, long budgetBytes)
    {
        if (shape == null) throw new ArgumentNullException(nameof(shape));

        // The mesh is clipped to the same sector its lattice was cut to; a different sector would
        // clip against an edge that was never sampled.
        var sector = VoxelSector.For(shape, true);
        var lattice = LatticeFor(shape.Diameter, shape.Length, budgetBytes, sector);
        return MeshWedge.Clip(MarchingCubes.Build(shape, lattice), sector);
    }
}
