using System;
using System.Collections.Generic;
using PelteTix.Core.Voxel;

namespace PelteTix.Core.Render3D;

// Marching cubes over an implicit surface sampled one z-plane at a
// time, emitting directly into a GrainMeshBuilder with gradient vertex
// normals.
//
// The 256 cube configurations are generated, not transcribed: each
// face's crossing edges are linked, the links are walked into closed
// rings, and each ring is oriented by the trilinear gradient of the
// corner values.
//
// The convention:
//
//	inside (solid, burning) = value > 0

public static class MarchingCubes
{
	// Corner offsets in Bourke's order.

	static readonly int[] CornerX = { 0, 1, 1, 0, 0, 1, 1, 0 };
	/// <summary>
	/// Corner c sits at (CornerX[c], CornerY[c], CornerZ[c]), so corner 2 is (1,1,0) and corner 6
	/// is (1,1,1). Bit c of a cube index always refers to this corner.
	/// </summary>
	static readonly int[] CornerY = { 0, 0, 1, 1, 0, 0, 1, 1 };
	static readonly int[] CornerZ = { 0, 0, 0, 0, 1, 1, 1, 1 };

	// Edge e joins corners EdgeA[e] and EdgeB[e] (Bourke's numbering:
	// 0-3 the lower face, 4-7 the upper face, 8-11 the vertical edges).
	static readonly int[] EdgeA = { 0, 1, 3, 0, 4, 5, 7, 4, 0, 1, 2, 3 };
	/// <summary>
	/// For example, edge 10 joins corners 2 and 6, the vertical edge at x = 1, y = 1.
	/// </summary>
	static readonly int[] EdgeB = { 1, 2, 2, 3, 5, 6, 6, 7, 4, 5, 6, 7 };

	// The six faces walked counter-clockwise viewed from outside, each
	// as its ring of corners plus the edges between them: edges[i]
	// joins corners[i] and corners[i+1 mod 4].
	static readonly int[][] FaceCorners =
	{
		new[] { 0, 3, 2, 1 }, // z-
		new[] { 4, 5, 6, 7 }, // z+
		new[] { 0, 1, 5, 4 }, // y-
		new[] { 3, 7, 6, 2 }, // y+
		new[] { 0, 4, 7, 3 }, // x-
		new[] { 1, 2, 6, 5 }, // x+
	};
	/// <summary>
	/// FaceEdges[f][i] must be the edge between FaceCorners[f][i] and FaceCorners[f][i+1 mod 4]. On
	/// z-, corners 0 and 3 give edge 3.
	/// </summary>
	static readonly int[][] FaceEdges =
	{
		new[] { 3, 2, 1, 0 }, // z-
		new[] { 4, 5, 6, 7 }, // z+
		new[] { 0, 9, 4, 8 }, // y-
		new[] { 11, 6, 10, 2 }, // y+
		new[] { 8, 7, 11, 3 }, // x-
		new[] { 1, 10, 5, 9 }, // x+
	};

	/// <summary>
	/// Built once at type initialisation. Each of the 256 entries holds zero or more rings.
	/// </summary>
	static readonly int[][][] CaseTable = BuildCaseTable();

	// The rings of crossed edges for one configuration (bit c set when
	// corner c is inside).

	public static int[][] CaseLoops(int cubeIndex)
	{
		// Returns the shared table array itself, so writing to it changes every later Build.
		return CaseTable[cubeIndex];
	}

	static int[][][] BuildCaseTable()
	{
		int[][][] table = new int[256][][];

		// Edge midpoints of the unit cube, once; corner values are +1
		// inside and -1 outside.
		double[] corner = new double[8];
		double[] px = new double[12];
		double[] py = new double[12];
		double[] pz = new double[12];
		for (int e = 0; e < 12; e++)
		{
			int a = EdgeA[e];
			int b = EdgeB[e];
			px[e] = 0.5 * (CornerX[a] + CornerX[b]);
			py[e] = 0.5 * (CornerY[a] + CornerY[b]);
			pz[e] = 0.5 * (CornerZ[a] + CornerZ[b]);
		}

		for (int bits = 0; bits < 256; bits++)
		{
			for (int c = 0; c < 8; c++)
			{
				// Corners are exactly plus or minus 1, so the sign rule here matches Build's
				// sample > 0. A sample of exactly 0 counts as outside.
				corner[c] = ((bits >> c) & 1) != 0 ? 1.0 : -1.0;
			}

			// Per-face segment stitching.
			int[] next = new int[12];
			for (int e = 0; e < 12; e++)
			{
				// -1 marks an edge with no outgoing link.
				next[e] = -1;
			}
			for (int f = 0; f < 6; f++)
			{
				AddFaceSegments(corner, FaceCorners[f], FaceEdges[f], next);
			}

			List<int[]> polygons = new List<int[]>(4);
			bool[] used = new bool[12];
			List<int> walk = new List<int>(12);
			for (int start = 0; start < 12; start++)
			{
				if (next[start] < 0 || used[start])
				{
					continue;
				}

				walk.Clear();
				// Stops at an edge already used or at a -1 link. A closed ring stops on returning
				// to start.
				for (int e = start; e >= 0 && !used[e]; e = next[e])
				{
					used[e] = true;
					walk.Add(e);
				}

				// Fewer than three edges make no polygon. Those edges stay marked used and are
				// skipped.
				if (walk.Count < 3)
				{
					continue;
				}

				// The ring's first non-degenerate fan triangle decides
				// its orientation: it is reversed when that triangle
				// faces along the gradient.
				bool flip = false;
				// If every fan triangle is degenerate, flip stays false and the ring keeps its
				// walked order.
				for (int k = 1; k + 1 < walk.Count; k++)
				{
					if (Disagrees(corner, px, py, pz, walk[0], walk[k], walk[k + 1], out flip))
					{
						break;
					}
				}

				if (flip)
				{
					walk.Reverse();
				}

				polygons.Add(walk.ToArray());
			}

			table[bits] = polygons.ToArray();
		}
		return table;
	}

	// One face's crossing edges linked into next: with two crossings
	// the edge leaving the inside links to the edge entering it; with
	// four, each inside corner links its following edge to its
	// preceding one.
	static void AddFaceSegments(double[] value, int[] corners, int[] edges, int[] next)
	{
		// Around a closed face the sign changes an even number of times, so crossings is 0, 2 or
		// 4.
		int crossings = 0;
		for (int i = 0; i < 4; i++)
		{
			bool a = value[corners[i]] > 0.0;
			bool b = value[corners[(i + 1) & 3]] > 0.0;
			if (a != b)
			{
				crossings++;
			}
		}

		if (crossings == 0)
		{
			return;
		}

		if (crossings == 2)
		{
			int start = -1;
			int end2 = -1;
			for (int i = 0; i < 4; i++)
			{
				bool a = value[corners[i]] > 0.0;
				bool b = value[corners[(i + 1) & 3]] > 0.0;
				if (a && !b)
				{
					start = edges[i];
				}
				else if (!a && b)
				{
					end2 = edges[i];
				}
			}

			next[start] = end2;
		}
		else
		{
			for (int i = 0; i < 4; i++)
			{
				if (value[corners[i]] > 0.0)
				{
					// Four crossings means diagonally opposite inside corners. Linking each
					// corner's following edge back to its preceding edge (index i+3) cuts each
					// inside corner off on its own, so those two corners are never joined across
					// the face.
					next[edges[i]] = edges[(i + 3) & 3];
				}
			}
		}
	}

	// False for a degenerate triangle (e0, e1, e2). Otherwise true, with
	// flip set when the triangle's normal points along the trilinear
	// gradient of the corner values at its centroid.
	static bool Disagrees(double[] value, double[] px, double[] py, double[] pz,
		int e0, int e1, int e2, out bool flip)
	{
		flip = false;
		double ax = px[e1] - px[e0];
		double ay = py[e1] - py[e0];
		double az = pz[e1] - pz[e0];
		double bx = px[e2] - px[e0];
		double by = py[e2] - py[e0];
		double bz = pz[e2] - pz[e0];
		double nx = ay * bz - az * by;
		double ny = az * bx - ax * bz;
		double nz = ax * by - ay * bx;
		// Edge midpoints lie on half-unit coordinates, so any real triangle has a cross product
		// far above 1e-12. Only collinear triples fall under it.
		if (nx * nx + ny * ny + nz * nz < 1e-12)
		{
			return false;
		}

		double cx = (px[e0] + px[e1] + px[e2]) / 3.0;
		double cy = (py[e0] + py[e1] + py[e2]) / 3.0;
		double cz = (pz[e0] + pz[e1] + pz[e2]) / 3.0;
		double gx = 0.0;
		double gy = 0.0;
		double gz = 0.0;
		for (int c = 0; c < 8; c++)
		{
			double fx = CornerX[c] == 1 ? cx : 1.0 - cx;
			double fy = CornerY[c] == 1 ? cy : 1.0 - cy;
			double fz = CornerZ[c] == 1 ? cz : 1.0 - cz;
			double v = value[c];
			// Partial derivatives of the trilinear interpolant: the differentiated corner weight
			// contributes plus or minus 1, the other two keep their factors.
			gx += v * (CornerX[c] == 1 ? 1.0 : -1.0) * fy * fz;
			gy += v * (CornerY[c] == 1 ? 1.0 : -1.0) * fx * fz;
			gz += v * (CornerZ[c] == 1 ? 1.0 : -1.0) * fx * fy;
		}

		// The gradient points toward the inside (value > 0). Flipping when the normal agrees with
		// it leaves every ring wound to face outward.
		flip = -(nx * gx + ny * gy + nz * gz) < 0.0;
		return true;
	}

	// --- the mesher ----

	// Marching cubes over the surface's sampled field (positive =
	// inside), sampled one z-plane at a time into a rolling window.

	public static GrainMesh Build(IVoxelSurface surface, VoxelLattice lattice)
	{
		if (surface == null)
		{
			throw new ArgumentNullException("surface");
		}

		if (lattice == null)
		{
			throw new ArgumentNullException("lattice");
		}

		int nx = lattice.Nx;
		int ny = lattice.Ny;
		int nz = lattice.Nz;
		// One float per lattice point of a z-plane; a 64 by 64 lattice gives 4096 per plane.
		int sliceLen = nx * ny;

		// Samples come in whole planes: the surface fills a plane
		// (IVoxelSurface.SampleFieldPlane). Four rolling planes: for
		// slice k, planes k-1 through k+2 are loaded before the seam
		// arrays are cleared, so the gradient's z-neighbours of both
		// corner planes are live.
		float[][] plane = new float[4][];
		for (int s = 0; s < 4; s++)
		{
			plane[s] = new float[sliceLen];
		}

		// loaded[s] is the plane index held in slot s, or -1 while the slot is empty.
		int[] loaded = { -1, -1, -1, -1 };
		int[] xCur = NewIds(sliceLen);
		int[] yCur = NewIds(sliceLen);
		int[] xNext = NewIds(sliceLen);
		int[] yNext = NewIds(sliceLen);
		int[] zCur = NewIds(sliceLen);

		GrainMeshBuilder mesh = new GrainMeshBuilder();
		double[] value = new double[8];
		int[] cornerI = new int[8];
		int[] cornerJ = new int[8];
		int[] cornerK = new int[8];
		int[] ring = new int[12];

		// Runs nz-1 slabs. With nz below 2 no slab runs and the mesh is empty.
		for (int k = 0; k + 1 < nz; k++)
		{
			// Planes k-1 to k+2 fall into four distinct slots of k mod 4, so loading one never
			// evicts another still needed for this slab.
			Load(surface, lattice, plane, loaded, k - 1);
			Load(surface, lattice, plane, loaded, k);
			Load(surface, lattice, plane, loaded, k + 1);
			Load(surface, lattice, plane, loaded, k + 2);
			float[] belowSlice = PlaneFor(plane, loaded, k);
			float[] aboveSlice = PlaneFor(plane, loaded, k + 1);

			// xCur and yCur are cleared only here. Later they arrive through the swap holding
			// plane k's edge vertices from the slab below, which is what joins the slabs.
			if (k == 0)
			{
				Clear(xCur);
				Clear(yCur);
			}

			Clear(xNext);
			Clear(yNext);
			// Vertical edges belong to one slab only, so zCur starts empty every slab.
			Clear(zCur);

			int xRowStride = nx;
			for (int j = 0; j + 1 < ny; j++)
			{
				for (int i = 0; i + 1 < nx; i++)
				{
					int cubeIndex = 0;
					for (int c = 0; c < 8; c++)
					{
						int ci = i + CornerX[c];
						int cj = j + CornerY[c];
						// Planes are row-major with x fastest: point (i, j) is at j*nx + i.
						float sample = (CornerZ[c] == 0 ? belowSlice : aboveSlice)[cj * xRowStride + ci];
						value[c] = sample;
						cornerI[c] = ci;
						cornerJ[c] = cj;
						cornerK[c] = k + CornerZ[c];
						if (sample > 0.0)
						{
							cubeIndex |= 1 << c;
						}
					}

					int[][] group = CaseTable[cubeIndex];
					if (group.Length == 0)
					{
						continue;
					}

					for (int loop = 0; loop < group.Length; loop++)
					{
						int[] edges = group[loop];
						for (int v = 0; v < edges.Length; v++)
						{
							// ring has room for 12, the most edges a ring can use.
							ring[v] = EdgeVertex(mesh, surface, lattice, plane, loaded, edges[v], i, j, k, value,
								cornerI, cornerJ, cornerK, xCur, yCur, zCur, xNext, yNext);
						}

						EmitLoop(mesh, ring, edges.Length);
					}
				}
			}

			// Plane k+1's x and y edges become the next slab's current window. The old current
			// window is cleared as the next xNext and yNext.
			int[] swapX = xCur;
			xCur = xNext;
			xNext = swapX;
			int[] swapY = yCur;
			yCur = yNext;
			yNext = swapY;
		}

		return mesh.Build();
	}

	// One ring, triangulated. A ring of three is one triangle; longer
	// rings gain a vertex at their centroid (its normal averaged from
	// the ring's normals) and fan.

	static void EmitLoop(GrainMeshBuilder builder, int[] ring, int count)
	{
		if (count < 3)
		{
			return;
		}

		if (count == 3)
		{
			builder.AddTriangle(ring[0], ring[1], ring[2]);
			return;
		}

		double sx = 0.0;
		double sy = 0.0;
		double sz = 0.0;
		double snx = 0.0;
		double sny = 0.0;
		double snz = 0.0;
		for (int v = 0; v < count; v++)
		{
			Vec3 p = builder.Position(ring[v]);
			Vec3 n = builder.Normal(ring[v]);
			sx += p.X;
			sy += p.Y;
			sz += p.Z;
			snx += n.X;
			sny += n.Y;
			snz += n.Z;
		}

		// A ring of 6 adds 1 centre vertex and 6 triangles. The centre vertex is never shared with
		// neighbouring cubes.
		double inv = 1.0 / count;
		double len = Math.Sqrt(snx * snx + sny * sny + snz * snz);
		Vec3 normal = len > 1e-12
			? new Vec3(snx / len, sny / len, snz / len)
			: builder.Normal(ring[0]);
		int centre = builder.AddVertex(new Vec3(sx * inv, sy * inv, sz * inv), normal);
		for (int v = 0; v < count; v++)
		{
			builder.AddTriangle(centre, ring[v], ring[(v + 1) % count]);
		}
	}

	static int[] NewIds(int n)
	{
		int[] ids = new int[n];
		for (int q = 0; q < n; q++)
		{
			ids[q] = -1;
		}

		return ids;
	}

	static void Clear(int[] ids)
	{
		for (int q = 0; q < ids.Length; q++)
		{
			ids[q] = -1;
		}
	}

	// Samples plane k into its ring slot (k mod 4) unless it is already
	// there; planes outside the lattice are skipped.

	static void Load(IVoxelSurface surface, VoxelLattice lattice, float[][] plane, int[] loaded, int k)
	{
		// Planes outside the lattice are never loaded. Gradient clamps its z-neighbours, so it
		// never asks PlaneFor for one.
		if (k < 0 || k >= lattice.Nz)
		{
			return;
		}

		// k & 3 equals k mod 4 for k >= 0.
		int slot = k & 3;
		if (loaded[slot] == k)
		{
			return;
		}

		surface.SampleFieldPlane(lattice, k, plane[slot]);
		loaded[slot] = k;
	}

	static float[] PlaneFor(float[][] plane, int[] loaded, int k)
	{
		int slot = k & 3;
		if (loaded[slot] != k)
		{
			throw new InvalidOperationException("Plane " + k + " is not loaded.");
		}

		return plane[slot];
	}

	// Surface crossing of one cube edge, deduplicated through the
	// rolling windows: each edge is keyed by its lower corner, x- and
	// y-edges in the window of their plane (k or k+1), z-edges in the
	// slice's own window.

	static int EdgeVertex(GrainMeshBuilder builder, IVoxelSurface surface, VoxelLattice lattice,
		float[][] plane, int[] loaded, int edge, int i, int j, int k, double[] value,
		int[] cornerI, int[] cornerJ, int[] cornerK, int[] xCur, int[] yCur, int[] zCur,
		int[] xNext, int[] yNext)
	{
		int a = EdgeA[edge];
		int b = EdgeB[edge];
		int minI = Math.Min(cornerI[a], cornerI[b]);
		int minJ = Math.Min(cornerJ[a], cornerJ[b]);
		int minK = Math.Min(cornerK[a], cornerK[b]);
		// An x-edge from (i, j) to (i+1, j) is keyed at (i, j) in its plane. Each window slot
		// holds at most one edge vertex per direction.
		int key = minJ * lattice.Nx + minI;

		int[] window;
		if (cornerI[a] != cornerI[b])
		{
			// The lower corner plane is k for edges in the lower face and k+1 for the upper face.
			window = minK == k ? xCur : xNext;
		}
		else if (cornerJ[a] != cornerJ[b])
		{
			window = minK == k ? yCur : yNext;
		}
		else
		{
			window = zCur;
		}

		int existing = window[key];
		if (existing >= 0)
		{
			return existing;
		}

		double da = value[a];
		double db = value[b];

		// Crossing parameter along the edge, clamped to [0, 1].
		double t = da / (da - db);
		if (!(t > 0.0))
		{
			t = 0.0;
		}
		else if (!(t < 1.0))
		{
			t = 1.0;
		}

		double xa = lattice.XAt(cornerI[a]);
		double ya = lattice.YAt(cornerJ[a]);
		double za = lattice.ZAt(cornerK[a]);
		double xb = lattice.XAt(cornerI[b]);
		double yb = lattice.YAt(cornerJ[b]);
		double zb = lattice.ZAt(cornerK[b]);
		Vec3 p = new Vec3(xa + (xb - xa) * t, ya + (yb - ya) * t, za + (zb - za) * t);

		// Normal: the negated scalar gradient, linear along the edge
		// between the endpoint gradients.
		Vec3 ga = Gradient(lattice, plane, loaded, cornerI[a], cornerJ[a], cornerK[a]);
		Vec3 gb = Gradient(lattice, plane, loaded, cornerI[b], cornerJ[b], cornerK[b]);
		double gx = ga.X + (gb.X - ga.X) * t;
		double gy = ga.Y + (gb.Y - ga.Y) * t;
		double gz = ga.Z + (gb.Z - ga.Z) * t;
		double gLen = Math.Sqrt(gx * gx + gy * gy + gz * gz);
		// Negated because the gradient points inward and normals must point outward. +z is used
		// where the gradient vanishes.
		Vec3 normal = gLen > 1e-12 ? new Vec3(-gx / gLen, -gy / gLen, -gz / gLen) : new Vec3(0.0, 0.0, 1.0);

		int vertex = builder.AddVertex(p, normal);
		window[key] = vertex;
		return vertex;
	}

	// Central-difference gradient of the plane-sampled scalar at
	// corner (i, j, k), one-sided at the lattice boundary. Z neighbours
	// come from the rolling planes.

	static Vec3 Gradient(VoxelLattice lattice, float[][] plane, int[] loaded, int i, int j, int k)
	{
		int nx = lattice.Nx;
		int ny = lattice.Ny;
		float[] q = PlaneFor(plane, loaded, k);
		// At a boundary the difference is one-sided: i = 0 gives (q[1] - q[0]) / Hx. A lattice one
		// point wide gives 0 on that axis.
		int i0 = i > 0 ? i - 1 : i;
		int i1 = i + 1 < nx ? i + 1 : i;
		int j0 = j > 0 ? j - 1 : j;
		int j1 = j + 1 < ny ? j + 1 : j;
		int k0 = k > 0 ? k - 1 : k;
		int k1 = k + 1 < lattice.Nz ? k + 1 : k;

		double gx = i1 > i0 ? (q[j * nx + i1] - q[j * nx + i0]) / ((i1 - i0) * lattice.Hx) : 0.0;
		double gy = j1 > j0 ? (q[j1 * nx + i] - q[j0 * nx + i]) / ((j1 - j0) * lattice.Hy) : 0.0;
		// k0 and k1 stay within planes k-1 to k+2, which Build loaded before any vertex of this
		// slab.
		double gz = k1 > k0
			? (PlaneFor(plane, loaded, k1)[j * nx + i] - PlaneFor(plane, loaded, k0)[j * nx + i]) / ((k1 - k0) * lattice.Hz)
			: 0.0;
		return new Vec3(gx, gy, gz);
	}
}
