/*
 * Revolves a closed meridional outline of (Z, R) points around the z axis into a triangle mesh. It
 * picks a facet count, widens every radius by one shared area-correction factor, and computes a
 * flat 2D normal for each outline segment, marking segments that have no surface. Joints between
 * two usable segments whose normals lie within the crease angle get an averaged normal. Each
 * segment is then swept once around the circumference, giving quads between two rings or single
 * triangles where one end sits on the axis.
 */
using System;

namespace PelteTix.Core.Render3D
{
    /// <summary>
    /// Builds triangle meshes for axisymmetric grains by revolving their meridional
    /// profile, with a deliberately faceted circumference.
    ///
    /// Normals are shared only where the outline turns by less than
    /// CreaseAngleDegrees; everywhere else each face is flat.
    ///
    /// Area correction. A polygon inscribed in a circle encloses less area than the
    /// circle, so every ring is scaled by sqrt(facet / sin(facet)); the n-gon then
    /// encloses the profile's circular area while keeping exactly n facets.
    /// </summary>
    public static class RevolvedGrainMesher
    {
        /// <summary>Outline turns sharper than this angle, in degrees, get a hard crease.</summary>
        public const double CreaseAngleDegrees = 30.0;

        public static GrainMesh Build(Grain grain)
        {
            if (grain == null)
            {
                throw new ArgumentNullException(nameof(grain));
            }

            // Converts the grain to its outline and delegates to the outline overload.
            return Build(MeridionalOutline.ForGrain(grain));
        }

        public static GrainMesh Build(MeridionalOutline outline)
        {
            if (outline == null)
            {
                throw new ArgumentNullException(nameof(outline));
            }

            int n = outline.Z.Length;
            // With fewer than three outline points there is no closed profile to revolve, so an
            // empty mesh with zero-length arrays is returned.
            if (n < 3)
            {
                return new GrainMesh(new float[0], new float[0], new int[0]);
            }

            int segments = ShapeGeometry.SegmentsFor(outline.Radius, 2.0 * Math.PI);
            // The floor of three keeps sin(facet) positive in the chord factor; two segments would
            // give facet = π, sin = 0 and a division by zero.
            if (segments < 3)
            {
                segments = 3;
            }

            // Scales are fixed for the whole mesh, so every ring shares them and
            // nothing cracks at a section boundary.
            double facet = 2.0 * Math.PI / segments;
            // Worked example: with 3 segments, facet ≈ 2.094, sin ≈ 0.866 and the factor ≈ 1.555;
            // with 32 segments it is only about 1.003.
            double chord = Math.Sqrt(facet / Math.Sin(facet));
            double[] scale = new double[n];
            for (int i = 0; i < n; i++)
            {
                scale[i] = outline.R[i] * chord;
            }

            // One cos/sin table serves every ring, so matching angles land on identical positions
            // across sections.
            double[] cosA = new double[segments];
            double[] sinA = new double[segments];
            for (int j = 0; j < segments; j++)
            {
                double angle = 2.0 * Math.PI * j / segments;
                cosA[j] = Math.Cos(angle);
                sinA[j] = Math.Sin(angle);
            }

            // Segment normals, plus which segments are degenerate.
            double[] nr = new double[n];
            double[] nz = new double[n];
            bool[] skip = new bool[n];
            for (int i = 0; i < n; i++)
            {
                // The outline is treated as closed: the last point connects back to the first.
                int next = i + 1 == n ? 0 : i + 1;

                double dz = outline.Z[next] - outline.Z[i];
                double dr = scale[next] - scale[i];

                // A segment lying wholly on the axis (both radii ≤ 0) sweeps no surface and is
                // skipped; a zero-length segment is skipped too, which also avoids dividing by
                // zero below.
                skip[i] = scale[i] <= 0.0 && scale[next] <= 0.0;

                double length = Math.Sqrt(dz * dz + dr * dr);
                if (length <= 0.0)
                {
                    skip[i] = true;
                    continue;
                }

                // The normal is the segment direction turned a quarter turn: a segment with dz =
                // -1, dr = 0 gives (nr, nz) = (1, 0).
                nz[i] = dr / length;
                nr[i] = -dz / length;
            }

            // cos 30° ≈ 0.866; a joint is smoothed only when the dot product of its two segment
            // normals is at least this value.
            double crease = Math.Cos(CreaseAngleDegrees * Math.PI / 180.0);
            double[] joinNr = new double[n];
            double[] joinNz = new double[n];
            bool[] smooth = new bool[n];
            for (int i = 0; i < n; i++)
            {
                int previous = i == 0 ? n - 1 : i - 1;

                // Joints that touch a skipped segment always keep flat normals.
                if (skip[previous] || skip[i])
                {
                    continue;
                }

                if (nr[previous] * nr[i] + nz[previous] * nz[i] < crease)
                {
                    continue;
                }

                // The joint normal is the normalised sum of the two unit normals; the length check
                // only guards the division.
                double s = nr[previous] + nr[i];
                double t = nz[previous] + nz[i];
                double length = Math.Sqrt(s * s + t * t);
                if (length <= 0.0)
                {
                    continue;
                }

                smooth[i] = true;
                joinNr[i] = s / length;
                joinNz[i] = t / length;
            }

            double halfLength = outline.Length * 0.5;
            // The capacity hint allows four vertices per facet of every segment, the most a quad
            // needs.
            GrainMeshBuilder mesh = new GrainMeshBuilder(segments * n * 4);

            for (int i = 0; i < n; i++)
            {
                if (skip[i])
                {
                    continue;
                }

                int next = i + 1 == n ? 0 : i + 1;

                double r1 = scale[i];
                double r2 = scale[next];
                double z1 = outline.Z[i] - halfLength;
                double z2 = outline.Z[next] - halfLength;

                // A smooth end takes its joint normal; a creased end takes this segment's own
                // normal. A creased point therefore gets separate vertices on each side, each with
                // its own face normal.
                double n1r = smooth[i] ? joinNr[i] : nr[i];
                double n1z = smooth[i] ? joinNz[i] : nz[i];
                double n2r = smooth[next] ? joinNr[next] : nr[i];
                double n2z = smooth[next] ? joinNz[next] : nz[i];

                for (int j = 0; j < segments; j++)
                {
                    int jn = j + 1 == segments ? 0 : j + 1;

                    // Direction through the middle of this facet, used for apex normals.
                    double bx = cosA[j] + cosA[jn];
                    double by = sinA[j] + sinA[jn];
                    double bl = Math.Sqrt(bx * bx + by * by);
                    if (bl > 0.0)
                    {
                        bx /= bl;
                        by /= bl;
                    }

                    // When the start point is on the axis, the facet collapses to a single
                    // triangle. The apex normal takes its radial part along the middle of the
                    // facet, because an axis point has no single angle of its own.
                    if (r1 <= 0.0)
                    {
                        int apex = mesh.AddVertex(new Vec3(0.0, 0.0, z1), new Vec3(n1r * bx, n1r * by, n1z));
                        int a = Ring(mesh, r2, z2, cosA[j], sinA[j], n2r, n2z);
                        int b = Ring(mesh, r2, z2, cosA[jn], sinA[jn], n2r, n2z);
                        mesh.AddTriangle(apex, a, b);
                    }
                    else if (r2 <= 0.0)
                    {
                        int a = Ring(mesh, r1, z1, cosA[j], sinA[j], n1r, n1z);
                        int b = Ring(mesh, r1, z1, cosA[jn], sinA[jn], n1r, n1z);
                        int apex = mesh.AddVertex(new Vec3(0.0, 0.0, z2), new Vec3(n2r * bx, n2r * by, n2z));
                        // The winding (a, apex, b) mirrors the start-apex case so both keep the
                        // same face orientation.
                        mesh.AddTriangle(a, apex, b);
                    }
                    else
                    {
                        // Each Ring call adds a new vertex, so neighbouring facets and segments
                        // never share vertices.
                        int a = Ring(mesh, r1, z1, cosA[j], sinA[j], n1r, n1z);
                        int b = Ring(mesh, r2, z2, cosA[j], sinA[j], n2r, n2z);
                        int c = Ring(mesh, r2, z2, cosA[jn], sinA[jn], n2r, n2z);
                        int d = Ring(mesh, r1, z1, cosA[jn], sinA[jn], n1r, n1z);
                        mesh.AddQuad(a, b, c, d);
                    }
                }
            }

            return mesh.Build();
        }

        /// <summary>
        /// Places a vertex on a circle of radius r at height z and turns the 2D meridional normal
        /// by the same angle.
        /// </summary>
        private static int Ring(GrainMeshBuilder mesh, double r, double z, double c, double s, double nr, double nz)
        {
            return mesh.AddVertex(new Vec3(r * c, r * s, z), new Vec3(nr * c, nr * s, nz));
        }
    }
}
