using System;
using System.Collections.Generic;

namespace PelteTix.Core.Render3D
{
    /// <summary>The tally from <see cref="MeshIntegrity.Check"/>.</summary>
    public struct MeshIntegrityReport
    {
        public int TriangleCount;
        public int DegenerateTriangles;
        public int BoundaryEdges;
        public int NonManifoldEdges;

        /// <summary>No boundary edges and no directed edge used more than once.</summary>
        public bool IsWatertight { get { return BoundaryEdges == 0 && NonManifoldEdges == 0; } }

        public override string ToString()
        {
            return TriangleCount.ToString() + " triangles, " + DegenerateTriangles.ToString() +
                   " degenerate, " + BoundaryEdges.ToString() + " boundary edges, " +
                   NonManifoldEdges.ToString() + " non-manifold edges";
        }
    }

    /// <summary>
    /// Watertightness check.  Vertices are welded by position within a tolerance; triangles map
    /// to welded-vertex triples; edges are counted as directed pairs of welded vertices.  An edge
    /// whose reverse never occurs is a boundary edge; each extra use of the same directed edge
    /// counts as non-manifold.
    /// </summary>
    public static class MeshIntegrity
    {
        /// <param name="mesh">The mesh; an instanced one is assembled and checked as one body.</param>
        /// <param name="weldTolerance">Vertices closer than this are treated as one.</param>
        public static MeshIntegrityReport Check(GrainMesh mesh, double weldTolerance = 1e-6)
        {
            // Assembling first bakes the mirrored copies' winding, so their edges pair up
            // correctly across copies.
            if (mesh != null && mesh.Instances != null && mesh.Instances.Length > 1)
                mesh = mesh.Assemble();
            if (mesh == null) throw new ArgumentNullException("mesh");
            MeshIntegrityReport report = new MeshIntegrityReport();
            report.TriangleCount = mesh.TriangleCount;

            int[] weldedId = WeldByPosition(mesh, weldTolerance);

            // Count occurrences per directed (weldedA, weldedB) pair.
            var map = new Dictionary<DirectedEdge, int>(mesh.Indices.Length);

            for (int t = 0; t < mesh.Indices.Length; t += 3)
            {
                int a = weldedId[mesh.Indices[t]];
                int b = weldedId[mesh.Indices[t + 1]];
                int c = weldedId[mesh.Indices[t + 2]];
                // Triangles that collapse once vertices are welded are counted but add no edges.
                if (a == b || b == c || c == a) { report.DegenerateTriangles++; continue; }   // vertex-collapsed

                Bump(map, a, b);
                Bump(map, b, c);
                Bump(map, c, a);
            }

            foreach (var entry in map)
            {
                // Each use of a directed edge beyond the first counts once; a correctly wound pair
                // of neighbours uses each direction only once.
                if (entry.Value > 1) report.NonManifoldEdges += entry.Value - 1;
                int otherDir;
                // Boundary if no opposite-direction partner exists.
                if (!map.TryGetValue(entry.Key.Reversed, out otherDir)) report.BoundaryEdges++;
            }

            return report;
        }

        private static void Bump(Dictionary<DirectedEdge, int> map, int from, int to)
        {
            var key = new DirectedEdge(from, to);
            int c; map.TryGetValue(key, out c);
            map[key] = c + 1;
        }

        // Weld by spatial hashing: a vertex merges with the first representative, in the 27 voxel
        // cells around it, that is within tolerance.
        private static int[] WeldByPosition(GrainMesh mesh, double tolerance)
        {
            int n = mesh.VertexCount;
            int[] eq = new int[n];

            // A non-positive tolerance keeps a usable cell size; only points in exactly the same
            // place then weld.
            double voxel = tolerance > 0.0 ? tolerance : 1e-6;
            // Cells are one tolerance wide, so any point within tolerance lies in the 3×3×3 block
            // around the cell.
            double tolSq = tolerance * tolerance;

            var cells = new Dictionary<VoxelCell, List<int>>(n);

            for (int i = 0; i < n; i++)
            {
                double x = mesh.Positions[i * 3];
                double y = mesh.Positions[i * 3 + 1];
                double z = mesh.Positions[i * 3 + 2];
                long cx = (long)Math.Floor(x / voxel);
                long cy = (long)Math.Floor(y / voxel);
                long cz = (long)Math.Floor(z / voxel);

                int rep = -1;

                for (long dx = -1; dx <= 1 && rep < 0; dx++)
                {
                    for (long dy = -1; dy <= 1 && rep < 0; dy++)
                    {
                        for (long dz = -1; dz <= 1 && rep < 0; dz++)
                        {
                            List<int> bucket;

                            if (!cells.TryGetValue(new VoxelCell(cx + dx, cy + dy, cz + dz), out bucket)) continue;

                            for (int j = 0; j < bucket.Count; j++)
                            {
                                int ref2 = bucket[j];
                                double px = mesh.Positions[ref2 * 3] - x;
                                double py = mesh.Positions[ref2 * 3 + 1] - y;
                                double pz = mesh.Positions[ref2 * 3 + 2] - z;
                                if (px * px + py * py + pz * pz <= tolSq) { rep = ref2; break; }
                            }
                        }
                    }
                }

                // Only representatives are put into buckets, so each vertex maps straight to a
                // representative and no chains form.
                if (rep >= 0) eq[i] = eq[rep];
                else { eq[i] = i; VoxelCell key = new VoxelCell(cx, cy, cz); List<int> bucket; if (!cells.TryGetValue(key, out bucket)) { bucket = new List<int>(4); cells[key] = bucket; } bucket.Add(i); }
            }

            return eq;
        }

        private struct DirectedEdge : IEquatable<DirectedEdge>
        {
            private readonly int A;
            private readonly int B;
            public DirectedEdge(int a, int b) { A = a; B = b; }
            public DirectedEdge Reversed { get { return new DirectedEdge(B, A); } }
            public bool Equals(DirectedEdge other) { return A == other.A && B == other.B; }
            public override bool Equals(object obj) { return obj is DirectedEdge && Equals((DirectedEdge)obj); }
            /// <summary>
            /// unchecked lets the multiply wrap in a checked build; equal pairs still get equal
            /// hashes.
            /// </summary>
            public override int GetHashCode() { return unchecked(A * 486187739 + B); }
        }

        private struct VoxelCell : IEquatable<VoxelCell>
        {
            private readonly long X, Y, Z;
            public VoxelCell(long x, long y, long z) { X = x; Y = y; Z = z; }
            public bool Equals(VoxelCell other) { return X == other.X && Y == other.Y && Z == other.Z; }
            public override bool Equals(object obj) { return obj is VoxelCell && Equals((VoxelCell)obj); }
            public override int GetHashCode()
            {
                // Folds each 64-bit cell coordinate into 32 bits before mixing, so large or
                // negative cells still hash.
                unchecked { return ((int)(X ^ (X >> 32)) * 486187739 + (int)(Y ^ (Y >> 32))) * 486187739 + (int)(Z ^ (Z >> 32)); }
            }
        }
    }
}
