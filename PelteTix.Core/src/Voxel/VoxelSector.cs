using System;

namespace PelteTix.Core.Voxel
{
    /// <summary>
    /// The angular region of a symmetric grain the grid is actually built over, and the bookkeeping that
    /// puts the answer back together afterwards.
    /// </summary>
    public sealed class VoxelSector
    {
        /// <remarks>
        /// Private so that <see cref="Whole"/> is the unique whole-body value and <see cref="Of"/> cannot
        /// mint a second one.
        /// </remarks>
        private VoxelSector(int order)
        {
            if (order < 1)
            {
                throw new ArgumentOutOfRangeException("order");
            }
            Order = order;
        }

        /// <summary>The whole body: one wedge of a full turn and a multiplier of 1.</summary>
        public static readonly VoxelSector Whole = new VoxelSector(1);

        /// <summary>
        /// The sector over a given symmetry order. Orders below 2 mean no symmetry and give the whole body.
        /// </summary>
        public static VoxelSector Of(int order)
        {
            return order > 1 ? new VoxelSector(order) : Whole;
        }

        /// <summary>
        /// The sector over the shape's symmetry order when symmetry is allowed, and the whole body otherwise.
        /// </summary>
        public static VoxelSector For(IVoxelShape shape, bool allowSymmetry)
        {
            if (shape == null)
            {
                throw new ArgumentNullException("shape");
            }
            return allowSymmetry ? Of(shape.SymmetryOrder) : Whole;
        }

        public readonly int Order;

        /// <summary>True when the region is narrower than a full turn and needs the wedge bookkeeping.</summary>
        public bool IsWedge { get { return Order > 1; } }

        public double WedgeAngle { get { return 2d * Math.PI / Order; } }

        /// <summary>Factor that puts a wedge back onto the whole body. Every extensive quantity scales by it.</summary>
        public double Multiplier { get { return Order; } }

        /// <summary>
        /// Open fraction of each transverse cell, indexed <c>iy * Nx + ix</c>, in <c>[0, 1]</c>: 1 inside the
        /// wedge, 0 outside it, halved when a cell centre lies on a bounding line, and 1/Order at the axis.
        /// </summary>
        public double[] CellWeights(VoxelLattice g)
        {
            if (g == null)
            {
                throw new ArgumentNullException("g");
            }

            // Indexed in the same order as a lattice z plane, so plane offsets index it directly.
            double[] w = new double[g.PlaneStride];
            if (!IsWedge)
            {
                for (int p = 0; p < w.Length; p++)
                {
                    w[p] = 1d;
                }
                return w;
            }

            double angle = WedgeAngle;
            double sin = Math.Sin(angle);
            double cos = Math.Cos(angle);

            for (int iy = 0; iy < g.Ny; iy++)
            {
                double y = g.YAt(iy);
                int row = iy * g.Nx;
                for (int ix = 0; ix < g.Nx; ix++)
                {
                    double x = g.XAt(ix);

                    // One tolerance, scaled to the coordinates, decides whether a centre lies on a line.
                    double tolerance = 1e-9 * (Math.Abs(x) + Math.Abs(y) + g.Hx);

                    double fraction = 1d;

                    // A centre at the axis is shared by every wedge of the turn.
                    if (Math.Abs(x) <= tolerance && Math.Abs(y) <= tolerance)
                    {
                        w[row + ix] = 1d / Order;
                        continue;
                    }

                    // Cells below the x axis lie outside the wedge's lower flat.
                    if (y < -tolerance)
                    {
                        w[row + ix] = 0d;
                        continue;
                    }
                    if (y <= tolerance)
                    {
                        // A centre on a bounding line is shared with the mirrored neighbour wedge,
                        // so each side counts half. A centre at the axis is handled above.
                        fraction *= 0.5;
                    }

                    // Signed side of the upper flat, the ray at WedgeAngle. Positive means the
                    // centre lies past it, outside the wedge.
                    double beyondFlat = -x * sin + y * cos;
                    if (beyondFlat > tolerance)
                    {
                        w[row + ix] = 0d;
                        continue;
                    }
                    if (beyondFlat >= -tolerance && y > tolerance)
                    {
                        fraction *= 0.5;
                    }

                    w[row + ix] = fraction;
                }
            }
            return w;
        }

        /// <summary>
        /// The cell with a positive weight whose centre is nearest the axis, or -1 when no cell has a
        /// positive weight.
        /// </summary>
        public int SeedCell(VoxelLattice g, double[] weights)
        {
            if (g == null)
            {
                throw new ArgumentNullException("g");
            }
            if (weights == null)
            {
                throw new ArgumentNullException("weights");
            }

            int best = -1;
            // Starts at the largest double, so any weighted cell replaces it.
            double bestDistSq = double.MaxValue;
            for (int iy = 0; iy < g.Ny; iy++)
            {
                double y = g.YAt(iy);
                int row = iy * g.Nx;
                for (int ix = 0; ix < g.Nx; ix++)
                {
                    if (weights[row + ix] <= 0d)
                    {
                        continue;
                    }
                    double x = g.XAt(ix);
                    double distSq = x * x + y * y;

                    // On a tie the first cell found is kept.
                    if (distSq >= bestDistSq)
                    {
                        continue;
                    }

                    bestDistSq = distSq;
                    best = row + ix;
                }
            }
            return best;
        }

        public override string ToString()
        {
            return IsWedge
                ? "1/" + Order + " wedge (" + (WedgeAngle * 180d / Math.PI).ToString("0.#") + " degrees)"
                : "whole grain";
        }
    }
}
