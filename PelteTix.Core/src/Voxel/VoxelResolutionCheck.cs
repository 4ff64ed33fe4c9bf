using System;
using System.Globalization;

namespace PelteTix.Core.Voxel
{
    /// <summary>
    /// A named dimension of a shape that the lattice has to resolve.
    /// </summary>
    public struct VoxelFeature
    {
        public readonly double Size;
        public readonly string Name;

        public VoxelFeature(double size, string name)
        {
            Size = size;
            Name = name;
        }
    }

    /// <summary>Whether a lattice resolves the geometry it was asked to rasterize.</summary>
    public sealed class VoxelResolutionCheck
    {
        /// <summary>
        /// With fewer voxels than this across the feature, its surface area is not trustworthy and no
        /// result is reported.
        /// </summary>
        public const double RefuseBelowVoxels = 8.0;

        /// <summary>
        /// Below this, the feature is resolved but the surface area near it is only approximate.
        /// </summary>
        public const double WarnBelowVoxels = 16.0;

        public readonly VoxelResolutionVerdict Verdict;
        public readonly double VoxelsAcrossFeature;
        public readonly VoxelFeature Feature;
        public readonly string Message;

        private VoxelResolutionCheck(VoxelResolutionVerdict verdict, double voxels, VoxelFeature feature, string message)
        {
            Verdict = verdict;
            VoxelsAcrossFeature = voxels;
            Feature = feature;
            Message = message;
        }

        public bool IsAdequate { get { return Verdict == VoxelResolutionVerdict.Adequate; } }

        /// <summary>
        /// Checks the transverse spacing only. The axial spacing plays no part in the verdict.
        /// </summary>
        public static VoxelResolutionCheck For(VoxelFeature feature, VoxelLattice lattice)
        {
            if (lattice == null)
            {
                throw new ArgumentNullException("lattice");
            }

            // Transverse only, at the coarser of the two transverse spacings.
            double transverse = Math.Max(lattice.Hx, lattice.Hy);
            // For example, a 0.125 feature at 0.01 spacing gives 12.5 voxels, which is Marginal.
            // At 0.02 spacing it gives 6.25, which is Inadequate.
            double voxels = feature.Size / transverse;

            VoxelResolutionVerdict verdict;
            if (voxels < RefuseBelowVoxels)
            {
                verdict = VoxelResolutionVerdict.Inadequate;
            }
            else if (voxels < WarnBelowVoxels)
            {
                verdict = VoxelResolutionVerdict.Marginal;
            }
            else
            {
                verdict = VoxelResolutionVerdict.Adequate;
            }

            string message = null;
            // Only non-adequate verdicts carry a message. Message is null when the verdict is
            // Adequate.
            if (verdict != VoxelResolutionVerdict.Adequate)
            {
                message = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} is {1:0.###}\" and the raster resolves {2:0.#} voxels across it at {3:0}/in. {4} Raise the geometry memory budget, or use a coarser {5}.",
                    feature.Name, feature.Size, voxels, 1d / transverse,
                    verdict == VoxelResolutionVerdict.Inadequate
                        ? "That is too few for the surface area it contributes to be trustworthy, so no result is reported."
                        : "Surface area near that feature is approximate.",
                    feature.Name.ToLowerInvariant());
            }

            return new VoxelResolutionCheck(verdict, voxels, feature, message);
        }

        public void ThrowIfInadequate()
        {
            if (Verdict == VoxelResolutionVerdict.Inadequate)
            {
                throw new VoxelResolutionException(Message, this);
            }
        }
    }

    public class VoxelResolutionException : Exception
    {
        public readonly VoxelResolutionCheck Check;

        public VoxelResolutionException(string message, VoxelResolutionCheck check)
            : base(message)
        {
            Check = check;
        }
    }
}
