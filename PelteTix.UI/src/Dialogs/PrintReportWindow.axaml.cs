using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using PelteTix.Core;
using PelteTix.UI.Diagnostics;
using PelteTix.UI.Reporting;
using PelteTix.UI.Session;
using SkiaSharp;

namespace PelteTix.UI.Dialogs;

/// <summary>
/// Previews the one-page report of the session's motor and its last simulation, and saves it as
/// a PDF or, on Windows, prints it. The plot image is rendered once, when the window opens, and
/// every output uses that image.
/// </summary>
public partial class PrintReportWindow : Window
{
    private readonly bool _metric;
    private readonly string? _motorFilePath;
    private readonly byte[] _plotPng = Array.Empty<byte>();
    private readonly string[] _notices = Array.Empty<string>();

    public PrintReportWindow()
    {
        InitializeComponent();
    }

    /// <param name="motorFilePath">The open motor file, named on the report; null when unsaved.</param>
    /// <param name="plotPng">Renders the thrust plot for the report.</param>
    /// <param name="notices">Lines printed at the top of the report.</param>
    public PrintReportWindow(bool metric, string? motorFilePath, Func<byte[]> plotPng, string[] notices) : this()
    {
        _metric = metric;
        _motorFilePath = motorFilePath;
        _notices = notices;
        // Printing goes through the Windows print system only.
        PrintButton.IsVisible = OperatingSystem.IsWindows();
        try
        {
            _plotPng = plotPng();
            // Twice the PDF's point size keeps the preview sharp when the window is enlarged.
            using SKBitmap page = RenderPage(2);
            using SKData png = page.Encode(SKEncodedImageFormat.Png, 100);
            using var stream = new MemoryStream(png.ToArray());
            PreviewImage.Source = new Bitmap(stream);
        }
        catch (Exception ex)
        {
            ActivityLog.LogException("Report preview", ex);
            StatusText.Text = "The preview could not be drawn: " + ex.Message;
        }
    }

    private SKBitmap RenderPage(int scale) =>
        MotorReportPdf.RenderPageBitmap(AppSession.CurrentMotor, _plotPng, _metric, _motorFilePath, _notices, scale);

    private async void OnSavePdfClicked(object? sender, RoutedEventArgs e)
    {
        string suggested = _motorFilePath != null ? Path.GetFileNameWithoutExtension(_motorFilePath) : "Motor";
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save Motor Report",
            DefaultExtension = "pdf",
            SuggestedFileName = suggested + " report",
            FileTypeChoices = new[] { new FilePickerFileType("PDF Files (*.pdf)") { Patterns = new[] { "*.pdf" } } }
        });
        if (file == null) return;
        string path = file.Path.LocalPath;
        try
        {
            MotorReportPdf.Generate(path, AppSession.CurrentMotor, _plotPng, _metric, _motorFilePath, _notices);
            StatusText.Text = "Saved " + Path.GetFileName(path);
            ActivityLog.Log("File", "Saved report " + path);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not save the report: " + ex.Message;
            ActivityLog.LogException("Save report", ex);
        }
    }

    private async void OnPrintClicked(object? sender, RoutedEventArgs e)
    {
        var picker = new PrinterPickerWindow();
        if (!await picker.ShowDialog<bool>(this)) return;
        string printer = picker.PrinterName;
        int copies = picker.Copies;
        StatusText.Text = "Printing to " + printer + "...";
        try
        {
            // Rendering and spooling a full-resolution page takes a moment; the window stays live.
            await Task.Run(() =>
            {
                using SKBitmap page = RenderPage(4);
                if (OperatingSystem.IsWindows()) ReportPrinter.Print(page, printer, copies);
            });
            StatusText.Text = $"Sent {copies} cop{(copies == 1 ? "y" : "ies")} to {printer}";
            ActivityLog.Log("File", $"Printed report to {printer} ({copies} copies)");
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not print: " + ex.Message;
            ActivityLog.LogException("Print report", ex);
        }
    }

    private void OnCloseClicked(object? sender, RoutedEventArgs e) => Close();
}
