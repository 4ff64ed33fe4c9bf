using System.IO;
using SkiaSharp;

namespace PelteTix.Core;

/// <summary>How a picture is read as a cross-section: its real width, and which pixels are
/// propellant.</summary>
public sealed class RasterImportOptions
{
    /// <summary>Real width of the whole picture, in inches; it sets the scale.</summary>
    public double WidthInches { get; set; }
    /// <summary>Pixels darker than this luminance (0-255) are ink.</summary>
    public byte Threshold { get; set; } = 128;
    /// <summary>Light lines on a dark background: pixels at or above the threshold are ink.</summary>
    public bool InvertDarkIsBackground { get; set; }
}

/// <summary>
/// Reads a grain cross-section from a picture. Ink pixels are the propellant; the outline of each
/// ink region, and of each hole in one, is traced along the pixel boundaries (joining diagonally
/// touching ink), scaled to inches and classified by nesting like a DXF or SVG import.
/// </summary>
public static class RasterImport
{
    public static DxfImportResult Load(string path, RasterImportOptions options)
    {
        if (path is null) throw new ArgumentNullException(nameof(path));
        if (options is null) throw new ArgumentNullException(nameof(options));
        if (!(options.WidthInches > 0))
            throw new ArgumentOutOfRangeException(nameof(options), "The drawing's width must be a positive number of inches.");

        bool[] ink;
        int width, height;
        using (SKCodec codec = SKCodec.Create(path))
        {
            if (codec == null) throw new InvalidDataException("This file is not an image format that can be read.");
            // Premultiplied BGRA: colour composited over black; ReadInk adds the white backdrop.
            var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using SKBitmap bitmap = SKBitmap.Decode(codec, info);
            if (bitmap == null) throw new InvalidDataException("This image could not be decoded.");
            width = bitmap.Width;
            height = bitmap.Height;
            ink = ReadInk(bitmap, options.Threshold, options.InvertDarkIsBackground);
        }

        List<List<ShapePoint>> loops = TraceOutlines(ink, width, height, options.WidthInches / width);
        if (loops.Count == 0)
        {
            throw new InvalidDataException(
                "Nothing in this picture is on the ink side of the threshold, so there is no shape to"
                + " trace. Adjust the threshold, or tick the light-on-dark option.");
        }

        var warnings = new List<string>();
        List<ShapeContour> contours = ContourAssembly.Assemble(loops, new List<List<ShapePoint>>(), warnings);

        // As for the drawing imports: the diameter is twice the farthest point from the centre.
        double halfDiameter = 0;
        foreach (ShapeContour contour in contours)
        {
            foreach (ShapePoint p in contour.Points)
                halfDiameter = Math.Max(halfDiameter, Math.Sqrt(p.X * p.X + p.Y * p.Y));
        }

        return new DxfImportResult(new CustomGrainShape("Imported Image", contours), 2 * halfDiameter, "in", warnings);
    }

    private static bool[] ReadInk(SKBitmap bitmap, byte threshold, bool invert)
    {
        int width = bitmap.Width;
        int rowBytes = bitmap.RowBytes;
        ReadOnlySpan<byte> pixels = bitmap.GetPixelSpan();
        var ink = new bool[width * bitmap.Height];
        for (int y = 0; y < bitmap.Height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int i = y * rowBytes + x * 4;
                // The options preview's luminance over white, so what it shows is what is traced.
                byte luminance = (byte)Math.Round(0.299 * pixels[i + 2] + 0.587 * pixels[i + 1] + 0.114 * pixels[i] + 255 - pixels[i + 3]);
                ink[y * width + x] = (luminance < threshold) != invert;
            }
        }
        return ink;
    }

    /// <summary>
    /// Closed outlines of the ink regions and their holes, in inches. Each pixel edge between ink
    /// and not-ink is a step of the outline; the outline runs through the steps' midpoints, which
    /// cuts every pixel corner at 45 degrees.
    /// </summary>
    private static List<List<ShapePoint>> TraceOutlines(bool[] ink, int width, int height, double inchesPerPixel)
    {
        bool Ink(int x, int y) => x >= 0 && y >= 0 && x < width && y < height && ink[y * width + x];

        // Steps start at pixel corners (cx, cy), 0..width by 0..height, and run clockwise around
        // each ink pixel: 0 right, 1 down, 2 left, 3 up. A corner starts at most two steps.
        int[] dx = { 1, 0, -1, 0 };
        int[] dy = { 0, 1, 0, -1 };
        int stride = width + 1;
        var starts = new Dictionary<int, List<int>>();
        void Add(int cx, int cy, int dir)
        {
            int key = cy * stride + cx;
            if (!starts.TryGetValue(key, out List<int> dirs)) starts[key] = dirs = new List<int>(2);
            dirs.Add(dir);
        }
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                if (!ink[y * width + x]) continue;
                if (!Ink(x, y - 1)) Add(x, y, 0);
                if (!Ink(x + 1, y)) Add(x + 1, y, 1);
                if (!Ink(x, y + 1)) Add(x + 1, y + 1, 2);
                if (!Ink(x - 1, y)) Add(x, y + 1, 3);
            }
        }

        var loops = new List<List<ShapePoint>>();
        while (starts.Count > 0)
        {
            int firstKey = 0;
            foreach (int key in starts.Keys) { firstKey = key; break; }
            // The first step stays listed until the walk comes back to it, so a start on a corner
            // two outlines share still closes its own outline and no other.
            int firstDir = starts[firstKey][0];
            int cx = firstKey % stride, cy = firstKey / stride;
            int dir = firstDir;
            var loop = new List<ShapePoint>();
            while (true)
            {
                loop.Add(new ShapePoint((cx + 0.5 * dx[dir]) * inchesPerPixel, (cy + 0.5 * dy[dir]) * inchesPerPixel));
                cx += dx[dir];
                cy += dy[dir];
                int key = cy * stride + cx;
                List<int> dirs = starts[key];
                int pick = 0;
                if (dirs.Count > 1)
                {
                    // Two steps leave where two ink pixels touch diagonally: the left turn (in
                    // image coordinates, y down) carries on to the other pixel, joining them.
                    int left = dirs.IndexOf((dir + 3) % 4);
                    if (left >= 0) pick = left;
                }
                dir = dirs[pick];
                dirs.RemoveAt(pick);
                if (dirs.Count == 0) starts.Remove(key);
                if (key == firstKey && dir == firstDir) break;
            }
            loops.Add(RemoveCollinear(loop));
        }
        return loops;
    }

    private static List<ShapePoint> RemoveCollinear(List<ShapePoint> loop)
    {
        var result = new List<ShapePoint>(loop.Count);
        int n = loop.Count;
        for (int i = 0; i < n; i++)
        {
            ShapePoint prev = loop[(i + n - 1) % n], p = loop[i], next = loop[(i + 1) % n];
            double cross = (p.X - prev.X) * (next.Y - p.Y) - (p.Y - prev.Y) * (next.X - p.X);
            if (Math.Abs(cross) > 1e-12 * Math.Max(1.0, Math.Abs(p.X) + Math.Abs(p.Y))) result.Add(p);
        }
        return result;
    }
}
