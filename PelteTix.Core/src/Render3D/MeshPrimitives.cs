/*
 * Each primitive gives every flat surface its own vertices, each carrying that surface's normal,
 * so the shading stays sharp where a box face or cylinder cap meets its neighbour.
 */
using System;
namespace PelteTix.Core.Render3D;

// Closed primitives built from the same GrainMeshBuilder as the grain
// meshes.

public static class MeshPrimitives
{
	// Axis-aligned box as six flat quads (24 vertices), centred on the
	// origin.

	public static GrainMesh Box(double sizeX, double sizeY, double sizeZ)
	{
		double hx = sizeX * 0.5;
		double hy = sizeY * 0.5;
		double hz = sizeZ * 0.5;
		GrainMeshBuilder mesh = new GrainMeshBuilder(24);
		// For the +x face, u = (0,0,-1) and v = (0,1,0) give u x v = (1,0,0); halfU is therefore
		// the z half-extent and halfV the y half-extent.
		AddFace(mesh, new Vec3(hx, 0.0, 0.0), new Vec3(0.0, 0.0, -1.0), new Vec3(0.0, 1.0, 0.0), hz, hy);
		AddFace(mesh, new Vec3(-hx, 0.0, 0.0), new Vec3(0.0, 0.0, 1.0), new Vec3(0.0, 1.0, 0.0), hz, hy);
		AddFace(mesh, new Vec3(0.0, hy, 0.0), new Vec3(1.0, 0.0, 0.0), new Vec3(0.0, 0.0, -1.0), hx, hz);
		AddFace(mesh, new Vec3(0.0, -hy, 0.0), new Vec3(1.0, 0.0, 0.0), new Vec3(0.0, 0.0, 1.0), hx, hz);
		AddFace(mesh, new Vec3(0.0, 0.0, hz), new Vec3(1.0, 0.0, 0.0), new Vec3(0.0, 1.0, 0.0), hx, hy);
		// Here u = (-1,0,0) and v = (0,1,0) give u x v = (0,0,-1), the outward normal of the -z
		// face.
		AddFace(mesh, new Vec3(0.0, 0.0, -hz), new Vec3(-1.0, 0.0, 0.0), new Vec3(0.0, 1.0, 0.0), hx, hy);
		return mesh.Build();
	}

	// Closed cylinder about the z-axis, centred on the origin; caps fan
	// to a centre vertex.

	public static GrainMesh Cylinder(double radius, double length, int segments = 48)
	{
		// Fewer segments than three could not close a ring; the minimum yields a triangular prism.
		if (segments < 3)
		{
			segments = 3;
		}

		double halfLength = length * 0.5;
		GrainMeshBuilder mesh = new GrainMeshBuilder(segments * 6 + 2);

		int[] front = new int[segments + 1];
		int[] back = new int[segments + 1];
		// The loop runs to segments inclusive, so index segments repeats the angle-zero position;
		// the quad loop can then read i + 1 without wrapping.
		for (int i = 0; i <= segments; i++)
		{
			double theta = 2.0 * Math.PI * i / segments;
			double cos = Math.Cos(theta);
			double sin = Math.Sin(theta);
			Vec3 normal = new Vec3(cos, sin, 0.0);
			front[i] = mesh.AddVertex(new Vec3(radius * cos, radius * sin, -halfLength), normal);
			back[i] = mesh.AddVertex(new Vec3(radius * cos, radius * sin, halfLength), normal);
		}

		for (int i = 0; i < segments; i++)
		{
			mesh.AddQuad(front[i], front[i + 1], back[i + 1], back[i]);
		}

		int frontCentre = mesh.AddVertex(new Vec3(0.0, 0.0, halfLength), new Vec3(0.0, 0.0, 1.0));
		int backCentre = mesh.AddVertex(new Vec3(0.0, 0.0, -halfLength), new Vec3(0.0, 0.0, -1.0));
		// The cap rims repeat the side positions but take axial normals, so the side's radial
		// normals never blend into the caps.
		int[] frontRing = new int[segments + 1];
		int[] backRing = new int[segments + 1];
		for (int i = 0; i <= segments; i++)
		{
			double theta = 2.0 * Math.PI * i / segments;
			double cos = Math.Cos(theta);
			double sin = Math.Sin(theta);
			frontRing[i] = mesh.AddVertex(new Vec3(radius * cos, radius * sin, halfLength), new Vec3(0.0, 0.0, 1.0));
			backRing[i] = mesh.AddVertex(new Vec3(radius * cos, radius * sin, -halfLength), new Vec3(0.0, 0.0, -1.0));
		}

		for (int i = 0; i < segments; i++)
		{
			mesh.AddTriangle(frontCentre, frontRing[i], frontRing[i + 1]);
			// The back cap lists ring[i + 1] before ring[i], reversing the front's winding so that
			// its triangles face -z.
			mesh.AddTriangle(backCentre, backRing[i + 1], backRing[i]);
		}

		return mesh.Build();
	}

	// One axis-aligned face. Put u x v along the face normal; the quad's
	// corner order (-,-),(+,-),(+,+),(-,+) keeps its winding outward for
	// all six box faces.

	static void AddFace(GrainMeshBuilder mesh, Vec3 centre, Vec3 u, Vec3 v, double halfU, double halfV)
	{
		Vec3 normal = Vec3.Cross(u, v).Normalized();
		Vec3 tu = u * halfU;
		Vec3 tv = v * halfV;
		int a = mesh.AddVertex(centre - tu - tv, normal);
		int b = mesh.AddVertex(centre + tu - tv, normal);
		int c = mesh.AddVertex(centre + tu + tv, normal);
		int d = mesh.AddVertex(centre - tu + tv, normal);
		mesh.AddQuad(a, b, c, d);
	}
}
