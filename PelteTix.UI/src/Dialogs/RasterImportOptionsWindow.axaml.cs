/*
 * Decodes a raster image with SkiaSharp into a one-byte-per-pixel luminance buffer and lets the
 * user pick a threshold, an invert flag and a physical width before import. The constructor loads
 * the image once, keeping a full-size buffer and a nearest-neighbour downscaled preview copy. Each
 * slider or option change re-thresholds only the preview copy and pushes it to PreviewImage
 * through a PNG round trip. OK validates the width and closes with a RasterImportOptions result,
 * while Cancel closes with null. The _loading flag mutes the change handlers while the constructor
 * sets the initial control values.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PelteTix.Core;
using SkiaSharp;

namespace PelteTix.UI.Dialogs
{
    public partial class RasterImportOptionsWindow : Window
    {
        private string _imagePath;
        /// <summary>
        /// Row-major grey values, exactly _fullWidth * _fullHeight bytes with no row padding.
        /// </summary>
        private byte[] _fullLuminance;
        private int _fullWidth;
        private int _fullHeight;

        // Preview is downscaled (uniformly, keeping the drawing's own proportions)
        // purely for a responsive threshold slider.
        private byte[] _previewLuminance;
        private int _previewWidth;
        private int _previewHeight;
        private const int MaxPreviewDimension = 320;

        /// <summary>
        /// True only while the constructor assigns initial control values, so the change handlers
        /// return without acting.
        /// </summary>
        private bool _loading;

        public RasterImportOptionsWindow()
        {
            InitializeComponent();
        }

        public RasterImportOptionsWindow(string imagePath) : this()
        {
            _imagePath = imagePath;
            // Setting the slider here can raise its change handler, which returns early, so the
            // value text is set by hand on the next line.
            _loading = true;
            WidthBox.Text = "";
            ThresholdSlider.Value = 128;
            ThresholdValueText.Text = "128";
            _loading = false;

            try
            {
                LoadLuminance();
                InfoText.Text = _fullWidth + " x " + _fullHeight + " px";
                UpdatePreview();
            }
            catch (Exception ex)
            {
                ShowError("Could not read this image: " + ex.Message);
                // With OK disabled the dialog can only be cancelled; UpdatePreview was skipped, so
                // the preview stays empty.
                OkButton.IsEnabled = false;
            }
        }

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            WidthBox.Focus();
        }

        // --- Image reading ---------------------------------------------------

        private void LoadLuminance()
        {
            using (var stream = File.OpenRead(_imagePath))
            using (var bmp = SKBitmap.Decode(stream))
            {
                if (bmp == null) throw new InvalidDataException("not a recognized image format");

                _fullWidth = bmp.Width;
                _fullHeight = bmp.Height;
                _fullLuminance = ExtractLuminance(bmp);

                // The scale is capped at 1, so small images are never enlarged. For example, 1000
                // x 500 gives 320/1000 = 0.32 and a 320 x 160 preview, while a 200 x 100 image
                // keeps scale 1.
                double scale = Math.Min(1.0, (double)MaxPreviewDimension / Math.Max(_fullWidth, _fullHeight));
                _previewWidth = Math.Max(1, (int)(_fullWidth * scale));
                _previewHeight = Math.Max(1, (int)(_fullHeight * scale));
                _previewLuminance = new byte[_previewWidth * _previewHeight];
                for (int py = 0; py < _previewHeight; py++)
                {
                    // Nearest-neighbour sampling: preview row py reads source row py / scale. The
                    // Min clamp keeps rounding from stepping past the last row or column.
                    int srcY = Math.Min(_fullHeight - 1, (int)(py / scale));
                    for (int px = 0; px < _previewWidth; px++)
                    {
                        int srcX = Math.Min(_fullWidth - 1, (int)(px / scale));
                        _previewLuminance[py * _previewWidth + px] = _fullLuminance[srcY * _fullWidth + srcX];
                    }
                }
            }
        }

        // Draws the decoded bitmap onto a fresh BGRA8888 surface first so the
        // pixel layout read back below is always known.
        private static byte[] ExtractLuminance(SKBitmap bmp)
        {
            int width = bmp.Width;
            int height = bmp.Height;

            // Clearing to white before drawing composites transparent areas over white, so they
            // read as light background rather than dark ink.
            using (var normalized = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul))
            {
                using (var canvas = new SKCanvas(normalized))
                {
                    canvas.Clear(SKColors.White);
                    canvas.DrawBitmap(bmp, new SKRect(0, 0, width, height));
                }

                // RowBytes can exceed width * 4 when rows are padded, so rows are addressed by
                // RowBytes, not width.
                int rowBytes = normalized.RowBytes;
                IntPtr pixels = normalized.GetPixels();
                var raw = new byte[rowBytes * height];
                Marshal.Copy(pixels, raw, 0, raw.Length);

                var luminance = new byte[width * height];
                for (int y = 0; y < height; y++)
                {
                    int rowStart = y * rowBytes;
                    int outRowStart = y * width;
                    for (int x = 0; x < width; x++)
                    {
                        int i = rowStart + x * 4;
                        double b = raw[i], g = raw[i + 1], r = raw[i + 2];
                        // Rec. 601 weights over B, G, R byte order, so pure red (255, 0, 0) gives
                        // 76 and pure white gives 255.
                        luminance[outRowStart + x] = (byte)Math.Round(0.299 * r + 0.587 * g + 0.114 * b);
                    }
                }
                return luminance;
            }
        }

        // --- UI wiring -------------------------------------------------------

        private void OnThresholdSliderChanged(object sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            if (_loading) return;
            // Invariant culture keeps the label free of locale-specific digits or separators.
            ThresholdValueText.Text = ((int)ThresholdSlider.Value).ToString(CultureInfo.InvariantCulture);
            UpdatePreview();
        }

        private void OnOptionChanged(object sender, TextChangedEventArgs e) => OnOptionChanged();

        private void OnOptionChanged(object sender, RoutedEventArgs e) => OnOptionChanged();

        private void OnOptionChanged()
        {
            if (_loading) return;
            UpdatePreview();
        }

        // --- Preview ---------------------------------------------------------

        private void UpdatePreview()
        {
            // The preview buffer is null when the image failed to load, so there is nothing to
            // draw.
            if (_previewLuminance == null) return;

            byte threshold = (byte)ThresholdSlider.Value;
            bool invert = InvertCheck.IsChecked == true;

            using (var bmp = new SKBitmap(_previewWidth, _previewHeight, SKColorType.Bgra8888, SKAlphaType.Unpremul))
            {
                int rowBytes = bmp.RowBytes;
                IntPtr pixels = bmp.GetPixels();
                var raw = new byte[rowBytes * _previewHeight];

                for (int y = 0; y < _previewHeight; y++)
                {
                    int rowStart = y * _previewWidth;
                    int outRowStart = y * rowBytes;
                    for (int x = 0; x < _previewWidth; x++)
                    {
                        // A pixel is ink when strictly darker than the threshold. At 128,
                        // luminance 127 becomes black and 128 becomes white; with invert checked
                        // the result flips.
                        bool ink = _previewLuminance[rowStart + x] < threshold;
                        byte value = (invert ? !ink : ink) ? (byte)0 : (byte)255;
                        int i = outRowStart + x * 4;
                        raw[i] = value;
                        raw[i + 1] = value;
                        raw[i + 2] = value;
                        // Alpha is forced opaque, so the preview never shows through to what lies
                        // behind it.
                        raw[i + 3] = 255;
                    }
                }

                Marshal.Copy(raw, 0, pixels, raw.Length);
                // The pixels were written straight to native memory, so Skia is told its cached
                // contents are stale before encoding.
                bmp.NotifyPixelsChanged();
                PreviewImage.Source = ToAvaloniaBitmap(bmp);
            }
        }

        private static Avalonia.Media.Imaging.Bitmap ToAvaloniaBitmap(SKBitmap src)
        {
            using (var stream = new MemoryStream())
            {
                // The stream must be rewound to 0 after encoding, or the Avalonia Bitmap would
                // start reading at the end and find no data.
                src.Encode(stream, SKEncodedImageFormat.Png, 100);
                stream.Position = 0;
                return new Avalonia.Media.Imaging.Bitmap(stream);
            }
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            // Passing null both clears the text and hides the error area.
            ErrorText.IsVisible = message != null;
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            // Invariant parsing means "2.5" is read the same way in every locale; non-numeric,
            // zero and negative entries keep the dialog open with an error.
            if (!double.TryParse(WidthBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double widthInches) || widthInches <= 0)
            {
                ShowError("Enter the drawing's width in inches - a positive number.");
                return;
            }

            // The (byte) cast truncates any fractional slider value, matching the truncation used
            // by the preview.
            Close(new RasterImportOptions
            {
                WidthInches = widthInches,
                Threshold = (byte)ThresholdSlider.Value,
                InvertDarkIsBackground = InvertCheck.IsChecked == true,
            });
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // A null result tells the caller the import was cancelled.
            Close(null);
        }
    }
}
