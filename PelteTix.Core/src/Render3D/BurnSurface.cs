using PelteTix.Core.Voxel;
using System;

namespace PelteTix.Core.Render3D
{
	/// <summary>
	/// The shape's surface split by burn state, one flag per triangle.
	///
	/// Facets facing along the axis burn unless they lie on an inhibited end face. On a
	/// grooved grain, lateral facets on the wall radius facing outward stay unburnt; all
	/// other facets burn.
	/// </summary>
	public static class BurnSurface
	{
		private const double AxialCosine = 0.9;
		private const double RadialCosine = 0.7;
		private const double WallFraction = 0.02;

		/// <returns>
		/// One flag per triangle, true where the surface burns, or <c>null</c> for a mesh
		/// without triangles.
		/// </returns>
		/// <remarks>
		/// <paramref name="wallRadiusAt"/> gives the wall radius at a z value, for grains
		/// whose wall is not at one radius: when set it replaces the scalar radius and the
		/// facet must merely face outward.
		/// </remarks>
		public static bool[] Classify(GrainMesh mesh, double zHead, double zAft,
			bool headBurns, bool aftBurns, double wallRadius, bool wallBurns,
			Func<double, double> wallRadiusAt = null)
		{
			if (mesh == null) throw new ArgumentNullException(nameof(mesh));
			if (mesh.TriangleCount == 0) return null;
			// A grain counts as grooved only when its wall does not burn and a wall radius is
			// given, either fixed or as a function of z.
			bool grooved = !wallBurns && (wallRadius > 0.0 || wallRadiusAt != null);
			if (headBurns && aftBurns && !grooved) return AllBurning(mesh.TriangleCount);

			// Swapping the ends together with their flags lets the tolerance tests below assume
			// zHead <= zAft.
			if (zAft < zHead) { var z = zHead; zHead = zAft; zAft = z; bool b = headBurns; headBurns = aftBurns; aftBurns = b; }

			// Length-relative tolerances for the end faces and the wall radius.
			double planar = Math.Max(1e-4, (zAft - zHead) * 0.01);
			double wallScreen = Math.Max(1e-4, wallRadius * WallFraction);

			var burns = new bool[mesh.TriangleCount];
			int[] triangles = mesh.Indices;
			float[] positions = mesh.Positions;

			for (int i = 0, t = 0; i < triangles.Length; i += 3, t++)
			{
				int a = triangles[i] * 3, b = triangles[i + 1] * 3, c = triangles[i + 2] * 3;
				double ex1 = positions[b] - positions[a], ey1 = positions[b + 1] - positions[a + 1], ez1 = positions[b + 2] - positions[a + 2];
				double ex2 = positions[c] - positions[a], ey2 = positions[c + 1] - positions[a + 1], ez2 = positions[c + 2] - positions[a + 2];
				// This is the cross product of two edges. Its length is twice the facet's area, so
				// dividing by it gives unit-normal cosines.
				double nx = ey1 * ez2 - ez1 * ey2, ny = ez1 * ex2 - ex1 * ez2, nz = ex1 * ey2 - ey1 * ex2;
				double area2 = Math.Sqrt(nx * nx + ny * ny + nz * nz);
				if (area2 <= 0.0) { burns[t] = true; continue; } // degenerate facet: draw burning

				double cosAxial = Math.Abs(nz / area2);
				// A cosine of 0.9 or more means the facet lies within about 26 degrees of facing
				// along the axis.
				if (cosAxial >= AxialCosine)
				{
					// Head face, aft face or groove bottom: planar at a z value.
					double zc = (positions[a + 2] + positions[b + 2] + positions[c + 2]) / 3.0;
					if (!headBurns && Math.Abs(zc - zHead) <= planar) continue;
					if (!aftBurns && Math.Abs(zc - zAft) <= planar) continue;
					burns[t] = true;
					continue;
				}

				if (grooved)
				{
					// Wall: outward-facing facets at the wall radius of their own station stay unburnt.
					double cx = (positions[a] + positions[b] + positions[c]) / 3.0;
					double cy = (positions[a + 1] + positions[b + 1] + positions[c + 1]) / 3.0;
					double facetRadius = Math.Sqrt(cx * cx + cy * cy);
					double wallAt = wallRadius;
					double facetScreen = wallScreen;
					if (wallRadiusAt != null)
					{
						double cz = (positions[a + 2] + positions[b + 2] + positions[c + 2]) / 3.0;
						wallAt = wallRadiusAt(cz);
						// When the wall radius varies with z, the tolerance is scaled to the
						// radius at this facet.
						facetScreen = Math.Max(1e-4, wallAt * WallFraction);
					}
					double cosFacet = (cx * nx + cy * ny) / (facetRadius * area2);
					// For a varying wall, any outward-facing facet counts as wall. For a fixed
					// radius, the facet must lie within about 45 degrees of facing straight out.
					double cosMinimum = wallRadiusAt != null ? 0.0 : RadialCosine;
					if (facetRadius > 0.0 && wallAt > 0.0 &&
					    Math.Abs(facetRadius - wallAt) <= facetScreen &&
					    cosFacet > cosMinimum)
						continue;
				}
				burns[t] = true;
			}

			return burns;
		}

		private static bool[] AllBurning(int count)
		{
			var burns = new bool[count];
			for (int i = 0; i < count; i++) burns[i] = true;
			return burns;
		}

		/// <summary>Whether the head face burns, given the number of inhibited ends.</summary>
		public static bool HeadFaceBurns(int endsInhibited) => endsInhibited <= 0;

		/// <summary>Whether the aft face burns, given the number of inhibited ends.</summary>
		public static bool AftFaceBurns(int endsInhibited) => endsInhibited < 2;

		/// <summary>Whether a grain's cylindrical wall burns, by grain type.</summary>
		public static bool WallBurns(int grainType) => grainType == 8;
	}
}
