using System;

namespace PelteTix.Core.Voxel
{
    /// <summary>The tapered, filleted finocyl cross-section as a voxelizable shape.</summary>
    /// <remarks>
    /// Tapered core and fin-tip radii, fin centreplanes on the equal-angle rosette, symmetry order <c>2N</c>.
    /// </remarks>
    public sealed class TaperedFinocylShape : IVoxelShape, IVoxelSurface
    {
        private readonly double mLength;
        private readonly double mRadius;
        private readonly double mCoreLength;
        private readonly double mFinLength;
        private readonly double mCoreRadiusFwd, mCoreRadiusAft;
        private readonly double mFinTipFwd, mFinTipAft;
        private readonly double mFinHalfThickness;
        private readonly int mFins;
        private readonly int mEndsInhibited;

        // Cosine and sine of each fin's azimuth, so the per-voxel loops take no trig.
        private readonly double[] mCos;
        private readonly double[] mSin;

        /// <param name="finCount">Zero or more.</param>
        /// <param name="endsInhibited">0 inhibits neither end, 1 the head end, 2 both.</param>
        public TaperedFinocylShape(double length, double diameter, double coreDiameter, double coreDiameterAft,
            double coreLength, double finLength, double finWidthFwd, double finWidthAft, double finThickness,
            int finCount, int endsInhibited)
        {
            if (length <= 0.0) throw new ArgumentOutOfRangeException(nameof(length));
            if (diameter <= 0.0) throw new ArgumentOutOfRangeException(nameof(diameter));
            if (coreDiameter < 0.0 || coreDiameterAft < 0.0) throw new ArgumentOutOfRangeException(nameof(coreDiameter));
            if (finWidthFwd < 0.0 || finWidthAft < 0.0) throw new ArgumentOutOfRangeException("finWidth");
            if (finThickness < 0.0) throw new ArgumentOutOfRangeException(nameof(finThickness));
            if (finCount < 0) throw new ArgumentOutOfRangeException(nameof(finCount));
            if (endsInhibited < 0 || endsInhibited > 2) throw new ArgumentOutOfRangeException(nameof(endsInhibited));

            mLength = length;
            mRadius = diameter / 2.0;
            // A zero, negative or over-long core length means a full-length bore.
            mCoreLength = coreLength <= 0.0 || coreLength > length ? length : coreLength;
            // The fin set can be no longer than the bore; zero or over-long values make it span
            // the whole bore.
            mFinLength = finLength <= 0.0 || finLength > mCoreLength ? mCoreLength : finLength;
            // A zero diameter at one end borrows the other end's, so a single given value yields a
            // straight core; if both are zero the core radius is 0.
            mCoreRadiusFwd = Pair(coreDiameter, coreDiameterAft) / 2.0;
            mCoreRadiusAft = Pair(coreDiameterAft, coreDiameter) / 2.0;
            // Fin tip values are used as radii, not halved like the core diameters.
            mFinTipFwd = Pair(finWidthFwd, finWidthAft);
            mFinTipAft = Pair(finWidthAft, finWidthFwd);
            mFinHalfThickness = finThickness / 2.0;
            mFins = finCount;
            mEndsInhibited = endsInhibited;

            // The arrays hold at least one element, so a finless grain still gets valid non-empty
            // arrays; loops run to mFins, so the spare slot is never read.
            mCos = new double[Math.Max(1, mFins)];
            mSin = new double[Math.Max(1, mFins)];
            for (int f = 0; f < mFins; f++)
            {
                // Fins start at angle 2π/N rather than 0, so with N = 4 the azimuths are 90°,
                // 180°, 270° and 360°; the set matches the 0-based one, only in a shifted order.
                double angle = 2.0 * Math.PI * (f + 1) / mFins;
                mCos[f] = Math.Cos(angle);
                mSin[f] = Math.Sin(angle);
            }
        }

        /// <summary>The value when set (positive), the other end's value otherwise.</summary>
        private static double Pair(double value, double other) => value > 0.0 ? value : other;

        /// <summary>Outer diameter.</summary>
        public double Diameter => 2.0 * mRadius;

        /// <summary>Grain length.</summary>
        public double Length => mLength;

        /// <summary>The bored core's length, off the grain's aft end.</summary>
        public double CoreLength => mCoreLength;

        /// <summary>The fin set's length, off the aft end. Ahead of it the bore is cylindrical.</summary>
        public double FinLength => mFinLength;

        /// <summary>True when the aft face burns.</summary>
        private bool AftFaceBurns => mEndsInhibited < 2;

        /// <summary>True when the forward face burns.</summary>
        private bool HeadFaceBurns => mEndsInhibited == 0;

        /// <summary>Axial position where the bore begins.</summary>
        private double BoreStartZ => mLength - mCoreLength;

        /// <summary>Axial position where the fins begin.</summary>
        private double FinStartZ => mLength - mFinLength;

        /// <summary>Radial section of the open core at station <paramref name="z"/>.</summary>
        public void SectionAt(double z, out double coreRadius, out double finTipRadius)
        {
            coreRadius = 0.0;
            finTipRadius = 0.0;

            // Ahead of the bore, and past the aft face, both radii report 0 (solid or outside).
            if (z < BoreStartZ || z > mLength) return;

            // t runs from 0 at the bore start to 1 at the aft face, linearly interpolating forward
            // to aft radius.
            double t = mCoreLength <= 0.0 ? 1.0 : (z - BoreStartZ) / mCoreLength;
            coreRadius = mCoreRadiusFwd + (mCoreRadiusAft - mCoreRadiusFwd) * t;

            // Between bore start and fin start the fin tip reports 0, which the fin check in
            // ClassifyPlane (tip > coreRadius) treats as no fins.
            if (z < FinStartZ) return;

            double u = mFinLength <= 0.0 ? 1.0 : (z - FinStartZ) / mFinLength;
            finTipRadius = mFinTipFwd + (mFinTipAft - mFinTipFwd) * u;
        }

        /// <summary>The grain's thinnest named feature: fin thickness, fin depth, or the web between or
        /// outside the fins at either end of the fin set.</summary>
        public VoxelFeature MinimumFeature
        {
            // Each candidate below is compared to the running minimum, and the first smallest name
            // wins on ties.
            get
            {
                // Without fins the wall is the only web there is.
                if (mFins == 0 || mFinTipFwd + mFinTipAft == 0.0)
                    return new VoxelFeature(Math.Min(mRadius - mCoreRadiusFwd, mRadius - mCoreRadiusAft), "Web");

                double best = double.MaxValue;
                string name = null;
                double gap = 2.0 * mFinHalfThickness;
                Consider(gap, "Fin thickness", ref best, ref name);

                // Fin depth and webs are checked at both ends of the fin set, where the taper
                // makes them extreme; the core radius at fin start comes from the tapered bore.
                SectionAt(FinStartZ, out double rootRadius, out _);
                for (int i = 0; i < 2; i++)
                {
                    double core = i == 0 ? rootRadius : mCoreRadiusAft;
                    double tip = i == 0 ? mFinTipFwd : mFinTipAft;
                    Consider(tip - core, "Fin depth", ref best, ref name);
                    // The arc between fins at the core radius, less one fin thickness: for core
                    // 0.02, 6 fins and gap 0.004 that is 2π·0.02/6 − 0.004 ≈ 0.0169.
                    Consider(2.0 * Math.PI * core / mFins - gap, "Web between fins", ref best, ref name);
                    Consider(mRadius - tip, "Web outside the fins", ref best, ref name);
                }
                return new VoxelFeature(best, name);
            }
        }

        /// <summary>Rotational symmetry order of the cross-section: <c>2N</c> for a grain with fins of
        /// nonzero thickness and tip radius, 1 otherwise.</summary>
        public int SymmetryOrder
        {
            get
            {
                // A zero-thickness or zero-tip fin cuts no slot, so the section is treated as
                // fully axisymmetric-free: order 1, the full grain.
                if (mFins < 1) return 1;
                if (mFinHalfThickness <= 0.0) return 1;
                if (mFinTipFwd <= 0.0 && mFinTipAft <= 0.0) return 1;
                // Each fin is mirror-symmetric about its centreplane, which doubles the N-fold
                // rotation to 2N.
                return 2 * mFins;
            }
        }

        /// <summary>Keeps the smallest named feature size seen so far.</summary>
        private static void Consider(double size, string name, ref double best, ref string bestName)
        {
            if (size >= best) return;
            best = size;
            bestName = name;
        }

        /// <summary>Core radius at axial position <paramref name="z"/>.</summary>
        private double CoreRadiusAt(double z)
        {
            double t = mCoreLength <= 0.0 ? 1.0 : (z - BoreStartZ) / mCoreLength;
            return mCoreRadiusFwd + (mCoreRadiusAft - mCoreRadiusFwd) * t;
        }

        /// <summary>Fin tip radius at axial position <paramref name="z"/>.</summary>
        private double FinTipAt(double z)
        {
            double u = mFinLength <= 0.0 ? 1.0 : (z - FinStartZ) / mFinLength;
            return mFinTipFwd + (mFinTipAft - mFinTipFwd) * u;
        }

        /// <summary>
        /// Signed distance to the nearest surface on plane <paramref name="k"/>: positive in the propellant,
        /// negative outside the wall, in the bore and in the fin slots.
        /// </summary>
        public void SampleFieldPlane(VoxelLattice g, int k, float[] field)
        {
            if (g == null) throw new ArgumentNullException(nameof(g));
            if (field == null) throw new ArgumentNullException(nameof(field));

            double z = g.ZAt(k);
            double outer = mRadius;
            // Distance to the nearer end face, signed negative off either end since z may fall
            // outside [0, length].
            double endDistance = z < mLength / 2.0 ? z : mLength - z;
            double coreRadius = CoreRadiusAt(z);
            // Ahead of the bore, boreCap is positive and caps the core term, so the solid head end
            // counts as propellant distance to the bore's forward face.
            double boreCap = BoreStartZ - z;
            double tip = FinTipAt(z);
            // Same capping for the fins: ahead of FinStartZ no fin slot reaches the voxel closer
            // than the fin set's forward end.
            double cap = FinStartZ - z;
            double half = mFinHalfThickness;
            // Unlike ClassifyPlane, this test uses the end tips, not the local tip at z, so planes
            // without fins still evaluate the capped fin term.
            bool fins = mFins > 0 && half > 0.0 && (mFinTipFwd > 0.0 || mFinTipAft > 0.0);

            for (int j = 0; j < g.Ny; j++)
            {
                double y = g.YAt(j);
                int row = j * g.Nx;
                for (int i = 0; i < g.Nx; i++)
                {
                    double x = g.XAt(i);
                    double rho = Math.Sqrt(x * x + y * y);

                    // d is the minimum of the surface distances, so the result is an approximate
                    // signed field made of box-like min/max combinations, exact only near single
                    // faces.
                    double d = outer - rho;
                    if (endDistance < d) d = endDistance;
                    double r = rho - coreRadius;
                    if (boreCap > r) r = boreCap;
                    if (r < d) d = r;

                    if (fins)
                    {
                        for (int f = 0; f < mFins; f++)
                        {
                            // Rotation into the fin's own frame: xf runs along the fin centreplane
                            // outward, yf across it.
                            double xf = x * mCos[f] + y * mSin[f];
                            double yf = -x * mSin[f] + y * mCos[f];
                            // Distance outside the slab 0 ≤ xf ≤ tip along the fin: the larger of
                            // −xf and xf − tip.
                            double ydist = -xf > xf - tip ? -xf : xf - tip;
                            double ax = (yf < 0.0 ? -yf : yf) - half;
                            // Outside both slabs, the Euclidean corner distance; otherwise the
                            // larger axis distance, which is negative inside the slot.
                            double v = ydist > 0.0 && ax > 0.0 ? Math.Sqrt(ydist * ydist + ax * ax) : (ydist > ax ? ydist : ax);
                            if (cap > v) v = cap;
                            if (v < d) d = v;
                        }
                    }

                    field[row + i] = (float)d;
                }
            }
        }

        /// <summary>
        /// Classifies each voxel of plane <paramref name="k"/> as background, propellant or burnt (open bore,
        /// fin slots, and a burning end face beyond the grain).
        /// </summary>
        public void ClassifyPlane(VoxelLattice g, int k, byte[] plane)
        {
            if (g == null) throw new ArgumentNullException(nameof(g));
            if (plane == null) throw new ArgumentNullException(nameof(plane));

            double z = g.ZAt(k);

            // Planes past either end are filled whole: burnt if that face burns, so the distance
            // field seeds from it, otherwise background.
            if (z < 0.0 || z >= mLength)
            {
                // z below zero is the head end and z at or past length is the aft end.
                byte face = (z < 0.0 ? HeadFaceBurns : AftFaceBurns) ? (byte)VoxelClass.Burnt : (byte)VoxelClass.Background;
                for (int n = 0; n < g.PlaneStride; n++) plane[n] = face;
                return;
            }

            // Ahead of the bore the section is solid; only the outer wall applies.
            if (z < BoreStartZ)
            {
                double outerSq = mRadius * mRadius;
                for (int j = 0; j < g.Ny; j++)
                {
                    double y = g.YAt(j);
                    int row = j * g.Nx;
                    for (int i = 0; i < g.Nx; i++)
                    {
                        double x = g.XAt(i);
                        plane[row + i] = x * x + y * y > outerSq ? (byte)VoxelClass.Background : (byte)VoxelClass.Propellant;
                    }
                }
                return;
            }

            SectionAt(z, out double coreRadius, out double tip);
            double half = mFinHalfThickness;
            double coreSq = coreRadius * coreRadius;
            double wallSq = mRadius * mRadius;
            bool fins = mFins > 0 && tip > coreRadius && half > 0.0;

            for (int j = 0; j < g.Ny; j++)
            {
                double y = g.YAt(j);
                int row = j * g.Nx;
                for (int i = 0; i < g.Nx; i++)
                {
                    double x = g.XAt(i);
                    double rhoSq = x * x + y * y;
                    VoxelClass cls;
                    if (rhoSq > wallSq)
                    {
                        cls = VoxelClass.Background;
                    }
                    else if (rhoSq < coreSq)
                    {
                        cls = VoxelClass.Burnt;
                    }
                    else
                    {
                        cls = VoxelClass.Propellant;
                        // Fin slots are tested only between the core and the tip radius; outside
                        // that circle no slot exists.
                        if (fins && rhoSq <= tip * tip)
                        {
                            for (int f = 0; f < mFins; f++)
                            {
                                double xf = x * mCos[f] + y * mSin[f];
                                // Only the outward half-line of the fin counts, so a fin does not
                                // also cut the opposite side of the bore.
                                if (xf <= 0.0 || xf > tip) continue;
                                double yf = -x * mSin[f] + y * mCos[f];
                                if (yf <= half && yf >= -half)
                                {
                                    cls = VoxelClass.Burnt;
                                    break;
                                }
                            }
                        }
                    }
                    plane[row + i] = (byte)cls;
                }
            }
        }
    }
}
