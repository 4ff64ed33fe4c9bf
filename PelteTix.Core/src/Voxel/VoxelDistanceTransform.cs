using System;
using System.Diagnostics;
using System.Threading;

namespace PelteTix.Core.Voxel
{
    /// <summary>
    /// Separable squared distance transform over the voxel field: one 1D pass along x and one along y on each
    /// lattice plane, then one along z for each lattice column. <see cref="Transform"/> runs all three passes.
    /// </summary>
    public static class VoxelDistanceTransform
    {
        /// <summary>Sentinel distance for voxels with no feature.</summary>
        public const float Infinity = 1e20f;

        /// <summary>Allocates a field for <paramref name="lattice"/> filled with <see cref="Infinity"/>.</summary>
        public static float[] CreateField(VoxelLattice lattice)
        {
            if (lattice == null) throw new ArgumentNullException(nameof(lattice));
            if (lattice.Count > VoxelLattice.MaxVoxelCount)
                throw new ArgumentOutOfRangeException(nameof(lattice),
                    "Lattice is " + lattice.Count + " voxels, past the addressable limit of " + VoxelLattice.MaxVoxelCount + ".");

            var field = new float[lattice.Count];
            Fill(field, Infinity);
            return field;
        }

        private static void Fill(float[] field, float value)
        {
            System.Array.Fill(field, value);
        }

        /// <summary>
        /// Runs the full three-pass squared distance transform over <paramref name="field"/> in place. Axes
        /// walk with explicit strides so callers pass the lattice's own buffer unchanged.
        /// </summary>
        public static void Transform(float[] field, VoxelLattice lattice,
            IProgress<ProgressReport> progress = null, System.Threading.CancellationToken ct = default) =>
            Transform(field, lattice, progress, ct, 0);

        /// <param name="workerOverride">Worker count when positive, <see cref="VoxelConcurrency"/>'s
        /// policy otherwise.</param>
        internal static void Transform(float[] field, VoxelLattice lattice,
            IProgress<ProgressReport> progress, System.Threading.CancellationToken ct, int workerOverride)
        {
            if (field == null) throw new ArgumentNullException(nameof(field));
            if (lattice == null) throw new ArgumentNullException(nameof(lattice));
            if (field.Length != lattice.Count) throw new ArgumentException("Field is " + field.Length + " voxels, lattice is " + lattice.Count + ".", nameof(field));

            int nx = lattice.Nx, ny = lattice.Ny, nz = lattice.Nz;
            // A single scratch length covers whichever axis a pass walks, so one buffer type
            // serves all three passes.
            int scratchLen = Math.Max(nx, Math.Max(ny, nz));
            var reporter = new Reporter(progress);

            // The x, y and z passes must run in this order, each fully finished before the next,
            // since each reads the previous pass's whole output; passes 1 and 2 split by plane,
            // pass 3 by row.
            RunPass(nz, scratchLen, ct, reporter, workerOverride, 0.0, 33.3, (k, scratch) => Pass1Plane(field, lattice, k, scratch));
            RunPass(nz, scratchLen, ct, reporter, workerOverride, 33.3, 66.6, (k, scratch) => Pass2Plane(field, lattice, k, scratch));
            RunPass(ny, scratchLen, ct, reporter, workerOverride, 66.6, 100.0, (j, scratch) => Pass3Row(field, lattice, j, scratch));

            // The final 100% report is sent unthrottled, so the sink always sees completion even
            // if the last Completed call was suppressed.
            progress?.Report(new ProgressReport(nameof(VoxelDistanceTransform), 100.0, elapsed: reporter.Elapsed));
        }

        private static void Pass1Plane(float[] field, VoxelLattice g, int k, BurnEroder.TransformScratch scratch)
        {
            int nx = g.Nx, ny = g.Ny;
            long planeStride = g.PlaneStride;
            double[] f = scratch.F, outBuf = scratch.D;
            double hxSq = g.Hx * g.Hx;
            for (int j = 0; j < ny; j++)
            {
                // Offsets are computed in long, so a lattice whose count exceeds int range still
                // indexes correctly until an array index passes int range.
                long row = (long)k * planeStride + (long)j * nx;
                for (int i = 0; i < nx; i++) f[i] = field[row + i];
                BurnEroder.DistanceTransform1D(scratch, nx, hxSq);
                for (int i = 0; i < nx; i++) field[row + i] = (float)outBuf[i];
            }
        }

        private static void Pass2Plane(float[] field, VoxelLattice g, int k, BurnEroder.TransformScratch scratch)
        {
            int nx = g.Nx, ny = g.Ny;
            long planeStride = g.PlaneStride;
            double[] f = scratch.F, outBuf = scratch.D;
            double hySq = g.Hy * g.Hy;
            long kp = (long)k * planeStride;
            for (int i = 0; i < nx; i++)
            {
                // Column gather with stride nx; results go back to the same column only, so planes
                // stay disjoint between workers.
                for (int j = 0; j < ny; j++) f[j] = field[kp + (long)j * nx + i];
                BurnEroder.DistanceTransform1D(scratch, ny, hySq);
                for (int j = 0; j < ny; j++) field[kp + (long)j * nx + i] = (float)outBuf[j];
            }
        }

        // The z pass: for row j, each column along the grain axis is gathered with the plane stride,
        // transformed, and written back.
        private static void Pass3Row(float[] field, VoxelLattice g, int j, BurnEroder.TransformScratch scratch)
        {
            int nx = g.Nx, nz = g.Nz;
            long planeStride = g.PlaneStride;
            double[] f = scratch.F, outBuf = scratch.D;
            double hzSq = g.Hz * g.Hz;

            for (int i = 0; i < nx; i++)
            {
                long idx = (long)j * nx + i;
                for (int k = 0; k < nz; k++) f[k] = field[idx + (long)k * planeStride];
                BurnEroder.DistanceTransform1D(scratch, nz, hzSq);
                for (int k = 0; k < nz; k++) field[idx + (long)k * planeStride] = (float)outBuf[k];
            }
        }

        /// <summary>
        /// Runs a pass's iterations serially or in parallel, one scratch per worker thread, reporting
        /// progress as iterations finish. Each iteration writes a disjoint plane or row.
        /// </summary>
        private static void RunPass(int count, int scratchLength, System.Threading.CancellationToken ct, Reporter reporter,
            int workerOverride, double from, double to, Action<int, BurnEroder.TransformScratch> body)
        {
            // An override of 1 forces the serial path, and values above the core count are not
            // capped here.
            int workers = workerOverride > 0 ? workerOverride : VoxelConcurrency.Workers(count);
            reporter.BeginPass(count, from, to);

            if (workers <= 1)
            {
                var scratch = new BurnEroder.TransformScratch(scratchLength);
                for (int i = 0; i < count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    body(i, scratch);
                    reporter.Completed();
                }
                return;
            }

            var options = new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = workers, CancellationToken = ct };
            try
            {
                System.Threading.Tasks.Parallel.For(0, count, options,
                    () => new BurnEroder.TransformScratch(scratchLength), (i, state, scratch) =>
                    {
                        body(i, scratch);
                        reporter.Completed();
                        return scratch;
                    }, _ => { });
            }
            catch (AggregateException e) when (e.InnerExceptions.Count > 0)
            {
                // Surface the first inner exception unwrapped, with its original stack trace.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerExceptions[0]).Throw();
            }
        }

        /// <summary>Millisecond-throttled phase reporter the passes share.</summary>
        private sealed class Reporter
        {
            private const long ReportIntervalMs = 50;

            private readonly IProgress<ProgressReport> mSink;
            private readonly Stopwatch mClock = Stopwatch.StartNew();
            private readonly object mThrottleLock = new object();
            /// <summary>
            /// Starting one interval in the past lets the first completion report at once.
            /// </summary>
            private long mLastReportMs = -ReportIntervalMs;
            private int mCount;
            private int mDone;
            private double mFrom, mTo;

            public Reporter(IProgress<ProgressReport> sink) { mSink = sink; }

            public System.TimeSpan Elapsed => mClock.Elapsed;

            public void BeginPass(int count, double from, double to)
            {
                mCount = count;
                mFrom = from;
                mTo = to;
                // Reset is atomic, but BeginPass is called only between passes, when no worker is
                // incrementing.
                System.Threading.Interlocked.Exchange(ref mDone, 0);
            }

            /// <summary>One iteration finished, on any worker's thread.</summary>
            public void Completed()
            {
                if (mSink == null) return;
                int done = System.Threading.Interlocked.Increment(ref mDone);
                long elapsedMs = mClock.ElapsedMilliseconds;
                // The lock lets only one thread claim each 50 ms slot; the others return without
                // reporting.
                lock (mThrottleLock)
                {
                    if (elapsedMs - mLastReportMs < ReportIntervalMs) return;
                    mLastReportMs = elapsedMs;
                }
                // Progress maps to the pass's share of the whole; with from 33.3, to 66.6 and half
                // the planes done it reports about 50. Reports from different threads may arrive
                // slightly out of order.
                double fraction = mFrom + (mTo - mFrom) * ((double)done / mCount);
                mSink.Report(new ProgressReport(
                    nameof(VoxelDistanceTransform), fraction, elapsed: mClock.Elapsed));
            }
        }
    }
}
