using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace PelteTix.Core
{
    /// <summary>
    /// Exports a custom-grain cross-section to DXF as the set of contours themselves. Each
    /// <see cref="ShapeContour"/> becomes one closed polyline, with propellant and void contours on
    /// separate layers. A hand-written subset of the DXF format — a HEADER ($INSUNITS/$EXTMIN/$EXTMAX),
    /// a LAYER table, and LWPOLYLINE entities.
    ///
    /// All points are shifted by the offset from <see cref="ShapeGeometry.TryGetRecentreOffset"/>;
    /// every point moves together, so the relative geometry is unchanged.
    /// $INSUNITS is written as inches.
    /// </summary>
    public static class DxfExport
    {
        private const string PropellantLayer = "PROPELLANT";
        private const string VoidLayer = "VOID";

        /// <summary>Writes <paramref name="shape"/> to <paramref name="path"/> as a .dxf file.</summary>
        public static void Save(string path, CustomGrainShape shape)
        {
            if (path == null) throw new ArgumentNullException("path");
            using (StreamWriter w = new StreamWriter(path, false, new UTF8Encoding(false)))
                Write(w, shape);
        }

        /// <summary>Writes <paramref name="shape"/> as DXF text to <paramref name="writer"/>.</summary>
        public static void Write(TextWriter writer, CustomGrainShape shape)
        {
            if (writer == null) throw new ArgumentNullException("writer");
            if (shape == null) throw new ArgumentNullException("shape");

            // Raw bounding box; the extents header is shifted identically to the entities.
            double exMinX = 0, exMinY = 0, exMaxX = 0, exMaxY = 0;
            bool any = false;
            foreach (ShapeContour c in shape.Contours)
                foreach (ShapePoint p in c.Points)
                {
                    // The first point seeds min and max, so negative coordinates are not clamped
                    // against a starting value of 0.
                    if (!any) { exMinX = exMaxX = p.X; exMinY = exMaxY = p.Y; any = true; continue; }
                    if (p.X < exMinX) exMinX = p.X;
                    if (p.X > exMaxX) exMaxX = p.X;
                    if (p.Y < exMinY) exMinY = p.Y;
                    if (p.Y > exMaxY) exMaxY = p.Y;
                }

            // One shared offset for every contour.
            System.Collections.Generic.List<ShapePoint> boardPoints = new System.Collections.Generic.List<ShapePoint>();
            foreach (ShapeContour c in shape.Contours) boardPoints.AddRange(c.Points);
            double shiftX, shiftY;
            // Its return value is ignored; the shift values it leaves behind are used as they are.
            ShapeGeometry.TryGetRecentreOffset(boardPoints, out shiftX, out shiftY);

            Pair(writer, 0, "SECTION");
            Pair(writer, 2, "HEADER");
            Pair(writer, 9, "$INSUNITS");
            Pair(writer, 70, "1"); // 1 = inches
            Pair(writer, 9, "$EXTMIN");
            // The extents are shifted by the same offset as the entities, so the header still
            // bounds the geometry as written. The shape's y points down and DXF's up, so y is
            // negated and the y extents swap.
            Pair(writer, 10, Num(exMinX - shiftX));
            Pair(writer, 20, Num(shiftY - exMaxY));
            Pair(writer, 9, "$EXTMAX");
            Pair(writer, 10, Num(exMaxX - shiftX));
            Pair(writer, 20, Num(shiftY - exMinY));
            Pair(writer, 0, "ENDSEC");

            Pair(writer, 0, "SECTION");
            Pair(writer, 2, "TABLES");
            WriteLayerTable(writer);

            Pair(writer, 0, "ENDSEC");

            Pair(writer, 0, "SECTION");
            Pair(writer, 2, "ENTITIES");
            foreach (ShapeContour c in shape.Contours)
            {
                // Contours with fewer than three points are skipped rather than written as
                // degenerate polylines, so the file can hold fewer polylines than Contours.
                if (c.Points.Length < 3) continue;
                Pair(writer, 0, "LWPOLYLINE");
                // Any role other than Void goes on the propellant layer.
                Pair(writer, 8, c.Role == ContourRole.Void ? VoidLayer : PropellantLayer);
                // Group 90 is the vertex count and must match the number of 10/20 pairs written
                // below.
                Pair(writer, 90, c.Points.Length.ToString(CultureInfo.InvariantCulture));
                Pair(writer, 70, "1"); // closed
                foreach (ShapePoint p in c.Points)
                {
                    Pair(writer, 10, Num(p.X - shiftX));
                    Pair(writer, 20, Num(shiftY - p.Y));
                }
            }
            Pair(writer, 0, "ENDSEC");

            Pair(writer, 0, "EOF");
        }

        private static void WriteLayerTable(TextWriter writer)
        {
            Pair(writer, 0, "TABLE");
            Pair(writer, 2, "LAYER");
            // This count must match the number of WriteLayer calls below.
            Pair(writer, 70, "2"); // number of layer entries
            WriteLayer(writer, PropellantLayer, 7); // 7 = white/black
            WriteLayer(writer, VoidLayer, 1);       // 1 = red
            Pair(writer, 0, "ENDTAB");
        }

        private static void WriteLayer(TextWriter writer, string name, int colour)
        {
            Pair(writer, 0, "LAYER");
            Pair(writer, 2, name);
            Pair(writer, 70, "0");
            Pair(writer, 62, colour.ToString(CultureInfo.InvariantCulture));
            Pair(writer, 6, "CONTINUOUS");
        }

        private static void Pair(TextWriter writer, int code, string value)
        {
            // DXF is a stream of group-code and value lines in alternating order, so every value
            // must take exactly one line.
            writer.WriteLine(code.ToString(CultureInfo.InvariantCulture));
            writer.WriteLine(value);
        }

        private static string Num(double v)
        {
            // Invariant "R" keeps '.' as the decimal separator in any locale and keeps full
            // precision.
            return v.ToString("R", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Result of a DXF import — a custom-grain shape with a suggested grain diameter.
    /// </summary>
    public sealed class DxfImportResult
    {
        public DxfImportResult(CustomGrainShape shape, double suggestedDiameter, string detectedUnits,
            System.Collections.Generic.List<string> warnings)
        {
            Shape = shape;
            SuggestedDiameter = suggestedDiameter;
            DetectedUnits = detectedUnits;
            // Null warning lists become empty lists, so callers can enumerate them without
            // checking.
            Warnings = warnings ?? new System.Collections.Generic.List<string>();
        }

        public CustomGrainShape Shape { get; private set; }
        /// <summary>Grain outer diameter suggested for this shape.</summary>
        public double SuggestedDiameter { get; private set; }
        /// <summary>Units detected for the imported file.</summary>
        public string DetectedUnits { get; private set; }
        public System.Collections.Generic.List<string> Warnings { get; private set; }
    }

    /// <summary>
    /// A meridional profile as imported from DXF: the outline chain, the chosen revolution axis
    /// and the other candidate axes.
    /// </summary>
    public sealed class DxfProfileImportResult
    {
        public DxfProfileImportResult(MeridionalOutline profile, System.Collections.Generic.List<ShapePoint> loop,
            MeridionalAxis axis, System.Collections.Generic.List<MeridionalAxis> axisCandidates, string detectedUnits,
            System.Collections.Generic.List<string> warnings)
        {
            Profile = profile;
            Loop = loop;
            Axis = axis;
            AxisCandidates = axisCandidates ?? new System.Collections.Generic.List<MeridionalAxis>();
            DetectedUnits = detectedUnits;
            Warnings = warnings ?? new System.Collections.Generic.List<string>();
        }

        public MeridionalOutline Profile { get; private set; }
        /// <summary>The outline chain — input to <see cref="MeridionalProfileAssembly.Build"/>.</summary>
        public System.Collections.Generic.List<ShapePoint> Loop { get; private set; }
        public MeridionalAxis Axis { get; private set; }
        public System.Collections.Generic.List<MeridionalAxis> AxisCandidates { get; private set; }
        public string DetectedUnits { get; private set; }
        public System.Collections.Generic.List<string> Warnings { get; private set; }

        /// <summary>Assembles the profile from <see cref="Loop"/> under the given axis and flip without
        /// mutating this result.</summary>
        public MeridionalOutline BuildWith(MeridionalAxis axis, bool flip, System.Collections.Generic.List<string> warnings = null)
        {
            // The arguments are passed straight through, so the Axis and Profile stored here stay
            // as they were.
            return MeridionalProfileAssembly.Build(Loop, axis, flip, warnings);
        }
    }
}
