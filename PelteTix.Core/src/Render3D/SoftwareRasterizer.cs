using System;
using System.Threading.Tasks;
using PelteTix.Core.Geometry;

namespace PelteTix.Core.Render3D;

/// <summary>
/// A CPU z-buffered triangle rasteriser writing into an ARGB pixel buffer.
///
/// Scope, stated once: this is **preview quality**. It exists so a block can be seen as it
/// burns, on a machine with no graphics hardware.
///
/// What it does: transforms, optionally cuts the model with a section plane, clips to the near
/// plane (so a vertex behind the eye cannot smear a triangle across the screen), projects, culls
/// back faces when the material asks for it, and fills the rest by the standard barycentric test
/// under a depth buffer. Shading is Lambert with a clamped ambient term; back faces and burning
/// faces take their own colours from the material.
///
/// The fill may be split into bands of rows handed to worker threads; each band owns its rows,
/// so the result is the same as a serial pass.
/// </summary>
public sealed class SoftwareRasterizer
{
    public int Width { get; private set; }
    public int Height { get; private set; }
    public int[] Pixels { get; private set; } = Array.Empty<int>();
    public float[] Depth { get; private set; } = Array.Empty<float>();

    // A cutting plane, in the frame the meshes are drawn in, for slicing a model away and
    // revealing what lies behind it.
    bool _sectionOn;
    /// <summary>
    /// The normal is stored normalised, so the value is a true signed distance in the drawing
    /// frame.
    /// </summary>
    Vec4 _sectionPlane; // ax + by + cz + d >= 0 is the material kept

    /// <summary>Whether a model is being cut away for the current drawing.</summary>
    public bool SectionEnabled => _sectionOn;

    /// <summary>
    /// Cut the model with a plane and draw the part on one side of it, leaving the rest out. The
    /// normal is in the same frame the meshes are drawn in, and points toward the part kept. A
    /// zero or invalid normal switches the cut off.
    /// </summary>
    public void SetSectionPlane(Vec3 normal, Vec3 through)
    {
        // The negated test also switches the cut off for a NaN length.
        if (!(normal.Length > 0)) { _sectionOn = false; return; }
        Vec3 n = normal.Normalized();
        // d = -n·through, so the plane's value is zero at that point and positive on the side the
        // normal points to.
        _sectionPlane = new Vec4(n.X, n.Y, n.Z, -(n.X * through.X + n.Y * through.Y + n.Z * through.Z));
        _sectionOn = true;
    }

    /// <summary>
    /// Cut with a plane that passes through a spin axis, by its azimuth — the easy way to make
    /// the cut on an axially-symmetric shell, since the plane then crosses the axis once and the
    /// section is a clean half. The plane's normal is horizontal: (cos, sin, 0).
    /// </summary>
    public void SetAxialSectionPlane(Vec3 axisPoint, double azimuthDegrees)
    {
        // An azimuth of 0 gives the normal (1, 0, 0). An azimuth of 90 gives (0, 1, 0).
        double t = azimuthDegrees * Math.PI / 180.0;
        SetSectionPlane(new Vec3(Math.Cos(t), Math.Sin(t), 0), axisPoint);
    }

    /// <summary>Remove the cutting plane.</summary>
    public void ClearSectionPlane() => _sectionOn = false;

    /// <summary>
    /// Paint the cut closed. Where a plane slices a closed mesh the surface is removed along the
    /// line, leaving the interior visible; the cap fills the section with the material's cut-face
    /// colour, shaded by the plane's own normal. The cap is left out when a cut edge was lost or
    /// lies in front of the near plane.
    ///
    /// When off, the model is drawn open along the cut.
    /// </summary>
    public bool SectionCap = true;
    private Vec4[] _capSeg = Array.Empty<Vec4>();        // clip-space ends of the cut edges
    private double[] _capSX = Array.Empty<double>();     // screen-space points for the fill
    private double[] _capSY = Array.Empty<double>();
    private double[] _capSZ = Array.Empty<double>();
    private double[] _capXs = Array.Empty<double>();     // crossings on one scanline
    /// <summary>
    /// Multi-threaded triangle fill and seam search, with bands of scanlines handed to worker
    /// threads. Each band owns its own rows, so the result matches the serial pass.
    /// </summary>
    public bool UseParallelFill = true;
    // transformed, clipped so every vertex has w > 0
    private Vec4[] _clip = Array.Empty<Vec4>();
    private Vec3[] _eyeNormal = Array.Empty<Vec3>();
    private double[] _sectionD = Array.Empty<double>();   // signed distance, kept if >= 0

    // screen-space triangles
    private double[] _sx = Array.Empty<double>();
    private double[] _sy = Array.Empty<double>();
    private double[] _sz = Array.Empty<double>();
    private double[] _sw = Array.Empty<double>();
    private Vec3[] _sn = Array.Empty<Vec3>();
    private int[] _triA = Array.Empty<int>(), _triB = Array.Empty<int>(), _triC = Array.Empty<int>();
    private bool[] _triBack = Array.Empty<bool>();
    private bool[] _triBurn = Array.Empty<bool>();
    private int[] _triMinX = Array.Empty<int>(), _triMinY = Array.Empty<int>();
    private int[] _triMaxX = Array.Empty<int>(), _triMaxY = Array.Empty<int>();
    private int _svBase, _svCount, _triCount;
    private int _capSegCount;                 // cut edges gathered this draw, for the cap
    private bool _capBroken;                  // a cut triangle was lost before its edge was gathered
    private bool[]? _burning;                 // the mesh's per-triangle flag, for this pass
    private int _sourceTriangle;              // the source triangle being clipped, in _triBurn order

    public SoftwareRasterizer(int width, int height) => Resize(width, height);

    public void Resize(int width, int height)
    {
        // A size below 1 is raised to 1, so the buffers are never empty and width / height stays
        // finite.
        if (width < 1) width = 1;
        if (height < 1) height = 1;
        // An unchanged size keeps the buffers and their contents. Any change reallocates them,
        // leaving both buffers zero-filled until Clear.
        if (width == Width && height == Height && Pixels is not null) return;
        Width = width;
        Height = height;
        Pixels = new int[width * height];
        Depth = new float[width * height];
    }

    public void Clear(RenderColor background)
    {
        int colour = background.ToArgb();
        int n = Pixels.Length;
        if (n == 0) return;
        // Doubling block fill: seed one pixel and depth, then copy the filled prefix over its
        // own length each pass, so the pass count is logarithmic rather than one per pixel.
        Pixels[0] = colour;
        // Infinity marks an empty pixel. Unproject skips such pixels, and any finite depth beats
        // it.
        Depth[0] = float.PositiveInfinity;
        int filled = 1;
        while (filled < n)
        {
            int copy = filled;
            // The last pass copies only what remains. With 10 pixels the copy sizes are 1, 2, 4,
            // then 2.
            if (filled + copy > n) copy = n - filled;
            Array.Copy(Pixels, 0, Pixels, filled, copy);
            Array.Copy(Depth, 0, Depth, filled, copy);
            filled += copy;
        }
    }

    /// <summary>
    /// Draw a mesh, each of its instances at its own placement.
    /// </summary>
    public void Draw(GrainMesh mesh, OrbitCamera camera, RenderMaterial material)
    {
        if (mesh is null) throw new ArgumentNullException(nameof(mesh));
        if (camera is null) throw new ArgumentNullException(nameof(camera));
        if (material is null) throw new ArgumentNullException(nameof(material));
        // A mesh with no triangles draws nothing, and the cap is left as it was.
        if (mesh.TriangleCount == 0) return;

        Mat4 view = camera.ViewMatrix();
        Mat4 proj = camera.ProjectionMatrix((double)Width / Height);
        double near = NearPlaneOf(proj);
        bool capOn = _sectionOn && SectionCap;

        BeginDraw();
        // All instances record into one triangle list, and a single fill follows. The cap edges
        // from every instance close together.
        for (int i = 0; i < mesh.InstanceCount; i++)
            DrawInstance(mesh, mesh.Instance(i), view, proj, near, material, capOn);
        FillTriangles(material);
        if (capOn) DrawCap(view, material, near);
    }

    /// <summary>Draw a mesh once, at the given placement in place of its own instances.</summary>
    public void Draw(GrainMesh mesh, Mat4 model, OrbitCamera camera, RenderMaterial material)
    {
        if (mesh is null) throw new ArgumentNullException(nameof(mesh));
        if (camera is null) throw new ArgumentNullException(nameof(camera));
        if (material is null) throw new ArgumentNullException(nameof(material));
        if (mesh.TriangleCount == 0) return;

        Mat4 view = camera.ViewMatrix();
        Mat4 proj = camera.ProjectionMatrix((double)Width / Height);
        double near = NearPlaneOf(proj);
        bool capOn = _sectionOn && SectionCap;

        BeginDraw();
        DrawInstance(mesh, model, view, proj, near, material, capOn);
        FillTriangles(material);
        if (capOn) DrawCap(view, material, near);
    }

    /// <summary>
    /// Draw every instance of a mesh with a per-call model placement applied on the left of each
    /// instance's own, so a re-pose needs no mesh rebuild.
    /// </summary>
    public void DrawPlaced(GrainMesh mesh, Mat4 model, OrbitCamera camera, RenderMaterial material)
    {
        if (mesh is null) throw new ArgumentNullException(nameof(mesh));
        if (camera is null) throw new ArgumentNullException(nameof(camera));
        if (material is null) throw new ArgumentNullException(nameof(material));
        if (mesh.TriangleCount == 0) return;

        Mat4 view = camera.ViewMatrix();
        Mat4 proj = camera.ProjectionMatrix((double)Width / Height);
        double near = NearPlaneOf(proj);
        bool capOn = _sectionOn && SectionCap;

        BeginDraw();
        for (int i = 0; i < mesh.InstanceCount; i++)
            DrawInstance(mesh, Mat4.Multiply(model, mesh.Instance(i)), view, proj, near, material, capOn);
        FillTriangles(material);
        if (capOn) DrawCap(view, material, near);
    }

    /// <summary>
    /// Draw seam lines in screen space over whatever is already rastered: a pair of neighbouring
    /// pixels is marked where the visible surface, rebuilt from the depth buffer, crosses one of
    /// the given z levels between them. The lines are not depth-tested; they lie on the surface
    /// they mark.
    /// </summary>
    public void DrawSeams(OrbitCamera camera, double[] seamZ, RenderColor colour)
    {
        if (camera is null) throw new ArgumentNullException(nameof(camera));
        if (seamZ is null || seamZ.Length == 0) return;
        Mat4 view = camera.ViewMatrix();
        Mat4 proj = camera.ProjectionMatrix((double)Width / Height);
        Vec3 eye = camera.EyePosition();
        Vec3 right = new Vec3(view.M00, view.M01, view.M02);
        Vec3 up = new Vec3(view.M10, view.M11, view.M12);
        Vec3 back = new Vec3(view.M20, view.M21, view.M22);
        // One pixel spans 2 / (M11 * Height) units of view-plane height at unit distance, so
        // multiplying by a distance gives the pixel's footprint there. With M11 = 2 and Height =
        // 500 that is 0.002 per unit; at distance 10 a pixel covers 0.02, and the tolerance below
        // is eight of those, 0.16.
        double footprintPerDistance = 2.0 / (proj.M11 * Height);
        int w = Width, h = Height;
        byte[] mark = new byte[w * h];
        int colour32 = colour.ToArgb();
        Action<int> pass = y =>
        {
            // Visible surface point by unprojection, so only the pixel boundaries toward +x and
            // +y are tested, once each.
            for (int x = 0; x < w; x++)
            {
                int p = y * w + x;
                if (!Unproject(x, y, p, proj, eye, right, up, back, out Vec3 pt, out double dist)) continue;
                // The tolerance scales with distance, so a seam keeps about the same pixel width
                // near and far.
                double tol = 8.0 * footprintPerDistance * dist;
                if (x + 1 < w) TryMark(p, p + 1, pt, tol, seamZ, proj, eye, right, up, back, mark);
                if (y + 1 < h) TryMark(p, p + w, pt, tol, seamZ, proj, eye, right, up, back, mark);
            }
        };
        // Each row writes only 1s into the mark array and never reads it, so rows that touch the
        // same cell across a row boundary agree. Pixels is left alone until every row has
        // finished.
        if (UseParallelFill && h >= 64 && Environment.ProcessorCount > 1)
            Parallel.For(0, h, pass);
        else
            for (int y = 0; y < h; y++) pass(y);
        // Serial, after the joins: the rows' worker threads have finished.
        for (int i = 0; i < mark.Length; i++)
            if (mark[i] != 0) Pixels[i] = colour32;
    }

    private void TryMark(int p, int q, Vec3 a, double tol, double[] seamZ,
        Mat4 proj, Vec3 eye, Vec3 right, Vec3 up, Vec3 back, byte[] mark)
    {
        bool near = false;
        for (int k = 0; k < seamZ.Length && !near; k++)
            if (Math.Abs(a.Z - seamZ[k]) <= tol) near = true;
        if (!near) return;
        // The neighbour's column and row are recovered from its flat index.
        if (!Unproject(q % Width, q / Width, q, proj, eye, right, up, back, out Vec3 b, out _)) return;
        // Two pixels whose world points lie farther apart than the tolerance straddle a silhouette
        // or a depth jump. A seam drawn there would be a false line across a gap.
        if ((b - a).Length > tol) return;     // the pair is not locally one surface
        for (int k = 0; k < seamZ.Length; k++)
            if ((a.Z >= seamZ[k]) != (b.Z >= seamZ[k])) { mark[p] = 1; mark[q] = 1; return; }
    }

    private bool Unproject(int x, int y, int p, Mat4 proj, Vec3 eye, Vec3 right, Vec3 up, Vec3 back,
        out Vec3 world, out double distance)
    {
        world = eye;
        distance = 0;
        float d = Depth[p];
        if (float.IsInfinity(d)) return false;
        // Worked back from the projection: the stored value is z/w = M23 / distance - M22, so
        // adding M22 leaves M23 / distance.
        double clipW = d + proj.M22;          // the stored depth is M23 / distance - M22
        if (clipW == 0) return false;
        // A non-positive or NaN distance means the depth did not come from a point in front of the
        // eye, and the pixel is skipped.
        distance = proj.M23 / clipW;
        if (!(distance > 0)) return false;
        // Pixel centres map to normalised device coordinates in -1..1, with y flipped because
        // screen rows grow downward.
        double cx = (x + 0.5) / Width * 2 - 1;
        double cy = 1 - (y + 0.5) / Height * 2;
        double rx = cx * distance / proj.M00, ry = cy * distance / proj.M11;
        // The view matrix's rows are the camera's right, up and back axes in world space, so
        // stepping along them from the eye rebuilds the world point without inverting the matrix.
        world = eye + right * rx + up * ry - back * distance;
        return true;
    }
    private void BeginDraw()
    {
        _svCount = 0;
        _triCount = 0;
        _capSegCount = 0;
        _capBroken = false;
    }

    /// <summary>
    /// The near-plane distance of the projection, recovered from the matrix rather than asked
    /// of the camera. OpenGL perspective stores m23 = -2nf/(f-n) and m22 = -(f+n)/(f-n), so
    /// (m23 / (m22 - 1)) is exactly n. A matrix that yields no positive distance falls back to a
    /// tiny one.
    /// </summary>
    private static double NearPlaneOf(Mat4 proj)
    {
        // Worked example with n = 0.1 and f = 100: m22 = -100.1/99.9 ≈ -1.002 and m23 = -20/99.9 ≈
        // -0.2002. Then m23 / (m22 - 1) = -0.2002 / -2.002 = 0.1.
        double n = proj.M23 / (proj.M22 - 1.0);
        // The test also rejects NaN, which a degenerate matrix could produce.
        return n > 0 ? n : 1e-6;
    }

    private void DrawInstance(GrainMesh mesh, Mat4 model, Mat4 view, Mat4 proj, double near,
        RenderMaterial material, bool capOn)
    {
        Mat4 modelView = Mat4.Multiply(view, model);
        Mat4 mvp = Mat4.Multiply(proj, modelView);
        // A mirrored placement reverses every face relative to the source, so the apparent
        // handedness — and with it whether a cull reads back or front — is the sign of its
        // determinant. Only the 3x3 part counts: a translation never mirrors.
        double windingSign = modelView.UpperDeterminant() < 0 ? -1.0 : 1.0;
        // The cut plane is in the same frame as the mesh, so it is brought onto this copy and
        // the vertices tested against it in their own frame — no matrix inverse needed.
        Vec4 sectionModel = _sectionOn ? PlaneTimesMatrix(_sectionPlane, model) : new Vec4(0, 0, 0, 0);
        // A cut exposes faces that came from the inside, so culling is what would hide the
        // section — it is left off for a cut view.
        bool cullBackFaces = material.CullBackFaces && !_sectionOn;

        TransformVertices(mesh, mvp, modelView, sectionModel);
        _burning = mesh.TriangleBurning;
        BuildTriangles(mesh, near, windingSign, cullBackFaces, capOn);
    }

    /// <summary>
    /// The plane is treated as a row vector and multiplied on the left of the matrix. This makes
    /// the same product as the plane applied to the transformed point.
    /// </summary>
    private static Vec4 PlaneTimesMatrix(Vec4 p, Mat4 m)
        => new(p.X * m.M00 + p.Y * m.M10 + p.Z * m.M20 + p.W * m.M30,
               p.X * m.M01 + p.Y * m.M11 + p.Z * m.M21 + p.W * m.M31,
               p.X * m.M02 + p.Y * m.M12 + p.Z * m.M22 + p.W * m.M32,
               p.X * m.M03 + p.Y * m.M13 + p.Z * m.M23 + p.W * m.M33);

    // ------------------------------------------------------------------ transform

    private void TransformVertices(GrainMesh mesh, Mat4 mvp, Mat4 modelView, Vec4 sectionModel)
    {
        int n = mesh.VertexCount;
        EnsureVertexCapacity(n, _svCount + n);

        for (int i = 0; i < n; i++)
        {
            int p = i * 3;
            var pos = new Vec3(mesh.Positions[p], mesh.Positions[p + 1], mesh.Positions[p + 2]);
            _clip[i] = mvp.TransformPoint(pos);

            var nrm = new Vec3(mesh.Normals[p], mesh.Normals[p + 1], mesh.Normals[p + 2]);
            // The normal is carried through the model-view matrix as a direction and renormalised.
            // A non-uniform scale would still tilt it.
            _eyeNormal[i] = modelView.TransformDirection(nrm).Normalized();

            if (_sectionOn)
                _sectionD[i] = pos.X * sectionModel.X + pos.Y * sectionModel.Y + pos.Z * sectionModel.Z + sectionModel.W;
        }

        // Every unclipped source vertex is emitted once, at _svBase + its mesh index, so whole
        // triangles share them. Vertices made by clipping are appended after them.
        _svBase = _svCount;
        for (int i = 0; i < n; i++)
            EmitScreenVertex(_clip[i], _eyeNormal[i]);
    }

    private void BuildTriangles(GrainMesh mesh, double near, double windingSign, bool cullBackFaces,
        bool collectCapEdges)
    {
        // This only presizes the triangle arrays. AddTriangle still grows them on demand, since a
        // doubly clipped triangle can fan into more pieces than this allows for.
        EnsureTriangleCapacity(_triCount + mesh.TriangleCount * 2 + 4);
        int[] idx = mesh.Indices;
        // Clipping a triangle by two planes yields at most five vertices. Twelve slots leave room,
        // and both clippers also stop one short of the end.
        var tri = new Vec4[12]; var triN = new Vec3[12]; var triD = new double[12];
        var o = new Vec4[12]; var oN = new Vec3[12]; var oD = new double[12];

        for (int t = 0; t < idx.Length; t += 3)
        {
            int ia = idx[t], ib = idx[t + 1], ic = idx[t + 2];
            // This index ties every screen triangle cut from this source back to the mesh's
            // per-triangle burning flag.
            _sourceTriangle = t / 3;

            double da = 0, db = 0, dc = 0;
            bool clipped = false;
            if (_sectionOn)
            {
                // The half of the model that the plane takes away is gone entirely; a triangle
                // the plane crosses is cut to the part that stays, so the remaining surface's
                // boundary lies exactly in the plane.
                da = _sectionD[ia]; db = _sectionD[ib]; dc = _sectionD[ic];
                if (da < 0 && db < 0 && dc < 0) continue;
                // When only some corners are cut away, the triangle must go through the clippers
                // even if it is wholly beyond the near plane.
                clipped = da < 0 || db < 0 || dc < 0;
            }

            double wa = _clip[ia].W, wb = _clip[ib].W, wc = _clip[ic].W;
            // The near test uses w >= near, the same rule ClipNear applies, so a triangle passed
            // whole here would also survive clipping unchanged.
            if (!clipped && wa >= near && wb >= near && wc >= near)
            {
                AddTriangle(_svBase + ia, _svBase + ib, _svBase + ic, windingSign, cullBackFaces);
                continue;
            }
            if (wa < near && wb < near && wc < near)
            {
                // Entirely in front of the near plane — culled whole. A cut triangle lost here
                // takes its cut edge with it, so the cap is not drawn this time.
                if (clipped) _capBroken = true;
                continue;
            }

            // Sutherland-Hodgman: first against the section plane when the triangle is cut —
            // its edge in the plane collected for the cap — then against the near plane.
            tri[0] = _clip[ia]; triN[0] = _eyeNormal[ia]; triD[0] = da;
            tri[1] = _clip[ib]; triN[1] = _eyeNormal[ib]; triD[1] = db;
            tri[2] = _clip[ic]; triN[2] = _eyeNormal[ic]; triD[2] = dc;
            int m = 3;
            if (clipped)
            {
                m = ClipHalfSpace(tri, triN, triD, m, o, oN, oD);
                // The edge is gathered before the m < 3 check. A sliver that collapses still gives
                // up its in-plane points, and CollectCapEdge rejects a zero-length pair.
                if (collectCapEdges) CollectCapEdge(o, oD, m);
                if (m < 3) continue;
                // Only positions and normals are copied back. The near clip does not read plane
                // distances.
                for (int i = 0; i < m; i++) { tri[i] = o[i]; triN[i] = oN[i]; }
            }
            m = ClipNear(tri, triN, m, near, o, oN);
            if (m < 3) continue;
            // The clipped polygon is convex, so a fan from its first vertex covers it. Five
            // vertices give three triangles.
            int s0 = EmitScreenVertex(o[0], oN[0]);
            int s1 = EmitScreenVertex(o[1], oN[1]);
            for (int i = 2; i < m; i++)
            {
                int s2 = EmitScreenVertex(o[i], oN[i]);
                AddTriangle(s0, s1, s2, windingSign, cullBackFaces);
                s1 = s2;
            }
        }
    }

    /// <summary>
    /// Clip a clip-space polygon to the half-space d >= 0 — the interpolation is linear in clip
    /// space, so a crossing vertex lies exactly on the plane. A boundary vertex (d exactly 0) is
    /// kept, which is what leaves the polygon's edge exactly in the plane.
    /// </summary>
    private static int ClipHalfSpace(Vec4[] poly, Vec3[] polyN, double[] polyD, int count,
        Vec4[] result, Vec3[] resultN, double[] resultD)
    {
        int outCount = 0;
        for (int i = 0; i < count; i++)
        {
            int j = (i + 1) % count;
            double di = polyD[i], dj = polyD[j];
            bool inI = di >= 0, inJ = dj >= 0;
            if (inI)
            {
                result[outCount] = poly[i];
                resultN[outCount] = polyN[i];
                resultD[outCount] = di;
                outCount++;
            }
            if (inI != inJ)
            {
                double denom = di - dj;
                // di and dj have opposite signs here, so tt falls in 0..1. The clamp guards
                // against rounding, and a zero denominator takes the first vertex.
                double tt = denom != 0 ? di / denom : 0;
                if (tt < 0) tt = 0; if (tt > 1) tt = 1;
                Vec4 a = poly[i], b = poly[j];
                result[outCount] = new Vec4(
                    a.X + (b.X - a.X) * tt, a.Y + (b.Y - a.Y) * tt,
                    a.Z + (b.Z - a.Z) * tt, a.W + (b.W - a.W) * tt);
                resultN[outCount] = (polyN[i] + (polyN[j] - polyN[i]) * tt).Normalized();
                // The crossing is stored as exactly 0, not as an interpolated value.
                // CollectCapEdge matches on exact zero, and rounding would lose the point.
                resultD[outCount] = 0;
                outCount++;
            }
            // This stops before the output array could overflow on a polygon with many crossings.
            if (outCount >= result.Length - 1) break;
        }
        return outCount;
    }

    /// <summary>
    /// Remember one cut edge of a clipped polygon, for the cap. Only vertices lying exactly in
    /// the plane count; of those, the pair farthest apart is stored, lower index first, which on
    /// a polygon with a corner cut off is the cut edge itself.
    /// </summary>
    private void CollectCapEdge(Vec4[] poly, double[] polyD, int count)
    {
        int exact = 0, endI = 0, endJ = 0;
        double best = 0;
        for (int i = 0; i < count; i++)
        {
            // Only clipper-made crossings and vertices that already sat exactly on the plane have
            // a distance of exactly zero.
            if (polyD[i] != 0) continue;                 // only vertices exactly in the plane
            for (int j = 0; j < i; j++)
            {
                if (polyD[j] != 0) continue;
                double dx = poly[i].X - poly[j].X, dy = poly[i].Y - poly[j].Y,
                    dz = poly[i].Z - poly[j].Z, dw = poly[i].W - poly[j].W;
                double len = dx * dx + dy * dy + dz * dz + dw * dw;
                // The pair is compared by squared clip-space length, since no square root is
                // needed to find the largest.
                if (len > best) { best = len; endI = j; endJ = i; }
            }
            exact++;
        }
        if (exact < 2 || best <= 0) return;              // nothing cut, or exactly edge-on
        // The buffer holds two ends per edge. It starts at 128 slots and doubles, and it is kept
        // across draws.
        if (_capSegCount * 2 + 2 > _capSeg.Length)
        {
            int newLen = _capSeg.Length < 128 ? 128 : _capSeg.Length;
            while (newLen < _capSegCount * 2 + 2) newLen *= 2;
            Array.Resize(ref _capSeg, newLen);
        }
        _capSeg[_capSegCount * 2] = poly[endI];
        _capSeg[_capSegCount * 2 + 1] = poly[endJ];
        _capSegCount++;
    }

    /// <summary>
    /// Close the section with the material's cut-face colour — the cut plane becomes a face. The
    /// gathered cut edges are projected and filled scanline by scanline with the even-odd rule;
    /// the cap's depth is the plane's, linear across the screen, and it is Lambert-shaded by the
    /// plane's normal facing away from the kept material.
    /// </summary>
    private void DrawCap(Mat4 view, RenderMaterial material, double near)
    {
        // Fewer than three edges cannot enclose an area. A lost edge would leave the outline open,
        // and the even-odd fill would then leak across the screen.
        if (_capBroken || _capSegCount < 3) return;      // a cut triangle was lost, or the cut is degenerate; never close the hole over

        int segCount = _capSegCount * 2;
        if (_capSX.Length < segCount)
        {
            _capSX = new double[segCount];
            _capSY = new double[segCount];
            _capSZ = new double[segCount];
            _capXs = new double[segCount];
        }

        // Project the ends of the cut edges; an end before the near plane leaves the cap out.
        for (int i = 0; i < segCount; i++)
        {
            Vec4 c = _capSeg[i];
            // The negated test also catches a NaN w. A point this close could not be divided
            // reliably.
            if (!(c.W >= near)) return;
            double invW = 1.0 / c.W;
            // This is the same viewport mapping EmitScreenVertex uses, so the cap lines up with
            // the triangle edges it closes.
            _capSX[i] = (c.X * invW * 0.5 + 0.5) * Width;
            _capSY[i] = (0.5 - c.Y * invW * 0.5) * Height;
            _capSZ[i] = c.Z * invW;
        }

        // The depth plane through three well-spread points: the first, the one farthest from
        // it, and the one farthest off the line through those two.
        int origin = 0, far1 = -1, far2 = -1;
        double best = 0;
        for (int i = 1; i < segCount; i++)
        {
            double dx = _capSX[i] - _capSX[origin], dy = _capSY[i] - _capSY[origin];
            double d2 = dx * dx + dy * dy;
            if (d2 > best) { best = d2; far1 = i; }
        }
        // Every end sits at the first one, so there is no spread to fit a plane through.
        if (far1 < 0) return;
        double e1x = _capSX[far1] - _capSX[origin];
        double e1y = _capSY[far1] - _capSY[origin];
        double e1z = _capSZ[far1] - _capSZ[origin];
        best = 0;
        for (int i = 0; i < segCount; i++)
        {
            double off = Math.Abs(e1x * (_capSY[i] - _capSY[origin]) - e1y * (_capSX[i] - _capSX[origin]));
            if (off > best) { best = off; far2 = i; }
        }
        if (far2 < 0) return;
        double e2x = _capSX[far2] - _capSX[origin];
        double e2y = _capSY[far2] - _capSY[origin];
        double e2z = _capSZ[far2] - _capSZ[origin];
        double det = e1x * e2y - e1y * e2x;
        // The three points are collinear on screen, so the plane seen edge-on has no usable depth
        // gradient.
        if (!(Math.Abs(det) > 1e-9)) return;
        // Cramer's rule for depth as a linear function of screen x and y through the three chosen
        // points. NDC depth is linear in screen space across a plane, so the fit holds for the
        // whole cap.
        double dzdx = (e1z * e2y - e1y * e2z) / det;
        double dzdy = (e1x * e2z - e1z * e2x) / det;
        double z0 = _capSZ[origin], sx0 = _capSX[origin], sy0 = _capSY[origin];

        Vec3 light = material.LightDirection.Normalized();
        // The stored normal points into the kept material. The cap's face looks the other way, out
        // of the cut. Only the view is applied, because the plane is kept in the frame the meshes
        // are drawn in.
        Vec3 capNormal = view.TransformDirection(new Vec3(-_sectionPlane.X, -_sectionPlane.Y, -_sectionPlane.Z)).Normalized();
        double ambient = material.Ambient;
        if (ambient < 0) ambient = 0;
        if (ambient > 1) ambient = 1;
        double shade = capNormal.X * light.X + capNormal.Y * light.Y + capNormal.Z * light.Z;
        if (shade < 0) shade = 0;
        double lit = ambient + (1 - ambient) * shade;
        RenderColor cutFace = material.CutFace;
        int r = (int)(cutFace.R * lit + 0.5);
        if (r > 255) r = 255;
        int g = (int)(cutFace.G * lit + 0.5);
        if (g > 255) g = 255;
        int blue = (int)(cutFace.B * lit + 0.5);
        if (blue > 255) blue = 255;
        // Opaque alpha in the top byte. The unchecked cast keeps the high bit as a negative int.
        int colour = unchecked((int)0xFF000000 | (r << 16) | (g << 8) | blue);

        double minY = double.MaxValue, maxY = double.MinValue;
        for (int i = 0; i < segCount; i++) { if (_capSY[i] < minY) minY = _capSY[i]; if (_capSY[i] > maxY) maxY = _capSY[i]; }
        // The rows are clamped to the buffer. An empty range after clamping skips the loop.
        int y0 = (int)Math.Floor(minY), y1 = (int)Math.Ceiling(maxY);
        if (y0 < 0) y0 = 0;
        if (y1 > Height - 1) y1 = Height - 1;

        for (int y = y0; y <= y1; y++)
        {
            double sy = y + 0.5;
            int count = 0;
            for (int i = 0; i < _capSegCount; i++)
            {
                int a = i * 2, b = a + 1;
                double ya = _capSY[a], yb = _capSY[b];
                // A half-open rule: an edge counts only if its ends lie on opposite sides of the
                // centre line. A vertex shared by two edges is then counted once, and horizontal
                // edges never count.
                if ((ya <= sy) == (yb <= sy)) continue;
                double u = (sy - ya) / (yb - ya);
                _capXs[count++] = _capSX[a] + (_capSX[b] - _capSX[a]) * u;
            }
            if (count < 2) continue;
            // insertion sort, so a pair is always an inside run of this scanline
            for (int i = 1; i < count; i++)
            {
                double v = _capXs[i];
                int j = i - 1;
                while (j >= 0 && _capXs[j] > v) { _capXs[j + 1] = _capXs[j]; j--; }
                _capXs[j + 1] = v;
            }
            int row = y * Width;
            for (int i = 0; i + 1 < count; i += 2)
            {
                // Taking the ceiling of x - 0.5 picks the first pixel whose centre lies at or
                // right of the crossing.
                int x0 = (int)Math.Ceiling(_capXs[i] - 0.5);
                int x1 = (int)Math.Ceiling(_capXs[i + 1] - 0.5) - 1;   // exclusive end, so abutting runs never both fill
                if (x0 < 0) x0 = 0;
                if (x1 > Width - 1) x1 = Width - 1;
                for (int x = x0; x <= x1; x++)
                {
                    // Screen-space linear depth across the cap, tested like the triangle fill.
                    double depth = z0 + dzdx * (x + 0.5 - sx0) + dzdy * (sy - sy0);
                    // The negated comparisons also reject a NaN depth. The range and less-than
                    // tests are the ones FillBand applies.
                    if (!(depth < -1) && !(depth > 1) && !(depth >= Depth[row + x]))
                    {
                        Depth[row + x] = (float)depth;
                        Pixels[row + x] = colour;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Clip a clip-space polygon to the near plane, carrying the normals. A vertex at w below
    /// near is dropped and its neighbours are joined to the crossing point, so no triangle reaches
    /// the projection with a near-zero w. The interpolation is linear in clip space, so standard
    /// Sutherland-Hodgman is valid.
    /// </summary>
    private static int ClipNear(Vec4[] poly, Vec3[] polyN, int count, double near,
        Vec4[] result, Vec3[] resultN)
    {
        int outCount = 0;
        for (int i = 0; i < count; i++)
        {
            int j = (i + 1) % count;
            Vec4 a = poly[i], b = poly[j];
            bool aIn = a.W >= near;
            bool bIn = b.W >= near;
            if (aIn)
            {
                result[outCount] = a;
                resultN[outCount] = polyN[i];
                outCount++;
            }
            if (aIn != bIn)
            {
                double dw = b.W - a.W;
                double t = dw != 0 ? (near - a.W) / dw : 0;
                if (t < 0) t = 0; if (t > 1) t = 1;
                result[outCount] = new Vec4(
                    a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t,
                    a.Z + (b.Z - a.Z) * t, a.W + (b.W - a.W) * t);
                resultN[outCount] = (polyN[i] + (polyN[j] - polyN[i]) * t).Normalized();
                outCount++;
            }
            if (outCount >= result.Length - 1) break;
        }
        return outCount;
    }

    /// <summary>
    /// Perspective-divide one clip vertex and append it to the screen-space arrays, returning its
    /// index. Triangles only reference vertices at or beyond the near plane.
    /// </summary>
    private int EmitScreenVertex(Vec4 clip, Vec3 eyeNormal)
    {
        // Clipped vertices are appended past the presized count, so the arrays may still need to
        // grow here.
        if (_svCount >= _sx.Length) GrowScreenVertices(_svCount + 1);
        // w is at least near here, so the reciprocal is finite and positive. It is kept for
        // perspective-correct interpolation.
        double w = 1.0 / clip.W;
        int si = _svCount++;
        _sx[si] = (clip.X * w * 0.5 + 0.5) * Width;
        _sy[si] = (0.5 - clip.Y * w * 0.5) * Height;
        _sz[si] = clip.Z * w;
        _sw[si] = w;
        _sn[si] = eyeNormal;
        return si;
    }

    private void AddTriangle(int a, int b, int c, double windingSign, bool cullBackFaces)
    {
        double ax = _sx[a], ay = _sy[a];
        double bx = _sx[b], by = _sy[b];
        double cx = _sx[c], cy = _sy[c];

        // This is twice the signed screen area. Its sign gives the winding as seen, and a NaN
        // comes from a vertex that could not be projected.
        double area = (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
        if (area == 0 || double.IsNaN(area)) return;     // degenerate: no screen area to claim

        // Which way does the triangle face as the mesh is wound? With +Y down the screen this is
        // the sign of the 2-D cross product, flipped for a mirrored placement; worked out once
        // rather than at every pixel covered.
        bool coversBack = area * windingSign > 0;

        if (coversBack && cullBackFaces) return;

        int x0 = (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx)));
        int x1 = (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx)));
        int y0 = (int)Math.Floor(Math.Min(ay, Math.Min(by, cy)));
        int y1 = (int)Math.Ceiling(Math.Max(ay, Math.Max(by, cy)));

        // Clamp the bounds to the buffer; a triangle wholly off screen is not recorded.
        if (x0 < 0) x0 = 0;
        if (y0 < 0) y0 = 0;
        if (x1 > Width - 1) x1 = Width - 1;
        if (y1 > Height - 1) y1 = Height - 1;
        // An empty box after clamping means the triangle lies wholly off screen.
        if (x0 > x1 || y0 > y1) return;

        if (_triCount >= _triA.Length) GrowTriangles(_triCount + 1);
        int k = _triCount++;
        _triA[k] = a; _triB[k] = b; _triC[k] = c;
        _triBack[k] = coversBack;
        // Without a flag array, or with an index past its end, the triangle counts as not burning.
        _triBurn[k] = _burning is not null && _sourceTriangle >= 0 && _sourceTriangle < _burning.Length && _burning[_sourceTriangle];
        _triMinX[k] = x0; _triMinY[k] = y0; _triMaxX[k] = x1; _triMaxY[k] = y1;
    }

    // ------------------------------------------------------------------ fill

    /// <summary>
    /// Fill every recorded triangle into the depth buffer and colour buffer. The framebuffer is
    /// cut into bands of whole rows, one per worker; a row belongs to exactly one band, and each
    /// band runs the triangles in recorded order, so no pixel is written by two workers and the
    /// result is the same as a single serial pass.
    /// </summary>
    private void FillTriangles(RenderMaterial material)
    {
        if (_triCount == 0) return;
        int workers = FillWorkers();
        // The serial path covers every row in one band.
        if (workers <= 1) { FillBand(0, Height - 1, material); return; }
        // Rounding up covers every row. With Height = 500 and 8 workers, bands are 63 rows and the
        // last runs 441..499.
        int bandHeight = (Height + workers - 1) / workers;
        Parallel.For(0, workers, worker =>
        {
            int y0 = worker * bandHeight;
            // The rounding can leave a worker with no rows. With Height = 70 and 2 workers, bands
            // of 35 fit, but other splits can overshoot.
            if (y0 >= Height) return;
            int y1 = y0 + bandHeight - 1;
            if (y1 > Height - 1) y1 = Height - 1;
            FillBand(y0, y1, material);
        });
    }

    /// <summary>
    /// The worker bands the fill splits into, or 1 for the serial pass. Small frames and small
    /// triangle counts stay serial; otherwise a band is at least 32 rows, and there are no more
    /// bands than cores. UseParallelFill switches the split off.
    /// </summary>
    private int FillWorkers()
    {
        if (!UseParallelFill) return 1;
        if (Height < 64 || _triCount < 64) return 1;
        int cores = Environment.ProcessorCount;
        if (cores < 2) return 1;
        // Keeps each band at least 32 rows. With Height = 100 this allows 3 bands.
        int byBand = Height / 32;
        int workers = cores < byBand ? cores : byBand;
        return workers >= 1 ? workers : 1;
    }

    private void FillBand(int y0, int y1, RenderMaterial material)
    {
        // Lambert, with the direction normalised and the ambient clamped — a caller could pass an
        // ambient above 1 and blow the channels past the framebuffer contract.
        Vec3 light = material.LightDirection.Normalized();
        double ambient = material.Ambient;
        if (ambient < 0) ambient = 0; else if (ambient > 1) ambient = 1;
        double diffuse = 1 - ambient;

        RenderColor front = material.Face;
        RenderColor back = material.BackFace;
        RenderColor burningFront = material.BurningFace;
        RenderColor burningBack = material.BurningBackFace;

        // Every band walks the triangles in the same recorded order. A pixel's final colour then
        // does not depend on the split.
        for (int t = 0; t < _triCount; t++)
        {
            int rowLo = _triMinY[t], rowHi = _triMaxY[t];
            // The band tests the recorded inclusive y extent (no pixel centre is outside it)
            if (rowHi < y0 || rowLo > y1) continue;

            int aa = _triA[t], bb = _triB[t], cc = _triC[t];
            double ax = _sx[aa], ay = _sy[aa], az = _sz[aa], aw = _sw[aa];
            double bx = _sx[bb], by = _sy[bb], bz = _sz[bb], bw = _sw[bb];
            double cx = _sx[cc], cy = _sy[cc], cz = _sz[cc], cw = _sw[cc];

            double area = (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
            // Dividing by the signed area makes the three weights positive inside for either
            // winding.
            double invArea = 1.0 / area;
            bool back2 = _triBack[t];         // the triangle's facing, classified once at setup
            bool burning2 = _triBurn[t];
            RenderColor colour = back2 ? (burning2 ? burningBack : back) : (burning2 ? burningFront : front);
            // The shading model turns the stored normal toward the viewer for a back face.
            double towardEye = back2 ? -1.0 : 1.0;

            // The normals are premultiplied by 1/w. Dividing the interpolated sum by the
            // interpolated 1/w then undoes the perspective, making the blend correct in eye space.
            double nax = _sn[aa].X * aw, nay = _sn[aa].Y * aw, naz = _sn[aa].Z * aw;
            double nbx = _sn[bb].X * bw, nby = _sn[bb].Y * bw, nbz = _sn[bb].Z * bw;
            double ncx = _sn[cc].X * cw, ncy = _sn[cc].Y * cw, ncz = _sn[cc].Z * cw;

            // The triangle's rows are clamped to the band once, before the row loop.
            int lo = rowLo > y0 ? rowLo : y0;
            int hi = rowHi < y1 ? rowHi : y1;
            int xMin = _triMinX[t], xMax = _triMaxX[t];
            for (int _row = lo; _row <= hi; _row++)
            {
                // Pixel centre
                double py = _row + 0.5;
                int row = _row * Width;
                for (int x = xMin; x <= xMax; x++)
                {
                    double px = x + 0.5;

                    double wa = ((cx - bx) * (py - by) - (cy - by) * (px - bx)) * invArea;
                    if (wa < 0) continue;
                    double wb = ((ax - cx) * (py - cy) - (ay - cy) * (px - cx)) * invArea;
                    if (wb < 0) continue;
                    double wc = 1.0 - wa - wb;
                    // Each weight exits early as soon as it goes negative, so pixels outside the
                    // triangle are cheap. Pixels on an edge, with a weight of 0, are filled.
                    if (wc < 0) continue;

                    int p = row + x;
                    double depth = wa * az + wb * bz + wc * cz;
                    // NDC depth outside -1..1 lies before the near plane or past the far plane.
                    // Less than the stored value wins, so an equal depth keeps the earlier
                    // triangle.
                    if (depth < -1 || depth > 1) continue;   // beyond either clip plane
                    if (depth >= Depth[p]) continue;

                    double wInterp = wa * aw + wb * bw + wc * cw;
                    // This guards the division below against a degenerate interpolation.
                    if (wInterp <= 0) continue;
                    double invW = 1.0 / wInterp;

                    // The normal is interpolated perspective-correctly in eye space.
                    double nx = (wa * nax + wb * nbx + wc * ncx) * invW * towardEye;
                    double ny = (wa * nay + wb * nby + wc * ncy) * invW * towardEye;
                    double nz = (wa * naz + wb * nbz + wc * ncz) * invW * towardEye;
                    double nlen = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                    double shade = 0;
                    if (nlen > 0)
                    {
                        shade = (nx * light.X + ny * light.Y + nz * light.Z) / nlen;
                        if (shade < 0) shade = 0;
                    }
                    double lit = ambient + diffuse * shade;
                    int r = (int)(colour.R * lit + 0.5);
                    int g = (int)(colour.G * lit + 0.5);
                    int blue = (int)(colour.B * lit + 0.5);
                    // ambient + diffuse * shade is at most 1 for unit vectors. The clamp covers
                    // rounding and channel values above 255.
                    if (r > 255) r = 255;
                    if (g > 255) g = 255;
                    if (blue > 255) blue = 255;

                    Depth[p] = (float)depth;
                    // Opaque alpha in the top byte, as in the cap, in ARGB order.
                    Pixels[p] = unchecked((int)0xFF000000 | (r << 16) | (g << 8) | blue);
                }
            }
        }
    }

    // ------------------------------------------------------------------ storage

    /// <summary>
    /// Make the per-vertex arrays hold the current mesh's vertices, and the screen-space arrays
    /// hold the screen vertices emitted so far this draw plus this mesh's own.
    /// </summary>
    private void EnsureVertexCapacity(int meshVertices, int screenVertices)
    {
        // These arrays are replaced, not resized, because their contents are rebuilt for every
        // mesh.
        if (_clip.Length < meshVertices)
        {
            _clip = new Vec4[meshVertices];
            _eyeNormal = new Vec3[meshVertices];
            _sectionD = new double[meshVertices];
        }
        if (_sx.Length < screenVertices) GrowScreenVertices(screenVertices);
    }

    /// <summary>
    /// Growth starts at 64 and doubles, so appending one vertex at a time stays amortised constant.
    /// </summary>
    private void GrowScreenVertices(int needed)
    {
        int n = _sx.Length < 64 ? 64 : _sx.Length;
        while (n < needed) n *= 2;
        Array.Resize(ref _sx, n);
        Array.Resize(ref _sy, n);
        Array.Resize(ref _sz, n);
        Array.Resize(ref _sw, n);
        Array.Resize(ref _sn, n);
    }

    private void EnsureTriangleCapacity(int triangles)
    {
        if (_triA.Length < triangles) GrowTriangles(triangles);
    }

    private void GrowTriangles(int needed)
    {
        int n = _triA.Length < 64 ? 64 : _triA.Length;
        while (n < needed) n *= 2;
        Array.Resize(ref _triA, n);
        Array.Resize(ref _triB, n);
        Array.Resize(ref _triC, n);
        Array.Resize(ref _triBack, n);
        Array.Resize(ref _triBurn, n);
        Array.Resize(ref _triMinX, n);
        Array.Resize(ref _triMinY, n);
        Array.Resize(ref _triMaxX, n);
        Array.Resize(ref _triMaxY, n);
    }
}
