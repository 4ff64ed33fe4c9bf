namespace PelteTix.Core.Voxel;

/// <summary>An analytic solid the voxel engine can mirror GPU-side.</summary>
public interface IVoxelShape
{
    /// <summary>Classify every lattice column in plane <paramref name="k"/> into <paramref name="plane"/>, one byte per cell (<see cref="VoxelClass.Propellant"/> or <see cref="VoxelClass.Background"/>).</summary>
    void ClassifyPlane(VoxelLattice lattice, int k, byte[] plane);

    /// <summary>Smallest port/web/rim clearance this shape presents, in metres — the resolution guard's input.</summary>
    VoxelFeature MinimumFeature { get; }

    /// <summary>Nominal outer diameter (m).</summary>
    double Diameter { get; }

    /// <summary>Axial grain length (m).</summary>
    double Length { get; }

    /// <summary>Rotational symmetry order of the shape.</summary>
    int SymmetryOrder { get; }
}

/// <summary>A shape that can also report per-cell distance from its surface, for the burn-progress probes / unburnt-mass check.</summary>
public interface IVoxelSurface
{
    /// <summary>Sample each column in plane <paramref name="k"/> into <paramref name="field"/>.</summary>
    void SampleFieldPlane(VoxelLattice lattice, int k, float[] field);
}

/// <summary>Per-cell voxel classification.</summary>
public enum VoxelClass : byte
{
    /// <summary>Outside the grain.</summary>
    Background = 0,
    /// <summary>Intact propellant.</summary>
    Propellant = 1,
    /// <summary>Propellant that has burnt away.</summary>
    Burnt = 2
}

/// <summary>Voxel lattice fidelity level.</summary>
public enum VoxelFidelity
{
    /// <summary>Full simulation fidelity.</summary>
    Simulation,
    /// <summary>Reduced preview fidelity.</summary>
    Preview
}

/// <summary>Verdict of the voxel resolution guard.</summary>
public enum VoxelResolutionVerdict
{
    /// <summary>Resolution is adequate.</summary>
    Adequate,
    /// <summary>Resolution is marginal.</summary>
    Marginal,
    /// <summary>Resolution is inadequate.</summary>
    Inadequate
}
