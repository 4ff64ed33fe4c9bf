/*
 * Lays out one US Letter page describing a simulated motor and draws it with SkiaSharp, either
 * into a one-page PDF file or onto a white bitmap for printing. Both entry points hand a canvas to
 * DrawPage, which works in points and moves a running y cursor down the page. The blocks come in
 * this order: header, optional notices, a two-column summary, wrapped notes, the grain table, the
 * plot image scaled into the remaining space, then a centred footer. WrapText breaks notices and
 * notes to the width between the margins. The metricUnits flag picks both the target units and
 * their labels.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using PelteTix.Core;
using SkiaSharp;

namespace PelteTix.UI.Reporting;

/// <summary>
/// Renders a simulation report as a PDF directly with SkiaSharp.
/// US letter, portrait; notices, simulation summary, grain table, then the plot image.
/// The same drawing is rendered to a bitmap for printing.
/// </summary>
public static class MotorReportPdf
{
    /// <summary>
    /// At 72 points per inch the page is 612 x 792. With Margin 46 the usable width is 520, and the
    /// grain table's column widths add up to exactly that.
    /// </summary>
    private const float PageWidth = 8.5f * 72f;   // US Letter, portrait (points)
    private const float PageHeight = 11f * 72f;
    private const float Margin = 46f;

    /// <summary>
    /// File.Create replaces any existing file at path. The using declarations dispose doc before
    /// stream, and Close runs after EndPage, so the PDF is finished before the stream is released.
    /// </summary>
    public static void Generate(string path, Motor motor, byte[] plotPng, bool metricUnits, string motorFilePath, string[] notices = null)
    {
        using var stream = File.Create(path);
        var meta = new SKDocumentPdfMetadata
        {
            Title = "PelteTix Motor Report - " + motor.Name,
            Creator = "PelteTix " + typeof(MotorReportPdf).Assembly.GetName().Version,
            RasterDpi = 300,
            EncodingQuality = 101           // lossless
        };
        using var doc = SKDocument.CreatePdf(stream, meta);
        // BeginPage returns the page canvas, and everything must be drawn on it before EndPage is
        // called.
        DrawPage(doc.BeginPage(PageWidth, PageHeight), motor, plotPng, metricUnits, motorFilePath, notices);
        doc.EndPage();
        doc.Close();
    }

    /// <summary>Renders the same page to a bitmap for printing, at PageWidth*scale x PageHeight*scale px.</summary>
    public static SKBitmap RenderPageBitmap(Motor motor, byte[] plotPng, bool metricUnits, string motorFilePath,
                                            string[] notices = null, int scale = 4)
    {
        // At the default scale of 4 the bitmap is 2448 x 3168 pixels. The returned bitmap belongs
        // to the caller, and the canvas is disposed before it is returned.
        var bitmap = new SKBitmap((int)(PageWidth * scale), (int)(PageHeight * scale), false);
        using (var canvas = new SKCanvas(bitmap))
        {
            // A white background is painted first because DrawPage only draws text, lines,
            // rectangles and images on top.
            canvas.Clear(SKColors.White);
            // Scaling the canvas lets DrawPage keep working in points, so the same layout fills
            // the larger bitmap.
            canvas.Scale(scale);
            DrawPage(canvas, motor, plotPng, metricUnits, motorFilePath, notices);
        }
        return bitmap;
    }

    /// <summary>Greedy word-wrap so a long notice does not run off the right margin.</summary>
    private static System.Collections.Generic.List<string> WrapText(string text, SKPaint font, float maxWidth)
    {
        var lines = new System.Collections.Generic.List<string>();
        var current = new StringBuilder();
        // Words are split on single spaces and added to the current line until the measured
        // candidate exceeds maxWidth; then the line is flushed and the word starts a new one. A
        // word wider than maxWidth is never broken: it gets its own line and overflows.
        foreach (var word in text.Split(' '))
        {
            string candidate = current.Length == 0 ? word : current + " " + word;
            if (current.Length > 0 && font.MeasureText(candidate) > maxWidth)
            {
                lines.Add(current.ToString());
                current.Clear().Append(word);
            }
            else current.Clear().Append(candidate);
        }
        // Flushes the last line. Empty text returns an empty list because nothing was ever
        // appended.
        if (current.Length > 0) lines.Add(current.ToString());
        return lines;
    }

    private static void DrawPage(SKCanvas canvas, Motor motor, byte[] plotPng, bool metricUnits, string motorFilePath, string[] notices)
    {
        // F formats with the invariant culture, so the report uses a period decimal separator
        // whatever the system locale. Conv first converts v from one unit code to another through
        // UnitConversions.ValueUnitCheck.
        string F(double v, string fmt) => v.ToString(fmt, CultureInfo.InvariantCulture);
        string Conv(double v, int from, int to, string fmt) => F(UnitConversions.ValueUnitCheck(v, from, to), fmt);

        // The unit codes and labels are chosen together from metricUnits. Each Conv call below
        // passes a fixed source code and one of these targets, so a value and its label always
        // switch as a pair.
        int pUnitT1 = metricUnits ? 6 : 5, pUnitT2 = metricUnits ? 8 : 7, pUnitT3 = metricUnits ? 10 : 9, pUnitL = metricUnits ? 2 : 1;
        int pUnitMF = metricUnits ? 14 : 13, pUnitMFL = metricUnits ? 12 : 11;
        string pM1 = metricUnits ? "KPa" : "psi", pM2 = metricUnits ? "N" : "lbf", pM4 = metricUnits ? "N-sec" : "lb-sec", pM6 = metricUnits ? "g" : "lb", pML = metricUnits ? "mm" : "in";
        string pMFL = UnitConversions.ConvertConstantToUnit(pUnitMF), pMFL2 = UnitConversions.ConvertConstantToUnit(pUnitMFL);
        string fmtMF = metricUnits ? "0.0" : "0.000";

        using var titleFont = new SKPaint { TextSize = 20, IsAntialias = true, Color = SKColors.Black,
            Typeface = SKTypeface.FromFamilyName(null, SKFontStyle.Bold) };
        using var sectionFont = new SKPaint { TextSize = 11, IsAntialias = true, Color = SKColors.Black,
            Typeface = SKTypeface.FromFamilyName(null, SKFontStyle.Bold) };
        using var labelFont = new SKPaint { TextSize = 9.5f, IsAntialias = true, Color = SKColors.Black };
        using var tableFont = new SKPaint { TextSize = 8.5f, IsAntialias = true, Color = new SKColor(90, 90, 90) };
        using var accent = new SKPaint { Color = new SKColor(200, 90, 20), StrokeWidth = 2 };
        using var ruleThin = new SKPaint { Color = new SKColor(180, 180, 180), StrokeWidth = 0.5f, Style = SKPaintStyle.Stroke };

        // y is the top of the next block, in points. Each section draws relative to it and then
        // advances it, and text baselines sit at y plus the font size.
        float y = Margin;

        // ---------- Header ----------
        string motorName = string.IsNullOrWhiteSpace(motor.Name) ? "PelteTix Motor Report" : motor.Name;
        canvas.DrawText(motorName, Margin, y + titleFont.TextSize, titleFont);
        string designation = motor.GetDesignation(false) + "  (" + motor.GetMotorClass(false) + ")";
        // The designation is right-aligned by starting it its measured width to the left of the
        // right margin.
        float dw = titleFont.MeasureText(designation);
        canvas.DrawText(designation, PageWidth - Margin - dw, y + titleFont.TextSize, titleFont);
        y += titleFont.TextSize + 8;
        // The stamp shows the current local time and, when a path is given, only the file name
        // without its directory.
        string stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm") + (string.IsNullOrWhiteSpace(motorFilePath) ? "" : "   " + Path.GetFileName(motorFilePath));
        canvas.DrawText(stamp, Margin, y + tableFont.TextSize, tableFont);
        y += tableFont.TextSize + 6;
        canvas.DrawLine(Margin, y, PageWidth - Margin, y, accent);
        y += 14;

        if (notices != null && notices.Length > 0)
        {
            using var critFont = new SKPaint { TextSize = 9, IsAntialias = true, Color = new SKColor(190, 30, 30) };
            foreach (var raw in notices)
            {
                // Notices that start with "[Critical]" use the smaller red font, and all others
                // use the label font. Each wrapped line advances the font size plus 3 points, and
                // each notice adds another 4.
                var font = raw.StartsWith("[Critical]") ? critFont : labelFont;
                foreach (var line in WrapText(raw, font, PageWidth - 2 * Margin))
                {
                    canvas.DrawText(line, Margin, y + font.TextSize, font);
                    y += font.TextSize + 3;
                }
                y += 4;
            }
            y += 6;
        }
        double burnMax = 0, thrustMax = 0, flowMax = 0;
        // The cast is used only to read the upper bound of the second dimension; the values come
        // from GetBurnDataPoint. The loop starts at index 1 and includes the upper bound, and the
        // maxima start at 0, so a series that is never positive reports 0.
        double[,] bd = (double[,])motor.BurnData;
        for (int pIndex = 1; pIndex <= bd.GetUpperBound(1); pIndex++)
        {
            burnMax = Math.Max(burnMax, motor.GetBurnDataPoint(2, pIndex));
            thrustMax = Math.Max(thrustMax, motor.GetBurnDataPoint(3, pIndex));
            flowMax = Math.Max(flowMax, motor.GetBurnDataPoint(5, pIndex));
        }

        double pRatio = Math.Round(motor.PortToThroatRatio, 2);
        // Isp is impulse divided by propellant mass, rounded to a whole number. A zero mass gives
        // 0 instead of dividing.
        double pIsp = motor.PropellantMass != 0 ? Math.Round(motor.TotalImpulse / motor.PropellantMass) : 0;

        // Each entry pairs a label with a value that is already formatted. col1 (nine rows) and
        // col2 (eight rows) are drawn side by side and share the same row positions.
        var col1 = new[]
        {
            ("Total impulse", F(motor.TotalImpulse * 4.45, (motor.TotalImpulse < 10) ? "0.00" : "0") + " N-sec  (" + Conv(motor.TotalImpulse, 7, pUnitT2, "0.0") + " " + pM4 + ")"),
            ("Burn time", F(motor.BurnTime, "0.00") + " s" + (Motor.ThrustEndFraction > 0 ? "  (to " + F(Motor.ThrustEndFraction * 100, "0.###") + "% thrust)" : "")),
            ("Peak pressure (MEOP)", Conv(motor.MEOP, 5, pUnitT1, "0.0") + " " + pM1),
            ("Peak thrust", Conv(thrustMax, 7, pUnitT2, "0.0") + " " + pM2),
            ("Avg thrust", Conv(motor.ThrustAvg, 7, pUnitT2, "0.0") + " " + pM2),
            ("Delivered Isp", F(pIsp, "0") + " s"),
            ("Propellant mass", Conv(motor.PropellantMass, 9, pUnitT3, "0.000") + " " + pM6),
            ("Volume loading", F(motor.VolumeLoadingPercent, "0.0") + " %"),
            ("Initial free volume", F(metricUnits ? UnitConversions.ConvertIN3_CC(motor.CoreVolume) : motor.CoreVolume, "0.00") + " " + (metricUnits ? "cc" : "in^3"))
        };
        var col2 = new[]
        {
            ("Kn init / max / min / avg", F(Math.Round(motor.Kn), "0") + " / " + F(motor.KNMax, "0") + " / " + F(motor.KNMin, "0") + " / " + F(motor.KNAvg, "0")),
            ("Web thickness", Conv(motor.WebThickness, 1, pUnitL, "0.00") + " " + pML),
            ("Port/throat area ratio", F(pRatio, "0.00") + (pRatio > 0 ? "   (throat/port " + F(motor.ThroatToPortRatio, "0.000") + ")" : "")),
            ("Peak mass flux", Conv(motor.MassFluxPeak, 13, pUnitMF, fmtMF) + " " + pMFL + " (grain " + motor.MassFluxPeakGrain + ")"),
            ("Peak mass flow", Conv(flowMax, 11, pUnitMFL, "0.000") + " " + pMFL2),
            ("Nozzle throat dia", Conv(motor.NozzleDia, 1, pUnitL, "0.###") + " " + pML),
            ("Nozzle exit dia", Conv(motor.NozzleExitDia, 1, pUnitL, "0.###") + " " + pML),
            ("Expansion ratio", F(motor.NozzleExpansionRatio, "0.0#"))
        };

        // The title names the erosive model only when sliced burning is on.
        string summaryTitle = "Simulation Summary" + (Motor.UseSlicedBurn ? " - Erosive (" + Motor.ErosiveModel.DisplayName() + ")" : "");
        canvas.DrawText(summaryTitle, Margin, y + sectionFont.TextSize, sectionFont);
        y += sectionFont.TextSize + 8;
        // col2X offsets the second column from the margin. Values sit 110 points right of their
        // label in col1 and 121 points right of it in col2.
        float rowH = 15f, col2X = 260f;
        for (int i = 0; i < col1.Length; i++)
        {
            float ry = y + i * rowH;
            canvas.DrawText(col1[i].Item1 + ":", Margin, ry + labelFont.TextSize, tableFont);
            canvas.DrawText(col1[i].Item2, Margin + 110, ry + labelFont.TextSize, labelFont);
        }
        for (int i = 0; i < col2.Length; i++)
        {
            float ry = y + i * rowH;
            float cx = Margin + col2X;
            // The port/throat value gets a background box when the ratio is above 0 and at most 2:
            // red for 1.25 or less, yellow above that. For example, 1.1 gives red and 1.6 gives
            // yellow. The box starts 3 points left of the value and is 6 points wider than its
            // text.
            if (col2[i].Item1.StartsWith("Port/throat") && pRatio > 0 && pRatio <= 2)
            {
                using var cColor = new SKPaint { Color = pRatio <= 1.25 ? new SKColor(255, 120, 120) : new SKColor(255, 235, 120) };
                float vw = labelFont.MeasureText(col2[i].Item2);
                canvas.DrawRect(cx + 118, ry + 2, vw + 6, rowH - 2, cColor);
            }
            canvas.DrawText(col2[i].Item1 + ":", cx, ry + labelFont.TextSize, tableFont);
            canvas.DrawText(col2[i].Item2, cx + 121, ry + labelFont.TextSize, labelFont);
        }
        // Moves past the taller column: max(9, 8) rows of 15 points plus 6 gives 141 points.
        y += Math.Max(col1.Length, col2.Length) * rowH + 6;

        var summaryNotes = new System.Collections.Generic.List<string>();
        // The erosive-burning line is always present. Each later note is added only when its
        // condition holds, for example divergence loss only when the factor is below 1.
        summaryNotes.Add("Erosive burning: " + (!Motor.UseSlicedBurn ? "off" : (motor.PeakErosiveAugmentationPercent > 0
            ? "on, peak burn rate augmentation +" + F(motor.PeakErosiveAugmentationPercent, "0.0") + "%"
            : "on, no augmentation triggered this run")));
        if (motor.NozzleDivergenceLossFactor < 1) summaryNotes.Add("Divergence loss: " + F((1 - motor.NozzleDivergenceLossFactor) * 100, "0.0") + "% of momentum thrust (" + F(motor.NozzleDivergenceAngle, "0.#") + " deg half-angle)");
        if (motor.AmbientAltitudeRamp) summaryNotes.Add("Ambient: " + Conv(motor.AmbientPressure, 5, pUnitT1, "0.00") + " to " + Conv(motor.AmbientEndPressure, 5, pUnitT1, "0.00") + " " + pM1 + ", climbing " + F(motor.AmbientStartAltitudeFt, "#,##0") + " to " + F(motor.AmbientEndAltitudeFt, "#,##0") + " ft (linear in elevation over the burn)");
        if (motor.PropellantSurfaceArea > 0) summaryNotes.Add("CuO/Al igniter: " + F(motor.IgniterMassCuOAlGrams, "0.00") + " - " + F(motor.IgniterMassCuOAlGramsFieldPractice, "0.00") + " g (by burning surface; model floor to field practice)");
        if (motor.CoreVolume > 0) summaryNotes.Add("Free-vol igniter: " + F(motor.IgniterMassFreeVolumeGrams, "0.00") + " g (by free volume)" + (motor.IgniterMassFreeVolumeGrams > motor.IgniterMassCuOAlGramsFieldPractice && motor.PropellantSurfaceArea > 0 ? " - free volume is large for this burning surface, size to the larger figure." : ""));
        // Notes wrap to the full text width, and each wrapped line takes a full 15-point row
        // instead of the font height.
        foreach (var note in summaryNotes)
            foreach (var line in WrapText(note, labelFont, PageWidth - 2 * Margin))
            {
                canvas.DrawText(line, Margin, y + labelFont.TextSize, labelFont); y += rowH;
            }
        y += 16;

        // ---------- Grain table ----------
        canvas.DrawText("Grains", Margin, y + sectionFont.TextSize, sectionFont);
        y += sectionFont.TextSize + 8;
        var cols = new[] { "#", "Length (" + pML + ")", "Dia (" + pML + ")", "Core (" + pML + ")", "Ends inhib.", "Type", "Propellant" };
        // Widths match cols one to one. Each header and cell is drawn 3 points into its column,
        // and longer text is not clipped.
        var colW = new[] { 24f, 78f, 78f, 78f, 62f, 90f, 110f };
        using var headFont = new SKPaint { TextSize = 9, IsAntialias = true, Color = SKColors.Black, Typeface = SKTypeface.FromFamilyName(null, SKFontStyle.Bold) };
        float xc = Margin;
        for (int i = 0; i < cols.Length; i++) { canvas.DrawText(cols[i], xc + 3, y + labelFont.TextSize, headFont); xc += colW[i]; }
        y += rowH;
        // Grains are numbered from 1 up to and including GrainCount. Each row gets a thin rule
        // above it, and a null cell is drawn as an empty string.
        for (int n = 1; n <= motor.GrainCount; n++)
        {
            Grain gg = motor.GetGrain(n);
            var cells = new[] { n.ToString(), Conv(gg.Length, 1, pUnitL, "0.###"), Conv(gg.Diameter, 1, pUnitL, "0.###"), Conv(gg.CoreDiameter, 1, pUnitL, "0.###"),
                gg.EndsInhibited.ToString(), gg.GrainTypeText, gg.Propellant };
            xc = Margin;
            canvas.DrawLine(Margin, y, PageWidth - Margin, y, ruleThin);
            for (int i = 0; i < cells.Length; i++) { canvas.DrawText(cells[i] ?? "", xc + 3, y + labelFont.TextSize + 2, labelFont); xc += colW[i]; }
            y += rowH;
        }
        canvas.DrawText("Total propellant length: " + Conv(motor.PropellantLength, 1, pUnitL, "0.###") + " " + pML + "   Core L/D: " + F(motor.CoreLDRatio, "0.0"), Margin, y + labelFont.TextSize + 2, tableFont);
        y += rowH + 14;

        // ---------- Plots ----------
        if (plotPng != null && plotPng.Length > 0)
        {
            // FromEncodedData returns null for data it cannot decode, and in that case the plot is
            // skipped.
            using var plot = SKImage.FromEncodedData(plotPng);
            if (plot != null)
            {
                // The plot is scaled uniformly to fit the text width and the space between y and
                // 728 points, then centred horizontally. For a 1200 x 800 image with y at 500:
                // availH is 228, scale is min(520/1200, 228/800) = 0.285, and the image is drawn
                // 342 x 228 starting at x 135.
                float availW = PageWidth - 2 * Margin, availH = (728 - y);
                float scale = Math.Min(availW / plot.Width, availH / plot.Height);
                float w = plot.Width * scale, h = plot.Height * scale;
                canvas.DrawImage(plot, SKRect.Create(Margin + (availW - w) / 2, y, w, h));
            }
        }

        // ---------- Footer ----------
        string footer = "Generated by PelteTix " + typeof(MotorReportPdf).Assembly.GetName().Version + "   www.motor-report.example";
        float fw = tableFont.MeasureText(footer);
        // The footer is centred by its measured width on a fixed baseline at 760 points, below the
        // 728-point limit of the plot.
        canvas.DrawText(footer, (PageWidth - fw) / 2, 760, tableFont);
    }
}
