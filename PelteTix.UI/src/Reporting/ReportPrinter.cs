/*
 * Prints one rendered report page through System.Drawing on Windows. The Skia bitmap is converted
 * to a GDI+ image, and a PrintDocument is set up for the named printer, the copy count and an
 * optional output file. Its single PrintPage handler scales the image uniformly and centres it.
 */
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.Versioning;
using SkiaSharp;

namespace PelteTix.UI.Reporting;

/// <summary>Fits a rendered report page to the printer's printable area (keeping its aspect ratio) and sends it to a real or "print to file" printer.</summary>
[SupportedOSPlatform("windows")]
public static class ReportPrinter
{
    public static void Print(SKBitmap page, string printerName, int copies, string? printToFilePath = null)
    {
        using var image = ToGdiImage(page);
        using var doc = new PrintDocument();
        doc.PrinterSettings.PrinterName = printerName;
        // PrinterSettings.Copies is a short, so copies is narrowed here.
        doc.PrinterSettings.Copies = (short)copies;
        if (printToFilePath != null)
        {
            doc.PrinterSettings.PrintToFile = true;
            doc.PrinterSettings.PrintFileName = printToFilePath;
        }
        // With zero margins, MarginBounds covers the whole page, so the image is fitted to the
        // page edges.
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        doc.PrintController = new StandardPrintController();   // no progress dialog
        doc.PrintPage += (_, e) =>
        {
            var bounds = e.MarginBounds;
            // For example, a 2448 x 3168 bitmap on 850 x 1100 bounds gives about 0.347 on both
            // axes. The image then fills roughly 850 x 1100 with no centring offset.
            float scale = System.Math.Min((float)bounds.Width / image.Width, (float)bounds.Height / image.Height);
            int w = (int)(image.Width * scale), h = (int)(image.Height * scale);
            e.Graphics!.DrawImage(image, bounds.X + (bounds.Width - w) / 2, bounds.Y + (bounds.Height - h) / 2, w, h);
            e.HasMorePages = false;
        };
        doc.Print();
    }

    /// <summary>
    /// Converts by encoding to PNG and decoding with System.Drawing. The new Bitmap copy lets the
    /// stream and the decoded image be disposed before the result is returned.
    /// </summary>
    private static System.Drawing.Image ToGdiImage(SKBitmap bitmap)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = new MemoryStream(data.ToArray());
        using var gdi = System.Drawing.Image.FromStream(stream);
        return new System.Drawing.Bitmap(gdi);   // copy out of the stream-bound image
    }
}
