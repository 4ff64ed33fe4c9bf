using System;
using System.Threading;
using System.Threading.Tasks;

namespace PelteTix.Core.Voxel
{
    /// <summary>
    /// Worker count and block iteration for the voxel pipeline's parallel passes: core-capped, and serial
    /// below a worthwhile size.
    /// </summary>
    /// <remarks>
    /// Every pass the callers hand it writes disjoint planes or rows into separately indexed buffers, and
    /// reads a shared field the pass does not write. <see cref="ForEach{TScratch}"/> abandons the
    /// remaining iterations when the token is signaled.
    /// </remarks>
    internal static class VoxelConcurrency
    {
        /// <summary>Most workers a voxel pass uses, wherever it runs.</summary>
        internal const int MaxWorkers = 12;

        /// <summary>Fewest planes or rows each worker is to receive; a pass smaller than two workers of this
        /// runs serially.</summary>
        private const int MinimumWorkPerWorker = 16;

        /// <summary>Lattice planes one block covers.</summary>
        internal const int PlanesPerBlock = 16;

        /// <summary>Worker count for a pass over <paramref name="count"/> independent iterations.</summary>
        internal static int Workers(int count)
        {
            int cores = Environment.ProcessorCount;
            // Capped at MaxWorkers even on larger machines.
            int workers = cores > MaxWorkers ? MaxWorkers : cores;
            if (workers < 2) return 1;
            // With 16 items per worker minimum, a 40-plane pass gives byMass 2 and so 2 workers;
            // 31 planes run serially.
            int byMass = count / MinimumWorkPerWorker;
            if (byMass < 2) return 1;
            return byMass < workers ? byMass : workers;
        }

        /// <summary>Block count the pass covers <paramref name="planes"/> planes in.</summary>
        internal static int BlockCount(int planes) => (planes + PlanesPerBlock - 1) / PlanesPerBlock;

        /// <summary>First plane block <paramref name="block"/> covers.</summary>
        internal static int BlockStart(int block) => block * PlanesPerBlock;

        /// <summary>One past the last plane block <paramref name="block"/> covers.</summary>
        internal static int BlockEnd(int block, int planes) =>
            Math.Min(planes, (block + 1) * PlanesPerBlock);

        /// <summary>
        /// Runs <paramref name="body"/> over every iteration on up to <paramref name="workers"/> threads, one
        /// scratch buffer per thread instead of one allocation per iteration. A cancellation requested
        /// mid-pass abandons the untaken iterations and surfaces the token's
        /// <see cref="OperationCanceledException"/>.
        /// </summary>
        internal static void ForEach<TScratch>(int count, int workers, CancellationToken ct,
            Func<TScratch> newScratch, Action<int, TScratch> body)
        {
            if (workers <= 1)
            {
                // One scratch serves the whole serial loop; cancellation is checked before each
                // iteration.
                TScratch scratch = newScratch();
                for (int i = 0; i < count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    body(i, scratch);
                }
                return;
            }

            var options = new ParallelOptions { MaxDegreeOfParallelism = workers, CancellationToken = ct };
            try
            {
                // The thread-local overload gives each worker its own scratch, reused across that
                // worker's iterations; the final action has nothing to merge.
                Parallel.For(0, count, options, newScratch, (i, state, scratch) =>
                {
                    body(i, scratch);
                    return scratch;
                }, _ => { });
            }
            catch (AggregateException e) when (e.InnerExceptions.Count > 0)
            {
                // Surface the first inner exception unwrapped, with its original stack trace.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerExceptions[0]).Throw();
            }
        }
    }
}
