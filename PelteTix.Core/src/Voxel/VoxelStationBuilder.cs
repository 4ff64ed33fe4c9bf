using System;
using System.Threading;

namespace PelteTix.Core.Voxel
{
	/// <summary>
	/// Builds a <see cref="VoxelStationTables"/> from an arrival field in one voxel pass.
	///
	/// Fuel voxels are grouped by the step at which the front reaches them. The direction of
	/// the field's gradient splits each voxel's volume into a radial and an axial share. A
	/// bucketed flood from the seed cell, plane by plane, gives the port opening of each station.
	/// </summary>
	internal static class VoxelStationBuilder
	{
		public static VoxelStationTables Build(
			IVoxelShape shape,
			VoxelLattice g,
			VoxelSector sector,
			double[] weights,
			float[] field,
			double stepSize,
			int maxStep,
			float unreachable,
			int window,
			int tail,
			int workers,
			CancellationToken ct,
			Action<double> onProgress = null)
		{
			int stations = VoxelStationTables.StationCount;

			double[][] radialHist = NewTable(stations, maxStep);
			double[][] axialHist = NewTable(stations, maxStep);
			double[][] portOpening = NewTable(stations, maxStep);

			// The first pass reports progress as 0 to 0.5 and the port pass as 0.5 to 1, so a
			// caller sees one rising fraction across both.
			AccumulateFrontDirection(shape, g, sector, weights, field, stepSize, maxStep, unreachable,
				radialHist, axialHist, workers, ct, onProgress == null ? null : (Action<double>)(f => onProgress(f * 0.5)));

			AccumulatePortOpening(shape, g, sector, weights, field, stepSize, maxStep, unreachable,
				portOpening, workers, ct, onProgress == null ? null : (Action<double>)(f => onProgress(0.5 + f * 0.5)));

			// Port cells are counted per plane, so the cell's cross-section area times the sector
			// multiplier turns a weighted count into area.
			double dv = g.Hx * g.Hy * sector.Multiplier;
			double caseArea = Math.PI * (shape.Diameter / 2.0) * (shape.Diameter / 2.0);

			double[][] portArea = new double[stations][];
			double[][] portPerimeter = new double[stations][];
			for (int s = 0; s < stations; s++)
			{
				// Port area is the running sum of the cells opened up to each step.
				double[] area = new double[maxStep + 1];
				double acc = 0.0;
				for (int i = 0; i <= maxStep; i++)
				{
					// Each voxel is counted only at the step the flood first reaches it, so the
					// running sum gives the port area at each step and never falls.
					acc += portOpening[s][i];
					area[i] = acc * dv;
				}
				portArea[s] = area;

				// The port cells opened at each step, scaled to area, pass through the same series
				// accumulation as the fuel histograms. Dividing by the step size turns that into
				// the perimeter, a length.
				BurnEroder.AccumulateStepSeries(
				ScaledCopy(portOpening[s], dv),
				0.0,
				0.0,
				maxStep,
				window,
				tail,
				out _,
				out _,
				out double[] lineAfter);
				for (int i = 0; i <= maxStep; i++) lineAfter[i] /= stepSize;
				portPerimeter[s] = lineAfter;
			}

			return new VoxelStationTables(
				stepSize,
				caseArea,
				portArea,
				portPerimeter,
				AreaSeries(radialHist, maxStep, stepSize, window, tail),
				AreaSeries(axialHist, maxStep, stepSize, window, tail));
		}

		/// <summary>
		/// Turns each station's histogram of volume by step into a series of area per step,
		/// dividing the accumulated series by the step size.
		/// </summary>
		private static double[][] AreaSeries(double[][] histograms, int maxStep, double stepSize, int window, int tail)
		{
			// Each station's row keeps its maxStep + 2 length, so index maxStep + 1 is present but
			// stays zero, as voxels past maxStep are dropped.
			double[][] result = new double[histograms.Length][];
			for (int s = 0; s < histograms.Length; s++)
			{
				BurnEroder.AccumulateStepSeries(
			histograms[s],
			0.0,
			0.0,
			maxStep,
			window,
			tail,
			out _,
			out _,
			out double[] after);
				for (int i = 0; i <= maxStep; i++) after[i] /= stepSize;
				result[s] = after;
			}
			return result;
		}

		// ---- fronts ---------------------------------------------------------

		private static void AccumulateFrontDirection(
			IVoxelShape shape,
			VoxelLattice g,
			VoxelSector sector,
			double[] weights,
			float[] field,
			double stepSize,
			int maxStep,
			float unreachable,
			double[][] radialHist,
			double[][] axialHist,
			int workers,
			CancellationToken ct,
			Action<double> onProgress)
		{
			int nx = g.Nx, ny = g.Ny, nz = g.Nz;
			long plane = g.PlaneStride;
			double voxelVolume = g.VoxelVolume * sector.Multiplier;

			// Three classification planes stay live per task; each worker reuses its own
			// ring instead of allocating.
			double[][] planeRadial = new double[nz][];
			double[][] planeAxial = new double[nz][];

			int done = 0;
			// Planes are handed out in blocks. Each block classifies one plane beyond each of its
			// own ends, so the z differences at a block's edges see the true neighbours.
			VoxelConcurrency.ForEach(
				VoxelConcurrency.BlockCount(nz),
				workers,
				ct,
				() =>
				{
					byte[][] newRing = new byte[3][];
					for (int r = 0; r < 3; r++) newRing[r] = new byte[plane];
					return newRing;
				},
				(block, ring) =>
				{
					int first = VoxelConcurrency.BlockStart(block);
					int last = VoxelConcurrency.BlockEnd(block, nz);
					// Ring slots 0, 1 and 2 hold planes k - 1, k and k + 1. Slots with no plane
					// behind them are masked to null before use.
					if (first > 0) Classify(shape, g, first - 1, ring[0]);
					Classify(shape, g, first, ring[1]);
					if (first + 1 < nz) Classify(shape, g, first + 1, ring[2]);

					for (int k = first; k < last; k++)
					{
						ct.ThrowIfCancellationRequested();

						byte[] below = k > 0 ? ring[0] : null;
						byte[] cls = ring[1];
						byte[] above = k < nz - 1 ? ring[2] : null;

						if (StationForPlane(shape, g, k) >= 0)
						{
							// Each plane writes its own histogram and only its own slot in
							// planeRadial and planeAxial, so workers never share an accumulator.
							// The sums by station happen afterwards, in serial.
							double[] rh = new double[maxStep + 2];
							double[] ah = new double[maxStep + 2];
							long basis = k * plane;
							for (int j = 0; j < ny; j++)
							{
								int row = j * nx;
								for (int i = 0; i < nx; i++)
								{
									int p = row + i;
									if (cls[p] != VoxelLattice.Burnt) continue;
									double w = weights[p];
									if (w <= 0.0) continue;
									float center = field[basis + p];
									// The field holds squared distances, so the square root gives
									// the depth. The small bias keeps an exact multiple of
									// stepSize on its own step: a depth of 2.0 with a step of 0.5
									// gives level 4, not 5.
									if (center > unreachable) continue;

									int level = (int)Math.Ceiling(Math.Sqrt(center) / stepSize - 1e-3);
									if (level < 1) level = 1;
									// Past the last step the voxel contributes to nothing.
									if (level > maxStep) continue;

									double dx = Difference(field, cls, basis, p,
										i > 0 ? -1 : 0, i < nx - 1 ? 1 : 0, center) / g.Hx;
									double dy = Difference(field, cls, basis, p,
										j > 0 ? -nx : 0, j < ny - 1 ? nx : 0, center) / g.Hy;
									double dz = DifferenceAcrossPlanes(field, below, above, basis, p, plane, center) / g.Hz;

									// The gradient's share in x and y counts as radial burning and
									// its z share as axial. Despite its name, axial holds the x-y
									// part. A zero gradient counts as wholly radial.
									double axial = dx * dx + dy * dy;
									double radialFraction = axial + dz * dz > 0.0 ? axial / (axial + dz * dz) : 1.0;

									double portion = voxelVolume * w;
									rh[level] += portion * radialFraction;
									ah[level] += portion * (1.0 - radialFraction);
								}
							}
							planeRadial[k] = rh;
							planeAxial[k] = ah;
						}

						// rotate the ring: index 0 becomes the plane just completed
						byte[] recycled = ring[0];
						ring[0] = ring[1];
						ring[1] = ring[2];
						ring[2] = recycled;
						// Reclassifies only planes this block still reads, so no block ever
						// classifies past last + 1.
						if (k + 1 < last && k + 2 < nz) Classify(shape, g, k + 2, ring[2]);

						// The counter is shared across workers, so progress runs from 0 to 1 over
						// all planes, whatever order the blocks finish in.
						if (onProgress != null) onProgress(Interlocked.Increment(ref done) / (double)nz);
					}
				});

			// Now sum the planes onto their stations in one cheap serial pass.
			for (int k = 0; k < nz; k++)
			{
				if (planeRadial[k] == null) continue;
				int s = StationForPlane(shape, g, k);
				double[] r = radialHist[s], a = axialHist[s];
				double[] rp = planeRadial[k], ap = planeAxial[k];
				for (int i = 0; i < rp.Length; i++)
				{
					r[i] += rp[i];
					a[i] += ap[i];
				}
			}
		}

		/// <summary>
		/// Central difference along one axis of the lattice, one-sided where a neighbour is
		/// missing or outside the shape, and zero where neither neighbour is inside.
		/// </summary>
		private static double Difference(float[] field, byte[] classes, long basis, int p, int lowOffset, int highOffset, float center)
		{
			// Any neighbour that is not Out counts as inside, so unburnt voxels take part in the
			// difference too, despite the names.
			bool lowBurnt = lowOffset != 0 && classes[p + lowOffset] != VoxelLattice.Out;
			bool highBurnt = highOffset != 0 && classes[p + highOffset] != VoxelLattice.Out;
			double low = lowBurnt ? field[basis + p + lowOffset] : 0.0;
			double high = highBurnt ? field[basis + p + highOffset] : 0.0;
			if (lowBurnt && highBurnt) return (high - low) * 0.5;
			if (lowBurnt) return center - low;
			if (highBurnt) return high - center;
			return 0.0;
		}

		/// <summary>Same, across the neighbouring z planes.</summary>
		private static double DifferenceAcrossPlanes(float[] field, byte[] below, byte[] above, long basis, int p, long plane, float center)
		{
			bool lowBurnt = below != null && below[p] != VoxelLattice.Out;
			bool highBurnt = above != null && above[p] != VoxelLattice.Out;
			double low = lowBurnt ? field[basis + p - plane] : 0.0;
			double high = highBurnt ? field[basis + p + plane] : 0.0;
			if (lowBurnt && highBurnt) return (high - low) * 0.5;
			if (lowBurnt) return center - low;
			if (highBurnt) return high - center;
			return 0.0;
		}

		// ---- port opening ----------------------------------------------------

		private static void AccumulatePortOpening(
			IVoxelShape shape,
			VoxelLattice g,
			VoxelSector sector,
			double[] weights,
			float[] field,
			double stepSize,
			int maxStep,
			float unreachable,
			double[][] portHist,
			int workers,
			CancellationToken ct,
			Action<double> onProgress)
		{
			int nx = g.Nx, ny = g.Ny;
			long plane = g.PlaneStride;

			// The flood starts from the sector's own seed, or for a whole grain from the lattice
			// cell nearest the axis at x = 0, y = 0.
			int seedCell = sector.IsWedge
				? sector.SeedCell(g, weights)
				: NearestIndex(g.Y0, g.Hy, ny, 0.0) * nx + NearestIndex(g.X0, g.Hx, nx, 0.0);
			// If no seed can be found, every station keeps a port area of zero at every step.
			if (seedCell < 0) return;
			int done = 0;
			VoxelConcurrency.ForEach(
				VoxelStationTables.StationCount,
				workers,
				ct,
				() => new FloodScratch(plane, maxStep),
				(s, scratch) =>
				{
					byte[] cls = scratch.Classes;
					int[] step = scratch.Step;
					bool[] visited = scratch.Visited;
					int[][] buckets = scratch.Buckets;
					int[] bucketCount = scratch.BucketCount;

					int k = PlaneForStation(shape, g, s);
					Classify(shape, g, k, cls);
					long basis = k * plane;

					// What a voxel costs to enter: the step at which the front reaches it.
					for (int p = 0; p < plane; p++)
					{
						visited[p] = false;
						byte c = cls[p];
						// Unburnt cells cost nothing to enter, and Out or unreachable cells can
						// never be entered. The flood therefore grows only through connected
						// inside cells.
						if (c == VoxelLattice.Out) { step[p] = int.MaxValue; continue; }
						if (c == VoxelLattice.Unburnt) { step[p] = 0; continue; }
						float f = field[basis + p];
						if (f > unreachable) { step[p] = int.MaxValue; continue; }
						int level = (int)Math.Ceiling(Math.Sqrt(f) / stepSize - 1e-3);
						step[p] = level < 1 ? 1 : level;
					}

					// Dijkstra by buckets: costs are integral, so "smallest current cost" is
					// exactly "smallest step first", and each voxel is finalised once, when it
					// is first popped.
					for (int l = 0; l <= maxStep + 1; l++) bucketCount[l] = 0;
					// The seed counts only if the front reaches it by maxStep, else this station
					// stays closed at every step.
					if (step[seedCell] <= maxStep) Push(buckets, bucketCount, step[seedCell], seedCell);

					double[] cell = portHist[s];
					for (int level = 0; level <= maxStep; level++)
					{
						int[] bucket = buckets[level];
						for (int i = 0; i < bucketCount[level]; i++)
						{
							int p = bucket[i];
							if (visited[p]) continue;
							visited[p] = true;
							// Each cell opens at the larger of its own step and the step of the
							// path that reached it. A pocket the front reaches early still joins
							// the port only when the flood connects it.
							cell[level] += weights[p];

							int px = p % nx;
							int py = p / nx;
							if (px > 0) Relax(buckets, bucketCount, step, visited, level, p - 1, maxStep);
							if (px < nx - 1) Relax(buckets, bucketCount, step, visited, level, p + 1, maxStep);
							if (py > 0) Relax(buckets, bucketCount, step, visited, level, p - nx, maxStep);
							if (py < ny - 1) Relax(buckets, bucketCount, step, visited, level, p + nx, maxStep);
							// The relax above may have grown this bucket; refresh the reference.
							bucket = buckets[level];
						}
						bucketCount[level] = 0; // release the occupants as the sweep leaves each level
					}

					if (onProgress != null) onProgress(Interlocked.Increment(ref done) / (double)VoxelStationTables.StationCount);
				});
		}

		private static void Relax(int[][] buckets, int[] counts, int[] step, bool[] visited, int level, int neighbour, int maxStep)
		{
			if (visited[neighbour]) return;
			int cost = step[neighbour];
			if (cost == int.MaxValue) return; // outside the shape or never reached
			// A neighbour that burnt before the flood arrived still opens only at the current
			// level. Arrivals never go back to a lower bucket.
			int arrival = cost > level ? cost : level;
			if (arrival > maxStep) return;
			Push(buckets, counts, arrival, neighbour);
		}

		private static void Push(int[][] buckets, int[] counts, int level, int index)
		{
			if (buckets[level] == null)
			{
				buckets[level] = new int[64];
			}
			else if (counts[level] == buckets[level].Length)
			{
				int[] grown = new int[buckets[level].Length * 2];
				Array.Copy(buckets[level], grown, counts[level]);
				buckets[level] = grown;
			}
			buckets[level][counts[level]++] = index;
		}

		// ---- station geometry -------------------------------------------------

		/// <summary>Station of a z plane, or −1 for a plane outside the shape's length.</summary>
		private static int StationForPlane(IVoxelShape shape, VoxelLattice g, int k)
		{
			double z = g.ZAt(k);
			if (z < 0.0 || z >= shape.Length) return -1;
			int s = (int)(z / shape.Length * VoxelStationTables.StationCount);
			// The clamp guards against rounding at z just below Length, which could give index
			// 100.
			return s < 0 ? 0 : (s > 99 ? 99 : s);
		}

		/// <summary>Nearest z plane to a station's centre.</summary>
		private static int PlaneForStation(IVoxelShape shape, VoxelLattice g, int station)
		{
			double z = (station + 0.5) * shape.Length / VoxelStationTables.StationCount;
			return NearestIndex(g.Z0, g.Hz, g.Nz, z);
		}

		private static int NearestIndex(double origin, double spacing, int count, double value)
		{
			int i = (int)Math.Round((value - origin) / spacing);
			return i < 0 ? 0 : (i > count - 1 ? count - 1 : i);
		}

		private static void Classify(IVoxelShape shape, VoxelLattice g, int k, byte[] plane)
		{
			shape.ClassifyPlane(g, k, plane);
		}

		private static double[] ScaledCopy(double[] source, double scale)
		{
			double[] copy = new double[source.Length];
			for (int i = 0; i < source.Length; i++) copy[i] = source[i] * scale;
			return copy;
		}

		private static double[][] NewTable(int stations, int maxStep)
		{
			double[][] table = new double[stations][];
			for (int s = 0; s < stations; s++) table[s] = new double[maxStep + 2];
			return table;
		}

		private sealed class FloodScratch
		{
			public readonly byte[] Classes;
			public readonly int[] Step;
			public readonly bool[] Visited;
			public readonly int[][] Buckets;
			public readonly int[] BucketCount;

			public FloodScratch(long plane, int maxStep)
			{
				Classes = new byte[plane];
				Step = new int[plane];
				Visited = new bool[plane];
				// There are maxStep + 2 buckets to match the histogram length, though the sweep
				// only reads levels up to maxStep.
				Buckets = new int[maxStep + 2][];
				BucketCount = new int[maxStep + 2];
			}
		}
	}
}
