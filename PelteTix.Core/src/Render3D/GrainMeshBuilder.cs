/*
 * Collects vertices and triangles in growing lists and freezes them into a GrainMesh. Each
 * AddVertex appends one position and one normal together, so the two lists stay equal in length
 * and the index it returns is the vertex's slot; triangles then refer to those indices.
 * Coordinates narrow from double to float as they are stored.
 */
using System.Collections.Generic;

namespace PelteTix.Core.Render3D
{
    /// <summary>
    /// Accumulates positions and normals per vertex (no shared vertices: every vertex
    /// carries the normal it was added with) and freezes into a <see cref="GrainMesh"/>.
    /// </summary>
    public sealed class GrainMeshBuilder
    {
        private readonly List<float> _positions;
        private readonly List<float> _normals;
        private readonly List<int> _indices;

        public GrainMeshBuilder() : this(0) { }

        /// <param name="expectedVertices">Anticipated vertex count (3 floats apiece);
        /// more can be added later.</param>
        public GrainMeshBuilder(int expectedVertices)
        {
            // Capacity counts floats, three per vertex, falling back to 4 when no positive
            // estimate is given; the index list takes the same figure.
            int expectedFloats = expectedVertices > 0 ? expectedVertices * 3 : 4;
            _positions = new List<float>(expectedFloats);
            _normals = new List<float>(expectedFloats);
            _indices = new List<int>(expectedFloats);
        }

        public int VertexCount { get { return _positions.Count / 3; } }
        public int TriangleCount { get { return _indices.Count / 3; } }

        public int AddVertex(Vec3 position, Vec3 normal)
        {
            int index = _positions.Count / 3;
            _positions.Add((float)position.X);
            _positions.Add((float)position.Y);
            _positions.Add((float)position.Z);
            _normals.Add((float)normal.X);
            _normals.Add((float)normal.Y);
            _normals.Add((float)normal.Z);
            return index;
        }

        /// <summary>
        /// Indices are not range-checked here or by GrainMesh; give corners counter-clockwise seen
        /// from outside to match GrainMesh's winding.
        /// </summary>
        public void AddTriangle(int i0, int i1, int i2)
        {
            _indices.Add(i0);
            _indices.Add(i1);
            _indices.Add(i2);
        }

        public Vec3 Position(int index)
        {
            int b = index * 3;
            return new Vec3(_positions[b], _positions[b + 1], _positions[b + 2]);
        }

        public Vec3 Normal(int index)
        {
            int b = index * 3;
            return new Vec3(_normals[b], _normals[b + 1], _normals[b + 2]);
        }

        /// <summary>
        /// Splits along the i0–i2 diagonal with both halves keeping the quad's corner order, so a
        /// counter-clockwise quad gives two counter-clockwise triangles.
        /// </summary>
        public void AddQuad(int i0, int i1, int i2, int i3)
        {
            AddTriangle(i0, i1, i2);
            AddTriangle(i0, i2, i3);
        }

        public GrainMesh Build()
        {
            // ToArray copies the lists, so the builder can keep growing without changing a mesh
            // already built.
            return new GrainMesh(_positions.ToArray(), _normals.ToArray(), _indices.ToArray());
        }
    }
}
