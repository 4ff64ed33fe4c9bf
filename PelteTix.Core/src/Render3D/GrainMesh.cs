/*
 * Holds a triangle mesh as flat float and int arrays, optionally with per-copy transforms, and
 * derives whole-body figures from it. Vertex i occupies floats 3i to 3i+2 of both Positions and
 * Normals, and each index triple names one triangle. When Instances is set, Bounds and
 * EnclosedVolume apply every transform as they go, while Assemble writes the copies out into a
 * single uninstanced mesh, flipping the winding of mirrored copies so the outward orientation
 * survives.
 */
using System;

namespace PelteTix.Core.Render3D
{
    /// <summary>
    /// Minimal indexed triangle mesh in packed arrays.  Positions and normals are per-vertex;
    /// triangle corners are counter-clockwise seen from outside.
    ///
    /// Instanced meshes are baked into one mesh with <see cref="Assemble"/>.
    /// </summary>
    public sealed class GrainMesh
    {
        /// <summary>
        /// Vertex i shares its slot with Normals, so both arrays must keep the same length, which
        /// the constructor checks.
        /// </summary>
        public readonly float[] Positions;   // x,y,z triples
        public readonly float[] Normals;     // x,y,z triples
        public readonly int[] Indices;       // three per triangle; corners CCW from outside

        /// <summary>
        /// Optional per-triangle flag, in the order of <see cref="Indices"/>; null when not
        /// set.  <see cref="Assemble"/> repeats it per instance.
        /// </summary>
        public bool[] TriangleBurning;

        /// <summary>
        /// Optional instancing: one transform per copy of the mesh.  Null for an ordinary
        /// single-part grain.
        /// </summary>
        public Mat4[] Instances;

        /// <summary>
        /// The arrays are kept by reference, not copied; only their lengths are checked, so an
        /// index outside the vertex range is not caught here.
        /// </summary>
        public GrainMesh(float[] positions, float[] normals, int[] indices)
        {
            if (positions == null) throw new ArgumentNullException("positions");
            if (normals == null) throw new ArgumentNullException("normals");
            if (indices == null) throw new ArgumentNullException("indices");
            if (positions.Length % 3 != 0) throw new ArgumentException("positions must be a multiple of 3", "positions");
            if (normals.Length != positions.Length) throw new ArgumentException("one normal per position", "normals");
            if (indices.Length % 3 != 0) throw new ArgumentException("indices must be a multiple of 3", "indices");
            Positions = positions;
            Normals = normals;
            Indices = indices;
        }

        /// <summary>Number of copies: 1 for ordinary grains.</summary>
        public int InstanceCount
        {
            get { return Instances == null ? 1 : Instances.Length; }
        }

        public Mat4 Instance(int i)
        {
            // Without instances the mesh is its own single copy, so only index 0 is valid and it
            // maps to the identity.
            if (Instances == null)
            {
                if (i != 0) throw new ArgumentOutOfRangeException("i");
                return Mat4.Identity();
            }
            return Instances[i];
        }

        /// <summary>
        /// All copies baked into one mesh.  Copies whose transform mirrors get their triangle
        /// winding flipped.
        /// </summary>
        public GrainMesh Assemble()
        {
            // A mesh with no instances is returned as-is.
            if (Instances == null) return this;
            // Copy c takes vertices c*n onward and index slots c*t*3 onward; e.g. with n = 8
            // vertices and t = 12 triangles, copy 2 starts at vertex 16 and index slot 72, and its
            // indices are shifted by 16.
            int n = VertexCount, t = TriangleCount, count = Instances.Length;
            float[] p = new float[n * 3 * count], nrm = new float[n * 3 * count];
            int[] idx = new int[t * 3 * count];
            bool[] fins = TriangleBurning == null ? null : new bool[t * count];
            for (int c = 0; c < count; c++)
            {
                Mat4 m = Instances[c];
                // A negative determinant of the upper 3x3 part means the transform reverses
                // orientation, which would turn outward-facing triangles inward.
                bool mirror = m.UpperDeterminant() < 0.0;
                int v0 = c * n, i0 = c * t * 3;
                for (int i = 0; i < n; i++)
                {
                    Vec4 q = m.TransformPoint(Vertex(i));
                    Vec3 d = m.TransformDirection(Normal(i));
                    int k = (v0 + i) * 3;
                    p[k] = (float)q.X; p[k + 1] = (float)q.Y; p[k + 2] = (float)q.Z;
                    nrm[k] = (float)d.X; nrm[k + 1] = (float)d.Y; nrm[k + 2] = (float)d.Z;
                }
                for (int i = 0; i < t; i++)
                {
                    int a = Indices[i * 3], b = Indices[i * 3 + 1], c3 = Indices[i * 3 + 2];
                    // Swapping the second and third corners turns a mirrored copy's triangles back
                    // to counter-clockwise seen from outside.
                    if (mirror) { int tmp = b; b = c3; c3 = tmp; }
                    idx[i0 + i * 3] = v0 + a;
                    idx[i0 + i * 3 + 1] = v0 + b;
                    idx[i0 + i * 3 + 2] = v0 + c3;
                    if (fins != null) fins[c * t + i] = TriangleBurning[i];
                }
            }
            // The result has no Instances, so calling Assemble on it again returns it unchanged.
            return new GrainMesh(p, nrm, idx) { TriangleBurning = fins };
        }

        public int VertexCount { get { return Positions.Length / 3; } }
        public int TriangleCount { get { return Indices.Length / 3; } }
        public int DrawnTriangleCount { get { return TriangleCount * InstanceCount; } }

        public Vec3 Vertex(int i)
        {
            int b = i * 3;
            return new Vec3(Positions[b], Positions[b + 1], Positions[b + 2]);
        }

        public Vec3 Normal(int i)
        {
            int b = i * 3;
            return new Vec3(Normals[b], Normals[b + 1], Normals[b + 2]);
        }

        public void Bounds(out Vec3 min, out Vec3 max)
        {
            // An empty mesh reports a zero box rather than the extreme starting values used below.
            if (VertexCount == 0)
            {
                min = new Vec3(0.0, 0.0, 0.0);
                max = new Vec3(0.0, 0.0, 0.0);
                return;
            }
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            for (int j = 0; j < InstanceCount; j++)
            {
                Mat4 inst = Instance(j);
                // Without instances Instance(0) is the identity, so positions are used as stored
                // and the multiply is skipped.
                bool identity = Instances == null;
                for (int i = 0; i < Positions.Length; i += 3)
                {
                    double x = Positions[i], y = Positions[i + 1], z = Positions[i + 2];
                    if (!identity) { Vec4 t = inst.TransformPoint(new Vec3(x, y, z)); x = t.X; y = t.Y; z = t.Z; }
                    if (x < minX) minX = x;
                    if (y < minY) minY = y;
                    if (z < minZ) minZ = z;
                    if (x > maxX) maxX = x;
                    if (y > maxY) maxY = y;
                    if (z > maxZ) maxZ = z;
                }
            }
            min = new Vec3(minX, minY, minZ);
            max = new Vec3(maxX, maxY, maxZ);
        }

        /// <summary>
        /// Divergence-theorem enclosed volume, valid for an outward-wound closed surface.  Each
        /// instance contributes its transformed copy; a mirroring copy's sign is undone here.
        /// </summary>
        public double EnclosedVolume()
        {
            // Each triangle adds a·(b×c), six times the signed volume of the tetrahedron it spans
            // with the origin; e.g. the triangle (1,0,0),(0,1,0),(0,0,1) adds 1, a volume of 1/6.
            // On a closed outward-wound surface the parts outside the body cancel, so where the
            // origin lies does not matter.
            if (Instances == null) return FluxOf(Mat4.Identity(), false) / 6.0;
            double sum = 0.0;
            for (int c = 0; c < Instances.Length; c++)
                sum += FluxOf(Instances[c], Instances[c].UpperDeterminant() < 0.0);
            return sum / 6.0;
        }

        private double FluxOf(Mat4 m, bool mirrored)
        {
            bool identity = Instances == null;
            double det = 0.0;
            for (int i = 0; i < Indices.Length; i += 3)
            {
                int ia = Indices[i] * 3, ib = Indices[i + 1] * 3, ic = Indices[i + 2] * 3;
                double ax = Positions[ia], ay = Positions[ia + 1], az = Positions[ia + 2];
                double bx = Positions[ib], by = Positions[ib + 1], bz = Positions[ib + 2];
                double cx = Positions[ic], cy = Positions[ic + 1], cz = Positions[ic + 2];
                if (!identity)
                {
                    Vec4 ta = m.TransformPoint(new Vec3(ax, ay, az));
                    Vec4 tb = m.TransformPoint(new Vec3(bx, by, bz));
                    Vec4 tc = m.TransformPoint(new Vec3(cx, cy, cz));
                    ax = ta.X; ay = ta.Y; az = ta.Z;
                    bx = tb.X; by = tb.Y; bz = tb.Z;
                    cx = tc.X; cy = tc.Y; cz = tc.Z;
                }
                // Scalar triple product of the three corners, written out in components.
                det += ax * (by * cz - bz * cy) + ay * (bz * cx - bx * cz) + az * (bx * cy - by * cx);
            }
            return mirrored ? -det : det;
        }
    }
}
