using System;
using PelteTix.Core.Voxel;

namespace PelteTix.Core.Render3D
{
	/// <summary>
	/// The burn distance field of an uneroded grain, built once: the distance solve
	/// depends only on the shape and the lattice, so <see cref="Depth"/> can be changed
	/// without rebuilding it.
	///
	/// The eroded field is the lesser of the shape's own field and the burn distance
	/// less the depth:
	///
	///     d' = min(d − w, sdf)
	///
	/// Values within a tiny band around zero are pushed just below it.
	/// </summary>
	public sealed class BurnDepthField : IVoxelSurface
	{
		private readonly IVoxelSurface mSolid;
		private readonly VoxelLattice mLattice;
		private readonly float[] mBurn;
		private double mDepth;

		private BurnDepthField(IVoxelSurface solid, VoxelLattice lattice, float[] burn, double web)
		{
			mSolid = solid;
			mLattice = lattice;
			mBurn = burn;
			WebThickness = web;
		}

		public VoxelLattice Lattice => mLattice;
		public VoxelSector Sector { get; private set; }
		public double WebThickness { get; private set; } // the deepest fuel in the sector

		public double Depth
		{
			get => mDepth;
			// Depth is clamped to [0, WebThickness], so the rendered field never erodes past the
			// deepest fuel in the sector.
			set => mDepth = value < 0.0 ? 0.0 : (value > WebThickness ? WebThickness : value);
		}

		private static double UnreachableAbove(VoxelLattice g)
		{
			double dx = g.Nx * g.Hx, dy = g.Ny * g.Hy, dz = g.Nz * g.Hz;
			return Math.Sqrt(dx * dx + dy * dy + dz * dz);
		}

		public static BurnDepthField Build(IVoxelShape shape, VoxelLattice lattice)
		{
			return Build(shape, lattice, VoxelSector.Whole);
		}

		/// <summary>
		/// Builds the depth field for a sector of the lattice; <see cref="WebThickness"/> is
		/// the distance of the sector's own deepest fuel.
		/// </summary>
		public static BurnDepthField Build(IVoxelShape shape, VoxelLattice lattice, VoxelSector sector)
		{
			if (shape == null) throw new ArgumentNullException(nameof(shape));
			if (lattice == null) throw new ArgumentNullException(nameof(lattice));
			if (sector == null) throw new ArgumentNullException(nameof(sector));
			var solid = shape as IVoxelSurface;
			if (solid == null)
				throw new ArgumentException(
					"Shape " + shape.GetType().Name + " has no field to march, so it cannot be shown part-burnt.",
					nameof(shape));

			float[] field = VoxelDistanceTransform.CreateField(lattice);
			var cls = new byte[lattice.PlaneStride];
			long plane = lattice.PlaneStride;
			for (int k = 0; k < lattice.Nz; k++)
			{
				shape.ClassifyPlane(lattice, k, cls);
				long basis = k * plane;
				for (long p = 0; p < plane; p++)
					if (cls[p] == VoxelLattice.Unburnt) field[basis + p] = 0.0f;
			}

			// One squared-distance transform serves the deepest-fuel scan below and the
			// eroded field; the square root is taken afterwards.
			VoxelDistanceTransform.Transform(field, lattice);

			double unreachable = UnreachableAbove(lattice);
			double web = 0.0;
			double[] weights = sector.CellWeights(lattice);
			for (int k = 0; k < lattice.Nz; k++)
			{
				shape.ClassifyPlane(lattice, k, cls);
				long basis = k * plane;
				for (long p = 0; p < plane; p++)
				{
					double d = Math.Sqrt(field[basis + p]);
					field[basis + p] = (float)d;
					// Only burnt cells with positive weight count toward the web. Distances at or
					// above the lattice diagonal come from cells no source reaches.
					if (weights[p] > 0.0 && cls[p] == VoxelLattice.Burnt && d > web && d < unreachable) web = d;
				}
			}

			return new BurnDepthField(solid, lattice, field, web) { Sector = sector };
		}

		public void SampleFieldPlane(VoxelLattice g, int k, float[] field)
		{
			if (g == null) throw new ArgumentNullException(nameof(g));
			if (field == null) throw new ArgumentNullException(nameof(field));
			// mBurn is indexed by this lattice's planes, so a different lattice would read the
			// wrong cells.
			if (!ReferenceEquals(g, mLattice))
				throw new ArgumentException("This field was built on a different lattice.", nameof(g));

			mSolid.SampleFieldPlane(g, k, field);
			if (mDepth <= 0.0) return;

			float depth = (float)mDepth;
			float snap = (float)(mLattice.Hx * 0.0001);
			long basis = k * mLattice.PlaneStride;
			int plane = (int)mLattice.PlaneStride;
			for (int p = 0; p < plane; p++)
			{
				float shrunk = mBurn[basis + p] - depth;
				float eroded = shrunk < field[p] ? shrunk : field[p];
				// Eroded values within 0.0001 cell of zero are pushed to just inside. This keeps a
				// surface from sitting exactly on a grid sample.
				if (eroded > -snap && eroded < snap) eroded = -snap;
				field[p] = eroded;
			}
		}
	}
}
