namespace PelteTix.Core;

/// <summary>The axial-slice model's per-simulation mutable state: slice depth and per-slice
/// rate. It carries no slice geometry and no grain type.</summary>
public sealed class GrainSlices
{
    /// <summary>
    /// Depths and Rates are indexed by slice. Both always have the same length, fixed at
    /// construction, though their elements stay writable.
    /// </summary>
    public double[] Depths { get; }
    public double[] Rates { get; }

    /// <summary>A fresh grain of <paramref name="sliceCount"/> slices - every depth at
    /// <paramref name="initialDepth"/>, every rate zero. The caller supplies the slice
    /// count.</summary>
    public GrainSlices(int sliceCount, double initialDepth = 0)
    {
        // Zero or negative counts are rejected before any array is allocated.
        if (sliceCount < 1) throw new ArgumentOutOfRangeException(nameof(sliceCount),
            "A grain must have at least one slice.");
        Depths = new double[sliceCount];
        Rates = new double[sliceCount];
        // This fill is needed because new arrays start at zero. Rates keep that zero.
        for (int i = 0; i < sliceCount; i++) Depths[i] = initialDepth;
    }
}
