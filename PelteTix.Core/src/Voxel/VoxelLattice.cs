using System;

namespace PelteTix.Core.Voxel
{
    public sealed class VoxelLattice
    {
        public readonly int Nx;
        public readonly int Ny;
        public readonly int Nz;
        public readonly double Hx;
        public readonly double Hy;
        public readonly double Hz;
        public readonly double X0;
        public readonly double Y0;
        public readonly double Z0;

        private const int SectorPad = 2;

        /// <summary>Cell classes of a classified plane: outside the grain, or inert.</summary>
        public const byte Out = 0;
        /// <summary>Propellant: burnt as the front passes.</summary>
        public const byte Burnt = 1;
        /// <summary>Open to the gas from the start (port, burning face): the front starts here.</summary>
        public const byte Unburnt = 2;

        /// <summary>
        /// A single float array holds the whole field, so the voxel count may not pass the largest
        /// array length.
        /// </summary>
        public static readonly long MaxVoxelCount = Array.MaxLength;

        public VoxelLattice(int nx, int ny, int nz, double hx, double hy, double hz, double x0, double y0, double z0)
        {
            if (nx < 1 || ny < 1 || nz < 1)
            {
                throw new ArgumentOutOfRangeException("nx", "A lattice needs at least one voxel on every axis.");
            }
            if (hx <= 0d || hy <= 0d || hz <= 0d)
            {
                throw new ArgumentOutOfRangeException("hx", "Voxel spacing must be positive on every axis.");
            }
            long total = (long)nx * ny * nz;
            if (total > MaxVoxelCount)
            {
                throw new ArgumentOutOfRangeException("nx", "Lattice of " + nx + "x" + ny + "x" + nz + " is " + total + " voxels, past the addressable limit of " + MaxVoxelCount + ". Lower the resolution or the memory budget.");
            }

            Nx = nx;
            Ny = ny;
            Nz = nz;
            Hx = hx;
            Hy = hy;
            Hz = hz;
            X0 = x0;
            Y0 = y0;
            Z0 = z0;
        }

        public long Index(int i, int j, int k)
        {
            // x varies fastest, then y, then z, so one z plane is a contiguous block of
            // PlaneStride cells.
            return ((long)k * Ny + j) * (long)Nx + i;
        }

        public long PlaneStride { get { return (long)Nx * Ny; } }
        public long Count { get { return (long)Nx * Ny * Nz; } }

        public double XAt(int i) { return X0 + i * Hx; }
        public double YAt(int j) { return Y0 + j * Hy; }
        public double ZAt(int k) { return Z0 + k * Hz; }

        public double VoxelVolume { get { return Hx * Hy * Hz; } }

        public long FieldBytes { get { return Count * 4L; } }

        /// <summary>
        /// Transverse (x, y) pitch for a circle cross-section. See the five-argument form, which this
        /// forwards to with the section square, for what the budget means.
        /// </summary>
        public static double TransversePitchForBudget(double diameter, double length, long budgetBytes, double axialRatio)
        {
            return TransversePitchForBudget(diameter, diameter, length, budgetBytes, axialRatio);
        }

        /// <summary>
        /// Transverse (x, y) pitch that puts a bounding box of <paramref name="width"/> by
        /// <paramref name="height"/> by <paramref name="length"/> within a float-field budget when its axial
        /// spacing is <paramref name="axialRatio"/> times coarser than the transverse one.
        /// </summary>
        public static double TransversePitchForBudget(double width, double height, double length, long budgetBytes, double axialRatio)
        {
            if (width <= 0d || height <= 0d || length <= 0d)
            {
                throw new ArgumentOutOfRangeException("width", "Grain bounding box must be positive.");
            }
            if (budgetBytes < 1024)
            {
                throw new ArgumentOutOfRangeException("budgetBytes", "Memory budget is too small to raster anything.");
            }
            if (axialRatio < 1d)
            {
                throw new ArgumentOutOfRangeException("axialRatio", "Axial spacing is the one that gets coarsened, so the ratio is at least 1.");
            }

            // (W * p) * (H * p) * (L * p / axialRatio) * 4 bytes = budget, with p voxels per unit length.
            double divisor = 4d * width * height * length;
            // For example, 2 by 2 by 10 at 1 MiB and a ratio of 1 gives a cube root of
            // 1048576/160, about 18.7 voxels per unit length.
            return Math.Pow(budgetBytes * axialRatio / divisor, 1d / 3d);
        }

        /// <summary>
        /// Lattice that contains a bounding box of <paramref name="diameter"/> by <paramref name="length"/>
        /// with one voxel of margin on every side, under a float-field memory budget.
        /// </summary>
        public static VoxelLattice ForGrain(double diameter, double length, long budgetBytes, double axialRatio)
        {
            double pitch = TransversePitchForBudget(diameter, length, budgetBytes, axialRatio);
            double hxy = 1d / pitch;
            double hz = axialRatio / pitch;

            // Ceiling plus 3 keeps at least a voxel of margin on both sides once the centred grid
            // is placed.
            int nxy = (int)Math.Ceiling(diameter / hxy) + 3;
            int nz = (int)Math.Ceiling(length / hz) + 3;

            if (nxy < 4) { nxy = 4; }
            if (nz < 4) { nz = 4; }

            // Centres the transverse grid on the axis, since x0 is minus half the span of the cell
            // centres.
            double x0 = -0.5 * (nxy - 1) * hxy;
            // One voxel before z = 0 gives the margin at the head end.
            double z0 = -1d * hz;

            return new VoxelLattice(nxy, nxy, nz, hxy, hxy, hz, x0, x0, z0);
        }

        /// <summary>
        /// Lattice for one angular sector of a grain, under the same float-field budget as
        /// <see cref="ForGrain"/> but spent on only the 1/<paramref name="order"/> wedge.
        /// </summary>
        public static VoxelLattice ForSector(double diameter, double length, long budgetBytes, double axialRatio, int order)
        {
            double xLo, xHi, yHi;
            SectorBox(diameter, order, out xLo, out xHi, out yHi);

            double wx = xHi - xLo;
            double wy = yHi;

            double pitch = TransversePitchForBudget(wx, wy, length, budgetBytes, axialRatio);

            int nx = 0;
            int ny = 0;
            int nz = 0;
            double hxy = 0d;
            double hz = 0d;
            int guard = 0;
            while (true)
            {
                hxy = 1d / pitch;
                hz = axialRatio / pitch;

                // Two voxels of margin on each side of the wedge's bounding box.
                nx = (int)Math.Ceiling(wx / hxy) + 4 + 1;
                ny = (int)Math.Ceiling(wy / hxy) + 4 + 1;
                nz = (int)Math.Ceiling(length / hz) + 3;

                if (nx < 4) { nx = 4; }
                if (ny < 4) { ny = 4; }
                if (nz < 4) { nz = 4; }

                long total = (long)nx * ny * nz;
                // Rounding up and the margins can push the count past the limit. Pitch is shrunk
                // until it fits, with the guard capping tries at 8, after which the constructor
                // rejects any count still too large.
                if (total <= MaxVoxelCount || guard >= 8)
                {
                    break;
                }
                // The cube root spreads the cut over all three axes, and 0.999 keeps the next try
                // from landing on the limit again.
                pitch *= Math.Pow((double)MaxVoxelCount / total, 1d / 3d) * 0.999;
                guard++;
            }

            return Sector(xLo, hxy, hz, nx, ny, nz);
        }

        /// <summary>
        /// The sector's bounding box: x from <c>xLo</c> to <c>xHi</c>, and y from the axis up to <c>yHi</c>.
        /// </summary>
        private static void SectorBox(double diameter, int order, out double xLo, out double xHi, out double yHi)
        {
            if (order < 2)
            {
                throw new ArgumentOutOfRangeException("order", "A sector lattice needs a symmetry order of at least 2; use ForGrain otherwise.");
            }

            double wedgeAngle = 2d * Math.PI / order;
            // Only order 1 trips this after the check above, but it states the rule by angle.
            if (wedgeAngle > Math.PI)
            {
                throw new ArgumentOutOfRangeException("order", "A wedge wider than a half-turn is not a saving; use ForGrain.");
            }

            double radius = diameter * 0.5;

            // Past a quarter turn the outer flat reaches behind the axis, so x starts below zero and the
            // box is a full radius tall.
            xLo = Math.Min(0d, radius * Math.Cos(wedgeAngle));
            xHi = radius;
            yHi = wedgeAngle >= 0.5 * Math.PI ? radius : radius * Math.Sin(wedgeAngle);
        }

        private static VoxelLattice Sector(double xLo, double hx, double hz, int nx, int ny, int nz)
        {
            // Cell centres sit half a voxel in from the box, which is widened by the margin on its low sides.
            double x0 = xLo + 0.5 * hx - SectorPad * hx;
            // The wedge's lower flat is the x axis, so y starts from zero less the margin.
            double y0 = 0.5 * hx - SectorPad * hx;
            double z0 = -1d * hz;

            return new VoxelLattice(nx, ny, nz, hx, hx, hz, x0, y0, z0);
        }

        /// <summary>
        /// Sector lattice at a stated pitch rather than a stated budget.
        /// </summary>
        public static VoxelLattice ForSectorAtPitch(double diameter, double length, double hx, double hz, int order)
        {
            if (!(hx > 0d))
            {
                throw new ArgumentOutOfRangeException("hx");
            }
            if (!(hz > 0d))
            {
                throw new ArgumentOutOfRangeException("hz");
            }

            double xLo, xHi, yHi;
            SectorBox(diameter, order, out xLo, out xHi, out yHi);

            int nx = (int)Math.Ceiling((xHi - xLo) / hx) + 4 + 1;
            int ny = (int)Math.Ceiling(yHi / hx) + 4 + 1;
            int nz = (int)Math.Ceiling(length / hz) + 3;

            if (nx < 4) { nx = 4; }
            if (ny < 4) { ny = 4; }
            if (nz < 4) { nz = 4; }

            if ((long)nx * ny * nz > MaxVoxelCount)
            {
                throw new ArgumentOutOfRangeException("hx", "A wedge at this pitch needs more voxels than one array can address.");
            }

            return Sector(xLo, hx, hz, nx, ny, nz);
        }

        public override string ToString()
        {
            return Nx + "x" + Ny + "x" + Nz + " voxels ("
                + (Count / 1e6).ToString("0.0") + "M, "
                + (FieldBytes / (1024.0 * 1024.0)).ToString("0") + " MB), pitch "
                + (1d / Hx).ToString("0") + "/in transverse, " + (1d / Hz).ToString("0") + "/in axial";
        }
    }
}
