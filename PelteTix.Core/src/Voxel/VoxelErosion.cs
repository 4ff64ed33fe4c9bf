/*
 * Computes how a grain's propellant volume and burning surface change as a front eats inward in
 * whole steps of the finer transverse spacing. Run classifies every z-plane twice in parallel
 * blocks. The first pass seeds the distance field at class-2 cells and sums class-1 volume. A
 * distance transform runs between the passes, and the second pass bins each class-1 cell's
 * distance into a per-step histogram. Histograms are merged in block order, station tables are
 * built if asked for, and the step series are accumulated. VoxelErosionResult then trims the noisy
 * last steps and interpolates by depth.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace PelteTix.Core.Voxel
{
    public static class VoxelErosion
    {
        /// <summary>
        /// Throttles reports from concurrent workers to one per 50 ms, except fractions at 0 or 1,
        /// which always pass. It drops any percent lower than the last one sent. With a null sink,
        /// Report does nothing and Span returns null.
        /// </summary>
        private sealed class PhaseProgress
        {
            private readonly IProgress<ProgressReport> mSink;
            private readonly Stopwatch mClock;
            private long mLastReportMs;
            private readonly object mGate = new object();
            private double mLastPercent = -1d;

            private const long ReportIntervalMs = 50;

            public PhaseProgress(IProgress<ProgressReport> sink)
            {
                mSink = sink;
                mClock = Stopwatch.StartNew();
                // Starting one interval in the past lets the first report through at once.
                mLastReportMs = -ReportIntervalMs;
            }

            public void Report(string phase, double from, double to, double fraction)
            {
                if (mSink == null)
                {
                    return;
                }
                bool terminal = fraction <= 0d || fraction >= 1d;
                // Maps the phase fraction into the overall range; from 12, to 50 and fraction 0.5
                // give 31.
                double percent = from + (to - from) * fraction;

                lock (mGate)
                {
                    if (percent < mLastPercent)
                    {
                        return;
                    }
                    if (!terminal && mClock.ElapsedMilliseconds - mLastReportMs < ReportIntervalMs)
                    {
                        return;
                    }
                    mLastReportMs = mClock.ElapsedMilliseconds;
                    mLastPercent = percent;
                }
                mSink.Report(new ProgressReport(phase, percent, 0, 0, 0, 0d, mClock.Elapsed, null));
            }

            public IProgress<ProgressReport> Span(double from, double to)
            {
                return mSink == null ? null : new Spanned(this, from, to);
            }

            /// <summary>
            /// Maps a child's 0 to 100 percent into this span. Span(12, 50) with a child at 50
            /// gives 31. It calls the sink directly, so neither the throttle nor the monotonic
            /// check in Report applies.
            /// </summary>
            private sealed class Spanned : IProgress<ProgressReport>
            {
                private readonly PhaseProgress mOwner;
                private readonly double mFrom;
                private readonly double mTo;

                public Spanned(PhaseProgress owner, double from, double to)
                {
                    mOwner = owner;
                    mFrom = from;
                    mTo = to;
                }

                public void Report(ProgressReport value)
                {
                    if (value == null)
                    {
                        return;
                    }
                    // Clamps to [0, 1] so a child percent outside 0 to 100 stays inside the span.
                    double within = Math.Min(Math.Max(value.Percent / 100d, 0d), 1d);
                    mOwner.mSink.Report(new ProgressReport(value.Phase ?? "Eroding the grain", mFrom + (mTo - mFrom) * within, 0, 0, 0, 0d, value.Elapsed, null));
                }
            }
        }

        /// <summary>
        /// The smoothing window is round(maxStep * 0.012) clamped to [6, 12]; 1000 steps give 12
        /// and 300 steps give 6.
        /// </summary>
        private const double SmoothingWindowFraction = 0.012;
        private const int MinSmoothingWindow = 6;
        private const int MaxSmoothingWindow = 12;

        /// <summary>
        /// The tail margin is round(maxStep * 0.003) clamped to [1, 3]; 1000 steps give 3.
        /// </summary>
        private const double TailMarginFraction = 0.003;
        private const int MinTailMargin = 1;
        private const int MaxTailMargin = 3;

        /// <summary>
        /// Tolerance subtracted before rounding a depth up to whole steps, so that a depth lying on an
        /// exact multiple of the step size up to round-off is not pushed into the next step.
        /// </summary>
        internal const double StepTieEpsilon = 1e-3;

        /// <summary>
        /// Forwards with a worker override of 0, so the worker count is chosen from the plane
        /// count.
        /// </summary>
        public static VoxelErosionResult Run(
            IVoxelShape shape,
            VoxelLattice lattice,
            VoxelSector sector = null,
            bool enforceResolution = true,
            bool withStations = false,
            IProgress<ProgressReport> progress = null,
            CancellationToken ct = default)
        {
            return Run(shape, lattice, sector, enforceResolution, withStations, progress, ct, 0);
        }

        /// <summary>
        /// Same as the public form, with the worker count forced when <paramref name="workerOverride"/>
        /// is positive. Blocks are merged in order, so the result does not depend on the worker count.
        /// </summary>
        internal static VoxelErosionResult Run(
            IVoxelShape shape,
            VoxelLattice lattice,
            VoxelSector sector,
            bool enforceResolution,
            bool withStations,
            IProgress<ProgressReport> progress,
            CancellationToken ct,
            int workerOverride)
        {
            if (shape == null)
            {
                throw new ArgumentNullException("shape");
            }
            if (lattice == null)
            {
                throw new ArgumentNullException("lattice");
            }
            // A null sector means the whole body.
            if (sector == null)
            {
                sector = VoxelSector.Whole;
            }

            // The check is always computed and kept in the result, so callers can read a Marginal
            // verdict, or an Inadequate one when enforcement is off.
            VoxelResolutionCheck check = VoxelResolutionCheck.For(shape.MinimumFeature, lattice);
            if (enforceResolution)
            {
                check.ThrowIfInadequate();
            }

            // Depths are counted in steps of the finer transverse spacing; the axial spacing Hz
            // plays no part here.
            double stepSize = Math.Min(lattice.Hx, lattice.Hy);
            double[] weights = sector.CellWeights(lattice);
            // Scaled by the sector multiplier so that a wedge's volumes stand for the whole grain.
            double voxelVolume = lattice.VoxelVolume * sector.Multiplier;
            long plane = lattice.PlaneStride;

            float[] field = VoxelDistanceTransform.CreateField(lattice);

            PhaseProgress phases = new PhaseProgress(progress);

            int nz = lattice.Nz;
            int workers = workerOverride > 0 ? workerOverride : VoxelConcurrency.Workers(nz);
            // The block count depends only on nz, so the partition into blocks is the same for any
            // worker count.
            int blocks = VoxelConcurrency.BlockCount(nz);

            // Each block writes only its own slot. Summing the slots in block order afterwards
            // gives the same floating-point total on every run.
            double[] blockPropellant = new double[blocks];

            int classified = 0;
            // The factory gives each worker its own plane buffer, because ClassifyPlane overwrites
            // it for each plane.
            VoxelConcurrency.ForEach<byte[]>(blocks, workers, ct, () => new byte[plane],
                delegate(int b, byte[] classes)
                {
                    double local = 0d;
                    for (int k = VoxelConcurrency.BlockStart(b), limit = VoxelConcurrency.BlockEnd(b, nz); k < limit; k++)
                    {
                        ct.ThrowIfCancellationRequested();
                        shape.ClassifyPlane(lattice, k, classes);
                        long plane0 = (long)k * plane;
                        for (int index = 0; index < plane; index++)
                        {
                            byte category = classes[index];
                            if (category == 2)
                            {
                                // Class-2 cells are distance zero, so the transform measures from
                                // them.
                                field[plane0 + index] = 0f;
                            }
                            else if (category == 1)
                            {
                                local += voxelVolume * weights[index];
                            }
                        }
                        // The counter is shared by all blocks, so the fraction is planes finished
                        // overall, mapped into 0 to 12 percent.
                        phases.Report("Classifying the grain", 0, 12, (double)Interlocked.Increment(ref classified) / nz);
                    }
                    blockPropellant[b] = local;
                });

            double initialVolume = 0d;
            for (int b = 0; b < blocks; b++)
            {
                initialVolume += blockPropellant[b];
            }

            // The field is afterwards read as squared distances, hence the square root taken when
            // binning.
            VoxelDistanceTransform.Transform(field, lattice, phases.Span(12, 50), ct, workerOverride);

            // This is the diagonal of a diameter by diameter by length box. With a diagonal of 10
            // and a step of 0.1, bins is 102, which covers step indices 0 to 101.
            double diagonal = Math.Sqrt(2d * shape.Diameter * shape.Diameter + shape.Length * shape.Length);
            int bins = (int)Math.Ceiling(diagonal / stepSize) + 2;
            double[] burnedSingle = new double[bins];
            // Anything that did not pass a reachable cell is beyond any reachable distance by construction.
            float unreachable = (float)(diagonal * diagonal);

            double[][] blockBurned = new double[blocks][];
            int[] blockMaxStep = new int[blocks];

            int measured = 0;
            VoxelConcurrency.ForEach<byte[]>(blocks, workers, ct, () => new byte[plane],
                delegate(int b, byte[] classes)
                {
                    double[] burnedBin = new double[bins];
                    int top = 0;
                    for (int k = VoxelConcurrency.BlockStart(b), limit = VoxelConcurrency.BlockEnd(b, nz); k < limit; k++)
                    {
                        ct.ThrowIfCancellationRequested();
                        shape.ClassifyPlane(lattice, k, classes);
                        long plane0 = (long)k * plane;
                        for (int index = 0; index < plane; index++)
                        {
                            // Only class-1 cells inside the sector, with positive weight, are
                            // binned.
                            if (classes[index] != 1)
                            {
                                continue;
                            }
                            double w = weights[index];
                            if (w <= 0d)
                            {
                                continue;
                            }
                            float sq = field[plane0 + index];
                            if (sq > unreachable)
                            {
                                continue; // enclosed cavity; invisible to the outside until it opens
                            }
                            // A distance of 3.0000001 steps gives ceil(2.9990001) = 3, not 4,
                            // while 3.01 steps gives 4.
                            int step = (int)Math.Ceiling(Math.Sqrt(sq) / stepSize - StepTieEpsilon);
                            if (step < 1)
                            {
                                // A propellant cell right at the front still burns in step 1, so
                                // bin 0 receives nothing from this pass.
                                step = 1;
                            }
                            burnedBin[step] += voxelVolume * w;
                            if (step > top)
                            {
                                top = step;
                            }
                        }
                        phases.Report("Measuring burn depths", 50, 66, (double)Interlocked.Increment(ref measured) / nz);
                    }
                    blockBurned[b] = burnedBin;
                    blockMaxStep[b] = top;
                });

            // Merged in block order so the burn histogram is the same on every machine.
            int maxStep = 0;
            for (int b = 0; b < blocks; b++)
            {
                double[] burnedBin = blockBurned[b];
                for (int i = 0; i < bins; i++)
                {
                    burnedSingle[i] += burnedBin[i];
                }
                if (blockMaxStep[b] > maxStep)
                {
                    maxStep = blockMaxStep[b];
                }
            }
            // Drops the per-block histograms so they can be collected before the station build.
            blockBurned = null;

            int window = Clamp((int)Math.Round(maxStep * SmoothingWindowFraction), MinSmoothingWindow, MaxSmoothingWindow);
            int tailMargin = Clamp((int)Math.Round(maxStep * TailMarginFraction), MinTailMargin, MaxTailMargin);

            VoxelStationTables stations = null;
            if (withStations)
            {
                // A fraction of 0 counts as terminal, so the phase label appears immediately.
                phases.Report("Building station tables", 66, 100, 0);
                stations = VoxelStationBuilder.Build(
                    shape, lattice, sector, weights, field, stepSize, maxStep, unreachable,
                    window, tailMargin, workers, ct,
                    delegate(double within)
                    {
                        phases.Report("Building station tables", 66, 100, within);
                    });
            }
            // Sent whether or not stations were built, so progress always ends at 100.
            phases.Report("Building station tables", 66, 100, 1);
            // The field is released only here, because the station builder reads it.
            field = null;

            double[] remaining;
            double[] denseBurned;
            double[] volumeBurnedPerStep;
            BurnEroder.AccumulateStepSeries(burnedSingle, 0d, initialVolume, maxStep, window, tailMargin, out denseBurned, out remaining, out volumeBurnedPerStep);

            // One entry per step from 0 to maxStep, which also fixes the result's MaxStep.
            double[] surfaceArea = new double[maxStep + 1];
            for (int s = 0; s <= maxStep; s++)
            {
                // The area is the volume burned in a step divided by the step thickness; 0.5 in³
                // over a 0.01 in step gives 50 in².
                surfaceArea[s] = volumeBurnedPerStep[s] / stepSize;
            }

            return new VoxelErosionResult(stepSize, initialVolume, remaining, denseBurned, surfaceArea, check, stations);
        }

        private static int Clamp(int v, int lo, int hi)
        {
            return v < lo ? lo : (v > hi ? hi : v);
        }
    }

    public sealed class VoxelErosionResult
    {
        public readonly double StepSize;
        public readonly double InitialVolume;
        public readonly double[] Remaining;
        public readonly double[] Burned;
        public readonly double[] SurfaceArea;
        public readonly VoxelResolutionCheck Resolution;

        /// <summary>
        /// -1 marks the value as not yet computed; LastUsableStep fills it on first read.
        /// </summary>
        private int mLastUsableStep = -1;

        public VoxelErosionResult(double stepSize, double initialVolume, double[] remaining, double[] burned, double[] surfaceArea, VoxelResolutionCheck resolution, VoxelStationTables stations)
        {
            StepSize = stepSize;
            InitialVolume = initialVolume;
            Remaining = remaining;
            Burned = burned;
            SurfaceArea = surfaceArea;
            Resolution = resolution;
            Stations = stations;
        }

        public VoxelStationTables Stations { get; private set; }
        public int MaxStep { get { return SurfaceArea.Length - 1; } }

        public int LastUsableStep
        {
            get
            {
                if (mLastUsableStep < 0)
                {
                    int limit = MaxStep;
                    // Below 8 steps, no trimming is done.
                    if (MaxStep >= 8)
                    {
                        // Trimming may go back at most max(2, MaxStep / 20) steps; with MaxStep
                        // 100, lower is 95 and the limit can fall to 95.
                        int lower = MaxStep - Math.Max(2, MaxStep / 20);
                        // Keeps stepping back while the volume left at step s is smaller than the
                        // volume burned in that step, Remaining[s-1] - Remaining[s].
                        for (int s = limit; s > lower && Remaining[s] < Remaining[s - 1] - Remaining[s]; s--)
                        {
                            limit = s - 1;
                        }
                    }
                    mLastUsableStep = limit;
                }
                return mLastUsableStep;
            }
        }

        /// <summary>
        /// The depth, in length units, of the last step kept.
        /// </summary>
        public double WebThickness { get { return LastUsableStep * StepSize; } }

        public double PropellantVolumeAt(double depth)
        {
            return Interpolate(Remaining, depth, 0d);
        }

        public double SurfaceAreaAt(double depth)
        {
            return Interpolate(SurfaceArea, depth, 0d);
        }

        /// <summary>
        /// A depth at or below 0 gives the first entry. A depth reaching LastUsableStep gives
        /// beyondWeb. Otherwise it interpolates linearly; with StepSize 0.01, a depth of 0.025
        /// lands halfway between series[2] and series[3].
        /// </summary>
        private double Interpolate(double[] series, double depth, double beyondWeb)
        {
            if (depth <= 0d)
            {
                return series[0];
            }
            int limit = LastUsableStep;
            double position = depth / StepSize;
            // Because position stays below limit, which is at most MaxStep, lower + 1 stays inside
            // the series.
            if (position >= limit)
            {
                return beyondWeb;
            }
            int lower = (int)position;
            double fraction = position - lower;
            return series[lower] * (1d - fraction) + series[lower + 1] * fraction;
        }
    }
}
