using System;
using PelteTix.Core.Voxel;

namespace PelteTix.Core.Render3D;

// The wedge-symmetry pattern, mesh-side: for a wedge sector only one
// slice of the mesh carries geometry, the part with polar angle in
// [0, a] about the z-axis (a the sector's wedge angle). It is cut by
// the half-space y >= 0 and, for angles under pi, by the half-space
// (sin a, -cos a, 0) . p >= 0. The full body is drawn as instances of
// that slice: even ones rotated about z by i*a, odd ones mirrored about
// the axial plane at (i+1)*a/2.

public static class MeshWedge
{
	// Shortest side a clipped fan triangle may keep.

	const double MinCorner = 1e-12;

	// The mesh clipped to one wedge slice of the sector, with the
	// sector's instances attached; a non-wedge sector returns the mesh
	// unchanged.

	public static GrainMesh Clip(GrainMesh mesh, VoxelSector sector)
	{
		if (mesh == null)
		{
			throw new ArgumentNullException("mesh");
		}

		if (sector == null)
		{
			throw new ArgumentNullException("sector");
		}

		if (!sector.IsWedge)
		{
			return mesh;
		}

		double angle = sector.WedgeAngle;
		Vec3 primary = new Vec3(0.0, 1.0, 0.0);
		// At a = pi/2 this is (1,0,0), keeping x >= 0. With y >= 0 that leaves angles [0, pi/2].
		Vec3 mirror = new Vec3(Math.Sin(angle), -Math.Cos(angle), 0.0);
		// From pi on, y >= 0 alone bounds the kept region, and at pi the second normal equals the
		// first, so only one clip runs.
		bool lessHalf = angle < Math.PI - 1e-9;

		GrainMeshBuilder half = new GrainMeshBuilder(mesh.VertexCount);
		// Source vertex to slice vertex, -1 until first emitted. This lets intact vertices stay
		// shared.
		int[] map = new int[mesh.VertexCount];
		for (int i = 0; i < map.Length; i++)
		{
			map[i] = -1;
		}

		// Each clip adds at most one corner to a convex polygon, so a triangle leaves with at most
		// 5; 8 covers that.
		int[] tri = new int[8];
		int[] work = new int[8];
		Vec3[] triPos = new Vec3[8];
		Vec3[] workPos = new Vec3[8];
		Vec3[] triNrm = new Vec3[8];
		Vec3[] workNrm = new Vec3[8];

		int[] indices = mesh.Indices;
		for (int t = 0; t < indices.Length; t += 3)
		{
			for (int c = 0; c < 3; c++)
			{
				int source = indices[t + c];
				tri[c] = source;
				triPos[c] = mesh.Vertex(source);
				triNrm[c] = mesh.Normal(source);
			}

			// The first clip writes into work and the second writes back into tri, so after either
			// branch the polygon is in tri.
			int count = ClipToHalfSpace(primary, tri, triPos, triNrm, 3, work, workPos, workNrm);
			if (count >= 3)
			{
				if (lessHalf)
				{
					count = ClipToHalfSpace(mirror, work, workPos, workNrm, count, tri, triPos, triNrm);
					if (count < 3)
					{
						continue;
					}
				}
				else
				{
					// Only the primary plane applies: keep the clipped polygon in tri.
					SwapIntBuffers(ref tri, ref work);
					SwapVectorBuffers(ref triPos, ref workPos);
					SwapVectorBuffers(ref triNrm, ref workNrm);
				}

				// Fans from corner 0 of the clipped convex polygon.
				int first = Emit(half, mesh, map, tri[0], triPos[0], triNrm[0]);
				for (int k = 1; k + 1 < count; k++)
				{
					// Degenerate fan triangles are dropped.
					if (IsDegenerate(triPos[0], triPos[k], triPos[k + 1]))
					{
						continue;
					}

					int second = Emit(half, mesh, map, tri[k], triPos[k], triNrm[k]);
					int third = Emit(half, mesh, map, tri[k + 1], triPos[k + 1], triNrm[k + 1]);
					half.AddTriangle(first, second, third);
				}
			}
		}

		GrainMesh result = half.Build();
		// The instances travel with the slice mesh that is returned.
		result.Instances = Instances(sector);
		return result;
	}

	// Instance transforms over the slice mesh: even slices rotate about
	// z by i times the wedge angle, odd ones mirror about the axial
	// plane at (i+1)/2 times the wedge angle. Null for a non-wedge
	// sector.

	public static Mat4[] Instances(VoxelSector sector)
	{
		if (sector == null)
		{
			throw new ArgumentNullException("sector");
		}

		if (!sector.IsWedge)
		{
			return null;
		}

		double angle = sector.WedgeAngle;
		// For a = pi/3 and Order 6: rotations 0, 2a and 4a cover [0,a], [2a,3a] and [4a,5a].
		// Mirrors at a, 2a and 3a cover [a,2a], [3a,4a] and [5a,6a].
		Mat4[] instances = new Mat4[sector.Order];
		for (int i = 0; i < instances.Length; i++)
		{
			instances[i] = i % 2 == 0 ? Mat4.RotationZ(i * angle) : Mat4.MirrorAboutAxialPlane((i + 1) * angle * 0.5);
		}

		return instances;
	}

	// One convex polygon against one half-space, Sutherland-
	// Hodgman: vertices kept on the normal's non-negative side,
	// plane crossings interpolated along their edges (normals
	// renormalised). Returns the clipped polygon's corner count.

	static int ClipToHalfSpace(Vec3 normal, int[] src, Vec3[] pos, Vec3[] nrm, int count,
		int[] srcOut, Vec3[] posOut, Vec3[] nrmOut)
	{
		int outCount = 0;
		for (int i = 0; i < count; i++)
		{
			int j = (i + 1) % count;
			double di = Vec3.Dot(normal, pos[i]);
			double dj = Vec3.Dot(normal, pos[j]);
			// Points on the plane are kept. A crossing is added only for strictly opposite signs,
			// so a corner on the plane is never doubled.
			if (di >= 0.0)
			{
				srcOut[outCount] = src[i];
				posOut[outCount] = pos[i];
				nrmOut[outCount] = nrm[i];
				outCount++;
			}

			if ((di > 0.0 && dj < 0.0) || (di < 0.0 && dj > 0.0))
			{
				// di = 2 and dj = -1 give t = 2/3, two thirds of the way toward j.
				double t = di / (di - dj);
				Vec3 crossingPos = pos[i] + (pos[j] - pos[i]) * t;

				// Project the crossing onto the clip plane (the plane
				// normal is a unit vector), removing the rounding left
				// by the edge interpolation.
				double excess = Vec3.Dot(normal, crossingPos); // 0 up to rounding
				crossingPos = crossingPos - normal * excess;
				// -1 makes Emit create a fresh vertex for the crossing every time.
				srcOut[outCount] = -1; // interpolated, not shared
				posOut[outCount] = crossingPos;
				Vec3 crossingNrm = nrm[i] + (nrm[j] - nrm[i]) * t;
				nrmOut[outCount] = crossingNrm.Normalized();
				outCount++;
			}
		}

		return outCount;
	}

	// A clip crossing is new geometry (the source's other triangles share
	// the source vertex only where it survived intact).
	static int Emit(GrainMeshBuilder builder, GrainMesh mesh, int[] map, int source, Vec3 position, Vec3 normal)
	{
		// Crossings are not merged, so two triangles cut along a shared edge get separate vertices
		// at the same point.
		if (source < 0)
		{
			return builder.AddVertex(position, normal);
		}

		if (map[source] < 0)
		{
			map[source] = builder.AddVertex(position, normal);
		}

		return map[source];
	}

	static void SwapIntBuffers(ref int[] a, ref int[] b)
	{
		int[] temp = a;
		a = b;
		b = temp;
	}

	static void SwapVectorBuffers(ref Vec3[] a, ref Vec3[] b)
	{
		Vec3[] temp = a;
		a = b;
		b = temp;
	}

	// True when any side is no longer than MinCorner.

	static bool IsDegenerate(Vec3 a, Vec3 b, Vec3 c)
	{
		// Lengths are in mesh units. A fan triangle with any collapsed side is skipped whatever
		// its other two sides.
		return (b - a).Length <= MinCorner || (c - b).Length <= MinCorner
			|| (a - c).Length <= MinCorner;
	}
}
